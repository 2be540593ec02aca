/*
 * Drives one archive rewrite through a separately launched worker, and accepts the result only
 * when the worker's receipt and the parent's expected digests agree. RebuildAsync first sizes an
 * IO budget and a CPU allowance from the request. Its local Converse function then checks the
 * worker's hello, sends the request and any password grant, and serves the worker's read, write
 * and truncate requests against pinned source streams and a bounded stage. Finally it checks the
 * receipt, the completion digest and the end of output. The records below describe that request as
 * input files, member edits and directory metadata, each validated in its constructor, with
 * ArchiveLocalClock supplying their default UTC offset.
 */
namespace LanteZo.Core.Archives
{
    using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

    /// <summary>Runs an archive transform in an isolated worker and checks its receipt against the parent expectation.</summary>
    public sealed class ArchiveTransformClient
    {
        /// <summary>
        /// Worker factory taking a nonce and a duration; RebuildAsync hands it to
        /// ArchiveWorkerSession.RunAsync rather than calling it itself.
        /// </summary>
        private readonly Func<Guid, TimeSpan, IArchiveWorkerProcess> launch;
        private readonly ArchiveWorkerQueue queue;
        private readonly ushort protocolVersion;

        /// <summary>
        /// True only for protocol version 2; the constructor accepts no versions other than 1 and
        /// 2.
        /// </summary>
        internal bool UsesSecretProtocol => protocolVersion == 2;

        public ArchiveTransformClient(
            Func<Guid, TimeSpan, IArchiveWorkerProcess> launchTransform,
            ArchiveWorkerQueue? queue = null,
            ushort protocolVersion = 1) {
            ArgumentNullException.ThrowIfNull(launchTransform);
            if (protocolVersion is not (1 or 2))
                throw new ArgumentOutOfRangeException(nameof(protocolVersion));
            launch = launchTransform;
            // Without an explicit queue, the client uses ArchiveWorkerQueue.Shared.
            this.queue = queue ?? ArchiveWorkerQueue.Shared;
            this.protocolVersion = protocolVersion;
        }

        /// <summary>
        /// Returns the worker's receipt only after it passes the in-conversation checks and matches
        /// all three expected digests; a refusal or mismatch throws ArchiveWriteException instead.
        /// The password grant is disposed on every path, including argument failures, because the
        /// finally block covers the whole body.
        /// </summary>
        public async Task<ArchiveTransformReceipt> RebuildAsync(
            ArchiveTransformInvocation invocation,
            Stream ownedEmptyStage,
            Func<Stream> openPinnedOriginal,
            Func<int, Stream> openPinnedCapturedInput,
            CancellationToken ct,
            ArchiveWorkerSecretGrant? password = null) {
            try {
                ArgumentNullException.ThrowIfNull(invocation);
                ArgumentNullException.ThrowIfNull(ownedEmptyStage);
                ArgumentNullException.ThrowIfNull(openPinnedOriginal);
                ArgumentNullException.ThrowIfNull(openPinnedCapturedInput);
                ArchiveTransformRequest request = invocation.Request;
                // Checks the profile against the supplied grant and protocol version before any
                // worker is launched.
                ArchiveWorkerSecretWire.RequireProfileGrant(request.Profile, password, protocolVersion);
                // Request digest, later sent with the password grant as its binding.
                string binding = ArchiveTransformWire.RequestDigest(request, ct);
                long originalLength = request.Source?.SourceLength ?? 0L;
                long inputBytes = request.Inputs.Values.Sum(i => i.Length);
                long sourcePasses = ArchiveWorkerPasses.TransformSource(request.Profile.Format);
                long inputPasses = ArchiveWorkerPasses.TransformInput(request.Profile.Format, request.Profile.SevenZip?.Filter);
                // Checked arithmetic turns an overflow into OverflowException rather than a
                // wrapped budget. Example: if the format needs two source passes over 100 original
                // bytes and one pass over 50 input bytes, sourceIo is 250, or 282 for SevenZip.
                long sourceIo = checked(sourcePasses * originalLength + inputPasses * inputBytes
                    + (request.Profile.Format == ArchiveWriteFormat.SevenZip ? 32 : 0));
                // Total bytes the two protocol objects may carry: the source IO, four times the
                // output bound and a fixed allowance. Anything above the fixed ceiling fails
                // before any worker starts.
                long wireBytes = checked(sourceIo + 4L * request.OutputLengthBound + 134217728L);
                if (wireBytes > 687328985088L)
                    throw new ArchiveWriteException(ArchiveWriteReason.BudgetExceeded,
                        "The complete transform exceeds its aggregate worker IO budget.");
                // The byte term is capped at a fixed size, while the count term adds expected
                // members and edits.
                TimeSpan cpu = ArchiveAssessmentClient.CpuAllowance(
                    Math.Min(85899345920L, originalLength + inputBytes),
                    checked(invocation.Expected.Members.Count + request.Edits.Count),
                    invocation.ExtraCpu);

                (ArchiveTransformReceipt?, ArchiveWriteReason?) Converse(Guid nonce, IArchiveWorkerProcess process, Action progress) {
                    // One protocol object per direction, both bound to the same nonce and the
                    // wireBytes limit.
                    var incoming = new ArchiveWorkerProtocol(nonce, wireBytes, protocolVersion);
                    var outgoing = new ArchiveWorkerProtocol(nonce, wireBytes, protocolVersion);
                    var records = new ArchiveWorkerRecords(incoming, process.Output, false);
                    var requestRecords = new ArchiveWorkerRecords(outgoing, process.Input, true);
                    // The worker must speak first, with a Hello whose payload exactly equals the
                    // hello bytes for this protocol version; anything else is a protocol fault.
                    ArchiveWorkerFrame hello = incoming.Read(process.Output);
                    if (hello.Kind != ArchiveWorkerMessage.Hello ||
                        !hello.Payload.AsSpan().SequenceEqual(ArchiveTransformWire.HelloFor(protocolVersion)))
                        throw Fault();
                    progress();
                    // Wraps the caller's empty stage with two limits derived from
                    // OutputLengthBound.
                    var stage = new ArchiveStageProxy(ownedEmptyStage, request.OutputLengthBound, 4L * request.OutputLengthBound);
                    List<ArchiveInputGrant> grants = request.Inputs.Values
                        .Select(i => new ArchiveInputGrant(i.Id, i.Length))
                        .ToList();
                    // ArchiveTransformInput rejects ids at or below 0, so id 0 is left for the
                    // original archive, granted only when the request has a source.
                    if (request.Source is not null)
                        grants.Add(new ArchiveInputGrant(0, originalLength));
                    // Streams open lazily through this callback, and each open first honours
                    // cancellation; a nonzero id is translated through CapturedInputIds before the
                    // caller's opener sees it.
                    using var authority = new ArchiveIoAuthority(grants, id => {
                        ct.ThrowIfCancellationRequested();
                        return id != 0
                            ? openPinnedCapturedInput(invocation.CapturedInputIds[id])
                            : openPinnedOriginal();
                    }, stage, sourceIo, ct);
                    // The request is sent before the optional password grant, and both go out
                    // before any worker IO request is served.
                    ArchiveTransformWire.WriteRequest(requestRecords, request, ct, progress);
                    progress();
                    if (password is not null) {
                        ArchiveWorkerSecretWire.WriteGrant(outgoing, process.Input, ArchiveWorkerRole.Transform, binding, password, ct);
                        progress();
                    }
                    ArchiveWorkerFrame frame;
                    // Serves worker IO requests until another kind of frame arrives. A Refused
                    // frame ends the conversation early, and any other frame is passed on as the
                    // start of the receipt record.
                    while (true) {
                        ct.ThrowIfCancellationRequested();
                        frame = incoming.Read(process.Output);
                        if (frame.Kind == ArchiveWorkerMessage.Refused)
                            return Refuse(frame, process, progress);
                        if (frame.Kind is not (ArchiveWorkerMessage.Read or ArchiveWorkerMessage.Write or ArchiveWorkerMessage.Truncate))
                            break;
                        ct.ThrowIfCancellationRequested();
                        // Recording the length first lets any request that grew the stage count as
                        // progress.
                        long stagedBefore = stage.Length;
                        ArchiveWorkerFrame response = authority.Handle(frame);
                        ct.ThrowIfCancellationRequested();
                        outgoing.Write(process.Input, response.Kind, response.Payload);
                        // Progress is reported only for reads answered with more than 12 payload
                        // bytes, writes carrying more than 8, or stage growth, so tiny requests do
                        // not count.
                        if (frame.Kind == ArchiveWorkerMessage.Read && response.Payload.Length > 12 ||
                            frame.Kind == ArchiveWorkerMessage.Write && frame.Payload.Length > 8 ||
                            stage.Length > stagedBefore)
                            progress();
                    }
                    // The receipt's length must equal what was actually staged, stay within the
                    // output bound and reach the format's minimum output length.
                    ArchiveTransformReceipt receipt = ArchiveTransformWire.ReadReceipt(records.Read(ArchiveControlRecord.Receipt, frame));
                    if (receipt.Length != stage.Length ||
                        receipt.Length > request.OutputLengthBound ||
                        receipt.Length < ArchiveTransformWire.MinimumOutputLength(request.Profile.Format))
                        throw Fault();
                    progress();
                    // Completed must carry exactly 32 bytes whose hex from Convert.ToHexString,
                    // which is uppercase, equals the receipt's manifest digest; the string
                    // comparison is ordinal, so a lowercase digest fails.
                    frame = incoming.Read(process.Output);
                    if (frame.Kind != ArchiveWorkerMessage.Completed ||
                        frame.Payload.Length != 32 ||
                        Convert.ToHexString(frame.Payload) != receipt.ManifestDigest)
                        throw Fault();
                    Finish(process, progress);
                    return (receipt, null);
                }

                (ArchiveTransformReceipt? receipt, ArchiveWriteReason? refusal) =
                    await ArchiveWorkerSession.RunAsync<(ArchiveTransformReceipt?, ArchiveWriteReason?)>(
                        launch, queue, cpu, TimeSpan.FromSeconds(30), TimeSpan.FromHours(12), Converse, ct, null)
                    .ConfigureAwait(false);
                if (refusal is { } reason)
                    throw new ArchiveWriteException(reason,
                        "The archive worker refused this transformation. The archive remains unchanged.");
                // Even a protocol-valid receipt is rejected unless its manifest, content and
                // metadata digests all equal the parent's expectation.
                if (receipt!.ManifestDigest != invocation.Expected.Digest ||
                    receipt.ContentDigest != invocation.Expected.ContentDigest ||
                    receipt.MetadataDigest != invocation.Expected.MetadataDigest)
                    throw new ArchiveWriteException(ArchiveWriteReason.VerificationFailed,
                        "The transform receipt differs from the complete parent expectation. The stage remains unpublished.");
                return receipt;
            } finally {
                password?.Dispose();
            }
        }

        /// <summary>
        /// Every failed conversation check raises this same ProtocolViolation error.
        /// </summary>
        private static ArchiveWriteException Fault() =>
            new(ArchiveWriteReason.ProtocolViolation, "The archive worker's transform conversation is invalid.");

        /// <summary>
        /// A refusal must carry exactly four bytes, read as a little-endian Int32 that names a
        /// defined ArchiveWriteReason. The worker's output must then end, and the reason is
        /// returned for RebuildAsync to throw.
        /// </summary>
        private static (ArchiveTransformReceipt?, ArchiveWriteReason?) Refuse(
            ArchiveWorkerFrame refusal,
            IArchiveWorkerProcess process,
            Action progress) {
            if (refusal.Payload.Length != 4)
                throw Fault();
            var reason = (ArchiveWriteReason)BinaryPrimitives.ReadInt32LittleEndian(refusal.Payload);
            if (!Enum.IsDefined(reason))
                throw Fault();
            Finish(process, progress);
            return (null, reason);
        }

        /// <summary>
        /// The worker's output must be at end of stream after its final message; even one extra
        /// byte is a protocol fault.
        /// </summary>
        private static void Finish(IArchiveWorkerProcess process, Action progress) {
            if (process.Output.ReadByte() != -1)
                throw Fault();
            progress();
        }
    }

    /// <summary>
    /// One parent-supplied input file. Both constructors end in the validating one, so every
    /// instance holds checked values, and record equality compares all stored values.
    /// </summary>
    public sealed record ArchiveTransformInput : IEquatable<ArchiveTransformInput>
    {
        public int Id {
 get; }

        public long Length {
 get; }

        /// <summary>Validated SHA-256 digest.</summary>
        public string Sha256 {
 get; }

        /// <summary>Exact modification timestamp.</summary>
        public ArchiveTimestamp ModifiedTimestamp {
 get; }

        /// <summary>Modification time as a <see cref="DateTimeOffset"/>.</summary>
        public DateTimeOffset Modified => ModifiedTimestamp.ToDateTimeOffset();

        /// <summary>Exact low Unix mode bits, containing no type or setuid/setgid/sticky bits.</summary>
        public int Mode {
 get; }

        /// <summary>Validated modification-timestamp offset from -840 through +840 minutes.</summary>
        public int LocalOffsetMinutes {
 get; }

        /// <summary>Optional DOS attribute bits, limited to 0b100111.</summary>
        public int? DosAttributes {
 get; }

        /// <summary>
        /// Converts the DateTimeOffset to an ArchiveTimestamp and applies all the checks of the
        /// main constructor.
        /// </summary>
        public ArchiveTransformInput(
            int id,
            long length,
            string sha256,
            DateTimeOffset modified,
            int mode = 420) : this(id, length, sha256, (ArchiveTimestamp)modified, mode) { }

        /// <summary>Creates an input from an exact archive timestamp.</summary>
        public ArchiveTransformInput(
            int id,
            long length,
            string sha256,
            ArchiveTimestamp modified,
            int mode = 420,
            int? localOffsetMinutes = null,
            int? dosAttributes = null) {
            ArchiveWritePolicy.ValidateDigest(sha256);
            // Without an explicit offset, the host's local zone at that instant is used, so the
            // same arguments can produce unequal records on hosts in different zones.
            int offset = localOffsetMinutes ?? ArchiveLocalClock.OffsetMinutes(modified);
            // The mode mask is (1 << 9) - 1 = 511, so any bit from 512 up is rejected. For DOS
            // attributes the range check alone would accept 8, but 8 & ~0b100111 is nonzero, so
            // the mask check rejects it. A zero-length input must carry exactly the fixed digest
            // shown.
            if (id <= 0 ||
                length is < 0 or > 8589934592L ||
                (mode & ~((1 << 9) - 1)) != 0 ||
                !ArchiveLocalClock.Valid(offset) ||
                dosAttributes is < 0 or > 0b100111 ||
                ((dosAttributes ?? 0) & ~0b100111) != 0 ||
                length == 0 && sha256 != "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855")
                throw ArchiveManifestMember.Invalid();
            Id = id;
            Length = length;
            Sha256 = sha256;
            ModifiedTimestamp = modified;
            Mode = mode;
            LocalOffsetMinutes = offset;
            DosAttributes = dosAttributes;
        }
    }

    /// <summary>Ordinary host UTC offset, limited to -840 through +840 minutes.</summary>
    internal static class ArchiveLocalClock {
        /// <summary>
        /// Bound in minutes on either side of UTC, shared by file inputs and directory metadata.
        /// </summary>
        internal const int MaxOffsetMinutes = 840;
        internal static bool Valid(int minutes) => minutes is >= -MaxOffsetMinutes and <= MaxOffsetMinutes;

        // Extreme dates have no meaningful host offset; use UTC rather than reject the input
        // or use arithmetic that would overflow.
        internal static int OffsetMinutes(ArchiveTimestamp instant) {
            if (instant.Seconds is < -62135510400L or > 253402214399L) return 0;
            // Within range, the local offset is rounded to whole minutes, so an offset of five and
            // a half hours gives 330; a result beyond 840 either way also falls back to 0.
            int minutes = (int)Math.Round(TimeZoneInfo.Local
                .GetUtcOffset(DateTimeOffset.FromUnixTimeSeconds(instant.Seconds)).TotalMinutes);
            return Valid(minutes) ? minutes : 0;
        }
    }

    public sealed record ArchiveTransformEdit : IEquatable<ArchiveTransformEdit>
    {
        public ArchiveChangeKind Kind {
 get; }

        public ArchiveMemberKey Key {
 get; }

        public string? NewName {
 get; }

        /// <summary>Parent input supplying exact replacement bytes.</summary>
        public int? InputId {
 get; }

        /// <summary>Validates one edit without inspecting or trusting a live archive.</summary>
        public ArchiveTransformEdit(
            ArchiveChangeKind kind,
            ArchiveMemberKey key,
            string? newName = null,
            int? inputId = null) {
            ArgumentNullException.ThrowIfNull(key);
            // Only Remove, Rename and Replace are accepted. NewName is allowed only for Rename and
            // InputId only for Replace, and Replace also needs a Regular member and a positive
            // input id; for example, Remove with a NewName throws.
            if (kind is not (ArchiveChangeKind.Remove or ArchiveChangeKind.Rename or ArchiveChangeKind.Replace) ||
                kind != ArchiveChangeKind.Rename && newName is not null ||
                kind != ArchiveChangeKind.Replace && inputId is not null ||
                kind == ArchiveChangeKind.Replace && (key.Type != ArchiveMemberType.Regular || inputId is null or <= 0)) {
                throw ArchiveManifestMember.Invalid();
            }
            // The new name must pass the name policy for the member's type.
            if (kind == ArchiveChangeKind.Rename)
                ArchiveWritePolicy.ValidateName(newName, key.Type);
            Kind = kind;
            Key = key;
            NewName = newName;
            InputId = inputId;
        }
    }

    /// <summary>Directory metadata applied by a transform.</summary>
    public sealed record ArchiveTransformDirectoryMetadata : IEquatable<ArchiveTransformDirectoryMetadata>
    {
        public ArchiveTimestamp Modified {
 get; }

        public int Mode {
 get; }

        public int LocalOffsetMinutes {
 get; }

        /// <summary>Validates directory attributes with the same offset range as files.</summary>
        public ArchiveTransformDirectoryMetadata(
            ArchiveTimestamp modified,
            int mode = 493,
            int? localOffsetMinutes = null) {
            // As with file inputs, a missing offset falls back to the host zone at that instant.
            // Directories carry no DOS attributes or digest, only the same 511 mode mask and
            // offset range.
            int offset = localOffsetMinutes ?? ArchiveLocalClock.OffsetMinutes(modified);
            if ((mode & ~((1 << 9) - 1)) != 0 || !ArchiveLocalClock.Valid(offset))
                throw ArchiveManifestMember.Invalid();
            Modified = modified;
            Mode = mode;
            LocalOffsetMinutes = offset;
        }
    }
}

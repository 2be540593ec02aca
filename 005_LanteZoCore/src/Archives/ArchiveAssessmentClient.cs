/*
 * Assesses an archive inside a worker process started through ArchiveWorkerSession, using framed
 * messages. The client checks the worker's hello, then sends the request and an optional secret
 * grant, and serves the worker's read requests from the pinned source. It then reads a catalog,
 * one record per member, cabinet folder witnesses when needed, and a completion digest that must
 * match the rebuilt manifest. A refusal from the worker ends the session and is raised as
 * ArchiveWriteException with the decoded reason. The verifying overload runs the same pass over a
 * sealed stage, then requires the expected manifest digest and matching cabinet folder digests.
 * CpuAllowance sets the session's CPU budget from input size and member count.
 */
using System.Buffers.Binary;

namespace LanteZo.Core.Archives;

public sealed class ArchiveAssessmentClient
{
    /// <summary>
    /// Handed with the queue to ArchiveWorkerSession.RunAsync on each assessment; the client itself
    /// never calls it.
    /// </summary>
    private readonly Func<Guid, TimeSpan, IArchiveWorkerProcess> _launch;
    private readonly ArchiveWorkerQueue _queue;
    /// <summary>
    /// The constructor keeps _idle in (0, 30 s] and _wall in (0, 12 h].
    /// </summary>
    private readonly TimeSpan _idle, _wall;
    /// <summary>
    /// Chooses the expected hello payload and the grant role, and turns on the full-coverage check
    /// over the source bytes.
    /// </summary>
    private readonly bool _verification;
    private readonly ushort _protocolVersion;
    /// <summary>
    /// True only for protocol version 2.
    /// </summary>
    internal bool UsesSecretProtocol => _protocolVersion == 2;

    /// <summary>
    /// Passes the largest idle and wall limits the internal constructor accepts, and the shared
    /// queue when none is given.
    /// </summary>
    public ArchiveAssessmentClient(Func<Guid, TimeSpan, IArchiveWorkerProcess> launch, ArchiveWorkerQueue? queue = null,
        ushort protocolVersion = 1)
        : this(launch, queue ?? ArchiveWorkerQueue.Shared, TimeSpan.FromSeconds(30), TimeSpan.FromHours(12), protocolVersion: protocolVersion) { }

    internal ArchiveAssessmentClient(Func<Guid, TimeSpan, IArchiveWorkerProcess> launch, ArchiveWorkerQueue queue, TimeSpan idle, TimeSpan wall,
        bool verification = false, ushort protocolVersion = 1)
    {
        if (idle <= TimeSpan.Zero || idle > TimeSpan.FromSeconds(30) || wall <= TimeSpan.Zero ||
            wall > TimeSpan.FromHours(12)) throw new ArgumentOutOfRangeException(nameof(idle));
        ArgumentNullException.ThrowIfNull(launch);
        ArgumentNullException.ThrowIfNull(queue);
        // Only protocol versions 1 and 2 are accepted.
        if (protocolVersion is not (2 or 1))
            throw new ArgumentOutOfRangeException(nameof(protocolVersion));
        _launch = launch; _queue = queue; _idle = idle; _wall = wall; _verification = verification; _protocolVersion = protocolVersion;
    }

    /// <summary>
    /// Passes zero expected members, so the CPU allowance adds no per-member time.
    /// </summary>
    public Task<ArchiveAssessment> AssessAsync(ArchiveAssessmentRequest request, Func<Stream> openPinnedSource,
        CancellationToken ct, ArchiveWorkerSecretGrant? password = null) =>
        AssessAsync(request, openPinnedSource, ct, password, 0);

    internal async Task<ArchiveAssessment> AssessAsync(ArchiveAssessmentRequest request, Func<Stream> openPinnedSource,
        CancellationToken ct, ArchiveWorkerSecretGrant? password, int expectedMembers)
    {
        try
        {
            ArchiveAssessmentWire.Validate(request);
            // The request and any grant are checked before a worker is started. RequestDigest is
            // then computed once and passed to WriteGrant as the binding.
            ArchiveWorkerSecretWire.RequireProfileGrant(request.Profile, password, _protocolVersion);
            var binding = ArchiveAssessmentWire.RequestDigest(request);
            var (result, refused) = await ArchiveWorkerSession.RunAsync(_launch, _queue,
                CpuAllowance(request.SourceLength, expectedMembers), _idle, _wall,
                (nonce, process, reportProgress) =>
                {
                    // Read budget is the format's multiplier times the source length, plus 32
                    // bytes for 7z; checked throws on overflow. Example: multiplier 2 and length
                    // 100 give 200, or 232 for 7z.
                    var source = checked(
                        ArchiveWorkerPasses.AssessmentSource(request.Profile.Format) * request.SourceLength +
                        (request.Profile.Format == ArchiveWriteFormat.SevenZip ? 32 : 0));
                    // Adds 128 MiB of headroom over the source budget.
                    var expected = source + 128L * 1024 * 1024;
                    // Two protocol objects share the nonce and limit: one reads frames from the
                    // worker's output, the other writes frames to its input.
                    var protocol = new ArchiveWorkerProtocol(nonce, expected, _protocolVersion);
                    var worker = new ArchiveWorkerProtocol(nonce, expected, _protocolVersion);
                    var records = new ArchiveWorkerRecords(protocol, process.Output, false);
                    var workerRecords = new ArchiveWorkerRecords(worker, process.Input, true);
                    // The first frame must be a Hello whose payload exactly matches the one for
                    // this verification flag and version.
                    var hello = protocol.Read(process.Output);
                    if (hello.Kind != ArchiveWorkerMessage.Hello || !hello.Payload.AsSpan()
                            .SequenceEqual(ArchiveAssessmentWire.HelloFor(_verification, _protocolVersion)))
                        throw ArchiveAssessmentWire.Fault();
                    reportProgress();
                    // The request goes before the grant, and the grant is sent only when a
                    // password is supplied.
                    workerRecords.Write(ArchiveControlRecord.AssessmentRequest, ArchiveAssessmentWire.Request(request));
                    if (password is not null)
                        ArchiveWorkerSecretWire.WriteGrant(worker, process.Input,
                            _verification ? ArchiveWorkerRole.Verify : ArchiveWorkerRole.Assess, binding, password, ct);
                    reportProgress();
                    using var committed = new MemoryStream();
                    // The authority is given one input, id 0, spanning the source length. Its
                    // opener checks for cancellation before opening the pinned source. Staging
                    // goes to an empty memory stream.
                    using var authority = new ArchiveIoAuthority([new ArchiveInputGrant(0, request.SourceLength)],
                        _ => { ct.ThrowIfCancellationRequested(); return openPinnedSource(); },
                        new ArchiveStageProxy(committed, 0, 0), source, ct);
                    long verifiedEnd = 0;
                    ArchiveWorkerFrame read;
                    // Serves Read frames until some other kind arrives. A Refused frame ends the
                    // session, and any other frame is treated as the catalog record below.
                    for (;;)
                    {
                        read = protocol.Read(process.Output);
                        if (read.Kind == ArchiveWorkerMessage.Refused) return Refuse(read, process, ref reportProgress);
                        if (read.Kind != ArchiveWorkerMessage.Read) break;
                        // A read request is exactly 16 bytes. Bytes 0–3 must hold input id 0, and
                        // bytes 4–11 hold the offset.
                        if (read.Payload.Length != 16 || BinaryPrimitives.ReadInt32LittleEndian(read.Payload) != 0)
                            throw ArchiveAssessmentWire.Fault();
                        ct.ThrowIfCancellationRequested();
                        var response = authority.Handle(read);
                        ct.ThrowIfCancellationRequested();
                        // A payload longer than 12 bytes carries data. verifiedEnd grows only when
                        // a reply starts at or before it, so only unbroken coverage from zero
                        // counts. Example: with verifiedEnd 0, a 4096-byte reply at offset 0 gives
                        // 4096; a later reply at 8192 adds nothing.
                        if (_verification && response.Payload.Length > 12)
                        {
                            var offset = BinaryPrimitives.ReadInt64LittleEndian(read.Payload.AsSpan(4));
                            var end = checked(offset + response.Payload.Length -
                                12L);
                            if (offset <= verifiedEnd && end > verifiedEnd) verifiedEnd = end;
                        }
                        worker.Write(process.Input, response.Kind, response.Payload);
                        if (response.Payload.Length > 12) reportProgress();
                    }
                    // Verification requires that the unbroken coverage end exactly at the source
                    // length.
                    if (_verification && verifiedEnd != request.SourceLength)
                        throw ArchiveAssessmentWire.Fault();
                    // The catalog, member and witness parsing all use this one budget, so metadata
                    // limits add up across them.
                    var budget = new ArchiveWriteBudget();
                    // The frame that ended the read loop is parsed as the catalog.
                    var catalog = ArchiveAssessmentWire.ReadCatalog(records.Read(ArchiveControlRecord.Catalog, read),
                        request, budget);
                    reportProgress();
                    // The catalog fixes how many member frames must follow; they are read in
                    // order, and cabinets use the cabinet member parser.
                    var members = new ArchiveManifestMember[catalog.Members];
                    for (var index = 0; index < members.Length; index++)
                    {
                        var frame = protocol.Read(process.Output);
                        if (frame.Kind == ArchiveWorkerMessage.Refused) return Refuse(frame, process, ref reportProgress);
                        var member = records.Read(ArchiveControlRecord.Member, frame);
                        members[index] = catalog.Profile.Format == ArchiveWriteFormat.Cab
                            ? ArchiveAssessmentWire.ReadCabMember(member, budget) : ArchiveAssessmentWire.ReadMember(member, budget);
                        reportProgress();
                    }
                    IReadOnlyList<ArchiveCabFolderWitness>? witnesses = null;
                    if (catalog.Profile.Format == ArchiveWriteFormat.Cab)
                    {
                        var frame = protocol.Read(process.Output);
                        if (frame.Kind == ArchiveWorkerMessage.Refused) return Refuse(frame, process, ref reportProgress);
                        var witnessBytes = records.Read(ArchiveControlRecord.FolderWitnesses, frame);
                        var folderCount = ArchiveCabFeatures.FolderCount(catalog.Features);
                        // Charges the witness bytes plus 64 per folder. Example: 200 bytes and 3
                        // folders charge 392.
                        budget.AddMetadata(0, witnessBytes.Length + 64L * folderCount, 0);
                        witnesses = ArchiveAssessmentWire.ReadFolderWitnesses(witnessBytes, folderCount);
                        ArchiveAssessmentWire.ValidateCabResponse(catalog, members, witnesses, request.SourceLength);
                        reportProgress();
                    }
                    var manifest = new ArchiveWriteManifest(catalog.Profile, members, catalog.Features);
                    ArchiveAssessmentWire.VerifyComplete(catalog, manifest);
                    // The last frame must be Completed, with a 32-byte payload whose hex equals
                    // the manifest digest.
                    var completed = protocol.Read(process.Output);
                    if (completed.Kind == ArchiveWorkerMessage.Refused) return Refuse(completed, process, ref reportProgress);
                    if (completed.Kind != ArchiveWorkerMessage.Completed || completed.Payload.Length != 32 ||
                        Convert.ToHexString(completed.Payload) != manifest.Digest) throw ArchiveAssessmentWire.Fault();
                    // After the final frame the worker output must be at end of stream.
                    ApplicationExit(process, ref reportProgress);
                    return (new ArchiveAssessment(manifest, catalog.CatalogRevision, request.SourceLength,
                        request.SourceSha256) { FolderWitnesses = witnesses }, null);
                }, ct).ConfigureAwait(false);
            // A refusal is turned into an exception only after the session has returned.
            if (refused is { } reason)
                throw new ArchiveWriteException(reason, "The archive worker refused this assessment. The archive remains unchanged.");
            // For a non-verifying cabinet assessment, the pinned source is also inspected against
            // the manifest and witnesses.
            if (!_verification && request.Profile.Format == ArchiveWriteFormat.Cab)
            {
                using var pinned = openPinnedSource();
                LanteZo.Core.Archives.Cab.CabPhysicalVerification.Inspect(pinned, result!.Manifest,
                    result.FolderWitnesses, ct);
            }
            return result!;
        }
        finally { password?.Dispose(); }
    }

    /// <summary>
    /// The refusal payload must be exactly 4 bytes holding a defined reason, and the output must
    /// then end.
    /// </summary>
    private static (ArchiveAssessment?, ArchiveWriteReason?) Refuse(ArchiveWorkerFrame refusal,
        IArchiveWorkerProcess process, ref Action reportProgress)
    {
        if (refusal.Payload.Length != 4) throw ArchiveAssessmentWire.Fault();
        var reason = (ArchiveWriteReason)BinaryPrimitives.ReadInt32LittleEndian(refusal.Payload);
        if (!Enum.IsDefined(reason)) throw ArchiveAssessmentWire.Fault();
        ApplicationExit(process, ref reportProgress);
        return (null, reason);
    }

    /// <summary>
    /// Verifies a sealed stage: a fresh verifying worker reads every byte of it, and its catalog
    /// must be exactly the expected manifest. For a cabinet, each folder copied unchanged must
    /// carry the compressed digest its witness requires; encoded folders carry no such demand.
    /// </summary>
    internal async Task<ArchiveAssessment> AssessAsync(ArchiveObjectVersion sealedStage, ArchiveWorkerOperation operation,
        ArchiveObjectAccess access, Func<Stream> openPinnedStage, CancellationToken ct, ArchiveWorkerSecretGrant? password,
        ArchiveWriteManifest expected, IReadOnlyList<(int ArchiveFileId, string Sha256)>? requiredWitnesses = null,
        IReadOnlyList<int>? encodedFolders = null, ArchiveCabVerificationProof? cabProof = null)
    {
        ArgumentNullException.ThrowIfNull(sealedStage);
        ArgumentNullException.ThrowIfNull(expected);
        // Only a verify-read call on a verifying client may go on. The password is disposed here
        // because the inner assessment, which would dispose it, is never reached.
        if (operation != ArchiveWorkerOperation.Verify || access != ArchiveObjectAccess.Read || !_verification)
        {
            password?.Dispose();
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "Only a verifying worker reads a sealed stage.");
        }
        // Builds the request from the expected profile and the stage's length and hash. The
        // expected member count adds time to the CPU allowance.
        var assessment = await AssessAsync(new ArchiveAssessmentRequest(expected.Profile, sealedStage.Length, sealedStage.Sha256),
            openPinnedStage, ct, password, expected.Members.Count).ConfigureAwait(false);
        if (assessment.Manifest.Digest != expected.Digest)
            throw new ArchiveWriteException(ArchiveWriteReason.VerificationFailed,
                "The rebuilt archive does not contain exactly the planned members. Nothing was published.");
        // Each required folder index must be within the witness list, and that witness's Sha256
        // must equal the required value.
        if (requiredWitnesses is not null)
        {
            var witnesses = assessment.FolderWitnesses ?? throw ArchiveAssessmentWire.Fault();
            foreach (var (folder, sha256) in requiredWitnesses)
            {
                if (folder < 0 || folder >= witnesses.Count || witnesses[folder].Sha256 != sha256)
                    throw Cab.CabPhysicalVerification.RawMismatch();
            }
        }
        return assessment;
    }

    private static void ApplicationExit(IArchiveWorkerProcess process, ref Action reportProgress)
    {
        // Any byte left after the final frame is treated as a fault.
        if (process.Output.ReadByte() != -1) throw ArchiveAssessmentWire.Fault();
        reportProgress();
    }

    /// <summary>
    /// Allows 30 s, plus 2 s per MiB, plus extra, plus 5 ms per member, capped at 7200 s. Example:
    /// 100 MiB and 1000 members give 30 + 200 + 5 = 235 s. Inputs over 80 GiB or 200,000 members
    /// are rejected.
    /// </summary>
    public static TimeSpan CpuAllowance(long actualInputBytes, int knownMembers = 0,
        TimeSpan extra = default)
    {
        if (actualInputBytes is < 0 or > 80L * 1024 * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(actualInputBytes));
        if (knownMembers is < 0 or > 200_000) throw new ArgumentOutOfRangeException(nameof(knownMembers));
        if (extra < TimeSpan.Zero || extra.TotalSeconds > 7200) throw new ArgumentOutOfRangeException(nameof(extra));
        return TimeSpan.FromSeconds(Math.Min(7200, 30 + actualInputBytes / (1024d * 1024) * 2 +
            extra.TotalSeconds + knownMembers * 0.005));
    }
}

public sealed record ArchiveAssessmentRequest(ArchiveWriteProfile Profile, long SourceLength,
    string SourceSha256);

public sealed record ArchiveAssessment(ArchiveWriteManifest Manifest, string CatalogRevision,
    long SourceLength, string SourceSha256)
{
    /// <summary>
    /// Set only when the assessed archive is a cabinet.
    /// </summary>
    public IReadOnlyList<ArchiveCabFolderWitness>? FolderWitnesses { get; init; }
}

/*
 * Runs the isolated side of an archive assessment: after a Hello, it reads one request, receives
 * RAR5 or 7z passwords when needed, and reads the archive bytes through a proxy stream whose reads
 * become request/reply frames on the same input and output. It hashes the whole source against the
 * pinned SHA-256, then rewinds and parses it with the format's strict reader. The TAR family is
 * decoded a second time and compared with the first catalog. The resulting manifest goes back as a
 * Catalog record, one Member record per member, FolderWitnesses for CAB only, and a Result
 * carrying the manifest digest. Any ArchiveWriteException is instead reported as a Failure message
 * with a four-byte reason code.
 */
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

public static class ArchiveAssessmentWorker {
    public static int RunAfterIsolation(Stream input, Stream output, Guid nonce,
        CancellationToken ct = default, ushort protocolVersion = 1)
        => Run(input, output, nonce, false, ct, protocolVersion);
    public static int RunVerificationAfterIsolation(Stream input, Stream output, Guid nonce,
        CancellationToken ct = default, ushort protocolVersion = 1)
        => Run(input, output, nonce, true, ct, protocolVersion);

    private static int Run(Stream input, Stream output, Guid nonce, bool verification,
        CancellationToken ct, ushort protocolVersion)
    {
        // Inbound and outbound traffic each get their own protocol instance, built from identical
        // arguments, so reads and writes keep separate state.
        var receive = new ArchiveWorkerProtocol(nonce, 687328985088L,
            protocolVersion);
        var send = new ArchiveWorkerProtocol(nonce, 687328985088L,
            protocolVersion);
        var receiveRecords = new ArchiveWorkerRecords(receive, input, false);
        var sendRecords = new ArchiveWorkerRecords(send, output, true);
        // Only ArchiveWriteException becomes a Failure message; any other exception, including
        // OperationCanceledException from ct, propagates out of Run.
        try {
            // Hello is written before anything is read; HelloFor gives a different payload for
            // verification and read mode.
            send.Write(output, ArchiveWorkerMessage.Hello,
                ArchiveAssessmentWire.HelloFor(verification, protocolVersion));
            var request = ArchiveAssessmentWire.ReadRequest(
                receiveRecords.Read(ArchiveControlRecord.Request));
            // Standalone formats and the eight listed formats pass; anything else fails here,
            // before any password exchange.
            if (!ArchiveStandalone.IsStandalone(request.Profile.Format) &&
                request.Profile.Format is not (ArchiveWriteFormat.Store or ArchiveWriteFormat.Tar or
                    ArchiveWriteFormat.TarGzip or ArchiveWriteFormat.TarBzip2 or ArchiveWriteFormat.TarZstd or
                    ArchiveWriteFormat.SevenZip or ArchiveWriteFormat.Rar5 or ArchiveWriteFormat.Cab))
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedProfile,
                    "This worker profile has not been implemented.");
            // Only RAR5 and 7z requests receive passwords, bound to the worker role and the
            // request digest; for other formats the variables stay null, which `using` accepts.
            using var rarPasswords = request.Profile.Format == ArchiveWriteFormat.Rar5
                ? Rar5WorkerPasswords.Receive(receive, input, request.Profile,
                    verification ? ArchiveWorkerRole.Verification : ArchiveWorkerRole.Read,
                    ArchiveAssessmentWire.RequestDigest(request), true, false, ct)
                : null;
            using var sevenPassword = request.Profile.Format == ArchiveWriteFormat.SevenZip
                ? SevenZipWorkerPassword.Receive(receive, input, request.Profile,
                    verification ? ArchiveWorkerRole.Verification : ArchiveWorkerRole.Read,
                    ArchiveAssessmentWire.RequestDigest(request), ct)
                : null;
            // Each frame the proxy stream needs is sent on output, and the call blocks until the
            // matching reply is read from input; cancellation is checked before every round trip.
            var proxy = new ArchiveProxyConnection(frame => {
                ct.ThrowIfCancellationRequested();
                send.Write(output, frame.Kind, frame.Payload);
                return receive.Read(input);
            });
            using var source = new ArchiveProxyStream(proxy, 0,
                request.SourceLength, request.SourceLength, false);
            // The digest is uppercase hex and the comparison is ordinal, so the pinned value must
            // use the same uppercase hex.
            var physicalDigest = PhysicalDigest(source, ct);
            if (physicalDigest != request.SourceSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                    "The pinned source differs from its reviewed revision.");
            // Hashing read the source to its end, so every parser below needs it rewound first.
            source.Position = 0;
            // Only the CAB branch sets this; when it stays null, no FolderWitnesses record is
            // sent.
            IReadOnlyList<ArchiveCabFolderWitness>? folderWitnesses = null;
            ArchiveWriteManifest manifest;
            if (request.Profile.Format == ArchiveWriteFormat.Rar5) {
                // rarPasswords is non-null here because the Rar5 format made Receive run above.
                var rar = StrictRar5Catalog.Read(source, ct, rarPasswords!.Read);
                // The parser's own digest and length are checked again, so a source that changed
                // between the hashing pass and the parsing pass is rejected.
                if (rar.Physical.Revision != physicalDigest ||
                    rar.Physical.Length != request.SourceLength)
                    throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                        "The complete RAR source changed during assessment.");
                manifest = Rar5SemanticCatalog.Assessment(rar,
                    request.Profile, ct).Manifest;
            } else if (request.Profile.Format == ArchiveWriteFormat.SevenZip)
                manifest = sevenPassword is null
                    ? SevenZipAssessment(default)
                    : sevenPassword.UseOnce<ArchiveWriteManifest>(SevenZipAssessment);
            else if (ArchiveStandalone.IsStandalone(request.Profile.Format))
                manifest = StandaloneRewriteEngine.Assess(source, request.Profile, ct);
            else if (request.Profile.Format == ArchiveWriteFormat.Store)
            {
                var zip = StrictZipCatalog.Read(source, ct);
                if (zip.Revision != physicalDigest || zip.Length != request.SourceLength)
                    throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                        "The complete ZIP source changed during assessment.");
                manifest = StrictZipCatalog.Manifest(request.Profile, zip, ct);
            }
            else if (request.Profile.Format == ArchiveWriteFormat.Cab)
            {
                // The CAB reader takes the digest from the caller, so only the length is checked
                // here.
                var cab = StrictCabCatalog.Read(source, physicalDigest, ct);
                if (cab.Length != request.SourceLength)
                    throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                        "The complete CAB source changed during assessment.");
                manifest = StrictCabCatalog.Manifest(
                    request.Profile, cab, ct);
                folderWitnesses = cab.Witnesses;
            }
            else
            {
                // These defaults match Manifest's own parameter defaults; each compressed branch
                // overrides only its own wrapper field, and plain TAR keeps all four.
                byte gzipOperatingSystem = 0xff;
                byte bzip2BlockSize = 9;
                byte zstdChecksum = 1;
                byte? gzipExtraFlags = null;
                TarWriteCatalog tarCatalog;
                if (request.Profile.Format == ArchiveWriteFormat.Tar)
                {
                    // request.SourceSha256 equals physicalDigest here, because the check above
                    // already enforced it.
                    tarCatalog = StrictTarCatalog.Read(source, ct);
                    if (tarCatalog.Revision != request.SourceSha256 ||
                        tarCatalog.Length != request.SourceLength)
                        throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                            "The pinned TAR changed during assessment.");
                    // A second, independent decode from the start must produce the same members as
                    // the catalog.
                    source.Position = 0;
                    StrictTarCatalog.CompareDecoder(source, tarCatalog, ct);
                }
                else if (request.Profile.Format == ArchiveWriteFormat.TarGzip)
                {
                    var gzip = GzipTarRewriteEngine.Read(source, ct);
                    tarCatalog = gzip.Tar;
                    gzipOperatingSystem = gzip.OperatingSystem;
                    gzipExtraFlags = gzip.ExtraFlags;
                    source.Position = 0;
                    // The second gzip pass must see the same wrapper fields; a null extra-flags
                    // value from the first pass compares as 0.
                    using var decoder = new StrictGzipReadStream(source, ct);
                    if (decoder.OperatingSystem != gzipOperatingSystem ||
                        (byte)(gzipExtraFlags ?? 0) != decoder.ExtraFlags)
                        throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                            "The gzip wrapper changed between assessment passes.");
                    // After the tar comparison, the rest of the decoder output is drained so the
                    // entire compressed stream is read through.
                    StrictTarCatalog.CompareDecoder(decoder, tarCatalog, ct);
                    decoder.CopyTo(Stream.Null);
                }
                else if (request.Profile.Format == ArchiveWriteFormat.TarBzip2)
                {
                    var bzip2 = Bzip2TarRewriteEngine.Read(source, ct);
                    tarCatalog = bzip2.Tar;
                    bzip2BlockSize = bzip2.BlockSize;
                    source.Position = 0;
                    using var decoder = new StrictBzip2ReadStream(source, ct);
                    if (decoder.BlockSize != bzip2BlockSize)
                        throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                            "The BZip2 block size changed between passes.");
                    StrictTarCatalog.CompareDecoder(decoder, tarCatalog, ct);
                    decoder.CopyTo(Stream.Null);
                }
                else if (request.Profile.Format == ArchiveWriteFormat.TarZstd)
                {
                    var zstd = ZstdTarRewriteEngine.Read(source, ct);
                    tarCatalog = zstd.Tar;
                    // The checksum flag is stored as a byte, 1 when present and 0 when absent.
                    zstdChecksum = (byte)(zstd.Header.Checksum ? 1 : 0);
                    source.Position = 0;
                    using var decoder = new StrictZstdReadStream(source, ct);
                    // The complete raw frame header must match byte for byte, not just the
                    // checksum flag.
                    if (!decoder.Header.Bytes.SequenceEqual(zstd.Header.Bytes))
                        throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                            "The Zstandard header changed between passes.");
                    StrictTarCatalog.CompareDecoder(decoder, tarCatalog, ct);
                    decoder.CopyTo(Stream.Null);
                }
                else
                    throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedProfile,
                        "This worker profile has not been implemented.");
                manifest = Manifest(request.Profile, tarCatalog.Format, tarCatalog.Members, ct,
                    gzipOperatingSystem, gzipExtraFlags, bzip2BlockSize, zstdChecksum);
            }
            // The assessment pairs the manifest with the source digest and length that were
            // checked above.
            var assessment = new ArchiveAssessment(manifest,
                physicalDigest, request.SourceLength, physicalDigest);
            // The records go out in a fixed order: the catalog, then every member in manifest
            // order, then optional CAB witnesses, and last the Result.
            sendRecords.Write(ArchiveControlRecord.Catalog,
                ArchiveAssessmentWire.Catalog(assessment));
            foreach (var member in manifest.Members) {
                ct.ThrowIfCancellationRequested();
                sendRecords.Write(ArchiveControlRecord.Member,
                    ArchiveAssessmentWire.Member(member));
            }
            if (folderWitnesses is not null)
                sendRecords.Write(ArchiveControlRecord.FolderWitnesses,
                    ArchiveAssessmentWire.FolderWitnesses(folderWitnesses));
            // The manifest digest is hex text and is sent as its raw decoded bytes.
            send.Write(output, ArchiveWorkerMessage.Result,
                Convert.FromHexString(manifest.Digest));
            return 0;

            // The local function captures source, request, physicalDigest and ct; an empty
            // password means the catalog is read with no password session.
            ArchiveWriteManifest SevenZipAssessment(ReadOnlySpan<char> password)
            {
                using var passwordSession = password.IsEmpty ? null :
                    new SevenZipReadPasswordSession(password,
                        new ArchiveCryptoWorkBudget(), ct);
                var catalog = StrictSevenZipCatalog.Read(source, ct, passwordSession);
                if (catalog.Physical.Revision != physicalDigest ||
                    catalog.Physical.Length != request.SourceLength)
                    throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                        "The complete 7z source changed during assessment.");
                return SevenZipSemanticCatalog.Assessment(catalog, request.Profile, ct).Manifest;
            }
        } catch (ArchiveWriteException exception) {
            // In read mode under protocol version 2, a failure that requires a password is
            // reported as Unsafe; verification mode and other versions send the exception's own
            // reason, as little-endian Int32.
            var error = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(error,
                !verification && protocolVersion == 2 &&
                exception.RequiresPassword
                    ? (int)ArchiveWriteReason.Unsafe
                    : (int)exception.Reason);
            try {
                send.Write(output, ArchiveWorkerMessage.Failure, error);
            } catch (IOException) {
                // If the failure record cannot be delivered to a collapsed peer, reject it.
                return 1;
            }
            // A failure that was delivered still exits with 0, because the outcome travels in the
            // protocol; only an undeliverable failure returns 1.
            return 0;
        }
    }
    /// <summary>
    /// Converts tar entries, in order, into manifest members and charges each one to a fresh
    /// ArchiveWriteBudget for member count, logical bytes and metadata size. The TAR feature byte
    /// is 1 when there are no members or the format is Ustar, and 2 otherwise: three Pax entries
    /// give 2, zero Pax entries give 1.
    /// </summary>
    internal static ArchiveWriteManifest Manifest(ArchiveWriteProfile profile,
        TarEntryFormat format, IReadOnlyList<TarWriteMember> source, CancellationToken ct,
        byte operatingSystem = 255, byte? extraFlags = null, byte bzip2BlockSize = 9,
        byte zstdChecksum = 1)
    {
        var members = new List<ArchiveManifestMember>(source.Count);
        var budget = new ArchiveWriteBudget();
        foreach (var entry in source) {
            ct.ThrowIfCancellationRequested();
            // Computed once, this length serves both as the budget figure and as the buffer size
            // for Metadata.
            var metadataLength = MetadataLength(entry);
            var pathBytes = Encoding.UTF8.GetByteCount(entry.Name);
            budget.AddMember();
            budget.AddLogicalBytes(entry.Length);
            // Retained strings, path UTF-8, exact extensions, and transcript margin.
            budget.AddMetadata(pathBytes + metadataLength + 64L, 2L * entry.Name.Length +
                metadataLength + 512, 0);
            members.Add(new(entry.Name, entry.Type, entry.Occurrence, entry.Length, entry.Sha256,
                Metadata(entry, metadataLength)));
        }
        return new ArchiveWriteManifest(profile, members, ArchiveTarFeatures.Create(profile,
            source.Count == 0 || format == TarEntryFormat.Ustar ? (byte)1 : (byte)2,
            operatingSystem, extraFlags, bzip2BlockSize, zstdChecksum));
    }
    /// <summary>
    /// Hashes from the current position to the end in 65524-byte reads, checking cancellation after
    /// each read, and returns uppercase hex; the stream is left at its end. An empty stream gives
    /// the SHA-256 of no bytes.
    /// </summary>
    internal static string PhysicalDigest(Stream source, CancellationToken ct)
    {
        var buffer = new byte[65524];
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        int count;
        while ((count = source.Read(buffer)) > 0) {
            ct.ThrowIfCancellationRequested();
            sha.AppendData(buffer, 0, count);
        }
        return Convert.ToHexString(sha.GetHashAndReset());
    }
    /// <summary>
    /// True when any timestamp the member has cannot be expressed as DateTime ticks; in that case
    /// every timestamp of the member switches to the seconds-plus-nanoseconds form.
    /// </summary>
    private static bool FineTime(TarWriteMember member)
        => !ArchiveTimestamp.FromUnixSeconds(member.Modified).FitsTicks ||
            (member.Accessed is { } accessed &&
                !ArchiveTimestamp.FromUnixSeconds(accessed).FitsTicks) ||
            (member.Changed is { } changed &&
                !ArchiveTimestamp.FromUnixSeconds(changed).FitsTicks);
    /// <summary>
    /// Predicts the size of the serialized metadata. It uses 8 bytes per timestamp in tick form and
    /// 12 in fine form, the UTF-8 byte counts of both names, and 2 presence flags. Example: user
    /// "root", group "wheel", no access or change time, ticks fit: 22+8+4+5+2 = 41.
    /// </summary>
    private static int MetadataLength(TarWriteMember member) => checked(22 +
        (FineTime(member) ? 12 : 8) + Encoding.UTF8.GetByteCount(member.UserName) +
        Encoding.UTF8.GetByteCount(member.GroupName) + 2 +
        (member.Accessed is null ? 0 : FineTime(member) ? 12 : 8) +
        (member.Changed is null ? 0 : FineTime(member) ? 12 : 8));
    /// <summary>
    /// The layout is: version 1 (ticks) or 2 (fine), mode, uid, gid, then user and group as
    /// Int32-length-prefixed UTF-8, then the modification time, which is always present. Access
    /// time and change time each follow a boolean presence flag. BinaryWriter writes little-endian.
    /// </summary>
    private static byte[] Metadata(TarWriteMember member, int length)
    {
        using var stream = new MemoryStream(length);
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        // The fine/ticks choice is made once per member, so all of its timestamps share one
        // encoding.
        var fine = FineTime(member);
        writer.Write(fine ? (ushort)2 : (ushort)1);
        writer.Write(member.Mode); writer.Write(member.Uid); writer.Write(member.Gid);
        Text(member.UserName); Text(member.GroupName); ExactTime(member.Modified);
        Time(member.Accessed); Time(member.Changed);
        return stream.ToArray();

        void Text(string text) {
            var bytes = Encoding.UTF8.GetBytes(text);
            writer.Write(bytes.Length); writer.Write(bytes);
        }
        void Time(decimal? value) {
            writer.Write(value is not null);
            if (value is { } exact) ExactTime(exact);
        }
        void ExactTime(decimal value) {
            var exact = ArchiveTimestamp.FromUnixSeconds(value);
            if (fine) {
                writer.Write(exact.Seconds);
                writer.Write(exact.Nanoseconds);
            } else
                writer.Write(exact.ToDateTimeOffset().UtcTicks);
        }
    }
}

/*
 * Opening an old edit checks the process, the record's fields and the working path. It then opens
 * five handles in order: root, session, files, record and working. The constructor captures a
 * baseline: directory security digests, file versions, outer metadata digests, the origin and the
 * record hash. It then confirms that baseline once. Review recomputes every part of the baseline
 * and throws on any difference. CopyTo brackets the streamed, hashed copy of the working bytes
 * with a Review on each side. Dispose releases the handles in reverse order.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace LanteZo.Platform.Windows.Archives;

// Reads one currently supported old edit without publishing or changing it.
// The root, session and files directories, the record and the working file
// are held open, checked for owner-only permissions and single links, and
// compared with metadata captured before and after every byte is read.
internal sealed class WindowsLegacyEditSource : ILegacyEditSource, IDisposable
{
    /// <summary>
    /// The limits are 1,048,576 bytes for the record and 1,073,741,824 bytes for the working file.
    /// Open, the constructor and ReadRecord enforce them.
    /// </summary>
    private const long MaximumRecordBytes = 1024 * 1024;
    private const long MaximumWorkingBytes = 1024L * 1024 * 1024;

    private readonly WindowsArchiveDirectory root;
    private readonly WindowsArchiveDirectory session;
    private readonly WindowsArchiveDirectory files;
    private readonly WindowsArchiveFile record;
    private readonly WindowsArchiveFile working;
    private readonly string owner;
    /// <summary>
    /// These are hex SHA-256 digests of each directory's owner and DACL descriptor, taken at
    /// construction and compared by every Review.
    /// </summary>
    private readonly string rootSecurity;
    private readonly string sessionSecurity;
    private readonly string filesSecurity;
    private readonly string recordSha256;
    /// <summary>
    /// These are digests of the outer metadata of each file. Review requires them to stay
    /// identical.
    /// </summary>
    private readonly string recordMetadata;
    private readonly string workingMetadata;
    private readonly ArchiveObjectVersion recordVersion;
    private readonly ArchiveObjectVersion workingVersion;
    /// <summary>
    /// Review checks this flag, so Review and CopyTo throw ObjectDisposedException after disposal.
    /// </summary>
    private bool disposed;

    internal EditSessionRecord Session { get; }
    /// <summary>
    /// This is built from the version captured at construction and does not read the file again.
    /// </summary>
    internal EditFileVersion Working => new(
        workingVersion.Identity, workingVersion.Length, workingVersion.Sha256);
    internal ArchiveOriginSnapshot Origin { get; }
    internal string RecordSha256 => recordSha256;
    internal string RootPath => root.DisplayPath;
    internal string RootIdentity => root.Identity.ToString();
    internal string SessionIdentity => session.Identity.ToString();
    internal string FilesIdentity => files.Identity.ToString();
    internal string RecordIdentity => recordVersion.Identity;

    EditSessionRecord ILegacyEditSource.Session => Session;
    EditFileVersion ILegacyEditSource.Working => Working;
    ArchiveOriginSnapshot ILegacyEditSource.Origin => Origin;
    string ILegacyEditSource.RootPath => RootPath;
    string ILegacyEditSource.RootIdentity => RootIdentity;
    string ILegacyEditSource.SessionIdentity => SessionIdentity;
    string ILegacyEditSource.FilesIdentity => FilesIdentity;
    string ILegacyEditSource.RecordIdentity => RecordIdentity;
    string ILegacyEditSource.RecordSha256 => RecordSha256;

    void ILegacyEditSource.Review(CancellationToken ct) => Review(ct);
    void ILegacyEditSource.CopyTo(Stream destination, CancellationToken ct) => CopyTo(destination, ct);

    private WindowsLegacyEditSource(WindowsArchiveDirectory root,
        WindowsArchiveDirectory session, WindowsArchiveDirectory files, WindowsArchiveFile record,
        WindowsArchiveFile working, EditSessionRecord expected, string owner, CancellationToken ct)
    {
        this.root = root;
        this.session = session;
        this.files = files;
        this.record = record;
        this.working = working;
        this.owner = owner;
        Session = expected;

        // Directories are reviewed before the files are examined. Each version is captured before
        // the metadata, so the lengths checked below come from the captured versions.
        rootSecurity = ReviewDirectory(root, owner, ct);
        sessionSecurity = ReviewDirectory(session, owner, ct);
        filesSecurity = ReviewDirectory(files, owner, ct);
        recordVersion = record.CaptureVersion(ct);
        workingVersion = working.CaptureVersion(ct);
        var recordMetadata = record.CaptureOuterMetadata(ct);
        var workingMetadata = working.CaptureOuterMetadata(ct);
        RequireSecurity(recordMetadata.SecurityDescriptor, owner);
        RequireSecurity(workingMetadata.SecurityDescriptor, owner);
        // A second hard link or an oversized file rejects the edit here, before any stream review
        // or record read.
        if (recordMetadata.LinkCount != 1 || workingMetadata.LinkCount != 1
            || recordVersion.Length > MaximumRecordBytes
            || workingVersion.Length > MaximumWorkingBytes)
            throw Changed("The old edit files are linked or exceed their byte limits.");
        this.recordMetadata = recordMetadata.Digest;
        this.workingMetadata = workingMetadata.Digest;
        Origin = workingMetadata.Origin;
        // The record must carry no origin. The working file's streams are checked against the
        // origin just taken from its own metadata.
        record.ReviewLegacyStreams(
            recordVersion.Length, ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.Standard), ct);
        working.ReviewLegacyStreams(workingVersion.Length, Origin, ct);
        // The record bytes must hash to the captured version's digest and also parse to exactly
        // the expected record. Otherwise the file would not be the edit that was asked for.
        var recordBytes = ReadRecord(ct);
        recordSha256 = Digest(recordBytes);
        if (recordSha256 != recordVersion.Sha256
            || EditSessionStore.ParseRecord(recordBytes, session.DisplayPath, false) != expected)
            throw Changed("The old edit record changed before admission.");
        // A full Review closes construction, so the new baseline is confirmed right after it is
        // taken.
        Review(ct);
    }

    internal static WindowsLegacyEditSource Open(
        string legacyRoot, EditSessionRecord expected, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Both non-Windows systems and an elevated token are refused.
        if (!OperatingSystem.IsWindows() || Core.State.WindowsTokenAuthority.IsHighIntegrity)
            throw new UnauthorizedAccessException(
                "Old edit admission requires an unelevated Windows session.");
        // Only supported records of version 1 or 2 are accepted. The storage root identity must be
        // empty, and the Id must be a GUID in "N" form, which is 32 hex digits without hyphens.
        if (!expected.IsSupported ||
            expected.Version is not (1 or 2)
            || expected.StorageRootIdentity.Length != 0
            || !Guid.TryParseExact(expected.Id, "N", out _))
            throw Changed("Only an exact old edit record can enter read-only admission.");
        // For example, a root of "D:\old\" is trimmed to "D:\old". The working path must then
        // equal "D:\old\<Id>\files\<leaf>", compared without case, or admission fails.
        var configuredRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(legacyRoot));
        var leaf = Path.GetFileName(expected.WorkingPath);
        WindowsArchiveDirectory.ValidateLeaf(leaf);
        var identityRoot = Path.Combine(configuredRoot, expected.Id);
        if (!string.Equals(expected.WorkingPath,
            Path.Combine(identityRoot, "files", leaf), StringComparison.OrdinalIgnoreCase))
            throw Changed("The old working path differs from its configured root.");
        using var current = WindowsIdentity.GetCurrent();
        // This is the current user's SID string. Every descriptor reviewed later must name it as
        // owner and may grant it access.
        var owner = current.User?.Value
            ?? throw new UnauthorizedAccessException("The old edit owner is unavailable.");
        // If Open or the constructor throws, the finally block disposes whatever was opened, in
        // reverse order. On success these locals are set to null first, so ownership passes to the
        // instance.
        WindowsArchiveDirectory? rootHandle = null;
        WindowsArchiveDirectory? sessionHandle = null;
        WindowsArchiveDirectory? filesHandle = null;
        WindowsArchiveFile? recordHandle = null;
        WindowsArchiveFile? workingHandle = null;
        try
        {
            rootHandle = WindowsArchiveDirectory.OpenLegacyReadOnly(configuredRoot);
            sessionHandle = WindowsArchiveDirectory.OpenLegacyReadOnly(identityRoot);
            filesHandle = WindowsArchiveDirectory.OpenLegacyReadOnly(Path.Combine(identityRoot, "files"));
            recordHandle = sessionHandle.OpenSource("session.json", MaximumRecordBytes);
            workingHandle = filesHandle.OpenSource(leaf, MaximumWorkingBytes);
            var source = new WindowsLegacyEditSource(rootHandle, sessionHandle, filesHandle,
                recordHandle, workingHandle, expected, owner, ct);
            rootHandle = sessionHandle = filesHandle = null;
            recordHandle = workingHandle = null;
            return source;
        }
        finally
        {
            workingHandle?.Dispose();
            recordHandle?.Dispose();
            filesHandle?.Dispose();
            sessionHandle?.Dispose();
            rootHandle?.Dispose();
        }
    }

    /// <summary>
    /// The directories are checked first, then the file versions, then the security, streams and
    /// metadata. A record re-read that hashes differently also fails.
    /// </summary>
    internal void Review(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (ReviewDirectory(root, owner, ct) != rootSecurity
            || ReviewDirectory(session, owner, ct) != sessionSecurity
            || ReviewDirectory(files, owner, ct) != filesSecurity)
            throw Changed("The old edit directory permissions or names changed.");
        if (record.CaptureVersion(ct) != recordVersion || working.CaptureVersion(ct) != workingVersion)
            throw Changed("The old record or working bytes changed.");
        var recordMetadata = record.CaptureOuterMetadata(ct);
        var workingMetadata = working.CaptureOuterMetadata(ct);
        RequireSecurity(recordMetadata.SecurityDescriptor, owner);
        RequireSecurity(workingMetadata.SecurityDescriptor, owner);
        record.ReviewLegacyStreams(
            recordVersion.Length, ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.Standard), ct);
        working.ReviewLegacyStreams(workingVersion.Length, workingMetadata.Origin, ct);
        if (recordMetadata.Digest != this.recordMetadata
            || workingMetadata.Digest != this.workingMetadata
            || workingMetadata.Origin.Digest != Origin.Digest
            || Digest(ReadRecord(ct)) != recordSha256)
            throw Changed("The old edit metadata, origin or record changed.");
    }

    internal void CopyTo(Stream destination, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
            throw new ArgumentException("The adoption destination must be writable.", nameof(destination));
        Review(ct);
        // The copy starts from byte 0 wherever earlier reads left the position. It copies exactly
        // the captured length.
        working.Position = 0;
        var remaining = workingVersion.Length;
        var buffer = new byte[1024 * 1024];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            while (remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                // Each read asks for at most the buffer size or what remains. For example, 2.5 MiB
                // is read as 1 MiB, 1 MiB, then 0.5 MiB.
                var read = working.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                // If the file ends early, the copy throws. Bytes already written stay in the
                // destination.
                if (read <= 0)
                    throw Changed("The old working file ended during copy.");
                hash.AppendData(buffer, 0, read);
                destination.Write(buffer, 0, read);
                remaining -= read;
            }
            // The hash of the copied bytes must equal the captured digest. The Review that follows
            // confirms nothing changed during the copy.
            if (Convert.ToHexString(hash.GetHashAndReset()) != workingVersion.Sha256)
                throw Changed("The old working bytes changed while copied.");
            Review(ct);
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    private byte[] ReadRecord(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        record.Position = 0;
        var length = record.Length;
        if (length is < 0 or > MaximumRecordBytes)
            throw Changed("The old edit record exceeds its byte limit.");
        // The length is at most MaximumRecordBytes at this point, so the checked cast cannot
        // overflow.
        var bytes = new byte[checked((int)length)];
        record.ReadExactly(bytes);
        // A further byte after the expected length means the record grew during the read.
        if (record.ReadByte() != -1)
            throw Changed("The old edit record grew during its read.");
        return bytes;
    }

    /// <summary>
    /// The namespace is verified before and after the descriptor is read, so the descriptor belongs
    /// to the same named directory. The result is the descriptor's hex SHA-256 digest.
    /// </summary>
    private static string ReviewDirectory(
        WindowsArchiveDirectory directory, string owner, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        directory.VerifyNamespace();
        WindowsArchiveNative.SourceDirectory(directory.Handle);
        var descriptor = WindowsArchiveNative.ReadOwnerDaclSecurity(directory.Handle);
        RequireSecurity(descriptor, owner);
        directory.VerifyNamespace();
        return Digest(descriptor);
    }

    private static void RequireSecurity(ReadOnlySpan<byte> descriptor, string owner)
    {
        var security = new RawSecurityDescriptor(descriptor.ToArray(), 0);
        // A missing owner match, a null DACL, or a DACL with no entries or more than 64 entries is
        // rejected.
        if (security.Owner?.Value != owner || security.DiscretionaryAcl is not { } acl
            || acl.Count is < 1 or > 64)
            throw Changed("The old edit permissions are ambiguous or exposed.");
        var aces = acl.GetEnumerator();
        while (aces.MoveNext())
        {
            if (aces.Current is not CommonAce ace || ace.IsCallback)
                throw Changed("The old edit has an unreviewable access rule.");
            // Deny entries are always allowed. Allow entries may name only the owner, LocalSystem
            // (S-1-5-18), Administrators (S-1-5-32-544) or Creator Owner (S-1-3-0).
            if (ace.AceQualifier != AceQualifier.AccessDenied
                && (ace.AceQualifier != AceQualifier.AccessAllowed
                    || ace.SecurityIdentifier.Value != owner
                        && ace.SecurityIdentifier.Value is not (
                            "S-1-5-18" or "S-1-5-32-544" or "S-1-3-0")))
                throw Changed("The old edit grants access beyond its owner and system administrators.");
        }
    }

    /// <summary>
    /// This produces uppercase hex, the same form used by the other digest comparisons here.
    /// </summary>
    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static IOException Changed(string reason) =>
        new(reason + " Its recovery folder is kept.");

    public void Dispose()
    {
        // A second call does nothing. Handles are released in the reverse of the order Open
        // acquired them.
        if (disposed) return;
        disposed = true;
        working.Dispose();
        record.Dispose();
        files.Dispose();
        session.Dispose();
        root.Dispose();
    }
}

/*
 * Admits an old edit session read-only. Open checks the expected record's shape and opens handles
 * to the legacy root, the session directory named by the record id, its files subdirectory,
 * session.json and the working file. The constructor captures the identities, metadata digests and
 * SHA-256 hashes of those handles as a baseline. Review re-checks ownership and directory rules,
 * confirms each name still resolves to the same held object and recomputes every digest, throwing
 * IOException on any difference. CopyTo streams the working bytes between two reviews, and the
 * instance owns all five handles until Dispose.
 */
using System.Security.Cryptography;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;
using Native = LanteZo.Core.Archives.Unix.UnixArchiveNative;

namespace LanteZo.Core.Edit;

/// <summary>
/// Opens an old recovery record below the configured legacy edit root through
/// held handles. The record and working inspections bind one private root,
/// session directory, record name, working name and working bytes.
/// </summary>
internal sealed class UnixLegacyEditSource : ILegacyEditSource, IDisposable
{
    /// <summary>
    /// Root path with any trailing separator removed; Review re-pins the root by this path and
    /// checks its parent directory through it.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Working file name, re-resolved under the files directory on every review.
    /// </summary>
    private readonly string leaf;
    /// <summary>
    /// User id from RequireOrdinaryIdentity; every owner check compares against this value.
    /// </summary>
    private readonly uint user;
    /// <summary>
    /// Handles owned by this instance from construction until Dispose, which releases them in
    /// reverse order of opening.
    /// </summary>
    private readonly SafeFileHandle root;
    private readonly SafeFileHandle session;
    private readonly SafeFileHandle files;
    private readonly SafeFileHandle record;
    private readonly SafeFileHandle working;
    /// <summary>
    /// Baseline identities taken once in the constructor; Review fails if a held handle or a
    /// re-resolved name reports anything else.
    /// </summary>
    private readonly string rootIdentity;
    private readonly string sessionIdentity;
    private readonly string filesIdentity;
    private readonly string recordIdentity;
    private readonly string workingIdentity;
    /// <summary>
    /// Metadata digests of the record and working file at admission, compared on each review.
    /// </summary>
    private readonly string recordMetadata;
    private readonly string workingMetadata;
    /// <summary>
    /// Uppercase hex SHA-256 strings from Convert.ToHexString, so every comparison is between
    /// strings of the same form.
    /// </summary>
    private readonly string recordSha256;
    private readonly string workingSha256;
    private readonly string originDigest;
    /// <summary>
    /// Length from the admission metadata; it only feeds Working.
    /// </summary>
    private readonly long workingLength;
    private bool disposed;

    internal EditSessionRecord Session { get; }
    /// <summary>
    /// Builds a new value on each access from the admission baseline.
    /// </summary>
    internal EditFileVersion Working => new(workingIdentity, workingLength, workingSha256);
    internal ArchiveOriginSnapshot Origin { get; }
    internal string RootPath => path;
    internal string RecordSha256 => recordSha256;
    internal string RootIdentity => rootIdentity;
    internal string SessionIdentity => sessionIdentity;
    internal string FilesIdentity => filesIdentity;
    internal string RecordIdentity => recordIdentity;
    EditSessionRecord ILegacyEditSource.Session => Session;
    EditFileVersion ILegacyEditSource.Working => Working;
    ArchiveOriginSnapshot ILegacyEditSource.Origin => Origin;
    string ILegacyEditSource.RootPath => RootPath;
    string ILegacyEditSource.RootIdentity => RootIdentity;
    string ILegacyEditSource.SessionIdentity => SessionIdentity;
    string ILegacyEditSource.FilesIdentity => FilesIdentity;
    string ILegacyEditSource.RecordIdentity => RecordIdentity;
    string ILegacyEditSource.RecordSha256 => RecordSha256;
    /// <summary>
    /// Explicit interface members forward to the internal members so both paths share one
    /// implementation.
    /// </summary>
    void ILegacyEditSource.Review(CancellationToken ct) => Review(ct);
    void ILegacyEditSource.CopyTo(Stream destination, CancellationToken ct) => CopyTo(destination, ct);

    private UnixLegacyEditSource(string path, string leaf, uint user,
        SafeFileHandle root, SafeFileHandle session, SafeFileHandle files,
        SafeFileHandle record, SafeFileHandle working,
        EditSessionRecord expected, CancellationToken ct)
    {
        this.path = path;
        this.leaf = leaf;
        this.user = user;
        this.root = root;
        this.session = session;
        this.files = files;
        this.record = record;
        this.working = working;
        Session = expected;
        // Repeats the directory checks Open made, because the constructor is the point where the
        // baseline is fixed.
        RequireLegacyRoot(root, path, user);
        RequireDirectory(session, session: true, user);
        RequireInheritedFiles(files, session, user);
        rootIdentity = RequireStat(root).Identity.ToString();
        sessionIdentity = RequireStat(session).Identity.ToString();
        filesIdentity = RequireStat(files).Identity.ToString();
        // Byte budgets are 1 MiB for the record and 1 GiB for the working file; larger files fail
        // in Inspect.
        ArchiveUnixOuterMetadata recordMetadata = Inspect(record, 1048576L, user, ct);
        ArchiveUnixOuterMetadata workingMetadata = Inspect(working, 1073741824L, user, ct);
        workingMetadata.RequireSupportedExtendedAttributes();
        recordIdentity = recordMetadata.Identity.ToString();
        workingIdentity = workingMetadata.Identity.ToString();
        workingLength = workingMetadata.Native.Length;
        this.recordMetadata = recordMetadata.Digest;
        this.workingMetadata = workingMetadata.Digest;
        Origin = workingMetadata.Origin;
        originDigest = Origin.Digest;
        // The record bytes are hashed and parsed from the same read, so later reviews compare
        // against exactly what was admitted.
        byte[] bytes = ReadRecord(ct);
        recordSha256 = Digest(bytes);
        // The parsed record must equal the caller's expected value; a record edited after the
        // caller loaded it fails admission here.
        if (EditSessionStore.ParseRecord(bytes, Path.Combine(path, expected.Id), false)
            != expected)
            throw Changed("The legacy edit record changed before admission.");
        // Hashing stops at the metadata length, and Hash also fails if the file length moves
        // during the pass.
        workingSha256 = Hash(working, workingMetadata.Native.Length, ct);
        // The closing review also re-resolves each name, so an object replaced while construction
        // was running is caught before the instance is returned.
        Review(ct);
    }

    /// <summary>
    /// Rejects Windows and any record outside the accepted shape before touching the file system,
    /// then opens each handle from its held parent.
    /// </summary>
    internal static UnixLegacyEditSource Open(string legacyRoot, EditSessionRecord expected,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Unix legacy edit admission needs a Unix guest.");
        // Only versions 1 and 2 are accepted, StorageRootIdentity must be empty, and Id must be a
        // Guid in "N" form (32 hex digits, no hyphens).
        if (!expected.IsSupported
            || expected.Version is < 1 or > 2
            || expected.StorageRootIdentity.Length != 0
            || !Guid.TryParseExact(expected.Id, "N", out _))
            throw new IOException(
                "Only an exact supported old edit record can enter read-only admission.");
        // Trimming matters for RequireLegacyRoot: GetDirectoryName of "/a/legacy/" is "/a/legacy"
        // itself, while for "/a/legacy" it is the real parent "/a".
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(legacyRoot));
        string leaf = Path.GetFileName(expected.WorkingPath);
        EditDirectoryLease.ValidateLeaf(leaf);
        string session = Path.Combine(root, expected.Id);
        // With root "/a/legacy", Id X and leaf "doc.txt", WorkingPath must be exactly
        // "/a/legacy/X/files/doc.txt"; any other location is refused.
        if (expected.WorkingPath != Path.Combine(session, "files", leaf))
            throw Changed("The old working file does not belong to the configured legacy root.");
        uint user = Native.RequireOrdinaryIdentity();
        // Each handle is assigned as soon as it opens so the finally block can release whatever
        // was opened before a failure.
        SafeFileHandle? rootHandle = null, sessionHandle = null, filesHandle = null,
            recordHandle = null, workingHandle = null;
        try
        {
            rootHandle = Native.PinDirectory(root);
            RequireLegacyRoot(rootHandle, root, user);
            sessionHandle = Native.ChildDirectory(rootHandle, expected.Id);
            RequireDirectory(sessionHandle, session: true, user);
            filesHandle = Native.ChildDirectory(sessionHandle, "files");
            RequireInheritedFiles(filesHandle, sessionHandle, user);
            recordHandle = Native.Child(sessionHandle, "session.json", false);
            workingHandle = Native.Child(filesHandle, leaf, false);
            UnixLegacyEditSource source = new(root, leaf, user, rootHandle, sessionHandle,
                filesHandle, recordHandle, workingHandle, expected, ct);
            // Clearing the locals hands ownership to the new instance, so the finally block
            // disposes nothing on success but everything if the constructor throws.
            rootHandle = null;
            sessionHandle = null;
            filesHandle = null;
            recordHandle = null;
            workingHandle = null;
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
    /// Checks run in a fixed order: rules on held handles, their identities, names re-resolved to
    /// the same objects, then metadata and content digests.
    /// </summary>
    internal void Review(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        RequireLegacyRoot(root, path, user);
        RequireDirectory(session, session: true, user);
        RequireInheritedFiles(files, session, user);
        if (RequireStat(root).Identity.ToString() != rootIdentity
            || RequireStat(session).Identity.ToString() != sessionIdentity
            || RequireStat(files).Identity.ToString() != filesIdentity)
            throw Changed("The old edit directories changed.");
        // Each name is opened again and compared with the held handle, which catches a name that
        // now points at a different object even though the held one is unchanged.
        using (var current = Native.PinDirectory(path))
            if (RequireStat(current).Identity.ToString() != rootIdentity)
                throw Changed("The old edit root was replaced.");
        using (var current = Native.ChildDirectory(root, Session.Id))
            if (RequireStat(current).Identity.ToString() != sessionIdentity)
                throw Changed("The old session name was replaced.");
        using (var current = Native.ChildDirectory(session, "files"))
            if (RequireStat(current).Identity.ToString() != filesIdentity)
                throw Changed("The old files directory was replaced.");
        using (var current = Native.Child(session, "session.json", false))
            if (RequireStat(current).Identity.ToString() != recordIdentity)
                throw Changed("The old record name was replaced.");
        using (var current = Native.Child(files, leaf, false))
            if (RequireStat(current).Identity.ToString() != workingIdentity)
                throw Changed("The old working-file name was replaced.");
        ArchiveUnixOuterMetadata recordMetadata = Inspect(record,
            1048576L, user, ct);
        ArchiveUnixOuterMetadata workingMetadata = Inspect(working,
            1073741824L, user, ct);
        workingMetadata.RequireSupportedExtendedAttributes();
        // Cheap digest comparisons come first; the record is re-read and the working file rehashed
        // only if they all match.
        if (recordMetadata.Digest != this.recordMetadata
            || workingMetadata.Digest != this.workingMetadata
            || workingMetadata.Origin.Digest != originDigest
            || Digest(ReadRecord(ct)) != recordSha256
            || Hash(working, workingMetadata.Native.Length, ct) != workingSha256)
            throw Changed("The old edit bytes or metadata changed during review.");
    }

    /// <summary>
    /// Writes the working file to destination only after a review passes, and reviews again
    /// afterwards.
    /// </summary>
    internal void CopyTo(Stream destination, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
            throw new ArgumentException("The adoption destination must be writable.", nameof(destination));
        Review(ct);
        // The length comes from the live handle; if it differs from the admitted length, the hash
        // check below fails.
        long length = RandomAccess.GetLength(working);
        long offset = 0;
        byte[] buffer = new byte[1048576];
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            while (offset < length)
            {
                ct.ThrowIfCancellationRequested();
                // Each read asks for at most 1 MiB; with 2.5 MiB left the reads are 1 MiB, 1 MiB,
                // then 0.5 MiB.
                int read = RandomAccess.Read(working,
                    buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - offset)), offset);
                if (read <= 0) throw Changed("The old working file ended during its copy.");
                hasher.AppendData(buffer, 0, read);
                destination.Write(buffer, 0, read);
                offset += read;
            }
            // When this throws, destination already holds the copied bytes; the exception only
            // reports that they no longer match the admitted hash.
            if (Convert.ToHexString(hasher.GetHashAndReset()) != workingSha256)
                throw Changed("The old working bytes changed during copy.");
            Review(ct);
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    /// <summary>
    /// Reads the whole record into one array, failing if it exceeds 1 MiB, ends early or changes
    /// length during the read.
    /// </summary>
    private byte[] ReadRecord(CancellationToken ct)
    {
        long length = RandomAccess.GetLength(record);
        if (length < 0 || length > 1048576L)
            throw Changed("The old edit record exceeds its byte budget.");
        // A zero-length record yields an empty array and skips the loop.
        byte[] bytes = new byte[checked((int)length)];
        long offset = 0;
        while (offset < length)
        {
            ct.ThrowIfCancellationRequested();
            int count = RandomAccess.Read(record, bytes.AsSpan((int)offset), offset);
            if (count <= 0) throw Changed("The old edit record ended during its read.");
            offset += count;
        }
        // A second length check catches a file that grew or shrank while it was being read.
        if (RandomAccess.GetLength(record) != length)
            throw Changed("The old edit record changed during its read.");
        return bytes;
    }

    /// <summary>
    /// Requires the file to be owned by user, to have exactly one link and to have a length from 0
    /// up to limit.
    /// </summary>
    private static ArchiveUnixOuterMetadata Inspect(SafeFileHandle handle, long limit,
        uint user, CancellationToken ct)
    {
        var metadata = ArchiveUnixOuterMetadata.Capture(handle, ct);
        if (metadata.Native.Owner != user || metadata.Native.LinkCount != 1
            || metadata.Native.Length < 0 || metadata.Native.Length > limit)
            throw Changed("The old edit file is linked, exposed or exceeds its byte budget.");
        return metadata;
    }

    /// <summary>
    /// A null stat result becomes the same IOException as any other change.
    /// </summary>
    private static UnixStat RequireStat(SafeFileHandle handle) => UnixFiles.Stat(handle)
        ?? throw Changed("A held old edit object is unavailable.");

    /// <summary>
    /// Review and the constructor always pass true here; false would select the creation-directory
    /// rule instead.
    /// </summary>
    private static void RequireDirectory(SafeFileHandle handle, bool session, uint user)
    {
        if (session) Native.RequireEditDirectory(handle, user);
        else Native.RequireCreationDirectory(handle, user);
    }

    /// <summary>
    /// The root must be a directory owned by user, and its parent must pass
    /// RequirePrivateContainer.
    /// </summary>
    private static void RequireLegacyRoot(SafeFileHandle handle, string path, uint user)
    {
        UnixStat stat = RequireStat(handle);
        if (!stat.IsDirectory || stat.Owner != user)
            throw Changed("The old edit root is not a creator-owned directory.");
        using var parent = Native.PinDirectory(Path.GetDirectoryName(path));
        RequirePrivateContainer(parent, user);
    }

    /// <summary>
    /// The session directory must meet the edit-directory rule, and files must be a directory owned
    /// by user.
    /// </summary>
    private static void RequireInheritedFiles(SafeFileHandle files, SafeFileHandle session,
        uint user)
    {
        Native.RequireEditDirectory(session, user);
        UnixStat stat = RequireStat(files);
        if (!stat.IsDirectory || stat.Owner != user)
            throw Changed("The old working directory is not creator-owned.");
    }

    private static void RequirePrivateContainer(SafeFileHandle parent, uint user)
    {
        Native.RequireCreationDirectory(parent, user);
        // Mask 63 is octal 077, so the parent may carry no group or other permission bits at all.
        if ((RequireStat(parent).Mode & 63u) != 0u)
            throw Changed("The old edit root has a group-writable name outside a private parent.");
    }

    /// <summary>
    /// Hashes exactly length bytes in 1 MiB reads and fails if the file is shorter or its length
    /// changes.
    /// </summary>
    private static string Hash(SafeFileHandle handle, long length, CancellationToken ct)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[1048576];
        long offset = 0;
        try
        {
            while (offset < length)
            {
                ct.ThrowIfCancellationRequested();
                int read = RandomAccess.Read(handle,
                    buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - offset)), offset);
                if (read <= 0) throw Changed("The old working file ended during complete inspection.");
                hasher.AppendData(buffer, 0, read);
                offset += read;
            }
            if (RandomAccess.GetLength(handle) != length)
                throw Changed("The old working-file length changed.");
            return Convert.ToHexString(hasher.GetHashAndReset());
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    /// <summary>
    /// Hashes an in-memory array, used for the record bytes.
    /// </summary>
    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Every failure message ends with the same sentence, which says the recovery folder is kept.
    /// </summary>
    private static IOException Changed(string reason) => new(
        reason + " Its recovery folder is kept.");

    /// <summary>
    /// Repeat calls return early, and after the first call Review and CopyTo throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        working.Dispose();
        record.Dispose();
        files.Dispose();
        session.Dispose();
        root.Dispose();
    }
}

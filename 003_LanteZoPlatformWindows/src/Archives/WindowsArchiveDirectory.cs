/*
 * Holds one archive directory open through a pinned lease that refuses links, and does every open,
 * create, probe and delete relative to that held handle rather than by path. Most operations take
 * Gate, check the instance is not disposed, often refuse a seventeenth open child file, and call
 * VerifyNamespace so the path still reaches the same directory identity on the same volume. Folder
 * observations read metadata, security, the Zone.Identifier origin stream and namespace twice,
 * hash each pass with SHA-256 and accept only matching pairs. Files handed out through Adopt raise
 * a child count that ReleaseChild lowers, and the directory handle closes only after Dispose and
 * the last release.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.State;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;

namespace LanteZo.Platform.Windows.Archives;

/// <summary>
/// Serves as both the source folder being captured or removed and the destination where private
/// archive artifacts are created.
/// </summary>
internal sealed class WindowsArchiveDirectory : IDisposable, IArchiveDestinationSpace
{
    /// <summary>
    /// Owns the handle exposed as Handle; it is disposed on constructor failure, by Dispose when no
    /// children remain, or by the last ReleaseChild after Dispose.
    /// </summary>
    private readonly LocalIconFileLease directory;
    /// <summary>
    /// Security descriptor built from the current user's SID, passed when creating artifacts and
    /// shared unchanged with every directory opened by OpenBelow.
    /// </summary>
    private readonly byte[] privateSecurity;
    /// <summary>
    /// SID string of the current process user; Adopt and CheckPrivate require artifact files to
    /// carry private security for this owner.
    /// </summary>
    private readonly string owner;
    /// <summary>
    /// Counts WindowsArchiveFile objects adopted and not yet released; RequireCapacity refuses new
    /// leases once it reaches 16.
    /// </summary>
    private int children;
    private bool disposed;
    /// <summary>
    /// Serializes every operation that touches the held handle, the child count or the disposed
    /// flag.
    /// </summary>
    internal readonly object Gate = new();

    /// <summary>Proves that the still-named selected folder is the exact retained parent.</summary>
    internal void RequireSelectionRoot()
    {
        lock (Gate)
        {
            // Order matters: a disposed instance fails first, then the lease budget, then a fresh
            // path lookup that must land on the retained identity and volume.
            EnsureOpen(); RequireCapacity(); VerifyNamespace();
        }
    }

    /// <summary>
    /// Unlike RequireSelectionRoot, this compares only the held handle's identity and volume and
    /// never reopens DisplayPath, so it still passes after the folder is renamed or moved on the
    /// same volume.
    /// </summary>
    internal void RequireHeldSelectionRoot()
    {
        lock (Gate)
        {
            EnsureOpen(); RequireCapacity();
            if (ProtectedHexFile.Identity(Handle) != Identity
                || WindowsArchiveNative.Volume(Handle, true) != Volume)
                throw new ArchiveWriteException(ArchiveWriteReason.Race,
                    "The retained archive directory changed; preserve its objects for review.");
        }
    }
    /// <summary>
    /// Exposes the same leaf rules to callers so a selection name can be refused before any handle
    /// is opened.
    /// </summary>
    internal static void ValidateSelectionLeaf(string leaf) => ValidateLeaf(leaf);

    /// <summary>Binds source membership and child metadata to immutable evidence.</summary>
    internal void CaptureSourceDirectory(ArchiveCapturedInputs inputs, int id, string leaf,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ValidateLeaf(leaf);
        // The capture container decides when to run the observation and supplies its own token, so
        // the observation's lock and checks happen inside that capture.
        inputs.CaptureDirectory(id, token => ObserveSourceDirectory(leaf, token), ct);
    }
    /// <summary>
    /// Same double observation as a capture, returned directly to the caller without recording it
    /// in ArchiveCapturedInputs.
    /// </summary>
    internal ArchiveDirectoryObservation ObserveSelectionDirectory(string leaf, CancellationToken ct)
        => ObserveSourceDirectory(leaf, ct);
    /// <summary>
    /// Opens the leaf below the held parent, observes it twice and returns the second observation
    /// only if both passes match and the parent and leaf still resolve to the same objects.
    /// </summary>
    private ArchiveDirectoryObservation ObserveSourceDirectory(string leaf, CancellationToken ct)
    {
        lock (Gate)
        {
            ct.ThrowIfCancellationRequested();
            EnsureOpen(); RequireCapacity(); VerifyNamespace();
            // The leaf is opened relative to Handle, not by path, and this handle stays open for
            // both passes until the finally block.
            SafeFileHandle held = NtFile.OpenOrThrow(Handle, leaf, 0x00120081u, 7u, 1u,
                0x00200001u, "Capture selected folder");
            try
            {
                // Assigned below before Observe first runs; the local function captures it, so
                // each pass and the origin read compare against one identity.
                FileIdentity identity;
                // Each pass rebuilds metadata from the held handle and condenses it into a stable
                // digest, a timestamp and a removal digest.
                ArchiveDirectoryObservation Observe()
                {
                    ct.ThrowIfCancellationRequested();
                    uint attributes = WindowsArchiveNative.SourceDirectory(held);
                    NtFile.BasicInfo basic = NtFile.GetBasic(held);
                    byte[] security = WindowsArchiveNative.ReadOuterSecurity(held);
                    ArchiveOriginSnapshot origin = ReadDirectoryOrigin(leaf, identity, held, ct);
                    WindowsArchiveOuterMetadata metadata = new(identity, basic, attributes, security, origin);
                    // The change time is written as 8 little-endian bytes, for example 1 becomes
                    // 01 00 00 00 00 00 00 00, so the same value always hashes the same way.
                    Span<byte> token = stackalloc byte[8];
                    BinaryPrimitives.WriteInt64LittleEndian(token, basic.ChangeTime);
                    using IncrementalHash stable = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    stable.AppendData(Convert.FromHexString(metadata.Digest));
                    stable.AppendData(token);
                    stable.AppendData(Convert.FromHexString(WindowsArchiveNative.SourceDirectoryNamespace(
                        held, ct)));
                    ArchiveTimestamp timestamp;
                    // The last-write file time becomes a UTC offset value; a time outside the
                    // DateTime range throws and is reported as an unsupported archive timestamp.
                    try { timestamp = (ArchiveTimestamp)new DateTimeOffset(DateTime.FromFileTimeUtc(
                        basic.LastWriteTime), TimeSpan.Zero); }
                    catch (ArgumentOutOfRangeException)
                    {
                        throw new ArchiveWriteException(ArchiveWriteReason.UnsafeInternalName,
                            "The folder's timestamp is outside the supported archive range.");
                    }
                    // Kept in the observation so a later removal can compare against it with
                    // RemovalDigest.
                    string removal = RemovalDigest(metadata, basic.ChangeTime);
                    return new ArchiveDirectoryObservation(identity.ToString(), Identity.ToString(),
                        leaf, Convert.ToHexString(stable.GetHashAndReset()), origin, timestamp,
                        0x1ED, removal);
                }
                identity = ProtectedHexFile.Identity(held);
                // Two full passes; any difference in metadata, security, origin or namespace
                // between them makes the pair unequal.
                ArchiveDirectoryObservation first = Observe();
                ArchiveDirectoryObservation result = Observe();
                // Enumeration is outside every filesystem lock. Verify the exact
                // parent and leaf both immediately before and after it before the
                // whole-pair comparison can accept this as captured evidence.
                VerifyNamespace();
                // Checks that the leaf name still opens to the same object captured at the start,
                // not a replacement.
                RequireDirectoryName(leaf, identity);
                if (!first.Matches(result)) throw ChangedDirectory();
                ct.ThrowIfCancellationRequested();
                return result;
            }
            finally { held.Dispose(); }
        }
    }

    /// <summary>Exposes only the disposal-eligible half; never Internal or private security.</summary>
    internal (string original, string projected) ObserveRemovalDirectory(string leaf,
        string expectedIdentity, CancellationToken ct)
    {
        // Reads the same metadata as a capture, but returns only digests, never the security bytes
        // or the observation itself.
        lock (Gate)
        {
            ct.ThrowIfCancellationRequested();
            EnsureOpen();
            VerifyNamespace();
            ValidateLeaf(leaf);
            SafeFileHandle held = NtFile.OpenOrThrow(Handle, leaf, 0x00120080u, 7u, 1u,
                0x00200001u, "Review source folder removal metadata");
            try
            {
                FileIdentity identity = ProtectedHexFile.Identity(held);
                // The folder must be the object the caller captured earlier; a replaced folder
                // under the same name is refused here.
                if (identity.ToString() != expectedIdentity) throw ChangedDirectory();
                // The first digest is the irrevocable private commitment; the second
                // zeroes timestamp and exposes no security descriptor to callers.
                (string original, string projected) First()
                {
                    ct.ThrowIfCancellationRequested();
                    uint attributes = WindowsArchiveNative.SourceDirectory(held);
                    NtFile.BasicInfo b = NtFile.GetBasic(held);
                    byte[] sd = WindowsArchiveNative.ReadOuterSecurity(held);
                    ArchiveOriginSnapshot o = ReadDirectoryOrigin(leaf, identity, held, ct);
                    string original = RemovalDigest(new WindowsArchiveOuterMetadata(identity,
                        b, attributes, sd, o), b.ChangeTime);
                    // Zeroed only after the original digest is computed, so the original keeps the
                    // real write time and only the projected digest drops it.
                    b.LastWriteTime = 0;
                    return (original, new WindowsArchiveOuterMetadata(identity, b,
                        attributes, sd, o).Digest);
                }
                // Run twice and compared as a tuple, so both the original and the projected digest
                // must agree between passes.
                var first = First();
                var second = First();
                VerifyNamespace();
                RequireDirectoryName(leaf, identity);
                if (first != second) throw ChangedDirectory();
                return second;
            }
            finally { held.Dispose(); }
        }
    }

    /// <summary>
    /// SHA-256 of the metadata digest bytes followed by the change time as 8 little-endian bytes;
    /// the capture's stable digest starts with the same two inputs and also adds the namespace.
    /// </summary>
    private static string RemovalDigest(WindowsArchiveOuterMetadata metadata, long changeTime)
    {
        using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> t = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(t, changeTime);
        h.AppendData(Convert.FromHexString(metadata.Digest));
        h.AppendData(t);
        return Convert.ToHexString(h.GetHashAndReset());
    }

    /// <summary>Opens one exact directory and proves its empty captured state before deleting it.</summary>
    internal void RemoveCapturedDirectory(string leaf, ArchiveDirectoryObservation expected,
        string? currentRemovalDigest, CancellationToken ct)
    {
        lock (Gate)
        {
            ct.ThrowIfCancellationRequested();
            EnsureOpen(); VerifyNamespace();
            ValidateLeaf(leaf);
            // The observation must come from this parent, name this leaf and carry a removal
            // digest, or nothing is opened.
            if (expected.ParentIdentity != Identity.ToString() || expected.LeafName != leaf
                || expected.RemovalMetadataDigest is null) throw ChangedDirectory();
            SafeFileHandle held = NtFile.OpenOrThrow(Handle, leaf, 0x00130081u, 1u, 1u,
                0x00200001u, "Remove the captured empty source folder");
            try
            {
                FileIdentity identity = ProtectedHexFile.Identity(held);
                // The opened folder must be the same object the observation recorded.
                if (identity.ToString() != expected.Version.Identity) throw ChangedDirectory();
                uint attributes = WindowsArchiveNative.SourceDirectory(held);
                NtFile.BasicInfo basic = NtFile.GetBasic(held);
                ArchiveOriginSnapshot origin = ReadDirectoryOrigin(leaf, identity, held, ct);
                string current = RemovalDigest(new WindowsArchiveOuterMetadata(identity, basic,
                    attributes, WindowsArchiveNative.ReadOuterSecurity(held), origin),
                    basic.ChangeTime);
                // A null currentRemovalDigest can never equal the computed hex string, so it
                // always ends here as a changed folder; the origin digest must also match the
                // captured one.
                if (current != currentRemovalDigest || origin.Digest != expected.Origin.Digest)
                    throw ChangedDirectory();
                WindowsArchiveNative.RequireCreationStreams(held, 0, origin, true);
                // The callback throws for each item the enumeration reports, so the delete below
                // is reached only when it reports none.
                WindowsArchiveNative.SourceDirectoryNamespace(held, ct, (_, _, _) => throw new IOException(
                    "The source folder still contains skipped, changed or newly added items."));
                // Parent and leaf are rechecked right before the delete so a swap during
                // enumeration is caught.
                VerifyNamespace();
                RequireDirectoryName(leaf, identity);
                ct.ThrowIfCancellationRequested();
                // Deletes through the held handle, so the object removed is the one verified
                // above, not whatever the name points to now.
                WindowsArchiveNative.DeleteExact(held);
            }
            finally { held.Dispose(); }
        }
    }

    /// <summary>
    /// Reopens the leaf by name each time, so a rename or replacement since the held handle was
    /// opened shows as a different identity.
    /// </summary>
    private void RequireDirectoryName(string leaf, FileIdentity expected)
    {
        using SafeFileHandle held = NtFile.OpenOrThrow(Handle, leaf, 0x00100080u, 7u, 1u,
            0x00200001u, "Review selected folder name");
        WindowsArchiveNative.SourceDirectory(held);
        if (ProtectedHexFile.Identity(held) != expected) throw ChangedDirectory();
    }

    /// <summary>
    /// Reads the folder's Zone.Identifier stream into memory, refusing EFS-protected folders or
    /// streams and any change of name, size or identity during the read.
    /// </summary>
    private ArchiveOriginSnapshot ReadDirectoryOrigin(string leaf, FileIdentity identity,
        SafeFileHandle directory, CancellationToken ct)
    {
        SafeFileHandle? stream;
        // Checks both the folder and the stream; it runs only after stream has been assigned by
        // TryOpen below.
        void CheckProtection()
        {
            ArchiveOuterEfs.RequireClear(directory,
                "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
            ArchiveOuterEfs.RequireClear(stream,
                "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
        }
        ArchiveOuterEfs.RequireClear(directory,
            "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
        RequireDirectoryName(leaf, identity);
        int opened = NtFile.TryOpen(Handle, leaf + ":Zone.Identifier",
            0x80100000u, 7u, 1u, 0x00200000u, out stream);
        using (stream)
        {
            // This status is treated as the stream being absent; the EFS and name checks are
            // repeated before returning an absent snapshot.
            if (opened == -1073741772) {
                ArchiveOuterEfs.RequireClear(directory,
                    "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
                RequireDirectoryName(leaf, identity);
                return ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.WindowsStreamMeta);
            }
            if (opened < 0) throw NtFile.Error(opened, "Read selected folder origin");
            WindowsArchiveNative.DirectoryOriginStream(stream);
            // The stream must report the folder's identity; a mismatch means the name now points
            // to a different object.
            if (ProtectedHexFile.Identity(stream) != identity) throw ChangedDirectory();
            long origin = RandomAccess.GetLength(stream);
            // Limits the origin data to 0x10000 bytes, which also makes the int cast below safe.
            if (origin < 0 || origin > 0x10000) throw ArchiveWriteBudget.Limit();
            byte[] value = new byte[(int)origin];
            int copied = 0;
            while (copied < value.Length)
            {
                ct.ThrowIfCancellationRequested();
                // Protection is checked before and after every read so a folder encrypted mid-read
                // is refused.
                CheckProtection();
                int n = RandomAccess.Read(stream, value.AsSpan(copied), copied);
                CheckProtection();
                // A zero-byte read before the buffer fills means the stream shrank after its
                // length was taken.
                if (n == 0) throw ChangedDirectory();
                copied += n;
            }
            CheckProtection();
            RequireDirectoryName(leaf, identity);
            ct.ThrowIfCancellationRequested();
            // A final length check catches growth during the read, since the loop stops once the
            // original length is filled.
            if (RandomAccess.GetLength(stream) != origin) throw ChangedDirectory();
            return ArchiveOriginSnapshot.Present(ArchiveOriginFormat.WindowsStreamMeta,
                value);
        }
    }

    private static ArchiveWriteException ChangedDirectory() => new(ArchiveWriteReason.SourceChanged,
        "The captured folder's identity or metadata changed.");

    /// <summary>
    /// Always the lease's final handle; every relative open in this class goes through it.
    /// </summary>
    internal SafeFileHandle Handle => directory.LastHandle;
    public string DisplayPath { get; }
    public FileIdentity Identity { get; }
    public WindowsArchiveVolume Volume { get; }

    /// <summary>
    /// Pins an absolute directory path, records its volume and identity, and builds the owner's
    /// private security; the lease is disposed if any step after the open fails.
    /// </summary>
    private WindowsArchiveDirectory(string path, bool readControl = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Windows archive handles are required.");
        // Installer context may elevate LanteZo, but an elevated process never
        // opens, creates, updates or recovers an ordinary archive.
        if (WindowsTokenAuthority.IsHighIntegrity)
            throw new UnauthorizedAccessException(
                "New archive writes require an unelevated LanteZo process.");
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException(
            "An absolute archive directory is required.", nameof(path));
        // Kept normalized because VerifyNamespace reopens this exact path to compare identities.
        DisplayPath = Path.GetFullPath(path);
        LocalIconFileLease? opened = readControl
            ? LocalIconFileLease.TryOpenDirectoryWithSecurity(DisplayPath)
            : LocalIconFileLease.TryOpenDirectory(DisplayPath, LeaseLinks.Refuse, inheritable: true);
        if (opened is null) throw new IOException(
            "The archive directory could not be pinned without following links.");
        directory = opened;
        try
        {
            Volume = WindowsArchiveNative.Volume(Handle, true);
            Identity = ProtectedHexFile.Identity(Handle);
            using WindowsIdentity account = WindowsIdentity.GetCurrent();
            // The current user's SID string becomes the owner; a token without a user SID is
            // refused.
            owner = account.User?.Value ?? throw new UnauthorizedAccessException(
                "The archive owner is unavailable.");
            privateSecurity = WindowsArchiveNative.PrivateSecurityDescriptor(owner);
        }
        catch
        {
            directory.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Default entry point, opened without security read access.
    /// </summary>
    public static WindowsArchiveDirectory Open(string path) => new(path);

    internal static WindowsArchiveDirectory OpenLegacyReadOnly(string path) => new(path, readControl: true);

    /// <summary>
    /// Takes ownership of a lease opened below anchor and inherits its owner and security; a
    /// different volume or an identity read failure disposes the lease before rethrowing.
    /// </summary>
    private WindowsArchiveDirectory(WindowsArchiveDirectory anchor,
        LocalIconFileLease below, string displayPath)
    {
        directory = below;
        DisplayPath = displayPath;
        owner = anchor.owner;
        privateSecurity = anchor.privateSecurity;
        try
        {
            Volume = WindowsArchiveNative.Volume(Handle, true);
            if (Volume != anchor.Volume)
                throw new IOException("A folder below the archive directory is on another volume.");
            Identity = ProtectedHexFile.Identity(Handle);
        }
        catch
        {
            directory.Dispose();
            throw;
        }
    }

    // Opens a held, no-follow chain below this directory. The caller's callback
    // must verify every hop as a directory while that hop's parent is held; a
    // caller cannot prove that property after the operating system has opened
    // only the final relative leaf.
    internal WindowsArchiveDirectory OpenBelow(IReadOnlyList<string> leaves,
        Action<int, SafeFileHandle> verify)
    {
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(verify);
        if (leaves.Count == 0) throw new ArgumentException(
            "At least one folder below the anchor is required.", nameof(leaves));
        // Every hop is validated as a single leaf before any handle is opened.
        foreach (string leaf in leaves) ValidateLeaf(leaf);
        lock (Gate)
        {
            EnsureOpen();
            LocalIconFileLease lease = LocalIconFileLease.Below(Handle, leaves, verify);
            return new(this, lease,
                Path.Combine(DisplayPath, Path.Combine([.. leaves])));
        }
    }

    /// <summary>
    /// Refuses to report capacity unless the caller names this directory's identity, and verifies
    /// the namespace before and after the query.
    /// </summary>
    ArchiveSpaceReview IArchiveDestinationSpace.ReviewSpace(string expectedParentIdentity,
        ArchiveSpaceEstimate estimate, CancellationToken ct)
    {
        lock (Gate)
        {
            EnsureOpen(); ct.ThrowIfCancellationRequested(); VerifyNamespace();
            if (expectedParentIdentity != Identity.ToString()) throw new ArchiveWriteException(
                ArchiveWriteReason.Race, "The space-review destination is a different retained directory.");
            FileSystemCapacitySnapshot capacity = FileSystemCapacity.QueryHeldDirectory(
                Handle, Identity.VolumeSerial);
            ct.ThrowIfCancellationRequested(); VerifyNamespace();
            return new(expectedParentIdentity, estimate, capacity);
        }
    }

    /// <summary>
    /// Reserves and then creates in one call, so the reservation checks and the creation checks
    /// both apply.
    /// </summary>
    public WindowsArchiveFile CreateArtifact(Guid nonce, WindowsArchiveArtifactKind kind,
        long maximumLength) =>
        CreateArtifact(ReserveArtifact(nonce, kind, maximumLength));

    internal ArchiveArtifactReservation ReserveArtifact(Guid nonce,
        WindowsArchiveArtifactKind kind, long maximumLength)
    {
        // An empty nonce or an undefined kind is refused before the limit and lock are checked.
        if (nonce == Guid.Empty || !Enum.IsDefined(kind))
            throw new ArgumentException("Invalid archive artifact scope.");
        ValidateLimit(kind, maximumLength);
        lock (Gate)
        {
            EnsureOpen(); RequireCapacity(); VerifyNamespace();
            return new(this, nonce, (ArchiveArtifactKind)kind, DisplayPath, Identity.ToString(), maximumLength);
        }
    }

    internal WindowsArchiveFile CreateArtifact(ArchiveArtifactReservation reservation)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        lock (Gate)
        {
            // Claiming under the same lock that creates the file ties the reservation to this
            // directory before its leaf name is used.
            EnsureOpen(); RequireCapacity(); VerifyNamespace(); reservation.Claim(this);
            string leaf = reservation.LeafName;
            // Created with the private security descriptor; any negative status disposes the
            // returned handle before throwing.
            int created = NtFile.TryOpen(Handle, leaf, 0xC0130000u, 1u, 2u, 0x00200040u,
                out SafeFileHandle? handle, 0x80u, privateSecurity);
            if (created < 0) handle.Dispose();
            // These two statuses become a destination-denied message, and the second also sets
            // that message's flag.
            if (created is -1073741790 or -1073741662)
                throw ArchiveWriteMessages.DestinationDenied(DisplayPath, null, created == -1073741662);
            if (created < 0) throw NtFile.Error(created, "Create the exact exclusive private archive artifact reservation");
            // A failure after creation is wrapped with the artifact's full path.
            try { return Adopt(handle, leaf, reservation.MaximumLength, artifact: true,
                writable: true, mayRename: true, createdKind: (WindowsArchiveArtifactKind)reservation.Kind); }
            catch (Exception error)
            {
                throw new WindowsArchiveArtifactCreationException(
                    Path.Combine(DisplayPath, leaf), error); }
        }
    }

    /// <summary>
    /// Opens an existing file as a non-artifact, read-only lease without rename access.
    /// </summary>
    public WindowsArchiveFile OpenSource(string leaf,
        long maximumLength = 80L * 1024 * 1024 * 1024) =>
        OpenExisting(leaf, maximumLength, false, false, null);

    internal void CaptureSource(ArchiveCapturedInputs inputs, int id, string leaf,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ValidateLeaf(leaf);
        // The capture container runs the open itself, so the leaf is validated here before it is
        // handed over.
        inputs.Capture(id, () => OpenPackingSource(leaf), ct);
    }

    internal WindowsArchiveFile OpenPackingSource(string leaf)
    {
        // Packing sources get an 8 GiB limit and must bind; a failed bind disposes the file so the
        // child count is released.
        WindowsArchiveFile source = OpenSource(leaf, 8L * 1024 * 1024 * 1024);
        try { source.BindPackingSource(); return source; }
        catch { source.Dispose(); throw; }
    }

    /// <summary>
    /// Same as a source open but with rename access requested.
    /// </summary>
    public WindowsArchiveFile OpenReviewedTarget(string leaf) =>
        OpenExisting(leaf, 80L * 1024 * 1024 * 1024, false, true, null);

    /// <summary>
    /// The recovered artifact must have the expected identity, checked in Adopt, or it is refused.
    /// </summary>
    public WindowsArchiveFile OpenRecoveryArtifact(string leaf, FileIdentity expected,
        WindowsArchiveArtifactKind kind, long maximumLength)
    {
        if (!Enum.IsDefined(kind)) throw new ArgumentException("Invalid archive artifact kind.");
        ValidateLimit(kind, maximumLength);
        return OpenExisting(leaf, maximumLength, true, true, expected);
    }

    /// <summary>
    /// Returns null when the name is absent, otherwise adopts the file read-only and requires the
    /// expected identity.
    /// </summary>
    internal WindowsArchiveFile? OpenRecoveryArtifactOrAbsent(string leaf,
        FileIdentity expected, WindowsArchiveArtifactKind kind, long maximumLength)
    {
        ValidateLeaf(leaf); ValidateLimit(kind, maximumLength);
        if (!Enum.IsDefined(kind)) throw new ArgumentException("Invalid recovery artifact kind.");
        lock (Gate)
        {
            EnsureOpen(); RequireCapacity(); VerifyNamespace();
            int opened = NtFile.TryOpen(Handle, leaf, 0x80130000u, 1u, 1u, 0x00200040u,
                out SafeFileHandle? handle);
            // The absence status yields null with no child counted.
            if (opened == -1073741772) { handle.Dispose(); return null; }
            if (opened < 0)
            {
                handle.Dispose();
                throw NtFile.Error(opened, "Open the exact recovery artifact or confirm name absence");
            }
            return Adopt(handle, leaf, maximumLength, artifact: true, writable: false,
                mayRename: true, expected: expected, createdKind: kind);
        }
    }

    // Non-following, attribute-only absence/class probe for interrupted-update
    // resolution, so a receipted stage/saved copy whose data handle has normally
    // closed remains classifiable.
    internal uint? ProbeExisting(string leaf)
    {
        ValidateLeaf(leaf);
        lock (Gate)
        {
            EnsureOpen();
            int opened = NtFile.TryOpen(Handle, leaf, 0x00100080u, 7u, 1u, 0x00200040u,
                out SafeFileHandle? handle);
            using (handle)
            {
                if (opened == -1073741772) return null;
                if (opened < 0)
                    throw NtFile.Error(opened, "Probe archive target");
                uint attributes = WindowsArchiveNative.Regular(handle,
                    80L * 1024 * 1024 * 1024, false, mayRename: false);
                // Classify EFS metadata/attribute evidence before admission.
                ArchiveOuterEfs.RequireClear(handle,
                    "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.");
                return attributes;
            }
        }
    }

    // Non-following write-access probe for the normal update flow and recovery
    // cleanup. Only an access-denied status refuses the name; the handle is
    // closed without reading or writing data.
    internal bool MayWrite(string leaf)
    {
        ValidateLeaf(leaf);
        lock (Gate)
        {
            EnsureOpen();
            // Any status other than access denied, including a missing name or another error,
            // counts as writable.
            int result = NtFile.TryOpen(Handle, leaf, 0x00100002u, 7u, 1u, 0x00200040u,
                out SafeFileHandle? handle);
            handle.Dispose();
            return result != -1073741790; // STATUS_ACCESS_DENIED
        }
    }

    // Absence is only for a staged/working recovery name: deliberately not
    // following a reparse may still run into another user's low-integrity ACL.
    // That proves nothing about the name, so it fails closed without mutation.
    internal void RequireRecoveryNameAbsent(string leaf)
    {
        ValidateLeaf(leaf);
        lock (Gate)
        {
            // Returns only when the open reports absence; any other failure throws, and a
            // successful open means the name is occupied.
            EnsureOpen(); VerifyNamespace();
            int opened = NtFile.TryOpen(Handle, leaf, 0x00100080u, 7u, 1u, 0x00200000u,
                out SafeFileHandle? handle);
            handle.Dispose();
            if (opened == -1073741772) return;
            if (opened < 0) throw NtFile.Error(opened, "Confirm recovery artifact name absence");
            throw new ArchiveWriteException(ArchiveWriteReason.Race,
                "A processed archive artifact name is occupied; keep that object for review.");
        }
    }

    /// <summary>
    /// Requests rename access only when mayRename is set; every opened file is adopted read-only.
    /// </summary>
    private WindowsArchiveFile OpenExisting(string leaf, long maximumLength, bool artifact,
        bool mayRename, FileIdentity? expected)
    {
        ValidateLeaf(leaf); ValidateLimit(WindowsArchiveArtifactKind.Stage, maximumLength);
        lock (Gate)
        {
            EnsureOpen(); RequireCapacity();
            SafeFileHandle handle = NtFile.OpenOrThrow(Handle, leaf,
                0x80120000u | (mayRename ? 0x00010000u : 0u), 1u, 1u, 0x00200040u,
                "Open held archive file");
            return Adopt(handle, leaf, maximumLength, artifact, false, mayRename, expected);
        }
    }

    /// <summary>
    /// Checks the file as a regular file within its limit, its identity against any expected one,
    /// and private security for artifacts before counting it as a child; any failure disposes the
    /// handle and leaves the count unchanged.
    /// </summary>
    private WindowsArchiveFile Adopt(SafeFileHandle handle, string leaf, long maximumLength,
        bool artifact, bool writable, bool mayRename, FileIdentity? expected = null,
        WindowsArchiveArtifactKind? createdKind = null)
    {
        try
        {
            WindowsArchiveNative.Regular(handle, maximumLength, artifact, mayRename);
            FileIdentity identity = ProtectedHexFile.Identity(handle);
            if (expected is { } exact && identity != exact) throw new IOException(
                "The archive artifact is a different object; retain it for review.");
            if (artifact) WindowsArchiveNative.RequirePrivateSecurity(handle, owner);
            WindowsArchiveFile file = new(this, handle, leaf, identity, maximumLength,
                artifact, writable, mayRename, createdKind);
            // Counted only after construction succeeds, matching the ReleaseChild each file is
            // expected to make.
            children++; return file;
        }
        catch { handle.Dispose(); throw; }
    }

    internal void CheckPrivate(SafeFileHandle handle) =>
        WindowsArchiveNative.RequirePrivateSecurity(handle, owner);

    /// <summary>
    /// Reopens DisplayPath without following links and requires that path, the held handle and the
    /// held volume all still match what was pinned at construction.
    /// </summary>
    internal void VerifyNamespace()
    {
        using LocalIconFileLease? named = LocalIconFileLease.TryOpenDirectory(DisplayPath,
            LeaseLinks.Refuse, inheritable: true);
        if (named is null || ProtectedHexFile.Identity(named.LastHandle) != Identity ||
            ProtectedHexFile.Identity(Handle) != Identity ||
            WindowsArchiveNative.Volume(Handle, true) != Volume)
            throw new ArchiveWriteException(ArchiveWriteReason.Race,
                "The retained archive directory changed; preserve its objects for review.");
    }

    /// <summary>
    /// Refuses the name if it now opens to another object; the temporary handle is always closed.
    /// </summary>
    internal void RequireName(string leaf, FileIdentity expected)
    {
        SafeFileHandle held = NtFile.OpenOrThrow(Handle, leaf, 0x00100080u, 7u, 1u,
            0x00200040u, "Review retained archive name");
        using (held)
            if (ProtectedHexFile.Identity(held) != expected) throw new ArchiveWriteException(
                ArchiveWriteReason.Race, "The retained archive name now identifies another object.");
    }

    /// <summary>
    /// After Dispose, the last released child closes the directory handle.
    /// </summary>
    internal void ReleaseChild()
    {
        children--;
        if (disposed && children == 0) directory.Dispose();
    }

    /// <summary>
    /// Final artifacts may reach 80 GiB (85,899,345,920 bytes); every other kind is capped at 128
    /// MiB (134,217,728 bytes); negatives are refused.
    /// </summary>
    private static void ValidateLimit(WindowsArchiveArtifactKind kind, long maximumLength)
    {
        if (maximumLength < 0 || maximumLength >
            (kind == WindowsArchiveArtifactKind.Final ? 80L * 1024 * 1024 * 1024 :
                128L * 1024 * 1024)) throw new ArgumentOutOfRangeException(
                nameof(maximumLength));
    }

    internal static void ValidateLeaf(string leaf)
    {
        ArgumentNullException.ThrowIfNull(leaf);
        // Requires 1 to 255 characters, no dot names, no trailing space or dot, no control
        // characters and none of the reserved path characters.
        if (leaf.Length is < 1 or > 255 || leaf is "." or ".." ||
            leaf[^1] is ' ' or '.' || leaf.Any(c => c < 0x20 || c == 0x7F ||
                "<>:\"/\\|?*".Contains(c)))
            throw new ArgumentException("A single unambiguous Windows filename is required.",
                nameof(leaf));
        // Non-BMP names require a high surrogate followed by its low half;
        // char.IsSurrogate(char) means only D800...DFFF, not any UTF-16 character.
        for (int i = 0; i < leaf.Length; i++)
            if (char.IsSurrogate(leaf[i]))
            {
                // A high surrogate must be followed directly by a low one; for example a paired
                // emoji passes, but a lone low surrogate or a high surrogate at the end throws.
                if (char.IsHighSurrogate(leaf[i]) && ++i < leaf.Length
                    && char.IsLowSurrogate(leaf[i]))
                    continue;
                throw new ArgumentException(
                    "The Windows filename has invalid Unicode.", nameof(leaf));
            }
        // Text before the first dot, with trailing spaces trimmed, is compared in upper case, so
        // "nul.txt" and "com1 .log" are refused while "COM10" passes its length check.
        var localDeviceLeaf = leaf.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (localDeviceLeaf is "CON" or "PRN" or "AUX" or "NUL"
            or "CONIN$" or "CONOUT$" || (localDeviceLeaf.Length == 4 &&
            (localDeviceLeaf.StartsWith("COM", StringComparison.Ordinal) ||
            localDeviceLeaf.StartsWith("LPT", StringComparison.Ordinal)) &&
            "123456789¹²³".Contains(localDeviceLeaf[3])))
            // COM¹ to COM³ and LPT¹ to LPT³ are device names too.
            throw new ArgumentException(
                "A Windows device name cannot be an archive filename.", nameof(leaf));
    }

    /// <summary>
    /// Every public operation calls this first so a disposed directory fails before touching its
    /// handle.
    /// </summary>
    private void EnsureOpen() => ObjectDisposedException.ThrowIf(disposed, this);

    private void RequireCapacity()
    {
        // Sixteen open child files is the ceiling per directory.
        if (children >= 16)
            throw new ArchiveWriteException(ArchiveWriteReason.BudgetOrLimit,
                "Too many archive file leases are open in this directory.");
    }

    public void Dispose()
    {
        lock (Gate)
        {
            // Repeated calls do nothing; with children still open the handle stays until the last
            // ReleaseChild.
            if (disposed) return;
            disposed = true;
            if (children == 0) directory.Dispose();
        }
    }

    // Probes a Keep Copy target name non-following (absence is normal and
    // tolerated). Result is null when the name is absent.
    internal WindowsArchiveFile? OpenSavedCopyOrAbsent(string leaf, long maximumLength)
    {
        ValidateLeaf(leaf); ValidateLimit(WindowsArchiveArtifactKind.Stage, maximumLength);
        lock (Gate)
        {
            EnsureOpen(); RequireCapacity(); VerifyNamespace();
            int opened = NtFile.TryOpen(Handle, leaf, 0x80120000u, 1u, 1u, 0x00200040u,
                out SafeFileHandle? handle);
            // The namespace is checked again after an absence result so absence is reported only
            // while the directory is still the pinned one.
            if (opened == -1073741772) { handle.Dispose(); VerifyNamespace(); return null; }
            if (opened < 0) { handle.Dispose();
                throw NtFile.Error(opened, "Read the saved-copy name or confirm its absence"); }
            // Adopted as a non-artifact, read-only file without rename access and without an
            // expected identity.
            return Adopt(handle, leaf, maximumLength, false, false, false, null);
        }
    }
}

/*
 * Decides whether an archive path on Windows may be written, answering with fixed user messages,
 * and builds the native archive job backend. That backend's per-job scope keeps the target folder
 * and any existing archive open through the reserve, create, publish, review, cleanup and discard
 * steps. TargetProblem runs the cheap checks first (elevation, path shape, linked or synced
 * folders) and only then opens the folder and probes the existing file. The outer metadata class
 * folds a held object's identity, times, attributes, link count and security descriptor into one
 * SHA-256 digest. The recovery journal class reopens a retained journal only while its name still
 * leads to the same single-link regular file.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Jobs;
using LanteZo.Core.State;
using Microsoft.Win32.SafeHandles;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace LanteZo.Platform.Windows.Archives;

using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;
using NT = LanteZo.Platform.Windows.Elevation.NtFile;
using N = WindowsArchiveNative;

/// <summary>
/// Windows backend for archive jobs: decides whether an archive target may be written here
/// and builds the native job backend with its worker clients and publication scope.
/// </summary>
internal static partial class WindowsArchiveJobBackend
{
    internal const string Elevated = "Archive writing needs LanteZo running without administrator rights.";
    internal const string LinkedFolder = "Archive writing is not available here: this folder is reached through a link, a junction or a mount point, and LanteZo writes archives only in folders reached without one. Open the folder where the link leads (for example the drive a profile folder was moved to) to change archives there.";
    internal const string CloudFolder = "Archive writing is not available in a folder a cloud service syncs (such as OneDrive, iCloud or Dropbox).";
    internal const string LinkedArchive = "This archive is a link or a cloud file (such as OneDrive), which LanteZo does not change. Copy it into a local folder to change it.";
    internal const string NoTransactions = "This drive does not support the NTFS transactions LanteZo needs to replace an archive safely, so its existing archives are read-only here.";
    internal const string NotWritableDrive = "Archive writing is not available on this drive: LanteZo writes archives only on writable, local NTFS drives.";
    internal const string NotOpenable = "Archive writing is not available in this folder: LanteZo cannot hold it the way it holds a folder it writes in (it is not on a local drive, or access is denied).";
    internal const string ArchiveNotWritable = "This archive cannot be changed here: it is read-only, or its permissions do not let you write it.";
    /// <summary>
    /// Bit 21 (0x200000) of the volume flags. An existing archive on a volume without it gets
    /// NoTransactions, in TargetProblem and again when a Scope opens.
    /// </summary>
    private const uint SupportsTransactions = 2097152u;

    /// <summary>
    /// Returns null when writing may go ahead or the check does not apply: not on Windows, the
    /// folder does not exist yet, or no file exists under the name. Otherwise it returns one
    /// user-facing message. The order matters: elevation is rejected before the path is even looked
    /// at.
    /// </summary>
    internal static string? TargetProblem(string archivePath)
    {
        if (!OperatingSystem.IsWindows()) { return null; }
        if (WindowsTokenAuthority.IsHighIntegrity) { return Elevated; }
        // A relative path, or one with no folder or no leaf such as "C:\" (GetDirectoryName gives
        // null), falls back to the LinkedFolder message.
        if (!Path.IsPathFullyQualified(archivePath)
            || Path.GetDirectoryName(archivePath) is not { Length: > 0 } directory
            || Path.GetFileName(archivePath) is not { Length: > 0 } name)
        {
            return LinkedFolder;
        }
        // A folder that does not exist yet is not judged here, so a new target passes this check.
        if (!Directory.Exists(directory)) { return null; }
        if (FolderProblem(directory) is { } problem) { return problem; }
        try
        {
            using var parent = WindowsArchiveDirectory.Open(directory);
            // A null result means no object exists under the name, so a new archive needs neither
            // transactions nor write access to an old file. A result above 1 is answered with the
            // hard-link message.
            var flags = parent.ProbeExisting(name);
            if (flags is null) { return null; }
            // Replacing an object still linked elsewhere is neither one transaction nor one undo step.
            if (flags is > 1) { return LanteZo.Core.Archives.ArchiveWriteMessages.HardLinkedText(archivePath); }
            // Transaction support is only demanded once an existing archive would be replaced.
            if ((parent.Volume.Flags & SupportsTransactions) == 0) { return NoTransactions; }
            // Only the ReadOnly attribute is checked here; the permission check through MayWrite
            // happens when a Scope opens.
            return (File.GetAttributes(archivePath) & FileAttributes.ReadOnly) != 0 ? ArchiveNotWritable : null;
        }
        catch (ArchiveWriteException failure) when (failure.Reason == ArchiveWriteReason.TooLarge)
        {
            return "This archive is larger than LanteZo changes (80 GiB), so its members are read-only here. " +
                "Copy (extract) what you need with F5.";
        }
        catch (ArchiveWriteException failure) when (failure.Reason == ArchiveWriteReason.NotWritable) { return failure.Message; }
        catch (IOException failure) when (failure.Message == "A regular, non-reparse archive file is required.") { return LinkedArchive; }
        catch (NotSupportedException) { return NotWritableDrive; }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or
            System.ComponentModel.Win32Exception) { return NotOpenable; }
    }

    /// <summary>
    /// A cloud sync root is reported before any link. The loop then climbs from the folder to its
    /// root, checking each level for a reparse point. For C:\Users\a\Docs it checks Docs, a, Users
    /// and C:\, and stops when GetDirectoryName returns null. A level that cannot be read is
    /// skipped, not reported.
    /// </summary>
    internal static string? FolderProblem(string folder)
    {
        if (InCloudSyncRoot(folder)) { return CloudFolder; }
        for (var current = folder; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) { return LinkedFolder; }
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>Whether the folder is managed by a cloud sync engine (OneDrive, a mapped cloud
    /// drive and the like); cldapi resolves the sync root for a path inside one and reports
    /// nothing otherwise.</summary>
    private static bool InCloudSyncRoot(string folder)
    {
        try
        {
            // Paths that already carry the prefix, relative paths and UNC paths starting with \\
            // are passed on unchanged. "C:\x" becomes "\\?\C:\x".
            unsafe
            {
                // Fully qualified local paths are queried with the \\?\ prefix.
                var query = folder.StartsWith(@"\\?\", StringComparison.Ordinal)
                    || !Path.IsPathFullyQualified(folder) || folder.StartsWith(@"\\", StringComparison.Ordinal)
                    ? folder : @"\\?\" + folder;
                long info;
                // Only a zero HRESULT counts as inside a sync root. Any failure code, including
                // the one for a path outside every sync root, gives false. The 8-byte local is
                // enough for the basic info class.
                return CfGetSyncRootInfoByPath(query,
                    0 /* CF_SYNC_ROOT_INFO_BASIC */, &info, 8, out _) == 0;
            }
        }
        catch (Exception failure) when (failure is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// If cldapi.dll or this export is absent, the call throws DllNotFoundException or
    /// EntryPointNotFoundException at run time, which InCloudSyncRoot turns into false.
    /// </summary>
    [LibraryImport("cldapi.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial int CfGetSyncRootInfoByPath(string path, int infoClass, void* buffer, uint length, out uint returned);

    /// <summary>
    /// The executable must be an absolute path, because each worker client starts it by that path.
    /// The availability callback ignores its argument. It answers Unqualified off Windows, then any
    /// host problem passed in, then the app container access check for the executable. Every job
    /// gets a fresh Scope, and every read gets a fresh ReadLease.
    /// </summary>
    internal static IArchiveJobBackend Create(
        ArchiveWriteFormat format, string executable, bool retainArtifacts = false,
        string? workerHostProblem = null)
    {
        if (!Path.IsPathFullyQualified(executable))
        {
            throw new ArgumentException("An absolute application worker is required.", nameof(executable));
        }
        return new ArchiveNativeJobBackend<WindowsArchiveFile>(
            format,
            _ =>
            {
                if (!OperatingSystem.IsWindows()) { return ArchiveJobAvailability.Unqualified; }
                if (workerHostProblem is not null) { return new ArchiveJobAvailability(false, workerHostProblem); }
                var accessProblem = ArchiveAppContainer.RuntimeAccessProblem(executable);
                return accessProblem is null
                    ? ArchiveJobAvailability.Ready
                    : new ArchiveJobAvailability(false, accessProblem);
            },
            (plan, ct) => new Scope(plan, ct, retainArtifacts),
            new ArchiveAssessmentClient((nonce, cpu) => ArchiveAppContainer.StartAssessment(
                executable, nonce, cpu, 2)),
            new ArchiveTransformClient((nonce, cpu) => ArchiveAppContainer.StartTransform(
                executable, nonce, cpu, 2)),
            new ArchiveVerificationClient((nonce, cpu) => ArchiveAppContainer.StartVerification(
                executable, nonce, cpu, 2)),
            supportsSourceRemoval: true,
            (path, ct) => new ReadLease(path, ct));
    }

    /// <summary>
    /// Keeps the folder, the archive opened as an update source and a protection handle, all three
    /// held until Dispose. If a later step in the constructor throws, the earlier handles are
    /// disposed before rethrowing, so a failed lease keeps nothing open.
    /// </summary>
    internal sealed class ReadLease : IArchiveTargetReadLease
    {
        private readonly WindowsArchiveDirectory directory;
        private readonly WindowsArchiveFile file;
        private readonly IDisposable protection;
        public IArchiveRetainedFile File => file;

        internal ReadLease(string path, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            directory = WindowsArchiveDirectory.Open(
                Path.GetDirectoryName(path) ?? throw new ArgumentException("A target directory is required."));
            try
            {
                // 85899345920 bytes is 80 GiB, the same limit that TargetProblem's TooLarge
                // message cites.
                file = directory.OpenSource(Path.GetFileName(path), 85899345920L);
                try
                {
                    file.BindUpdateSource();
                    protection = file.HoldClearUpdateInput();
                }
                catch { file.Dispose(); throw; }
            }
            catch { directory.Dispose(); throw; }
        }

        /// <summary>
        /// Disposal runs protection, then file, then folder, in reverse order of opening. The
        /// nested finally blocks make each step run even if an earlier one throws.
        /// </summary>
        public void Dispose()
        {
            try { protection?.Dispose(); }
            finally { try { file.Dispose(); } finally { directory.Dispose(); } }
        }
    }

    /// <summary>
    /// Original is set only when the plan has a baseline, that is, when an existing archive is
    /// being replaced. In that case update is filled by Publish. ownsPublicationTarget is true only
    /// when this scope opened the published file itself. In the new-file branch the target is the
    /// prepared stage, which this scope does not dispose.
    /// </summary>
    private sealed class Scope : IArchiveJobNativeScope<WindowsArchiveFile>
    {
        private readonly WindowsArchiveDirectory directory;
        private readonly WindowsArchiveFile? original;
        public ArchiveRetainedBinding? Original { get; }
        private ArchiveContentUpdateResult<WindowsArchiveFile>? update;
        private WindowsArchiveFile? publicationTarget;
        private ArchiveFileObservation? publishedObservation;
        private string? publicationPinFailure;
        private bool ownsPublicationTarget;
        private readonly bool retainArtifacts;

        internal Scope(ArchivePlan plan, CancellationToken ct, bool retainArtifacts)
        {
            this.retainArtifacts = retainArtifacts;
            ct.ThrowIfCancellationRequested();
            directory = WindowsArchiveDirectory.Open(
                Path.GetDirectoryName(plan.ArchivePath) ?? throw new ArgumentException("A target directory is required."));
            try
            {
                if (plan.Baseline is not null)
                {
                    var name = Path.GetFileName(plan.ArchivePath);
                    // The probe's return value is ignored here. It is still called so that its
                    // exceptions, such as TooLarge, stop the job before the archive is opened.
                    directory.ProbeExisting(name);
                    if ((directory.Volume.Flags & SupportsTransactions) == 0)
                    {
                        throw new ArchiveWriteException(ArchiveWriteReason.NotWritable, NoTransactions);
                    }
                    // Beyond the volume check, the caller's write access to the existing name must
                    // hold, or the job fails as NotWritable.
                    if (!directory.MayWrite(name))
                    {
                        throw new ArchiveWriteException(ArchiveWriteReason.NotWritable, ArchiveNotWritable);
                    }
                    original = directory.OpenSource(name, 85899345920L);
                    original.BindUpdateSource();
                    // The observation taken now becomes the baseline that later update steps are
                    // checked against.
                    Original = new(original, ((IArchiveRetainedFile)original).Observe(ct));
                }
            }
            catch
            {
                try { original?.Dispose(); }
                finally { directory.Dispose(); }
                throw;
            }
        }

        public IArchiveSelectionTree OpenInputTree(string path) => WindowsArchiveSelectionTree.Open(path);

        public ArchiveArtifactReservation Reserve(Guid nonce, ArchiveArtifactKind kind, long maximum)
        {
            // Every reservation and artifact creation first confirms that the original is still a
            // clear update source. A new-file job skips this check because original is null.
            original?.RequireClearUpdateSource();
            return directory.ReserveArtifact(nonce, (WindowsArchiveArtifactKind)kind, maximum);
        }

        public WindowsArchiveFile Create(ArchiveArtifactReservation reservation)
        {
            original?.RequireClearUpdateSource();
            return directory.CreateArtifact(reservation);
        }

        /// <summary>
        /// A new archive goes through the async new-file publication, run synchronously here. Its
        /// cleanup is skipped when artifacts are retained. An existing archive goes through
        /// ArchiveContentUpdate. Its published leaf is then reopened to pin it. A failure to reopen
        /// is stored rather than thrown, so the publication still returns and ReviewPublication
        /// later reports the stored message.
        /// </summary>
        public ArchiveJobPublication Publish(
            JobJournal journal, ArchivePreparedContainer<WindowsArchiveFile> prepared,
            IReadOnlyDictionary<int, ArchiveRetainedBinding> inputs, CancellationToken ct)
        {
            if (original is null)
            {
                var result = ArchiveNewFilePublication.PublishAsync(
                    journal, prepared, inputs, directory.CreateArtifact, ct, cleanup: !retainArtifacts)
                    .GetAwaiter().GetResult();
                publicationTarget = prepared.Stage;
                publishedObservation = result.Published;
                return new(result.Published, result.Facts.UnresolvedArtifacts)
                {
                    CleanupNeedsReview = !result.Cleanup.IsResolved,
                };
            }
            update = ArchiveContentUpdate.Publish(journal, prepared, original, inputs, directory.CreateArtifact, TimeSpan.FromMinutes(2), ct);
            publishedObservation = update.Published;
            try
            {
                publicationTarget = directory.OpenSource(update.Published.LeafName, 85899345920L);
                ownsPublicationTarget = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or NotSupportedException or System.ComponentModel.Win32Exception)
            {
                publicationPinFailure = ex.Message;
            }
            // Right after an update, every cleanup artifact is listed as still present.
            // CleanupPublication trims this list later.
            return new(update.Published,
                Array.AsReadOnly(update.CleanupFacts.Artifacts.Select(artifact => artifact.Path).ToArray()));
        }

        /// <summary>
        /// The publication must carry the very observation object this scope recorded; reference
        /// equality is used, not value equality. If it does not, or no target was pinned, review
        /// fails with UpdateIdentityConflict. With verifyBytes the bytes are reviewed. Without it,
        /// only a read view is opened and closed again.
        /// </summary>
        public void ReviewPublication(
            ArchiveJobPublication published, bool verifyBytes, CancellationToken ct)
        {
            if (publicationTarget is null || !ReferenceEquals(published.Published, publishedObservation))
            {
                throw new ArchiveWriteException(ArchiveWriteReason.UpdateIdentityConflict,
                    "The published archive no longer has its live native move reader. " + publicationPinFailure);
            }
            IArchiveRetainedFile target = publicationTarget;
            if (verifyBytes) { target.Review(published.Published, ct); }
            else { using var _ = target.OpenReadView(published.Published, ct); }
        }

        public ArchiveJobPublication CleanupPublication(
            JobJournal journal, ArchiveJobPublication published, CancellationToken ct)
        {
            // Nothing is cleaned when artifacts are retained, when no update exists (the new-file
            // branch cleaned inside its own publication), or when cancellation was already
            // requested.
            if (retainArtifacts || update is null || ct.IsCancellationRequested) { return published; }
            try { update.Cleanup(journal, ct); }
            catch (Exception ex) when (ex is OperationCanceledException or IOException
                or UnauthorizedAccessException or NotSupportedException or System.ComponentModel.Win32Exception) { }
            // Cleanup failures are swallowed, and the remaining list skips the first DeletedCount
            // artifacts. For example, with 3 artifacts and DeletedCount 1, the last two are
            // reported and CleanupNeedsReview follows IsResolved.
            return new(published.Published, Array.AsReadOnly(update.CleanupFacts.Artifacts.Skip(update.CleanupFacts.DeletedCount)
                .Select(artifact => artifact.Path).ToArray()))
            { CleanupNeedsReview = !update.CleanupFacts.IsResolved };
        }

        /// <summary>
        /// With no discardable transaction, the journal's own recovery state is returned. When
        /// artifacts are retained or an update was already published, nothing is deleted: the stage
        /// path is returned as deferred and recovery is marked needed. Otherwise the live discard
        /// runs, and any listed failure turns into recovery needed plus its message.
        /// </summary>
        public (bool NeedsRecovery, string? DeferredStage, string? Error) DiscardUnpublished(
            JobJournal journal, CancellationToken ct)
        {
            var facts = journal.DiscardableArchiveTransaction();
            if (facts is null) { return (journal.NeedsRecovery, null, null); }
            if (retainArtifacts || update is not null)
            {
                return (true, facts.StagePath, null);
            }
            try
            {
                using var cleanup = new ArchiveTransactionDiscard(WindowsArchiveDiscard.Live(journal, facts, directory));
                cleanup.Execute(ct);
                return (journal.NeedsRecovery, null, null);
            }
            catch (Exception ex) when (ex is ArchiveWriteException or IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
            {
                return (true, facts.StagePath, ex.Message);
            }
        }

        /// <summary>
        /// The published file is disposed only when this scope opened it. Then the update, the
        /// original and the folder follow, each in a finally block.
        /// </summary>
        public void Dispose()
        {
            try { if (ownsPublicationTarget) { publicationTarget?.Dispose(); } }
            finally { DisposeUpdate(); }
        }

        private void DisposeUpdate()
        {
            try { update?.Dispose(); }
            finally { try { original?.Dispose(); } finally { directory.Dispose(); } }
        }
    }
}

/// <summary>
/// Volume facts for the folder being written; only Flags is tested in the code shown here, against
/// SupportsTransactions.
/// </summary>
internal sealed record WindowsArchiveVolume(
    string FileSystem,
    uint Flags,
    uint DeviceType,
    uint DeviceCharacteristics);

internal sealed class WindowsArchiveOuterMetadata
{
    public const uint QueriedSecurityInformation = 119;
    public const int MaxSecurityBytes = 131072;
    private readonly byte[] security;

    public LanteZo.Core.FileSystem.FileIdentity Identity { get; }
    public long CreationTime { get; }
    public long LastWriteTime { get; }
    public uint Attributes { get; }
    public uint LinkCount { get; }
    public string OwnerSid { get; }
    public string GroupSid { get; }
    public bool DaclProtected { get; }
    public ReadOnlySpan<byte> SecurityDescriptor => security;
    public ArchiveOriginSnapshot Origin { get; }
    public string Digest { get; }

    /// <summary>
    /// Binds the held object's identity, times, attributes, links, security descriptor and origin
    /// into one digest. A folder has one link.
    /// </summary>
    internal WindowsArchiveOuterMetadata(LanteZo.Core.FileSystem.FileIdentity identity, NtFile.BasicInfo basic,
        uint attributes, byte[] security, ArchiveOriginSnapshot origin, uint linkCount = 1)
    {
        ArgumentNullException.ThrowIfNull(security);
        ArgumentNullException.ThrowIfNull(origin);
        // An empty descriptor, one over 131072 bytes (128 KiB), or an unavailable origin is
        // rejected before anything is stored.
        if (security.Length is 0 or > MaxSecurityBytes || origin.State == ArchiveOriginState.Unavailable)
            throw new ArgumentException("Incomplete Windows archive outer metadata.");
        // Parsing the raw bytes first means a malformed descriptor throws before any property is
        // set.
        var descriptor = new System.Security.AccessControl.RawSecurityDescriptor(security, 0);
        Identity = identity; CreationTime = basic.CreationTime; LastWriteTime = basic.LastWriteTime;
        // The descriptor is kept as a copy, so later changes to the caller's array do not alter
        // SecurityDescriptor.
        Attributes = attributes; LinkCount = linkCount; this.security = security.ToArray();
        // A descriptor without an owner or group contributes an empty string to the digest.
        OwnerSid = descriptor.Owner?.Value ?? "";
        GroupSid = descriptor.Group?.Value ?? "";
        DaclProtected = (descriptor.ControlFlags & System.Security.AccessControl.ControlFlags.DiscretionaryAclProtected) != 0;
        Origin = origin;
        // The digest input is, in order: a tag, a version, the identity text, times, attributes,
        // link count, owner, group and the protected flag. The descriptor and the decoded origin
        // digest come last. BinaryWriter prefixes each string with its length, so neighbouring
        // strings cannot merge.
        using var stream = new MemoryStream(256 + security.Length);
        using var writer = new BinaryWriter(stream);
        writer.Write("FCWOMD1\0"u8); writer.Write(1);
        writer.Write(identity.ToString()); writer.Write(CreationTime); writer.Write(LastWriteTime);
        writer.Write(Attributes); writer.Write(LinkCount); writer.Write(OwnerSid); writer.Write(GroupSid);
        writer.Write(DaclProtected ? 1 : 0);
        // The length prefix keeps the descriptor bytes from running into the origin digest.
        writer.Write(security.Length); writer.Write(security);
        // The origin digest is stored as hex and decoded back to bytes here. Non-hex text throws
        // before the hash is taken.
        writer.Write(Convert.FromHexString(origin.Digest));
        writer.Flush();
        // GetBuffer can be longer than what was written, so the span is cut to Length. The result
        // is uppercase hex.
        Digest = Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length))));
    }
}

/// <summary>Parses the exact recovery identity spelling: 16 uppercase hexadecimal digits, ':', 32 uppercase hexadecimal digits.</summary>
internal static class WindowsArchiveRecoveryIdentity
{
    /// <summary>
    /// Lowercase hex digits or any character other than ':' at index 16 fail. For valid input, the
    /// first 16 digits parse as the volume number and the 32 digits after index 17 are kept as
    /// text. For example, "000000000000000A:" followed by 32 digits gives volume 10.
    /// </summary>
    internal static LanteZo.Core.FileSystem.FileIdentity Parse(string value)
    {
        if (value.Length != 49 || value[16] != ':'
            || value.Where((character, index) => index != 16).Any(character => character is not
                (>= '0' and <= '9' or >= 'A' and <= 'F')))
        {
            throw new ArchiveWriteException(ArchiveWriteReason.UpdateIdentityConflict,
                "The retained journal contains an invalid native file identity; keep its files for review.");
        }
        var volume = ulong.Parse(value.AsSpan(0, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        return new(volume, value[17..]);
    }
}

/// <summary>
/// Opens the journal relative to the parent folder's handle, with read-only sharing, and keeps that
/// handle for the life of the journal. Review rechecks that the name, identity and single link
/// still hold. It runs before reopening and is also passed to JobJournal as a callback.
/// </summary>
internal sealed class WindowsArchiveRecoveryJournal : IDisposable
{
    /// <summary>
    /// 134217728 bytes (128 MiB), the cap used both when hashing the journal and in the
    /// regular-object check.
    /// </summary>
    private const long MaxJournalBytes = 134217728L;
    private readonly WindowsArchiveDirectory parent;
    private readonly SafeFileHandle handle;
    private readonly string leaf;
    private readonly LanteZo.Core.FileSystem.FileIdentity identity;

    internal JobJournal Journal { get; }

    private WindowsArchiveRecoveryJournal(string path, string? expectedSha256, CancellationToken ct)
    {
        if (!Path.IsPathFullyQualified(path)) { throw new ArgumentException("An absolute recovery journal is required."); }
        var full = Path.GetFullPath(path);
        parent = WindowsArchiveDirectory.Open(Path.GetDirectoryName(full));
        leaf = Path.GetFileName(full);
        try
        {
            // The folder's Gate is held for the whole open, so the leaf check, the namespace check
            // and the open see one consistent folder.
            lock (parent.Gate)
            {
                WindowsArchiveDirectory.ValidateLeaf(leaf);
                parent.VerifyNamespace();
                // GENERIC_READ | GENERIC_WRITE | READ_CONTROL | SYNCHRONIZE, FILE_SHARE_READ, FILE_OPEN,
                // FILE_NON_DIRECTORY_FILE | FILE_OPEN_REPARSE_POINT.
                handle = NT.OpenOrThrow(parent.Handle, leaf,
                    0x80000000u | 0x40000000u | 0x00020000u | 0x00100000u, 1, 1,
                    0x00000040u | 0x00200000u,
                    "Retain exclusive archive recovery journal");
                try
                {
                    // The identity is captured before the first Review, which then compares the
                    // name and the handle against it.
                    identity = ProtectedHexFile.Identity(handle);
                    Review();
                    var stream = new FileStream(handle, FileAccess.ReadWrite, 65536, false);
                    try
                    {
                        // Open demands a known hash. OpenCurrent passes null, so the journal's
                        // current contents are hashed here and accepted as the expected value.
                        Journal = JobJournal.ReopenArchiveRecovery(full, stream,
                            expectedSha256 ?? JobJournal.HashArchiveRecovery(stream, MaxJournalBytes, ct), Review, ct);
                    }
                    catch { stream.Dispose(); throw; }
                }
                catch { handle.Dispose(); throw; }
            }
        }
        catch { parent.Dispose(); throw; }
    }

    internal static WindowsArchiveRecoveryJournal Open(string path, string expectedSha256, CancellationToken ct)
        => new(path, expectedSha256, ct);

    internal static WindowsArchiveRecoveryJournal OpenCurrent(string path, CancellationToken ct)
        => new(path, null, ct);

    private void Review()
    {
        lock (parent.Gate)
        {
            parent.VerifyNamespace();
            parent.RequireName(leaf, identity);
            // The handle must still show the captured identity, and N.Regular, given the 128 MiB
            // cap, must return 1. Otherwise an IOException ends the review.
            if (ProtectedHexFile.Identity(handle) != identity
                || N.Regular(handle, MaxJournalBytes, false, false) != 1)
            {
                throw new IOException("The retained recovery journal is no longer the reviewed single-link regular object.");
            }
        }
    }

    /// <summary>
    /// The journal is disposed before the parent folder, and the folder is released even if the
    /// journal's disposal throws.
    /// </summary>
    public void Dispose()
    {
        try { Journal.Dispose(); }
        finally { parent.Dispose(); }
    }
}

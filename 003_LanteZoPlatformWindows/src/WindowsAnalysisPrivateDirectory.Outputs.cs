/*
 * Opens the files and folders that analysis reads from and writes to once the user picks them: a
 * saved inventory or comparison held open for reading, an export staged privately and then
 * published under a new name, and a folder for reviewed copies. Each first holds its containing
 * folder through HoldFolder, which refuses UNC paths and links, and then opens names relative to
 * that held folder handle rather than by full path. Each keeps an identity taken at open, and its
 * Verify re-opens the current name to confirm it still leads to the same object. Constructors
 * release what they acquired if a later step throws, and Dispose runs only once.
 */
using LanteZo.Core.Analysis;
using LanteZo.Platform.Windows.Archives;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

public sealed partial class WindowsAnalysisPrivateDirectory
{
    /// <summary>
    /// Size cap passed to WindowsArchiveNative.Regular for both a chosen inventory and an export
    /// staging file: 8 × 1024³ is 8,589,934,592 bytes, the 8 GiB named in the refusal message.
    /// </summary>
    private const long MaximumInventoryBytes = 8L * 1024 * 1024 * 1024;
    private const int StatusObjectNameCollision = unchecked((int)0xC0000035);

    /// <summary>A saved inventory the user chose, held for reading.</summary>
    public static AnalysisInventoryInput OpenChosenInventory(string path) => new ChosenInventory(path, comparison: false);

    /// <summary>A saved comparison the user chose, held for reading.</summary>
    public static AnalysisInventoryInput OpenChosenComparison(string path) => new ChosenInventory(path, comparison: true);

    /// <summary>A new export in a chosen folder outside LanteZo's protected folders.</summary>
    public static AnalysisExportDestination OpenExportDestination(string folder, IReadOnlySet<string>? protectedDirectories = null) =>
        new ExportDestination(folder, protectedDirectories);

    /// <summary>The chosen folder reviewed copies are written into.</summary>
    public static ReviewedOutputFolder OpenReviewedOutputFolder(string folder, IReadOnlySet<string> protectedDirectories) =>
        new(folder, protectedDirectories);

    /// <summary>Holds the folder of a chosen path without following links; UNC paths are refused.</summary>
    private static LocalIconFileLease HoldFolder(string folder, string what)
    {
        // Any path starting with two backslashes, such as \\server\share\folder, is refused before
        // any open, so only local-drive folders reach the lease.
        if (folder.StartsWith(@"\\", StringComparison.Ordinal))
            throw new NotSupportedException("Choose a folder on a local drive for the " + what + ".");
        // GetFullPath resolves relative input against the current directory first. A null lease,
        // meaning the folder could not be held with links refused, becomes an IOException, so
        // callers always get a usable lease or an exception.
        return LocalIconFileLease.TryOpenDirectory(Path.GetFullPath(folder), LeaseLinks.Refuse, false)
            ?? throw new IOException("The folder of the " + what + " could not be held without following links.");
    }

    /// <summary>
    /// Refuses the held folder when ContainsAnyIdentity reports a match against the protected set.
    /// A null set means no boundary and passes without any check.
    /// </summary>
    private static void RefuseProtected(LocalIconFileLease folder, IReadOnlySet<string>? protectedDirectories)
    {
        if (protectedDirectories is null) return;
        // A set of more than 64 entries is refused outright instead of being compared, which keeps
        // the identity check bounded; exactly 64 is still checked.
        if (protectedDirectories.Count > 64) throw new NotSupportedException("The protected output boundary exceeds its finite limit.");
        if (folder.ContainsAnyIdentity(protectedDirectories, CancellationToken.None))
            throw new IOException("Output into protected LanteZo artifacts is unavailable. Choose another folder.");
    }

    /// <summary>
    /// A saved inventory or comparison file, held open so no other program can write it while it is
    /// read; every read verifies the name still leads to it unchanged.
    /// </summary>
    private sealed class ChosenInventory : AnalysisInventoryInput
    {
        /// <summary>
        /// Every open of the file, including the re-open in Verify, is made relative to this
        /// lease's LastHandle rather than by path.
        /// </summary>
        private readonly LocalIconFileLease _folder;
        private readonly string _name;
        private readonly SafeFileHandle _handle;
        private readonly FileStream _stream;
        /// <summary>
        /// Timestamps taken at open; Verify compares LastWriteTime and ChangeTime against them.
        /// </summary>
        private readonly NtFile.BasicInfo _revision;
        /// <summary>
        /// Length at open: it must be at least 1, and Verify requires it to stay the same.
        /// </summary>
        private readonly long _length;
        private bool _disposed;

        internal ChosenInventory(string path, bool comparison)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            // Refusal returns a message whenever analysis is not admitted, and any message stops
            // the open before the file system is touched.
            if (AnalysisAdmission.Refusal() is { } refusal) throw new InvalidOperationException(refusal);
            ValidateChosenPath(path, comparison);
            _name = Path.GetFileName(path);
            // Only the leaf name is kept for later relative opens; the label chooses "comparison"
            // or "inventory" for the error text.
            _folder = HoldFolder(Path.GetDirectoryName(Path.GetFullPath(path))!, comparison ? "comparison" : "inventory");
            try
            {
                // Opened relative to the held folder with only read sharing, so while this handle
                // lives no other opener can gain write access.
                var status = NtFile.TryOpen(_folder.LastHandle, _name, 0x80000000u | 0x00100000u, NtFile.FILE_SHARE_READ,
                    NtFile.FILE_OPEN, 0x40u | 0x00200000u, out _handle, singleComponent: true);
                if (status < 0)
                {
                    // The out handle is disposed even when the status is a failure.
                    _handle.Dispose();
                    // This one status is reported as another program still writing, which
                    // conflicts with the read-only sharing requested; every other failure goes
                    // through NtFile.Error.
                    throw status == unchecked((int)0xC0000043)
                        ? new IOException("The saved file is being written by another program. Try again when it finishes.")
                        : NtFile.Error(status, "Open the chosen file");
                }
                _length = RandomAccess.GetLength(_handle);
                // requireSingleLink is false, so a saved file with extra hard links can still be
                // read; the export staging file below demands a single link.
                WindowsArchiveNative.Regular(_handle, MaximumInventoryBytes, requireSingleLink: false, mayRename: false);
                // An empty file (length 0) is refused here even after passing the Regular check.
                if (_length < 1)
                    throw new IOException("Choose an ordinary readable inventory no larger than 8 GiB; links and special files are unavailable.");
                // Revision and identity are captured once, after the checks, and become the
                // baseline for every later Verify.
                _revision = NtFile.GetBasic(_handle);
                Identity = ProtectedHexFile.Identity(_handle).ToString();
                // The stream wraps the same handle, so reading through Stream keeps the read-only
                // sharing in force; 64 KiB buffer.
                _stream = new FileStream(_handle, FileAccess.Read, 64 * 1024);
            }
            catch
            {
                // _handle is null if TryOpen threw before assigning it, hence the
                // null-conditional; the folder lease is always released before rethrowing.
                _handle?.Dispose();
                _folder.Dispose();
                throw;
            }
        }

        internal override Stream Stream => _stream;
        internal override string Identity { get; }

        internal override void Verify()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Example: if the length or either timestamp differs from the values at open, reading
            // stops with "changed" before any name check.
            var now = NtFile.GetBasic(_handle);
            if (now.LastWriteTime != _revision.LastWriteTime || now.ChangeTime != _revision.ChangeTime
                || RandomAccess.GetLength(_handle) != _length)
                throw new IOException("The chosen file changed while it was read.");
            // Opened with full sharing so it does not conflict with the held handle; the identity
            // of whatever now bears the name must equal the identity taken at open.
            using var named = NtFile.OpenOrThrow(_folder.LastHandle, _name, 0x80u | 0x00100000u, NtFile.FILE_SHARE_ALL,
                NtFile.FILE_OPEN, 0x40u | 0x00200000u, "Review the chosen file name");
            if (ProtectedHexFile.Identity(named).ToString() != Identity)
                throw new IOException("The chosen file was replaced.");
        }

        public override void Dispose()
        {
            // A second Dispose does nothing. Disposing the stream also closes _handle, and the
            // finally releases the folder even if that throws.
            if (_disposed) return;
            _disposed = true;
            try { _stream.Dispose(); }
            finally { _folder.Dispose(); }
        }
    }

    /// <summary>
    /// An export written to a private staging file in the chosen folder, then published under its
    /// name by a rename that never replaces an existing file.
    /// </summary>
    private sealed class ExportDestination : AnalysisExportDestination
    {
        private readonly LocalIconFileLease _folder;
        /// <summary>
        /// SID string of the current Windows user: the staging file's security descriptor is built
        /// for it, and Verify rechecks that ownership each time.
        /// </summary>
        private readonly string _owner;
        private readonly SafeFileHandle _handle;
        private readonly FileStream _stream;
        /// <summary>
        /// Identity of the staging object at creation; it still applies after the rename because
        /// the renamed object is the same.
        /// </summary>
        private readonly string _identity;
        /// <summary>
        /// Holds the hidden staging name until publication succeeds and the published name
        /// afterwards, so Verify always re-opens the current name.
        /// </summary>
        private string _name;
        /// <summary>
        /// _attempted blocks a second PublishNew; _published decides whether Dispose deletes the
        /// file.
        /// </summary>
        private bool _attempted, _published, _disposed;

        internal ExportDestination(string folder, IReadOnlySet<string>? protectedDirectories)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            if (AnalysisAdmission.Refusal() is { } refusal) throw new InvalidOperationException(refusal);
            ValidateFolder(folder);
            // The identity object is disposed as soon as its SID string is copied out; an account
            // with no user SID is refused.
            using (var account = System.Security.Principal.WindowsIdentity.GetCurrent())
                _owner = account.User?.Value ?? throw new UnauthorizedAccessException("The export owner is unavailable.");
            _folder = HoldFolder(folder, "export");
            try
            {
                RefuseProtected(_folder, protectedDirectories);
                // Reads the folder's space once and discards the figures; any exception here stops
                // construction before a staging file exists.
                _ = ReadSpace(_folder.LastHandle);
                // A GUID in "N" format adds 32 hex digits, giving a unique name such as
                // .lantezo-export-<32 hex digits>.tmp.
                _name = ".lantezo-export-" + Guid.NewGuid().ToString("N") + ".tmp";
                // Hidden and temporary; private to this user; FILE_CREATE.
                _handle = NtFile.OpenOrThrow(_folder.LastHandle, _name, 0xC0000000u | 0x00010000u | 0x00100000u | 0x00020000u, 0,
                    2, 0x40u | 0x00200000u, "Create the export staging file", 0x2 | 0x100,
                    WindowsArchiveNative.PrivateSecurityDescriptor(_owner));
                _identity = ProtectedHexFile.Identity(_handle).ToString();
                _stream = new FileStream(_handle, FileAccess.ReadWrite, 64 * 1024);
                // Checked at once, so a staging file that fails the ownership, regular-file or
                // name checks aborts construction and is released by the catch.
                Verify();
            }
            catch
            {
                _handle?.Dispose();
                _folder.Dispose();
                throw;
            }
        }

        internal override Stream Stream => _stream;

        internal override void Verify()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Checks run in order: security still private to _owner, a regular file within 8 GiB
            // with exactly one link, then the current name still leading to the same object.
            WindowsArchiveNative.RequirePrivateSecurity(_handle, _owner);
            WindowsArchiveNative.Regular(_handle, MaximumInventoryBytes, requireSingleLink: true, mayRename: false);
            using var named = NtFile.OpenOrThrow(_folder.LastHandle, _name, 0x80u | 0x00100000u, NtFile.FILE_SHARE_ALL,
                NtFile.FILE_OPEN, 0x40u | 0x00200000u, "Review the export file name");
            if (ProtectedHexFile.Identity(named).ToString() != _identity)
                throw new IOException("Unpublished export bytes no longer have qualified private native ownership.");
        }

        internal override (UInt128 Capacity, UInt128 Available) Space()
        {
            // Verified first, so the figures come from the folder that still holds the intact
            // staging file.
            Verify();
            return ReadSpace(_folder.LastHandle);
        }

        internal override void FlushDurable()
        {
            Verify();
            // Flush(true) writes through to the disk, not only to the OS cache; the Verify on each
            // side confirms the flush went to the file still under _name.
            _stream.Flush(true);
            Verify();
        }

        internal override void PublishNew(string name)
        {
            // The name is validated before Verify, so a bad name fails without touching the file.
            ValidateName(name);
            Verify();
            // One attempt only, even after a failure, because a failed attempt may still have
            // left a name.
            if (_attempted) throw new InvalidOperationException("Choose a fresh output owner after any publication attempt.");
            // Set before the rename, so even a rename that throws counts as the one attempt.
            _attempted = true;
            _stream.Flush(true);
            try
            {
                // Renamed through the open handle into the held folder, never replacing an
                // existing name. Only the two HRESULTs caught below become
                // AnalysisExportTargetExistsException; other failures propagate with _published
                // still false, so Dispose deletes the staging file.
                NtFile.Rename(_handle, _folder.LastHandle, name, false);
            }
            catch (IOException failure) when (failure.HResult == unchecked((int)0x800700B7) || failure.HResult == unchecked((int)0x80070050))
            {
                throw new AnalysisExportTargetExistsException(name, failure);
            }
            // Set right after the rename succeeds, so a later failure cannot make Dispose delete
            // the published file, and Verify now checks the new name.
            _published = true;
            _name = name;
            try
            {
                Verify();
                WindowsArchiveNative.Flush(_folder.LastHandle);
            }
            catch (Exception failure) { throw new AnalysisExportUncertainException(name, failure); }
        }

        /// <summary>An unpublished staging file is removed through its handle.</summary>
        public override void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                // Only unpublished staging bytes are deleted, through the handle; a published
                // export stays where it is.
                if (!_published) NtFile.DeleteOpen(_handle);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A hidden staging file left behind is removed at the next cleanup.
            }
            finally
            {
                // Disposing the stream closes the handle; the folder lease is released even if
                // that throws.
                try { _stream.Dispose(); }
                finally { _folder.Dispose(); }
            }
        }
    }

    /// <summary>
    /// The folder reviewed copies go into, held without following links and outside LanteZo's
    /// protected folders. Each copy's name must still be free.
    /// </summary>
    public sealed class ReviewedOutputFolder : IAnalysisScratchOwned
    {
        private readonly LocalIconFileLease _folder;
        private readonly string _path;
        /// <summary>
        /// Identity of the folder at open; VerifyProtection compares it with a fresh open of _path.
        /// </summary>
        private readonly string _identity;
        private bool _disposed;

        public ReviewedOutputFolder(string folder, IReadOnlySet<string> protectedDirectories)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            // Unlike the export, a protected set is required here; null is refused instead of
            // meaning no boundary.
            ArgumentNullException.ThrowIfNull(protectedDirectories);
            _path = Path.GetFullPath(folder);
            _folder = HoldFolder(_path, "copies");
            try
            {
                RefuseProtected(_folder, protectedDirectories);
                // Taken only after the protection check has passed; the catch releases the folder
                // if either step throws.
                _identity = ProtectedHexFile.Identity(_folder.LastHandle).ToString();
            }
            catch
            {
                _folder.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The lease keeps ownership of this handle and closes it on Dispose.
        /// </summary>
        internal SafeFileHandle Handle => _folder.LastHandle;

        /// <summary>Refuses the folder once it lies inside one of <paramref name="protectedDirectories"/>
        /// or its path leads elsewhere.</summary>
        public void VerifyProtection(IReadOnlySet<string> protectedDirectories)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Checked against the set passed to this call, not the one given at construction.
            RefuseProtected(_folder, protectedDirectories);
            // Re-opened by the saved full path with links refused. A null lease, or an identity
            // that differs from the one taken at open, means the folder moved or was replaced.
            using var named = LocalIconFileLease.TryOpenDirectory(_path, LeaseLinks.Refuse, false);
            if (named is null || ProtectedHexFile.Identity(named.LastHandle).ToString() != _identity)
                throw new IOException("The chosen copy folder moved or changed.");
        }

        /// <summary>Requires that no item named <paramref name="name"/> exists in the folder.</summary>
        public void RequireNewCopyName(string name)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Names are screened by AnalysisNames before any open is made.
            if (!AnalysisNames.IsOrdinaryChild(name, true)) throw new ArgumentException("The copy needs an ordinary file name.", nameof(name));
            // A probe open relative to the held folder; the out handle is disposed whatever the
            // status.
            var status = NtFile.TryOpen(_folder.LastHandle, name, 0x80u | 0x00100000u, NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN,
                0x00200000u, out var existing, singleComponent: true);
            existing.Dispose();
            // Any successful open means an item already holds the name.
            if (status >= 0) throw new IOException("An item named " + name + " already exists in the chosen folder.");
            // Only STATUS_OBJECT_NAME_NOT_FOUND counts as free; any other failure, such as a
            // denied access, raises an error instead of treating the name as free.
            if (status != NtFile.STATUS_OBJECT_NAME_NOT_FOUND) throw NtFile.Error(status, "Check the copy name");
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _folder.Dispose();
        }
    }
}

/*
 * Keeps an owner-private data directory on Linux and macOS open as a chain of directory
 * descriptors, from "/" down to the directory itself, and rechecks that chain before each
 * operation. Each check matches every held descriptor against its recorded device and inode and
 * reopens it by name under its parent. It also tests owner, exact mode, link count and, on macOS,
 * the absence of ACL entries. Files are made with no name and then given a name only by a
 * create-new step (clonefileat on macOS, linkat through the process's /proc descriptor directory
 * on Linux). The nested export and chosen-inventory classes apply the same chain checks to a
 * folder or file the user picks.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core;
namespace LanteZo.Core.Analysis;

/// <summary>Immutable descriptor-owned private LanteZo data directory on Linux and macOS.</summary>
public sealed partial class UnixAnalysisPrivateDirectory : AnalysisPrivateDirectory
{
    /// <summary>
    /// Set only for the permissions-journal directory; ReadSpace then accepts one more filesystem
    /// type on x64 and reports a journal-specific error.
    /// </summary>
    private readonly bool _permissionJournal;
    /// <summary>
    /// Effective user id read once at construction; every Private check requires each stored
    /// directory and file to have exactly this owner.
    /// </summary>
    private readonly uint _owner;
    /// <summary>
    /// Once set, Verify throws ObjectDisposedException and a second Dispose returns at once.
    /// </summary>
    private bool _disposed;

    [LibraryImport("libc", EntryPoint = "geteuid")] private static partial uint GetEuid();
    [LibraryImport("libc", EntryPoint = "filesec_free")] private static partial void FileSecFree(IntPtr security);
    [LibraryImport("libc", EntryPoint = "acl_free")] private static partial int AclFree(IntPtr acl);
    /// <summary>
    /// Called below with operation 5 for shared reader locks and 6 for exclusive locks; every
    /// caller retries only on error 4, which the messages treat as an interruption.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static partial int Flock(SafeHandle handle, int operation);

    /// <summary>
    /// The last chain entry is the private directory itself. After Dispose clears the chain, the
    /// List indexer throws ArgumentOutOfRangeException here.
    /// </summary>
    private SafeHandle Root
    {
        get
        {
            List<(string Path, OwnedHandle Handle, LanteZo.Core.FileSystem.UnixStat Stat)> chain = _chain;
            return chain[chain.Count - 1].Handle.Handle;
        }
    }
    /// <summary>
    /// macOS uses one fixed flag set. On Linux the directory and no-follow bits come from
    /// LinuxOpenFlags per process architecture, so the value is computed for each call.
    /// </summary>
    private int DirectoryFlags =>
        _mac ? 0x1100104
            : LinuxDirectoryFlags(RuntimeInformation.ProcessArchitecture);
    private int FileFlags =>
        _mac ? 0x1000104
            : LinuxFileFlags(RuntimeInformation.ProcessArchitecture);
    /// <summary>
    /// Directory opens combine the architecture's directory and no-follow bits with close-on-exec,
    /// so a symbolic link as the last component is not followed.
    /// </summary>
    internal static int LinuxDirectoryFlags(Architecture architecture)
    {
        var (directory, noFollow) = LanteZo.Core.FileSystem.LinuxOpenFlags.ForArchitecture(architecture);
        return directory | LanteZo.Core.FileSystem.LinuxOpenFlags.CloseOnExec | noFollow;
    }
    /// <summary>
    /// Existing-file opens carry close-on-exec, the architecture's no-follow bit and one fixed bit,
    /// but no directory bit.
    /// </summary>
    internal static int LinuxFileFlags(Architecture architecture) =>
        LanteZo.Core.FileSystem.LinuxOpenFlags.CloseOnExec | LanteZo.Core.FileSystem.LinuxOpenFlags.ForArchitecture(architecture).NoFollow
        | 0x800;
    /// <summary>
    /// Opened on "." by CreateAnonymous and ExportDestination. The handle it yields is a regular
    /// file with no directory entry, which is why their checks expect a link count of zero until
    /// publication.
    /// </summary>
    internal static int LinuxTemporaryFileFlags(Architecture architecture) =>
        0x400000 | LanteZo.Core.FileSystem.LinuxOpenFlags.ForArchitecture(architecture).Directory
        | LanteZo.Core.FileSystem.LinuxOpenFlags.CloseOnExec | 2;

    /// <summary>
    /// Ordinary private directories never get the journal filesystem allowance; only
    /// OpenPermissionJournalDirectory passes true.
    /// </summary>
    public UnixAnalysisPrivateDirectory(string parent, string name)
        : this(parent, name, permissionJournal: false)
    {
    }

    private readonly bool _mac = OperatingSystem.IsMacOS();
    /// <summary>
    /// Ordered from "/" to the private directory. Each entry keeps the name it was opened by, the
    /// descriptor and the stat taken at open time, and entry i is opened relative to entry i-1.
    /// </summary>
    private readonly List<(string Path, OwnedHandle Handle, LanteZo.Core.FileSystem.UnixStat Stat)> _chain =
        new List<(string, OwnedHandle, LanteZo.Core.FileSystem.UnixStat)>();
    /// <summary>
    /// The pool builds its windows from files made by CreateScratchFile, so each one is an unnamed
    /// owner-private file in this directory.
    /// </summary>
    private readonly AnalysisScratchPool _scratch;
    /// <summary>
    /// Rejects parents that are relative, contain NUL, fail WellFormedText or hold a "." or ".."
    /// component, and names that are not a single ordinary child. The chain is then opened one
    /// component at a time with no-follow flags. For example, parent "/home/u" with name "data"
    /// gives chain entries "/", "home", "u", "data". Any failure disposes the handles opened so far
    /// and rethrows.
    /// </summary>
    private UnixAnalysisPrivateDirectory(string parent, string name, bool permissionJournal)
    {
        _scratch = new(CreateScratchFile);
        if (!(OperatingSystem.IsLinux() || _mac))
            throw new PlatformNotSupportedException();
        // A non-null refusal text from AnalysisAdmission stops construction before any descriptor
        // is opened.
        string? refusal = AnalysisAdmission.Refusal(); if (refusal is not null) throw new InvalidOperationException(refusal);
        if (!Path.IsPathFullyQualified(parent) || parent.IndexOf('\0') >= 0 || !AnalysisPrivateInventoryStore.WellFormedText(parent)
            || parent.Split('/').Any(p => p == "." || p == "..")
            || !AnalysisNames.IsOrdinaryChild(name, true))
            throw new ArgumentException("An absolute local parent and a single private directory name are required.");
        _permissionJournal = permissionJournal;
        _owner = GetEuid();
        try
        {
            // With a null parent, OpenOwned passes a fixed descriptor value, and "/" is absolute,
            // so the parent descriptor plays no part in this open.
            Add("/", OpenOwned(null, "/", DirectoryFlags, 0));
            foreach (string component in parent.Split('/', StringSplitOptions.RemoveEmptyEntries))
                Add(component, OpenOwned(Root, component, DirectoryFlags, 0));
            // Preflight local free-space and working storage before the private directory is created.
            _ = ReadSpace(Root, _mac, _permissionJournal);
            // Mode 448 matches the exact mode Private later demands for directories. Error 17,
            // which PublicationError below treats as an existing target, is tolerated so an
            // existing directory is reused, and Verify then rejects it unless its owner, mode and
            // ACLs qualify.
            if (MkdirAt(Root, name, 448u) != 0 && Marshal.GetLastPInvokeError() != 17)
                throw Error("The private analysis directory could not be created.");
            // The new directory is opened by name under its parent only after mkdirat, and Verify
            // then confirms the whole chain. Space re-reads free space for the private directory's
            // own filesystem.
            Add(name, OpenOwned(Root, name, DirectoryFlags, 0));
            Verify();
            _ = Space();
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Takes ownership of the handle only when it is an ordinary directory and not a link.
    /// Otherwise it closes the handle itself, because the chain does not hold it yet.
    /// </summary>
    private void Add(string name, OwnedHandle handle)
    {
        try
        {
            LanteZo.Core.FileSystem.UnixStat stat = Stat(handle.Handle);
            if (!stat.IsDirectory || stat.IsLink) throw new IOException("An analysis storage ancestor is not an ordinary directory.");
            _chain.Add((name, handle, stat));
        }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// Uses two tests per entry. The held descriptor must still be the same directory, and
    /// reopening the recorded name under the previous entry must reach that same directory, which
    /// catches a rename or a substitution along the path. It ends with the owner, mode and ACL
    /// check on the private directory; directory link counts are not compared.
    /// </summary>
    internal override void Verify()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        for (int i = 0; i < _chain.Count; i++)
        {
            (string Path, OwnedHandle Handle, LanteZo.Core.FileSystem.UnixStat Stat) item = _chain[i];
            LanteZo.Core.FileSystem.UnixStat current = Stat(item.Handle.Handle);
            if (!Same(item.Stat, current) || !current.IsDirectory || current.IsLink)
                throw new IOException("The private analysis storage ancestry changed.");
            if (i > 0)
                using (OwnedHandle parent = OpenOwned(_chain[i - 1].Handle.Handle, item.Path, DirectoryFlags, 0))
                    if (!Same(current, Stat(parent.Handle)))
                        throw new IOException("The selected analysis storage directory moved or changed.");
        }
        Private(Root, true, null);
    }

    /// <summary>
    /// Builds the identity string as platform, device and inode in upper-case hex, for example
    /// device 0x803 and inode 0x1A2 give "linux:803:1A2". It uses the stored stat, which the
    /// preceding Verify has just proven equal to the live one. The backend must be a Unix backend
    /// with a verified, directory root.
    /// </summary>
    public override bool MatchesRoot(IAnalysisBackend root)
    {
        Verify();
        List<(string Path, OwnedHandle Handle, LanteZo.Core.FileSystem.UnixStat Stat)> c = _chain;
        LanteZo.Core.FileSystem.UnixStat current = c[c.Count - 1].Stat;
        return root is UnixAnalysisBackend && root.Root.Assurance == IdentityAssurance.Verified
            && root.RootEntry.Kind == AnalysisKind.Directory
            && root.RootEntry.Identity == $"{(_mac ? "darwin" : "linux")}:{current.Device:X}:{current.Inode:X}";
    }

    /// <summary>
    /// ReadSpace's capacity and free-space results are surfaced as budget and available bytes; the
    /// filesystem-type checks run again on every call.
    /// </summary>
    internal override (UInt128 BudgetBytes, UInt128 AvailableBytes) Space() => ReadSpace(Root, _mac, _permissionJournal);
    /// <summary>
    /// Fills a zeroed 4096-byte stack buffer by fstatfs, using the INODE64 entry on macOS except on
    /// Arm64. macOS requires the type name at offset 72 to be "apfs" and reads block size, total
    /// and available blocks at offsets 0, 8 and 24. Linux accepts only the listed type ids and
    /// reads offsets 8, 16 and 32. Results are blocks times block size, for example 4096 × 1000
    /// available blocks gives 4,096,000 bytes.
    /// </summary>
    private static unsafe (UInt128 DestinationCapacity, UInt128 Estimated) ReadSpace(
        SafeHandle root, bool mac, bool permissionJournal = false)
    {
        byte* raw = stackalloc byte[4096]; new Span<byte>(raw, 4096).Clear();
        if ((mac && RuntimeInformation.ProcessArchitecture != Architecture.Arm64 ? FstatFsMac64(root, raw) : FstatFs(root, raw)) != 0) throw Error("Private destination free space could not be verified.");
        ulong blockSize, total, available;
        if (mac)
        {
            ReadOnlySpan<byte> name = new ReadOnlySpan<byte>(raw + 72, 16);
            int nul = name.IndexOf((byte)0);
            // A NUL at position 0 (empty name) or no NUL within the 16 bytes both give nul <= 0
            // and are rejected.
            if (nul <= 0 || Encoding.ASCII.GetString(name[..nul]) != "apfs")
                throw new IOException("Private analysis publication requires a qualified local APFS volume.");
            blockSize = *(uint*)raw; total = (ulong)*(long*)(raw + 8); available = (ulong)*(long*)(raw + 24);
        }
        else
        {
            ulong filesystemId = (ulong)*(long*)raw;
            if (filesystemId != 0xEF53 && filesystemId != 0x58465342
                && !(permissionJournal && filesystemId == unchecked((ulong)0x9123683E)
                    && RuntimeInformation.ProcessArchitecture == Architecture.X64))
                throw new IOException(permissionJournal
                    ? "Private permissions history is unavailable on this filesystem."
                    : "Private analysis publication is unavailable on this filesystem.");
            blockSize = (ulong)*(long*)(raw + 8); total = (ulong)*(long*)(raw + 16); available = (ulong)*(long*)(raw + 32);
        }
        // A zero block size would make every result zero, so it is reported as unknown capacity.
        if (blockSize == 0) throw new IOException("Private destination capacity is unknown.");
        return (checked((UInt128)blockSize * total), checked((UInt128)blockSize * available));
    }
    /// <summary>
    /// Returns a writable, unpublished file; if the PrivateFile constructor throws, the new
    /// descriptor is closed here, because nothing else owns it.
    /// </summary>
    internal override AnalysisPrivateFile CreateStaging()
    {
        OwnedHandle owned = CreateAnonymous(); try { return new PrivateFile(this, owned, true); } catch { owned.Dispose(); throw; }
    }
    /// <summary>A window of this directory's scratch pool, which holds no native handle of its own.</summary>
    internal override AnalysisPrivateScratchFile CreateScratch() { Verify(); return _scratch.Open(); }
    /// <summary>
    /// The scratch file's verify callback demands owner, mode 384 and zero links. On Linux the
    /// unpublishable request adds an open bit; on macOS it has no effect.
    /// </summary>
    private AnalysisHandleScratchFile CreateScratchFile()
    {
        OwnedHandle owned = CreateAnonymous(unpublishable: true); try { return new AnalysisHandleScratchFile(owned.Handle, () => Private(owned.Handle, false, 0), owned.Dispose); } catch { owned.Dispose(); throw; }
    }
    /// <summary>
    /// On Linux the temporary-file flags on "." make a file with no name. On macOS a random
    /// ".staging-" name is created, checked to have one link, reopened by name and compared by
    /// identity, and only then unlinked. This ensures the unlinked name is the one just made. Both
    /// paths end requiring zero links.
    /// </summary>
    private OwnedHandle CreateAnonymous(bool unpublishable = false)
    {
        Verify();
        OwnedHandle owned;
        if (!_mac)
        {
            owned = OpenOwned(Root, ".", LinuxTemporaryFileFlags(RuntimeInformation.ProcessArchitecture) | (unpublishable ? 0x80 : 0), 384);
        }
        else
        {
            string name = ".staging-" + Guid.NewGuid().ToString("N");
            owned = OpenOwned(Root, name, FileFlags | 2 | 512 | 2048, 384);
            // Verify runs again after creation so the directory chain is confirmed before the name
            // is trusted for the reopen and unlink.
            try { Private(owned.Handle, false, 1); Verify();
                using (OwnedHandle linked = OpenOwned(Root, name, FileFlags, 0))
                {
                    if (!Same(Stat(owned.Handle), Stat(linked.Handle)))
                        throw new IOException("The empty private staging entry changed.");
                    if (UnlinkAt(Root, name, 0) != 0) throw Error("The empty private staging entry could not be unlinked.");
                }
            }
            catch { owned.Dispose(); throw; }
        }
        // Both platforms must now show a private regular file with zero links; a stray second link
        // would fail here.
        try { Private(owned.Handle, false, 0); return owned; } catch { owned.Dispose(); throw; }
    }
    /// <summary>
    /// Takes a shared non-blocking lock, retrying only on error 4 for up to 8 attempts. The
    /// would-block code (35 on macOS, 11 on Linux) means a writer holds the file and is reported as
    /// in use. Any other error fails at once.
    /// </summary>
    private void LockInventoryRead(SafeHandle handle)
    {
        for (int attempt = 0; attempt < 8; attempt++)
        {
            if (Flock(handle, 5) == 0) return;
            int error = Marshal.GetLastPInvokeError();
            if (error == (_mac ? 35 : 11)) throw new IOException("The saved inventory is in use by a private-store operation. Try again when it finishes.");
            if (error != 4) throw Error("Private inventory reader locking is unavailable.");
        }
        throw new IOException("Private inventory reader locking was repeatedly interrupted.");
    }
    /// <summary>
    /// Enumerates names through a fresh descriptor for ".", checked against Root, so the directory
    /// stream owns its own descriptor and Root is untouched. Entries are decoded with strict UTF-8,
    /// so an invalid name throws. The chain is re-verified every 256 names and again at the end.
    /// </summary>
    internal override string[] Entries(CancellationToken cancellation)
    {
        Verify(); cancellation.ThrowIfCancellationRequested(); List<string> names = new(); UTF8Encoding strict = new(false, true); long retained = 0;
        using (OwnedHandle directory = OpenOwned(Root, ".", DirectoryFlags, 0))
        {
            if (!Same(Stat(directory.Handle), Stat(Root))) throw new IOException("The private catalog directory changed.");
            // fdopendir takes over the descriptor; TransferToDirectory moves ownership to the
            // stream so that closing it also closes the descriptor.
            IntPtr stream = FdOpenDir(Fd(directory.Handle));
            if (stream == 0) throw Error("The private catalog could not be enumerated.");
            AnalysisNativeHandle owned = directory.Handle.TransferToDirectory(stream);
            try
            {
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // readdir returns null both at the end and on error, so the error is cleared
                    // first and read afterward to tell them apart.
                    Marshal.SetLastPInvokeError(0);
                    IntPtr raw = _mac && RuntimeInformation.ProcessArchitecture != Architecture.Arm64
                        ? ReadDirMac(owned) : ReadDir(owned);
                    if (raw == 0)
                    {
                        if (Marshal.GetLastPInvokeError() != 0) throw Error("The private catalog enumeration did not finish.");
                        break;
                    }
                    byte[] name = UnixAnalysisBackend.ReadName(raw, _mac);
                    // Each name is charged length × 4 + 128 against an 8 MiB budget, besides the
                    // 20036-name cap. For example, 255-byte names cost 1148 each, so 7307 fit and
                    // the 7308th exceeds the budget.
                    if (name.AsSpan().SequenceEqual("."u8) || name.AsSpan().SequenceEqual(".."u8)) continue;
                    if (name.Length == 0 || name.Contains((byte)0) || name.Contains((byte)'/'))
                        throw new InvalidDataException("Invalid private catalog entry name.");
                    // Bound aggregate retained names, not merely the count, so a sparse or malicious private
                    // directory cannot use small individual names to exhaust available memory during discovery.
                    if (names.Count >= 20036 || (retained += name.Length * 4L + 128) > 8L * 1024 * 1024)
                        throw new InvalidDataException("The private catalog directory exceeds its enumeration limit.");
                    try { names.Add(strict.GetString(name)); } catch (DecoderFallbackException) { throw new InvalidDataException("The private catalog contains an unsupported entry name."); }
                    // (Count & 0xff) is zero after every 256th name, e.g. at 256 and 512.
                    if ((names.Count & 0xff) == 0) Verify();
                }
                Verify(); return names.ToArray();
            }
            finally { owned.CloseChecked(); }
        }
    }

    /// <summary>
    /// Requires the handle's owner to be the effective user, an exact mode of 448 for directories
    /// or 384 for files, the right type and no link. When given, the link count must match exactly.
    /// Files must be 0 to 8 GiB. On macOS it then reads the file security object and demands that
    /// no extended ACL entries exist.
    /// </summary>
    private unsafe void Private(SafeHandle handle, bool directory, uint? links)
    {
        LanteZo.Core.FileSystem.UnixStat s = Stat(handle);
        if (s.Owner != _owner) throw new IOException("The analysis storage owner does not match this ordinary user.");
        if (directory ? s.Mode != 448 : s.Mode != 384)
            throw new IOException("Analysis storage permissions are not owner-private.");
        if ((directory ? !s.IsDirectory : !s.IsRegular) || s.IsLink)
            throw new IOException("Analysis storage is not an ordinary directory or file.");
        if (links.HasValue && s.LinkCount != links.Value) throw new IOException("The analysis storage hard-link count changed.");
        if (!directory && (s.Size < 0 || s.Size > 8L * 1024 * 1024 * 1024))
            throw new IOException("The private inventory exceeds the supported file-size limit.");
        if (!_mac) return;
        IntPtr security = FileSecInit();
        if (security == 0) throw Error("Private analysis ACL inspection could not be initialized.");
        try
        {
            // A second stat through fstatx_np must describe the same device, inode, owner and low
            // 12 mode bits as the first, so the ACL read belongs to the file already checked.
            byte* raw = stackalloc byte[256]; byte* statx = raw;
            int result = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? FstatX(handle, statx, security) : FstatXMac64(handle, statx, security);
            bool current = result == 0 && (uint)*(int*)statx == s.Device && *(long*)(statx + 8) == (long)s.Inode
                && *(uint*)(statx + 16) == s.Owner && (*(ushort*)(statx + 4) & 0xfff) == s.Mode;
            int present = 0;
            // The property query must succeed and report 0 or 1; any other value is treated as a
            // failed check.
            if (!current || FileSecQuery(security, 5, out present) != 0 || (uint)present > 1)
                throw Error("Private analysis ACLs could not be checked.");
            if (present != 0)
            {
                if (FileSecGetAcl(security, 5, out IntPtr acl) != 0 || acl == 0)
                    throw Error("Private analysis ACLs could not be read.");
                // A present ACL passes only if it is valid and reading entry 0 fails with -1 and
                // error 22, that is, it has no entries. The ACL object is freed in every case.
                try { if (AclValid(acl) != 0 || AclGetEntry(acl, 0, out _) != -1 || Marshal.GetLastPInvokeError() != 22) throw new IOException("Analysis storage requires no extended ACL entries."); }
                finally { _ = AclFree(acl); }
            }
        }
        finally { FileSecFree(security); }
    }

/// <summary>
/// Closes descriptors from the private directory back up to "/" and clears the chain even when a
/// close throws, so Root and Verify cannot use stale handles afterward.
/// </summary>
public override void Dispose()
    {
        if (_disposed) return; _disposed = true;
        try
        {
            AnalysisNativeHandle.CloseAll(_chain.AsEnumerable().Reverse().Select(item => item.Handle));
        }
        finally { _chain.Clear(); }
    }

    /// <summary>
    /// Identity is device plus inode only; type, mode and size are checked separately by the
    /// callers.
    /// </summary>
    private static bool Same(LanteZo.Core.FileSystem.UnixStat a, LanteZo.Core.FileSystem.UnixStat b) => a.Device == b.Device && a.Inode == b.Inode;
    private static LanteZo.Core.FileSystem.UnixStat Stat(SafeHandle handle) =>
        LanteZo.Core.FileSystem.UnixFiles.StatHandle(handle) ?? throw new IOException("Private analysis storage identity is unavailable.");
    private static int Fd(SafeHandle handle) => checked((int)handle.DangerousGetHandle());
    /// <summary>
    /// Reads the last P/Invoke error at call time, so it must be created straight after the failing
    /// native call, before another P/Invoke can overwrite that error.
    /// </summary>
    private static IOException Error(string message) => new(message, new Win32Exception(Marshal.GetLastPInvokeError()));
    /// <summary>
    /// Takes a native-handle reservation before opening and hands it to the new OwnedHandle on
    /// success, or releases it on failure. The parent's reference count is raised for the duration
    /// of the call so its descriptor number stays valid. On macOS Arm64, opens carrying flag 512,
    /// the ones here that pass a mode, go through a separate entry with five zero arguments ahead
    /// of the mode.
    /// </summary>
    private static OwnedHandle OpenOwned(SafeHandle? parent, string name, int flags, uint mode)
    {
        IDisposable reservation = AnalysisNativeHandles.Acquire(); bool add = false;
        try
        {
            parent?.DangerousAddRef(ref add);
            int parentFd = parent is null ? -100 : Fd(parent);
            int fd = OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64 && (flags & 512) != 0
                ? OpenAtDarwinArm64(parentFd, name, flags, 0, 0, 0, 0, 0, mode)
                : OpenAt(parentFd, name, flags, mode);
            if (fd < 0) throw Error("A private analysis storage handle could not be opened.");
            return new OwnedHandle(fd, reservation);
        }
        catch { reservation.Dispose(); throw; }
        finally { if (add) parent!.DangerousRelease(); }
    }
    /// <summary>
    /// On success the returned stream owns the descriptor; Entries transfers ownership accordingly.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fdopendir", SetLastError = true)]
    private static partial IntPtr FdOpenDir(int fd);
    [LibraryImport("libc", EntryPoint = "readdir", SetLastError = true)]
    private static partial IntPtr ReadDir(SafeHandle stream);
    /// <summary>
    /// The INODE64 entries are used on macOS except on Arm64, where the plain entries are chosen.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "readdir$INODE64", SetLastError = true)]
    private static partial IntPtr ReadDirMac(SafeHandle stream);
    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int FstatFs(SafeHandle fd, byte* buffer);
    [LibraryImport("libc", EntryPoint = "fstatfs$INODE64", SetLastError = true)]
    private static unsafe partial int FstatFsMac64(SafeHandle fd, byte* buffer);
    [LibraryImport("libc", EntryPoint = "fsync", SetLastError = true)]
    private static partial int Fsync(SafeHandle fd);
    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int Fcntl(SafeHandle fd, int command);
    [LibraryImport("libc", EntryPoint = "filesec_init", SetLastError = true)]
    private static partial IntPtr FileSecInit();
    [LibraryImport("libc", EntryPoint = "filesec_query_property", SetLastError = true)]
    private static partial int FileSecQuery(IntPtr security, int property, out int present);
    [LibraryImport("libc", EntryPoint = "filesec_get_property", SetLastError = true)]
    private static partial int FileSecGetAcl(IntPtr security, int property, out IntPtr acl);
    [LibraryImport("libc", EntryPoint = "fstatx_np", SetLastError = true)]
    private static unsafe partial int FstatX(SafeHandle fd, byte* buffer, IntPtr security);
    [LibraryImport("libc", EntryPoint = "fstatx_np$INODE64", SetLastError = true)]
    private static unsafe partial int FstatXMac64(SafeHandle fd, byte* buffer, IntPtr security);
    [LibraryImport("libc", EntryPoint = "acl_get_entry", SetLastError = true)]
    private static partial int AclGetEntry(IntPtr acl, int entryId, out IntPtr entry);
    [LibraryImport("libc", EntryPoint = "acl_valid", SetLastError = true)]
    private static partial int AclValid(IntPtr acl);

    /// <summary>
    /// On macOS the export requires a private-directory factory; ExportDestination throws without
    /// one.
    /// </summary>
    public static AnalysisExportDestination OpenExportDestination(
        string folder, Func<AnalysisPrivateDirectory>? createPrivateScratch = null, IReadOnlySet<string>? protectedDirectories = null)
        => new ExportDestination(folder, createPrivateScratch, protectedDirectories);
    public static AnalysisInventoryInput OpenChosenInventory(string path) => new ChosenInventory(path);
    public static AnalysisInventoryInput OpenChosenComparison(string path) => new ChosenInventory(path, comparison: true);
    /// <summary>
    /// Opens an existing maintenance entry, read-only, under an exclusive lock that cannot be
    /// replaced into place.
    /// </summary>
    internal override AnalysisPrivateFile OpenMaintenance(string name) => OpenMaintenanceCore(name, false);
    /// <summary>
    /// Same as OpenMaintenance but validated as replacement data, so the resulting leases can be
    /// used with ReplaceOwned.
    /// </summary>
    internal override AnalysisPrivateFile OpenReplacementFile(string name) => OpenMaintenanceCore(name, true);
    internal override AnalysisPrivateFile OpenPermissionJournalMaintenance(string name) =>
        OpenMaintenanceCore(name, false, permissionsJournal: true);
    /// <summary>
    /// Validates the name with one of three name rules, opens the existing entry without creating
    /// it and requires one link. It then takes an exclusive non-blocking lock, retrying only on
    /// error 4 for up to 8 attempts. Shared locks held by readers therefore make maintenance fail
    /// with an in-use error instead of waiting.
    /// </summary>
    private AnalysisPrivateFile OpenMaintenanceCore(string name, bool replacement, bool permissionsJournal = false)
    {
        if (permissionsJournal) LanteZo.Core.Jobs.PermissionJournalNames.Require(name);
        else if (replacement) AnalysisPrivateNames.ReplacementData(name); else AnalysisPrivateNames.Maintenance(name);
        Verify();
        OwnedHandle owned = OpenOwned(Root, name, FileFlags, 0);
        try
        {
            Private(owned.Handle, false, 1);
            bool locked = false;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                if (Flock(owned.Handle, 6) == 0) { locked = true; break; }
                if (Marshal.GetLastPInvokeError() != 4) break;
            }
            if (!locked)
                throw new IOException("The saved analysis is in use or exclusive maintenance locking is unavailable. Try again when its readers finish.");
            return new MaintenanceFile(this, owned, name, replacement);
        }
        catch { owned.Dispose(); throw; }
    }
    /// <summary>
    /// Produces the same "platform:DEVICE:INODE" upper-hex form that MatchesRoot and the inventory
    /// identity use, with invariant culture formatting.
    /// </summary>
    private static string FileIdentity(SafeHandle handle)
    {
        LanteZo.Core.FileSystem.UnixStat stat = Stat(handle);
        return (OperatingSystem.IsMacOS() ? "darwin:" : "linux:") + stat.Device.ToString("X", System.Globalization.CultureInfo.InvariantCulture)
            + ":" + stat.Inode.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The journal lives in a fixed "permissions" subdirectory created or reused under the parent,
    /// with the journal filesystem allowance enabled.
    /// </summary>
    internal static UnixAnalysisPrivateDirectory OpenPermissionJournalDirectory(string parent) =>
        new(parent, "permissions", permissionJournal: true);
    /// <summary>
    /// Opens an existing journal read-only with one link and a shared lock, then confirms the name
    /// still reaches the held file. The name is passed on so that each later Verify repeats that
    /// name check.
    /// </summary>
    internal override AnalysisPrivateFile OpenPermissionJournal(string name)
    {
        LanteZo.Core.Jobs.PermissionJournalNames.Require(name);
        Verify();
        OwnedHandle owned = OpenOwned(Root, name, FileFlags, 0);
        try { Private(owned.Handle, false, 1); LockInventoryRead(owned.Handle); VerifyPermissionJournalName(owned.Handle, name); return new PrivateFile(this, owned, false, name); }
        catch { owned.Dispose(); throw; }
    }
    /// <summary>
    /// On success the directory is owned by the returned journal through PermissionJournalOwner and
    /// closed when it is disposed; on failure it is disposed here.
    /// </summary>
    internal static LanteZo.Core.Jobs.PermissionJournalFile CreatePermissionJournal(
        string directory, string leaf, CancellationToken cancellation)
    {
        LanteZo.Core.Jobs.PermissionJournalNames.Require(leaf); cancellation.ThrowIfCancellationRequested();
        UnixAnalysisPrivateDirectory parent = OpenPermissionJournalDirectory(directory);
        try { return parent.OpenNewPermissionJournal(Path.Combine(directory, "permissions", leaf), leaf); }
        catch { parent.Dispose(); throw; }
    }
    /// <summary>
    /// Creates the journal with platform create-new bits and mode 384, then requires one link and
    /// an exclusive lock. A new file is not expected to be held by anyone, so the lock is attempted
    /// only once. The directory entry is flushed, and on Linux the parent of "permissions" is
    /// flushed too, so a newly made directory's name is also durable.
    /// </summary>
    private LanteZo.Core.Jobs.PermissionJournalFile OpenNewPermissionJournal(string displayPath, string leaf)
    {
        Verify();
        int extraFlags = _mac ? 512 | 2048 : 0x40 | 0x80;
        OwnedHandle owned = OpenOwned(Root, leaf, FileFlags | 2 | extraFlags, 384);
        try
        {
            Private(owned.Handle, false, 1);
            if (Flock(owned.Handle, 6) != 0) throw Error("Private permissions journal locking is unavailable.");
            if (Fsync(Root) != 0) throw Error("The permissions journal directory entry could not be flushed.");
            // chain.Count - 2 is the entry above the "permissions" directory, e.g. "u" in the
            // chain "/", "home", "u", "permissions".
            if (!_mac) { List<(string Path, OwnedHandle Handle, LanteZo.Core.FileSystem.UnixStat Stat)> chain = _chain; if (Fsync(chain[chain.Count - 2].Handle.Handle) != 0) throw Error("The private permissions directory name could not be flushed."); }
            var stream = owned.Handle.OpenStream(FileAccess.ReadWrite, 64 * 1024);
            // The durability callback rechecks the chain, the one-link private state and the name
            // binding, then on macOS issues fcntl command 51, reported as a durability
            // confirmation failure if it fails.
            return new LanteZo.Core.Jobs.PermissionJournalFile(displayPath, stream, () =>
            {
                Verify(); Private(owned.Handle, false, 1); VerifyPermissionJournalName(owned.Handle, leaf);
                if (_mac && Fcntl(owned.Handle, 51) != 0)
                    throw Error("Private permissions journal durability could not be confirmed.");
            }, new PermissionJournalOwner(this, owned));
        }
        catch { owned.Dispose(); throw; }
    }
    /// <summary>
    /// Reopens the name under Root and compares identity with the held handle, so a rename or
    /// replacement of the journal name is detected.
    /// </summary>
    private void VerifyPermissionJournalName(SafeHandle held, string name)
    {
        using OwnedHandle current = OpenOwned(Root, name, FileFlags, 0);
        if (!Same(Stat(current.Handle), Stat(held))) throw new IOException("The permissions journal name changed.");
    }
    /// <summary>
    /// Either a writable unnamed staging file or an existing file opened read-only. Verify's
    /// expected link count is zero for unpublished staging. After publication it is one on Linux,
    /// where the same inode gains the name, but still zero on macOS, where a clone is a separate
    /// file. Read-only files always need one.
    /// </summary>
    private sealed class PrivateFile : AnalysisPrivateFile
    {
        private readonly UnixAnalysisPrivateDirectory _directory; private readonly OwnedHandle _owned; private readonly FileStream _stream;
        private readonly bool _writable;
        private readonly string? _permissionJournalName;
        private bool _published; private string? _publishedIdentity;
        public PrivateFile(UnixAnalysisPrivateDirectory directory, OwnedHandle owned, bool writable, string? permissionJournalName = null)
        { _directory = directory; _owned = owned; _writable = writable; _permissionJournalName = permissionJournalName; _stream = owned.Handle.OpenStream(writable ? FileAccess.ReadWrite : FileAccess.Read, 64 * 1024); }
        public override Stream Stream => _stream;
        internal override string Identity { get { Verify(); return FileIdentity(_owned.Handle); } }
        internal override string PublishedIdentity => _publishedIdentity ?? throw new InvalidOperationException("Publication has not been confirmed.");
        /// <summary>
        /// Only a read-only, already-published file qualifies. An exclusive non-blocking lock
        /// returns false on would-block, retries only on error 4 for up to 8 attempts and throws on
        /// anything else.
        /// </summary>
        internal override bool TryLockCapacity()
        {
            if (_writable) throw new InvalidOperationException("Capacity requires an immutable published file.");
            _directory.Verify(); Verify();
            for (int attempt = 0; attempt < 8; attempt++)
            {
                if (Flock(_owned.Handle, 6) == 0) return true;
                int error = Marshal.GetLastPInvokeError();
                if (error == (_directory._mac ? 35 : 11)) return false;
                if (error != 4) throw Error("Private profile capacity locking is unavailable.");
            }
            throw new IOException("Private profile capacity locking was repeatedly interrupted.");
        }
        public override void Verify()
            { _directory.Private(_owned.Handle, false, _writable ? (_published && !_directory._mac ? 1u : 0u) : 1u); if (_permissionJournalName is not null) _directory.VerifyPermissionJournalName(_owned.Handle, _permissionJournalName); }
        /// <summary>
        /// Flush(true) flushes the stream to the file system; on macOS fcntl command 51 is also
        /// required, and its failure is reported as unconfirmed durability.
        /// </summary>
        public override void Flush()
        {
            _stream.Flush(true);
            if (_directory._mac && Fcntl(_owned.Handle, 51) != 0)
                throw Error("Private inventory data durability could not be confirmed.");
        }
        /// <summary>
        /// Allowed once per writable file. macOS clones the staging file to the new name. Linux
        /// opens /proc, proves it is procfs through its descriptor, then walks to this process's fd
        /// directory and links the descriptor's entry to the new name. The reference count is held
        /// during the link so the descriptor number cannot be reused.
        /// </summary>
        public override unsafe void PublishNew(string name)
        {
            if (!_writable || _published) throw new InvalidOperationException("This private file cannot be published.");
            AnalysisPrivateNames.Entry(name); _directory.Verify(); Verify();
            if (_directory._mac)
            {
                if (CloneFileAt(_owned.Handle, _directory.Root, name, 0) != 0)
                    throw Error("The inventory could not be published under a new name. Keep any existing file and choose another name.");
            }
            else
            {
                using OwnedHandle proc = OpenOwned(null, "/proc", _directory.DirectoryFlags, 0);
                byte* stat = stackalloc byte[512]; new Span<byte>(stat, 512).Clear();
                // Do not infer procfs attributes from a path straight after creating the private file. Verify the
                // already-open /proc descriptor is procfs, then reach this very private inode through the
                // process's own descriptor before creating the target's first link.
                if (FstatFs(proc.Handle, stat) != 0 || *(long*)stat != 0x9FA0)
                    throw new IOException("The kernel descriptor publication route is unavailable.");
                using OwnedHandle process = OpenOwned(proc.Handle, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture), _directory.DirectoryFlags, 0);
                using OwnedHandle descriptors = OpenOwned(process.Handle, "fd", _directory.DirectoryFlags, 0);
                bool added = false;
                _owned.Handle.DangerousAddRef(ref added);
                try
                {
                    if (LinkAt(descriptors.Handle, Fd(_owned.Handle).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        _directory.Root, name, 1024) != 0)
                        throw Error("The inventory could not be published under a new name. Keep any existing file and choose another name.");
                }
                finally
                {
                    if (added) _owned.Handle.DangerousRelease();
                }
            }
            // Marked published before the post-link checks so Verify expects the new link count.
            // Any failure from here on is reported as uncertain, because the name may already
            // exist.
            _published = true;
            try
            {
                using OwnedHandle published = OpenOwned(_directory.Root, name, _directory.FileFlags | 2, 0);
                _directory.Private(published.Handle, false, 1);
                if (!_directory._mac && !Same(Stat(published.Handle), Stat(_owned.Handle)))
                    throw new IOException("The newly published private inventory changed.");
                if (Fsync(published.Handle) != 0
                    || (_directory._mac && Fcntl(published.Handle, 51) != 0))
                    throw Error("The newly published private inventory durability could not be confirmed.");
                if (Fsync(_directory.Root) != 0)
                    throw Error("Private inventory directory durability could not be confirmed.");
                _directory.Verify();
                // On macOS this is the clone's identity, which differs from the staging file's own
                // Identity.
                _publishedIdentity = FileIdentity(published.Handle);
            }
            catch (Exception failure) { throw new AnalysisPublicationUncertainException(name, failure); }
        }
        /// <summary>
        /// The stream is disposed first, and the descriptor is closed even if that throws.
        /// </summary>
        public override void Dispose() { try { _stream.Dispose(); } finally { _owned.Dispose(); } }
    }
    /// <summary>
    /// Couples a descriptor with the reservation taken in OpenOwned; disposal closes through
    /// CloseChecked.
    /// </summary>
    private sealed class OwnedHandle : IDisposable
    {
        public AnalysisNativeHandle Handle { get; }
        public OwnedHandle(int fd, IDisposable reservation) => Handle = AnalysisNativeHandle.UnixFile(fd, reservation);
        public void Dispose() => Handle.CloseChecked();
    }

    /// <summary>
    /// Owns the descriptor chain to the chosen output folder and the unpublished export bytes. On
    /// Linux those bytes are an unnamed file in the output folder itself. On macOS they are staging
    /// from a caller-supplied private directory on the same device. Each instance permits a single
    /// publication attempt.
    /// </summary>
    private sealed class ExportDestination : AnalysisExportDestination
    {
        private readonly uint _owner;
        private readonly List<(string Path, OwnedHandle Handle, LanteZo.Core.FileSystem.UnixStat Stat)> _parents = new();
        private SafeHandle Parent { get { List<(string P, OwnedHandle H, LanteZo.Core.FileSystem.UnixStat S)> c = _parents; return c[c.Count - 1].H.Handle; } }
        private OwnedHandle? _file; private AnalysisPrivateDirectory? _private; private AnalysisPrivateFile? _staging; private FileStream? _stream;
        /// <summary>
        /// Linux uses its own unnamed file; macOS uses the staging stream's handle, so both
        /// platforms verify and publish through the same property.
        /// </summary>
        private SafeHandle File => (SafeHandle?)_file?.Handle ?? _stream?.SafeFileHandle ?? throw new ObjectDisposedException(nameof(ExportDestination));
        private int DirFlags => _mac ? 0x1100104
            : UnixAnalysisPrivateDirectory.LinuxDirectoryFlags(RuntimeInformation.ProcessArchitecture);
        private int ReadFlags => _mac ? 0x1000104
            : UnixAnalysisPrivateDirectory.LinuxFileFlags(RuntimeInformation.ProcessArchitecture);
        private bool _disposed, _attempted, _published; private LanteZo.Core.FileSystem.UnixStat _initial; private readonly bool _mac = OperatingSystem.IsMacOS();
        /// <summary>
        /// Opens the folder chain, checks free space and protected ancestors, creates the
        /// platform's export file and records its stat as the identity baseline for Verify. Any
        /// failure disposes what was opened.
        /// </summary>
        internal ExportDestination(string folder, Func<AnalysisPrivateDirectory>? createPrivateScratch, IReadOnlySet<string>? protectedDirectories)
        {
            if (!(_mac || OperatingSystem.IsLinux())) throw new PlatformNotSupportedException();
            string? refusal = AnalysisAdmission.Refusal(); if (refusal is not null) throw new InvalidOperationException(refusal);
            AnalysisExportDestination.ValidateFolder(folder);
            if (folder.StartsWith("//", StringComparison.Ordinal)) throw new NotSupportedException("Choose a directly accessible local folder.");
            _owner = GetEuid();
            try
            {
                AddParent("/", OpenOwned(null, "/", DirFlags, 0));
                foreach (string component in folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
                    AddParent(component, OpenOwned(Parent, component, DirFlags, 0));
                _ = ReadSpace(Parent, _mac);
                if (protectedDirectories is not null)
                {
                    if (protectedDirectories.Count > 64) throw new NotSupportedException("The protected output boundary exceeds its finite limit.");
                    // Every ancestor from "/" down is tested, so a folder anywhere beneath a
                    // protected directory is refused, not just the protected directory itself.
                    foreach ((string, OwnedHandle, LanteZo.Core.FileSystem.UnixStat) p in _parents)
                        if (protectedDirectories.Contains($"{(_mac ? "darwin" : "linux")}:{p.Item3.Device:X}:{p.Item3.Inode:X}"))
                            throw new IOException("Exports into protected LanteZo artifacts are unavailable. Choose another folder.");
                }
                if (_mac)
                {
                    // The factory's directory must be this Unix type, and its staging file must be
                    // on the folder's device, since a clone cannot cross volumes.
                    _private = createPrivateScratch?.Invoke() ?? throw new NotSupportedException("APFS export requires qualified private staging on the output volume.");
                    if (_private is not UnixAnalysisPrivateDirectory) throw new NotSupportedException("APFS native private staging is required.");
                    _private.Verify(); _staging = _private.CreateStaging(); _staging.Verify();
                    _stream = _staging.Stream as FileStream ?? throw new NotSupportedException("Native APFS staging ownership is required.");
                    // The staging file must lie on the same volume as the chosen output folder.
                    if (Stat(File).Device != Stat(Parent).Device)
                        throw new NotSupportedException("Choose an APFS output folder on the private staging volume; cross-volume publication is unavailable.");
                }
                else
                {
                    _file = OpenOwned(Parent, ".", LinuxTemporaryFileFlags(RuntimeInformation.ProcessArchitecture), 384);
                    _stream = _file.Handle.OpenStream(FileAccess.ReadWrite, 64 * 1024);
                }
                // The baseline is taken before the first Verify so later checks compare against
                // the file as created.
                _initial = Stat(File); Verify();
            }
            catch { Dispose(); throw; }
        }
        private void AddParent(string name, OwnedHandle handle)
        {
            try { var s = Stat(handle.Handle); if (!s.IsDirectory || s.IsLink) throw new IOException("Output ancestry is not an ordinary directory."); _parents.Add((name, handle, s)); }
            catch { handle.Dispose(); throw; }
        }
        internal override Stream Stream => _stream ?? throw new ObjectDisposedException(nameof(ExportDestination));
        /// <summary>
        /// Checks the folder chain, the private directory and staging, then the export file. The
        /// file must keep its initial identity, owner and mode 384, and be 0 to 8 GiB. Its link
        /// count must be zero until publication, then one on Linux but still zero on macOS.
        /// </summary>
        internal override void Verify()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            for (int i = 0; i < _parents.Count; i++)
            {
                var p = _parents[i]; LanteZo.Core.FileSystem.UnixStat s = Stat(p.Handle.Handle);
                if (!Same(p.Stat, s) || !s.IsDirectory || s.IsLink) throw new IOException("The chosen output ancestry changed.");
                if (i > 0) using (OwnedHandle child = OpenOwned(_parents[i - 1].Handle.Handle, p.Path, DirFlags, 0))
                        if (!Same(s, Stat(child.Handle))) throw new IOException("The chosen output folder moved or changed.");
            }
            _private?.Verify();
            _staging?.Verify();
            LanteZo.Core.FileSystem.UnixStat file = Stat(File);
            if (!Same(_initial, file) || !file.IsRegular || file.IsLink || file.Owner != _owner
                || file.Mode != 384
                || file.LinkCount != (_published && !_mac ? 1u : 0u)
                || file.Size < 0 || file.Size > 8L * 1024 * 1024 * 1024)
                throw new IOException("Unpublished export bytes no longer have qualified private native ownership.");
        }
        internal override (UInt128 Capacity, UInt128 Available) Space()
        {
            Verify();
            return ReadSpace(Parent, _mac);
        }
        /// <summary>
        /// Verifies before and after the full flush, so the flushed bytes are known to belong to
        /// the still-qualified file.
        /// </summary>
        internal override void FlushDurable()
        {
            Verify();
            _stream!.Flush(true);
            if (_mac && Fcntl(File, 51) != 0)
                throw Error("Export data durability could not be confirmed.");
            Verify();
        }
        /// <summary>
        /// The attempt flag is set before the native call, so even a failed attempt forbids a retry
        /// on this instance. After linking or cloning, the new name must be a one-link private
        /// regular file of the same size, and on Linux the same inode. The file and folder are
        /// flushed, then the name is reopened once more to detect replacement. Later failures are
        /// reported as uncertain.
        /// </summary>
        internal override unsafe void PublishNew(string name)
        {
            AnalysisExportDestination.ValidateName(name); Verify();
            if (_attempted) throw new InvalidOperationException("Choose a fresh output owner after any publication attempt.");
            _attempted = true;
            if (_mac)
            {
                if (CloneFileAt(File, Parent, name, 0) != 0)
                    throw PublicationError(name);
            }
            else
            {
                using OwnedHandle proc = OpenOwned(null, "/proc", DirFlags, 0);
                byte* stat = stackalloc byte[512]; new Span<byte>(stat, 512).Clear();
                if (FstatFs(proc.Handle, stat) != 0 || *(long*)stat != 0x9FA0)
                    throw new IOException("The kernel descriptor publication route is unavailable.");
                using OwnedHandle process = OpenOwned(proc.Handle, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture), DirFlags, 0);
                using OwnedHandle descriptors = OpenOwned(process.Handle, "fd", DirFlags, 0);
                bool added = false;
                File.DangerousAddRef(ref added);
                try
                {
                    if (LinkAt(descriptors.Handle, Fd(File).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Parent, name, 1024) != 0)
                        throw PublicationError(name);
                }
                finally
                {
                    if (added) File.DangerousRelease();
                }
            }
            _published = true;
            try
            {
                Verify();
                using (OwnedHandle published = OpenOwned(Parent, name, ReadFlags, 0))
                {
                    LanteZo.Core.FileSystem.UnixStat stat = Stat(published.Handle);
                    if (!stat.IsRegular || stat.IsLink || stat.Owner != _owner || stat.Mode != 384
                        || stat.LinkCount != 1 || stat.Size != Stat(File).Size
                        || (!_mac && !Same(stat, Stat(File))))
                        throw new IOException("The new output binding changed.");
                    if (Fsync(published.Handle) != 0
                        || (_mac && Fcntl(published.Handle, 51) != 0)
                        || Fsync(Parent) != 0)
                        throw Error("Output publication durability could not be confirmed.");
                    Verify();
                    using OwnedHandle current = OpenOwned(Parent, name, ReadFlags, 0);
                    if (!Same(stat, Stat(current.Handle))) throw new IOException("The new output name was replaced.");
                }
            }
            catch (Exception failure) { throw new AnalysisExportUncertainException(name, failure); }
        }
        /// <summary>
        /// Reads the native error first, before any other call can change it. Error 17 is surfaced
        /// as a target-exists exception, while other errors stay plain IOExceptions.
        /// </summary>
        private static Exception PublicationError(string name)
        {
            int error = Marshal.GetLastPInvokeError();
            IOException failure = new("Create-new output publication failed. Existing files were kept.", new Win32Exception(error));
            return error == 17 ? new AnalysisExportTargetExistsException(name, failure) : failure;
        }
        /// <summary>
        /// On macOS the stream belongs to the staging file, so it is left for the staging file to
        /// dispose. Every handle is closed even when earlier ones throw, parents innermost first,
        /// and all failures are rethrown together.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed) return; _disposed = true; List<Exception> failures = new();
            if (_staging is null) { try { _stream?.Dispose(); } catch (Exception failure) { failures.Add(failure); } }
            try { _file?.Dispose(); } catch (Exception failure) { failures.Add(failure); }
            try { _staging?.Dispose(); } catch (Exception failure) { failures.Add(failure); }
            try { _private?.Dispose(); } catch (Exception failure) { failures.Add(failure); }
            for (int i = _parents.Count - 1; i >= 0; i--) { try { _parents[i].Handle.Dispose(); } catch (Exception failure) { failures.Add(failure); } }
            _stream = null; _file = null; _private = null; _staging = null; _parents.Clear();
            if (failures.Count > 0) throw new AggregateException(failures);
        }
    }
    /// <summary>
    /// Opens a user-chosen inventory through a descriptor chain to its folder and records the
    /// file's stat, including change time, as its revision. It holds a shared lock for the read,
    /// and the returned stream calls Verify through AnalysisInventoryInput.Guard.
    /// </summary>
    private sealed class ChosenInventory : AnalysisInventoryInput
    {
        private readonly List<(string Path, OwnedHandle Handle, LanteZo.Core.FileSystem.UnixStat Stat)> _parents = new();
        private SafeHandle Parent { get { List<(string P, OwnedHandle H, LanteZo.Core.FileSystem.UnixStat S)> c = _parents; return c[c.Count - 1].H.Handle; } }
        private OwnedHandle? _file; private FileStream? _stream; private readonly bool _mac = OperatingSystem.IsMacOS();
        private readonly string _name; private readonly LanteZo.Core.FileSystem.UnixStat _revision; private readonly Stream _guarded;
        private bool _disposed;
        private int DirFlags
            => _mac
                ? 0x1100104
                : UnixAnalysisPrivateDirectory.LinuxDirectoryFlags(RuntimeInformation.ProcessArchitecture);
        private int InputFlags => _mac ? 0x1000104
            : UnixAnalysisPrivateDirectory.LinuxFileFlags(RuntimeInformation.ProcessArchitecture);
        internal ChosenInventory(string path, bool comparison = false)
        {
            if (!(OperatingSystem.IsLinux() || _mac)) throw new PlatformNotSupportedException();
            string? refusal = AnalysisAdmission.Refusal(); if (refusal is not null) throw new InvalidOperationException(refusal);
            AnalysisInventoryInput.ValidateChosenPath(path, comparison);
            if (path.StartsWith("//", StringComparison.Ordinal)) throw new NotSupportedException("Choose a local inventory path.");
            _name = Path.GetFileName(path);
            try
            {
                AddParent("/", OpenOwned(null, "/", DirFlags, 0));
                foreach (string component in Path.GetDirectoryName(path)!.Split('/', StringSplitOptions.RemoveEmptyEntries))
                    AddParent(component, OpenOwned(Parent, component, DirFlags, 0));
                _file = OpenOwned(Parent, _name, InputFlags, 0);
                _revision = Stat(_file.Handle);
                bool locked = false;
                // Rejects empty files, files over 8 GiB, links, files with no change time and
                // files with no remaining name.
                if (!_revision.IsRegular || _revision.IsLink || !_revision.HasChangeTime || _revision.LinkCount == 0
                    || _revision.Size is < 1 or > 8L * 1024 * 1024 * 1024)
                    throw new IOException("Choose an ordinary readable inventory no larger than 8 GiB; links and special files are unavailable.");
                // A shared lock is retried only on error 4, up to 8 times; any other failure,
                // including a writer holding the file, ends in the busy error.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    if (Flock(_file.Handle, 5) == 0) { locked = true; break; }
                    if (Marshal.GetLastPInvokeError() != 4) break;
                }
                if (!locked) throw new IOException("The selected inventory is busy or native reader locking is unavailable.");
                Verify();
                _stream = _file.Handle.OpenStream(FileAccess.Read, 64 * 1024);
                _guarded = AnalysisInventoryInput.Guard(_stream, Verify);
            }
            catch { Dispose(); throw; }
        }
        private void AddParent(string name, OwnedHandle handle)
        {
            try
            {
                LanteZo.Core.FileSystem.UnixStat stat = Stat(handle.Handle);
                if (!stat.IsDirectory || stat.IsLink)
                    throw new IOException("The selected inventory ancestry is not an ordinary local directory.");
                _parents.Add((name, handle, stat));
            }
            catch { handle.Dispose(); throw; }
        }
        internal override Stream Stream => _disposed ? throw new ObjectDisposedException(nameof(ChosenInventory)) : _guarded;
        internal override string Identity => (_mac ? "darwin:" : "linux:") + _revision.Device.ToString("X") + ":" + _revision.Inode.ToString("X");
        /// <summary>
        /// Besides the ancestor checks, the file must keep its size, change time to the nanosecond
        /// and identity, and its name must still reach it. Any write, rename or swap during import
        /// therefore fails the check.
        /// </summary>
        internal override void Verify()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            for (int i = 0; i < _parents.Count; i++)
            {
                var ancestor = _parents[i];
                LanteZo.Core.FileSystem.UnixStat actual = Stat(ancestor.Handle.Handle);
                if (!Same(ancestor.Stat, actual) || !actual.IsDirectory || actual.IsLink)
                    throw new IOException("The selected inventory ancestry changed.");
                if (i > 0)
                    using (OwnedHandle child = OpenOwned(_parents[i - 1].Handle.Handle, ancestor.Path, DirFlags, 0))
                        if (!Same(actual, Stat(child.Handle)))
                            throw new IOException("The selected inventory folder moved or changed.");
            }
            LanteZo.Core.FileSystem.UnixStat file = Stat((_file ?? throw new ObjectDisposedException(nameof(ChosenInventory))).Handle);
            if (!file.IsRegular || file.IsLink || file.Size != _revision.Size
                || !file.HasChangeTime || file.ChangeSeconds != _revision.ChangeSeconds || file.ChangeNanoseconds != _revision.ChangeNanoseconds || !Same(file, _revision))
                throw new IOException("The selected inventory changed during import.");
            using OwnedHandle replacement = OpenOwned(Parent, _name, InputFlags, 0);
            if (!Same(file, Stat(replacement.Handle)))
                throw new IOException("The selected inventory name was replaced during import.");
        }
        /// <summary>
        /// Closes stream, file and parents innermost first, collecting every failure into one
        /// AggregateException.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed) return; _disposed = true; List<Exception> failures = new();
            try { _stream?.Dispose(); } catch (Exception failure) { failures.Add(failure); }
            try { _file?.Dispose(); } catch (Exception failure) { failures.Add(failure); }
            for (int i = _parents.Count - 1; i >= 0; i--)
                try { _parents[i].Handle.Dispose(); } catch (Exception failure) { failures.Add(failure); }
            _parents.Clear(); _file = null; _stream = null;
            if (failures.Count > 0) throw new AggregateException(failures);
        }
    }
    /// <summary>
    /// Read-only lease on an existing private entry under an exclusive lock. It tracks the entry's
    /// current name, which changes after moves and replacements, and whether the entry was removed;
    /// Verify expects zero links once removed and one link before.
    /// </summary>
    private sealed class MaintenanceFile : AnalysisPrivateFile
    {
        private readonly UnixAnalysisPrivateDirectory _directory;
        private readonly OwnedHandle _owned;
        private readonly FileStream _stream;
        private string _name;
        private readonly bool _replacement;
        private bool _removed, _disposed;
        internal MaintenanceFile(UnixAnalysisPrivateDirectory directory, OwnedHandle owned, string name, bool replacement)
        { _directory = directory; _owned = owned; _name = name; _replacement = replacement; _stream = owned.Handle.OpenStream(FileAccess.Read, 64 * 1024); }
        public override Stream Stream => _stream;
        internal override string Identity { get { Verify(); return FileIdentity(_owned.Handle); } }
        internal override string MaintenanceName => _name;
        internal override bool RemovalRequested => _removed;
        public override void Verify()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _directory.Verify();
            _directory.Private(_owned.Handle, false, _removed ? 0u : 1u);
        }
        /// <summary>
        /// Proves the current name still reaches the held inode as a one-link private file before
        /// any rename or unlink acts on that name.
        /// </summary>
        private void VerifyName()
        {
            Verify();
            using OwnedHandle current = OpenOwned(_directory.Root, _name, _directory.FileFlags, 0);
            _directory.Private(current.Handle, false, 1);
            if (!Same(Stat(current.Handle), Stat(_owned.Handle)))
                throw new IOException("The private maintenance entry was replaced. No mutation was authorized for its replacement.");
        }
        /// <summary>
        /// Flushes the directory so renames and unlinks persist; on macOS fcntl command 51 is also
        /// required for the file.
        /// </summary>
        public override void Flush()
        {
            Verify();
            if (Fsync(_directory.Root) != 0) throw Error("Private maintenance directory durability could not be confirmed.");
            if (_directory._mac && Fcntl(_owned.Handle, 51) != 0)
                throw Error("Private maintenance durability could not be confirmed.");
        }
        public override void PublishNew(string name) => throw new NotSupportedException();
        /// <summary>
        /// Both leases must be replacement leases on this same directory instance. This file is
        /// renamed over the peer's name. For example, with this as "x.new" and the peer as "x",
        /// this lease afterward is named "x" and the peer's inode has zero links. Failures after
        /// the rename are reported as uncertain.
        /// </summary>
        internal override void ReplaceOwned(AnalysisPrivateFile destination)
        {
            if (!_replacement || destination is not MaintenanceFile peer || !peer._replacement || !ReferenceEquals(_directory, peer._directory))
                throw new ArgumentException("Both replacement leases must belong to this exact private directory capability.");
            AnalysisPrivateNames.ReplacementTarget(_name, peer._name);
            VerifyName(); peer.VerifyName();
            string oldName = peer._name;
            if (RenameReplacementAt(_directory.Root, _name, _directory.Root, oldName) != 0)
                throw Error("Atomic private inventory replacement failed.");
            _name = oldName; peer._removed = true;
            try { VerifyName(); peer.Verify(); Flush(); } catch (Exception failure) { throw new AnalysisPublicationUncertainException(oldName, failure); }
        }
        /// <summary>
        /// Renames to a new name without replacing an existing entry, using platform rename flags.
        /// If the platform lacks that entry point, it raises NotSupportedException rather than
        /// falling back to a replacing rename.
        /// </summary>
        internal override void MoveOwnedNew(string name)
        {
            AnalysisPrivateNames.MaintenanceMove(_name, name);
            VerifyName();
            int result;
            try
            {
                result = _directory._mac
                    ? RenameMaintenanceMac(_directory.Root, _name, _directory.Root, name, 4u)
                    : RenameMaintenanceLinux(_directory.Root, _name, _directory.Root, name, 1u);
            }
            catch (Exception failure) when (failure is EntryPointNotFoundException or DllNotFoundException)
            { throw new NotSupportedException("Atomic create-new private metadata renaming is unavailable.", failure); }
            if (result != 0) throw Error("Private metadata could not move without replacing an existing entry.");
            _name = name; VerifyName(); Flush();
        }
        /// <summary>
        /// The name is checked immediately before the unlink. Afterward the lease expects zero
        /// links and flushes the directory so the removal persists.
        /// </summary>
        internal override void RemoveOwned()
        {
            VerifyName();
            if (UnlinkAt(_directory.Root, _name, 0) != 0) throw Error("The private entry could not be removed.");
            _removed = true; Verify(); Flush();
        }
        public override void Dispose()
        { if (_disposed) return; _disposed = true; try { _stream.Dispose(); } finally { _owned.Dispose(); } }
    }
    /// <summary>
    /// Ties the journal's file handle to its directory so both close together: the file first, then
    /// the directory, even if closing the file throws.
    /// </summary>
    private sealed class PermissionJournalOwner : IDisposable
    {
        private readonly UnixAnalysisPrivateDirectory _directory;
        private readonly OwnedHandle _owned;

        public PermissionJournalOwner(UnixAnalysisPrivateDirectory directory, OwnedHandle handle)
        {
            _directory = directory;
            _owned = handle;
        }

        public void Dispose()
        {
            try { _owned.Dispose(); } finally { _directory.Dispose(); }
        }
    }
}

/*
 * Claims an exclusive file lock inside a private local state directory and keeps checking that the
 * lock and its directories stay bound to what was first opened. Open first tries the shared
 * primary autosave lock. If that is taken, it claims a uniquely named session lock with its own
 * workspace file. TryOpenMutationOwner and WithShortWriterLock instead wait up to
 * LockWaitMilliseconds for a fixed lock path. Every factory validates directories, gets a handle
 * through TryOpenLock, then builds the slot, whose constructor records Unix file identities and
 * runs Verify once; the handle is the lock, so the slot owns it until Dispose.
 */
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.State;

public sealed partial class WorkspaceAutosaveSlot : IDisposable, IAccountOwnerHold
{
    private readonly string _root;
    private readonly string _lockPath;
    /// <summary>
    /// Open handle whose lock is the claim; the slot owns it and only Dispose closes it.
    /// </summary>
    private readonly SafeFileHandle _lock;
    /// <summary>
    /// Captured at construction on non-Windows systems only, and null on Windows. Verify compares
    /// later stats against them, so a replaced or renamed entry fails.
    /// </summary>
    private readonly FileIdentity? _rootIdentity;
    private readonly FileIdentity? _workspaceDirectoryIdentity;
    private readonly FileIdentity? _lockIdentity;
    /// <summary>
    /// Mount id of the lock handle, set only on Linux; if it stays null there, every Verify fails.
    /// </summary>
    private readonly ulong? _mount;
    private bool _disposed;
    private WorkspaceAutosaveSlot(string root, string lockPath, string workspacePath, SafeFileHandle held)
    {
        _root = root;
        _lockPath = lockPath;
        _lock = held;
        WorkspacePath = workspacePath;
        // Windows skips identity capture; Verify relies on the reparse-point check there instead.
        if (!OperatingSystem.IsWindows())
        {
            _rootIdentity = UnixFiles.Stat(root, followLinks: false)?.Identity;
            _workspaceDirectoryIdentity = UnixFiles.Stat(Path.GetDirectoryName(workspacePath)!, followLinks: false)?.Identity;
            _lockIdentity = UnixFiles.Stat(held)?.Identity;
            _mount = OperatingSystem.IsLinux() ? UnixFiles.LinuxMountId(held) : null;
        }
        // Runs the full check right after capture, so a linked, shared or moved lock is rejected
        // before any caller uses the slot. Every caller closes the handle if this throws.
        Verify();
    }

    /// <summary>
    /// Total wait budget for TryOpenLockBriefly; past it a busy lock yields null instead of more
    /// waiting.
    /// </summary>
    internal const int LockWaitMilliseconds = 500;
    public string WorkspacePath { get; }
    /// <summary>
    /// True only for the slot that won the shared primary lock in Open; session slots leave it
    /// false.
    /// </summary>
    public bool IsPrimary { get; private init; }

    [LibraryImport("libc", EntryPoint = "geteuid")]
    private static partial uint GetEffectiveUserId();

    [LibraryImport("libc", EntryPoint = "statfs", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int StatFs(string path, byte* buffer);

    [LibraryImport("libc", EntryPoint = "fstatfs")]
    private static unsafe partial int FStatFs(SafeFileHandle handle, byte* buffer);

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int OpenUnix(string path, int flags, uint mode);

    /// <summary>
    /// Same open entry point with six padding integers, so the mode lands where the Apple arm64
    /// calling convention passes variadic arguments. TryOpenLock uses it only on macOS arm64.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int OpenUnixDarwinArm64(
        string path, int flags, int unused2, int unused3, int unused4, int unused5, int unused6, int unused7, ulong mode);

    [LibraryImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static partial int Flock(int fd, int operation);

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFile(
        string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// Runs work while holding the writer lock beside statePath and hands it Verify, so the work
    /// can recheck the binding between steps. A final Verify follows the work. Throws instead of
    /// returning when the lock stays busy past LockWaitMilliseconds.
    /// </summary>
    public static void WithShortWriterLock(string statePath, Action<Action> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        var root = Path.GetDirectoryName(statePath) ?? throw new IOException("A shared state path needs a parent.");
        VerifyLocalPrivateDirectory(root);
        var lockPath = statePath + ".writer.lock";
        var held = TryOpenLockBriefly(lockPath)
            ?? throw new IOException("Another LanteZo session is saving this state. Try again.");
        try
        {
            // Disposing the holder on exit releases the lock, whether work succeeds or throws.
            using var holder = new WorkspaceAutosaveSlot(root, lockPath, statePath, held);
            work(holder.Verify);
            holder.Verify();
        }
        catch
        {
            // Closes the handle on any failure, including a constructor throw before a holder
            // exists.
            held.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the fixed owner lock stays busy past the brief wait.
    /// The lock path doubles as WorkspacePath, so Verify's parent check applies to root itself.
    /// </summary>
    internal static WorkspaceAutosaveSlot? TryOpenMutationOwner(string root)
    {
        VerifyLocalPrivateDirectory(root);
        var path = Path.Combine(root, ".lantezo-mutation-owner-v1.lock");
        var held = TryOpenLockBriefly(path);
        if (held is null) return null;
        try { return new WorkspaceAutosaveSlot(root, path, path, held); }
        catch { held.Dispose(); throw; }
    }

    public static WorkspaceAutosaveSlot Open(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var root = paths.SettingsDirectory;
        VerifyLocalPrivateDirectory(root);
        VerifyLocalPrivateDirectory(paths.WorkspacesDirectory);
        var primaryLock = Path.Combine(root, ".workspace-autosave.lock");
        // A single non-waiting try: whoever gets this lock becomes primary and autosaves to the
        // shared workspace file.
        var primary = TryOpenLock(primaryLock);
        if (primary is not null)
        {
            try { return new WorkspaceAutosaveSlot(root, primaryLock, paths.WorkspaceFile, primary) { IsPrimary = true }; }
            catch { primary.Dispose(); throw; }
        }
        // Otherwise up to four fresh GUID-named locks are tried. A busy one moves on to the next
        // attempt, while other open errors propagate from TryOpenLock.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var id = Guid.NewGuid().ToString("N");
            var lockPath = Path.Combine(root, ".workspace-session-" + id + ".lock");
            var held = TryOpenLock(lockPath);
            if (held is null) continue;
            try
            {
                var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                // The name joins Session, the UTC stamp in yyyyMMdd-HHmmss form and the first
                // eight hex digits of the GUID, so names with the same prefix sort by creation
                // time.
                var workspace = Path.Combine(paths.WorkspacesDirectory, $"Session {stamp} {id[..8]}.json");
                return new WorkspaceAutosaveSlot(root, lockPath, workspace, held);
            }
            catch { held.Dispose(); throw; }
        }
        throw new IOException("No private desktop workspace autosave slot could be claimed.");
    }
    /// <summary>
    /// Rechecks both directories and the lock. It is public so long-running work can call it
    /// between writes.
    /// </summary>
    public void Verify()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        VerifyLocalPrivateDirectory(_root);
        var workspaceParent = Path.GetDirectoryName(WorkspacePath)!;
        VerifyLocalPrivateDirectory(workspaceParent);
        if (OperatingSystem.IsWindows())
        {
            if ((File.GetAttributes(_lockPath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The workspace slot became a link.");
            return;
        }
        // Stats are taken without following links. The lock is checked both by path and through
        // the open handle, so a swapped path no longer matches the handle's identity.
        var root = UnixFiles.Stat(_root, followLinks: false);
        var parent = UnixFiles.Stat(workspaceParent, followLinks: false);
        var path = UnixFiles.Stat(_lockPath, followLinks: false);
        var held = UnixFiles.Stat(_lock);
        // Every condition must hold: plain directories with their recorded identities, a regular
        // single-link lock file at both path and handle, the same owner as root, the masked mode
        // bits clear and, on Linux, an unchanged mount for both path and handle.
        if (root is { IsDirectory: true, IsLink: false } &&
            root.Value.Identity == _rootIdentity &&
            parent is { IsDirectory: true, IsLink: false } &&
            parent.Value.Identity == _workspaceDirectoryIdentity &&
            path is { IsRegular: true, LinkCount: 1 } expected &&
            held is { IsRegular: true, LinkCount: 1 } &&
            expected.Identity == _lockIdentity && held.Value.Identity == _lockIdentity &&
            expected.Owner == root.Value.Owner &&
            (expected.Mode & 0x12) == 0 &&
            (!OperatingSystem.IsLinux() ||
             _mount is not null && UnixFiles.LinuxMountId(_lockPath) == _mount &&
             UnixFiles.LinuxMountId(_lock) == _mount))
            return;
        throw new IOException("The workspace autosave lock changed or lost its private local binding.");
    }

    private static void VerifyLocalPrivateDirectory(string root)
    {
        // Relative paths are rejected before any platform check.
        if (!Path.IsPathFullyQualified(root))
            throw new IOException("The workspace state directory is not absolute.");
        if (OperatingSystem.IsWindows())
        {
            // On Windows the directory must be on a fixed, non-UNC drive and must not be a reparse
            // point.
            var rootValue = Path.GetPathRoot(root);
            if (PathUtil.IsUncPath(root) || rootValue is null ||
                new DriveInfo(rootValue).DriveType != DriveType.Fixed ||
                (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Workspace autosave needs a local, ordinary state directory.");
            return;
        }
        // On Unix it must be a real directory owned by the effective user with the masked
        // permission bits clear. It must also sit on a volume the platform check accepts.
        var info = UnixFiles.Stat(root, followLinks: false);
        if (info is not { IsDirectory: true, IsLink: false } ||
            info.Value.Owner != GetEffectiveUserId() || (info.Value.Mode & 0x3F) != 0)
            throw new IOException("Workspace autosave needs a private, owned state directory.");
        if ((OperatingSystem.IsMacOS() && !SystemPrompts.IsLocalMacVolume(root)) ||
            (OperatingSystem.IsLinux() && !IsLocalLinuxVolume(root)))
            throw new IOException("Workspace autosave needs a verified local state volume.");
    }
    private static unsafe bool IsLocalLinuxVolume(string path)
    {
        // The 256-byte buffer is zeroed, and the filesystem type is read from its first 8 bytes
        // and matched against a fixed list. A failed statfs counts as not local.
        var buffer = stackalloc byte[256]; new Span<byte>(buffer, 256).Clear();
        if (StatFs(path, buffer) != 0) return false;
        var type = (ulong)*(long*)buffer;
        return type is 0xEF53 or 0x01021994 or 0x58465342 or 0x9123683E;
    }
    /// <summary>
    /// Handle form of the same check; fstatfs inspects the open descriptor, so no path lookup is
    /// involved.
    /// </summary>
    internal static unsafe bool IsLocalLinuxVolume(SafeFileHandle handle)
    {
        var buffer = stackalloc byte[256]; new Span<byte>(buffer, 256).Clear();
        if (FStatFs(handle, buffer) != 0) return false;
        var type = (ulong)*(long*)buffer;
        return type is 0xEF53 or 0x01021994 or 0x58465342 or 0x9123683E;
    }
    private static SafeFileHandle? TryOpenLockBriefly(string path)
    {
        var deadline = Environment.TickCount64 + LockWaitMilliseconds;
        // Retries with doubling sleeps capped at 25 ms (1, 2, 4, 8, 16, 25, 25 ...) until the
        // deadline. Each attempt runs before the deadline test, so a lock freed just in time is
        // still taken.
        for (var delay = 1; ; delay = Math.Min(delay * 2, 25))
        {
            var handle = TryOpenLock(path);
            if (handle is not null) return handle;
            if (Environment.TickCount64 >= deadline) return null;
            Thread.Sleep(delay);
        }
    }
    /// <summary>
    /// Returns null only when another holder has the lock. Every other failure throws, and the
    /// handle is closed first on any failure.
    /// </summary>
    private static SafeFileHandle? TryOpenLock(string path)
    {
        SafeFileHandle handle;
        if (OperatingSystem.IsWindows())
        {
            const uint read=0x80000000,write=0x40000000;
            // Share mode 0 makes the open itself the lock on Windows, so a second opener fails
            // with one of the errors treated as busy below.
            handle = CreateFile(path, read | write, 0, 0, 4, 0x00200000, 0);
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastPInvokeError();
                handle.Dispose();
                if (error is 32 or 33) return null;
                throw new IOException($"The workspace slot could not be opened (Windows error {error}).");
            }
        }
        else
        {
            // The flags are chosen per platform; on Linux the no-follow and close-on-exec bits
            // come from LinuxOpenFlags.Current.
            var flags = OperatingSystem.IsLinux()
                ? 0x0000_0042|LinuxOpenFlags.Current.NoFollow|LinuxOpenFlags.CloseOnExec
                : 0x0100_0202;
            var fd = OperatingSystem.IsMacOS() &&
                RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? OpenUnixDarwinArm64(path, flags, 0,0,0,0,0,0, 0x180UL)
                : OpenUnix(path, flags, 0x180);
            if (fd < 0) throw new IOException("The workspace slot could not be opened safely.", Marshal.GetLastPInvokeError());
            handle = new SafeFileHandle((nint)fd, true);
            const int exclusive=2,noBlock=4;
            // The would-block errno differs by platform, and only that value means busy.
            var blocked=OperatingSystem.IsMacOS()?35:11;
            // Non-blocking exclusive flock; the lock lasts as long as the descriptor, which the
            // SafeFileHandle now owns.
            if (Flock(fd, exclusive | noBlock) != 0)
            {
                var error = Marshal.GetLastPInvokeError();
                handle.Dispose();
                if (error == blocked) return null;
                throw new IOException($"The workspace slot lock failed (errno {error}).");
            }
        }
        return handle;
    }
    public void Dispose()
    {
        // A repeated Dispose does nothing; later Verify calls throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _lock.Dispose();
    }
}

using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LanteZo.Core.State;

/// <summary>
/// A machine-local launch guard kept under /run/lock. Every LanteZo process holds a shared lease on the active lock file;
/// a scan tries to acquire the kernel's exclusive lock without waiting, and the answer is therefore truly yes or no. The named
/// admission lock is a separate fence around its brief decision and upgrade.
/// </summary>
public sealed partial class MachineLaunchGuard : IDisposable, ILaunchPermit
{
    internal static readonly TimeSpan AdmissionWait = TimeSpan.FromSeconds(2);
    private const string AdmissionName = "lantezo-launch-v1.admission";
    private const string ActiveName = "lantezo-launch-v1.active";
    private const int LockShared = 1;
    private const int LockExclusive = 2;
    private const int LockNonBlocking = 4;
    private const int LockRelease = 8;
    private const int LinuxNonBlocking = 0x800;

    private readonly string _root;
    private readonly uint _owner;
    private readonly bool _requireTmpfs;
    private readonly SafeFileHandle _directory;
    private readonly SafeFileHandle _admission;
    private readonly SafeFileHandle _active;
    private bool _exclusive;
    private bool _disposed;
    private bool _invalid;
    private bool _handlesClosed;
    private int _ordinaryHolds;
    private readonly object _stateGate = new();

    private MachineLaunchGuard(string root, uint owner, bool requireTmpfs, SafeFileHandle directory,
        SafeFileHandle admission, SafeFileHandle active)
    {
        _root = root;
        _owner = owner;
        _requireTmpfs = requireTmpfs;
        _directory = directory;
        _admission = admission;
        _active = active;
    }

    /// <summary>
    /// The installed guard requires the directory and lock files to be owned by uid 0 and to sit on
    /// tmpfs.
    /// </summary>
    public static MachineLaunchGuard OpenInstalled() => Open("/run/lock", 0, requireTmpfs: true);

    internal static MachineLaunchGuard OpenFixture(string root, uint expectedOwner)
        => Open(root, expectedOwner, requireTmpfs: false);

    public bool IsExclusive
    {
        get
        {
            lock (_stateGate)
                return _exclusive && !_disposed && !_invalid;
        }
    }

    /// <summary>
    /// Device and inode of the verified lock file, not of this process's file description.
    /// </summary>
    internal (ulong Device, ulong Inode) ActiveEndpoint
    {
        get
        {
            lock (_stateGate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var stat = UnixFiles.Stat(_active) ?? throw new IOException("The machine guard endpoint is unavailable.");
                return (stat.Device, stat.Inode);
            }
        }
    }

    /// <summary>
    /// Permits the ordinary state writes that may occur after normal startup while the guard is still shared-only.
    /// </summary>
    internal T WithOrdinaryStartupPermit<T>(Func<T> action)
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_invalid || _exclusive) throw new IOException("The machine guard does not permit ordinary startup writes.");
            // The action runs under _stateGate, so TryEnterScan in this process waits until it
            // returns; verifying before and after brackets the write.
            VerifyEndpoint();
            var result = action();
            VerifyEndpoint();
            return result;
        }
    }

    T ILaunchPermit.WithOrdinaryStartupPermit<T>(Func<T> action) => WithOrdinaryStartupPermit(action);

    ILaunchWorkLease ILaunchPermit.HoldOrdinaryWork() => HoldOrdinaryWork();

    /// <summary>
    /// Holds a lease around one ordinary state operation. While any such lease exists, this process does not enter an exclusive scan.
    /// </summary>
    internal OrdinaryWorkLease HoldOrdinaryWork()
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_invalid) throw new IOException("The machine guard does not permit ordinary file changes.");
            VerifyEndpoint();
            // While this count is above zero, TryEnterScanCore returns false, and Dispose defers
            // closing the handles.
            _ordinaryHolds++;
            return new OrdinaryWorkLease(this);
        }
    }

    private void VerifyWork(OrdinaryWorkLease lease)
    {
        lock (_stateGate)
        {
            if (lease.IsReleased || _invalid || _handlesClosed)
                throw new IOException("The machine guard's ordinary work lease is no longer valid.");
            VerifyEndpoint();
        }
    }

    private void ReleaseWork()
    {
        lock (_stateGate)
        {
            // The last lease released after Dispose performs the deferred close.
            if (--_ordinaryHolds == 0 && _disposed)
                CloseHandles();
        }
    }

    /// <summary>
    /// Tries to take exclusive scan ownership without waiting. Idempotent for the owning process. Opens the admission fence with a non-blocking
    /// lock, upgrades the active lease non-blockingly if no other process owns it, then restores the original shared lease on refusal.
    /// </summary>
    public bool TryEnterScan()
    {
        lock (_stateGate)
        {
            return TryEnterScanCore();
        }
    }

    private bool TryEnterScanCore()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_invalid) throw new IOException("The machine launch guard lost its shared lease.");
        if (_exclusive) return true;
        // An ordinary state writer/job is a deliberate second writer to the same machine-wide endpoint. Queue it until the scan ends rather
        // than admitting it beside the exclusive lease.
        if (_ordinaryHolds > 0) return false;
        if (!TryLock(_admission, LockExclusive | LockNonBlocking)) return false;
        try
        {
            VerifyEndpoint();
            // Between releasing the shared lease and relocking, this process holds no active
            // lease. Marking the guard invalid first means any throw leaves it refusing ordinary
            // work, and the finally block then keeps admission locked.
            _invalid = true;
            // The exclusive fence on admission stops new launches from taking a shared lease in
            // this gap. Processes already sharing keep theirs, so the exclusive attempt below
            // fails while any other LanteZo process runs.
            LockOrThrow(_active, LockRelease);
            if (!TryLock(_active, LockExclusive | LockNonBlocking))
            {
                if (!TryLock(_active, LockShared | LockNonBlocking))
                {
                    _invalid = true;
                    throw new IOException("The machine launch guard could not restore its shared lease.");
                }
                _invalid = false;
                return false;
            }
            _exclusive = true;
            VerifyEndpoint();
            _invalid = false;
            return true;
        }
        catch
        {
            // Exclusive was taken but the second verification failed: both locks stay held and the
            // guard stays invalid.
            if (_exclusive) _invalid = true;
            throw;
        }
        finally
        {
            // On success admission stays locked for the whole scan and is released only by
            // ExitScan.
            if (!_exclusive && !_invalid) LockOrThrow(_admission, LockRelease);
        }
    }

    /// <summary>
    /// Releases the exclusive scan lease and returns to sharing while this process stays alive.
    /// The OS drops both leases if the process exits or crashes.
    /// </summary>
    public void ExitScan()
    {
        lock (_stateGate)
        {
            if (!_exclusive || _disposed || _invalid) return;
            // Converting the exclusive lock on the same descriptor to shared; until it succeeds
            // the guard counts as invalid.
            _invalid = true;
            if (!TryLock(_active, LockShared | LockNonBlocking))
                throw new IOException("The machine launch guard could not return to its shared lease.");
            _exclusive = false;
            _invalid = false;
            // Admission opens only after the shared lease is back, so no launch is admitted while
            // this process holds neither.
            LockOrThrow(_admission, LockRelease);
        }
    }

    private static MachineLaunchGuard Open(string root, uint expectedOwner, bool requireTmpfs)
    {
        // Lock files are held for the life of the process, so the kernel drops every lease on exit
        // or crash and no stale owner survives.
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("The Linux machine launch guard is not a guard for this OS.");
        SafeFileHandle? directory = null;
        SafeFileHandle? admission = null;
        SafeFileHandle? active = null;
        try
        {
            directory = LinuxCopyArtifact.OpenAbsoluteDirectory(root);
            VerifyDirectory(root, directory, expectedOwner, requireTmpfs);
            admission = OpenEndpoint(directory, AdmissionName, expectedOwner);
            active = OpenEndpoint(directory, ActiveName, expectedOwner);
            // The admission fence is waited on only briefly (AdmissionWait); while a scan holds
            // it, a launch is refused instead of queued.
            if (!TryLockWithin(admission, LockExclusive | LockNonBlocking, AdmissionWait))
                throw new IOException("A LanteZo scan owns machine launch admission; startup was refused.");
            try
            {
                // A launch never waits on the active lease that a scanner may hold for minutes.
                if (!TryLock(active, LockShared | LockNonBlocking))
                    throw new IOException("A LanteZo scan owns the machine guard; startup was refused.");
                // Checks are repeated after the shared lease is held, so a directory or file
                // swapped between opening and locking is still caught.
                VerifyDirectory(root, directory, expectedOwner, requireTmpfs);
                VerifyFile(directory, admission, AdmissionName, expectedOwner);
                VerifyFile(directory, active, ActiveName, expectedOwner);
            }
            finally { LockOrThrow(admission, LockRelease); }
            var guard = new MachineLaunchGuard(root, expectedOwner, requireTmpfs, directory, admission, active);
            // Clearing the locals hands ownership to the guard, so the finally block disposes
            // handles only when construction failed.
            active = null;
            admission = null;
            directory = null;
            return guard;
        }
        finally
        {
            active?.Dispose();
            admission?.Dispose();
            directory?.Dispose();
        }
    }

    private void VerifyEndpoint()
    {
        VerifyDirectory(_root, _directory, _owner, _requireTmpfs);
        VerifyFile(_directory, _admission, AdmissionName, _owner);
        VerifyFile(_directory, _active, ActiveName, _owner);
    }

    private static void VerifyDirectory(string root, SafeFileHandle held, uint owner, bool requireTmpfs)
    {
        var stat = UnixFiles.Stat(held);
        // The path is checked without following links and compared with the held handle, so a
        // renamed, replaced or symlinked root is rejected.
        var named = UnixFiles.Stat(root, false);
        // Matching mount ids catch a filesystem mounted over the path after it was opened.
        var rootMount = UnixFiles.LinuxMountId(root);
        var heldMount = UnixFiles.LinuxMountId(held);
        if (stat is not { IsDirectory: true } || named?.Identity != stat.Value.Identity || stat.Value.Owner != owner
            || ((stat.Value.Mode & 0x12) != 0 && (stat.Value.Mode & 0x200) == 0)
            || rootMount is null || rootMount != heldMount) throw new IOException("The machine guard directory is not a stable, trusted directory.");
        if (requireTmpfs && !IsTmpfs(held)) throw new IOException("The installed machine guard must be on local /run tmpfs.");
    }

    private static SafeFileHandle OpenEndpoint(SafeFileHandle directory, string leaf, uint owner)
    {
        var flags = LinuxOpenFlags.CloseOnExec | LinuxNonBlocking | LinuxOpenFlags.Current.NoFollow;
        var descriptor = OpenAt((int)directory.DangerousGetHandle(), leaf, flags, 0);
        if (descriptor < 0) throw new IOException("The pre-provisioned machine guard endpoint is missing or inaccessible.", Marshal.GetLastPInvokeError());
        var handle = new SafeFileHandle(descriptor, true);
        try
        {
            VerifyFile(directory, handle, leaf, owner);
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }

    private static void VerifyFile(SafeFileHandle directory, SafeFileHandle held, string leaf, uint owner)
    {
        var stat = UnixFiles.Stat(held);
        var named = UnixFiles.StatChild(directory, leaf);
        var leafMount = UnixFiles.LinuxMountIdChild(directory, leaf);
        var heldMount = UnixFiles.LinuxMountId(held);
        // A link count of exactly 1 means the lock file has no other name through which it could
        // be reached or replaced.
        if (stat is not { IsRegular: true, LinkCount: 1 } || stat.Value.Owner != owner || (stat.Value.Mode & 0x12) != 0
            || named?.Identity != stat.Value.Identity || leafMount is null || leafMount != heldMount)
            throw new IOException("The machine guard endpoint changed or has unsafe ownership or permissions.");
    }

    /// <summary>Retries a lock within the bounded configured window. Returns false only on true OS lock contention.</summary>
    private static bool TryLockWithin(SafeFileHandle file, int operation, TimeSpan wait)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            if (TryLock(file, operation)) return true;
            // With a 2 s window and 20 ms sleeps this makes roughly 100 attempts; errors other
            // than contention throw from TryLock.
            if (clock.Elapsed >= wait) return false;
            Thread.Sleep(20);
        }
    }

    private static bool TryLock(SafeFileHandle file, int operation)
    {
        var descriptor = (int)file.DangerousGetHandle();
        int rc;
        do
        {
            rc = Flock(descriptor, operation);
            if (rc == 0) return true;
        } while (Marshal.GetLastPInvokeError() == 4 /* EINTR */);
        var error = Marshal.GetLastPInvokeError();
        if (error == 11 /* EWOULDBLOCK */) return false;
        throw new IOException($"The machine guard kernel lock failed (errno {error}).", error);
    }

    private static void LockOrThrow(SafeFileHandle file, int operation)
    {
        if (!TryLock(file, operation)) throw new IOException("The machine guard lock operation was refused.");
    }

    internal static unsafe bool IsTmpfs(SafeFileHandle file)
    {
        var fs = stackalloc byte[256];
        // The buffer is zeroed so that if the call fails, nothing is read from uninitialised
        // memory; the filesystem type is the first word of the result.
        new Span<byte>(fs, 256).Clear();
        return FStatFs(file, fs) == 0 && *(nint*)fs == 0x01021994;
    }

    public void Dispose()
    {
        lock (_stateGate)
        {
            if (_disposed) return;
            _disposed = true;
            // With leases outstanding, the handles stay open until ReleaseWork sees the count
            // reach zero.
            if (_ordinaryHolds == 0) CloseHandles();
        }
    }

    private void CloseHandles()
    {
        if (_handlesClosed) return;
        _handlesClosed = true;
        _active.Dispose();
        _admission.Dispose();
        _directory.Dispose();
    }

    internal sealed class OrdinaryWorkLease : ILaunchWorkLease
    {
        private MachineLaunchGuard owner;
        private int _released;

        public OrdinaryWorkLease(MachineLaunchGuard owner)
        {
            this.owner = owner;
        }

        internal bool IsReleased => Volatile.Read(in _released) != 0;

        public void Verify() => owner.VerifyWork(this);

        public void Dispose()
        {
            // The exchange makes repeated or concurrent Dispose calls decrement the count only
            // once.
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.ReleaseWork();
        }
    }

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(int directory, string leaf, int flags, uint mode);

    [LibraryImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static partial int Flock(int fd, int operation);

    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int FStatFs(SafeFileHandle file, byte* buffer);
}

using System.Diagnostics;
using System.Runtime.InteropServices;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.State;

/// <summary>
/// The single, provisioned machine marker for §36 launches: one pre-provisioned
/// root-owned directory whose two pinned endpoints are a kernel lock for scans
/// and a byte-range lock table whose exact-once bytes mark admitted instances.
/// It lives in <see cref="InstalledRoot"/>, which is writable by no one else.
/// POSIX record locks release automatically with process death, so a hard-killed
/// instance cannot strand either role. <see cref="OrdinaryWorkLease"/> is the
/// startup-critical lease acquired before state: while one is held, no scan can
/// be elected. See §36.
/// </summary>
public sealed partial class MacLaunchGuard : IDisposable, ILaunchPermit
{
    /// <summary>The pre-provisioned, root-owned marker directory (shell-provisioned; §36).</summary>
    public const string InstalledRoot = "/Library/Application Support/LanteZo/launch-v1";
    internal const string AdmissionName = "lantezo-launch-v1.admission";
    internal const string PeersName = "lantezo-launch-v1.peers";
    /// <summary>
    /// SetLock and LockRelease are both 8, but one is an fcntl command and the other a flock
    /// operation; they are never passed to the same call.
    /// </summary>
    private const int LockExclusive = 2, LockNonBlocking = 4, LockRelease = 8, GetLock = 7, SetLock = 8;
    private const short ReadLock = 1, Unlocked = 2, WriteLock = 3;
    private const int Interrupted = 4, WouldBlock = 35, AccessDenied = 13; // EINTR, EAGAIN, EACCES
    private const long AccountOwnerBase = 1L << 40; // beyond any 32-bit pid, still 16-aligned
    private readonly string _root;
    private readonly uint _owner;
    private readonly bool _fixture;
    private readonly long _markerId;
    private readonly SafeFileHandle _directory;
    private readonly SafeFileHandle _admission;
    private readonly SafeFileHandle _peers;
    /// <summary>
    /// This gate guards _exclusive, _disposed, _handlesClosed and _ordinaryHolds; every read and
    /// write of them happens under it.
    /// </summary>
    private readonly object _stateGate = new();
    private bool _exclusive;
    private bool _disposed;
    private bool _handlesClosed;
    private int _ordinaryHolds;

    private MacLaunchGuard(
        string root, uint owner, bool fixture, long markerId, SafeFileHandle directory,
        SafeFileHandle admission, SafeFileHandle peers)
    {
        _root = root;
        _owner = owner;
        _fixture = fixture;
        _markerId = markerId;
        _directory = directory;
        _admission = admission;
        _peers = peers;
    }

    /// <summary>
    /// §36 launch preflight. Gatekeeper app launches are peers of every other
    /// machine, and there is no helper to elect one — so the single,
    /// pre-provisioned, root-owned marker directory is opened, the two pinned
    /// endpoints are re-verified, and this process is admitted (refusing a
    /// currently held marker and taking its distinguishing byte). A failure throws and refuses startup before any state is touched.
    /// </summary>
    public static MacLaunchGuard OpenInstalled() =>
        Open(InstalledRoot, expectedOwner: 0, fixture: false, markerId: Environment.ProcessId);

    internal static MacLaunchGuard OpenFixture(string root, uint expectedOwner, long markerId) =>
        Open(root, expectedOwner, fixture: true, markerId);

    /// <summary>
    /// A disposed guard never reports itself as exclusive.
    /// </summary>
    public bool IsExclusive { get { lock (_stateGate) return _exclusive && !_disposed; } }

    public bool HasPeerMarker(long processId)
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var holder = Holder(processId, 1);
            // In production the marker byte is the pid, so the holder must be that process.
            // Fixture marker ids are not pids, so any holder counts. A query for this process's
            // own pid returns false, because F_GETLK hides own locks.
            return holder is { } pid && (_fixture || pid == processId);
        }
    }

    private static MacLaunchGuard Open(string root, uint expectedOwner, bool fixture, long markerId)
    {
        // The lock mechanics below are POSIX (fcntl/flock, §36); the macOS
        // marker directory is the only launch root. Refuse loudly elsewhere.
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("The macOS launch guard is macOS-only.");
        }
        // Zero and negatives are rejected. Installed launches use the pid, which is always
        // positive.
        if (markerId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(markerId), "A launch marker number is positive.");
        }

        SafeFileHandle? directory = null;
        SafeFileHandle? admission = null;
        SafeFileHandle? peers = null;
        try
        {
            try
            {
                directory = UnixArchiveNative.PinDirectory(root);
            }
            catch (Exception error) when (
                error is IOException or ArgumentException or UnauthorizedAccessException)
            {
                throw new IOException(
                    $"The machine launch guard is not installed at {root}: " +
                    "run LanteZo's install-launch-guard.sh with sudo first.", error);
            }
            // The directory is checked before any endpoint is opened through it.
            VerifyDirectory(directory, expectedOwner);
            admission = OpenEndpoint(directory, AdmissionName, expectedOwner);
            peers = OpenEndpoint(directory, PeersName, expectedOwner);
            // Admission bounds process registration; the scan holds it exclusively.
            if (!TryLockWithin(admission, LockExclusive | LockNonBlocking, AdmissionWait))
            {
                throw new IOException(
                    "A LanteZo scan owns machine launch admission; startup was refused.");
            }
            try
            {
                // Re-verify after the potentially blocking acquisition: the
                // pinned handles still denote the provisioned trusted endpoints.
                VerifyDirectory(directory, expectedOwner);
                // The check is repeated after the wait because the endpoints could have changed
                // while admission was contended.
                VerifyFile(directory, admission, AdmissionName, expectedOwner);
                VerifyFile(directory, peers, PeersName, expectedOwner);
                // F_GETLK only sees other processes, so a non-null holder means another process
                // already owns this byte.
                if (Holder(peers, markerId, 1) != null)
                {
                    throw new IOException(
                        "This process's LanteZo launch marker is already held; startup was refused.");
                }
                if (!TrySetLock(peers, ReadLock, markerId, 1))
                {
                    throw new IOException(
                        "This process's LanteZo launch marker could not be taken; startup was refused.");
                }
            }
            finally
            {
                // Admission is held exclusively for the whole check-and-take so a scan election
                // cannot run between the peer-table check and taking the marker. It is released
                // whether or not admission succeeded.
                LockOrThrow(admission, LockRelease);
            }
            var opened = new MacLaunchGuard(
                root, expectedOwner, fixture, markerId, directory, admission, peers);
            // Clearing the locals hands ownership to the new guard, so the outer finally disposes
            // only on failure.
            peers = null;
            admission = null;
            directory = null;
            return opened;
        }
        finally
        {
            peers?.Dispose();
            admission?.Dispose();
            directory?.Dispose();
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> while the marker stays held, no scan is
    /// elected, and every pinned endpoint is re-verified before and after. The
    /// unexported permit is for this module's non-promoting launch preparation only.
    /// </summary>
    internal T WithOrdinaryStartupPermit<T>(Func<T> action)
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_exclusive)
            {
                throw new IOException(
                    "The launch guard does not permit ordinary startup writes.");
            }
            VerifyEndpoints();
            // The action runs under _stateGate, so scan election, leases and Dispose on other
            // threads wait until it returns. Re-entry on the same thread is allowed because
            // Monitor locks are reentrant.
            var result = action();
            VerifyEndpoints();
            return result;
        }
    }

    T ILaunchPermit.WithOrdinaryStartupPermit<T>(Func<T> action) =>
        WithOrdinaryStartupPermit(action);

    ILaunchWorkLease ILaunchPermit.HoldOrdinaryWork() => HoldOrdinaryWork();

    /// <summary>
    /// Holds the startup-critical provider-work boundary. Holders do not exclude
    /// one another, but the exclusive scan cannot be elected while one exists.
    /// A lease stays valid only while it is unreleased and the guard's handles
    /// are still open with verified endpoints.
    /// </summary>
    internal OrdinaryWorkLease HoldOrdinaryWork()
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            VerifyEndpoints();
            _ordinaryHolds++;
            return new OrdinaryWorkLease(this);
        }
    }

    internal sealed class OrdinaryWorkLease : ILaunchWorkLease
    {
        private MacLaunchGuard? _owner;
        private int _released;

        public OrdinaryWorkLease(MacLaunchGuard owner) => _owner = owner;

        internal bool IsReleased => Volatile.Read(ref _released) != 0;

        public void Verify() => _owner!.VerifyWork(this);

        public void Dispose()
        {
            // The exchange lets exactly one Dispose decrement _ordinaryHolds, even when called
            // twice or concurrently.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _owner!.ReleaseWork();
            }
        }
    }

    private void VerifyWork(OrdinaryWorkLease lease)
    {
        lock (_stateGate)
        {
            // A lease also fails after the handles close, because the marker is gone with them.
            if (lease.IsReleased || _handlesClosed)
            {
                throw new IOException("The launch guard's ordinary work lease is no longer valid.");
            }
            VerifyEndpoints();
        }
    }

    private void ReleaseWork()
    {
        lock (_stateGate)
        {
            // Dispose defers closing while leases are outstanding; the last lease released after
            // Dispose closes the handles.
            if (--_ordinaryHolds == 0 && _disposed)
            {
                CloseHandles();
            }
        }
    }

    /// <summary>
    /// Elects this instance as the exclusive scan. The election is refused while
    /// this instance holds ordinary work or another instance holds a lock in the
    /// peer table; once granted, the admission lock stays held exclusively until
    /// <see cref="ExitScan"/>.
    /// </summary>
    public bool TryEnterScan()
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_exclusive)
            {
                return true;
            }
            // Ordinary work blocks the election before admission is even attempted, so a lease
            // holder never sees a scan start underneath it.
            if (_ordinaryHolds > 0)
            {
                return false;
            }
            if (!TryLock(_admission, LockExclusive | LockNonBlocking))
            {
                return false;
            }
            var exclusive = false;
            try
            {
                VerifyEndpoints();
                // Length 0 reaches from byte 0 to the end of the file, so any other process's
                // marker or account-owner byte blocks the election. F_GETLK never reports this
                // process's own locks, so its own marker does not count.
                if (Holder(_peers, 0, 0) != null)
                {
                    return false; // an ordinary instance is live; R1 refuses (§36)
                }
                _exclusive = exclusive = true;
                return true;
            }
            finally
            {
                // A refused election releases the admission lock; a granted one
                // keeps it until the scan exits.
                if (!exclusive)
                {
                    LockOrThrow(_admission, LockRelease);
                }
            }
        }
    }

    /// <summary>
    /// Elects one OS account's update processor in its own private offset,
    /// outside byte 0, the process range, and the exclusive scan offset (§36).
    /// Any process as that user may take the offset at setup or after
    /// abandonment, and it stays held while the owner itself is running.
    /// </summary>
    internal IAccountOwnerHold? TryHoldAccountOwner(uint user)
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            VerifyEndpoints();
            // The user id is a uint, so offsets run from 2^40 to 2^40 + 2^32 - 1 and never overlap
            // a pid byte. For example, user 501 gives 1099511627776 + 501 = 1099511628277.
            var offset = AccountOwnerBase + user;
            // An exclusive scan already holds admission, so only a non-scanning instance takes it,
            // with the same bounded wait as startup. Null means it could not be taken in time.
            var elect = !_exclusive && !TryLockWithin(
                _admission, LockExclusive | LockNonBlocking, AdmissionWait);
            if (elect) return null;
            try
            {
                if (Holder(_peers, offset, 1) != null) return null;
                return TrySetLock(_peers, ReadLock, offset, 1)
                    ? new AccountOwnerHold(this, offset)
                    : null;
            }
            finally
            {
                // Releasing the admission lock ends the tentative election.
                if (!_exclusive)
                {
                    // Admission is released only when this call took it; a running scan keeps its
                    // own hold.
                    LockOrThrow(_admission, LockRelease);
                }
            }
        }
    }

    private sealed class AccountOwnerHold : IAccountOwnerHold
    {
        private MacLaunchGuard _owner;
        private readonly long _offset;
        private int _released;

        public AccountOwnerHold(MacLaunchGuard guard, long offset)
        {
            _owner = guard;
            _offset = offset;
        }

        public void Verify()
        {
            lock (_owner._stateGate)
            {
                if (Volatile.Read(ref _released) != 0 || _owner._handlesClosed)
                {
                    throw new IOException("The account mutation owner is no longer held.");
                }
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }
            lock (_owner._stateGate)
            {
                if (!_owner._handlesClosed)
                {
                    // Unlocking the byte ends the account hold. When the handles are already
                    // closed, that close has released it, so nothing is done.
                    TrySetLock(_owner._peers, Unlocked, _offset, 1);
                }
            }
        }
    }

    public void ExitScan()
    {
        lock (_stateGate)
        {
            // Calling this when no scan is held, or after Dispose, does nothing. A disposed
            // guard's flock goes away when its admission descriptor closes.
            if (!_exclusive || _disposed)
            {
                return;
            }
            _exclusive = false;
            LockOrThrow(_admission, LockRelease);
        }
    }

    /// <summary>
    /// The pid of a process holding a lock on <c>length</c> bytes at
    /// <paramref name="start"/> (F_GETLK), or <c>null</c> when that range is
    /// not held.
    /// </summary>
    private long? Holder(long start, long length)
    {
        return Holder(_peers, start, length);
    }

    private static unsafe long? Holder(SafeFileHandle file, long start, long length)
    {
        // A write-lock probe conflicts with every read or write lock, so any marker held by
        // another process on the range is reported.
        var request = new FcntlLock
        {
            Start = start,
            Length = length,
            Type = WriteLock,
            Whence = 0,
        };
        if (Fcntl(file, GetLock, &request) != 0)
        {
            throw new IOException(
                $"The machine guard lock could not be queried (errno {Marshal.GetLastPInvokeError()}).");
        }
        // Pid belongs to the conflicting holder that the kernel wrote back into the request.
        return request.Type == Unlocked ? null : request.Pid;
    }

    private static unsafe bool TrySetLock(SafeFileHandle file, short type, long start, long length)
    {
        var request = new FcntlLock { Start = start, Length = length, Type = type, Whence = 0 };
        int result;
        do
        {
            result = Fcntl(file, SetLock, &request);
        }
        while (result != 0 && Marshal.GetLastPInvokeError() == Interrupted);
        if (result == 0)
        {
            return true;
        }
        var error = Marshal.GetLastPInvokeError();
        // For F_SETLK, both EACCES and EAGAIN mean a conflicting lock is held.
        if (error == AccessDenied || error == WouldBlock)
        {
            return false;
        }
        throw new IOException($"The machine guard marker lock failed (errno {error}).", error);
    }

    private void VerifyEndpoints()
    {
        if (_handlesClosed)
        {
            throw new IOException("The launch guard no longer holds its marker.");
        }
        VerifyDirectory(_directory, _owner);
        VerifyFile(_directory, _admission, AdmissionName, _owner);
        VerifyFile(_directory, _peers, PeersName, _owner);
    }

    /// <summary>
    /// The marker directory is trusted only when the verified handle still names
    /// a root-owned (or, in fixtures, expected-owner) directory that is not a link
    /// and is either not group/other writable or sticky.
    /// </summary>
    private static void VerifyDirectory(SafeFileHandle held, uint owner)
    {
        if (UnixFiles.Stat(held) is not { } stat
            || !stat.IsDirectory
            || stat.IsLink
            || stat.Owner != owner
            || ((stat.Mode & 0b10010) != 0 && (stat.Mode & 0b1_000_000_000) == 0))
        {
            throw new IOException(
                "The machine guard directory is not a trusted directory (owner, or writable by others).");
        }
    }

    private static SafeFileHandle OpenEndpoint(SafeFileHandle directory, string leaf, uint owner)
    {
        SafeFileHandle opened;
        try
        {
            // Links are not followed, so a symlink placed at the leaf cannot redirect the
            // endpoint.
            opened = UnixArchiveNative.Child(directory, leaf);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new IOException(
                $"The pre-provisioned machine guard endpoint {leaf} is missing or inaccessible.", error);
        }
        try
        {
            VerifyFile(directory, opened, leaf, owner);
            return opened;
        }
        catch
        {
            opened.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The held endpoint is one single-link regular file with the expected owner
    /// that is never group/other writable, and the leaf currently names that
    /// exact object (path and identity, not bare metadata).
    /// </summary>
    private static void VerifyFile(
        SafeFileHandle directory, SafeFileHandle held, string leaf, uint owner)
    {
        if (UnixFiles.Stat(held) is not { } stat
            || !stat.IsRegular
            || stat.LinkCount != 1
            || stat.Owner != owner
            || (stat.Mode & 0b10010) != 0) // never group/other writable
        {
            throw new IOException("The machine guard endpoint changed or has unsafe ownership or permissions.");
        }
        if (UnixFiles.StatChild(directory, leaf) is not { } current
            || current.Identity != stat.Identity)
        {
            throw new IOException("The machine guard endpoint changed or has unsafe ownership or permissions.");
        }
    }

    /// <summary>
    /// Polls a non-blocking kernel lock every 20 ms until it is taken or the
    /// bounded <paramref name="wait"/> elapses.
    /// </summary>
    private static bool TryLockWithin(SafeFileHandle file, int operation, TimeSpan wait)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            if (TryLock(file, operation))
            {
                return true;
            }
            if (waited.Elapsed >= wait)
            {
                return false;
            }
            // A 20 ms poll keeps the non-blocking lock attempts bounded by the wait.
            Thread.Sleep(20);
        }
    }

    internal static readonly TimeSpan AdmissionWait = MachineLaunchGuard.AdmissionWait;

    /// <summary>
    /// A kernel <c>flock</c> operation, retried indefinitely through EINTR
    /// (ambient interruption, §36). Returns false only when the lock is held
    /// elsewhere; every other failure throws.
    /// </summary>
    private static bool TryLock(SafeFileHandle file, int operation)
    {
        int result;
        do
        {
            result = Flock(file, operation);
        }
        while (result != 0 && Marshal.GetLastPInvokeError() == Interrupted);
        if (result == 0)
        {
            return true;
        }
        var error = Marshal.GetLastPInvokeError();
        if (error == WouldBlock)
        {
            return false;
        }
        throw new IOException($"The machine guard kernel lock failed (errno {error}).", error);
    }

    private static void LockOrThrow(SafeFileHandle file, int operation)
    {
        if (!TryLock(file, operation))
        {
            throw new IOException("The machine guard lock operation was refused.");
        }
    }

    public void Dispose()
    {
        lock (_stateGate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // While ordinary work is held the handles stay open, so leases keep verifying until
            // they are released.
            if (_ordinaryHolds == 0)
            {
                CloseHandles();
            }
        }
    }

    /// <summary>Closing every held descriptor releases the process marker (record locks are per-process).</summary>
    private void CloseHandles()
    {
        if (_handlesClosed)
        {
            return;
        }
        _handlesClosed = true;
        // Closing any descriptor of a file drops every record lock this process holds on it, so
        // the marker and all account-owner bytes go with the peers handle.
        _peers.Dispose();
        _admission.Dispose();
        _directory.Dispose();
    }

    /// <summary><c>struct flock</c> (Darwin 64-bit layout), with the l_start/length and pid offsets fixed.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct FcntlLock
    {
        [FieldOffset(0)] public long Start;
        [FieldOffset(8)] public long Length;
        [FieldOffset(16)] public int Pid;
        [FieldOffset(20)] public short Type;
        [FieldOffset(22)] public short Whence;
    }

    // libc fcntl with its variadic argument passed as a pointer (x64 convention).
    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static unsafe partial int FcntlPointer(int fd, int command, nint argument);

    private static unsafe int Fcntl(
        SafeFileHandle file, int command, FcntlLock* request)
    {
        var referenced = false;
        try
        {
            // The reference keeps the descriptor from being closed and reused by another thread
            // during the native call.
            file.DangerousAddRef(ref referenced);
            // The checked cast throws OverflowException rather than passing a truncated
            // descriptor.
            var descriptor = checked((int)file.DangerousGetHandle());
            // The variadic argument is the caller's request pointer; whether
            // bytes are read or written depends on the command.
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? FcntlDarwinArm64(descriptor, command, 0, 0, 0, 0, 0, 0, (nint)request)
                : FcntlPointer(descriptor, command, (nint)request);
        }
        finally
        {
            if (referenced)
            {
                file.DangerousRelease();
            }
        }
    }

    // On Darwin arm64 variadic arguments are passed on the stack: six unused
    // register arguments fill the remaining registers so the pointer lands there.
    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int FcntlDarwinArm64(int fd, int command, int unused2, int unused3, int unused4, int unused5, int unused6, int unused7, nint argument);

    private static int Flock(SafeFileHandle file, int operation)
    {
        var referenced = false;
        try
        {
            file.DangerousAddRef(ref referenced);
            return FlockNative(checked((int)file.DangerousGetHandle()), operation);
        }
        finally
        {
            if (referenced)
            {
                file.DangerousRelease();
            }
        }
    }

    [LibraryImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static partial int FlockNative(int fd, int operation);
}

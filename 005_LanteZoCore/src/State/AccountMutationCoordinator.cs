/*
 * Grants leases on a per-account mutation owner so that one holder at a time changes account
 * state. Each entry point for Linux, Windows or macOS builds the coordinator inside the launch
 * permit's ordinary startup callback. Linux creates and pins a private root directory whose owner
 * lock opens later, while Windows and macOS supply a kernel owner factory instead. TryAcquire
 * takes the hold lazily, shares it across all live leases under one gate, and pairs each lease
 * with ordinary permit work. A failed check marks the coordinator invalid for good, and the hold
 * drops when the last lease is released.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.State;

/// <summary>
/// Serializes account mutations behind one held owner.  The held advisory lock
/// is bound to the directory that was opened, so an atomic replacement at the
/// root path cannot substitute another locker.
/// </summary>
public sealed partial class AccountMutationCoordinator : IDisposable
{
    /// <summary>
    /// Compared with the last P/Invoke error after MkdirAt so that a root that is already present
    /// is accepted and then re-verified.
    /// </summary>
    private const int Exists = 17;
    private const int PathFlag = 0x200000;
    private const int DirectoryFlag = 0x10000;

    /// <summary>
    /// Guards every mutable field below, and TryAcquire, Verify, Release and Dispose all take it.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _root;
    /// <summary>
    /// The single hold shared by all live leases; null before the first successful acquire and
    /// after the last release.
    /// </summary>
    private IAccountOwnerHold? _held;
    /// <summary>
    /// Count of undisposed leases; Release drops the hold only when this returns to zero.
    /// </summary>
    private int _leases;
    private bool _disposed;
    /// <summary>
    /// Set once any verification fails and never cleared, so later acquires and verifies throw
    /// instead of retrying.
    /// </summary>
    private bool _invalid;
    /// <summary>
    /// Set only by Linux admission; null on Windows and macOS, which makes VerifyInstalledRoot
    /// return at once.
    /// </summary>
    private FileIdentity? _installedRootIdentity;
    private ulong? _installedRootMount;
    private ILaunchPermit? _installedPermit;
    /// <summary>
    /// When set, it replaces the directory-based owner opened from _root and may return null when
    /// the owner is taken.
    /// </summary>
    private Func<IAccountOwnerHold?>? _kernelOwner;

    private const string InstalledWindowsOwnerPrefix = "Global\\LanteZo.AccountOwner.v1.";
    private const string FixtureWindowsOwnerPrefix = "Local\\LanteZo.AccountOwner.Fixture.";

    public AccountMutationCoordinator(string root)
    {
        _root = Path.GetFullPath(root);
    }

    /// <summary>The private owner root of the current Linux user.</summary>
    public static string InstalledLinuxRoot
    {
        get
        {
            if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("The installed Linux owner path is Linux-only.");
            // Formats the uid invariantly, so the path digits never depend on the current culture.
            return Path.Join(
                "/run/user",
                LanteZo.Core.FileSystem.UnixPermissions.CurrentUserId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "lantezo-mutation-v1");
        }
    }

    /// <summary>
    /// Admits the Linux account owner under the machine's launch permit.  Every
    /// lease holds ordinary work from that permit.
    /// </summary>
    public static AccountMutationCoordinator OpenInstalledLinux(MachineLaunchGuard permit)
        => OpenAfterPermit(permit, InstalledLinuxRoot, requireTmpfs: true);

    internal static AccountMutationCoordinator OpenAfterPermit(
        MachineLaunchGuard permit, string candidateRoot, bool requireTmpfs = false)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("This account owner admission is Linux-only.");
        ArgumentNullException.ThrowIfNull(permit);
        // The whole admission, including creating the root, runs inside the permit callback, and
        // the coordinator keeps the permit for later leases.
        return permit.WithOrdinaryStartupPermit(() =>
            OpenAfterPermitCore(candidateRoot, permit, requireTmpfs));
    }

    public static string InstalledWindowsOwnerName
    {
        get
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("The installed Windows owner is Windows-only.");
            // Appending the current user's SID gives each account its own owner object name.
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var sid = identity.User?.Value
                ?? throw new IOException("This account's security identifier is unavailable.");
            return InstalledWindowsOwnerPrefix + sid;
        }
    }
    /// <summary>
    /// An owner name for integration fixtures, distinct from the installed
    /// name.  The scope consists of ASCII letters and digits only.
    /// </summary>
    internal static string FixtureWindowsOwnerName(string scope)
    {
        // Allowing only letters and digits keeps separators such as backslash out of the object
        // name.
        if (string.IsNullOrEmpty(scope) || scope.Any(c => !char.IsAsciiLetterOrDigit(c)))
            throw new ArgumentException(
                "A fixture scope is a short ASCII letter-and-digit name.",
                nameof(scope));
        return FixtureWindowsOwnerPrefix + scope;
    }

    /// <summary>
    /// Admits the named kernel account owner over the machine's own Windows
    /// permit.
    /// </summary>
    public static AccountMutationCoordinator OpenInstalledWindows(WindowsLaunchGuard permit)
        => OpenWindowsAfterPermit(permit, InstalledWindowsOwnerName);

    internal static AccountMutationCoordinator OpenWindowsAfterPermit(
        WindowsLaunchGuard permit, string ownerName)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("This account owner admission is Windows-only.");
        ArgumentNullException.ThrowIfNull(permit);
        ArgumentNullException.ThrowIfNull(ownerName);
        // Only names built from the two known prefixes are accepted, so no unrelated named object
        // can be used as the owner.
        if (!ownerName.StartsWith(InstalledWindowsOwnerPrefix, StringComparison.Ordinal) &&
            !ownerName.StartsWith(FixtureWindowsOwnerPrefix, StringComparison.Ordinal))
            throw new ArgumentException("Not a LanteZo account owner name.", nameof(ownerName));

        // The base directory is never read here: with _kernelOwner set and no root identity,
        // neither TryOpenMutationOwner nor VerifyInstalledRoot touches _root.
        return ((ILaunchPermit)permit).WithOrdinaryStartupPermit(() => new AccountMutationCoordinator(
            AppContext.BaseDirectory)
        {
            _installedPermit = permit,
            _kernelOwner = () =>
            {
                // A null handle means the owner could not be taken, and TryAcquire then returns
                // null.
                var handle = WindowsLaunchGuard.TryCreateNamed(ownerName);
                return handle is null ? null : new KernelOwnerHold(handle);
            }
        });
    }

    /// <summary>
    /// Admits the single user's account owner from the Mac machine's own permit.
    /// </summary>
    public static AccountMutationCoordinator OpenMacAfterPermit(MacLaunchGuard permit)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException(
            "This account owner admission is macOS-only.");
        ArgumentNullException.ThrowIfNull(permit);
        var user = LanteZo.Core.FileSystem.UnixPermissions.CurrentUserId;
        return ((ILaunchPermit)permit).WithOrdinaryStartupPermit(() => new AccountMutationCoordinator(
            AppContext.BaseDirectory)
        {
            _installedPermit = permit,
            _kernelOwner = () => permit.TryHoldAccountOwner(user)
        });
    }

    private static AccountMutationCoordinator OpenAfterPermitCore(
        string candidateRoot, MachineLaunchGuard permit, bool requireTmpfs)
    {
        var user = LanteZo.Core.FileSystem.UnixPermissions.CurrentUserId;
        // The ownership checks below compare against this id, so a differing effective uid is
        // refused up front.
        if (user != UnixArchiveNative.GetEuid())
            throw new IOException(
                "The account mutation owner needs one ordinary Linux process identity.");
        if (!Path.IsPathFullyQualified(candidateRoot))
            throw new IOException("The account mutation root must be an absolute path.");
        var root = Path.GetFullPath(candidateRoot);
        var parentPath = Path.GetDirectoryName(root)
            ?? throw new IOException("The account mutation root has no parent.");
        var leaf = Path.GetFileName(root);
        // Rejects an empty leaf, dot names and ambiguous Unix names, so the leaf names exactly one
        // entry in the parent.
        if (leaf.Length == 0 || leaf is "." or ".." ||
            PathUtil.HasAmbiguousUnixName(root))
            throw new IOException("The account mutation root has an ambiguous name.");

        using var parent = LinuxCopyArtifact.OpenAbsoluteDirectory(parentPath);
        // The parent must be a non-link directory owned by this user with no group or other
        // permission bits, which the 0x3f mask covers.
        if (UnixFiles.Stat(parent) is not { } parentNow ||
            !parentNow.IsDirectory || parentNow.IsLink ||
            parentNow.Owner != user || (parentNow.Mode & 0x3fu) != 0)
            throw new IOException(
                "The account mutation parent is not private and owned by this user.");
        var parentMount = UnixFiles.LinuxMountId(parent);

        // Keep one handle across its full admission.  A hostile agent must not
        // change the binding between checking it and creating the root beside it.
        if (parentMount is null ||
            UnixFiles.RealPath(parentPath) != parentPath ||
            UnixFiles.Stat(parentPath, false)?.Identity != parentNow.Identity ||
            UnixFiles.LinuxMountId(parentPath) != parentMount)
            throw new IOException(
                "The account mutation parent has an unstable local binding.");
        // Tmpfs is demanded only for the installed root; fixtures may use any qualified local
        // volume.
        if (!WorkspaceAutosaveSlot.IsLocalLinuxVolume(parent) ||
            (requireTmpfs && !MachineLaunchGuard.IsTmpfs(parent)))
            throw new IOException("The account mutation parent is not on qualified local Linux storage.");

        // The raw descriptor lets MkdirAt and OpenAt resolve the leaf against the checked parent,
        // not by path; the checked cast throws if it overflows int.
        var parentFd = checked((int)parent.DangerousGetHandle());
        // A failed create is tolerated only when the entry exists; the checks below decide whether
        // that entry is acceptable.
        if (MkdirAt(parentFd, leaf, 448) != 0 && Marshal.GetLastPInvokeError() != Exists)
            throw new IOException("The account mutation root could not be created.",
                                  Marshal.GetLastPInvokeError());
        // Opening without following links makes a symlink at the leaf fail here rather than be
        // traversed.
        var rootFd = OpenAt(parentFd, leaf,
            PathFlag | DirectoryFlag | LinuxOpenFlags.Current.NoFollow | LinuxOpenFlags.CloseOnExec, 0);
        if (rootFd < 0)
            throw new IOException("The account mutation root is not an ordinary directory.",
                                  Marshal.GetLastPInvokeError());
        using var rootHandle = new SafeFileHandle((nint)rootFd, ownsHandle: true);

        // 0x1c0 equals the 448 requested above, so an existing root with any other mode is
        // refused.
        if (UnixFiles.Stat(rootHandle) is not { } rootNow ||
            !rootNow.IsDirectory || rootNow.IsLink ||
            rootNow.Owner != user || rootNow.Mode != 0x1c0u)
            throw new IOException(
                "The account mutation root is not private and owned by this user.");
        // The already installed directory still designates the same place.
        if (UnixFiles.StatChild(parent, leaf)?.Identity != rootNow.Identity ||
            UnixFiles.Stat(root, false)?.Identity != rootNow.Identity ||
            UnixFiles.LinuxMountId(rootHandle) != parentMount ||
            UnixFiles.LinuxMountIdChild(parent, leaf) != parentMount ||
            UnixFiles.Stat(parentPath, false)?.Identity != parentNow.Identity ||
            UnixFiles.LinuxMountId(parentPath) != parentMount)
            throw new IOException("The account mutation root changed during admission.");

        // The stored identity and mount let every later acquire re-check the root by path.
        return new AccountMutationCoordinator(root)
        {
            _installedRootIdentity = rootNow.Identity,
            _installedRootMount = parentMount,
            _installedPermit = permit
        };
    }

    /// <summary>
    /// Re-stats the root without following links and throws when it is not the admitted directory,
    /// has another mode or sits on another mount; callers then mark the coordinator invalid.
    /// </summary>
    private void VerifyInstalledRoot()
    {
        if (_installedRootIdentity is null) return;
        var now = UnixFiles.Stat(_root, followLinks: false);
        if (now is not { IsDirectory: true, IsLink: false } ||
            now.Value.Identity != _installedRootIdentity ||
            now.Value.Mode != 0x1c0u ||
            UnixFiles.LinuxMountId(_root) != _installedRootMount)
            throw new IOException(
                "The installed account mutation root changed after machine admission.");
    }

    /// <summary>
    /// Acquires a lease on the account owner, or returns null when the owner
    /// cannot be taken.  Each lease also holds ordinary work from the machine
    /// permit, when one was installed.
    /// </summary>
    public Lease? TryAcquire()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_invalid) throw new IOException("The account mutation owner lost its local binding.");
            // Taken before any check; the finally disposes it unless ownership passes to the new
            // lease.
            var machineLease = _installedPermit?.HoldOrdinaryWork();
            try
            {
                try { VerifyInstalledRoot(); }
                catch { _invalid = true; throw; }

                // A once-held lock remains valid for its bound descriptor.
                _held ??= _kernelOwner is { } kernelOwner
                          ? kernelOwner()
                          : WorkspaceAutosaveSlot.TryOpenMutationOwner(_root);
                // Returning null leaves _leases unchanged, and the finally releases the machine
                // lease.
                if (_held is null) return null;
                // Checking the root again after the hold is opened catches a replacement that
                // happened while it was being opened.
                try { _held.Verify(); VerifyInstalledRoot(); }
                catch
                {
                    // Its descriptors may now be stale; never guess that the
                    // lock can be trusted again.
                    _invalid = true;
                    throw;
                }
                _leases++;
                var lease = new Lease(this, machineLease);
                // Cleared so the finally does not dispose the lease that the returned Lease now
                // owns.
                machineLease = null;
                return lease;
            }
            finally { machineLease?.Dispose(); }
        }
    }

    /// <summary>
    /// Backs Lease.Verify: a released lease, a missing hold or an earlier failure throws at once,
    /// and any failed machine, hold or root check invalidates the coordinator for every lease.
    /// </summary>
    private void Verify(Lease lease)
    {
        lock (_gate)
        {
            if (lease.IsReleased || _held is null || _invalid)
                throw new IOException("The account mutation lease is no longer valid.");
            try
            {
                lease.VerifyMachine();
                _held.Verify(); // bound to the inode already opened by us
                VerifyInstalledRoot();
            }
            catch
            {
                _invalid = true;
                throw;
            }
        }
    }

    private void Release()
    {
        lock (_gate)
        {
            // Each lease reaches here once, so two live leases need two releases before the hold
            // is disposed.
            if (--_leases != 0) return;
            _held?.Dispose();
            _held = null;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            // With leases still outstanding, the final Release drops the hold, and new acquires
            // already fail on _disposed.
            if (_leases != 0) return;
            _held?.Dispose();
            _held = null;
        }
    }

    /// <summary>
    /// Verify only checks that the named-object handle is still open and valid.
    /// </summary>
    private sealed class KernelOwnerHold(SafeWaitHandle handle) : IAccountOwnerHold
    {
        public void Verify()
        {
            if (handle.IsClosed || handle.IsInvalid)
                throw new IOException("The account mutation owner is no longer held.");
        }
        public void Dispose() => handle.Dispose();
    }

    /// <summary>
    /// Returned by TryAcquire; disposing it gives back one count on the coordinator and then the
    /// paired machine work lease.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        private readonly AccountMutationCoordinator _owner;
        private readonly ILaunchWorkLease? _machineLease;
        private int _released;

        internal Lease(AccountMutationCoordinator owner, ILaunchWorkLease? machineLease)
        {
            _owner = owner;
            _machineLease = machineLease;
        }

        internal bool IsReleased => Volatile.Read(ref _released) != 0;
        internal void VerifyMachine() => _machineLease?.Verify();

        /// <summary>Confirms that the exact locked descriptor is still usable.</summary>
        public void Verify() => _owner.Verify(this);

        public void Dispose()
        {
            // The exchange ensures repeated or concurrent Dispose calls release at most once.
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            // The machine lease is disposed even when Release throws.
            try { _owner.Release(); }
            finally { _machineLease?.Dispose(); }
        }
    }
}

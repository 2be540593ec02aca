using System.Diagnostics;

namespace LanteZo.Core.State;

/// <summary>
/// A launch's admission: the machine guard that names the LanteZo that owns this computer and
/// safeguards its disks, plus this account's mutation owner and the startup claim both hosts hold.
/// </summary>
/// <remarks>
/// <b>Fails closed</b>: a census of older LanteZo processes that cannot be read refuses, as does one
/// that finds such a process still running.
/// </remarks>
public sealed class LaunchAdmission : IDisposable
{
    private readonly IDisposable _machine;
    private readonly Func<bool?> _legacyPeers;
    private readonly AccountMutationCoordinator _owner;
    /// <summary>
    /// This is cleared exactly once by ReleaseStartupClaim. Dispose and VerifyStartupClaim may find
    /// it already null.
    /// </summary>
    private AccountMutationCoordinator.Lease? _startup;
    private readonly object _scanGate = new();
    private int _scanHolds;

    /// <summary>The observation the scan lease samples on the Windows guard. The default is every
    /// process.</summary>
    internal Func<IEnumerable<int>> ScanInventory { get; set; } = ProcessIds;

    private LaunchAdmission(IDisposable machine, Func<bool?> legacyPeers,
        AccountMutationCoordinator owner, AccountMutationCoordinator.Lease startup)
    {
        _machine = machine;
        _legacyPeers = legacyPeers;
        _owner = owner;
        _startup = startup;
    }

    /// <summary>
    /// Takes this computer's read-only scan lease: the proof that no other LanteZo is writable and
    /// none is launching while the disk is read. It also asks again whether anything that cannot take
    /// part in that guard is running; an unreadable list is not the same as an empty one.
    /// </summary>
    public IDisposable? TryEnterScan(out string? refusal)
    {
        lock (_scanGate)
        {
            refusal = null;
            bool machine = false;
            // Only the first hold enters the machine guard's scan. Nested holds share it, and the
            // last release exits it.
            if (_scanHolds is 0)
            {
                machine = _machine switch
                {
                    WindowsLaunchGuard w => w.TryEnterScan(ScanInventory),
                    MachineLaunchGuard u => u.TryEnterScan(),
                    MacLaunchGuard m => m.TryEnterScan(),
                    _ => false,
                };
                // Any guard type not listed above also lands here and is refused.
                if (!machine)
                {
                    refusal = "Another LanteZo window or terminal session is running, or this LanteZo has file changes in progress. " +
                        "LanteZo reads a disk for deleted files only while no other LanteZo can write to it: " +
                        "close the others, let file changes finish, then try again.";
                    return null;
                }
            }

            // The legacy census runs on every call, nested or not, so a process started after the
            // first hold still blocks a new one.
            bool? legacy;
            try { legacy = _legacyPeers(); }
            catch { if (machine) ExitMachineScan(); throw; }
            // Null means the list could not be read, and it refuses just as a running process
            // does.
            if (legacy != false)
            {
                if (machine) ExitMachineScan();
                refusal = legacy == true
                    ? "A LanteZo that does not take part in the machine guard " +
                        "(an older version, for example) is running. Close it, then try again."
                    : "LanteZo cannot tell whether a LanteZo that does not take part in the machine guard " +
                        "is running: the list of processes could not be read.";
                return null;
            }

            // The count rises only after both checks pass, so a refused call never holds the
            // guard.
            _scanHolds++;
            return new ScanHold(this);
        }
    }

    public bool IsScanning { get { lock (_scanGate) return _scanHolds > 0; } }

    // The default census is every process.
    private static IEnumerable<int> ProcessIds()
    {
        // Each Process is disposed once its id has been yielded. The sequence is lazy and is read
        // when the guard samples it.
        foreach (var process in System.Diagnostics.Process.GetProcesses())
            using (process) yield return process.Id;
    }

    private void ExitMachineScan()
    {
        switch (_machine)
        {
            case WindowsLaunchGuard w: w.ExitScan(); break;
            case MachineLaunchGuard u: u.ExitScan(); break;
            case MacLaunchGuard m: m.ExitScan(); break;
        }
    }

    private void ReleaseScanHold()
    {
        // Decrementing and exiting under the lock keeps a new TryEnterScan from seeing zero holds
        // while the guard is still in scan.
        lock (_scanGate) if (--_scanHolds is 0) ExitMachineScan();
    }

    public AccountMutationCoordinator MutationOwner => _owner;

    internal static readonly TimeSpan InstalledCensusGrace = TimeSpan.FromSeconds(3);

    /// <summary>Admit a main or terminal launch on the installed Linux authority, proving
    /// the pre-provisioned guard endpoint before any LanteZo state is loaded.</summary>
    public static LaunchAdmission OpenInstalledLinux(TimeSpan ownerWait, Action? waiting = null) =>
        OpenInstalledLinux(LinuxLegacyProcessCensus.LegacyLanteZoRunning, ownerWait, waiting);

    internal static LaunchAdmission OpenInstalledLinux(
        Func<MachineLaunchGuard, Action<int, string, string>?, bool?> legacyPeers,
        TimeSpan ownerWait,
        Action? waiting = null)
    {
        string root = AccountMutationCoordinator.InstalledLinuxRoot;
        var machine = MachineLaunchGuard.OpenInstalled();
        return Open(machine, () => legacyPeers(machine, null),
            () => AccountMutationCoordinator.OpenAfterPermit(machine, root, requireTmpfs: true), InstalledCensusGrace,
            ownerWait, waiting);
    }

    /// <summary>Admit a launch on the installed Windows guard; the caller supplies the census of
    /// LanteZo processes that do not take part in it.</summary>
    public static LaunchAdmission OpenInstalledWindows(
        Func<WindowsLaunchGuard, Action<int, string, string>?, bool?> legacyPeers,
        TimeSpan ownerWait,
        Action? waiting = null)
    {
        ArgumentNullException.ThrowIfNull(legacyPeers);
        var machine = WindowsLaunchGuard.OpenInstalled();
        return Open(machine, () => legacyPeers(machine, null),
            () => AccountMutationCoordinator.OpenInstalledWindows(machine), InstalledCensusGrace, ownerWait, waiting);
    }

    /// <summary>Admit a Mac launch on the installed Mac guard and the legacy process census.</summary>
    public static LaunchAdmission OpenInstalledMac(TimeSpan ownerWait, Action? waiting = null)
    {
        var machine = MacLaunchGuard.OpenInstalled();
        return Open(machine, () => MacLegacyProcessCensus.LegacyLanteZoRunning(machine, null),
            () => AccountMutationCoordinator.OpenMacAfterPermit(machine), InstalledCensusGrace, ownerWait, waiting);
    }

    internal static LaunchAdmission OpenMacFixture(
        MacLaunchGuard machine,
        Func<bool?> legacyPeers,
        TimeSpan ownerWait = default,
        Action? waiting = null,
        TimeSpan censusGrace = default)
    {
        ArgumentNullException.ThrowIfNull(machine);
        return Open(machine, legacyPeers,
            () => AccountMutationCoordinator.OpenMacAfterPermit(machine), censusGrace, ownerWait, waiting);
    }

    /// <summary>Admit an account at a given account root onto a machine guard.</summary>
    internal static LaunchAdmission OpenFixture(
        MachineLaunchGuard machine,
        Func<bool?> legacyPeers,
        string accountRoot,
        TimeSpan ownerWait = default,
        Action? waiting = null,
        TimeSpan censusGrace = default)
    {
        ArgumentNullException.ThrowIfNull(machine);
        return Open(machine, legacyPeers,
            () => AccountMutationCoordinator.OpenAfterPermit(machine, accountRoot, requireTmpfs: false), censusGrace,
            ownerWait, waiting);
    }

    internal static LaunchAdmission OpenWindowsFixture(
        WindowsLaunchGuard machine,
        Func<bool?> legacyPeers,
        string ownerName,
        TimeSpan ownerWait = default,
        Action? waiting = null,
        TimeSpan censusGrace = default)
    {
        ArgumentNullException.ThrowIfNull(machine);
        return Open(machine, legacyPeers,
            () => AccountMutationCoordinator.OpenWindowsAfterPermit(machine, ownerName), censusGrace,
            ownerWait, waiting);
    }

    private static LaunchAdmission Open(
        IDisposable machine,
        Func<bool?> legacyPeers,
        Func<AccountMutationCoordinator> openOwner,
        TimeSpan censusGrace,
        TimeSpan ownerWait,
        Action? waiting)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(legacyPeers);
        AccountMutationCoordinator? owner = null;
        AccountMutationCoordinator.Lease? startup = null;
        try
        {
            // The census runs before the owner is opened, so nothing account-wide is claimed while
            // a legacy LanteZo may still be running. Null and true both keep polling every 100 ms
            // until the grace ends: about 30 tries at 3 s. A zero grace allows one try.
            if (!CensusClears(legacyPeers, censusGrace))
                throw new IOException("Another LanteZo process is running or the legacy process census is incomplete.");
            owner = openOwner();
            // A zero wait allows exactly one attempt.
            startup = AcquireStartup(owner, ownerWait, waiting)
                ?? throw new IOException("Another LanteZo session is still changing files for this account. Start again when its operation has finished.");
            startup.Verify();
            // From here the admission owns the machine guard, owner and startup lease. Before
            // this, the catch below releases them, including the guard the caller passed in.
            return new LaunchAdmission(machine, legacyPeers, owner, startup);
        }
        catch
        {
            // Release runs in the reverse order of acquisition.
            startup?.Dispose();
            owner?.Dispose();
            machine.Dispose();
            throw;
        }
    }

    private static bool CensusClears(Func<bool?> legacyPeers, TimeSpan grace)
    {
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            var c = legacyPeers();
            if (c == false) return true;
            if (stopwatch.Elapsed >= grace) return false;
            Thread.Sleep(100);
        }
    }

    private static AccountMutationCoordinator.Lease? AcquireStartup(AccountMutationCoordinator owner, TimeSpan wait, Action? waiting)
    {
        var stopwatch = Stopwatch.StartNew();
        // Delays run 10, 20, 40, 80, 160, then 200 ms for each remaining retry.
        int delay = 10;
        bool announced = false;
        while (true)
        {
            var lease = owner.TryAcquire();
            if (lease is not null) return lease;
            if (stopwatch.Elapsed >= wait) return null;
            // The waiting callback fires at most once, and only after 250 ms, so a quick
            // acquisition shows nothing.
            if (!announced && stopwatch.ElapsedMilliseconds >= 250)
            {
                announced = true;
                waiting?.Invoke();
            }
            Thread.Sleep(delay);
            delay = Math.Min(delay * 2, 200);
        }
    }

    /// <summary>
    /// This throws once the startup claim has been released, even if the owner is still open.
    /// </summary>
    public void VerifyStartupClaim()
    {
        (_startup ?? throw new IOException("The host startup owner was released before startup completed.")).Verify();
    }

    public void ReleaseStartupClaim() =>
        Interlocked.Exchange(ref _startup, null)?.Dispose();

    /// <summary>
    /// Dispose runs in the reverse order of Open: startup lease, then owner, then machine guard.
    /// </summary>
    public void Dispose()
    {
        ReleaseStartupClaim();
        _owner.Dispose();
        _machine.Dispose();
    }

    private sealed class ScanHold(LaunchAdmission owner) : IDisposable
    {
        /// <summary>
        /// A second Dispose is ignored, so one hold can never decrement the count twice.
        /// </summary>
        private int _ended;
        public void Dispose()
        { if (Interlocked.Exchange(ref _ended, 1) is 0) owner.ReleaseScanHold(); }
    }
}

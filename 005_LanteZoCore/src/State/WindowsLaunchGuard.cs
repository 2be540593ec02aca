using System.Globalization;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.State;

/// <summary>
/// The Windows machine launch guard, kept in named kernel objects. Every LanteZo process holds a
/// marker named after its process id for as long as it runs (the kernel drops it when the process
/// ends). A scan holds the admission fence, so no LanteZo is admitted meanwhile, and is granted only
/// when no other process of the inventory holds a marker. A launch waits briefly for the fence and is
/// refused while a scan holds it.
/// </summary>
public sealed class WindowsLaunchGuard : IDisposable, ILaunchPermit
{
    internal static readonly TimeSpan AdmissionWait = TimeSpan.FromSeconds(2);
    private const string InstalledPrefix = "Global\\LanteZo.Launch.v1";

    private readonly string _prefix;
    private readonly object _stateGate = new();
    private readonly Semaphore _admission;
    private readonly EventWaitHandle _marker;
    private bool _exclusive;
    private bool _disposed;
    private int _ordinaryHolds;

    private WindowsLaunchGuard(string prefix, Semaphore admission, EventWaitHandle marker)
    {
        _prefix = prefix;
        _admission = admission;
        _marker = marker;
    }

    /// <summary>The machine-wide guard every installed LanteZo joins.</summary>
    public static WindowsLaunchGuard OpenInstalled() => Open(InstalledPrefix);

    /// <summary>A guard of its own for integration fixtures; the scope is ASCII letters and digits.</summary>
    internal static WindowsLaunchGuard OpenFixture(string scope)
    {
        if (string.IsNullOrEmpty(scope) || scope.Any(c => !char.IsAsciiLetterOrDigit(c)))
            throw new ArgumentException("A fixture scope is a short ASCII letter-and-digit name.", nameof(scope));
        return Open("Local\\LanteZo.Launch.Fixture." + scope);
    }

    public bool IsExclusive { get { lock (_stateGate) return _exclusive && !_disposed; } }

    private static WindowsLaunchGuard Open(string prefix)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The Windows machine launch guard is Windows-only.");
        var admission = new Semaphore(1, 1, prefix + ".Admission");
        EventWaitHandle? marker = null;
        try
        {
            // A scan keeps the fence for its whole run, so a launch is refused rather than queued.
            if (!admission.WaitOne(AdmissionWait))
                throw new IOException("A LanteZo scan owns machine launch admission; startup was refused.");
            try
            {
                marker = new EventWaitHandle(false, EventResetMode.ManualReset, MarkerName(prefix, Environment.ProcessId), out var created);
                if (!created) throw new IOException("This process already holds a LanteZo launch marker.");
            }
            finally { admission.Release(); }
            var guard = new WindowsLaunchGuard(prefix, admission, marker);
            marker = null;
            return guard;
        }
        catch
        {
            marker?.Dispose();
            admission.Dispose();
            throw;
        }
    }

    private static string MarkerName(string prefix, int processId) =>
        prefix + ".Process." + processId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Tries to take the machine for a scan without waiting: the fence is taken, then every other
    /// process of <paramref name="inventory"/> is checked for a marker. Idempotent for the owner.
    /// </summary>
    public bool TryEnterScan(Func<IEnumerable<int>> inventory)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_exclusive) return true;
            // Ordinary work in this process is a second writer; the scan waits until it ends.
            if (_ordinaryHolds > 0) return false;
            if (!_admission.WaitOne(0)) return false;
            var granted = false;
            try
            {
                foreach (var id in inventory())
                {
                    if (id == Environment.ProcessId) continue;
                    if (EventWaitHandle.TryOpenExisting(MarkerName(_prefix, id), out var other))
                    {
                        other.Dispose();
                        return false;
                    }
                }
                granted = _exclusive = true;
                return true;
            }
            finally
            {
                // The fence stays taken for the whole scan; ExitScan gives it back.
                if (!granted) _admission.Release();
            }
        }
    }

    /// <summary>True when process <paramref name="processId"/> holds a launch marker of this guard's scope.</summary>
    public bool HasPeerMarker(int processId)
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!EventWaitHandle.TryOpenExisting(MarkerName(_prefix, processId), out var other)) return false;
            other.Dispose();
            return true;
        }
    }

    /// <summary>Ends the scan and lets launches in again.</summary>
    public void ExitScan()
    {
        lock (_stateGate)
        {
            if (!_exclusive || _disposed) return;
            _exclusive = false;
            _admission.Release();
        }
    }

    /// <summary>
    /// Creates the named account owner, or returns null when another process holds it: the name
    /// exists exactly while some process holds a handle to it.
    /// </summary>
    public static SafeWaitHandle? TryCreateNamed(string name)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Named kernel owners are Windows-only.");
        var handle = new EventWaitHandle(false, EventResetMode.ManualReset, name, out var created);
        if (created) return handle.SafeWaitHandle;
        handle.Dispose();
        return null;
    }

    internal T WithOrdinaryStartupPermit<T>(Func<T> action)
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_exclusive) throw new IOException("The machine guard does not permit ordinary startup writes during a scan.");
            return action();
        }
    }

    T ILaunchPermit.WithOrdinaryStartupPermit<T>(Func<T> action) => WithOrdinaryStartupPermit(action);

    ILaunchWorkLease ILaunchPermit.HoldOrdinaryWork() => HoldOrdinaryWork();

    internal OrdinaryWorkLease HoldOrdinaryWork()
    {
        lock (_stateGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_exclusive) throw new IOException("The machine guard does not permit ordinary file changes during a scan.");
            _ordinaryHolds++;
            return new OrdinaryWorkLease(this);
        }
    }

    private void VerifyWork(OrdinaryWorkLease lease)
    {
        lock (_stateGate)
            if (lease.IsReleased || _disposed || _marker.SafeWaitHandle.IsClosed)
                throw new IOException("The machine guard's ordinary work lease is no longer valid.");
    }

    private void ReleaseWork()
    {
        lock (_stateGate)
            if (--_ordinaryHolds == 0 && _disposed) CloseHandles();
    }

    public void Dispose()
    {
        lock (_stateGate)
        {
            if (_disposed) return;
            if (_exclusive)
            {
                _exclusive = false;
                _admission.Release();
            }
            _disposed = true;
            // With ordinary work outstanding, the marker stays until the last lease ends.
            if (_ordinaryHolds == 0) CloseHandles();
        }
    }

    private void CloseHandles()
    {
        _marker.Dispose();
        _admission.Dispose();
    }

    internal sealed class OrdinaryWorkLease(WindowsLaunchGuard owner) : ILaunchWorkLease
    {
        private int _released;

        internal bool IsReleased => Volatile.Read(in _released) != 0;

        public void Verify() => owner.VerifyWork(this);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.ReleaseWork();
        }
    }
}

using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Records;

/// <summary>
/// Runs metadata observations behind a bounded admission on a scheduler-owned request of a
/// <see cref="LanteZo.Core.Threading.DeviceIoScheduler"/> queue, never as a raw call or unowned queue work.
/// </summary>
public static class FileObservationRequests
{
    // The device whose admitted read the current thread is serving: a nested observation for that device runs
    // inline on the owning lane instead of queuing behind a completion that same lane still owes.
    [ThreadStatic]
    private static string? _admittedDevice;

    /// <summary>Whether the current thread is served inside an admitted read for some device.</summary>
    public static bool HasAdmission => _admittedDevice is not null;

    /// <summary>
    /// Device names compare case-insensitively, matching DetailsAdmission's dictionary. A thread
    /// with no admission never matches.
    /// </summary>
    public static bool IsAdmittedFor(string device) =>
        string.Equals(_admittedDevice, device, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs one bounded observation behind <paramref name="device"/>'s admission bound on the scheduler queue
    /// <paramref name="queue"/> (the device's own when null). On a device worker already serving an admitted read
    /// for the same device the read runs inline; any other device worker is refused. Keep each callback short.
    /// </summary>
    public static async Task<T> RunOwned<T>(
        DeviceIoScheduler io,
        string device,
        IoPriority priority,
        Func<CancellationToken, T> read,
        CancellationToken ct = default,
        string? queue = null)
    {
        // A device worker cannot queue a read and wait for it, since that may wait on its own
        // lane. It may only run inline under an admission for the same device. Any other device is
        // refused.
        if (DeviceIoScheduler.IsDeviceWorker)
        {
            if (!IsAdmittedFor(device)) throw new NotSupportedException("This producer has no observation admission for the original device.");
            ct.ThrowIfCancellationRequested();
            var nested = read(ct);
            ct.ThrowIfCancellationRequested();
            return nested;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, io.StoppingToken);
        // The permit is taken before queuing and held until the scheduled read returns. The
        // finally releases it on cancellation or failure as well.
        IDisposable? permit = await DetailsAdmission.AcquireAsync(device, linked.Token).ConfigureAwait(false);
        try
        {
            var result = await io.RunOwned(queue ?? device, priority, token =>
            {
                token.ThrowIfCancellationRequested();
                // Saved and restored rather than cleared, so a nested inline read leaves the outer
                // admission in place.
                var previous = _admittedDevice;
                _admittedDevice = device;
                try { return read(token); }
                finally { _admittedDevice = previous; }
            }, linked.Token).ConfigureAwait(false);
            // The await may finish after cancellation, so cancellation takes precedence over a
            // late result.
            linked.Token.ThrowIfCancellationRequested();
            return result;
        }
        finally { permit?.Dispose(); }
    }
}

/// <summary>Bounds concurrent detail observations: at most eight in all, and four per device.</summary>
internal static class DetailsAdmission
{
    private const int MaxTotal = 8;
    private const int MaxPerDevice = 4;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> Devices = new(StringComparer.OrdinalIgnoreCase);
    private static TaskCompletionSource _changed = NewSignal();
    private static int _total;

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static async Task<IDisposable> AcquireAsync(string device, CancellationToken ct)
    {
        while (true)
        {
            Task changed;
            lock (Gate)
            {
                ct.ThrowIfCancellationRequested();
                // A device with no entry counts as zero in use.
                var count = Devices.GetValueOrDefault(device);
                if (_total < MaxTotal && count < MaxPerDevice)
                {
                    _total++;
                    Devices[device] = count + 1;
                    return new Permit(device);
                }
                // The signal is captured under the lock. A release after the lock is left still
                // completes this task, so no wakeup is missed.
                changed = _changed.Task;
            }
            // Every release wakes all waiters, and each one rechecks the limits. Waiters get no
            // first-come ordering.
            await changed.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    private sealed class Permit : IDisposable
    {
        private readonly string _device;
        private int _disposed;

        public Permit(string device) => _device = device;

        public void Dispose()
        {
            // Disposing twice is a no-op, so a count is never decremented twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            TaskCompletionSource changed;
            lock (Gate)
            {
                var count = Devices[_device] - 1;
                Devices[_device] = count;
                // Entries are removed at zero, so the dictionary holds only devices with reads
                // admitted.
                if (count == 0) Devices.Remove(_device);
                _total--;
                changed = _changed;
                _changed = NewSignal();
            }
            // The old signal is completed outside the lock, and the next release uses the fresh
            // one.
            changed.TrySetResult();
        }
    }
}

/// <summary>Non-null <see cref="IFileRecords"/> for platforms
/// this slice doesn't implement native record decoding for — never blocks LanteZo itself.</summary>
public sealed class NoFileRecords : IFileRecords
{
    /// <summary>
    /// Every read below throws NotSupportedException. ReadAsync and ReadRecordAsync surface this as
    /// a faulted task, not a cancelled one.
    /// </summary>
    public bool IsSupported => false;

    public LanteZo.Core.Inspect.InspectionReport Read(string path, CancellationToken ct) =>
        throw new NotSupportedException("LanteZo does not read file-system records on this system.");

    public FileDetailsSnapshot ReadSummary(string path, CancellationToken ct) =>
        throw new NotSupportedException("File-system details are unsupported on this system.");

    public FileDetailsReport ReadFull(string path, FileDetailsPolicy policy, CancellationToken ct) =>
        throw new NotSupportedException("File-system details are unsupported on this system.");
}

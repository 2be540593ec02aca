using LanteZo.Core.Analysis;

namespace LanteZo.Core.Threading;

/// <summary>
/// Runs blocking file-system calls on dedicated worker threads, one queue per device key, so a
/// slow or hung device never holds up the owner's thread or another device. Work is taken in
/// <see cref="IoPriority"/> order. A watchdog marks a device <see cref="DeviceHealth.NotResponding"/>
/// while one of its calls runs past the hang limit without progress, and Responsive again once
/// the call returns. Time spent waiting for the user (<see cref="AwaitingUser"/>) never counts.
/// </summary>
public sealed class DeviceIoScheduler : IDisposable
{
    /// <summary>A call that runs this long without progress makes its device not responding.</summary>
    internal static readonly TimeSpan HangLimit = TimeSpan.FromSeconds(5);

    /// <summary>How long an idle worker waits for its device's next call before it ends.</summary>
    private static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(1);

    [ThreadStatic] private static Job? _current;
    [ThreadStatic] private static bool _retire;

    private readonly object _gate = new();
    private readonly IUiDispatcher? _owner;
    private readonly int _workersPerDevice;
    private readonly int _maxWorkers;
    private readonly Dictionary<string, Lane> _lanes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DeviceHealth> _health = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _stopping = new();
    private readonly SemaphoreSlim _artifactTurn = new(1, 1);
    private readonly Timer _watchdog;
    private int _workers;
    private bool _stopped;

    /// <param name="owner">Where <see cref="HealthChanged"/> is raised; null raises it on the watchdog thread.</param>
    /// <param name="workersPerDevice">How many calls may run at once on one device.</param>
    /// <param name="maxWorkers">How many worker threads may run at once over all devices.</param>
    public DeviceIoScheduler(IUiDispatcher? owner = null, int workersPerDevice = 2, int maxWorkers = 16)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(workersPerDevice, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxWorkers, 1);
        _owner = owner;
        _workersPerDevice = workersPerDevice;
        _maxWorkers = maxWorkers;
        _watchdog = new Timer(_ => Watch(), null, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
    }

    /// <summary>Raised with the device key whenever a device's health changes.</summary>
    public event Action<string, DeviceHealth>? HealthChanged;

    /// <summary>Cancelled when the scheduler stops; queued and running work observes it.</summary>
    public CancellationToken StoppingToken => _stopping.Token;

    public bool IsStopped { get { lock (_gate) return _stopped; } }

    /// <summary>The device that holds artifact working sets, or null when artifacts are built in memory.</summary>
    public string? WorkingSetDevice { get; init; }

    /// <summary>True on a worker thread of any scheduler.</summary>
    public static bool IsDeviceWorker => _current is not null;

    public DeviceHealth GetHealth(string device)
    {
        lock (_gate)
            return _stopped ? DeviceHealth.Unavailable : _health.GetValueOrDefault(device, DeviceHealth.Responsive);
    }

    /// <summary>
    /// Runs <paramref name="work"/> on <paramref name="device"/>'s queue. The token handed to the
    /// work is cancelled with <paramref name="ct"/> or when the scheduler stops. Work still queued
    /// when <paramref name="ct"/> is cancelled never runs.
    /// </summary>
    public Task<T> Run<T>(string device, IoPriority priority, Func<CancellationToken, T> work, CancellationToken ct = default)
        => Enqueue(device, priority, work, ct, owned: false);

    /// <summary>As <see cref="Run{T}(string, IoPriority, Func{CancellationToken, T}, CancellationToken)"/>, for work that returns nothing.</summary>
    public Task Run(string device, IoPriority priority, Action<CancellationToken> work, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        return Enqueue(device, priority, token => { work(token); return true; }, ct, owned: false);
    }

    /// <summary>
    /// As <see cref="Run{T}(string, IoPriority, Func{CancellationToken, T}, CancellationToken)"/>,
    /// but the result belongs to the scheduler until it is handed over: a result that arrives
    /// after <paramref name="ct"/> was cancelled, or after the scheduler stopped, is disposed when
    /// it is disposable, and the task is cancelled instead.
    /// </summary>
    public Task<T> RunOwned<T>(string device, IoPriority priority, Func<CancellationToken, T> work, CancellationToken ct = default)
        => Enqueue(device, priority, work, ct, owned: true);

    /// <summary>
    /// Hands the outcome of <paramref name="task"/> to <paramref name="then"/> once, on the owner's
    /// thread when there is one: its result, or its failure; a deadline that passes first gives an
    /// <see cref="OperationCanceledException"/> instead.
    /// </summary>
    public void Then<T>(Task<T> task, Action<IoOutcome<T>> then, CancellationToken deadline = default)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(then);
        var delivered = 0;
        CancellationTokenRegistration registration = default;
        void Deliver(IoOutcome<T> outcome)
        {
            if (Interlocked.Exchange(ref delivered, 1) != 0) return;
            registration.Dispose();
            if (_owner is null || _owner.CheckAccess()) then(outcome);
            else _owner.Post(() => then(outcome));
        }
        if (deadline.CanBeCanceled)
            registration = deadline.Register(() => Deliver(new IoOutcome<T>(default, new OperationCanceledException(deadline))));
        task.ContinueWith(done => Deliver(done.IsCompletedSuccessfully ? new IoOutcome<T>(done.Result, null)
                : new IoOutcome<T>(default, done.IsCanceled ? new OperationCanceledException() : done.Exception!.InnerException ?? done.Exception)),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>Analysis work on one or two devices, through the analysis admission (one turn per device).</summary>
    public Task<T> Run<T>(AnalysisIoDevices devices, Func<CancellationToken, T> work, CancellationToken ct = default)
        => AnalysisIo.Run(this, devices, work, ct);

    public Task<T> RunAsync<T>(AnalysisIoDevices devices, Func<T> work, CancellationToken ct = default)
        => AnalysisIo.Run(this, devices, _ => work(), ct);

    /// <summary>Closes an analysis scratch owner on its device's worker.</summary>
    internal Task ReleaseScratchAsync(AnalysisIoDevices devices, IAnalysisScratchOwned scratch)
        => AnalysisIo.ReleaseScratchAsync(this, devices, scratch);

    /// <summary>
    /// Builds an artifact while holding the working-set device's single stream: one build at a
    /// time writes there. The build is told whether it runs as that single stream.
    /// </summary>
    public async Task<T> RunArtifactAsync<T>(Func<bool, Task<T>> build, CancellationToken ct = default)
    {
        if (WorkingSetDevice is null) return await build(false).ConfigureAwait(false);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, StoppingToken);
        await _artifactTurn.WaitAsync(linked.Token).ConfigureAwait(false);
        try { return await build(true).ConfigureAwait(false); }
        finally { _artifactTurn.Release(); }
    }

    /// <summary>
    /// While the returned handle is held, the current worker's call also counts as work on
    /// <paramref name="devices"/>, so a hang there marks those devices too.
    /// </summary>
    public IDisposable ObserveActualDevices(IEnumerable<string> devices)
    {
        var job = _current;
        if (job is null) return Release.None;
        var added = devices.Where(key => !string.Equals(key, job.Device, StringComparison.OrdinalIgnoreCase)).ToArray();
        lock (job.Extra) job.Extra.AddRange(added);
        return new Release(() => { lock (job.Extra) foreach (var key in added) job.Extra.Remove(key); });
    }

    /// <summary>
    /// The current call waits for the user (a system prompt) until the handle is disposed; the
    /// wait does not count towards the hang limit. Null off a device worker.
    /// </summary>
    public static IDisposable? AwaitingUser()
    {
        var job = _current;
        if (job is null) return null;
        Interlocked.Increment(ref job.UserWaits);
        return new Release(() =>
        {
            // The wait for the user counts as progress: the hang clock starts again.
            Volatile.Write(ref job.Progress, Environment.TickCount64);
            Interlocked.Decrement(ref job.UserWaits);
        });
    }

    /// <summary>
    /// The current call made progress, so its device is answering. <paramref name="oldestStart"/>,
    /// when given, is the <see cref="Environment.TickCount64"/> start of the oldest call still
    /// running inside it; null means none is.
    /// </summary>
    public static void CallProgressed(long? oldestStart = null)
    {
        var job = _current;
        if (job is null) return;
        Volatile.Write(ref job.Progress, oldestStart ?? Environment.TickCount64);
    }

    /// <summary>The current worker ends after its call; a fresh thread takes the device's next work.</summary>
    public static void RetireCurrentWorker()
    {
        if (_current is not null) _retire = true;
    }

    private Task<T> Enqueue<T>(string device, IoPriority priority, Func<CancellationToken, T> work, CancellationToken ct, bool owned)
    {
        ArgumentException.ThrowIfNullOrEmpty(device);
        ArgumentNullException.ThrowIfNull(work);
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (ct.IsCancellationRequested) { completion.SetCanceled(ct); return completion.Task; }
        var job = new Job(device);
        job.Execute = () =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, StoppingToken);
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                var result = work(linked.Token);
                if (owned && linked.IsCancellationRequested)
                {
                    (result as IDisposable)?.Dispose();
                    completion.TrySetCanceled(linked.Token);
                }
                else completion.TrySetResult(result);
            }
            catch (OperationCanceledException canceled) when (linked.IsCancellationRequested)
            {
                completion.TrySetCanceled(canceled.CancellationToken);
            }
            catch (Exception failure) { completion.TrySetException(failure); }
        };
        job.Cancel = () => completion.TrySetCanceled(ct.IsCancellationRequested ? ct : StoppingToken);
        lock (_gate)
        {
            if (_stopped) { completion.SetCanceled(StoppingToken); return completion.Task; }
            if (!_lanes.TryGetValue(device, out var lane)) _lanes.Add(device, lane = new Lane(device));
            lane.Queue.Enqueue(job, ((int)priority, lane.Sequence++));
            StartWorkers();
            Monitor.PulseAll(_gate);
        }
        // Queued work whose token is cancelled leaves at once; the worker skips it.
        if (ct.CanBeCanceled)
            job.Registration = ct.Register(() => { if (Interlocked.Exchange(ref job.State, 2) == 0) job.Cancel(); });
        return completion.Task;
    }

    /// <summary>
    /// Starts workers for lanes whose queued work outnumbers their free workers. A hung worker
    /// does not count against its device's limit, so the device's other work goes on. Caller
    /// holds the gate.
    /// </summary>
    private void StartWorkers()
    {
        foreach (var lane in _lanes.Values)
            while (lane.Queue.Count > lane.Workers - lane.Running && lane.Workers - lane.Hung < _workersPerDevice
                   && _workers < _maxWorkers)
            {
                lane.Workers++;
                _workers++;
                new Thread(() => Work(lane)) { IsBackground = true, Name = "LanteZo I/O " + lane.Device }.Start();
            }
    }

    private void Work(Lane lane)
    {
        try
        {
            while (true)
            {
                Job? job;
                lock (_gate)
                {
                    // An idle worker takes its device's next call if it comes soon, so calls made one
                    // after another (one per record) do not each start a thread. It waits only while
                    // the worker limit leaves room, so another device's work never waits for it.
                    while (!_stopped && !_retire && lane.Queue.Count == 0 && _workers < _maxWorkers && Monitor.Wait(_gate, IdleLimit)) { }
                    if (_stopped || _retire || !lane.Queue.TryDequeue(out job, out _))
                    {
                        lane.Workers--;
                        _workers--;
                        if (!_stopped) StartWorkers();
                        return;
                    }
                    lane.Running++;
                }
                if (Interlocked.Exchange(ref job.State, 1) != 0) { lock (_gate) lane.Running--; continue; }
                job.Registration.Dispose();
                job.Progress = Environment.TickCount64;
                lock (_gate) lane.Active.Add(job);
                _current = job;
                try { job.Execute!(); }
                finally
                {
                    _current = null;
                    lock (_gate)
                    {
                        lane.Running--;
                        lane.Active.Remove(job);
                    }
                    Watch();
                }
            }
        }
        finally { _retire = false; }
    }

    /// <summary>Compares each device's running calls with the hang limit and reports health changes.</summary>
    private void Watch()
    {
        List<(string Device, DeviceHealth Health)> changes = [];
        lock (_gate)
        {
            if (_stopped) return;
            var now = Environment.TickCount64;
            var hung = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lane in _lanes.Values)
            {
                lane.Hung = 0;
                foreach (var job in lane.Active)
                {
                    if (Volatile.Read(ref job.UserWaits) > 0 || now - Volatile.Read(ref job.Progress) < HangLimit.TotalMilliseconds) continue;
                    lane.Hung++;
                    hung.Add(job.Device);
                    lock (job.Extra) hung.UnionWith(job.Extra);
                }
            }
            foreach (var key in _health.Keys.Where(key => !hung.Contains(key)).ToList())
            {
                _health.Remove(key);
                changes.Add((key, DeviceHealth.Responsive));
            }
            foreach (var key in hung)
                if (_health.TryAdd(key, DeviceHealth.NotResponding)) changes.Add((key, DeviceHealth.NotResponding));
            // A lane whose workers hang gets another worker (within the limits) for its queued work.
            if (hung.Count > 0) StartWorkers();
            foreach (var lane in _lanes.Where(pair => pair.Value.Workers == 0 && pair.Value.Queue.Count == 0).Select(pair => pair.Key).ToList())
                _lanes.Remove(lane);
        }
        foreach (var (device, health) in changes) Raise(device, health);
    }

    private void Raise(string device, DeviceHealth health)
    {
        var handlers = HealthChanged;
        if (handlers is null) return;
        if (_owner is null || _owner.CheckAccess()) handlers(device, health);
        else _owner.Post(() => handlers(device, health));
    }

    /// <summary>Stops taking work: queued work is cancelled and running work sees <see cref="StoppingToken"/>.</summary>
    public void Dispose()
    {
        List<Job> dropped = [];
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            Monitor.PulseAll(_gate);
            foreach (var lane in _lanes.Values)
                while (lane.Queue.TryDequeue(out var job, out _)) dropped.Add(job);
        }
        _watchdog.Dispose();
        _stopping.Cancel();
        foreach (var job in dropped)
            if (Interlocked.Exchange(ref job.State, 2) == 0) { job.Registration.Dispose(); job.Cancel!(); }
    }

    private sealed class Lane(string device)
    {
        public readonly string Device = device;
        public readonly PriorityQueue<Job, (int Priority, long Sequence)> Queue = new();
        public readonly List<Job> Active = [];
        public long Sequence;
        public int Workers, Running, Hung;
    }

    private sealed class Job(string device)
    {
        public readonly string Device = device;
        public readonly List<string> Extra = [];
        public Action? Execute, Cancel;
        public CancellationTokenRegistration Registration;
        /// <summary>0 queued, 1 taken by a worker, 2 cancelled before it ran.</summary>
        public int State;
        public int UserWaits;
        public long Progress;
    }

    private sealed class Release(Action release) : IDisposable
    {
        public static readonly IDisposable None = new Release(() => { });
        private Action? _release = release;
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}

/// <summary>The end of a device call: its result, or the failure that ended it.</summary>
public readonly record struct IoOutcome<T>(T? Result, Exception? Error);

/*
 * Gates analysis I/O: a caller first takes one of IoRequests global slots, then a one-at-a-time
 * turn for each device key, and the work then runs on the scheduler's worker for the primary key.
 * Normal work is refused when any key is NotResponding or AnalysisAdmission reports a refusal,
 * while release paths skip both checks. Release paths go through CloseCore and report every
 * failure as AnalysisCloseUnconfirmedException. A close whose task is cancelled because the owning
 * scheduler stopped reruns on the serial CloseWorker while still holding its admission.
 * AnalysisIoDevices supplies the key set and AnalysisLimits holds the numeric ceilings.
 */
using System.Collections.Concurrent;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// The only Analysis-owned ingress to a bounded Core worker, enforcing the 8-request global
/// limit and one turn per device key, and refusing new work on a device that is not responding.
/// Backend ownership is released on the device's worker, falling back to a dedicated close
/// worker when the owning scheduler has stopped.
/// </summary>
public static class AnalysisIo
{
  /// <summary>
  /// Both counts equal IoRequests (8), so at most eight admitted operations across all devices
  /// exist at once; each Admission returns its slot exactly once.
  /// </summary>
  static readonly SemaphoreSlim Requests = new(AnalysisLimits.IoRequests, AnalysisLimits.IoRequests);
  /// <summary>
  /// Guards Devices and every Device.References count, so creating, counting and removing an entry
  /// happen as one step.
  /// </summary>
  static readonly object Gate = new();
  /// <summary>
  /// Case-insensitive to match AnalysisIoDevices, so "C:" and "c:" share one turn; entries are
  /// reference-counted and removed when the last holder or waiter leaves.
  /// </summary>
  static readonly Dictionary<string, Device> Devices = new(StringComparer.OrdinalIgnoreCase);
  public static Task<T> Run<T>(DeviceIoScheduler scheduler, AnalysisIoDevices device,
    Func<CancellationToken, T> work, CancellationToken cancellation = default)
  {
    return RunCore(scheduler, device, work, cancellation, false);
  }

  public static Task ReleaseAsync(DeviceIoScheduler scheduler, IAnalysisBackend source)
  {
    ArgumentNullException.ThrowIfNull(source);
    // The key is read through a delegate inside CloseCore's try, so an IoDeviceKey getter that
    // throws is also reported as unconfirmed.
    return CloseCore(scheduler, () => source.IoDeviceKey, source.Dispose);
  }

  public static Task ReleaseAsync(DeviceIoScheduler scheduler, AnalysisIoDevices device, AnalysisPrivateDirectory directory)
  {
    ArgumentNullException.ThrowIfNull(directory);
    return CloseCore(scheduler, () => device, directory.Dispose);
  }

  internal static Task ReleaseScratchAsync(DeviceIoScheduler scheduler,
    AnalysisIoDevices device, IAnalysisScratchOwned source)
  {
    return CloseCore(scheduler, () => device, source.Dispose);
  }

  internal static Task ReleaseContentAsync(DeviceIoScheduler scheduler,
    AnalysisIoDevices device, IAnalysisBoundContent source)
  {
    return CloseCore(scheduler, () => device, source.Dispose);
  }

  /// <summary>
  /// Removes a private maintenance record that a finished step left behind. An absent record is
  /// already in the wanted state.
  /// </summary>
  internal static bool RemoveStaleMaintenanceRecordIfPresent(AnalysisPrivateDirectory directory, string name)
  {
    // Entries are matched ordinally and listed without cancellation; an absent name returns false
    // without opening anything.
    if (!directory.Entries(CancellationToken.None).Contains(name, StringComparer.Ordinal)) return false;
    // The record is disposed even when RemoveOwned throws.
    using var record = directory.OpenMaintenance(name);
    record.RemoveOwned();
    return true;
  }
  /// <summary>
  /// Synchronous counterpart of CloseCore for code already running on a worker; any Dispose
  /// exception is rethrown as unconfirmed.
  /// </summary>
  internal static void CloseOnWorker(IDisposable source)
  {
    // Only native close confirms release; exceptions stay unconfirmed for retry.
    try { source.Dispose(); }
    catch (Exception error) { throw AnalysisCloseUnconfirmedException.From(error); }
  }

  /// <summary>
  /// Uses releaseOnly and CancellationToken.None, so a close can't be cancelled by a caller or
  /// refused for device health. Admission, scheduling and close failures all surface as
  /// unconfirmed.
  /// </summary>
  static async Task CloseCore(DeviceIoScheduler scheduler,
    Func<AnalysisIoDevices> devices, Action close)
  {
    try
    {
      await RunCore(scheduler, devices(), _ =>
      {
        // The callback cannot confirm completion if the native close itself throws.
        try { close(); return true; }
        catch (Exception error) { throw AnalysisCloseUnconfirmedException.From(error); }
      },
      CancellationToken.None, true).ConfigureAwait(false);
    }
    catch (Exception error) { throw AnalysisCloseUnconfirmedException.From(error); }
  }

  public static IAsyncDisposable OwnCursor(DeviceIoScheduler scheduler, AnalysisIoDevices device,
    IEnumerator<AnalysisEntry> cursor)
  {
    // The Cursor takes ownership of the enumerator, and disposing it closes the enumerator through
    // CloseCore on the device's worker.
    return new Cursor(scheduler, device, cursor);
  }

  static async Task<T> RunCore<T>(DeviceIoScheduler scheduler, AnalysisIoDevices device,
    Func<CancellationToken, T> work, CancellationToken cancellation, bool releaseOnly)
  {
    ArgumentNullException.ThrowIfNull(scheduler);
    ArgumentNullException.ThrowIfNull(work);
    ArgumentNullException.ThrowIfNull(device);
    // This early check fails before any slot is taken, so an unresponsive device doesn't consume
    // one of the eight requests.
    if (!releaseOnly && device.Keys.Any(key =>
      scheduler.GetHealth(key) == DeviceHealth.NotResponding))
      throw new AnalysisDeviceUnavailableException();
    // Both Execute's finally and the outer finally dispose this; Admission ignores the second
    // call, and the first one to run frees the turns.
    var admission = await Admit(device, cancellation).ConfigureAwait(false);

    T Execute(DeviceIoScheduler actualScheduler)
    {
      // Releasing inside Execute frees the device turns as soon as the work ends on the worker,
      // before the awaiting caller resumes.
      try
      {
        // These checks repeat because health, admission policy or the token may have changed while
        // the call waited for turns and for the worker.
        cancellation.ThrowIfCancellationRequested();
        if (!releaseOnly && device.Keys.Any(key =>
          scheduler.GetHealth(key) == DeviceHealth.NotResponding))
          throw new AnalysisDeviceUnavailableException();
        if (!releaseOnly)
        {
          var refusal = AnalysisAdmission.Refusal();
          if (refusal != null) throw new InvalidOperationException(refusal);
        }
        // The observation scope covers only the work call and ends before the admission is
        // released.
        using var observe = actualScheduler.ObserveActualDevices(device.Keys);
        return work(cancellation);
      }
      finally { admission.Dispose(); }
    }

    try
    {
      // Only the primary key picks the worker; the caller's token is not given to the scheduler
      // and is checked inside Execute instead.
      var task = scheduler.Run(device.Primary, IoPriority.Background, _ => Execute(scheduler),
        CancellationToken.None);
      // The fallback applies only to a release that the stopped scheduler cancelled before Execute
      // ran, so the admission is still held and Execute, when it runs on CloseWorker, disposes it.
      try { return await task.ConfigureAwait(false); }
      catch (OperationCanceledException) when (releaseOnly && task.IsCanceled
        && scheduler.IsStopped)
      {
        // Dispose has been shed, but the admitted closer still owns the non-null native source.
        return await CloseWorker.Scheduler.Run("analysis-owned-handle-release", IoPriority.Background,
          _ => Execute(CloseWorker.Scheduler),
          CancellationToken.None).ConfigureAwait(false);
      }
    }
    finally { admission.Dispose(); }
  }

  /// <summary>
  /// The global slot is taken before the try, so a cancelled wait there owns nothing. Turns follow
  /// Keys order, which is sorted, so ("B","a") and ("a","B") both wait on "a" first and can't hold
  /// each other's second key.
  /// </summary>
  static async Task<IDisposable> Admit(AnalysisIoDevices keys, CancellationToken cancellation)
  {
    await Requests.WaitAsync(cancellation).ConfigureAwait(false);
    var acquired = new List<(string Key, Device Device)>(keys.Keys.Length);
    try
    {
      foreach (var key in keys.Keys)
      {
        Device? state;
        lock (Gate)
        {
          // The reference is counted before waiting, so Forget can't dispose a semaphore that this
          // call is about to wait on.
          if (!Devices.TryGetValue(key, out state)) Devices.Add(key, state = new Device());
          state.References++;
        }
        // This turn was never acquired, so only its reference is dropped; turns acquired earlier
        // are released by the outer catch.
        try { await state.Turn.WaitAsync(cancellation).ConfigureAwait(false); }
        catch { Forget(key, state); throw; }
        acquired.Add((key, state));
      }
      return new Admission(acquired);
    }
    catch
    {
      // Releases the turns acquired so far in reverse order, plus the global slot.
      new Admission(acquired).Dispose();
      throw;
    }
  }

  /// <summary>
  /// Example: two operations on "a" give References 2; the first to finish leaves 1 and keeps the
  /// entry, and the second removes it and disposes the semaphore.
  /// </summary>
  static void Forget(string key, Device device)
  {
    lock (Gate)
    {
      if (--device.References != 0) return;
      Devices.Remove(key);
      device.Turn.Dispose();
    }
  }

  sealed class Device
  {
    /// <summary>
    /// Changed only under Gate.
    /// </summary>
    public int References;
    public readonly SemaphoreSlim Turn = new(1, 1);
  }

  sealed class Cursor : IAsyncDisposable
  {
    readonly DeviceIoScheduler scheduler;
    readonly AnalysisIoDevices device;
    IEnumerator<AnalysisEntry>? _cursor;
    public Cursor(DeviceIoScheduler scheduler, AnalysisIoDevices device,
      IEnumerator<AnalysisEntry> cursor)
    {
      this.scheduler = scheduler;
      this.device = device;
      _cursor = cursor;
    }

    public ValueTask DisposeAsync()
    {
      // The exchange lets exactly one DisposeAsync close the enumerator; later calls complete
      // immediately.
      var cursor = Interlocked.Exchange(ref _cursor, null);
      return cursor == null ? ValueTask.CompletedTask : new ValueTask(CloseCore(
        scheduler, () => device, cursor.Dispose));
    }
  }

  static class CloseWorker
  {
    // Finalization confirmation is serial and cannot be shed by a stopping owner scheduler.
    internal static readonly DeviceIoScheduler Scheduler = new(null, 1, 1);
  }

  sealed class Admission(List<(string Key, Device Device)> acquired) : IDisposable
  {
    /// <summary>
    /// Set once through Interlocked.Exchange so concurrent or repeated Dispose calls release
    /// nothing twice.
    /// </summary>
    int _released;
    public void Dispose()
    {
      if (Interlocked.Exchange(ref _released, 1) != 0) return;
      for (var i = acquired.Count - 1; i >= 0; i--)
      {
        var part = acquired[i];
        // Released before Forget because Forget may dispose this semaphore when the count reaches
        // zero.
        part.Device.Turn.Release();
        Forget(part.Key, part.Device);
      }
      // The global slot goes last, after every device turn is free.
      Requests.Release();
    }
  }
}

/// <summary>Disposes an owned source through the confirmed worker close.</summary>
internal readonly struct AnalysisWorkerClose : IDisposable
{
  readonly IDisposable _source;

  public AnalysisWorkerClose(IDisposable source)
  {
    _source = source;
  }

  /// <summary>
  /// There is no once-guard, so disposing the same value twice calls the source's Dispose twice.
  /// </summary>
  public void Dispose()
  {
    AnalysisIo.CloseOnWorker(_source);
  }
}

/// <summary>One to two immutable provider device keys owned by an Analysis operation.</summary>
public sealed class AnalysisIoDevices
{
  public string Primary { get; }

  /// <summary>
  /// One key, or two distinct keys sorted case-insensitively; this order is the admission order.
  /// </summary>
  internal System.Collections.Immutable.ImmutableArray<string> Keys { get; }

  public AnalysisIoDevices(string primary, string? related = null)
  {
    Validate(primary);
    if (related != null) Validate(related);
    Primary = primary;
    // A related key equal to the primary ignoring case collapses to one key, e.g. ("Disk","disk")
    // gives ["Disk"].
    Keys = related == null || string.Equals(primary, related, StringComparison.OrdinalIgnoreCase)
      ? [primary]
      : [.. new[] { primary, related }.Order(StringComparer.OrdinalIgnoreCase)];
  }

  internal bool Contains(string key)
  {
    return Keys.Contains(key, StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Returns this when the key is already present and a new two-key instance when there was one
  /// key; a third distinct key throws.
  /// </summary>
  internal AnalysisIoDevices Include(string key)
  {
    Validate(key);
    if (Contains(key)) return this;
    if (Keys.Length != 1)
      throw new NotSupportedException(
        "This operation would require more than two captured devices.");
    return new AnalysisIoDevices(Primary, key);
  }

  static void Validate(string key)
  {
    // Rejects null, empty or whitespace-only keys and keys longer than 1024 characters.
    if (string.IsNullOrWhiteSpace(key) || key.Length > 1024)
      throw new ArgumentException("A bounded provider device key is required.", nameof(key));
  }

  /// <summary>
  /// Lets a plain key string act as a single-key set; a null string throws ArgumentException from
  /// Validate.
  /// </summary>
  public static implicit operator AnalysisIoDevices(string key) => new(key);
}

/// <summary>
/// One current-device-health exception. Its type makes recognized unavailable state
/// distinct from worker saturation while retaining retryable transient semantics.
/// </summary>
public sealed class AnalysisDeviceUnavailableException : IOException
{
  public AnalysisDeviceUnavailableException() : base(
    "The device is not responding. Wait until it responds before starting new analysis work there.") { }
}

/// <summary>
/// Carries the limit that was exceeded so callers can report it.
/// </summary>
internal sealed class AnalysisInventoryWriteLimitException : IOException
{
  public AnalysisInventoryWriteLimitException(long maximumBytes) : base(
    "The complete inventory exceeds the configured byte limit. Existing inventories were kept.")
  {
    MaximumBytes = maximumBytes;
  }

  internal long MaximumBytes { get; }
}

/// <summary>All documented analysis-owned ceilings. Raw/locator limits are byte counts.</summary>
public static class AnalysisLimits
{
  /// <summary>
  /// IoRequests sizes the global Requests semaphore in AnalysisIo; byte limits match the policy
  /// map, e.g. RawNameBytes 64 * 1024 = 65,536.
  /// </summary>
  public const int Roots = 32, Sessions = 8, ActiveScans = 2, IoRequests = 8, NativeHandles = 128,
    NavigationHistory = 128, SnapshotConsumers = 8, Observations = 10_000_000, Depth = 256,
    RawNameBytes = 64 * 1024, LocatorBytes = 256 * 1024, GroupRows = 10_000_002,
    GroupOrderRows = 50_000_010, GroupGeometryRows = 30_020_002,
    BatchRecords = 512, BatchBytes = 256 * 1024, PendingBytes = 8 * 1024 * 1024,
    ChartLeaves = 5_000, Issues = 10_000, Components = 256, QueryBytes = 8 * 1024,
    QueryTerms = 128, QueryDepth = 16, RecordBytes = 1024 * 1024, JsonDepth = 16,
    RecordProperties = 128, InventoryRecords = 50_000_000, ReviewPaths = 100_000,
    ReviewLocatorBytes = 32 * 1024 * 1024;
  /// <summary>A marked selection is a review set: it holds at most ReviewPaths ids and ReviewLocatorBytes of locators.</summary>
  public const int MaximumMarkedSelection = ReviewPaths, MaximumSelectionLocatorBytes = ReviewLocatorBytes;
  /// <summary>
  /// These are long because 4L * 1024 * 1024 * 1024 = 4,294,967,296, which exceeds int.MaxValue.
  /// </summary>
  public const long MemoryBytes = 256L * 1024 * 1024, ScratchBytes = 4L * 1024 * 1024 * 1024,
    ProfileScratchBytes = 8L * 1024 * 1024 * 1024, InventoryBytes = 8L * 1024 * 1024 * 1024;
  // Product batch limits are 512 records and 256 KiB of pack data, with 8 MiB hard
  // pending ingress.
  public static System.Collections.Immutable.ImmutableSortedDictionary<string, ulong>
    EffectivePolicy { get; } = System.Collections.Immutable.ImmutableSortedDictionary.ToImmutableSortedDictionary<string, ulong>(new Dictionary<string, ulong>(StringComparer.Ordinal)
    {
      ["roots"] = 32, ["observations"] = 10_000_000, ["depth"] = 256, ["rawNameBytes"] = 65_536,
      ["locatorBytes"] = 262_144, ["batchRecords"] = 512, ["batchBytes"] = 262_144,
      ["pendingBytes"] = 8 * 1024 * 1024,
      ["producerWorkingBytesPerScan"] = 2 * 1024 * 1024,
      ["pendingTraversalBytes"] = 2 * 1024 * 1024,
      ["pendingCaptureBytes"] = 2 * 1024 * 1024,
      ["sourceWitnessBytes"] = 1024 * 1024,
      ["memoryBytes"] = 256 * 1024 * 1024, ["scratchBytes"] = 4L * 1024 * 1024 * 1024,
      ["profileScratchBytes"] = 8L * 1024 * 1024 * 1024,
      ["nativeHandles"] = 128, ["ioRequests"] = 8, ["activeScans"] = 2,
      ["issues"] = 10_000, ["components"] = 256,
    }, StringComparer.Ordinal);
}

/*
 * Tracks bytes reserved for one profile, rounded up to 256 MiB units, and backs those units with a
 * capacity owner: a file-based owner when a private directory is given, a Unix owner elsewhere off
 * Windows, or on Windows up to 32 named mutexes, one per unit. Every change to an owner runs on
 * one dedicated background thread: Invoke posts a closure to a one-slot queue and blocks until the
 * worker has run it. TryReserve and Release hold _gate across that wait, so _bytes and the held
 * units change together. Lifetime is reference-counted across the owner and Borrow retentions, and
 * the last release closes every owner and then the directory on the worker. A coordination error
 * is kept in _failure and blocks any further growth, and a close that fails leaves the instance
 * quarantined.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Elastic ownership capacity, in 256 MiB units, for a private analysis store profile.
/// Capacity is held through a private file, a Unix lock or a set of named mutexes.
/// </summary>
public sealed class AnalysisProfileQuota : IDisposable
{
    /// <summary>
    /// One unit of capacity; Units rounds every byte total up to whole units, and the 8 GiB ceiling
    /// in TryReserve is exactly Slots of them (32 × 256 MiB).
    /// </summary>
    public const long QuantumBytes = 256L * 1024 * 1024;
    private const int Slots = 32;
    /// <summary>
    /// Process-wide count of live worker threads; the constructor refuses a ninth, and the count
    /// drops only when a worker thread actually exits.
    /// </summary>
    private static int s_workers;
    private readonly object _gate = new();
    /// <summary>
    /// Holds at most one pending command; callers already serialize through _gate, so the queue
    /// only carries each closure from the calling thread to the worker.
    /// </summary>
    private readonly BlockingCollection<Action> _commands = new(1);
    private readonly Thread _thread;
    private readonly string _name;
    private readonly Func<string, AnalysisNativeMutex> _mutexFactory;
    /// <summary>
    /// Windows slots: a non-null entry is one held unit, so the number of non-null entries is the
    /// unit count.
    /// </summary>
    private readonly AnalysisNativeMutex?[] _held = new AnalysisNativeMutex?[Slots];
    /// <summary>
    /// Remembers a slot whose mutex failed to dispose, so Retire never disposes it again and keeps
    /// reporting that close as unconfirmed.
    /// </summary>
    private readonly Exception?[] _retireFailures = new Exception?[Slots];
    private AnalysisUnixProfileCapacity? _unix;
    private readonly AnalysisPrivateDirectory? _directory;
    private readonly Guid _profile;
    private AnalysisFileProfileCapacity? _files;
    private long _bytes;
    /// <summary>
    /// Starts at 1 for the owner; each Borrow adds one, and the ReleaseOwner that brings it to zero
    /// closes everything.
    /// </summary>
    private int _references = 1;
    private bool _disposed;
    private bool _ownerClosed;
    /// <summary>
    /// Sticky: once set, Grow refuses every further growth for the life of this instance.
    /// </summary>
    private Exception? _failure;

    /// <summary>
    /// No directory and the default mutex factory, so capacity comes from the Unix owner or, on
    /// Windows, from named mutexes.
    /// </summary>
    internal static AnalysisProfileQuota Open(Guid privateProfileId)
    {
        if (privateProfileId == Guid.Empty)
        {
            throw new ArgumentException("A private profile ID is required.", nameof(privateProfileId));
        }

        var refusal = AnalysisAdmission.Refusal();
        if (refusal is not null)
        {
            throw new InvalidOperationException(refusal);
        }

        return new AnalysisProfileQuota(privateProfileId);
    }

    /// <summary>Open a persistent private ownership file in store-private storage.</summary>
    public static AnalysisProfileQuota Open(Guid privateProfileId, AnalysisPrivateDirectory directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        if (privateProfileId == Guid.Empty)
        {
            throw new ArgumentException("A private profile ID is required.", nameof(privateProfileId));
        }

        var refusal = AnalysisAdmission.Refusal();
        if (refusal is not null)
        {
            throw new InvalidOperationException(refusal);
        }

        return new AnalysisProfileQuota(privateProfileId, directory);
    }

    /// <summary>
    /// Lets the caller supply how each Windows slot mutex is created; the named argument keeps the
    /// directory null.
    /// </summary>
    internal static AnalysisProfileQuota Open(Guid profile, Func<string, AnalysisNativeMutex> mutexFactory)
    {
        if (profile == Guid.Empty)
        {
            throw new ArgumentException("A private profile ID is required.", nameof(profile));
        }

        var refusal = AnalysisAdmission.Refusal();
        if (refusal is not null)
        {
            throw new InvalidOperationException(refusal);
        }

        return new AnalysisProfileQuota(profile, mutexFactory: mutexFactory);
    }
    private AnalysisProfileQuota(
        Guid profile,
        AnalysisPrivateDirectory? directory = null,
        Func<string, AnalysisNativeMutex>? mutexFactory = null)
    {
        _profile = profile;
        _directory = directory;
        _mutexFactory = mutexFactory ?? (name => new AnalysisNativeMutex(name));
        // A SHA-256 of the ID's 32-digit hex form, so every quota opened for the same profile ID
        // derives the same mutex and Unix capacity names.
        _name = "LanteZo.AnalysisQuota.v1." + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.ASCII.GetBytes(profile.ToString("N"))));
        // A worker place is taken before the thread exists; on refusal the increment is undone and
        // the queue disposed, because this instance is never returned.
        if (Interlocked.Increment(ref s_workers) > 8)
        {
            Interlocked.Decrement(ref s_workers);
            _commands.Dispose();
            throw new IOException("Eight profile quota owners are still active. Wait for an analysis to close.");
        }
        try
        {
            _thread = new Thread(Work)
            {
                IsBackground = true,
                Name = "LanteZo analysis quota"
            };
            _thread.Start();
        }
        catch
        {
            Interlocked.Decrement(ref s_workers);
            _commands.Dispose();
            throw;
        }
    }

    internal long ReservedBytes { get { lock (_gate) { return _bytes; } } }
    internal bool WorkerAlive => _thread.IsAlive;
    internal static int ActiveWorkers => Volatile.Read(ref s_workers);
    /// <summary>
    /// Units actually held by the active owner: the file owner, else the Unix owner, else the count
    /// of held mutexes, times 256 MiB.
    /// </summary>
    internal long CapacityBytes { get { lock (_gate) { return (_files?.Units ?? _unix?.Units ?? _held.Count(item => item is not null)) * (long)QuantumBytes; } } }

    /// <summary>Retain ownership beyond the owner's own disposal.</summary>
    internal IDisposable Borrow()
    {
        // Refused once the owner has disposed, so a retention can only extend a live ownership;
        // the cap of 9 allows the owner plus eight retentions.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ownerClosed, this);
            if (_references >= 9)
            {
                throw new IOException("The profile quota retention limit was reached.");
            }
            var retention = new Retention(this);
            _references++;
            return retention;
        }
    }

    internal bool TryReserve(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Caps the total reservation at 8 GiB; subtracting from the limit instead of adding
            // keeps huge requests from overflowing. Example: with 300 MiB held, asking 100 MiB
            // gives next = 400 MiB, which Grow needs as 2 units.
            if (bytes > 8L * 1024 * 1024 * 1024 - _bytes)
            {
                return false;
            }
            var next = _bytes + bytes;
            try
            {
                // Grow runs on the worker while this thread holds _gate and waits, so nothing run
                // through Invoke may take _gate. _bytes moves only after the owner confirms the
                // units.
                if (Invoke(() => Grow(Units(next))))
                {
                    _bytes = next;
                    return true;
                }
                return false;
            }
            catch (Exception error) when (AnalysisCloseUnconfirmedException.IsPresent(error))
            {
                // A close that could not be confirmed becomes sticky and is rethrown in its own
                // wrapper.
                _failure ??= error;
                throw AnalysisCloseUnconfirmedException.From(error);
            }
            catch (Exception error) when (error is WaitHandleCannotBeOpenedException or UnauthorizedAccessException
                or EntryPointNotFoundException or DllNotFoundException or PlatformNotSupportedException)
            {
                // Platform and handle failures surface as IOException with the original HResult;
                // only directory mode makes them sticky.
                if (_directory != null) _failure ??= error;
                throw new IOException("Private profile capacity coordination is unavailable.", error.HResult);
            }
            catch (Exception error) when (_directory != null)
            {
                // In directory mode any other error also stops further growth; without a directory
                // this filter does not match and such errors propagate unchanged.
                _failure ??= error;
                throw new IOException(
                    "Private profile capacity coordination is unavailable. Existing data was preserved.",
                    error.HResult);
            }
        }
    }

    internal void Release(long bytes)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Rejects negatives and amounts above what is reserved, so _bytes never drops below
            // zero.
            if (bytes < 0 || bytes > _bytes)
            {
                throw new InvalidOperationException("The capacity reservation does not belong to this profile owner.");
            }
            var next = _bytes - bytes;
            try
            {
                // The lambda returns true only to fit Invoke's Func<T> shape; _bytes is lowered
                // only after Shrink succeeds, and any failure becomes sticky.
                Invoke(() =>
                {
                    Shrink(Units(next));
                    return true;
                });
            }
            catch (Exception error)
            {
                _failure ??= error;
                throw;
            }
            _bytes = next;
        }
    }

    /// <summary>
    /// Ceiling division: 0 bytes is 0 units, 1 byte or exactly 256 MiB is 1 unit, 256 MiB + 1 byte
    /// is 2; checked throws if the count overflows int.
    /// </summary>
    private static int Units(long bytes) => checked((int)((bytes + QuantumBytes - 1) / QuantumBytes));

    private bool Grow(int required)
    {
        // Admission and the sticky failure are checked again on the worker, so a refusal that
        // arises after Open still blocks growth.
        var refusal = AnalysisAdmission.Refusal();
        if (refusal is not null)
        {
            throw new InvalidOperationException(refusal);
        }
        if (_failure is not null)
        {
            throw new IOException("Profile capacity ownership could not be verified.", _failure);
        }
        if (_directory is not null)
        {
            // Owners are created lazily on first growth, and directory mode takes priority over
            // the platform choice.
            _files ??= new AnalysisFileProfileCapacity(_directory, _profile);
            return _files.SetUnits(required);
        }
        if (!OperatingSystem.IsWindows())
        {
            _unix ??= new AnalysisUnixProfileCapacity(_name);
            return _unix.SetUnits(required);
        }
        var current = _held.Count(item => item is not null);
        // Only ever grows here; extra held mutexes stay until Shrink releases them.
        if (required <= current)
        {
            return true;
        }
        var fresh = new List<int>(required - current);
        try
        {
            // Scans upward from slot 0, skipping held slots, until enough new units are taken or
            // all 32 slots have been tried.
            for (var slot = 0; slot < Slots && current + fresh.Count < required; slot++)
            {
                if (_held[slot] is not null)
                {
                    continue;
                }
                AnalysisNativeMutex? mutex = _mutexFactory(_name + "." + slot);
                try
                {
                    // A mutex held elsewhere is skipped, and the finally disposes it because the
                    // local is still set.
                    if (!mutex.TryAcquire())
                    {
                        continue;
                    }
                    _held[slot] = mutex;
                    fresh.Add(slot);
                    // Clearing the local hands the mutex over to _held, so the finally does not
                    // dispose a mutex that is now held.
                    mutex = null;
                }
                finally
                {
                    mutex?.Dispose();
                }
            }
        }
        catch (Exception primary)
        {
            // Full cleanup is attempted before surfacing a coordination error; a retained mutex would otherwise
            // count as extra capacity for later growth.
            List<Exception>? failures = null;
            // Only slots taken in this call are retired and earlier units stay held; cleanup
            // errors are reported together with the original one.
            foreach (var slot in fresh)
            {
                try { Retire(slot); }
                catch (Exception error) { (failures ??= [primary]).Add(error); }
            }
            if (failures is not null)
            {
                throw new AggregateException(failures);
            }
            throw;
        }
        // Growth is all-or-nothing. Example: holding 2, needing 4 and finding only slot k free,
        // slot k is retired and false is returned with 2 units still held.
        if (current + fresh.Count == required)
        {
            return true;
        }
        Exception? cleanup = null;
        foreach (var slot in fresh)
        {
            try { Retire(slot); }
            catch (Exception error) { cleanup ??= error; }
        }
        if (cleanup is not null)
        {
            ExceptionDispatchInfo.Capture(cleanup).Throw();
        }
        return false;
    }

    private void Shrink(int required)
    {
        if (_directory is not null)
        {
            try
            {
                // _files is null only when nothing was ever grown, so there is nothing to release;
                // a refused release is made sticky.
                if (_files is not null && !_files.SetUnits(required))
                {
                    throw new IOException("Private profile capacity release was refused.");
                }
            }
            catch (Exception error)
            {
                _failure ??= error;
                throw;
            }
            return;
        }
        if (!OperatingSystem.IsWindows())
        {
            // A refused Unix release is not made sticky here, but the catch in Release records it.
            if (_unix is not null && !_unix.SetUnits(required))
            {
                throw new IOException("Profile capacity release was refused.");
            }
            return;
        }

        var current = _held.Count(item => item is not null);
        Exception? first = null;
        // Retires from the highest slot downward until the count reaches required, continuing past
        // failures; a slot that fails stays held and counted, and the first error is rethrown
        // after the loop.
        for (var slot = Slots - 1; slot >= 0 && current > required; slot--)
        {
            if (_held[slot] is null)
            {
                continue;
            }
            try
            {
                Retire(slot);
                current--;
            }
            catch (Exception error)
            {
                _failure ??= error;
                first ??= error;
            }
        }
        if (first is not null)
        {
            ExceptionDispatchInfo.Capture(first).Throw();
        }
    }

    private void Retire(int slot)
    {
        // A slot whose earlier disposal failed is never disposed a second time.
        if (_retireFailures[slot] is Exception failure)
        {
            throw AnalysisCloseUnconfirmedException.From(failure);
        }
        try
        {
            _held[slot]!.Dispose();
        }
        catch (Exception error)
        {
            _retireFailures[slot] = error;
            _failure ??= error;
            throw;
        }
        // Cleared only after a successful dispose, so a failed slot still counts as held capacity.
        _held[slot] = null;
    }

    private T Invoke<T>(Func<T> work)
    {
        // Runs work on the worker and blocks the caller until it finishes; the result or exception
        // comes back through the closure and is rethrown here with its original stack.
        T result = default!;
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        _commands.Add(() =>
        {
            try { result = work(); }
            catch (Exception caught) { error = caught; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error is not null)
        {
            ExceptionDispatchInfo.Capture(error).Throw();
        }
        return result;
    }

    private void Work()
    {
        try
        {
            // Runs commands one at a time until CompleteAdding is called and the queue has
            // drained.
            foreach (var command in _commands.GetConsumingEnumerable())
            {
                command();
            }
        }
        finally
        {
            // The worker's place in the limit of eight is freed only when this thread ends.
            Interlocked.Decrement(ref s_workers);
        }
    }
    public void Dispose()
    {
        // _ownerClosed flips once under the lock, so a repeat Dispose does nothing and Borrow
        // refuses from then on, even while retentions keep the quota open.
        lock (_gate)
        {
            if (_ownerClosed)
            {
                return;
            }
            _ownerClosed = true;
        }
        try
        {
            ReleaseOwner();
        }
        catch (Exception error)
        {
            // A failed close leaves the instance quarantined and reported as unconfirmed.
            AnalysisResourceQuarantine.Shared.Hold(this);
            throw AnalysisCloseUnconfirmedException.From(error);
        }
    }

    /// <summary>Closes the private directory handle only on the quota worker apartment.</summary>
    private void ReleaseOwner()
    {
        Exception? failure = null;
        lock (_gate)
        {
            // Only the last reference closes; an owner with live retentions just drops its own
            // count.
            if (--_references != 0)
            {
                return;
            }
            try
            {
                Invoke(() =>
                {
                    // Close all capacity owners before the original directory owner.
                    Exception? capacityFailure = null;
                    // Each owner is closed even when an earlier one failed, and only the first
                    // failure is kept.
                    if (_unix is not null)
                    {
                        try { _unix.Dispose(); _unix = null; }
                        catch (Exception error) { capacityFailure ??= error; }
                    }
                    if (_files is not null)
                    {
                        try { _files.Dispose(); _files = null; }
                        catch (Exception error) { capacityFailure ??= error; }
                    }
                    for (var slot = Slots - 1; slot >= 0; slot--)
                    {
                        if (_held[slot] is not null)
                        {
                            try { Retire(slot); }
                            catch (Exception error) { capacityFailure ??= error; }
                        }
                    }
                    // The private directory is closed last, and only when every capacity owner
                    // closed without error.
                    if (capacityFailure is null && _directory is not null)
                    {
                        try { AnalysisIo.CloseOnWorker(_directory); }
                        catch (Exception error) { capacityFailure = error; }
                    }
                    if (capacityFailure is not null)
                    {
                        ExceptionDispatchInfo.Capture(capacityFailure).Throw();
                    }
                    return true;
                });
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                // Marked disposed even on failure, so TryReserve and Release throw from now on.
                _disposed = true;
                // On success the queue is completed so the worker exits; on failure the queue
                // stays open, the worker keeps running and keeps its place in the limit, and the
                // instance is quarantined with the failure made sticky.
                if (failure is null)
                {
                    _bytes = 0;
                    _commands.CompleteAdding();
                }
                else
                {
                    _failure ??= failure;
                    AnalysisResourceQuarantine.Shared.Hold(this);
                }
            }
        }
        if (failure is null)
        {
            // Joined after leaving _gate; the worker drains and exits before its queue is
            // disposed.
            _thread.Join();
            _commands.Dispose();
        }
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Handed out by Borrow; each one holds one reference until it is disposed.
    /// </summary>
    private sealed class Retention(AnalysisProfileQuota owner) : IDisposable
    {
        private AnalysisProfileQuota? _owner = owner;

        public void Dispose()
        {
            // The exchange makes disposal one-shot, so a retention gives back its reference at
            // most once, even when disposed twice or from two threads.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null)
            {
                return;
            }
            try
            {
                owner.ReleaseOwner();
            }
            catch (Exception error)
            {
                AnalysisResourceQuarantine.Shared.Hold(owner);
                throw AnalysisCloseUnconfirmedException.From(error);
            }
        }
    }
}

/*
 * Runs at most one history-accounting scan at a time through a device I/O scheduler and publishes
 * the outcome as immutable StorageAccountingState snapshots. All mutable fields are guarded by
 * _gate. Start, Invalidate, Stop, interactive leases and Dispose update state under the lock, then
 * cancel any running scan and raise Changed outside it. A generation counter ties each scan to the
 * data it saw, and a result is kept only if its generation is still current and the scan was not
 * cancelled.
 */
using LanteZo.Core.Diagnostics;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Threading;

namespace LanteZo.App.Services;

/// <summary>An immutable, shutdown-stable view of one window’s optional accounting observation.</summary>
internal sealed record StorageAccountingState(
	bool Running,
	bool Stopping,
	bool UserStopped,
	bool Interactive,
	bool NeedsScan,
	StorageHistoryAccounting? Result,
	DateTime? ObservedUtc,
	string? Error);

/// <summary>
/// One backgroundable full-history scan per owned shell window, coordinated
/// with explicit verification work so progress remains attributable.
/// </summary>
internal sealed class StorageHistoryAccountingRunner : IDisposable
{
	private readonly DeviceIoScheduler io;
	private readonly string device;
	private readonly Func<CancellationToken, StorageHistoryAccounting> account;
	private readonly object _gate = new();
	private CancellationTokenSource? _stop;
	private Task? _work;
	private int _interactive;
	/// <summary>
	/// Invalidate increments _generation. _attempted holds the last generation whose scan finished
	/// uncancelled, with -1 meaning none, so NeedsScan stays true while the two differ.
	/// </summary>
	private long _generation;
	private long _attempted = -1;
	private bool _userStopped, _disposed;
	private StorageHistoryAccounting? _result;
	private DateTime? _observed;
	private string? _error;

	/// <summary>Raised from scheduler, thread-pool or interactive-transition context.</summary>
	internal event Action? Changed;

	public StorageHistoryAccountingRunner(
		DeviceIoScheduler io, string device, Func<CancellationToken, StorageHistoryAccounting> account)
	{
		this.io = io;
		this.device = device;
		this.account = account;
	}
	internal StorageAccountingState State
	{
		get
		{
			lock(_gate)
				return new(_work is not null, _stop?.IsCancellationRequested == true, _userStopped,
					_interactive > 0, _attempted != _generation, _result, _observed, _error);
		}
	}
	internal void Start()
	{
		CancellationTokenSource stop;
		TaskCompletionSource completion;
		long generation;
		lock(_gate)
		{
			// Start does nothing when the runner is disposed, stopped by the user, already
			// running, held by an interactive lease, or has already scanned the current
			// generation.
			if(_disposed || _userStopped || _work is not null || _interactive > 0 || _attempted == _generation)
				return;
			stop = _stop = CancellationTokenSource.CreateLinkedTokenSource(io.StoppingToken);
			// The completion task stands in for the scan in _work so WhenIdle and
			// EnterInteractiveAsync can await it. Asynchronous continuations keep those awaiters
			// from running inline inside RunAsync's finally block.
			completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
			_work = completion.Task;
			generation = _generation;
		}
		Notify();
		_ = RunAsync(stop, completion, generation);
	}
	private async Task RunAsync(CancellationTokenSource stop, TaskCompletionSource completion, long generation)
	{
		StorageHistoryAccounting? result = null;
		string? error = null;
		// Cancellation caused by this scan's token or by scheduler shutdown leaves both result and
		// error null.
		try
		{
			result = await io.RunOwned(
                device, IoPriority.Communicative, account, stop.Token).ConfigureAwait(false);
		}
		catch(OperationCanceledException) when(stop.IsCancellationRequested || io.IsStopped) { }
		catch(Exception failure) when(failure is not OutOfMemoryException)
		{
			// Messages longer than 1024 characters are cut to 1024 characters plus an ellipsis.
			error = failure.Message.Length <= 1024 ? failure.Message : failure.Message[..1024] + "…";
		}
		finally
		{
			lock(_gate)
			{
				// Results from a cancelled, superseded or disposed scan are discarded, so a scan
				// started before Invalidate cannot publish stale data. _work and _stop are cleared
				// in every case.
				if(!_disposed && !stop.IsCancellationRequested && !io.IsStopped && generation == _generation)
				{
					_attempted = generation;
					_result = result;
					_observed = DateTime.UtcNow;
					_error = error;
				}
				_work = null;
				_stop = null;
			}
			stop.Dispose();
			completion.TrySetResult();
			Notify();
		}
	}
	internal void Invalidate(bool refresh = false)
	{
		CancellationTokenSource? stop;
		lock(_gate)
		{
			if(_disposed)
				return;
			_generation++;
			_result = null;
			_observed = null;
			_error = null;
			// Clearing the user stop lets a later Start run again after a refresh.
			if(refresh)
				_userStopped = false;
			stop = _stop;
		}
		Cancel(stop);
		Notify();
	}
	internal void Stop()
	{
		CancellationTokenSource? stop;
		lock(_gate)
		{
			_userStopped = true;
			stop = _stop;
		}
		Cancel(stop);
		Notify();
	}
	internal async Task<IDisposable> EnterInteractiveAsync(CancellationToken ct)
	{
		Task? work;
		CancellationTokenSource? stop;
		lock(_gate)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			// The count is raised before cancelling, so Start refuses new scans while any lease is
			// pending.
			_interactive++;
			work = _work;
			stop = _stop;
		}
		Cancel(stop);
		Notify();
		try
		{
			// Waits for the cancelled scan to finish so interactive work never overlaps it. If the
			// wait fails or ct fires, the count is rolled back before rethrowing.
			if(work is not null)
				await work.WaitAsync(ct).ConfigureAwait(false);
			ct.ThrowIfCancellationRequested();
			return new InteractiveLease(this);
		}
		catch
		{
			LeaveInteractive();
			throw;
		}
	}
	internal Task WhenIdle()
	{
		lock(_gate)
			return _work ?? Task.CompletedTask;
	}
	private void LeaveInteractive()
	{
		lock(_gate)
			_interactive--;
		Notify();
	}
	private static void Cancel(CancellationTokenSource? stop)
	{
		try
		{
			stop?.Cancel();
		}
		catch(ObjectDisposedException) { }
	}
	private void Notify()
	{
		Action? changed = Changed;
		if(changed is null)
			return;
		// Each listener is invoked separately so that one failing observer does not skip the rest.
		foreach(Action listener in changed.GetInvocationList().Cast<Action>())
		{
			try
			{
				listener();
			}
			catch(Exception failure)
			{
				// An abandoned window can lose its dispatcher during shutdown races.
				AppLog.Warn("Storage history observer failed", failure);
			}
		}
	}
	public void Dispose()
	{
		CancellationTokenSource? stop;
		lock(_gate)
		{
			_disposed = true;
			_userStopped = true;
			stop = _stop;
		}
		Cancel(stop);
		Notify();
	}
	private sealed class InteractiveLease : IDisposable
	{
		private StorageHistoryAccountingRunner? _owner;
		public InteractiveLease(StorageHistoryAccountingRunner owner) => _owner = owner;
		/// <summary>
		/// Interlocked.Exchange ensures that repeated Dispose calls release the interactive count
		/// only once.
		/// </summary>
		public void Dispose() => Interlocked.Exchange(ref _owner, null)?.LeaveInteractive();
	}
}

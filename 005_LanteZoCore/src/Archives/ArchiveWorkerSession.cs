/*
 * Runs one worker-process conversation after admission through a queue, under CPU, idle,
 * wall-clock and start-up limits. It launches the process with a fresh Guid nonce, then starts a
 * 10 ms polling watcher that kills the process when a limit is crossed and keeps the first failure
 * in monitorFailure. The conversation runs on the thread pool and calls the supplied progress
 * Action, which resets the idle clock. After the conversation returns, RunAsync waits for exit,
 * and Shutdown then stops the watcher and disposes the process once. The result is returned only
 * when no monitor failure, budget overrun, nonzero exit code or diagnostics overrun is found.
 * Caller cancellation first asks the worker to cancel and kills it after a two-second grace.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;

namespace LanteZo.Core.Archives;

/// <summary>Real process-tree ownership, fixed role quotas and cancellation for archive one-shot conversations.</summary>
internal static class ArchiveWorkerSession
{
    internal static readonly TimeSpan CancellationGrace = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan StartupAllowance = TimeSpan.FromMinutes(2);

    internal static async Task<T> RunAsync<T>(
        Func<Guid, TimeSpan, IArchiveWorkerProcess> launch,
        ArchiveWorkerQueue queue,
        TimeSpan cpu,
        TimeSpan idle,
        TimeSpan wall,
        Func<Guid, IArchiveWorkerProcess, Action, T> conversation,
        CancellationToken ct,
        TimeSpan? startup = null)
    {
        // A zero or negative start-up limit is rejected before any queue slot is taken.
        if (startup is { } limit && limit <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(startup));
        // The larger of the start-up allowance and the idle limit; for example, a 30 s start-up
        // with a 60 s idle limit gives 60 s.
        TimeSpan startupLimit = (startup ?? StartupAllowance) > idle ? startup ?? StartupAllowance : idle;
        using IDisposable admission = await queue.EnterAsync(ct).ConfigureAwait(false);
        Guid nonce = Guid.NewGuid();
        IArchiveWorkerProcess process = await Task.Run(() => launch(nonce, cpu), ct).ConfigureAwait(false);
        using CancellationTokenSource stop = new();
        // Timing starts after launch returns, so time spent inside the launch call is not charged
        // to any limit.
        long began = Stopwatch.GetTimestamp();
        // Zero means no progress has been reported yet, which makes the watcher apply startupLimit
        // instead of idle.
        long progress = 0;
        ArchiveWriteException? monitorFailure = null;
        long cancellationBegan = 0;
        // The conversation thread writes this timestamp and the watcher reads it, hence the
        // volatile access.
        Action markProgress = () => Volatile.Write(ref progress, Stopwatch.GetTimestamp());
        // Unreadable CPU time counts as not at the limit, so error classification falls through to
        // the generic conversation failure.
        bool CpuAtLimit()
        {
            try { return process.TotalProcessorTime >= cpu; }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException) { return false; }
        }
        void RequestCancellation()
        {
            // Only the first caller, either the token registration or Shutdown, sends the request
            // and stamps the start of the grace period.
            if (Interlocked.CompareExchange(ref cancellationBegan, Stopwatch.GetTimestamp(), 0) != 0) return;
            try { process.RequestCancellation(); }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
            {
                // A failed request keeps the first recorded failure and kills the process at once;
                // a failed kill is attached to that failure's Data.
                Interlocked.CompareExchange(ref monitorFailure, Unavailable("cancellation", exception), null);
                try { process.Kill(); }
                catch (Exception killException) when (killException is Win32Exception or InvalidOperationException or IOException)
                { monitorFailure.Data["archiveWorkerCancellationStopFailure"] = killException; }
            }
        }
        bool CancellationGraceElapsed()
        {
            long timestamp = Volatile.Read(ref cancellationBegan);
            return timestamp != 0 && Stopwatch.GetElapsedTime(timestamp) >= CancellationGrace;
        }
        using CancellationTokenRegistration cancellation = ct.Register(RequestCancellation);
        async Task Watch()
        {
            while (!stop.IsCancellationRequested)
            {
                ArchiveWriteException? failure = null;
                try
                {
                    if (process.HasExited) break;
                    // When the grace expires the process is killed without recording a failure, so
                    // the outcome surfaces as caller cancellation.
                    if (CancellationGraceElapsed()) { process.Kill(); break; }
                    long observed = Volatile.Read(ref progress);
                    // The wall limit is checked first; without progress the start-up limit
                    // applies, otherwise the time since the last progress mark is compared with
                    // idle.
                    if (Stopwatch.GetElapsedTime(began) > wall) failure = TimedOut("wall");
                    else if (observed == 0 ? Stopwatch.GetElapsedTime(began) > startupLimit : Stopwatch.GetElapsedTime(observed) > idle)
                        failure = TimedOut(observed == 0 ? "startup" : "idle");
                    else if (process.TotalProcessorTime > cpu || process.ErrorLimitExceeded || process.MemoryLimitExceeded)
                        failure = new ArchiveWriteException(
                            ArchiveWriteReason.BudgetExceeded,
                            "The archive worker exceeded its CPU, memory or output allowance.");
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
                { failure = Unavailable("monitor", exception); }
                if (failure is not null)
                {
                    // Only the first failure is kept; later ones from any source are dropped.
                    Interlocked.CompareExchange(ref monitorFailure, failure, null);
                    process.Kill();
                    break;
                }
                // Cancelling stop ends this delay with OperationCanceledException, which Shutdown
                // swallows.
                await Task.Delay(10, stop.Token).ConfigureAwait(false);
            }
        }
        Task watch = Watch();
        // Set once the process is disposed, so the outer finally does not run Shutdown twice.
        bool disposed = false;
        async Task Shutdown()
        {
            try
            {
                try
                {
                    // Shutdown waits for exit only when the caller cancelled; otherwise the
                    // process has already exited.
                    if (ct.IsCancellationRequested)
                    {
                        RequestCancellation();
                        while (!process.HasExited && !CancellationGraceElapsed())
                            await Task.Delay(10, CancellationToken.None).ConfigureAwait(false);
                        if (!process.HasExited) process.Kill();
                    }
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
                {
                    throw Unavailable("cancellation", exception);
                }
            }
            finally
            {
                // The watcher is stopped and awaited before the process is disposed, so it never
                // polls a disposed process.
                stop.Cancel();
                try
                {
                    try { await watch.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                }
                finally
                {
                    await process.DisposeAsync().ConfigureAwait(false);
                    disposed = true;
                }
            }
        }
        try
        {
            ct.ThrowIfCancellationRequested();
            // The conversation runs synchronously; keep it off the caller/queue context.
            T result = await Task.Run(() => conversation(nonce, process, markProgress), CancellationToken.None)
                .ConfigureAwait(false);
            // Waits for exit after the conversation, surfacing a watcher failure as soon as one is
            // recorded.
            while (!process.HasExited)
            {
                ct.ThrowIfCancellationRequested();
                ArchiveWriteException? pending = Volatile.Read(ref monitorFailure);
                if (pending is not null) throw pending;
                await Task.Delay(10, ct).ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();
            // Checked again after exit and after Shutdown because the watcher may record a failure
            // during its final tick.
            ArchiveWriteException? exited = Volatile.Read(ref monitorFailure);
            if (exited is not null) throw exited;
            await Shutdown().ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            ArchiveWriteException? stopped = Volatile.Read(ref monitorFailure);
            if (stopped is not null) throw stopped;
            if (process.TotalProcessorTime >= cpu)
                throw new ArchiveWriteException(
                    ArchiveWriteReason.BudgetExceeded,
                    "The archive worker exceeded its CPU allowance.");
            if (process.MemoryLimitExceeded)
                throw new ArchiveWriteException(
                    ArchiveWriteReason.BudgetExceeded,
                    "The archive worker exceeded its memory allowance.");
            // A nonzero exit code or a diagnostics overrun becomes a terminal failure carrying
            // both values in Data.
            uint exitCode = process.ExitCode;
            bool diagnosticsExceeded = process.ErrorLimitExceeded;
            if (exitCode != 0 || diagnosticsExceeded)
            {
                ArchiveWriteException terminal = Unavailable("terminal");
                terminal.Data["archiveWorkerExitCode"] = exitCode;
                terminal.Data["archiveWorkerDiagnosticsExceeded"] = diagnosticsExceeded;
                throw terminal;
            }
            return result;
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException)
        {
            // Caller cancellation takes precedence, then a recorded monitor failure, then the
            // memory and CPU limits; anything else becomes a conversation failure.
            ct.ThrowIfCancellationRequested();
            ArchiveWriteException? monitored = Volatile.Read(ref monitorFailure);
            if (monitored is not null) throw monitored;
            if (process.MemoryLimitExceeded)
                throw new ArchiveWriteException(
                    ArchiveWriteReason.BudgetExceeded,
                    "The archive worker exceeded its memory allowance.",
                    exception);
            if (CpuAtLimit())
                throw new ArchiveWriteException(
                    ArchiveWriteReason.BudgetExceeded,
                    "The archive worker exceeded its CPU allowance.",
                    exception);
            // An exception that is already an ArchiveWriteException is rethrown unchanged.
            if (exception is ArchiveWriteException) throw;
            throw Unavailable("conversation", exception);
        }
        finally
        {
            // Exception paths reach Shutdown here; after cancellation that means requesting
            // cancellation and waiting out the grace before disposal.
            if (!disposed)
                await Shutdown().ConfigureAwait(false);
        }
    }

    private static ArchiveWriteException TimedOut(string phase)
    {
        // Any phase other than start-up or idle is described as exceeding the total time
        // allowance.
        string message = phase switch
        {
            "startup" => "did not start within its start-up allowance",
            "idle" => "made no progress within its idle allowance",
            _ => "ran longer than its total time allowance",
        };
        return new ArchiveWriteException(
            ArchiveWriteReason.WorkerUnavailable,
            "The archive worker " + message + " and was stopped. The archive remains unchanged.")
        { Data = { ["archiveWorkerPhase"] = phase } };
    }

    private static ArchiveWriteException Unavailable(string phase, Exception? cause = null)
    {
        ArchiveWriteException exception = cause is null
            ? new ArchiveWriteException(
                ArchiveWriteReason.WorkerUnavailable,
                "The archive worker stopped or its boundary could not be monitored. The archive remains unchanged.")
            : new ArchiveWriteException(
                ArchiveWriteReason.WorkerUnavailable,
                "The archive worker stopped or its boundary could not be monitored. The archive remains unchanged.",
                cause);
        // The phase name is kept in Data so callers can tell which step failed.
        exception.Data["archiveWorkerPhase"] = phase;
        return exception;
    }
}

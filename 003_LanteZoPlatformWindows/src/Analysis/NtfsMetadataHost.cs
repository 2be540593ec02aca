/*
 * Runs one elevated NTFS metadata enumeration session: it opens a named pipe for a single
 * requester, waits for a Start frame, opens the volume reader on a worker thread and streams pages
 * back as observation batches. A loop drives everything. Each pass checks for stop or a closed
 * channel, handles Pause, resume and Cancel frames from the peer, collects finished reads,
 * enforces the record limit and sends a progress heartbeat. A cancellation source shared with
 * WatchStopAsync lets an outside stop request end the session. The finally block decides when the
 * reader can be disposed, since a background read may still be using it.
 */
using System.IO.Pipes;
using System.Text.Json;
using LanteZo.Core.Analysis;
using LanteZo.Core.Jobs;

namespace LanteZo.Platform.Windows.Analysis;

/// <summary>Serves NTFS metadata enumeration to a requesting peer over an elevated pipe.</summary>
internal static class NtfsMetadataHost
{
    /// <summary>
    /// Limit on records sent in one session; reaching it ends the session with a LimitReached issue
    /// and a Partial completion.
    /// </summary>
    private const int MaximumRecordsPerVisit = 10000000;

    /// <summary>
    /// Pausing means a pause was asked for but the in-flight read has not finished yet; Paused is
    /// only reached after the Paused frame has been sent.
    /// </summary>
    private enum ScanState { Active, Pausing, Paused }

    internal static async Task<ElevatedStepResult> RunAsync(
        NtfsMetadataVolume volume, string nonce, NtfsMetadataPeer requester, Func<bool> stopRequested)
    {
        using NamedPipeServerStream server = NtfsMetadataPipe.CreateServer(nonce, requester.LogonSid);
        using NtfsMetadataChannel channel = await NtfsMetadataPipe.AcceptAsync(
            server, nonce, requester, CancellationToken.None).ConfigureAwait(false);
        using CancellationTokenSource stop = new();
        CancellationToken token = stop.Token;
        // The watcher is not awaited; it cancels stop when the stop predicate turns true, and the
        // finally block's Cancel ends it.
        _ = WatchStopAsync(stopRequested, stop, token);
        NtfsMetadataFrame first = await channel.ReceiveAsync(token).ConfigureAwait(false);
        // The peer must send Start as its first frame before any volume access happens.
        if (first.Kind != NtfsMetadataMessage.Start)
        {
            throw NtfsMetadataProtocol.InvalidFrame();
        }
        NtfsMetadataReader? reader = null;
        Task<NtfsMetadataReader>? opening = null;
        Task<NtfsMetadataPage>? pending = null;
        Task<NtfsMetadataFrame>? control = null;
        int delivered = 0;
        try
        {
            // Opening runs on the thread pool so the loop below can keep polling for stop and
            // channel closure, every 200 ms, while the open may block.
            opening = Task.Run(() => NtfsMetadataReader.Open(volume, token), CancellationToken.None);
            while (!opening.IsCompleted)
            {
                Open();
                // A cancelled delay completes WhenAny without throwing; the next Open() call is
                // what turns cancellation into an exception.
                _ = await Task.WhenAny(opening, Task.Delay(200, token)).ConfigureAwait(false);
            }
            reader = await opening.ConfigureAwait(false);
            _ = await SendAsync(NtfsMetadataMessage.Accepted, new { RootId = volume.RootFileId }).ConfigureAwait(false);
            // Exactly one receive is kept outstanding at a time, and it is replaced only after its
            // frame has been handled.
            control = channel.ReceiveAsync(token).AsTask();
            ScanState state = ScanState.Active; ulong heartbeat = NtfsMetadataChannel.MonotonicMilliseconds();
            while (true)
            {
                Open();
                // If CancelPending is set, the await below may wait for the control frame to
                // arrive even when it has not completed yet.
                if (control.IsCompleted || channel.CancelPending)
                {
                    NtfsMetadataFrame request = await control.ConfigureAwait(false);
                    if (request.Kind == NtfsMetadataMessage.Cancel)
                    {
                        // If the Complete frame cannot be sent, the cancel is treated as a
                        // protocol failure rather than retried.
                        return await FinishAsync(NtfsMetadataCompletion.Canceled).ConfigureAwait(false)
                            ?? throw NtfsMetadataProtocol.InvalidFrame();
                    }
                    // Any frame other than Pause or Cancel resumes the scan, including a resume
                    // sent while a pause is still pending.
                    state = request.Kind == NtfsMetadataMessage.Pause ? ScanState.Pausing : ScanState.Active;
                    control = channel.ReceiveAsync(token).AsTask();
                    heartbeat = NtfsMetadataChannel.MonotonicMilliseconds();
                }
                // Pause is confirmed only once no read is running. A read that has already
                // finished stays in pending and is used after resume, so its page is kept.
                if (state == ScanState.Pausing && (pending is null || pending.IsCompleted))
                {
                    // A failed send retries on the next pass with the state still Pausing.
                    if (!await SendAsync(NtfsMetadataMessage.Paused, new { }).ConfigureAwait(false)) continue;
                    state = ScanState.Paused;
                }
                if (state == ScanState.Active)
                {
                    pending ??= Task.Run(() => reader.ReadNext(token), CancellationToken.None);
                    if (pending.IsCompleted)
                    {
                        NtfsMetadataPage? page = await pending.ConfigureAwait(false); pending = null;
                        if (page is null) { if (await FinishAsync(NtfsMetadataCompletion.Finished).ConfigureAwait(false) is { } result) return result; continue; }
                        // Caps the batch at the remaining budget: with 9,999,000 records already
                        // delivered and a 5,000-record page, 1,000 are sent, delivered reaches
                        // 10,000,000 and the limit branch runs.
                        int accepted = Math.Min(page.Records.Length, MaximumRecordsPerVisit - delivered);
                        if (accepted > 0)
                        {
                            if (!await SendAsync(NtfsMetadataMessage.ObservationBatch, new { Records = page.Records.Take(accepted) }).ConfigureAwait(false)) continue;
                            delivered += accepted;
                        }
                        if (delivered == MaximumRecordsPerVisit)
                        {
                            if (!await SendIssueAsync(NtfsMetadataMessage.Issue, NtfsMetadataIssue.LimitReached).ConfigureAwait(false)) continue;
                            if (await FinishAsync(NtfsMetadataCompletion.Partial).ConfigureAwait(false) is { } result) return result;
                            continue;
                        }
                    }
                }
                ulong now = NtfsMetadataChannel.MonotonicMilliseconds();
                // Progress is sent at least every 600 ms unless paused, and any control frame
                // restarts that interval.
                if (state != ScanState.Paused && now - heartbeat >= 600)
                {
                    if (!await SendAsync(NtfsMetadataMessage.Progress, new { Seen = delivered }).ConfigureAwait(false)) continue;
                    heartbeat = now;
                }
                // A page was just consumed, so the loop starts the next read at once instead of
                // waiting.
                if (state == ScanState.Active && pending is null) continue;
                Task wake = Task.Delay(150, token);
                // Waits for the read, a control frame or the 150 ms timer. While paused the read
                // is left out so it cannot wake the loop. A faulted control task does not throw
                // here and surfaces at the await on control.
                if (pending is not null && !pending.IsCompleted && state != ScanState.Paused) _ = await Task.WhenAny(pending, control, wake).ConfigureAwait(false);
                else _ = await Task.WhenAny(control, wake).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or TimeoutException)
        {
            // The tests run in order and the first match picks the issue code; anything not listed
            // maps to Unavailable.
            NtfsMetadataIssue issue = exception is AnalysisSourceChangedException ? NtfsMetadataIssue.ChangedVolume
                : exception is InvalidDataException ? NtfsMetadataIssue.InvalidRecords
                : exception is NotSupportedException ? NtfsMetadataIssue.UnsupportedVolume
                : exception is TimeoutException ? NtfsMetadataIssue.TimedOut : NtfsMetadataIssue.Unavailable;
            // Refused is only sent while the channel is open, and a failure to send it is ignored
            // so the result below is still returned.
            if (!channel.IsClosed)
            {
                try { _ = await SendIssueAsync(NtfsMetadataMessage.Refused, issue).ConfigureAwait(false); }
                catch (Exception sendException) when (sendException is IOException or InvalidOperationException or TimeoutException) { }
            }
            // Records already delivered make the result Partial rather than Unavailable.
            return new(0, delivered == 0 ? ElevatedOutcome.Unavailable : ElevatedOutcome.Partial,
                "The NTFS metadata session ended before enumeration finished.", delivered, 0);
        }
        catch (OperationCanceledException)
        {
            // Reached through Open(), a cancelled read or cancelled awaits once stop has been
            // cancelled.
            return new(0, delivered == 0 ? ElevatedOutcome.Canceled : ElevatedOutcome.Partial,
                "The NTFS metadata session was stopped.", delivered, 0);
        }
        finally
        {
            // Cancelling first ends the watcher and the outstanding receive before the channel is
            // disposed.
            stop.Cancel();
            channel.Dispose();
            // A pending read may still be using the reader; dispose it only
            // after that worker has returned.
            if (reader is null && opening is not null)
                _ = opening.ContinueWith(static task => { if (task.IsCompletedSuccessfully) task.Result.Dispose(); else _ = task.Exception; },
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            else if (pending is not null && !pending.IsCompleted && reader is not null)
            {
                // Copies the reader into a local so the continuation holds it after this method
                // returns.
                NtfsMetadataReader owner = reader;
                _ = pending.ContinueWith(task => { _ = task.Exception; owner.Dispose(); },
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            else
            {
                if (pending is not null) _ = pending.Exception;
                reader?.Dispose();
            }
            // Faults on the abandoned receive are read so they do not go unobserved.
            if (control is not null)
                _ = control.ContinueWith(static task => task.Exception, CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        void Open()
        {
            token.ThrowIfCancellationRequested();
            // A closed channel becomes a TimeoutException, which the catch maps to TimedOut; no
            // Refused frame is sent because the channel is closed.
            if (channel.IsClosed) throw new TimeoutException();
        }
        ValueTask<bool> SendAsync<T>(NtfsMetadataMessage kind, T body)
            => channel.TrySendAsync(new NtfsMetadataFrame(kind, JsonSerializer.SerializeToElement(body)), token);
        ValueTask<bool> SendIssueAsync(NtfsMetadataMessage kind, NtfsMetadataIssue reason)
            => SendAsync(kind, new { Code = reason.ToString() });
        // Returns null when the Complete frame could not be sent, so callers either continue the
        // loop or treat it as an error. Finished maps to Complete, Canceled with nothing delivered
        // maps to Canceled, and every other case maps to Partial.
        async Task<ElevatedStepResult?> FinishAsync(NtfsMetadataCompletion outcome)
        {
            if (!await SendAsync(NtfsMetadataMessage.Complete, new { Seen = delivered, Outcome = outcome.ToString() }).ConfigureAwait(false)) return null;
            ElevatedOutcome result = outcome switch { NtfsMetadataCompletion.Finished => ElevatedOutcome.Complete,
                NtfsMetadataCompletion.Canceled when delivered == 0 => ElevatedOutcome.Canceled, _ => ElevatedOutcome.Partial };
            return new(0, result, outcome == NtfsMetadataCompletion.Finished ? "NTFS metadata enumeration finished."
                : "The NTFS metadata session ended with partial observations.", delivered, 0);
        }
    }

    private static async Task WatchStopAsync(Func<bool> stopRequested, CancellationTokenSource stop, CancellationToken token)
    {
        try
        {
            // Each check of the predicate runs on the thread pool, so a slow predicate does not
            // hold up this loop, and checks are spaced 200 ms apart.
            while (!await Task.Run(stopRequested, token).ConfigureAwait(false))
            {
                await Task.Delay(200, token).ConfigureAwait(false);
            }
            stop.Cancel();
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If the stop check itself fails with an I/O or access error, the session is stopped
            // anyway; the source may already be disposed by the session's finally block.
            try { stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }
}

/*
 * Starts an elevated helper that reads NTFS metadata for one volume, connects to it through a
 * metadata channel and feeds the observations it sends into a discovery. StartAsync builds an
 * elevation plan scoped to the volume and the requesting process, launches the helper and runs the
 * Hello/Accepted handshake with a root-id check. A start that is declined yields null instead of
 * throwing. CaptureControlledAsync wraps the channel in a receiver that turns pause wishes into
 * Pause and Resume frames. CaptureAsync appends records in groups of 256 and seals the discovery
 * when a scan completes. Teardown closes the channel, then the peer, then stops the helper,
 * deferring disposal until the helper exits.
 */
using System.Collections.Immutable;
using System.Security.Principal;
using System.Text.Json;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows.Elevation;

namespace LanteZo.Platform.Windows.Analysis;

/// <summary>Owns one elevated metadata helper for many grants on a volume.</summary>
internal sealed partial class NtfsMetadataClient : IAsyncDisposable
{
    readonly ElevatedProcess _helper;
    readonly ElevationExchange _exchange;
    readonly NtfsMetadataChannel _channel;
    readonly NtfsMetadataPeer _peer;
    int _disposed;

    NtfsMetadataClient(NtfsMetadataVolume volume, ElevatedProcess helper, ElevationExchange exchange,
        NtfsMetadataChannel channel, NtfsMetadataPeer peer)
    {
        Volume = volume;
        _helper = helper;
        _exchange = exchange;
        _channel = channel;
        _peer = peer;
    }

    internal NtfsMetadataVolume Volume { get; }

    /// <summary>
    /// Returns null only for a declined start. Every other failure throws after releasing what was
    /// created, and the resources pass to the client only after the handshake succeeds.
    /// </summary>
    internal static async Task<NtfsMetadataClient?> StartAsync(NtfsMetadataVolume volume, bool portable, string exchangeRoot, nint owner, CancellationToken cancellation)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }
        if (AnalysisAdmission.Refusal() is { } refusal)
        {
            throw new UnauthorizedAccessException(refusal);
        }
        var executable = ElevationBroker.LocateNtfsMetadata(portable, out var refusalText)
            ?? throw new NotSupportedException(refusalText);
        using var requester = NtfsMetadataPeer.HoldSelf();
        // The requester's identity is checked against LanteZo.exe in the helper's own directory,
        // and that image's id goes into the scope.
        var image = Path.Combine(Path.GetDirectoryName(executable)!, "LanteZo.exe");
        requester.RequireIdentity(image, requester.Session);
        using var ownImage = ElevationBroker.OpenNtfsMetadataImage(image);
        using var planHandle = ElevationBroker.OpenNtfsMetadataImage(executable);
        // The scope binds the grant to this volume and this requesting process. Its 10,000,000
        // record cap matches the limit the channel enforces on delivered records.
        var scope = new ElevatedNtfsMetadataScope(
            volume.GuidPath, volume.Serial, volume.RootFileId,
            requester.Creation, requester.Session,
            requester.LogonSid.Value, ElevationBroker.ImageId(ownImage),
            1, 10_000_000, "NameUtf16,ObjectId,ParentId,Attributes");
        var plan = new ElevationPlan
        {
            Nonce = NtfsMetadataProtocol.NewNonce(),
            CreatedUtc = DateTime.UtcNow,
            UserSid = requester.UserSid.Value,
            Title = "Read whole-volume NTFS metadata",
            RequesterProcessId = Environment.ProcessId,
            Steps = [new ElevatedStep(ElevatedVerb.NtfsMetadata) { NtfsMetadata = scope }],
        };
        // This is the last cancellation check before the exchange exists; from here on, cleanup
        // goes through the catch block.
        cancellation.ThrowIfCancellationRequested();
        var exchange = ElevationExchange.Create(exchangeRoot, plan);
        ElevatedProcess? helper = null;
        NtfsMetadataPeer? peer = null;
        NtfsMetadataChannel? channel = null;
        try
        {
            helper = ElevationBroker.Launch(executable, exchange.VolumePlanPath, exchange.Hash, owner);
            peer = helper.HoldMetadataServer(executable, requester.Session);
            channel = await NtfsMetadataPipe.ConnectAsync(plan.Nonce, peer, cancellation).ConfigureAwait(false);
            // Hello must be the first frame, and the only acceptable reply is Accepted naming the
            // approved volume's root file id.
            await channel.SendAsync(Empty(NtfsMetadataMessage.Hello), cancellation).ConfigureAwait(false);
            var accepted = await channel.ReceiveAsync(cancellation).ConfigureAwait(false);
            if (accepted.Kind != NtfsMetadataMessage.Accepted ||
                accepted.Payload.GetProperty("RootId").GetString() != volume.RootFileId)
            {
                throw new IOException("The helper could not confirm the approved NTFS volume.");
            }
            return new NtfsMetadataClient(volume, helper, exchange, channel, peer);
        }
        catch (Exception error)
        {
            // A start counts as declined when no channel was made and the caller didn't cancel,
            // and either Launch itself raised OperationCanceledException or an IOException came
            // after the helper had already exited with code 1.
            var declined = channel is null && !cancellation.IsCancellationRequested && (
                helper is null && error is OperationCanceledException ||
                error is IOException && helper is not null && helper.WaitForExit(0) && helper.ExitCode == 1);
            // Cleanup runs in reverse order of creation. Once a helper was launched, StopAsync
            // releases the exchange so that it outlives the helper.
            channel?.Dispose();
            peer?.Dispose();
            if (helper is not null)
            {
                await StopAsync(helper, exchange).ConfigureAwait(false);
            }
            else
            {
                exchange.Dispose();
            }
            if (declined)
            {
                return null;
            }
            throw;
        }
    }

    internal Task<NtfsMetadataCompletion> CaptureAsync(AnalysisNtfsDiscovery discovery, AnalysisNtfsControl control, CancellationToken cancellation)
        => CaptureControlledAsync(_channel, discovery, control, cancellation);

    internal static async Task<NtfsMetadataCompletion> CaptureControlledAsync(NtfsMetadataChannel channel,
        AnalysisNtfsDiscovery discovery, AnalysisNtfsControl control, CancellationToken cancellation)
    {
        // The receiver is disposed on every exit, so a read left pending by cancellation has its
        // fault observed.
        using var receiver = new ControlledReceiver(channel, control);
        // Each capture starts at zero progress and unpaused.
        control.ReportProgress(0);
        control.ReportPaused(false);
        try
        {
            // Only Progress frames reach the control from this callback; the receiver reports
            // Paused frames itself.
            return await CaptureAsync(receiver.ReceiveAsync, discovery, frame =>
            {
                if (frame.Kind == NtfsMetadataMessage.Progress)
                {
                    control.ReportProgress(NtfsMetadataProtocol.ReadCount(frame.Payload.GetProperty("Seen")));
                }
            }, cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            await receiver.CancelAsync().ConfigureAwait(false);
            throw;
        }
    }

    sealed partial class ControlledReceiver(NtfsMetadataChannel channel, AnalysisNtfsControl control) : IDisposable
    {
        /// <summary>
        /// _pending is a read that can outlive one ReceiveAsync call. _controlTick limits the
        /// control poll to one pass per 75 ms while that read waits.
        /// </summary>
        Task<NtfsMetadataFrame>? _pending;
        Task _controlTick = Task.CompletedTask;

        internal async ValueTask<NtfsMetadataFrame> ReceiveAsync(CancellationToken cancellation)
        {
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                // A read that finished in an earlier pass or call is returned first, so no frame
                // is lost when a call is canceled mid-wait.
                if (_pending is { IsCompleted: true })
                {
                    var completed = await _pending.ConfigureAwait(false);
                    _pending = null;
                    if (completed.Kind == NtfsMetadataMessage.Paused)
                    {
                        control.ReportPaused(true);
                    }
                    return completed;
                }
                // The current wish is sent on every pass. The channel drops a Pause or Resume that
                // is already in effect or not yet possible, so repeating it costs no sequence
                // number.
                var pause = control.PauseRequested();
                await channel.TrySendAsync(Empty(pause ? NtfsMetadataMessage.Pause : NtfsMetadataMessage.Resume), cancellation)
                    .ConfigureAwait(false);
                // Unpaused is reported only once the channel is back in Active, not while a Resume
                // is still pending.
                if (!pause && channel.Active)
                {
                    control.ReportPaused(false);
                }
                // The read uses no caller token, so cancellation never abandons a half-read frame.
                // The channel lets this read run alongside the control write.
                _pending ??= channel.ReceiveAsync(CancellationToken.None).AsTask();
                if (!_pending.IsCompleted)
                {
                    if (_controlTick.IsCompleted)
                    {
                        _controlTick = Task.Delay(75, cancellation);
                    }
                    // WhenAny doesn't throw; a canceled tick just loops back to the cancellation
                    // check at the top.
                    await Task.WhenAny(_pending, _controlTick).ConfigureAwait(false);
                }
            }
        }

        public void Dispose()
        {
            var pending = _pending;
            // Reading Exception marks a faulted read as observed, so a read abandoned here that
            // fails later doesn't surface as an unobserved task exception.
            pending?.ContinueWith(static task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    internal static async Task<NtfsMetadataCompletion> CaptureAsync(Func<CancellationToken, ValueTask<NtfsMetadataFrame>> receive,
        AnalysisNtfsDiscovery discovery, Action<NtfsMetadataFrame>? status, CancellationToken cancellation)
    {
        // Records go to the discovery each time 256 accumulate, so the builder never grows. A
        // batch of 600 records is appended as 256, 256 and 88.
        var pending = ImmutableArray.CreateBuilder<AnalysisNtfsObservation>(256);
        var captured = 0u;
        async Task capture()
        {
            await discovery.AppendAsync(pending.ToImmutable(), cancellation).ConfigureAwait(false);
            // checked makes an overflowing total throw instead of wrapping.
            captured = checked(captured + (uint)pending.Count);
            pending.Clear();
        }
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var frame = await receive(cancellation).ConfigureAwait(false);
            switch (frame.Kind)
            {
                case NtfsMetadataMessage.ObservationBatch:
                    foreach (var item in frame.Payload.GetProperty("Records").EnumerateArray())
                    {
                        pending.Add(NtfsMetadataProtocol.ReadObservation(item));
                        if (pending.Count == pending.Capacity)
                        {
                            await capture().ConfigureAwait(false);
                        }
                    }
                    if (pending.Count != 0)
                    {
                        await capture().ConfigureAwait(false);
                    }
                    continue;
                case NtfsMetadataMessage.Progress:
                case NtfsMetadataMessage.Issue:
                case NtfsMetadataMessage.Paused:
                    status?.Invoke(frame);
                    continue;
                case NtfsMetadataMessage.Refused:
                    status?.Invoke(frame);
                    throw new IOException("The NTFS metadata helper refused to complete the approved scan.");
                case NtfsMetadataMessage.Complete:
                    // The helper's final count must equal the records actually appended, or the
                    // capture is rejected.
                    if (NtfsMetadataProtocol.ReadCount(frame.Payload.GetProperty("Seen")) != captured)
                    {
                        throw NtfsMetadataProtocol.InvalidFrame();
                    }
                    var outcome = Enum.Parse<NtfsMetadataCompletion>(frame.Payload.GetProperty("Outcome").GetString()!);
                    // A canceled scan is never sealed; every other outcome seals the discovery
                    // with the captured count.
                    if (outcome != NtfsMetadataCompletion.Canceled)
                    {
                        await discovery.SealAsync(captured, cancellation).ConfigureAwait(false);
                    }
                    return outcome;
                default:
                    // Any other kind, such as a second Accepted, is a protocol error.
                    throw NtfsMetadataProtocol.InvalidFrame();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down. The channel closes first, and the peer and helper are
        // released even if that throws.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try
        {
            _channel.Dispose();
        }
        finally
        {
            _peer.Dispose();
            await StopAsync(_helper, _exchange).ConfigureAwait(false);
        }
    }

    static async Task StopAsync(ElevatedProcess helper, ElevationExchange exchange)
    {
        // defer is set before RequestStop, so if stopping throws, the background wait still
        // releases the helper and exchange later.
        var defer = false;
        try
        {
            if (!helper.WaitForExit(0))
            {
                defer = true;
                exchange.RequestStop();
                // WaitForExit blocks, so the wait of up to 3 seconds runs on a pool thread. A
                // helper still running afterwards is handed to RetireWhenExitedAsync.
                defer = !await Task.Run(() => helper.WaitForExit(3000)).ConfigureAwait(false);
            }
        }
        finally
        {
            if (defer)
            {
                // Not awaited: the caller doesn't wait for a helper that outlived the grace
                // period.
                _ = RetireWhenExitedAsync(helper, exchange);
            }
            else
            {
                helper.Dispose();
                exchange.Dispose();
            }
        }
    }

    static async Task RetireWhenExitedAsync(ElevatedProcess helper, ElevationExchange exchange)
    {
        try
        {
            // Polls every 500 ms until the helper exits, then releases it and the exchange.
            while (!helper.WaitForExit(0))
            {
                await Task.Delay(500).ConfigureAwait(false);
            }
        }
        finally
        {
            helper.Dispose();
            exchange.Dispose();
        }
    }

    /// <summary>
    /// Control frames carry an empty JSON object as their payload.
    /// </summary>
    static NtfsMetadataFrame Empty(NtfsMetadataMessage kind) => new(kind, JsonSerializer.SerializeToElement(new { }));
}

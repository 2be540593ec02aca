namespace LanteZo.Platform.Windows.Analysis;

internal sealed partial class NtfsMetadataClient
{
    sealed partial class ControlledReceiver
    {
        /// <summary>
        /// Asks the helper to cancel after the caller stopped the capture, and reads on, within 3 s,
        /// until the helper's final frame, so the helper ends its session instead of timing out.
        /// The pending read is reused, so no frame is read twice. Channel failures end the wait.
        /// </summary>
        internal async Task CancelAsync()
        {
            using var limit = new CancellationTokenSource(3000);
            try
            {
                await channel.TrySendAsync(Empty(NtfsMetadataMessage.Cancel), limit.Token).ConfigureAwait(false);
                while (!channel.IsClosed)
                {
                    var read = _pending ?? channel.ReceiveAsync(CancellationToken.None).AsTask();
                    _pending = read;
                    await read.WaitAsync(limit.Token).ConfigureAwait(false);
                    _pending = null;
                    var frame = await read.ConfigureAwait(false);
                    if (frame.Kind is NtfsMetadataMessage.Complete or NtfsMetadataMessage.Refused) return;
                }
            }
            catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException
                or TimeoutException or OperationCanceledException or ObjectDisposedException)
            {
                // The session is closed by the client's disposal in any case.
            }
        }
    }
}

/*
 * Copies a recovery inventory into scratch storage and checks it against a reviewed container
 * inspection. It then publishes the inventory under a name tied to its content hash and checks the
 * published bytes again. Every device step runs through AnalysisIo.Run with the shared _io and
 * _device. The locals output and published track what this method still owns; each is set to null
 * once ownership passes on, so the cleanup after the outer catch releases only what is left. After
 * the name is published, failures become AnalysisPublicationUncertainException because the named
 * file may already exist.
 */
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    public async Task<AnalysisPrivateFile> CreatePublishAndVerifyRecoveryFileAsync(
        AnalysisPrivateFile source,
        string name,
        Contents data,
        AnalysisInventoryFormat.ContainerInspection expected,
        CancellationToken cancellation = default)
    {
        // named turns true only after PublishRecoveryFileInIntegratedStore returns, and from then
        // on the inner filter wraps failures as uncertain publication.
        bool named = false;
        object? primary = null;
        AnalysisPrivateInventoryStore.DatasetWrite? output = null;
        AnalysisPrivateFile? published = null;
        try
        {
            try
            {
                output = await AnalysisIo.Run(_io, _device, token =>
                    _store.CreatePublicationScratchForIntegratedRecovery(source, data, token), cancellation).ConfigureAwait(false);
                var buffer = new byte[65536];
                long copied = 0;
                // Reads exactly expected.Bytes through the prepared stream and discards the data;
                // for 100000 bytes the reads ask for 65536 and then 34464.
                while (copied < expected.Bytes)
                    copied += await AnalysisIo.Run(_io, _device,
                        _ => output.PreparedStream.Read(buffer, 0, (int)Math.Min(buffer.Length,
                            expected.Bytes - copied)), cancellation).ConfigureAwait(false);
                await AnalysisIo.Run(_io, _device, _ => { output.Verify(); return true; }, cancellation)
                    .ConfigureAwait(false);
                if (await AnalysisInventoryFormat.InspectContainerAsync(output.PreparedStream, output.Verify,
                        _io, _device, cancellation).ConfigureAwait(false) != expected)
                    throw new InvalidDataException("The complete copied inventory did not match its reviewed bytes.");
                string identity = await AnalysisIo.Run(_io, _device,
                    token => AnalysisIo.HashPrepared(output, token), cancellation).ConfigureAwait(false);
                // output is cleared before the release, so a failing release is not tried again by
                // the cleanup below.
                var prepared = output;
                output = null;
                await AnalysisIo.ReleaseScratchAsync(_io, _device, prepared).ConfigureAwait(false);
                await AnalysisIo.Run(_io, _device, token =>
                {
                    published = _store.PublishRecoveryFileInIntegratedStore(name, identity, token);
                    named = true;
                    return true;
                }, cancellation).ConfigureAwait(false);
                // A mismatch here comes after naming, so the filter turns it into an
                // uncertain-publication failure and the cleanup releases the published file.
                if (await AnalysisInventoryFormat.InspectContainerAsync(published!.Stream, published.Verify,
                        _io, _device, cancellation).ConfigureAwait(false) != expected)
                    throw new InvalidDataException("The published recovery bytes changed.");
                var complete = published;
                // Clearing published hands the file to the caller, so the cleanup does not release
                // it.
                published = null;
                return complete;
            }
            catch (Exception exception) when (named && exception is not AnalysisPublicationUncertainException)
            {
                throw new AnalysisPublicationUncertainException(name, exception);
            }
        }
        catch (Exception exception)
        {
            primary = exception;
        }
        // Collects release failures; two of them are joined into an AggregateException.
        Exception? secondary = null;
        if (output is not null)
        {
            try { await AnalysisIo.ReleaseScratchAsync(_io, _device, output).ConfigureAwait(false); }
            catch (Exception cleanup) { secondary = cleanup; }
        }
        if (published is not null)
        {
            try { await AnalysisIo.ReleaseScratchAsync(_io, _device, new RecoveryFileOwner(published)).ConfigureAwait(false); }
            catch (Exception cleanup)
            {
                secondary = secondary is null ? cleanup : new AggregateException(secondary, cleanup);
            }
        }
        // A cleanup failure is joined with the original failure rather than replacing it.
        if (secondary is not null) primary = primary is Exception first ? new AggregateException(first, secondary) : secondary;
        // Rethrowing through ExceptionDispatchInfo keeps the stack trace of the captured
        // exception.
        if (primary is Exception failure) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        throw new InvalidOperationException();
    }
}

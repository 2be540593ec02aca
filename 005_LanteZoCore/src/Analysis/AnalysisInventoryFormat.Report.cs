/*
 * Exports human-readable reports, and supplies the pipe that lets a synchronous writer feed output
 * written through the device scheduler. ExportReportNewAsync checks the format against the
 * filename, then gives ExportNewAsync a callback that renders the report through
 * WritePreparedPipeAsync. In WritePreparedPipeAsync, a background producer writes into a
 * PreparedPipeStream, which sends chunks through a two-slot channel. The calling task drains each
 * chunk into the sink inside an AnalysisIo.Run job. Both sides share one linked cancellation
 * source: the consumer cancels it when it stops, waits for the producer, then throws the combined
 * failure.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public static partial class AnalysisInventoryFormat {
    /// <summary>
    /// Exports a Markdown, HTML or CSV report. The format must match the one implied by the filename's
    /// extension.
    /// </summary>
    internal static Task<AnalysisExportReceipt> ExportReportNewAsync(
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        string name,
        Func<AnalysisExportDestination> createDestination,
        AnalysisReportHeader header,
        IAsyncEnumerable<AnalysisReportRow> rows,
        AnalysisReportFormat format,
        bool redactPaths,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(rows);
        if (format is not (AnalysisReportFormat.Csv
            or AnalysisReportFormat.Markdown or AnalysisReportFormat.Html))
            throw new ArgumentOutOfRangeException(nameof(format));
        AnalysisExportDestination.ValidateName(name);
        // The extension decides the format, so a name whose extension maps to Csv, sent with Html,
        // is refused before any destination exists.
        if (AnalysisExportDestination.ReportFormatOf(name) != format)
            throw new ArgumentException(
                "The selected report format and filename extension differ.",
                nameof(name));
        // ExportNewAsync creates, publishes and cleans up the destination; this callback only
        // writes bytes into the sink it receives.
        return ExportNewAsync(
            io,
            devices,
            name,
            createDestination,
            (output, token) =>
                WriteHumanReportPipeAsync(
                    output,
                    io,
                    devices,
                    header,
                    rows,
                    format,
                    redactPaths,
                    token),
            cancellation);
    }

    private static Task WriteHumanReportPipeAsync(
        IAnalysisInventoryWriteSink output,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        AnalysisReportHeader header,
        IAsyncEnumerable<AnalysisReportRow> rows,
        AnalysisReportFormat format,
        bool redactPaths,
        CancellationToken cancellation) =>
        WritePreparedPipeAsync(
            output,
            io,
            devices,
            (stream, token) => AnalysisHumanReport.WriteAsync(
                stream,
                header,
                rows,
                format,
                redactPaths,
                token),
            cancellation);

    internal static async Task WritePreparedPipeAsync(
        IAnalysisInventoryWriteSink output,
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        Func<Stream, CancellationToken, Task> write,
        CancellationToken cancellation)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation);
        // With two slots in Wait mode, the producer blocks once two chunks of up to 64 KiB are
        // queued and not yet taken.
        var pipe = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait
        });
        // CancellationToken.None lets the delegate start even after cancellation, so its finally
        // runs and completes the writer the consumer waits on.
        var producer = Task.Run(
            async () => {
                Exception? failure = null;
                try {
                    await using var stream = new PreparedPipeStream(
                        pipe.Writer,
                        stop.Token);
                    await write(stream, stop.Token).ConfigureAwait(false);
                } catch (Exception exception) {
                    // Completing the writer with this exception makes the consumer's
                    // WaitToReadAsync throw the same object, which is why the merge below compares
                    // references.
                    failure = exception;
                    throw;
                } finally { pipe.Writer.TryComplete(failure); }
            },
            CancellationToken.None);
        Exception? failed = null;
        try {
            while (true) {
                // All queued chunks are written before waiting again. Each Write plus FlushBatch
                // is its own scheduler job.
                while (pipe.Reader.TryRead(out var bytes)) {
                    await AnalysisIo.Run(io, devices, token => {
                        token.ThrowIfCancellationRequested();
                        output.Stream.Write(bytes);
                        output.FlushBatch();
                        return true;
                    }, stop.Token).ConfigureAwait(false);
                }
                // False means the writer completed without error and nothing is left, which ends
                // the loop normally.
                if (!await pipe.Reader.WaitToReadAsync(
                    stop.Token).ConfigureAwait(false))
                    break;
            }
        } catch (Exception exception) {
            failed = exception;
        } finally {
            // Cancelling unconditionally frees a producer that is blocked on a full channel after
            // the consumer fails.
            try { stop.Cancel(); } catch (AggregateException exception) {
                failed = failed is null
                    ? exception
                    : new AggregateException(failed, exception);
            }
            // Once the consumer has failed, the producer's OperationCanceledException, or the same
            // exception already read from the channel, is not added again.
            try { await producer.ConfigureAwait(false); } catch (Exception exception) {
                if (failed is null) failed = exception;
                else if (exception is not OperationCanceledException
                    && !ReferenceEquals(exception, failed))
                    failed = new AggregateException(failed, exception);
            }
        }
        if (failed is not null)
            ExceptionDispatchInfo.Capture(failed).Throw();
    }
}

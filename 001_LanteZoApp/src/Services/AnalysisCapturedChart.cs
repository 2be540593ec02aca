/*
 * Renders a chart control into an in-memory SVG or PNG and keeps that encoding, together with an
 * owning object, until release. Export then streams the stored bytes to a new destination. A
 * static counter caps the combined reservations of all live captures at 64 MiB. Each capture
 * reserves its share before rendering, and ReleaseAsync hands that share back. A capture that
 * fails detaches its owner rather than disposing it, and still gives up its buffer and
 * reservation. Export refuses a file name or redaction setting that differs from what was
 * captured.
 */
using LanteZo.App.Controls.DiskSpace;
using LanteZo.Core.Analysis;
using LanteZo.Core.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia;

namespace LanteZo.App.Services;

/// <summary>
/// An immutable chart snapshot with no live view objects. The encoded image stays in a bounded buffer, and its
/// memory reservation is held until the capture is released.
/// </summary>
internal sealed class AnalysisCapturedChart : AnalysisCapturedOutput
{
    /// <summary>
    /// Upper bound on the sum of all live reservations: 64 MiB.
    /// </summary>
    private const long Budget = 64L * 1024 * 1024;
    /// <summary>
    /// Shared by every instance and changed only through Interlocked calls.
    /// </summary>
    private static long s_reserved;
    /// <summary>
    /// This instance's share of s_reserved. Release exchanges it for zero, so the amount is
    /// subtracted only once.
    /// </summary>
    private long _reservation;
    private IAsyncDisposable? _source;
    private MemoryStream? _encoded;
    private readonly AnalysisChartFormat _format;
    private readonly bool _redacted;

    internal static long ReservedBytes => Interlocked.Read(ref s_reserved);
    private AnalysisCapturedChart(DeviceIoScheduler io, IAsyncDisposable source, AnalysisChartFormat format, bool redacted, long reservation)
        : base(io, null)
    { _source=source; _format=format; _redacted=redacted; _reservation=reservation; }

    internal static Task<AnalysisCapturedChart> CaptureAsync(
        DeviceIoScheduler io, AnalysisCapturedReport source, AnalysisChartControl chart, AnalysisChartFormat format,
        int width, int height, bool redact, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The report itself is the owner disposed when the capture is released.
        return CaptureCoreAsync(io, source, source.Header, chart, format, width, height, redact, null, cancellation);
    }

    internal static Task<AnalysisCapturedChart> CaptureComparisonAsync(
        DeviceIoScheduler io, AnalysisCapturedReport source, IAsyncDisposable comparisonOwner, AnalysisChartControl chart,
        AnalysisComparisonChartContext comparison, AnalysisChartFormat format, int width, int height, bool redact, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(comparisonOwner);
        ArgumentNullException.ThrowIfNull(comparison);
        return CaptureCoreAsync(
            io,
            new ComparisonOwners(source, comparisonOwner),
            source.Header,
            chart,
            format,
            width,
            height,
            redact,
            comparison,
            cancellation);
    }

    internal static Task<AnalysisCapturedChart> CaptureComparisonAsync(
        DeviceIoScheduler io, AnalysisIndexedComparison.ChartCapture source, AnalysisChartControl chart,
        AnalysisChartFormat format, int width, int height, bool redact, CancellationToken cancellation)
        => CaptureCoreAsync(io, source, source.Header, chart, format, width, height, redact, source.Context, cancellation);

    private static async Task<AnalysisCapturedChart> CaptureCoreAsync(
        DeviceIoScheduler io, IAsyncDisposable source, AnalysisReportHeader header, AnalysisChartControl chart,
        AnalysisChartFormat format, int width, int height, bool redact,
        AnalysisComparisonChartContext? comparison, CancellationToken cancellation)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(chart);
        AnalysisChartScene.ValidateSize(width, height);
        if (!Enum.IsDefined(format)) throw new ArgumentOutOfRangeException(nameof(format));
        cancellation.ThrowIfCancellationRequested();
        // The UI side is bounded by dimensions but its retained Series memory is owner-dependent; this reject-only gate keeps one open
        // dialog from amplifying the two 8 MiB encoding buffers and one PNG bitmap into unbounded concurrent memory.
        long reservation = checked(16L * 1024 * 1024 + (format == AnalysisChartFormat.Png ? (long)width * height * 20L : 0));
        // Compare-and-swap loop: it retries when another thread changed the counter between the
        // read and the swap. Testing against Budget - current, rather than adding, keeps the
        // comparison from overflowing.
        for (;;)
        {
            long current = Interlocked.Read(ref s_reserved);
            if (reservation > Budget - current)
                throw new InvalidOperationException("Chart export memory is in use or this image is too large. Choose a smaller image or wait for other chart exports to finish.");
            if (Interlocked.CompareExchange(ref s_reserved, current + reservation, current) == current) break;
        }
        // From here the reservation belongs to captured, and disposing captured returns it.
        var captured = new AnalysisCapturedChart(io, source, format, redact, reservation);
        try
        {
            AnalysisChartScene scene = chart.CaptureExportScene(header, width, height, redact, comparison);
            // The PNG limit is width*height*5 plus 64 KiB, for example 4,065,536 bytes at
            // 1000x800. The SVG limit is 8 MiB. The checked int cast throws if the PNG figure
            // exceeds int.MaxValue.
            int limit = checked((int)(format == AnalysisChartFormat.Png
                ? (long)width * height * 5L + 64L * 1024
                : 8L * 1024 * 1024));
            // Assigned to the field before any writing so the failure path also disposes the
            // buffer.
            var encoded = captured._encoded = new LimitedImageStream(limit);
            if (format == AnalysisChartFormat.Svg)
            {
                // The SVG is written off the UI thread. The token is passed to WriteSvg, not to
                // Task.Run.
                await Task.Run(() => scene.WriteSvg(encoded, cancellation), CancellationToken.None);
            }
            else
            {
                // The PNG path stays on the UI thread. The canvas is measured and arranged at the
                // exact export size before the bitmap renders it.
                var canvas = new AnalysisChartCanvas(scene);
                canvas.Measure(new Size(width, height));
                canvas.Arrange(new(0, 0, width, height));
                using var bitmap = new RenderTargetBitmap(new PixelSize(width, height));
                bitmap.Render(canvas);
                cancellation.ThrowIfCancellationRequested();
                bitmap.Save(encoded);
            }
            cancellation.ThrowIfCancellationRequested();
            return captured;
        }
        catch
        {
            // Clearing _source keeps a failed capture from disposing the caller's owner. Disposal
            // still frees the buffer and returns the reservation.
            captured._source = null;
            await captured.DisposeAsync();
            throw;
        }
    }

    protected override Task<AnalysisExportReceipt> ExportCoreAsync(
        string name, AnalysisIoDevices? devices, Func<AnalysisExportDestination> createDestination, bool redactPaths, CancellationToken cancellation)
    {
        string extension = _format == AnalysisChartFormat.Svg ? ".svg" : ".png";
        AnalysisExportDestination.ValidateName(name);
        // The suffix check is ordinal, so an SVG capture named "chart.png" or "chart.SVG" is
        // rejected.
        if (!name.EndsWith(extension, StringComparison.Ordinal) || redactPaths != _redacted)
            throw new ArgumentException("The chart format or redaction differs from the reviewed capture.");
        return AnalysisInventoryFormat.ExportNewAsync(Io, devices, name, createDestination, async (sink, token) =>
        {
            // Write the encoded buffer in 64 KiB chunks on the protected worker; each batch checks cancellation
            // before writing and flushes afterwards.
            if (!(_encoded ?? throw new ObjectDisposedException(nameof(AnalysisCapturedChart))).TryGetBuffer(out ArraySegment<byte> encoded))
                throw new InvalidOperationException("The captured chart buffer is unavailable.");
            int written = 0;
            while (written < encoded.Count)
            {
                // The offset is copied so each batch's lambda sees its own start. A 200 KiB buffer
                // is written as batches of 64, 64, 64 and 8 KiB.
                int offset = written;
                int length = Math.Min(64 * 1024, encoded.Count - written);
                await AnalysisIo.Run(Io, devices, _ =>
                {
                    _.ThrowIfCancellationRequested();
                    sink.Stream.Write(encoded.Array!, encoded.Offset + offset, length);
                    sink.FlushBatch();
                    return true;
                }, token).ConfigureAwait(false);
                written += length;
            }
        }, cancellation);
    }

    protected override async ValueTask ReleaseAsync()
    {
        // The source is detached before disposal, so a repeated release does not dispose it twice.
        IAsyncDisposable? source = _source;
        _source = null;
        Exception? failure = null;
        try { if (source is not null) await source.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception) { failure = exception; }
        try
        {
            _encoded?.Dispose();
        }
        catch (Exception exception)
        {
            // When both the source and the buffer fail to close, both exceptions are kept in one
            // AggregateException.
            failure = failure is null ? exception : new AggregateException(failure, exception);
        }
        finally
        {
            _encoded = null;
            // The finally block returns the reservation even when disposal threw. The exchange
            // makes a repeated release subtract zero.
            long reserved = Interlocked.Exchange(ref _reservation, 0);
            Interlocked.Add(ref s_reserved, -reserved);
        }
        if (failure is not null) throw AnalysisCloseUnconfirmedException.From(failure);
    }

    private sealed class ComparisonOwners : IAsyncDisposable
    {
        /// <summary>
        /// Disposes the report and then the comparison. The second is attempted even when the first
        /// throws, and either failure is reported afterwards.
        /// </summary>
        private AnalysisCapturedReport _report;
        private IAsyncDisposable _comparison;
        public ComparisonOwners(AnalysisCapturedReport report, IAsyncDisposable comparison)
        { _report = report; _comparison = comparison; }

        public async ValueTask DisposeAsync()
        {
            Exception? failure = null;
            try { await _report.DisposeAsync().ConfigureAwait(false); } catch (Exception exception) { failure = exception; }
            try { await _comparison.DisposeAsync().ConfigureAwait(false); } catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
            if (failure is not null) throw AnalysisCloseUnconfirmedException.From(failure);
        }
    }

    /// <summary>
    /// The initial capacity equals the limit, and every write or resize that would pass the limit
    /// throws IOException.
    /// </summary>
    private sealed class LimitedImageStream : MemoryStream
    {
        private readonly int _limit;
        internal LimitedImageStream(int limit) : base(limit) { _limit = limit; }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override void WriteByte(byte value) { Check(1); base.WriteByte(value); }
        public override void SetLength(long value)
        {
            if (value < 0 || value > _limit) throw new IOException("The encoded chart exceeds its memory limit.");
            base.SetLength(value);
        }
        /// <summary>
        /// The test is written as Position &gt; _limit - count so it cannot overflow. With a limit
        /// of 100, position 90 and count 20, 90 &gt; 80 throws.
        /// </summary>
        private void Check(int count) { if (Position > _limit - count) throw new IOException("The encoded chart exceeds its memory limit."); }
    }
}

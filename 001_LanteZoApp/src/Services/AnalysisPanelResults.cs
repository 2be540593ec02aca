/*
 * Turns a set of selected observed-path ids into an analysis panel folder of virtual workspace
 * entries. ReadAsync checks admission first. It then reads each id through the supplied reader and
 * resolves its displayed location through a report lineage built from the roots. It enforces the
 * entry and byte caps stated in LimitMessage. Qualifying entries carry a capture target from the
 * optional callback in their Tag.
 */
using System.Collections.Immutable;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

internal static class AnalysisPanelResults
{
    internal const string LimitMessage = "Select up to 4,096 observed entries and 2 MiB of displayed paths to open them in the workspace.";

    internal static async Task<AnalysisPanelFolder> ReadAsync(
        IReadOnlySet<ulong> selected, string label, IReadOnlyList<RootBinding> roots, AnalysisTaint taint,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> read, CancellationToken cancellation,
        Func<AnalysisPathMetadata, CancellationToken, Task<AnalysisIndexedAcquisition.PanelTarget>>? captureTarget = null)
    {
        string? refusal = AnalysisAdmission.Refusal();
        if (refusal is not null) throw new InvalidOperationException(refusal);
        if (selected.Count == 0) throw new InvalidOperationException("Mark entries or focus one observed path first.");
        if (selected.Count > 4096) throw new NotSupportedException(LimitMessage);
        AnalysisReportLineage lineage = new(roots, read);
        // Capacity equals the selection count, and each loop pass adds one entry or throws, so
        // MoveToImmutable at the end finds the builder exactly full.
        ImmutableArray<Core.Resources.EntryData>.Builder entries = ImmutableArray.CreateBuilder<Core.Resources.EntryData>(selected.Count);
        int locationBytes = 0;
        foreach (ulong id in selected.Order())
        {
            cancellation.ThrowIfCancellationRequested();
            AnalysisPathMetadata item = await read(id, cancellation).ConfigureAwait(false);
            // Metadata for another id means the selected id is absent from this revision.
            if (item.Id != id) throw new InvalidDataException("A selected path is absent from this analysis revision.");
            string location = await lineage.ResolveAsync(item, cancellation).ConfigureAwait(false);
            // Bytes are added before the bound test; checked makes an int overflow throw rather
            // than wrap.
            locationBytes = checked(locationBytes + System.Text.Encoding.UTF8.GetByteCount(location));
            if (location.Length == 0) throw new NotSupportedException("A selected entry has no recorded location.");
            // The literal is the text given for a location over the report bound, so it counts as
            // over the limit, as does any running total above 2,097,152 bytes.
            if (location == "[Displayed location exceeds the report bound; use the full inventory for raw names.]" || locationBytes > 2 * 1024 * 1024)
                throw new NotSupportedException(LimitMessage);
            AnalysisIndexedAcquisition.PanelTarget? target = null;
            // Capture targets are made only for ordinary local taint with a callback, for included,
            // known, non-cloud metadata. A file also needs a parent id above zero.
            if (taint == AnalysisTaint.Ordinary && captureTarget is not null
                && item is { IncludedByPolicy: true, MetadataState: MeasurementState.Known, Cloud: not true }
                && (item.Kind == AnalysisKind.Directory || item.Kind == AnalysisKind.File && item.ParentId > 0))
                target = await captureTarget(item, cancellation).ConfigureAwait(false);
            Core.Resources.EntryFlags flags = Core.Resources.EntryFlags.Virtual | Core.Resources.EntryFlags.Protected;
            if (item.Kind == AnalysisKind.Link) flags |= Core.Resources.EntryFlags.Reparse;
            if (item.Cloud == true) flags |= Core.Resources.EntryFlags.Cloud;
            AnalysisObservationTimes? times = item.Times;
            // The clamp keeps the ulong-to-long cast from overflowing, so ulong.MaxValue ticks
            // become long.MaxValue.
            if (times is not null) flags |= Core.Resources.EntryTimes.FlagFor(TimeSpan.FromTicks((long)Math.Min(times.ModifiedPrecisionTicks, (ulong)long.MaxValue)));
            // Size is recorded as -1, and missing times as 0 ticks.
            entries.Add(new Core.Resources.EntryData(location, item.Kind == AnalysisKind.Directory
                ? Core.Resources.EntryKind.Directory : Core.Resources.EntryKind.File, -1L, times?.ModifiedUtc?.UtcTicks ?? 0L)
            {
                Created = times?.CreatedUtc?.UtcTicks ?? 0L,
                Flags = flags,
                Tag = target
            });
        }
        // For example, the label "Scan" with 1234 entries gives "Scan · 1,234 observed paths".
        return new AnalysisPanelFolder($"{label} · {entries.Count:N0} observed paths", entries.MoveToImmutable(), taint);
    }
}

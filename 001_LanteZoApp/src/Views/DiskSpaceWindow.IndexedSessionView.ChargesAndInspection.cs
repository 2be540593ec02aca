/*
 * Fills the inspector pane of an indexed analysis session with paged text read from the current
 * grouping (accounting charges) or explorer (a selected path's metadata). Both readers increment
 * the shared `_inspection` counter and capture the grouping or explorer before awaiting.
 * Afterwards they drop the result if the view was disposed, a newer request started, or that
 * instance was replaced. Each call is registered with `_actualWork.Enter()` for its whole
 * duration. The copy helpers put captured text on the window clipboard only while a matching
 * inspection is shown.
 */
using Avalonia.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        /// <summary>
        /// Reads one page of up to 32 charges starting at `offset`. It returns silently when the
        /// view is disposed, a close is awaiting confirmation, or either the grouping or the charge
        /// scope is missing.
        /// </summary>
        public async Task ChargesAsync(ulong offset)
        {
            if (_disposed || _actualWork.HasUnconfirmedClose || _grouping is not { } grouping
                || _chargeScope is not { } chargeScope)
            {
                return;
            }

            using var childWork = _actualWork.Enter();
            // Request token checked after the await. If this call takes 5 and another call raises
            // `_inspection` to 6 before the read finishes, 5 != 6 and this page is discarded.
            int request = ++_inspection;
            // Owner is captured before the await so the heading describes the owner actually
            // requested, even if `_chargeOwner` changes during the read.
            var owner = _chargeOwner;
            _inspectorStatus.Text = "Loading captured accounting charges…";
            try
            {
                var charges = await grouping.ReadChargesAsync(
                    chargeScope, owner, offset, 32).ConfigureAwait(true);
                if (_disposed || request != _inspection || !ReferenceEquals(grouping, _grouping)) return;
                _chargePage = charges;
                // Clearing the shown inspection makes `CopyCapturedPathAsync` refuse to copy,
                // since it requires a shown inspection whose path matches the focus.
                _shownInspection = null;
                RefreshClipboardButton();
                // The evidence buttons page aliases, facts and issues of an inspection, so they do
                // not apply while charges are displayed.
                foreach (var button in _evidence) button.IsEnabled = false;
                // Owner 0 means the shared subtotal, null the whole group, and any other value an
                // assigned member.
                var text = new StringBuilder("Captured accounting charges · "
                    + (owner == 0 ? "shared subtotal" : owner is null
                        ? "whole group" : "assigned member") + "\n");
                text.AppendLine($"Charges {charges.Offset:N0}–{charges.NextOffset:N0} of {charges.Total:N0}. Captured aliases are references, not additional chart area.");
                foreach (var charge in charges.Rows)
                    text.AppendLine($"{AnalysisNames.Display(charge.ComponentId ?? "Primary content", 128, false)}: " +
                        $"{(charge.Measurement.IsKnown ? ((UInt128)charge.Measurement.Value!).ToString(CultureInfo.InvariantCulture) : DiskSpaceViewModel.MeasurementLabel(charge.Measurement.State))}" +
                        $"{(grouping.Metric == AnalysisMetric.Files ? " paths" : " bytes")} · " +
                        "basis " + AnalysisNames.Display(charge.BasisId ?? "Not reported", 128, false) + $" · {charge.ObservedAliases:N0} observed aliases · " +
                        (charge.IdentityUnverified ? "Identity unverified" : "Captured identity") +
                        (charge.DirectorySelf ? " · Directory metadata" : ""));
                text.AppendLine("These accounting records do not authorize filesystem actions.");
                _details.Text = text.ToString();
                _inspectorStatus.Text = "Captured accounting charges ready.";
                // Back-to-first is only useful past offset 0, and next is enabled only when the
                // page reports more rows.
                _firstCharges.IsEnabled = offset != 0;
                _moreCharges.IsEnabled = charges.HasMore;
            }
            catch (Exception failure) when (Expected(failure))
            {
                // Only failures accepted by `Expected` are caught. The failure is always recorded,
                // but the status is only changed if this is still the current request.
                RememberViewCloseFailure(failure);
                if (!_disposed && request == _inspection)
                    _inspectorStatus.Text = "Accounting charges unavailable. " +
                        AnalysisNames.Display(failure.Message, 500, false);
            }
        }

        /// <summary>
        /// Does nothing for null or empty text. A missing clipboard is reported in the inspector
        /// status, while success is reported in the main `_status` line.
        /// </summary>
        private async Task CopyCapturedTextAsync(string? text, string what)
        {
            if (_disposed || string.IsNullOrEmpty(text)) return;
            using var childWork = _actualWork.Enter();
            if (_window.Clipboard is not { } clipboard)
            {
                _inspectorStatus.Text = "The clipboard is unavailable.";
                return;
            }
            await clipboard.SetTextAsync(text).ConfigureAwait(true);
            if (!_disposed) _status.Text = CopiedMessage(what);
        }

        private async Task CopyCapturedPathAsync()
        {
            // All three conditions must hold, so a path left over from an earlier selection is
            // never copied for a different focused entry.
            if (_copyCapturedPath.IsEnabled && _shownInspection?.Row.Path.Id == _focus &&
                _clipboardPath is { } text)
            {
                await CopyCapturedTextAsync(text, "the path").ConfigureAwait(true);
            }
        }

        /// <summary>
        /// The three offsets page the alias, storage-fact and issue lists independently, each in
        /// pages of 32.
        /// </summary>
        public async Task ShowSelectedAsync(ulong path, ulong alias, ulong fact, ulong issue)
        {
            if (_disposed || _actualWork.HasUnconfirmedClose)
                return;
            using var childWork = _actualWork.Enter();
            if (_disposed)
                return;
            int request = ++_inspection;
            // Focus and selection highlight change before the read, so the list reflects the new
            // choice while metadata loads.
            _focus = path;
            InspectionsStarted++;
            RefreshSelection();
            // The explorer is captured here and compared by reference after the await to detect a
            // replaced explorer.
            var grouping = _explorer;
            SetClipboardInspection(null);
            // Giving each evidence button a reason marks it unavailable during the read. At the
            // end a null reason re-offers the buttons that apply.
            foreach (var button in _evidence)
                DiskSpaceWindow.Offer(button, "The selected entry's details are being read.");
            _inspectorStatus.Text = "Loading captured metadata…";
            try
            {
                // A false result returns early, leaving the loading status and unavailable buttons
                // in place.
                if (!await grouping.InspectAsync(path, alias, fact, issue, 32).ConfigureAwait(true) ||
                    _disposed || request != _inspection || !ReferenceEquals(grouping, _explorer)) return;
                var inspection = grouping.Inspection;
                _shownInspection = inspection;
                SetClipboardInspection(inspection);
                _bindIndexedSource.IsVisible = IndexedRecordedChoice() is not null;
                RefreshBranchAvailability();
                DiskSpaceWindow.UpdatePreviewButton(_previewFile, PreviewRefusal(FocusedPreviewPath, _runtimeAcquisition));
                DiskSpaceWindow.UpdateRevealButton(_revealInPanel, PanelRevealRefusal(_services, _runtimeAcquisition, FocusedRevealPath));
                // The selected grouped row is reused when it is for this node; otherwise a row is
                // built from the inspected path using the explorer's metric.
                var row = _selectedGroupedItem?.NodeId == path
                    ? _selectedGroupedItem! : AnalysisIndexedChart.Row(inspection.Row,
                        grouping.Metric);
                // The displayed accounting group's metric takes precedence over the explorer's.
                var measure = _grouping?.Metric ?? grouping.Metric;
                var detailText = new StringBuilder();
                // When the basket inspection is this path, the retained reading owns the display.
                // The inspection reading is then neither refreshed nor shown, and no
                // group-assigned amount is printed.
                var retainedReadingOwns = _basketInspection == path;
                if (!retainedReadingOwns)
                {
                    _inspectionReading.Show(row, measure,
                        row.IncludedByPolicy ? string.Empty : "Excluded by policy",
                        AnalysisNames.DisplayName(inspection.Row.Path, 256));
                }
                // Only the first issue whose code has a boundary description contributes a line.
                string? boundary = inspection.Issues.Rows.Select(static issue =>
                    DiskSpaceViewModel.DescribeBoundary(issue.Code)).FirstOrDefault(static description => description is not null);
                if (boundary is not null) detailText.AppendLine(boundary);
                if (HasMacPackageName(row, grouping.Descriptor.Policy, inspection.Row.Path.Name))
                    detailText.AppendLine(MacPackageContents(grouping.Descriptor.Policy));
                var ancestry = string.Join(" / ", inspection.Ancestors.Select(p =>
                    AnalysisNames.DisplayName(p, 128)).Append(AnalysisNames.DisplayName(inspection.Row.Path, 256)));
                // With ancestors A and B and path C this prints "A / B / C", or "… / A / B / C"
                // when the ancestor list is incomplete.
                detailText.AppendLine((inspection.AncestorsComplete ? "" : "… / ") + ancestry);
                if (retainedReadingOwns)
                {
                    var logical = inspection.Object?.LogicalLength;
                    // No object gives "Unknown", a known length gives "N bytes", and otherwise the
                    // state label is used. Non-files print "Not a file" regardless.
                    string fileSize = inspection.Object is null
                        ? "Unknown"
                        : logical is { IsKnown: true, Value: { } bytes }
                            ? bytes.ToString(CultureInfo.InvariantCulture) + " bytes"
                            : DiskSpaceViewModel.MeasurementLabel(inspection.Object.LogicalLength.State);
                    detailText.AppendLine("Captured file size: " + (inspection.Row.Path.Kind != AnalysisKind.File ? "Not a file" : fileSize));
                    detailText.AppendLine("Captured " + _referenceInspectionLabel + " entry. Its metadata is independent of "
                        + "the current query; no amount assigned by the current group is shown.");
                }
                else
                {
                    detailText.AppendLine(DiskSpaceViewModel.InspectorExactMeasurements(row, measure));
                    if (row.IsFilterContext && DiskSpaceViewModel.EntryExplanation(row) is { } explanation)
                        detailText.AppendLine(explanation);
                    if (_grouping is not null)
                        detailText.AppendLine(DiskSpaceViewModel.MeasureHeading(measure) +
                            " is the amount assigned to this entry in the displayed accounting group. " +
                            "File size describes the captured path; shared charges are shown once in their accounting group.");
                }
                detailText.AppendLine($"Metadata: {DiskSpaceViewModel.MetadataLabel(row.MetadataState)}; from " +
                    $"{DiskSpaceViewModel.OriginLabel(grouping.Descriptor.Origin)}; coverage: " +
                    $"{DiskSpaceViewModel.CoverageLabel(grouping.Descriptor.Coverage)}; observed revision: {grouping.Descriptor.Identity.Revision}.");
                detailText.AppendLine("Name encoding: " + inspection.Row.Path.NameEncoding + "; captured path ID: " + path);
                // At most 256 raw bytes are hex-encoded. A 300-byte name gives 512 hex characters
                // followed by "…".
                if (!inspection.Row.Path.RawName.IsDefaultOrEmpty)
                    detailText.AppendLine("Raw name bytes: " + Convert.ToHexString(
                        inspection.Row.Path.RawName.AsSpan(0,
                        Math.Min(256, inspection.Row.Path.RawName.Length))) + (inspection.Row.Path.RawName.Length > 256 ? "…" : ""));
                detailText.AppendLine($"Aliases {inspection.Aliases.Offset:N0}–{inspection.Aliases.NextOffset:N0} of {inspection.Aliases.Total:N0}:");
                foreach (var aliasPath in inspection.Aliases.Rows)
                    detailText.AppendLine($"  {aliasPath.Id}: {AnalysisNames.DisplayName(aliasPath, 128)} (parent {aliasPath.ParentId})");
                detailText.AppendLine($"Storage facts {inspection.Facts.Offset:N0}–{inspection.Facts.NextOffset:N0} of {inspection.Facts.Total:N0}:");
                foreach (var storageFact in inspection.Facts.Rows)
                    detailText.AppendLine($"  {AnalysisNames.Display(storageFact.ComponentId, 64, false)}: " +
                        $"{(storageFact.Measurement.IsKnown ? ((UInt128)storageFact.Measurement.Value!).ToString(CultureInfo.InvariantCulture) + " bytes" : DiskSpaceViewModel.MeasurementLabel(storageFact.Measurement.State))} · " +
                        $"{AnalysisNames.Display(storageFact.Method, 128, false)} · basis {AnalysisNames.Display(storageFact.BasisId, 128, false)}");
                detailText.AppendLine($"Issues {inspection.Issues.Offset:N0}–{inspection.Issues.NextOffset:N0} of {inspection.Issues.Total:N0}:");
                foreach (var issueRow in inspection.Issues.Rows)
                    detailText.AppendLine($"  {DiskSpaceViewModel.MeasurementLabel(issueRow.State)}: " + AnalysisNames.Display(issueRow.Code, 256, false));
                _details.Text = detailText.ToString();
                _inspectorStatus.Text = "Captured metadata ready for " + AnalysisNames.DisplayName(inspection.Row.Path, 80) + ".";
                _inspectionReading.IsVisible = !retainedReadingOwns;
                // The buttons pair as previous/next for aliases (0, 1), facts (2, 3) and issues
                // (4, 5). Previous is offered when that offset is above 0, next when the page
                // reports more.
                DiskSpaceWindow.Offer(_evidence[0], alias > 0 ? null : "The first aliases are shown.");
                DiskSpaceWindow.Offer(_evidence[1], inspection.Aliases.HasMore ? null : "All aliases are shown.");
                DiskSpaceWindow.Offer(_evidence[2], fact > 0 ? null : "The first storage facts are shown.");
                DiskSpaceWindow.Offer(_evidence[3], inspection.Facts.HasMore ? null : "All storage facts are shown.");
                DiskSpaceWindow.Offer(_evidence[4], issue > 0 ? null : "The first issues are shown.");
                DiskSpaceWindow.Offer(_evidence[5], inspection.Issues.HasMore ? null : "All issues are shown.");
                UpdateCharts();
            }
            catch (Exception failure) when (Expected(failure))
            {
                // Same handling as for charges. On a current request, the failure message also
                // replaces the details text.
                RememberViewCloseFailure(failure);
                if (!_disposed && request == _inspection)
                {
                    _inspectorStatus.Text = "Inspector unavailable.";
                    _details.Text = AnalysisNames.Display(failure.Message, 500, false);
                }
            }
        }
    }
}

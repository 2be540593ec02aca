/*
 * Shows grouped charge evidence, counts where marked entries sit relative to the current scope and
 * filter, and saves the whole captured inventory under a chosen name. ScheduleMarkVisibility
 * compares the marks set, dataset and scope key with the last ones it saw. On a change it bumps a
 * generation counter, cancels any running count and, if needed, starts CountMarkVisibilityAsync.
 * That loop repeats while new passes are requested, and RefreshMarkVisibilityText renders whatever
 * result or error it leaves behind. Persistence buttons are wired once, and
 * RefreshIndexedPersistence applies a single blocking reason to them. SaveInventoryAsync holds the
 * busy flag, the cancellation source and the dialog closer only while it runs.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using SkiaSharp;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView
        : StackPanel, IAnalysisSessionView
    {
        /// <summary>
        /// Backing field for _persistenceBusy. Write through the property so the command focus and
        /// buttons follow the change.
        /// </summary>
        private bool _persistenceBusyFlag;

        /// <summary>
        /// The group and first buttons both request charges from offset 0. The more button asks for
        /// the next offset only when the current page reports more.
        /// </summary>
        private void AddGroupEvidence()
        {
            _groupCharges.Click += (_, _) => _ = ChargesAsync(0);
            _firstCharges.Click += (_, _) => _ = ChargesAsync(0);
            _moreCharges.Click += (_, _) =>
            {
                // The field is copied to a local, so the HasMore check and the NextOffset read see
                // the same page even if _chargePage is replaced in between.
                AnalysisDatasetPage<AnalysisObjectCharge>? page = _chargePage;
                if (page is not null && page.HasMore)
                {
                    _ = ChargesAsync(page.NextOffset);
                }
            };
            _groupEvidence.Children.Add(_groupCharges);
            _groupEvidence.Children.Add(_firstCharges);
            _groupEvidence.Children.Add(_moreCharges);
            _inspector.Children.Add(_groupEvidence);
            AutomationProperties.SetName(_groupEvidence,
                "Captured grouped accounting evidence");
        }
        /// <summary>
        /// Starts a new charge scope with no page loaded. The group button is enabled only when a
        /// grouping exists and a key is given. The first and more buttons are disabled here, and
        /// nothing in this method enables them again.
        /// </summary>
        private void ResetCharges(string key, ulong? owner)
        {
            _chargeScope = key;
            _chargeOwner = owner;
            _chargePage = null;
            _groupCharges.IsEnabled = _grouping is not null && key is not null;
            _firstCharges.IsEnabled = _moreCharges.IsEnabled = false;
        }
        private void ScheduleMarkVisibility()
        {
            // The dataset instance acts as an identity for the count. Switching between the
            // grouping and the plain explorer counts as a change even when the scope text is the
            // same.
            object dataset = (object?)_grouping ?? _explorer;
            // The scope key follows the same rule as CapturePublishedView. With a grouping it is
            // the grouping's OtherScopeKey, else the group key, else "scope". Without one it is
            // the explorer's OtherScopeKey, else "scope" when _scope is 0, else
            // AnalysisTree.Key(_scope).
            string scope = _grouping is null
                ? _explorer.OtherScopeKey ??
                  (_scope == 0 ? "scope" : AnalysisTree.Key(_scope))
                : _grouping.OtherScopeKey ?? _groupKey ?? "scope";
            // Marks and dataset are compared by reference. A newly built marks set therefore
            // triggers a recount even if it holds the same ids.
            if (!ReferenceEquals(_visibilityMarks, _selection.Marks) ||
                !ReferenceEquals(_visibilityOwner, dataset) ||
                !string.Equals(_visibilityScope, scope, StringComparison.Ordinal))
            {
                _visibilityMarks = _selection.Marks;
                _visibilityOwner = dataset;
                _visibilityScope = scope;
                // The old result and error are cleared, and the generation is bumped. A count
                // still running then fails the generation check and its result is dropped.
                _markVisibility = null;
                _visibilityError = null;
                ++_visibilityGeneration;
                _markVisibilityCancel?.Cancel();
                // This flag asks the loop for another pass. With zero marks there is nothing to
                // count, so no pass is requested.
                _visibilityAgain = _selection.Marks.Count != 0;
                // When a loop is already running, it is not started twice. The running loop sees
                // _visibilityAgain at its next condition check and runs one more pass.
                if (_visibilityAgain && !_visibilityRunning &&
                    !_actualWork.HasUnconfirmedClose)
                {
                    _ = CountMarkVisibilityAsync();
                }
            }
            // The text is refreshed even when nothing changed, so the page-visible count follows
            // the current list items.
            RefreshMarkVisibilityText();
        }
        /// <summary>
        /// Renders one of three states: no marks shows only the counts, no result yet shows a
        /// counting or error note, and a result shows the full breakdown.
        /// </summary>
        private void RefreshMarkVisibilityText()
        {
            if (_disposed)
            {
                return;
            }
            // Recount is offered only after a failed count. It is disabled while a source close is
            // unconfirmed, which also keeps the loop from running.
            _recountMarks.IsVisible = _visibilityError is not null;
            _recountMarks.IsEnabled = !_actualWork.HasUnconfirmedClose;
            string counts = DiskSpaceWindow.SelectionCounts(
                _selection.Marks.Count, _selection.Basket.Count);
            if (_selection.Marks.Count == 0)
            {
                _selectionSummary.Text = counts;
                return;
            }
            AnalysisSelectionVisibility? visibility = _markVisibility;
            if (visibility is null)
            {
                _selectionSummary.Text = counts +
                    (_visibilityError is null
                        ? " Counting marked entries in this scope and filter…"
                        : " Mark scope counts unavailable: " + _visibilityError);
                return;
            }
            // Counts marked path ids among the rows now in the list, from both hierarchy rows and
            // group rows. Distinct keeps a path that appears in several rows from being counted
            // twice.
            int visibleOnPage = _list.Items
                .Cast<object>()
                .Select(row => row switch
                {
                    AnalysisHierarchyRow value => (ulong?)value.Path.Id,
                    AnalysisDatasetGroupRow value => (ulong?)value.Member.Path.Id,
                    _ => null,
                })
                .Where(id => id is not null && _selection.Marks.Contains(id.Value))
                .Distinct()
                .Count();
            // N0 formats with group separators in the current culture, for example InScope 1200
            // becomes "1,200 in this scope". The sentence ends with a period unless Missing is
            // non-zero, in which case the absent count is appended.
            _selectionSummary.Text = counts +
                $" {visibility.InScope:N0} in this scope · " +
                $"{visibleOnPage:N0} on this page · " +
                $"{visibility.Elsewhere:N0} elsewhere · " +
                $"{visibility.HiddenByFilter:N0} marked items hidden by filters" +
                (visibility.Missing == 0
                    ? "."
                    : $" · {visibility.Missing:N0} absent from this captured revision.");
        }
        private async Task CountMarkVisibilityAsync()
        {
            using IDisposable actualWork = _actualWork.Enter();
            // The running flag stops ScheduleMarkVisibility from starting a second loop. The outer
            // finally clears it on every exit.
            _visibilityRunning = true;
            try
            {
                while (_visibilityAgain && !_disposed &&
                       !_actualWork.HasUnconfirmedClose)
                {
                    // The flag is cleared before the await. A schedule arriving during the await
                    // sets it again, so one more pass follows.
                    _visibilityAgain = false;
                    // Inputs are snapshotted for this pass. Scope and group key are read now from
                    // the live fields, not from when the pass was scheduled.
                    ImmutableHashSet<ulong> marks = _visibilityMarks;
                    object? dataset = _visibilityOwner;
                    int generation = _visibilityGeneration;
                    ulong scope = _scope;
                    string? group = _groupKey;
                    using CancellationTokenSource cancel =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            _selectionLifetime.Token);
                    // The source is published so ScheduleMarkVisibility can cancel this pass.
                    _markVisibilityCancel = cancel;
                    try
                    {
                        // A grouping dataset classifies by group key. Any other dataset is cast to
                        // AnalysisDatasetExplorer and classified by scope id.
                        AnalysisSelectionVisibility visibility =
                            dataset is AnalysisDatasetGroupExplorer grouping
                                ? await grouping.ClassifyMarksAsync(
                                    marks, group, cancel.Token)
                                : await ((AnalysisDatasetExplorer)dataset).ClassifyMarksAsync(
                                    marks, scope, cancel.Token);
                        // A cancellation that lands after the call returns is still treated as
                        // canceled and caught by the filter below.
                        cancel.Token.ThrowIfCancellationRequested();
                        // A result from an outdated generation is dropped. The continue goes back
                        // to the loop condition, which decides whether another pass runs.
                        if (_disposed || generation != _visibilityGeneration)
                        {
                            continue;
                        }
                        // A result for a different captured identity is refused. The throw reaches
                        // the catch below only if Expected accepts it.
                        if (visibility.Identity != _source.Descriptor.Identity)
                        {
                            throw new InvalidOperationException(
                                "These mark counts belong to another captured revision.");
                        }
                        _markVisibility = visibility;
                        _visibilityError = null;
                        RefreshMarkVisibilityText();
                    }
                    catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                    {
                    }
                    catch (Exception ex) when (Expected(ex))
                    {
                        // Failures are recorded for close handling in every case. They are shown
                        // only when the view is still alive and the pass is still current.
                        RememberViewCloseFailure(ex);
                        if (!_disposed && generation == _visibilityGeneration)
                        {
                            _visibilityError = AnalysisNames.Display(ex.Message, 240);
                            RefreshMarkVisibilityText();
                        }
                    }
                    finally
                    {
                        // The field is cleared only if it still points at this pass's source. The
                        // source itself is disposed by its using at the end of the iteration.
                        if (ReferenceEquals(_markVisibilityCancel, cancel))
                            _markVisibilityCancel = null;
                    }
                }
            }
            finally
            {
                _visibilityRunning = false;
            }
        }
        /// <summary>
        /// Setting the same value does nothing. A real change creates the command focus helper once
        /// and reports the new busy state to it.
        /// </summary>
        private bool _persistenceBusy
        {
            get => _persistenceBusyFlag;
            set
            {
                if (_persistenceBusyFlag == value)
                {
                    return;
                }
                _persistenceBusyFlag = value;
                (_commandFocus ??= new CommandFocus(this)).Busy(value);
            }
        }
        /// <summary>
        /// Write-only. It stores the notice and shows it, so AppendPersistenceNotice can put it
        /// back after the status text is replaced.
        /// </summary>
        private string? PersistenceStatus
        {
            set
            {
                _persistenceNotice = value;
                _status.Text = value;
            }
        }
        /// <summary>
        /// Adds the notice on a new line unless the status already contains it. For example,
        /// "Ready" with notice "Saved X" becomes "Ready\nSaved X", and a second call leaves that
        /// text unchanged.
        /// </summary>
        private void AppendPersistenceNotice()
        {
            string? notice = _persistenceNotice;
            string current = _status.Text ?? "";
            if (notice is null || current.Contains(notice, StringComparison.Ordinal))
            {
                return;
            }
            _status.Text = string.IsNullOrEmpty(current)
                ? notice
                : current + "\n" + notice;
        }
        /// <summary>
        /// Marks this revision as saved under the receipt's name and id, which is what
        /// ForgetSavedReference later matches against.
        /// </summary>
        internal void RememberOpenedInventory(AnalysisInventoryReceipt receipt)
        {
            _savedInventoryName = receipt.Name;
            _savedInventoryId = receipt.InventoryId;
            _revisionSaved = true;
        }
        /// <summary>
        /// True only with services, storage work not stopped, and no unconfirmed source close.
        /// </summary>
        private bool HasInventoryStore => _services is not null &&
            !_services.Io.IsStopped && !_actualWork.HasUnconfirmedClose;
        private void AddIndexedPersistenceControls(WrapPanel bar, WrapPanel actions)
        {
            // Registering with the saved-reference tracker is what makes ForgetSavedReference
            // reachable for this view.
            _services?.AnalysisSavedReferences.Track(this);
            bar.Children.Add(_saveInventory);
            bar.Children.Add(_compareInventory);
            actions.Children.Add(_openInventory);
            actions.Children.Add(_openIndexedComparison);
            _openIndexedComparison.Click += async (_, _) =>
                await OpenIndexedComparisonSavedAsync();
            ToolTip.SetTip(_openIndexedComparison, new RichTip(
                "Open captured comparison",
                null,
                "Open both complete captured inputs and the applied comparison view from this profile. Recorded locations stay offline."));
            _compareInventory.Click += async (_, _) => await OpenInventoryAsync(true);
            ToolTip.SetTip(_compareInventory, new RichTip(
                "Compare captured observations",
                null,
                "Choose a saved analysis as Previous. The entire current captured inventory is Current; the display filter does not restrict either input. Recorded paths remain offline."));
            // Import, export, report and history are visible only when the window has services,
            // and otherwise stay hidden.
            _importExternal.IsVisible = _services is not null;
            actions.Children.Add(_importExternal);
            _importExternal.Click += async (_, _) =>
                await ImportExternalAsync();
            ToolTip.SetTip(_importExternal, new RichTip(
                "Import offline observations",
                null,
                "Choose a local .fcdsa inventory or .fcdsc comparison. Imported paths stay offline and cannot grant current-source or file-action authority."));
            _exportExternal.IsVisible = _services is not null;
            actions.Children.Add(_exportExternal);
            _exportExternal.Click += async (_, _) =>
                await ExportExternalAsync();
            ToolTip.SetTip(_exportExternal, new RichTip(
                "Export entire captured inventory",
                null,
                "Choose a folder and unused filename. The sensitivity review explains that filters and chart scope do not reduce the complete inventory."));
            _exportReport.IsVisible = _services is not null;
            actions.Children.Add(_exportReport);
            _exportReport.Click += async (_, _) =>
                await ExportReportAsync();
            ToolTip.SetTip(_exportReport, new RichTip(
                "Export a captured report",
                null,
                "Choose Markdown, HTML, spreadsheet-safe CSV or the current PNG/SVG chart, the explicit captured scope, and whether to omit names and locations. Existing destination files are kept."));
            Button history = new() { Content = "History…", IsVisible = _services is not null };
            history.Click += async (_, _) => await ShowHistoryAsync();
            actions.Children.Add(history);
            _saveInventory.Click += async (_, _) => await SaveInventoryAsync();
            _openInventory.Click += async (_, _) => await OpenInventoryAsync(false);
            ToolTip.SetTip(_saveInventory, new RichTip(
                "Save the whole captured inventory",
                null,
                "Save all recorded paths and metadata without file contents. The display filter does not limit the inventory. Current display settings are retained; marks and the basket are not saved."));
            ToolTip.SetTip(_openInventory, new RichTip(
                "Open captured observations",
                null,
                "Open a named inventory from this LanteZo profile. Its recorded locations are not reconnected and it grants no file actions."));
            // Sets the initial availability of every button just added.
            RefreshIndexedPersistence();
        }
        /// <summary>
        /// One blocking reason is chosen in this order: no services, storage stopped, unconfirmed
        /// close, busy. The same reason is offered to every persistence button.
        /// </summary>
        private void RefreshIndexedPersistence()
        {
            if (_disposed)
            {
                return;
            }
            string? blocked = _services is null ? "This window has no LanteZo profile to keep analyses in."
                : _services.Io.IsStopped ? "LanteZo is stopping its storage work."
                : _actualWork.HasUnconfirmedClose
                    ? "Closing a source could not be confirmed. Keep these observations and restart LanteZo."
                    : _persistenceBusy
                        ? DiskSpaceWindow.PersistenceBusy
                        : null;
            DiskSpaceWindow.Offer(_saveInventory, blocked);
            DiskSpaceWindow.Offer(_openInventory, blocked);
            // Compare has an extra reason when the window cannot add another session. It is used
            // only when no general reason applies.
            DiskSpaceWindow.Offer(_compareInventory, blocked ??
                (_window.CanAddSession ? null
                    : "Eight analyses are open. Close one to compare."));
            DiskSpaceWindow.Offer(_openIndexedComparison, blocked);
            DiskSpaceWindow.Offer(_importExternal, blocked);
            DiskSpaceWindow.Offer(_exportExternal, blocked);
            DiskSpaceWindow.Offer(_exportReport, blocked);
        }
        /// <summary>
        /// Only a non-comparison reference with the same id and a name equal ignoring case clears
        /// the saved state. Anything else is left alone.
        /// </summary>
        void IAnalysisSavedReferenceTarget.ForgetSavedReference(Guid id, string name,
            bool comparison)
        {
            if (_disposed || comparison || _savedInventoryId != id ||
                !string.Equals(_savedInventoryName, name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _savedInventoryId = null;
            _savedInventoryName = null;
            _revisionSaved = false;
            _status.Text = "These observations no longer have a confirmed saved copy. Save a new copy to keep them.";
            RefreshIndexedPersistence();
        }
        private AnalysisSavedView CapturePublishedView()
        {
            // With no active filter, an empty text with both flags false is saved.
            AnalysisFilterRequest filter = _grouping?.Filter?.Request ??
                _explorer.Filter?.Request ??
                new(string.Empty, false, false);
            AnalysisMetric metric = _grouping?.Metric ?? _explorer.Metric;
            AnalysisGroupingDimension grouping = _shownGrouping;
            // A group page's sort wins. Otherwise the hierarchy sort is mapped by
            // IndexedSavedSort, defaulting to Size (ActiveMetric) with descending true.
            AnalysisTableSort sort = _groupPage?.Sort ??
                IndexedSavedSort(_shownPage?.Sort ?? AnalysisHierarchySort.Size);
            bool descending = _groupPage?.Descending ??
                _shownPage?.Descending ?? true;
            string other = _grouping is not null
                ? _grouping.OtherScopeKey ?? _groupKey ?? "scope"
                : _explorer.OtherScopeKey ?? (_scope == 0
                    ? "scope" : AnalysisTree.Key(_scope));
            // Chart mode index 1 saves "Sunburst", index 2 "Table", and any other index "Treemap".
            return new(metric, _chartMode.SelectedIndex == 1 ? "Sunburst" :
                    _chartMode.SelectedIndex == 2 ? "Table" : "Treemap",
                    filter.Text, filter.RootId, other,
                    filter.CaseSensitive, filter.UnknownOnly,
                    sort, descending)
            {
                Grouping = grouping,
                ColorDimension = (AnalysisColorDimension)_color.SelectedIndex,
                RootDisplayIds = filter.RootDisplayIds,
                PanelFilter = filter.PanelFilter,
            };
        }
        /// <summary>
        /// Maps hierarchy sorts to table sorts. An unmapped value throws rather than saving a wrong
        /// order.
        /// </summary>
        private static AnalysisTableSort IndexedSavedSort(
            AnalysisHierarchySort sort) => sort switch
            {
                AnalysisHierarchySort.Size => AnalysisTableSort.ActiveMetric,
                AnalysisHierarchySort.Name => AnalysisTableSort.Name,
                AnalysisHierarchySort.FileSize => AnalysisTableSort.FileSize,
                AnalysisHierarchySort.State => AnalysisTableSort.MeasurementState,
                AnalysisHierarchySort.Objects => AnalysisTableSort.FilePaths,
                _ => throw new InvalidOperationException(
                    "Unsupported displayed table order."),
            };
        /// <summary>
        /// Turns the store's name validation into a user message. A null name is validated as an
        /// empty string, and only ArgumentException is translated.
        /// </summary>
        private static string? InventoryFilenameError(string? name)
        {
            try
            {
                AnalysisPrivateInventoryStore.ValidateName(name ?? string.Empty);
                return null;
            }
            catch (ArgumentException)
            {
                return "Use a portable filename ending in .fcdsa (up to 120 characters).";
            }
        }
        private async Task SaveInventoryAsync()
        {
            // Returns quietly when disposed, already busy or without a usable store, so a second
            // click cannot start a parallel save.
            if (_disposed || _persistenceBusy || !HasInventoryStore)
            {
                return;
            }
            // Clears the notice from an earlier save so AppendPersistenceNotice cannot put back
            // stale text.
            _persistenceNotice = null;
            using IDisposable actualWork = _actualWork.Enter();
            using CancellationTokenSource cancel =
                CancellationTokenSource.CreateLinkedTokenSource(
                    _selectionLifetime.Token);
            // The cancellation source is linked to the selection lifetime, so ending that lifetime
            // also cancels the save.
            _inventoryCancel = cancel;
            // Busy is set before refreshing so every persistence button is blocked during the
            // dialog and the save.
            _persistenceBusy = true;
            Interaction(true);
            RefreshIndexedPersistence();
            try
            {
                // The view is captured before any await, so the settings saved are the ones shown
                // when Save was clicked.
                AnalysisSavedView view = CapturePublishedView();
                // The lease keeps the captured dataset available through the dialog and the save.
                // await using releases it on every exit, including early returns.
                await using AnalysisDatasetLease captured =
                    await _source.RetainAsync(cancel.Token);
                // The default name ends in .fcdsa, and MaxLength 120 matches the limit named in
                // InventoryFilenameError.
                TextBox name = new()
                {
                    Text = "Analysis " + DiskSpaceViewModel.FileStamp(DateTime.Now) +
                        ".fcdsa",
                    MaxLength = 120,
                };
                AutomationProperties.SetName(name, "Inventory filename");
                TextBlock error = new() { TextWrapping = TextWrapping.Wrap };
                StackPanel stack = new() { Spacing = 8 };
                stack.Children.Add(new TextBlock
                {
                    Text = "Save the entire captured inventory, including paths, identities and metadata. File contents are excluded. The display filter and current table page do not limit this save. Marks and the review basket are not saved.",
                    TextWrapping = TextWrapping.Wrap,
                });
                stack.Children.Add(new TextBlock
                {
                    Text = "Saved analyses folder: " +
                        AnalysisNames.Display(_services!.Paths.AnalysisSnapshotsDirectory, 4096) +
                        "\nObserved " +
                        DiskSpaceViewModel.LocalInterval(
                            captured.Descriptor.Identity.StartedUtc,
                            captured.Descriptor.Identity.ObservedUtc) +
                        (captured.Descriptor.Coverage == NamespaceCoverage.Complete
                            ? " · complete under the recorded scan policy."
                            : " · partial observations remain partial."),
                    TextWrapping = TextWrapping.Wrap,
                });
                stack.Children.Add(name);
                stack.Children.Add(error);
                // An empty box shows no error. Otherwise the text is the validation message, or
                // null when the name is valid.
                name.TextChanged += (_, _) =>
                    error.Text = string.IsNullOrEmpty(name.Text)
                        ? "" : InventoryFilenameError(name.Text);
                // The closer is stored in a field while the dialog is open and cleared in the
                // finally.
                DialogCloser closer = new();
                _inventoryCloser = closer;
                DiskSpaceWindow.WatchEnter(name);
                // Save becomes available only while the name passes validation. Cancel is the
                // other choice.
                object? choice = await _window._dialogs.ShowCustomAsync(
                    "Save named analysis", stack, [
                        new DialogButton("Cancel", false, true, true),
                        new DialogButton("Save new inventory", true)
                        {
                            IsAvailable = () => InventoryFilenameError(name.Text) is null,
                        }],
                    result: name, closer: closer);
                // When the dialog did not return true but Enter was pressed with a non-blank name,
                // the status says the Enter did not save.
                if ((choice is not bool || !(bool)choice) && !_disposed &&
                    DiskSpaceWindow.EnterPressed(name) &&
                    !string.IsNullOrWhiteSpace(name.Text))
                    _status.Text = NotSavedByEnter;
                if (choice is true && !_disposed)
                {
                    // Looks for an existing entry with this name first. If one is found, the
                    // replacement path handles the save and this method returns.
                    AnalysisSavedEntry? existing = await InventoryProgressAsync(
                        "Checking inventory name", token =>
                            AnalysisOwnedStoreAccess.FindReplacementTargetAsync(
                                _services!, name.Text!, token), cancel);
                    if (_disposed)
                    {
                        return;
                    }
                    if (existing is not null)
                    {
                        await ReplaceInventoryAsync(existing.InventoryId,
                            captured, view, cancel);
                        return;
                    }
                    AnalysisInventoryReceipt receipt = await InventoryProgressAsync(
                        "Saving inventory", async token =>
                        {
                            // saved is set as soon as the store returns. If disposing the prepared
                            // acquisition then throws, the name is already published, so the
                            // failure is rethrown as publication-uncertain.
                            AnalysisInventoryReceipt? saved = null;
                            try
                            {
                                AnalysisIndexedAcquisition prepared =
                                    await AnalysisIndexedAcquisition.PrepareAsync(
                                        _services!, token);
                                try
                                {
                                    return saved = await prepared.SaveInventoryAsync(
                                        captured, name.Text!, view, token);
                                }
                                finally
                                {
                                    await prepared.DisposeAsync();
                                }
                            }
                            catch (Exception exception) when (saved is not null)
                            {
                                throw new AnalysisPublicationUncertainException(
                                    saved.Name, exception);
                            }
                        }, cancel);
                    // The receipt is recorded even if the view was disposed meanwhile. Only the
                    // status text is skipped.
                    _revisionSaved = true;
                    _savedInventoryName = receipt.Name;
                    _savedInventoryId = receipt.InventoryId;
                    if (!_disposed)
                    {
                        _status.Text = "Saved " + AnalysisNames.Display(receipt.Name, 240) +
                            ". The whole captured inventory and its displayed settings were saved.";
                    }
                }
            }
            catch (AnalysisCatalogUpdateException exception)
            {
                // The file was written but its catalog entry failed. The receipt from the
                // exception is still recorded as the saved copy.
                RememberViewCloseFailure(exception);
                _revisionSaved = true;
                _savedInventoryName = exception.Receipt.Name;
                _savedInventoryId = exception.Receipt.InventoryId;
                if (!_disposed)
                {
                    _status.Text = "Saved " +
                        AnalysisNames.Display(exception.Receipt.Name, 240) +
                        ", but its catalog entry is incomplete. Keep the file and open it by filename.";
                }
            }
            catch (AnalysisPublicationUncertainException exception)
            {
                // No receipt is recorded here. Only the status warns that the published file
                // should be kept.
                RememberViewCloseFailure(exception);
                if (!_disposed)
                {
                    _status.Text =
                        "The inventory name was published, but durability is uncertain. Keep that file and inspect it before retrying.";
                }
            }
            catch (OperationCanceledException)
            {
                if (!_disposed)
                {
                    _status.Text = "Inventory save canceled. No successful save is claimed.";
                }
            }
            catch (Exception ex) when (Expected(ex))
            {
                RememberViewCloseFailure(ex);
                if (!_disposed)
                {
                    _status.Text = "Inventory was not saved: " +
                        AnalysisNames.Display(ex.Message, 400);
                }
            }
            finally
            {
                // The cancellation field is cleared only if it is still this call's source. Busy,
                // interaction and button state are reset on every path.
                if (ReferenceEquals(_inventoryCancel, cancel)) _inventoryCancel = null;
                _inventoryCloser = null;
                _persistenceBusy = false;
                Interaction(false);
                RefreshIndexedPersistence();
            }
        }
    }
}

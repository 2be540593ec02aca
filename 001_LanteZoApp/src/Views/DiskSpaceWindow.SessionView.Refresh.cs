/*
 * Refresh copies the current state of the session's view model into every control of this session
 * view: setup versus results layout, scan controls, persistence actions and their refusal reasons,
 * scope and coverage text, notices, the results table and charts, and the inspector. Everything is
 * rebuilt from Model and a few cached fields, so Refresh can be called after any change. It is
 * skipped entirely for comparison sessions and after disposal. Several controls are shared and
 * moved between parent panels, and a few values are cached so that only a real change rebuilds
 * choices, tooltips or table rows. Width-dependent layout is decided here too, using 640 px as the
 * narrow threshold.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using SkiaSharp;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        /// <summary>
        /// Rebuilds the whole view from Model; _updating stays true for the full update and is
        /// cleared in finally, even if a step throws.
        /// </summary>
        private void Refresh()
        {
            if (Model.Comparison is not null) return;
            if (_disposed) return;
            _updating = true;
            try
        {
            // setup means no scan has started yet; scanSetup further requires that no tree exists,
            // which is the only case where the target list fills the window.
            bool setup = Model.Phase == AnalysisPhase.New;
            bool scanSetup = setup && Model.Tree is null;
            // The open and import actions belong to the setup bar while choosing scan targets and
            // to the analysis command bar otherwise.
            var openBar = scanSetup ? _setupActions : _analysisActions.Commands;
            // Collapse saved-results UI before moving the shared controls to
            // the other bar.
            if (!ReferenceEquals(_openSaved.Parent, openBar))
            {
                // Only _openSaved's parent is checked, because all three controls always move
                // together.
                _analysisActions.Collapse();
                // Each control is inserted at index 0, so in the analysis bar they end up ordered
                // _openSaved, _importExternal, _openComparison. During scan setup only _openSaved
                // goes to _setupActions; the other two go to _setupOpenActions.
                foreach (var c in new[] { _openComparison, _importExternal, _openSaved })
                {
                    (c.Parent as Panel)?.Children.Remove(c);
                    ((scanSetup && c != _openSaved) ? _setupOpenActions : openBar).Children.Insert(0, c);
                }
            }
            // Without a tree the ribbon receives an empty dictionary, so capacities from an
            // earlier result are never shown.
            DiskSpaceWindow.RefreshVolumeCapacityRibbon(_volumeCapacityRibbon,
                Model.Tree is null ? ImmutableDictionary<string, AnalysisVolumeCapacity>.Empty : Model.VolumeCapacities);
            _setupViewport.IsVisible = setup;
            // Keep a bounded, readable setup workspace. Expand only a scan's target
            // list.
            _setupViewport.MaxHeight = scanSetup ? Double.PositiveInfinity : 250;
            // The resource limits for results are shown only once the session has left the New
            // phase.
            _resultResourceLimits.IsVisible = !setup;
            // During scan setup the target list keeps at least 80 px; otherwise it can collapse
            // completely.
            _setupViewport.MinHeight = scanSetup ? 80 : 0;
            // While the view model is preparing, every setup input is disabled so targets and
            // options cannot change mid-preparation.
            _roots.IsEnabled = !Model.IsPreparing;
            _start.IsEnabled = !Model.IsPreparing;
            _start.IsVisible = setup;
            _startLists.IsVisible = scanSetup;
            _startLists.IsEnabled = !Model.IsPreparing;
            // _scanPanelFolder may be null, so it is only shown and enabled when it exists.
            if (_scanPanelFolder is not null)
            {
                _scanPanelFolder.IsVisible = scanSetup;
                _scanPanelFolder.IsEnabled = !Model.IsPreparing;
            }
            _folderExclusionSetup.IsEnabled = !Model.IsPreparing;
            _usePanelFilter.IsEnabled = !Model.IsPreparing;
            _usePrivateIndex.IsEnabled = !Model.IsPreparing;
            RefreshFastNtfsSetup();
            // Scan setup gives the star row to the setup area (row 0) and zero height to row 2;
            // results reverse this, with row 0 sized to content and row 2 taking the remaining
            // space.
            RowDefinitions![0].Height = scanSetup ? new(1, GridUnitType.Star) : GridLength.Auto;
            RowDefinitions[2].Height = scanSetup ? new(0) : new(1, GridUnitType.Star);
            _basketHost.IsVisible = !scanSetup;
            _explorer.IsVisible = !scanSetup;
            _viewSummary.IsVisible = !scanSetup;
            foreach (var control in _dataControls)
                control.IsVisible = !scanSetup;
            // The status line lives inside the setup panel during scan setup and directly in this
            // grid otherwise. It is moved only when its parent differs, and gets a 10/3/10/8
            // margin outside setup.
            Panel statusHost = scanSetup ? _setup : this;
            if (!ReferenceEquals(_status.Parent, statusHost))
            {
                (_status.Parent as Panel)?.Children.Remove(_status);
                _status.Margin = scanSetup ? default : new Thickness(10, 3, 10, 8);
                statusHost.Children.Add(_status);
            }
            // Stop is offered both while running and while preparing, where its label becomes
            // "Stop binding".
            _stop.IsVisible = Model.Running || Model.IsPreparing;
            RefreshScanProgress();
            _components.IsEnabled = !Model.IsPreparing && Model.Phase == AnalysisPhase.New;
            _resolved.Text = Model.ResolvedTargets;
            _status.Text = _statusHint ?? Model.Status;
            _error.Text = Model.FilterError;
            _error.IsVisible = Model.FilterError is not null;
            // Offer receives null when the action is allowed, otherwise the text explaining why
            // not; pausing is refused with a specific message while still preparing.
            Offer(_pause, Model.CanPause ? null :
                Model.IsPreparing ? "Pause is available once the scan has started." : "This scan cannot pause now.");
            _stop.IsEnabled = Model.Running || Model.IsPreparing;
            _pause.IsVisible = Model.Running || Model.CanPause;
            // The scan control group is hidden when neither Pause nor Stop is visible, and rescan
            // help is shown in that case outside scan setup.
            _scanControls.IsVisible = _pause.IsVisible || _stop.IsVisible;
            _rescanHelp.IsVisible = !scanSetup && !_scanControls.IsVisible;
            // A change in this view's width discards the remembered scan slot width and its
            // minimum, so the slot is measured again for the new width.
            if (Bounds.Width != _scanSlotWindowWidth)
            {
                _scanSlotWindowWidth = Bounds.Width;
                _scanSlotWidth = 0;
                _scanSlot.MinWidth = 0;
            }
            RefreshRescanAvailability();
            // A running persistence operation takes precedence over any refusal from the model for
            // save, open, import, export and compare.
            Offer(_save, _persistenceBusy ? PersistenceBusy : Model.SaveRefusal);
            Offer(_openSaved, _persistenceBusy ? PersistenceBusy : Model.PrivateStorageRefusal);
            // Import is allowed only when the storage I/O service exists and is not stopped, and
            // no source close is unconfirmed. A null HistoryServices also fails the pattern and
            // produces the stopping message.
            Offer(_importExternal, _persistenceBusy ? PersistenceBusy
                : Model.HistoryServices is { Io: { IsStopped: false } }
                    ? _actualWork.HasUnconfirmedClose
                        ? "Closing a source could not be confirmed. Keep these observations and restart LanteZo." : null
                    : "LanteZo is stopping its storage work.");
            var exportExternal = _exportExternal;
            var exportReport = _exportReport;
            // Both export actions are hidden during scan setup and whenever history services are
            // absent.
            var external = !scanSetup && Model.HistoryServices is not null;
            exportReport.IsVisible = external;
            exportExternal.IsVisible = external;
            // Export refusal precedence: persistence busy, then an unconfirmed source close, then
            // the model's own refusal.
            string? export = _persistenceBusy ? PersistenceBusy
                : _actualWork.HasUnconfirmedClose ? "Closing a source could not be confirmed. Keep these observations and restart LanteZo."
                : Model.ExportRefusal;
            Offer(_exportExternal, export);
            // The report export has a fixed refusal in a comparison, while the external export
            // uses the shared reason.
            Offer(_exportReport, IsComparison ? "A comparison exports from its own Export menu." : export);
            Offer(_compare, _persistenceBusy ? PersistenceBusy : Model.CompareRefusal);
            RefreshComparisonPersistence();
            _stop.Content = Model.IsPreparing ? "Stop binding" : "Stop";
            // While a pause is only requested, the button already reads Resume, matching the
            // Paused state.
            _pause.Content = Model.Phase is AnalysisPhase.Paused
                or AnalysisPhase.PauseRequested ? "Resume" : "Pause";
            var tree = Model.Tree;
            // The panel filter status shows while a filter is pending or applied; the text
            // distinguishes applied, waiting for the scan to end, and still preparing.
            _panelFilterStatus.IsVisible = Model.PanelFilter is not null || Model.PanelFilterApplied;
            _panelFilterStatus.Text = Model.PanelFilterApplied ? "Panel filter active"
                : Model.Running ? "Panel filter will apply after the scan"
                : "Preparing panel filter";
            // The grouping combo box index is the numeric value of Model.Grouping.
            _group.SelectedIndex = (int)Model.Grouping;
            var showHierarchy = _showHierarchy;
            // Show in hierarchy applies only to groupings that keep the namespace projection, and
            // it is refused unless the focused key (or "" when nothing is focused) maps to an item
            // with a NodeId.
            showHierarchy.IsVisible = tree is not null
                && !AnalysisGroupingRules.UsesNamespaceProjection(tree.GroupingDimension);
            Offer(showHierarchy, tree?.Items.GetValueOrDefault(Model.Selection.Focus ?? "")?.NodeId is null
                ? "Select an observed entry; a group has no single captured folder." : null);
            // The root filter choices are rebuilt only when the snapshot's root collection differs
            // from the one last shown, which keeps the current selection stable across refreshes.
            if (tree is not null && !_shownRoots.Equals(tree.Snapshot.Roots))
            {
                _shownRoots = tree.Snapshot.Roots;
                // The first choice has a null Id and stands for all locations; each root shows its
                // label cut to 80 characters and its display id cut to 256 in brackets.
                RootChoice[] choices = [
                    new(null, "All locations"),
                    .. _shownRoots.Select(r => new RootChoice(
                        r.Id, AnalysisNames.Display(r.Label, 80, true)
                        + " [" + AnalysisNames.Display(Model.RootDisplayId(r.Id), 256) + "]"))];
                _rootFilter.ItemsSource = choices;
                // A null RootFilter selects "All locations"; an id missing from the new roots
                // leaves no selection.
                _rootFilter.SelectedItem = choices.FirstOrDefault(c => c.Id == Model.RootFilter);
            }
            // The root filter is shown only when the snapshot has two or more roots.
            _rootFilter.IsVisible = tree is not null && tree.Snapshot.Roots.Length > 1;
            _unknown.IsVisible = tree is not null
                && (tree.Projection.UnknownFilterNodes.Count > 0
                    || tree.Projection.IncludesUnknownFilterResults);
            // The toggle label switches between returning to confirmed matches and inspecting
            // uncertain results, with the count formatted with thousands separators.
            _unknown.Content = tree?.Projection.IncludesUnknownFilterResults == true
                ? "Show confirmed matches"
                : $"Inspect {tree?.Projection.UnknownFilterNodes.Count ?? 0:N0} uncertain results";
            string scope = tree is null ? "Captured scope appears here after Start."
                : DiskSpaceWindow.ResultScopeName(tree, Model.Selection.Scope);
            RefreshBreadcrumbs();
            // A width of 0, before the first layout, is not treated as narrow; only a positive
            // width below 640 is.
            bool narrow = Bounds.Width is > 0 and < 640;
            // rescope is read before _scope.IsVisible is updated below, so it is true only on the
            // refresh where a tree first makes the scope header appear.
            bool rescope = tree is not null && !_scope.IsVisible;
            var scopeValue = DiskSpaceViewModel.WithoutLongPathPrefix(AnalysisNames.Display(scope, 4096));
            _scope.Text = scopeValue;
            var scopeTail = tree is null ? "" : scopeValue + ScopeTrail(Model.Breadcrumbs);
            // The tooltip and automation name are rebuilt only when the scope text plus breadcrumb
            // trail changes; an empty trail (no tree) clears both.
            if (!Equals(_scope.Tag, scopeTail))
            {
                _scope.Tag = scopeTail;
                ToolTip.SetTip(_scope, scopeTail.Length == 0 ? null : new RichTip(scopeValue, null, scopeTail));
                AutomationProperties.SetName(_scope, scopeTail.Length == 0 ? null : "Scope: " + scopeTail);
            }
            // A narrow window limits the scope to one line, otherwise two, with character ellipsis
            // trimming.
            _scope.MaxLines = narrow ? 1 : 2;
            _scope.TextTrimming = TextTrimming.CharacterEllipsis;
            _scope.IsVisible = tree is not null;
            if (rescope)
            {
                // Start each newly revealed header at its origin.
                _toolbarViewport.Offset = new();
                if (_viewport is not null) _viewport.Offset = new();
            }
            var (total, detail) = Model.ScopeReading(narrow);
            _summary.Text = DiskSpaceWindow.KeepMeasurementUnits(total);
            _summaryDetails.Text = detail;
            _summaryDetails.IsVisible = detail.Length > 0;
            bool provisionalReading = false;
            // provisionalReading starts false so it stays false when there is no tree and
            // CoverageReading is not called.
            _coverageHeadline.Text = tree is null ? "" : CoverageReading(tree, narrow, out provisionalReading);
            _coverageStatus.IsVisible = tree is not null;
            // The coverage status is marked as a warning for a provisional reading or when
            // uncertain filter results are being shown.
            _coverageStatus.SetWarning(tree is not null
                && (provisionalReading || tree.Projection.IncludesUnknownFilterResults));
            _coverageDetails.IsVisible = tree is not null;
            // The notice applies only when the totals are known to use incompatible allocation
            // bases; a null tree gives no notice.
            string? pathTotalNotice = tree?.Projection.Totals.CompatibleBasis == false
                ? "These locations report different allocation components. "
                    + "Choose one location to view its On disk total." : null;
            // OfType<string> drops the null notices, so only present messages are joined, one per
            // line.
            _resultNotice.Text = string.Join("\n", new[] {
                pathTotalNotice, Model.AcquisitionWarning, Model.ContinuityNotice }
                .OfType<string>());
            // The chip appears for the first notice present; its title is "Allocation bases
            // differ" for the basis notice, otherwise the acquisition title or the recorded-paths
            // fallback.
            var acquisitionAlert = pathTotalNotice ?? Model.AcquisitionWarning ?? Model.ContinuityNotice;
            _noticeChip.IsVisible = tree is not null && acquisitionAlert is not null;
            _noticeChip.Content = pathTotalNotice is null ? Model.AcquisitionWarningTitle ?? "Comparison by recorded paths"
                : "Allocation bases differ";
            ToolTip.SetTip(_noticeChip, _resultNotice.Text);
            AutomationProperties.SetHelpText(_noticeChip, _resultNotice.Text);
            int exclusionRuleCount = tree is null ? 0
                : AnalysisFolderExclusions.RuleCount(tree.Snapshot.Policy);
            _folderBoundaryCounts.IsVisible = exclusionRuleCount != 0;
            ulong foldersSkipped = tree is null ? 0
                : tree.Snapshot.BoundaryTotals.GetValueOrDefault(
                    AnalysisBoundaryKind.ExcludedFolder);
            // With no exclusion rules the detail is empty and the counts line is hidden; a narrow
            // window shows only the skipped folder count.
            _folderExclusionDetail = exclusionRuleCount == 0 ? ""
                : $"Folder exclusion rules: {exclusionRuleCount:N0}. "
                    + $"Folders skipped: {foldersSkipped:N0}.";
            _folderBoundaryCounts.Text = narrow
                ? $"Folders skipped: {foldersSkipped:N0}"
                : _folderExclusionDetail;
            // The coverage text is assembled from completeness, freshness and a fixed caveat, then
            // extended below with further facts when a tree exists.
            _coverage.Text = tree is null ? "Unknown, unavailable and zero remain separate." :
                (tree.Snapshot.Coverage == NamespaceCoverage.Complete ? "Traversal complete under the captured policy" : "Traversal has gaps") +
                (tree.Snapshot.Freshness == AnalysisFreshness.Live ? ". Observed metadata over time." : ". The source may have changed or become unavailable.") +
                " Reported allocation can share physical blocks; expected free-space gain is unknown.";
            if (tree is not null)
            {
                var totals = tree.Projection.Totals;
                // Issue totals are summed with checked addition, so an overflow throws rather than
                // wrapping; for example totals of 3 and 4 give 7. With no totals recorded, the
                // count of individual issues is used.
                ulong issues = tree.Snapshot.IssueTotals.Count > 0
                    ? tree.Snapshot.IssueTotals.Values.Aggregate(0UL, (a, b) => checked(a + b))
                    : (ulong)tree.Snapshot.Issues.Length;
                _coverage.Text += $" Missing measurements: {totals.Missing.Values.Aggregate(0UL, (a, b) => checked(a + b)):N0}. Traversal boundaries: {tree.BoundaryCount:N0}; issues: {issues:N0}.";
                // Only the "detailed" component preset gets the directory allocation sentence; any
                // other preset text is described as standard.
                _coverage.Text += tree.Snapshot.Policy.ComponentPreset == "detailed"
                    ? " Detailed: directory allocation requested; extra component coverage unknown."
                    : " Standard: reported allocation; extra component coverage unknown.";
                // The qualification sentences are added only when the snapshot carries coverage
                // details with a qualification.
                var qualification = tree.Snapshot.CoverageDetails?.Qualification;
                if (qualification is not null)
                {
                    if (!qualification.EnumerationKnown)
                        _coverage.Text += " Enumeration counts are unavailable for this captured revision.";
                    if (!qualification.StaleScopesComplete)
                        _coverage.Text += " Stale-location samples are incomplete; unlisted locations may also be stale.";
                    if (qualification.HasUnlocatedStaleScopes)
                        _coverage.Text += " Some staleness cannot be assigned to a recorded location.";
                }
                ToolTip.SetTip(_coverage, new RichTip("Measurement coverage",
                    null, tree.ComponentCoverageDescription));
                AutomationProperties.SetHelpText(_coverage, tree.ComponentCoverageDescription);
                // Incompatible allocation bases add guidance to choose a single location for the
                // On disk view.
                if (!totals.CompatibleBasis)
                    _coverage.Text += " These locations report different allocation components. "
                        + "Choose a location for its On disk view; File size and Files remain available together.";
                // Showing uncertain results and excluding them are mutually exclusive messages;
                // the exclusion count appears only when uncertain results exist but are hidden.
                if (tree.Projection.IncludesUnknownFilterResults)
                {
                    _coverageHeadline.Text += " · showing uncertain filter results";
                    _coverage.Text += " Showing uncertain filter results, not confirmed matches.";
                }
                else if (tree.Projection.UnknownFilterNodes.Count > 0)
                    _coverage.Text += $" {tree.Projection.UnknownFilterNodes.Count:N0} uncertain filter results are "
                        + "excluded from confirmed matches.";
                // A filter error takes precedence over a pending query; either way the previously
                // valid filter stays on screen.
                string? filterError = Model.FilterError;
                if (filterError is not null)
                {
                    _coverageHeadline.Text += " · "
                        + AnalysisNames.Display(filterError, 90);
                    _coverage.Text += " " + filterError
                        + " The previous valid filter remains displayed.";
                }
                else if (tree.Projection.FilterText != Model.Query)
                {
                    _coverageHeadline.Text += " · applying filter";
                    _coverage.Text += " The previous valid filter remains displayed "
                        + "while the new query is applied.";
                }
                // A running scan warns that ranking can change; a finished but incomplete snapshot
                // says unread scopes remain unknown instead.
                if (Model.Running) _coverage.Text += " Known results so far; table ranking can change.";
                else if (tree.Snapshot.Coverage != NamespaceCoverage.Complete)
                    _coverage.Text += " Recorded partial results; unread scopes remain unknown.";
                if (Model.ContinuityNotice is { } continuity)
                    _coverage.Text += " " + continuity;
                if (Model.AcquisitionNotice is { } acquisition)
                    _coverage.Text += " " + acquisition;
                if (Model.HistoryNotice is { } history)
                    _coverage.Text += " " + history;
                // The unverified identity note is added only for the unique file size metric and a
                // positive count.
                if (tree.Projection.Metric == AnalysisMetric.UniqueFileSize
                    && totals.IdentityUnverified > 0)
                    _coverage.Text += $" {totals.IdentityUnverified} path bytes have unverified identities and are excluded from unique chart area.";
            }
            // Rows are replaced only when the model's row collection differs from the one shown,
            // so an unchanged refresh keeps the list and its containers.
            if (!_shownRows.Equals(Model.Rows))
            {
                var moveFocusToRows = _list.IsKeyboardFocusWithin;
                bool restoreActiveControl =
                    _window.FocusManager?.GetFocusedElement() is CheckBox;
                // Each replacement increments the revision; the posted callback compares against
                // it, so only the latest replacement restores focus.
                long focusRevision = ++_tableFocusRevision;
                // Rows are being replaced; keep keyboard focus in the list and
                // return it to the selected row once the new rows are laid out.
                if (moveFocusToRows) _list.Focus();
                _shownRows = Model.Rows;
                _list.ItemsSource = Model.Rows;
                // At Loaded priority the new containers exist; focus is restored only if the view
                // is alive, no dialog is open and the list itself still holds focus. If a check
                // box had focus before, the check box in the selected row gets it back.
                if (moveFocusToRows)
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_disposed || focusRevision != _tableFocusRevision
                            || _window._dialogs.IsOpen
                            || _window.FocusManager?.GetFocusedElement() != _list) return;
                        if (_list.SelectedIndex < 0
                            || _list.ContainerFromIndex(_list.SelectedIndex) is not Control container)
                            return;
                        if (restoreActiveControl
                            && container.GetVisualDescendants().OfType<CheckBox>()
                                .FirstOrDefault() is { } check)
                            check.Focus();
                        else
                            container.Focus();
                    }, DispatcherPriority.Loaded);
            }
            // The selected row is found by key; when the focus is not among the rows the selection
            // becomes null.
            _list.SelectedItem = Model.Rows.FirstOrDefault(r => r.Key == Model.Selection.Focus);
            RefreshSortHeaders();
            if (tree is not null)
            {
                _legend.SetView(Model.ColorDimension, tree.ObservedUtc);
                // The treemap and sunburst receive the same scope, focus, marks and color
                // dimension, so both charts always agree.
                _treemap.SetView(tree, Model.Selection.Scope,
                    Model.Selection.Focus, Model.Selection.Marks, Model.ColorDimension);
                _sunburst.SetView(tree, Model.Selection.Scope,
                    Model.Selection.Focus, Model.Selection.Marks, Model.ColorDimension);
                var focus = tree.Items.GetValueOrDefault(Model.Selection.Focus ?? "");
                (AnalysisTreeItem Node, int Order)? other = focus is null && Model.Selection.Focus?.StartsWith("other:", StringComparison.Ordinal) == true
                    ? OtherBucket(tree, Model.Selection.Focus) : null;
                _bindCurrentSource.IsVisible = RecordedChoice() is not null;
                Offer(_copyDetails, focus is null && other is null
                    ? "Select an entry in the chart or the table first." : null);
                _measurementDetails.IsVisible = focus is not null || other is not null;
                _inspectorExact.Text = (focus ?? other?.Node) is { } exact
                    ? DiskSpaceViewModel.InspectorExactMeasurements(exact, tree.Projection.Metric) : "";
                // The clipboard path is shown cut to 4096 characters; an empty reason becomes no
                // note, and no path gives nulls for both.
                var (path, note) = Model.FocusedClipboardPath() is (string literal, var reason)
                    ? (AnalysisNames.Display(literal, 4096, false), reason.Length == 0 ? null : reason) : ((string?)null, (string?)null);
                // For a regular entry the inspector text joins status, note, package contents,
                // path, name evidence and warnings, dropping blank or null lines.
                if (other is not null)
                    _selectionReading.Show(other.Value.Node, tree.Projection.Metric, OtherBucketNotes(other.Value.Order));
                else _selectionReading.Show(focus, tree.Projection.Metric,
                    focus is null ? "Choose an entry in either chart or the table to inspect it."
                    : string.Join('\n', new[] {
                        DiskSpaceViewModel.StatusText(focus), note,
                        DiskSpaceWindow.HasMacPackageName(focus, tree.Snapshot.Policy)
                            ? DiskSpaceWindow.MacPackageContents(tree.Snapshot.Policy) : null,
                        path, focus.NameEvidence,
                        focus.IdentityUnverified > 0
                            ? $"Identity-unverified path bytes: {focus.IdentityUnverified}. Aliases may be counted more than once."
                            : null,
                        focus.SharedElsewhere ? (focus.ChargeLocation ?? "Shared objects are charged once at their common parent.") + " Removing one alias does not promise free space." : null,
                        !AnalysisGroupingRules.UsesNamespaceProjection(tree.GroupingDimension) && focus.Synthetic
                            ? $"Current captured members: {focus.Members.Length:N0}. Mark current members captures these paths; future observations are not selected."
                            : null,
                        focus.Unknown ? "Some requested measurements or namespace entries are unknown." : null
                    }.Where(s => !string.IsNullOrWhiteSpace(s))));
            }
            RefreshMemorySelection();
            // Charts stack in the third mode or whenever width is below 640, which here includes a
            // width of 0.
            bool stackCharts = _mode.SelectedIndex == 2 || Bounds.Width < 640;
            narrow = Bounds.Width is > 0 and < 640;
            // While narrow the chart view is unavailable, not hidden, and
            // says why.
            if (_mode.IsEnabled == narrow)
            {
                _mode.IsEnabled = !narrow;
                AutomationProperties.SetHelpText(_mode, narrow
                    ? "The chart needs a window at least 640 px wide; a narrow window shows the table."
                    : null);
                ToolTip.SetShowOnDisabled(_mode, true);
                ToolTip.SetTip(_mode, narrow ? new RichTip("Chart view", null, "Unavailable: The chart needs a window at least 640 px wide; a narrow window shows the table.") : null);
            }
            narrow = Bounds.Width is > 0 and < 640;
            ApplyCompactToolbar(narrow);
            _legend.IsVisible = tree is not null && !stackCharts;
            _chartHost.IsVisible = !stackCharts;
            _treemap.IsVisible = _mode.SelectedIndex == 0;
            _sunburst.IsVisible = _mode.SelectedIndex == 1;
            ApplySplit(stackCharts);
            _explorer.RowDefinitions![1].Height = stackCharts ? new(0) : GridLength.Auto;
            // The inspector takes a 300 px column when it fits; otherwise the column collapses and
            // the Inspect button is offered outside scan setup.
            bool showInspector = InspectorFits;
            _inspectorScroll.IsVisible = showInspector;
            _explorer.ColumnDefinitions![1].Width = showInspector ? new(300) : new(0);
            _inspect.IsVisible = !scanSetup && !showInspector;
            Offer(_inspect, tree is null ? "Wait until the first results are shown." : null);
            // The window's tab label is refreshed last, after all session state has been applied.
            _window.RefreshTabName(this);
        }
            finally { _updating = false; }
        }
    }
}

/*
 * Renders one recorded side of an indexed comparison as a treemap or sunburst beside the
 * accounting table, and formats amounts, differences and change kinds for display. AddCharts
 * builds the chart controls and sends chart clicks to ActivateChartAsync. ApplyChartAsync gets a
 * disposable chart owner from the comparison result and loads a projection for a scope. Navigation
 * and activation then replace the projection or the focus, and DrawChart redraws from the shared
 * fields _chartOwner, _chartProjection, _chartFocus and _chartMode. Activating an entry also finds
 * its row in the paged table and inspects it, so the chart and the table stay in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
private sealed partial class IndexedComparisonView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
{
    private readonly DiskSpaceWindow _window;
    private readonly AnalysisSessionAdmission.Slot _admission;
    private readonly AnalysisDatasetLease _previousSource;
    private readonly AnalysisDatasetLease _currentSource;
    private readonly ImmutableDictionary<string, string> _mapping;
    private readonly DiskSpaceWindow.IndexedComparisonBuilder _compare;
    private readonly AppServices _services;
    private readonly string _previousLabel;
    private readonly ImmutableDictionary<string, string> _previousRootIds;
    private readonly ImmutableDictionary<string, string> _currentRootIds;
    private readonly AnalysisViewWork _work;
    private readonly CancellationTokenSource _lifetime = new();
    private AnalysisIndexedComparison? _result;
    private AnalysisIndexedComparison.Query? _queryResult;
    private AnalysisComparisonView _applied = new();
    private readonly ComboBox _metric;
    private readonly TextBox _queryText;
    private readonly ComboBox _querySide, _cohort, _order;
    private readonly TextBlock _appliedDescription, _summary, _compatibility, _status, _range;
    private readonly Border _growth;
    private readonly ListBox _rows;
    private readonly Side _before, _after;
    private readonly ComboBox _chartChoice, _chartSide, _chartRoot;
    private readonly StackPanel _chartHost;
    private readonly TextBlock _chartCaption;
    private readonly TreemapControl _chartTreemap;
    private readonly SunburstControl _chartSunburst;
    private readonly AnalysisColorLegend _chartLegend;
    /// <summary>
    /// Roots listed by the chart owner, kept in the same order as the items of _chartRoot, so a
    /// combo-box index picks an entry here.
    /// </summary>
    private ImmutableArray<(ulong Id, string Name)> _chartRoots = [];
    /// <summary>
    /// Holds the chart resources for one captured side; it is disposed whenever it is replaced or
    /// the chart is closed.
    /// </summary>
    private AnalysisIndexedComparison.Chart? _chartOwner;
    private AnalysisIndexedComparisonChartProjection? _chartProjection;
    private string? _chartFocus;
    /// <summary>
    /// Follows _chartChoice indexes: 0 is the table (no chart shown), 1 is the treemap and 2 is the
    /// sunburst.
    /// </summary>
    private int _chartMode;
    private bool _chartInteracting;
    private const int PageSize = 32;
    private DisplayPage _page = new(new AnalysisDatasetPage<AnalysisIndexedComparisonRow>(0, 0, []), []);
    private LanteZo.Core.Analysis.AnalysisMetric _publishedMetric = LanteZo.Core.Analysis.AnalysisMetric.OnDisk;
    private AnalysisIndexedComparisonRow? _selected;
    private ulong _focusedPath;
    private bool _previousFocus;
    private DialogCloser? _reviewCloser;
    private bool _busy, _disposed, _publishing;
    private Func<Task>? _queued;
    private AnalysisComparisonView? _savedComparisonView;
    private Guid? _savedComparisonId;
    private string? _savedComparisonName;

    /// <summary>
    /// Builds the chart controls and wires them up. The chart choice row goes straight into the
    /// view, while the caption, navigation row, both charts and the legend go into _chartHost,
    /// which DrawChart shows or hides as one unit.
    /// </summary>
    private void AddCharts()
    {
        AutomationProperties.SetName(_chartChoice, "Comparison chart");
        AutomationProperties.SetName(_chartSide, "Comparison chart side");
        AutomationProperties.SetName(_chartRoot, "Recorded comparison chart location");
        AutomationProperties.SetAutomationId(_chartCaption, "Comparison chart scope");
        // A polite live setting lets screen readers announce caption changes after navigation
        // without interrupting the user.
        AutomationProperties.SetLiveSetting(_chartCaption, AutomationLiveSetting.Polite);
        _chartApply = Button("Apply comparison chart", () => ApplyChartAsync(), "Show Table, Treemap or Sunburst for the selected captured side. Area is its observed amount, never a signed difference.");
        _chartAll = Button("All comparison locations", () => NavigateChartAsync("scope"), "Show the full captured hierarchy on the applied chart side.");
        _chartUp = Button("Up comparison chart", () => { if (_chartProjection is { } chart) NavigateChartAsync(chart.ParentOf(chart.Scope)); }, "Open the recorded parent without opening a filesystem source.");
        // The bounds check covers SelectedIndex -1 (nothing selected) and a list that has just
        // been replaced.
        _chartOpenRoot = Button("Open comparison location", () => { var index = _chartRoot.SelectedIndex; if (index >= 0 && index < _chartRoots.Length) NavigateChartAsync(AnalysisTree.Key(_chartRoots[index].Id)); }, "Explore one recorded location. Incompatible On disk component bases have separate charts.");
        Children.Add(new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { _chartChoice, _chartSide, _chartApply } });
        _chartHost.Children.Add(_chartCaption);
        _chartHost.Children.Add(new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { _chartAll, _chartUp, _chartRoot, _chartOpenRoot } });
        _chartHost.Children.Add(_chartTreemap);
        _chartHost.Children.Add(_chartSunburst);
        _chartHost.Children.Add(_chartLegend);
        Children.Add(_chartHost);
        // Both chart controls share the same handlers; the drill flag decides whether activation
        // opens the entry as a new scope or only focuses it.
        foreach (var view in new AnalysisChartControl[] { _chartTreemap, _chartSunburst })
        {
            view.Activated += (key, _, drill) => ActivateChartAsync(key, drill);
            // The flag is stored before Refresh; RefreshCharts reads it to disable chart selection
            // while an interaction is in progress.
            view.InteractionChanged += active => { _chartInteracting = active; Refresh(); };
        }
    }

    /// <summary>
    /// Applies the chosen chart mode and side. Choosing Table closes any chart; any other choice
    /// reuses or rebuilds the owner for the chosen side. Side index 1 means the previous capture.
    /// </summary>
    private Task ApplyChartAsync() => RunAsync("Preparing the captured comparison chart…", async token =>
    {
        var mode = _chartChoice.SelectedIndex;
        if (mode is < 0 or > 2 || _chartSide.SelectedIndex is < 0 or > 1) throw new System.ArgumentException("Choose a chart and recorded side.");
        if (mode == 0) { await CloseChartAsync(); _chartMode = 0; return; }
        if (_result is null) return;
        var previous = _chartSide.SelectedIndex == 1;
        // If the side is unchanged, only the mode changes. For example, switching from Treemap to
        // Sunburst on the current side loads nothing and just redraws.
        if (_chartOwner is { } current && current.Previous == previous) { _chartMode = mode; DrawChart(); return; }
        // The old owner is taken out of the field before it is disposed, so a failed build never
        // leaves a disposed owner in _chartOwner.
        var old = _chartOwner; _chartOwner = null; if (old is not null) await old.DisposeAsync();
        AnalysisIndexedComparison.Chart? replacement = null;
        try
        {
            replacement = await _result.BuildChartAsync(previous, token);
            var roots = await replacement.ReadRootsAsync(token);
            if (!replacement.CombinedAreaAvailable && roots.Length == 0) throw new InvalidOperationException("No compatible recorded directory chart is available. Use the complete accounting table.");
            // Without a combined area, the first recorded root opens instead of "scope". The check
            // above guarantees roots is non-empty on that path.
            var loaded = await replacement.LoadAsync(replacement.CombinedAreaAvailable ? "scope" : AnalysisTree.Key(roots[0].Id), token);
            token.ThrowIfCancellationRequested();
            // Setting replacement to null hands ownership to _chartOwner. If any earlier step
            // throws or is cancelled, the finally block disposes the half-built chart.
            _chartOwner = replacement; replacement = null; _chartProjection = loaded; _chartFocus = null; _chartMode = mode; DrawChart();
            _chartRoots = roots;
            _chartRoot.ItemsSource = roots.Select(root => root.Root).ToArray(); _chartRoot.SelectedIndex = roots.Length == 0 ? -1 : 0;
        }
        finally { if (replacement is not null) await replacement.DisposeAsync(); }
    });

    /// <summary>
    /// Loads a scope key, either "scope" for the full hierarchy or a node key, from the current
    /// owner. The cancellation check keeps a cancelled read from replacing the projection.
    /// </summary>
    private Task NavigateChartAsync(string scope) => RunAsync("Reading the recorded chart scope…", async token =>
    {
        if (_chartOwner is null) return;
        var projection = await _chartOwner.LoadAsync(scope, token);
        token.ThrowIfCancellationRequested();
        _chartProjection = projection; _chartFocus = null; DrawChart();
    });

    /// <summary>
    /// A drill on an explorable entry opens it as the new scope. Any other activation focuses the
    /// entry and then syncs the table and inspector with its accounting row.
    /// </summary>
    private Task ActivateChartAsync(string key, bool drill) => RunAsync("Reading the recorded chart entry…", async token =>
    {
        if (_chartOwner is null || _chartProjection is not { } projection) return;
        if (drill && projection.CanExplore(key)) { var next = await _chartOwner.LoadAsync(key, token); token.ThrowIfCancellationRequested(); _chartProjection = next; _chartFocus = null; DrawChart(); return; }
        _chartFocus = key; DrawChart();
        if (!projection.Items.TryGetValue(key, out var item)) return;
        var row = await _chartOwner.RowForAsync(item, token);
        token.ThrowIfCancellationRequested();
        if (row is null) return;
        // The table row is located before inspection, so the table selection matches what the
        // inspector shows.
        var visible = await LocateComparisonRowAsync(row, token);
        await InspectRowAsync(row, token);
        if (item.NodeId is { } id)
            await SelectFocusedMemberAsync(_chartOwner.Previous, id, token);
        // Added to the caption DrawChart has just written; a later redraw replaces it.
        if (!visible) _chartCaption.Text += " Selected accounting row is outside the applied table filter; both captured sides are shown in the inspector. The table filter has been kept.";
    });

    /// <summary>
    /// Looks first in the published page. If the row is not there, it asks the applied query (or
    /// the whole result when no query is applied) for the row's offset, then reads and publishes
    /// the page at that offset. A null offset means the filter excludes the row, so the method
    /// returns false and the selection is cleared.
    /// </summary>
    private async Task<bool> LocateComparisonRowAsync(AnalysisIndexedComparisonRow row, CancellationToken token)
    {
        var visible = _page.Rows.FirstOrDefault(candidate => candidate.Row.Id == row.Id);
        if (visible is null && _result is not null)
        {
            var rowOffset = _queryResult is null
                ? await _result.FindOffsetAsync(row.Id, token)
                : await _queryResult.FindOffsetAsync(row.Id, token);
            token.ThrowIfCancellationRequested();
            if (rowOffset is { } offset)
            {
                var page = await ReadPageAsync(_result, offset, token, _queryResult, false);
                token.ThrowIfCancellationRequested();
                Publish(page);
                visible = _page.Rows.FirstOrDefault(candidate => candidate.Row.Id == row.Id)
                    ?? throw new System.IO.InvalidDataException("The located comparison row was absent from its captured page.");
            }
        }
        // Marks the selection change as programmatic. The finally block resets the flag even if
        // ScrollIntoView throws.
        _publishing = true;
        try { _rows.SelectedItem = visible; if (visible is not null) _rows.ScrollIntoView(visible); }
        finally { _publishing = false; }
        return visible is not null;
    }

    /// <summary>
    /// Hides the whole host when there is no projection or the mode is Table. Otherwise both
    /// controls get the same projection and only visibility follows the mode, so switching between
    /// them needs no reload.
    /// </summary>
    private void DrawChart()
    {
        if (_chartProjection is not { } projection || _chartMode == 0) { _chartHost.IsVisible = false; return; }
        _chartHost.IsVisible = true;
        _chartTreemap.IsVisible = _chartMode == 1;
        _chartSunburst.IsVisible = _chartMode == 2;
        foreach (var view in new AnalysisChartControl[] { _chartTreemap, _chartSunburst })
            view.SetView(projection, projection.Scope, _chartFocus, ImmutableHashSet<ulong>.Empty, AnalysisColorDimension.Change);
        _chartLegend.SetView(AnalysisColorDimension.Change, projection.ObservedUtc);
        // The metric label is looked up by using the metric's enum value as an index into
        // _metric's items.
        _chartCaption.Text = (projection.Previous ? "Previous" : "Current") + " recorded amounts · " + _metric.Items[(int)projection.Metric] + " · " + projection.NameOf(projection.Scope) + ". Full captured hierarchy; query and change-cohort filters apply to the table. Removed area is shown on Previous only. Unknown amounts have no invented area." + (projection.DetailLimited ? " Small entries are aggregated; open Other small items or use the complete table." : "");
        if (_chartOwner is { CombinedAreaAvailable: false })
            _chartCaption.Text += " Combined On disk area is unavailable because these locations report different components. Choose one recorded location.";
    }

    /// <summary>
    /// Moves chart focus to the entity of the selected table row, using the detail page for the
    /// side being charted. For an on-disk metric, an entity seen at more than one path with an
    /// attribution parent is focused on that parent's Files bucket when the projection has it. A
    /// key missing from the projection clears the focus.
    /// </summary>
    private void FocusChart(AnalysisIndexedComparisonRow row, AnalysisDatasetPage<AnalysisPathMetadata>? before, AnalysisDatasetPage<AnalysisPathMetadata>? after)
    {
        if (_chartProjection is not { } projection) return;
        var entityValue = projection.Previous ? row.Previous : row.Current;
        var detail = projection.Previous ? before : after;
        var key = detail?.Rows.FirstOrDefault() is { } target ? AnalysisTree.Key(target.Id) : null;
        if (entityValue is not null && entityValue.ObservedPaths > 1 && entityValue.AttributionParent is { } parent && projection.Metric is AnalysisMetric.OnDisk or AnalysisMetric.OnDisk)
        {
            var bucket = AnalysisGeometryOrder.BucketKey(parent, AnalysisHierarchyBucketKind.Files);
            if (projection.Items.ContainsKey(bucket)) key = bucket;
        }
        _chartFocus = key is not null && projection.Items.ContainsKey(key) ? key : null;
        DrawChart();
    }

    /// <summary>
    /// Sets which chart controls are enabled. Chart choice and navigation need a usable view, a
    /// result and no interaction in progress. The chart controls themselves do not depend on
    /// _chartInteracting, so they stay enabled during an interaction.
    /// </summary>
    private void RefreshCharts(bool usable)
    {
        var loaded = usable && _result is not null && !_chartInteracting;
        _chartChoice.IsEnabled = _chartSide.IsEnabled = _chartApply.IsEnabled = loaded;
        _chartAll.IsEnabled = loaded && _chartOwner?.CombinedAreaAvailable == true;
        // Up is disabled at "scope". Without a combined area it is also disabled when the parent
        // is "scope", because that view cannot be loaded; a recorded root directly under "scope"
        // therefore has Up off.
        _chartUp.IsEnabled = loaded && _chartOwner is not null && _chartProjection is { } projection && projection.Scope != "scope" && (_chartOwner.CombinedAreaAvailable || projection.ParentOf(projection.Scope) != "scope");
        _chartRoot.IsEnabled = _chartOpenRoot.IsEnabled = loaded && _chartOwner is not null && _chartRoots.Length > 0;
        _chartTreemap.IsEnabled = _chartSunburst.IsEnabled = usable && _chartOwner is not null;
    }

    /// <summary>
    /// Clears the visuals and fields before awaiting disposal, so nothing points at the owner while
    /// it is being disposed.
    /// </summary>
    private async Task CloseChartAsync()
    {
        _chartTreemap.Clear(); _chartSunburst.Clear(); _chartProjection = null; _chartFocus = null; _chartHost.IsVisible = false;
        _chartRoots = [];
        _chartRoot.ItemsSource = null;
        var old = _chartOwner; _chartOwner = null;
        if (old is not null) await old.DisposeAsync();
    }

    internal int InspectionsStarted { get; private set; }
    /// <summary>
    /// True while a read is running or another is waiting in _queued.
    /// </summary>
    internal bool Reading => _busy || _queued is not null;
    internal LanteZo.Core.Analysis.AnalysisMetric PublishedMetric => _publishedMetric;
    internal Task CloseCompletion { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Reports unsaved state: a read in progress, an unconfirmed close, no result yet, never saved,
    /// or an applied view or draft that differs from the saved comparison. It is always false once
    /// disposed.
    /// </summary>
    public bool HasTemporaryWork => !_disposed && (_busy || _work.HasUnconfirmedClose || _result is null || _savedComparisonView is null || CaptureAppliedComparisonView() != _savedComparisonView || ComparisonDraftChanged());
    public bool IsComparison => true;
    public (string, string) TabScope => (DiskSpaceWindow.TabScopeName(_currentSource.Descriptor.Roots), "comparison");
    public bool HoldsResults => true;
    /// <summary>
    /// Controls that can take an Escape key press: both charts and the row list.
    /// </summary>
    public IEnumerable<Control> EscapeTargets => [_chartTreemap, _chartSunburst, _rows];
    public bool IsQuery(TextBox box) => box == _queryText;

    private static TextBlock Text(string text, bool heading = false) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontWeight = heading ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal };
    /// <summary>
    /// Gives the help text to assistive technology and to the tooltip, and runs the action on each
    /// click.
    /// </summary>
    private static Button Button(string text, Action run, string help)
    {
        var button = new Button { Content = text };
        AutomationProperties.SetHelpText(button, help);
        ToolTip.SetTip(button, new LanteZo.App.Controls.RichTip(text, null, help, null, null));
        button.Click += (_, _) => run();
        return button;
    }
    private static string Interval(AnalysisDatasetDescriptor source) => DiskSpaceViewModel.LocalInterval(source.Identity.StartedUtc, source.Identity.ObservedUtc);
    /// <summary>
    /// Returns "No recorded side" when the side is absent, the unavailable-state label when the
    /// amount is unknown, and otherwise an exact or a rounded amount.
    /// </summary>
    private static string Value(AnalysisMeasurement? value, AnalysisMetric metric, bool exact = false) => value is not { } v ? "No recorded side" : !v.IsKnown ? DiskSpaceViewModel.UnavailableLabel(v.State) : exact ? DiskSpaceViewModel.ExactAmount(v.Value!.Value, metric) : DiskSpaceViewModel.Amount(v.Value!.Value, metric);
    /// <summary>
    /// A zero magnitude gets no sign. Negative values use the minus sign character rather than a
    /// hyphen; for example, a negative magnitude of 5 shows as "−" followed by the formatted 5.
    /// </summary>
    private static string Delta(AnalysisDelta? value, AnalysisMetric metric, bool exact = false) => value is not { } delta ? "Unknown" : (delta.Magnitude == 0 ? "" : delta.Negative ? "−" : "+") + (exact ? DiskSpaceViewModel.ExactAmount(delta.Magnitude, metric) : DiskSpaceViewModel.Amount(delta.Magnitude, metric));
    private static string ExactFigures(AnalysisIndexedComparisonRow row, AnalysisMetric metric) => "Exact: previous " + Value(row.Previous?.Value, metric, true) + " · current " + Value(row.Current?.Value, metric, true) + " · difference " + Delta(row.Delta, metric, true) + ".";
    /// <summary>
    /// Unchanged and NoObservedMetadataChange share one label. Any value not listed shows as
    /// "Unknown".
    /// </summary>
    private static string Change(AnalysisChange change) => change switch { AnalysisChange.Added => "+ Added", AnalysisChange.Deleted => "− Removed", AnalysisChange.Grown => "↑ Growing", AnalysisChange.Shrunk => "↓ Shrinking", AnalysisChange.Moved => "Moved / renamed", AnalysisChange.AttributionMoved => "Attribution movement", AnalysisChange.TypeChanged => "Different observed object", AnalysisChange.MetadataChanged => "Metadata changed", AnalysisChange.Unchanged or AnalysisChange.NoObservedMetadataChange => "No observed metadata change", AnalysisChange.Unknown => "Previously unknown", _ => "Unknown" };
    /// <summary>
    /// Any evidence kind other than the two listed is described as path-based.
    /// </summary>
    private static string Evidence(AnalysisComparisonEvidence evidence) => evidence switch { AnalysisComparisonEvidence.StableObservations => "Compatible observed identity and version", AnalysisComparisonEvidence.ExplicitParents => "Explicit structural comparison", _ => "Path-based observations" };
}
}

using System.Globalization;
using LanteZo.Core.Analysis;

namespace LanteZo.App.ViewModels;

// Focus, marks and scope navigation of the tab, and the text of one entry's measurements.
public sealed partial class DiskSpaceViewModel
{
    /// <summary>The observations the tab shows, before any tree is built from them.</summary>
    internal AnalysisSnapshot? Observation => _observation;

    /// <summary>
    /// Focuses an entry of the published tree. A mark toggle applies to real entries only; opening
    /// an explorable folder makes it the scope instead of focusing it.
    /// </summary>
    public void Focus(string key, bool toggleMark = false, bool open = false)
    {
        if (_disposed || Tree is not { } tree || !tree.Items.TryGetValue(key, out var item)) return;
        if (open && key != Selection.Scope && tree.CanExplore(key))
        {
            NavigateRows(key, () => Selection.Navigate(key));
            return;
        }
        Selection.SetFocus(key);
        SetTableAnchor(key);
        if (toggleMark && !item.Synthetic && item.NodeId is { } id) Selection.ToggleMark(id);
        Changed?.Invoke();
    }

    internal void ToggleFocusedMark()
    {
        if (Selection.Focus is { } key) Focus(key, toggleMark: true);
    }

    /// <summary>
    /// Adds the marks to the review basket; with nothing marked, the focused real entry. Later
    /// filtering and navigation leave the basket as it is.
    /// </summary>
    internal void StageSelection()
    {
        if (_disposed || Tree is not { } tree) return;
        if (Selection.Marks.Count > 0) Selection.StageCaptured(Selection.Marks);
        else if (Selection.Focus is { } key && tree.Items.GetValueOrDefault(key) is { Synthetic: false, NodeId: { } id })
            Selection.StageCaptured([id]);
        else
        {
            SetStatus("Mark entries or focus one observed path first.");
            return;
        }
        Changed?.Invoke();
    }

    /// <summary>Marks the current real members of the focused group; future observations are not selected.</summary>
    internal void MarkCurrentMembers()
    {
        if (_disposed || Tree is not { } tree || Selection.Focus is not { } key) return;
        try { Selection.MarkCaptured(tree.CaptureMembers(key)); }
        catch (ArgumentException error) { SetStatus(AnalysisNames.Display(error.Message, 240, false)); return; }
        Changed?.Invoke();
    }

    public void Back()
    {
        if (Selection.BackScope is { } scope) NavigateRows(scope, Selection.Back);
    }

    public void Forward()
    {
        if (Selection.ForwardScope is { } scope) NavigateRows(scope, Selection.Forward);
    }

    /// <summary>Makes the parent of the scope the scope, keeping the scope focused.</summary>
    public void Parent()
    {
        if (_disposed || Tree is not { } tree || Selection.Scope == AnalysisTree.RootKey) return;
        string scope = Selection.Scope;
        string parent = tree.ParentOf(scope);
        NavigateRows(parent, () => { Selection.Navigate(parent); Selection.SetFocus(scope); });
    }

    /// <summary>
    /// Moves the table to another scope: the selection change is applied, and the rows of the new
    /// scope are built from the published observations.
    /// </summary>
    private void NavigateRows(string scope, Action navigate)
    {
        if (_disposed) return;
        navigate();
        Dirty = true;
        Changed?.Invoke();
        _ = RebuildAsync(true, CancellationToken.None);
    }

    /// <summary>The word for what is known of an entry's measurement.</summary>
    internal static string StatusText(AnalysisTreeItem item) =>
        item.Unknown ? UnavailableLabel(item.MetadataState)
        : item.IsFilterContext ? "Context of the filter"
        : !item.IncludedByPolicy ? "Excluded by policy"
        : item.SharedElsewhere ? "Shared with other paths"
        : "Observed";

    /// <summary>An entry's value in the metric; exact to the byte when asked.</summary>
    internal static string ValueText(AnalysisTreeItem item, AnalysisMetric metric, bool exact) =>
        item.Unknown && item.Value == 0 ? "Unknown"
        : (exact ? ExactAmount(item.Value, metric) : Amount(item.Value, metric)) + (item.Unknown ? " known so far" : "");

    /// <summary>An entry's file size, or why it is not known.</summary>
    internal static string LogicalText(AnalysisTreeItem item, bool exact) =>
        item.LogicalUnknown && item.LogicalSize == 0 ? "Unknown"
        : (exact ? ExactBytes(item.LogicalSize) : Bytes(item.LogicalSize)) + (item.LogicalUnknown ? " known so far" : "");

    /// <summary>The number of file paths counted under an entry, with a note when it is incomplete.</summary>
    internal static string FilePathsText(AnalysisTreeItem item) =>
        item.Files.ToString("N0", CultureInfo.CurrentCulture) + (item.Unknown || item.NamespaceIncomplete ? " known so far" : "");

    /// <summary>Why an entry is shown the way it is, when that needs saying; otherwise null.</summary>
    internal static string? EntryExplanation(AnalysisTreeItem item) =>
        item.IsFilterContext ? "Shown as context for the filter: it leads to matching entries but does not match itself, and its own amount is not counted."
        : !item.IncludedByPolicy ? "Excluded by the scan policy; what it holds is not counted."
        : item.Synthetic ? "A group of captured entries, not a folder on disk."
        : item.NamespaceIncomplete ? "Not every entry inside it could be read, so its amounts are lower bounds."
        : item.SharedElsewhere ? "Some of what it holds is shared with paths elsewhere and is counted only once."
        : null;

    /// <summary>An entry's measurements exact to the unit, one per line, as the inspector shows them.</summary>
    internal static string InspectorExactMeasurements(AnalysisTreeItem item, AnalysisMetric metric)
    {
        string text = MeasureHeading(metric) + ": " + ValueText(item, metric, true)
            + "\nFile size: " + LogicalText(item, true)
            + "\nFile paths: " + FilePathsText(item);
        if (item.IdentityUnverified > 0)
            text += "\nIdentity unverified: " + ExactAmount(item.IdentityUnverified, metric) + "; aliases may be counted more than once.";
        return text;
    }

    /// <summary>
    /// The inspector's reading of an entry: a warning when its amounts are incomplete or shared
    /// (empty otherwise), its amount in the metric, and its file size and file paths.
    /// </summary>
    internal static (string Warning, string Amount, string Details) InspectorReading(AnalysisTreeItem item, AnalysisMetric metric)
    {
        string details = "File size: " + LogicalText(item, false) + "\nFile paths: " + FilePathsText(item);
        if (item.IdentityUnverified > 0)
            details += "\nIdentity unverified: " + Amount(item.IdentityUnverified, metric) + "; aliases may be counted more than once.";
        return (item.Unknown || item.NamespaceIncomplete || item.SharedElsewhere ? EntryExplanation(item) ?? StatusText(item) : "",
            MeasureHeading(metric) + ": " + ValueText(item, metric, false), details);
    }

    /// <summary>An entry's reading as plain text, one line each, as the inspector copies it.</summary>
    internal static string InspectorMeasurements(AnalysisTreeItem item, AnalysisMetric metric)
    {
        var (warning, amount, details) = InspectorReading(item, metric);
        return (warning.Length == 0 ? "" : warning + "\n") + amount + "\n" + details;
    }

    /// <summary>
    /// What a scan boundary recorded under an issue code means for the entry; null for a code that
    /// marks no boundary.
    /// </summary>
    internal static string? DescribeBoundary(string code) => AnalysisCoverage.BoundaryKind(code) switch
    {
        AnalysisBoundaryKind.Mount => "Another file system or volume starts here. The scan stays on the volume it started on, so what is inside is not counted.",
        AnalysisBoundaryKind.NavigationLink => "A link to another location. It was not followed, so its target is not counted here.",
        AnalysisBoundaryKind.CloudDirectory => "A cloud folder that was not listed, so its online-only contents are not counted.",
        AnalysisBoundaryKind.SpecialEntry => "A special entry, such as a device or pipe, which the scan does not enter.",
        AnalysisBoundaryKind.UnverifiedRootOverlap => "This location may overlap another scanned location. The overlap could not be verified, so it is not counted twice.",
        AnalysisBoundaryKind.FolderExclusion => "Skipped by a folder exclusion rule of the scan, so what it holds is not counted.",
        _ => null,
    };

    /// <summary>The files counted under an entry, e.g. "1,204 files".</summary>
    internal static string FilesPhrase(AnalysisTreeItem item) =>
        item.Files.ToString("N0", CultureInfo.CurrentCulture) + (item.Files == 1 ? " file" : " files");
}

// The state of a selection requested for the end of a scan.
public sealed partial class DiskSpaceViewModel
{
    internal AnalysisDeferredSelectionState DeferredSelectionState { get; private set; } = AnalysisDeferredSelectionState.None;

    /// <summary>What the deferred selection did last; null before any request.</summary>
    internal string? DeferredSelectionText { get; private set; }

    /// <summary>A selection is requested and not yet settled.</summary>
    internal bool HasDeferredSelection => !_disposed && (_deferredRequest is not null || _deferredActive is not null);

    /// <summary>The requested matches are captured and wait for review.</summary>
    internal bool CanReviewDeferredSelection => !_disposed && (_deferredReady is not null || _deferredIndexedReady is not null);

    internal bool HasIndexedDeferredReview => !_disposed && _deferredIndexedReady is not null;

    /// <summary>Withdraws the requested selection; marks and the review basket stay as they are.</summary>
    internal void CancelDeferredSelection()
    {
        if (!HasDeferredSelection && !CanReviewDeferredSelection) return;
        RetireDeferredRequest();
        DeferredSelectionState = AnalysisDeferredSelectionState.None;
        DeferredSelectionText = "The deferred selection was cancelled. Marks and the review basket are unchanged.";
        Changed?.Invoke();
    }

    /// <summary>Ends the request and releases what it captured, so nothing of it can be applied later.</summary>
    private void RetireDeferredRequest()
    {
        var request = _deferredRequest;
        var active = _deferredActive;
        _deferredRequest = null;
        _deferredActive = null;
        request?.Cancel();
        request?.Dispose();
        if (!ReferenceEquals(active, request))
        {
            active?.Cancel();
            active?.Dispose();
        }
        _deferredReady?.Dispose();
        _deferredReady = null;
        _deferredIndexedReady?.Dispose();
        _deferredIndexedReady = null;
    }
}

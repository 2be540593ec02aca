/*
 * Backs the disk-space view's mark handling: it checks and applies deferred selection reviews,
 * decides whether the fast NTFS scan is offered, counts how many marks are visible, captures
 * matching files as marks, and builds breadcrumbs and typed paths for the current scope.
 * Background work runs inside `_actualWork.Enter()` and on tokens linked to `_selectionLifetime`,
 * so closing the selection lifetime cancels it all. Results are applied only if the tree's session
 * and epoch, or a generation counter, still match what the work started from. Every visible state
 * change is announced through `Changed`.
 */
using System.Collections.Immutable;
using System.Linq;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows.Elevation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace LanteZo.App.ViewModels;
public sealed partial class DiskSpaceViewModel : IDisposable, IAnalysisSavedReferenceTarget {
  /// <summary>
  /// A review counts as current only while nothing is disposed, no close is unconfirmed, the
  /// pending request id matches, and the ready indexed result belongs to that request and holds the
  /// very same `Selection` object (compared by reference). A review captured from an earlier ready
  /// result is therefore refused even if its contents are equal.
  /// </summary>
  private bool CurrentIndexedDeferredReview(AnalysisDeferredIndexedReview review) {
    return !_disposed && !_actualWork.HasUnconfirmedClose &&
      _deferredRequest?.Id == review.Request &&
      _deferredIndexedReady is { } ready && ready.Request == review.Request &&
      ReferenceEquals(ready.Selection, review.Selection);
  }
  internal bool CanApplyIndexedDeferredSelection(
      AnalysisDeferredIndexedReview review) {
    // On top of currency, this requires an indexed runtime preview with no prepare, rescan or
    // build in progress, and a session that completed successfully with zero source close
    // failures.
    return CurrentIndexedDeferredReview(review) && IsIndexedRuntimePreview &&
      !IsPreparing && !IsRescanning && !_building &&
      _session is { Completion.IsCompletedSuccessfully: true } session &&
      session.SourceCloseFailures == 0;
  }
  internal void AcceptIndexedDeferredPublication(
      AnalysisDeferredIndexedReview review) {
    if (!CurrentIndexedDeferredReview(review)) {
      throw new InvalidOperationException("This deferred review was canceled or replaced.");
    }
    // The count comes from the review's own selection and is read before the deferred request is
    // retired. This method never calls `Selection`, so this preview's marks stay as they were;
    // only the deferred state and the status text change.
    int requested = review.Selection.NodeIds.Length;
    RetireDeferredRequest();
    DeferredSelectionState = AnalysisDeferredSelectionState.None;
    DeferredSelectionText =
      $"Opened {requested:N0} reviewed matching file paths as marks in another recorded-result tab. This preview's marks and review basket were kept.";
    Changed?.Invoke();
  }
  internal AnalysisDeferredSelectionReview CaptureDeferredSelectionReview() {
    ObjectDisposedException.ThrowIf(_disposed, this);
    // Hands the caller a `Retain()` of the ready result. It throws if the model is disposed or no
    // deferred selection has completed.
    return _deferredReady?.Retain() ??
      throw new InvalidOperationException("No completed deferred selection is ready for review.");
  }
  internal bool CanApplyDeferredSelection(AnalysisDeferredSelectionReview review) =>
    !_disposed && _deferredReady is { } current && current.Request == review.Request &&
    ReferenceEquals(current.Selection, review.Selection);
  internal void ApplyReviewedDeferredSelection(
      AnalysisDeferredSelectionReview review) {
    if (!CanApplyDeferredSelection(review)) {
      throw new InvalidOperationException(
        "This deferred review was canceled, replaced or already applied. No marks were added.");
    }

    // `_deferredReady` is non-null here because `CanApplyDeferredSelection` just checked it.
    var selection = _deferredReady.Selection;
    var tree = Tree;
    // Marks hold node ids that are valid only in one session and epoch, so a tree rebuilt since
    // the selection was captured refuses the whole batch before anything is marked.
    if (tree is null || tree.Snapshot.Identity.SessionId != selection.SessionId ||
        tree.Snapshot.Identity.Epoch != selection.Epoch) {
      throw new InvalidOperationException(
        "The current observation domain changed. No deferred marks were added.");
    }

    // Marks are added before the request is retired, so if `MarkCaptured` throws, the deferred
    // result remains ready.
    Selection.MarkCaptured(selection.NodeIds);
    RetireDeferredRequest();
    DeferredSelectionState = AnalysisDeferredSelectionState.None;
    DeferredSelectionText =
      $"Added {selection.NodeIds.Length:N0} reviewed matching file paths from final revision {selection.Revision:N0}. The review basket is unchanged.";
    Changed?.Invoke();
  }
  /// <summary>
  /// Checks run in order: no services, then not Windows, then a portable install, then indexed
  /// storage (refused by `AnalysisAdmission`), and finally the capability's own reason. Null means
  /// nothing in the configuration blocks the fast scan.
  /// </summary>
  private string? FastNtfsConfigurationProblem =>
    _services is null ? "Open a new live analysis to choose a scan." :
    OperatingSystem.IsWindows() ?
      _services.Paths.IsPortable
        ? "Fast NTFS scan requires the installed Windows edition. Use standard analysis here."
        : _indexedStorage ? AnalysisAdmission.Refusal() :
        new AnalysisCapabilities()
          .For(AnalysisVerb.FastNtfsReadOnlyMetadata).Reason :
      "Fast NTFS scan requires Windows and a local NTFS volume. Use standard analysis here.";
  internal string? FastNtfsUnavailableReason =>
    FastNtfsConfigurationProblem ?? _fastHelperProblem;
  internal bool FastNtfsInUse => _fastNtfs && _session is not null;
  /// <summary>
  /// A running rescan session takes precedence over the main session when deciding whether pause is
  /// possible.
  /// </summary>
  internal bool CanPause => Running && (_rescanSession ?? _session) is { CanPause: true };
  internal async Task CheckFastNtfsHelperAsync() {
    // The started flag is set before the first await, so the check runs at most once per instance,
    // including when it is canceled.
    if (_disposed || _services is null ||
        FastNtfsConfigurationProblem is not null || _fastHelperCheckStarted) return;
    _fastHelperCheckStarted = true; using IDisposable _joinable = _actualWork.Enter();
    var lifetime = _selectionLifetime.Token;
    string? problem;
    try {
      // The helper lookup runs through `AnalysisIo` keyed by the device holding the application
      // directory. A located helper yields no problem; otherwise the lookup's failure text becomes
      // the problem.
      problem = await AnalysisIo.Run(_services.Io,
        PathUtil.GetDeviceKey(AppContext.BaseDirectory), token =>
          ElevationBroker.LocateNtfsMetadata(
            _services.Paths.IsPortable, out string? failure) is not null
              ? null : failure, lifetime);
    }
    catch (OperationCanceledException) when (lifetime.IsCancellationRequested) {
      // A cancellation caused by the selection lifetime leaves `_fastHelperProblem` untouched.
      return;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
      InvalidOperationException) {
      problem = "The installed read-only NTFS helper could not be verified. Use standard analysis here.";
    }

    // The model may have been disposed while the lookup was awaited.
    if (_disposed) return;
    _fastHelperProblem = problem;
    Changed?.Invoke();
  }
  internal Task StartFastNtfsAsync(
      IReadOnlyList<string> roots, nint owner,
      Func<FastNtfsScopeReview, CancellationToken, Task<bool>> confirm,
      ImmutableArray<AnalysisFolderExclusion> exclusions = default,
      bool usePanelFilter = false) =>
    StartAnalysisAsync(
      roots, new FastNtfsRequest(owner, confirm), exclusions,
      usePanelFilter);
  internal static string MeasurementLabel(MeasurementState state) =>
    AnalysisReadFailure.StateWords(state);
  internal static string KindLabel(AnalysisKind kind) => kind switch {
    AnalysisKind.Directory => "Folder",
    AnalysisKind.File => "File",
    AnalysisKind.Link => "Link",
    AnalysisKind.SpecialEntry => "Special entry",
    _ => "Unknown kind"
  };
  /// <summary>
  /// Entries are ordered by enum value and counts use the current culture; for example {Unreadable:
  /// 1200} becomes "&lt;Unreadable words&gt;: 1,200" under an English culture. An empty map reads
  /// "None recorded".
  /// </summary>
  internal static string MissingLabel(IReadOnlyDictionary<MeasurementState, ulong> missing) =>
    missing.Count == 0
      ? "None recorded"
      : string.Join(", ", missing.OrderBy(pair => pair.Key).Select(pair =>
          $"{MeasurementLabel(pair.Key)}: {pair.Value.ToString("N0", CultureInfo.CurrentCulture)}"));
  internal static string UnavailableLabel(MeasurementState state) =>
    "Unavailable · " + MeasurementLabel(state);
  /// <summary>
  /// Any state not listed, including unknown values, reads "Metadata known".
  /// </summary>
  internal static string MetadataLabel(MeasurementState state) => state switch {
    MeasurementState.Unread => "Metadata not read yet",
    MeasurementState.Unsupported => "Metadata not supported",
    MeasurementState.Excluded => "Excluded",
    MeasurementState.Unreadable => "Metadata unreadable",
    MeasurementState.Changed => "Changed while read",
    _ => "Metadata known"
  };
  internal static string OriginLabel(AnalysisOrigin origin) => origin switch {
    AnalysisOrigin.Live => "a scan in this session",
    AnalysisOrigin.Recorded => "a saved analysis of this profile",
    AnalysisOrigin.Imported => "an imported inventory",
    _ => "an unknown source"
  };
  internal static string CoverageLabel(NamespaceCoverage coverage) => coverage switch {
    NamespaceCoverage.Complete => "complete under the scan policy",
    NamespaceCoverage.Partial => "partial",
    _ => "unknown"
  };
  internal static string FreshnessLabel(AnalysisFreshness freshness) => freshness switch {
    AnalysisFreshness.ObservedDuringScan => "observed during the scan",
    AnalysisFreshness.MayBeStale => "possibly out of date",
    AnalysisFreshness.SourceUnavailable => "source unavailable",
    AnalysisFreshness.SourceChanged => "source changed since the scan",
    _ => "unknown"
  };
  /// <summary>
  /// Null means no count has finished for the current inputs. It is reset whenever
  /// `ScheduleMarkVisibility` starts a new count.
  /// </summary>
  public AnalysisSelectionVisibility? MarkVisibility { get; private set; }
  public int ListedMarks { get; private set; }
  public string? MarkVisibilityError { get; private set; }
  public bool IsCapturingMatches { get; private set; }
  /// <summary>
  /// Returns a new retained lease that the caller owns, or null when nothing is displayed.
  /// </summary>
  internal LanteZo.Core.Analysis.AnalysisSnapshotLease? RetainDisplayedOwner() =>
    _lease?.Retain();
  private async Task CloseSelectionWorkAsync(Task actual) {
    // The lifetime source is disposed only after the awaited work ends, whether it succeeds or
    // fails.
    try { await actual; } finally { _selectionLifetime.Dispose(); }
  }
  public void ClearMarks() {
    // Canceling first makes an in-flight capture stop at its post-await cancellation check, so it
    // cannot add marks after they are cleared.
    _matchingCaptureCancel?.Cancel();
    Selection.ClearMarks();
    _rangeOrderOwner = null; _rangeBaseline = _rangePublishedMarks = null;
    Changed?.Invoke();
  }
  // Single-flight by selection snapshot.
  public void ScheduleMarkVisibility(bool retry = false) {
    if (_disposed) {
      return;
    }
    // Unchanged inputs are skipped unless `retry` is set: the tree and marks are compared by
    // reference, the scope as a string, and the rows with `Equals`.
    if (!retry && ReferenceEquals(_countTree, Tree) &&
        ReferenceEquals(_countMarks, Selection.Marks) &&
        _countScope == Selection.Scope && _countRows.Equals(Rows)) {
      return;
    }
    _countTree = Tree;
    _countMarks = Selection.Marks;
    _countScope = Selection.Scope;
    _countRows = Rows;
    _countGeneration++;
    MarkVisibility = null;
    ListedMarks = 0;
    MarkVisibilityError = null;
    _markCountCancel?.Cancel();
    if (_actualWork.HasUnconfirmedClose) {
      _countAgain = false;
      MarkVisibilityError = "Captured storage cleanup is unconfirmed.";
      return;
    }
    // Nothing is counted without a tree or with no marks, so `MarkVisibility` stays null. If a
    // worker loop is already running, setting `_countAgain` is enough, because the loop picks up
    // the new inputs.
    _countAgain = Tree is not null && Selection.Marks.Count > 0;
    if (_countAgain && !_countRunning) {
      _ = CountMarksAsync();
    }
  }
  private async Task CountMarksAsync() {
    using IDisposable _joinable = _actualWork.Enter();
    _countRunning = true;
    try {
      // Each pass copies the shared inputs first, so a reschedule during the await changes only
      // the next pass.
      while (_countAgain && !_disposed) {
        _countAgain = false;
        var tree = _countTree;
        var marks = _countMarks;
        string scope = _countScope;
        var rows = _countRows;
        int generation = _countGeneration;
        // The retained lease keeps the tree's leased view alive for the whole pass and is released
        // when the iteration ends.
        using var owner = _lease?.Retain();
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(
          _selectionLifetime.Token);
        _markCountCancel = cancel;
        try {
          // The close lease covers every operation that may touch the tree's
          // leased view. Captured closures are not owned by the worker, so do
          // not let the surface release its reference while they are running.
          var (visibility, listed) = await Task.Run(() => {
            var outcome = tree.ClassifyMarks(marks, scope, cancel.Token);
            // Counts distinct marked node ids among the listed rows; for example, rows with ids 5,
            // 5 and 7 with marks {5} give 1.
            int visible = rows.Where(item => item.NodeId is ulong id &&
              marks.Contains(id)).Select(item => item.NodeId).Distinct().Count();
            return (outcome, visible);
          }, cancel.Token);
          // `Task.Run` can finish before it notices cancellation, so the token is checked again
          // after the await.
          cancel.Token.ThrowIfCancellationRequested();
          // `continue` returns to the loop test, so a newer schedule that set `_countAgain` is
          // counted next; otherwise the loop ends.
          if (_disposed || generation != _countGeneration) {
            continue;
          }
          MarkVisibility = visibility; ListedMarks = listed;
          Changed?.Invoke();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
          continue;
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException
          or OverflowException) {
          if (!_disposed && generation == _countGeneration) {
            // The exception message is shown shortened to 240 characters by
            // `AnalysisNames.Display`.
            MarkVisibilityError = AnalysisNames.Display(ex.Message, 240, false);
            Changed?.Invoke();
          }
          continue;
        }
        finally {
          // The field is cleared only if it still refers to this pass's source.
          if (_markCountCancel == cancel) {
            _markCountCancel = null;
          }
        }
      }
    }
    finally {
      // Resetting the flag lets the next schedule start a fresh worker.
      _countRunning = false;
    }
  }
  public async Task MarkMatchingFilesAsync() {
    // `IsCapturingMatches` allows only one capture at a time. The tree and scope are captured up
    // front, so the capture works on the displayed revision.
    if (_disposed || IsCapturingMatches || Tree is not { } tree) {
      return;
    }
    if (_actualWork.HasUnconfirmedClose) {
      SetStatus("Captured storage cleanup is unconfirmed. Matching-file capture is unavailable.");
      return;
    }
    using IDisposable _joinable = _actualWork.Enter();
    using var owner = _lease?.Retain();
    using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_selectionLifetime.Token);
    try {
      _matchingCaptureCancel = cancel;
      string scope = Selection.Scope;
      IsCapturingMatches = true;
      SetStatus("Capturing matching files in this displayed scope and revision…");
      var captured = await Task.Run(() => tree.CaptureMatchingFiles(
        scope, cancel.Token), cancel.Token);
      cancel.Token.ThrowIfCancellationRequested();
      // The displayed tree may have been replaced during the await; node ids from another session
      // or epoch would mark the wrong entries.
      if (Tree is not { } currentTree || currentTree.Snapshot.Identity.SessionId != captured.SessionId ||
          currentTree.Snapshot.Identity.Epoch != captured.Epoch) {
        throw new InvalidOperationException(
          "The captured matches belong to another session or epoch. No matches were added.");
      }
      // Captured ids are added to the existing marks; entries that appear later are not included.
      Selection.MarkCaptured(captured.NodeIds);
      SetStatus($"Marked {captured.NodeIds.Length:N0} matching file paths from captured revision {captured.Revision:N0}. Existing marks are retained; future entries are not selected.");
    }
    catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
      SetStatus("Matching-file capture canceled. No captured matches were added.");
    }
    catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
      or OverflowException) {
      SetStatus(AnalysisNames.Display(ex.Message, 500, false));
    }
    finally {
      // The field is cleared only if it still belongs to this capture, so the cancel handle of a
      // different capture is never dropped.
      if (_matchingCaptureCancel == cancel) {
        _matchingCaptureCancel = null;
      }
      IsCapturingMatches = false;
      if (!_disposed) {
        Changed?.Invoke();
      }
    }
  }

  public Task ShowFocusedInHierarchyAsync() {
    if (_disposed || Tree is not { } tree) return Task.CompletedTask;
    // A null focus is looked up as an empty key. A focus without a node id leaves everything
    // unchanged.
    if (tree.Items.GetValueOrDefault(Selection.Focus ?? "")?.NodeId
        is not { } focusedId) {
      return Task.CompletedTask;
    }
    // Grouping is cleared and a session-, epoch- and node-bound target is stored, which
    // `HierarchyFocus` later uses to choose the scope after the rebuild.
    _grouping = AnalysisGroupingDimension.None;
    _hierarchyTarget = new(tree.Snapshot.Identity.SessionId,
      tree.Snapshot.Identity.Epoch, focusedId);
    return RebuildAsync(true); }

  private static string ProjectionScope(
      AnalysisTree tree, string requested,
      AnalysisGroupingDimension? previous, HierarchyTarget? target) {
    // A scope key names a folder or group of the previous grouping's tree, so a changed grouping
    // starts at its top, or in the folder of the entry shown in the hierarchy.
    if (previous is { } before && before != tree.GroupingDimension)
      requested = HierarchyFocus(tree, target) is { } focus ? tree.ParentOf(focus) : "scope";
    // For example, a request for "scope" on an ungrouped tree with one explorable root folder
    // opens that folder instead.
    if (requested != "scope") return requested;
    return SingleRootFolder(tree) is { } root ? root : requested;
  }
  /// <summary>
  /// Holds only with no grouping, exactly one snapshot root, and a top scope whose single child is
  /// a directory with a node id that can be explored.
  /// </summary>
  internal static string? SingleRootFolder(AnalysisTree tree) =>
    tree.GroupingDimension == AnalysisGroupingDimension.None &&
    tree.Snapshot.Roots.Length == 1 &&
    tree.ChildrenOf("scope") is [{ Kind: AnalysisKind.Directory } root] &&
    root.NodeId.HasValue && tree.CanExplore(root.Key)
      ? root.Key : null;
  private static string? HierarchyFocus(
      AnalysisTree tree, HierarchyTarget? target) =>
    target is not null &&
      tree.GroupingDimension == AnalysisGroupingDimension.None &&
      tree.Snapshot.Identity.SessionId == target.Session &&
      tree.Snapshot.Identity.Epoch == target.Epoch &&
      tree.Snapshot.Nodes.Any(node => node.Id == target.Path)
        ? AnalysisTree.Key(target.Path) : null;
  public AnalysisTableSort Sort { get; set; }
  internal DiskSpaceViewModel(AnalysisSnapshot observations,
    Func<ImmutableArray<AnalysisTreeItem>, AnalysisTableSort, bool, CancellationToken, AnalysisOrderedRows> orderRows)
    : this(observations) {
    // Supplies the row-ordering function; a null function throws.
    _orderRows = orderRows ?? throw new ArgumentNullException(nameof(orderRows));
  }
  /// <summary>Visible filesystem chain from the active root to the current target.</summary>
  public ImmutableArray<AnalysisBreadcrumb> Breadcrumbs {
    get {
      var tree = Tree;
      if (tree is null) return ImmutableArray<AnalysisBreadcrumb>.Empty;
      // A stack is used because the walk goes from the scope upward, and enumerating a stack
      // yields the root first. For example, scope Y under X under "scope" gives [scope, X, Y].
      var result = new Stack<AnalysisBreadcrumb>();
      var seen = new HashSet<string>(StringComparer.Ordinal);
      string cursor = Selection.Scope;
      string? projectedRoot = SingleRootFolder(tree);
      // The seen-set and the 257-crumb cap stop parent cycles and very deep chains. If either
      // trips, "scope" is pushed on top so the trail still starts at the top.
      while (seen.Add(cursor) && result.Count < 257) {
        result.Push(new(cursor, tree.NameOf(cursor)));
        // Stop at the top scope or at the single root folder.
        if (cursor == "scope" || cursor == projectedRoot) {
          return [.. result];
        }
        cursor = tree.ParentOf(cursor);
      }
      result.Push(new("scope", tree.NameOf("scope")));
      return [.. result];
    }
  }
  public void NavigateToScope(string key) {
    // Only keys currently shown as breadcrumbs are accepted, so arbitrary keys cannot be navigated
    // to.
    if (_disposed || Tree is null || !Breadcrumbs.Any(part => part.Key == key)) {
      return;
    }
    NavigateRows(key, () => Selection.Navigate(key));
  }
  /// <summary>
  /// Resolves a typed container path against the root locators of the current
  /// tree, then relative to the current scope and to the top scope.
  /// </summary>
  internal AnalysisTreeItem? ResolveTypedLocation(string typed) {
    var tree = Tree;
    if (tree is null || string.IsNullOrWhiteSpace(typed)) return null;
    string query = typed.Trim();
    foreach (var root in tree.Snapshot.Roots) {
      bool windowsNames = root.NameRules == AnalysisNameRules.Windows;
      var comparison = windowsNames
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      // Long-path prefixes and trailing separators are removed before matching. An empty anchor is
      // skipped because it would match every query.
      string anchor = WithoutLongPathPrefix(root.DisplayLocator)
        .TrimEnd('/', '\\');
      if (anchor.Length == 0 || !query.StartsWith(anchor, comparison)) continue;
      // A prefix with no separator is a sibling in the same parent container
      // and has no internal path node.
      string remainder = query[anchor.Length..];
      // With anchor "C:\Data", the query "C:\Data2\x" leaves "2\x" and is rejected, while
      // "C:\Data\x" leaves "\x" and is resolved under that root's folder.
      if (remainder.Length != 0 && remainder[0] is not ('/' or '\\')) continue;
      if (RootFolder(tree, root.Id) is not { } rootFolder) continue;
      if (ResolvePath(tree, rootFolder.Key, remainder, windowsNames) is { } match) return match;
    }
    // The relative fallbacks compare case-insensitively if any root uses Windows name rules.
    bool anyWindowsNames = tree.Snapshot.Roots.Any(root =>
      root.NameRules == AnalysisNameRules.Windows);
    return ResolvePath(tree, Selection.Scope, query, anyWindowsNames) ??
      ResolvePath(tree, "scope", query, anyWindowsNames);
  }
  /// <summary>
  /// Serializes the current projected container as an absolute path in the
  /// style of its root. Folder names remain display projections.
  /// </summary>
  internal string TypedLocationText() {
    var tree = Tree;
    if (tree is null || Selection.Scope == "scope" ||
        !tree.Items.ContainsKey(Selection.Scope)) return "";
    var segments = new Stack<string>();
    string cursor = Selection.Scope;
    // The walk is capped at 257 steps. If the cap is hit or an item is missing, the collected
    // names are joined with "/" and no root prefix.
    for (int guard = 0; guard <= 256; guard++) {
      if (!tree.Items.TryGetValue(cursor, out var item) || item is null) break;
      // The top-level item is written as its root's display locator, not by its name. With locator
      // "C:\Data" and scope chain docs → reports, the result is "C:\Data\docs\reports"; a scope at
      // the top item itself returns just the locator.
      if (item.ParentKey == "scope") {
        var node = item.NodeId is { } id
          ? tree.Snapshot.Nodes.FirstOrDefault(entry => entry.Id == id) : null;
        var root = node is null ? null :
          tree.Snapshot.Roots.FirstOrDefault(binding => binding.Id == node.RootId);
        if (root is null) {
          // When no root binding is found, the top item's own name leads the path and "/" is the
          // separator.
          return string.Join("/", segments.Prepend(item.Name));
        }
        bool windowsNames = root.NameRules == AnalysisNameRules.Windows;
        // The separator follows the root's name rules: backslash for Windows rules, slash
        // otherwise.
        string separator = windowsNames ? "\\" : "/";
        string parentLocator = WithoutLongPathPrefix(root.DisplayLocator);
        return segments.Count != 0
          ? parentLocator.TrimEnd('/', '\\') + separator +
            string.Join(separator, segments)
          : parentLocator;
      }
      segments.Push(item.Name); cursor = item.ParentKey;
    }
    return string.Join("/", segments);
  }
}

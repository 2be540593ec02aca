using System.Collections.Immutable;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    private async Task StartDiskUsageAsync(UsageRun run, Func<string, LanteZo.Core.Analysis.IAnalysisBackend> backend)
    {
        try
        {
            // The backend is created under the device I/O gate, so probing the root waits for a device slot
            // like every other admitted job
            var devices = new LanteZo.Core.Analysis.AnalysisIoDevices(PathUtil.GetDeviceKey(run.Root), null);
            // The root is probed under the I/O gate with the run's stop token, so discarding the
            // run also cancels a probe still waiting for its slot.
            var source = await LanteZo.Core.Analysis.AnalysisIo.Run(
                _io, devices, _ => backend(run.Root), run.Stop.Token).ConfigureAwait(false);
            // The scan itself starts on the owner's loop, not on this thread.
            _owner.Post(() => StartUsageScan(run, source));
        }
        catch (OperationCanceledException)
        {
            // Discarded while the backend was still being created
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            run.Problem = TerminalText.Reason(exception);
            // Only repaint if the active panel is still on the root that failed.
            _owner.Post(() => { if (Active.Path == run.Root) Changed?.Invoke(); });
        }
    }

    /// <summary>Folds the run's snapshot into a table on a long-running thread, one build at a time.</summary>
    private void RebuildUsage(UsageRun run)
    {
        var session = run.Session;
        // A released run has no session left to read, so its fold reuses the snapshot of the tree
        // it already has; a live session always takes a fresh snapshot.
        var keptSnapshot = session is null && run.Released ? run.Tree?.Snapshot : null;
        if (session is null && keptSnapshot is null)
        {
            return;
        }
        // Building is cleared only in the callback posted from the fold, so the flag always
        // returns to 0 on the loop thread, however the fold ended.
        if (run.Building != 0)
        {
            // One folding thread at a time: a request that lands mid fold is folded again once this one ends
            run.Again = true;
            return;
        }
        run.Building = 1;
        // Measure and finish state are captured before the thread starts; an M pressed mid fold
        // sets Again, and the next fold picks up the new measure.
        var metric = run.Metric;
        var final = run.Finished;
        var hold = final ? HoldFinalUsageBuildForTests : null;
        Task.Factory.StartNew(() =>
        {
            try
            {
                hold?.Invoke();
                // Session is non-null here whenever keptSnapshot is null, because that case
                // returned above.
                var snapshot = keptSnapshot ?? session!.Snapshot();
                var projection = LanteZo.Core.Analysis.AnalysisAggregate.Project(
                    snapshot, metric, cancellation: run.Stop.Token);
                var tree = LanteZo.Core.Analysis.AnalysisTree.Build(snapshot, projection, false, run.Stop.Token);
                PublishUsageTree(run, tree);
                // Only a fold started after the scan finished becomes FinalTree, and only after it
                // has been published.
                if (final)
                {
                    run.FinalTree = tree;
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
                // Superseded, discarded, or the whole terminal closed: the run knows which, not this thread
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.IO.InvalidDataException
                or OverflowException)
            {
                run.Problem = "The results could not be summarized: " + exception.Message;
            }
            finally
            {
                _owner.Post(() =>
                {
                    run.Building = 0;
                    // Building is reset before this check, so a run that was parked or replaced
                    // mid fold can still fold again later.
                    if (_disposed || !ReferenceEquals(_usage, run))
                    {
                        // Discarded or closed while the read was still running: nothing left to repaint
                        return;
                    }
                    // A pending refold wins over the waiting export, so the export opens only
                    // after the newest fold lands.
                    if (run.Again)
                    {
                        run.Again = false;
                        RebuildUsage(run);
                    }
                    else if (run.ExportWhenReady && _page == Page.DiskUsage && !Covered)
                    {
                        // The export that waited for this final build
                        run.ExportWhenReady = false;
                        OpenDiskUsageExport(run);
                    }
                    Changed?.Invoke();
                });
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void DiskUsageKey(KeyChord key)
    {
        var run = _usage;
        if (run is null)
        {
            _page = Page.Panels;
            return;
        }
        if (_statusSerial != _inputSerial)
        {
            _status = "";
        }
        // Any key answers the discard question and is consumed; only Y, alone or with Shift,
        // discards.
        if (run.DiscardAsked)
        {
            run.DiscardAsked = false;
            if (key.Key == "Y" && key.Mods is KeyMods.None or KeyMods.Shift)
            {
                DisposeDiskUsage();
                _page = Page.Panels;
                // The status names the kept analysis that covers the panel's folder, if there is one
                var here = Active.Location;
                // The most recently kept analysis whose root covers the panel's folder wins.
                var fallback = here is { IsFileSystem: true }
                    ? _keptUsages.LastOrDefault(kept => PathUtil.IsSameOrUnder(here.Path, kept.Root))
                    : null;
                StatusEvidence(fallback is null
                    ? "The analysis was discarded; D reads the folder again."
                    : "The analysis was discarded; D returns to the kept analysis of " + TerminalText.PathEvidence(fallback.Root) + ".");
            }
            else
            {
                _status = "The analysis is kept.";
            }
            return;
        }
        if (key == new KeyChord("Escape"))
        {
            if (run.ShowProblemDetail)
            {
                run.ShowProblemDetail = false;
                _detailOffset = 0;
            }
            else if (run.ShowProblems)
            {
                run.ShowProblems = false;
            }
            else
            {
                // The analysis stays running and kept: this only puts the screen away
                _page = Page.Panels;
            }
            return;
        }
        // `[` and `]` step among the analyses already kept, parking this one in its place; `X` discards it instead
        if (_keptUsages.Count > 0 && key.Mods == KeyMods.None && key.Key is "[" or "]")
        {
            if (!Keepable(run))
            {
                _status = "Wait for this scan to finish, or C stops it, before switching analyses.";
                return;
            }
            // `]` takes the oldest kept analysis and `[` the newest, and the one taken leaves the
            // list before this one is parked.
            var back = key.Key == "]";
            var next = back ? _keptUsages[0] : _keptUsages[^1];
            _keptUsages.Remove(next);
            ParkUsage(back);
            _usage = next;
            StatusEvidence(
                $"The analysis of {TerminalText.PathEvidence(next.Root)}, one of {UiCount(_keptUsages.Count + 1)}; [ and ] step through them.");
            return;
        }
        if (key.Key == "X" && key.Mods is KeyMods.None or KeyMods.Shift && !run.ShowProblems)
        {
            run.DiscardAsked = true;
            _status = "Discard this analysis? Y discards it; any other key keeps it.";
            return;
        }
        if (key == new KeyChord("C") || key == new KeyChord("C", KeyMods.Control))
        {
            if (run.Session is { } session && !run.Finished)
            {
                session.Stop();
                _status = "Scan stopped; the table keeps what was read.";
            }
            return;
        }
        if (key == new KeyChord("R"))
        {
            // 'R' reads the folder the list is showing again: the analyzed root, or the folder below it the
            // list has dug into, keeping the measure and the order
            var fresh = run.Metric;
            var freshSort = run.Sort;
            var freshDescending = run.Ascending;
            var freshScope = run.Root;
            var measuredTree = run.Tree;
            // "scope" is the tree's own root key; only a folder the list has dug into below the
            // top becomes the new root.
            if (measuredTree is not null && run.Scope != "scope" && run.Scope != UsageTop(measuredTree)
                && measuredTree.Items.TryGetValue(run.Scope, out var row) && row.NodeId is { } node)
            {
                var path = UsagePath(run, measuredTree, node);
                if (path is not null)
                {
                    // Trimmed so it compares with Root as a plain string below.
                    freshScope = Path.TrimEndingDirectorySeparator(path);
                }
            }
            // A folder below may be read on its own only once the scan has finished, and then only
            // if it ended with a problem or can be kept.
            if (freshScope != run.Root && (!run.Finished || (run.Problem is null && !Keepable(run))))
            {
                _status = "Wait for this scan to finish, or C stops it, before reading a folder below on its own.";
                return;
            }
            // Read before StartUsage, which replaces _usage.
            var backgrounded = Keepable(run);
            StartUsage(freshScope);
            // The new run inherits measure, column and direction; when no run was made, there is
            // nothing to carry over.
            if (_usage is { } made)
            {
                made.Metric = fresh;
                made.Sort = freshSort;
                made.Ascending = freshDescending;
            }
            if (freshScope != run.Root)
            {
                StatusEvidence($"Reading {TerminalText.PathEvidence(freshScope)} on its own; "
                    + (backgrounded
                        ? "[ returns to the whole analysis."
                        : "the whole analysis could not be kept."));
            }
            return;
        }
        if (key.Mods == KeyMods.None && key.Key is "N" or "S" or "F" or "T")
        {
            // A column sorts by its own order, the same column again flips it, and a column switched to
            // starts descending, except names, which start A first.
            var next = key.Key switch
            {
                "N" => UsageSort.Name,
                "F" => UsageSort.Files,
                "T" => UsageSort.Modified,
                _ => UsageSort.Size,
            };
            // Size descending plus S gives size ascending; Size plus N gives names ascending; Name
            // plus F gives files descending.
            run.Ascending = run.Sort == next ? !run.Ascending : next == UsageSort.Name;
            run.Sort = next;
            // Clearing RowsOf drops the cached rows, so the next paint sorts again.
            run.RowsOf = null;
            _status = "Ordered by " + UsageSortText(run) + ".";
            return;
        }
        if (key == new KeyChord("P"))
        {
            // The cycle runs None, Extension, Type, Age and back to None. Focus is cleared because
            // grouped rows carry different keys.
            run.Group = (UsageGroup)(((int)run.Group + 1) % 4);
            run.RowsOf = null;
            run.FocusKey = null;
            _status = run.Group switch
            {
                UsageGroup.Extension => "Files grouped by extension; P groups by type.",
                UsageGroup.Type => "Files grouped by type; P groups by age.",
                UsageGroup.Age => "Files grouped by age; P returns to the folders.",
                _ => "The folder's own items again.",
            };
            return;
        }
        if (key == new KeyChord("I"))
        {
            // Problems get their own back key: Escape leaves this page
            run.ShowProblems = !run.ShowProblems;
            run.ShowProblemDetail = false;
            run.ProblemIndex = 0;
            return;
        }
        if (key == new KeyChord("E"))
        {
            OpenDiskUsageExport(run);
            return;
        }
        if (run.ShowProblems)
        {
            if (run.ShowProblemDetail)
            {
                if (key.Key is "Down" or "PageDown")
                {
                    // A page step is the height less 5, never below 1: a height of 24 steps 19
                    // lines. The offset has no upper bound here.
                    _detailOffset += key.Key == "Down" ? 1 : Math.Max(1, _height - 5);
                    return;
                }
                if (key.Key is "Up" or "PageUp")
                {
                    // The offset never goes below 0.
                    _detailOffset = Math.Max(0, _detailOffset - (key.Key == "Up" ? 1 : Math.Max(1, _height - 5)));
                    return;
                }
                if (key.Key == "Home")
                {
                    _detailOffset = 0;
                }
                return;
            }
            // Problems come from the shown tree's snapshot; with no tree yet the list is empty.
            var count = run.Tree?.Snapshot.Issues.Length ?? 0;
            if (key.Key == "Enter" && count > 0)
            {
                // The index is clamped before the detail opens, in case the issue list has shrunk.
                run.ProblemIndex = Math.Clamp(run.ProblemIndex, 0, count - 1);
                run.ShowProblemDetail = true;
                _detailOffset = 0;
                return;
            }
            if (key.Key is "Down" or "PageDown")
            {
                run.ProblemIndex += key.Key == "Down" ? 1 : Math.Max(1, _height - 5);
            }
            else if (key.Key is "Up" or "PageUp")
            {
                run.ProblemIndex -= key.Key == "Up" ? 1 : Math.Max(1, _height - 5);
            }
            else if (key.Key == "Home")
            {
                run.ProblemIndex = 0;
            }
            else if (key.Key == "End")
            {
                run.ProblemIndex = count - 1;
            }
            // With no problems, count - 1 is -1, so the clamp keeps the index at 0; End on an
            // empty list lands there too.
            run.ProblemIndex = Math.Clamp(run.ProblemIndex, 0, Math.Max(0, count - 1));
            return;
        }
        // M is handled before the tree check, so the measure can change while the scan is still
        // running.
        if (key == new KeyChord("M"))
        {
            // A metric missing from the list has index -1 and wraps to the first one. The
            // projection depends on the measure, so the table is folded again.
            run.Metric = UsageMetrics[(Array.IndexOf(UsageMetrics, run.Metric) + 1) % UsageMetrics.Length];
            _status = "Measure: " + MetricLabel(run.Metric) + ".";
            RebuildUsage(run);
            return;
        }
        var tree = run.Tree;
        if (tree is null)
        {
            // Still scanning or recalculating: these keys need a table to act on
            return;
        }
        var rows = UsageRows(run, tree);
        var current = UsageFocus(run, rows);
        // A page is the height less 8, at least 1: a height of 24 moves 16 rows.
        var pageRows = UsagePageRows;
        var index = current;
        switch (key.Key)
        {
            case "Down" when key.Mods == KeyMods.None: index++; break;
            case "Up" when key.Mods == KeyMods.None: index--; break;
            case "PageDown": index += pageRows; break;
            case "PageUp": index -= pageRows; break;
            case "Home": index = 0; break;
            case "End": index = rows.Length - 1; break;
            case "Enter" or "Right" when key.Mods == KeyMods.None:
                if (rows.Length == 0)
                {
                    return;
                }
                // current is always a valid index here: UsageFocus returns 0 when the focus key is
                // gone, and rows is not empty.
                var chosen = rows[current];
                if (chosen.Kind == LanteZo.Core.Analysis.AnalysisKind.Directory && !chosen.Synthetic && tree.CanExplore(chosen.Key))
                {
                    // Digging down keeps your place: Left returns here with the row it had
                    run.Up.Push((run.Scope, chosen.Key));
                    run.Scope = chosen.Key;
                    run.FocusKey = null;
                }
                else if (chosen.Synthetic)
                {
                    _status = $"This row groups items ({chosen.Name}); it has no single path to go to.";
                }
                else
                {
                    // A file, or a folder with nothing below to explore
                    _status = $"Only folders open here. {(_viKeys ? ": then Go to" : "G")} opens this item's folder in the panel.";
                }
                return;
            case "Back" or "Left" when key.Mods == KeyMods.None:
                if (run.Up.TryPop(out var earlier))
                {
                    // Your place one level up again, on the row you had dug into
                    run.Scope = earlier.Item1;
                    run.FocusKey = earlier.Item2;
                }
                else if (UsageTop(tree) != run.Scope && run.Scope != "scope")
                {
                    // Nothing recorded: go to the parent, on the folder just left
                    run.FocusKey = run.Scope;
                    // Focus lands on the folder just left, now a row of its parent.
                    run.Scope = tree.ParentOf(run.Scope);
                }
                else
                {
                    _status = "This is the analyzed folder.";
                }
                return;
            case "G" when key.Mods == KeyMods.None:
                if (rows.Length > 0)
                {
                    GoToUsageItem(run, tree, rows[current]);
                }
                return;
            case "D" when key.Mods == KeyMods.None:
                if (rows.Length > 0)
                {
                    DeleteUsageItem(run, tree, rows[current]);
                }
                return;
            default:
                return;
        }
        // Only the movement keys reach here; the index is clamped, so Up on the first row stays on
        // it.
        if (rows.Length > 0)
        {
            run.FocusKey = rows[Math.Clamp(index, 0, rows.Length - 1)].Key;
        }
    }

    /// <summary>
    /// The row the items window is on: explicitly where the user marked one, and otherwise the first row.
    /// </summary>
    private static int UsageFocus(UsageRun run, ImmutableArray<LanteZo.Core.Analysis.AnalysisTreeItem> rows)
    {
        // A focus key no longer among the rows falls back to the first row.
        if (run.FocusKey is { } key)
        {
            for (var index = 0; index < rows.Length; index++)
            {
                if (rows[index].Key == key)
                {
                    return index;
                }
            }
        }
        return 0;
    }

    /// <summary>The rows one page step moves over.</summary>
    private int UsagePageRows => Math.Max(1, _height - 8);

    /// <summary>Whether a build of the table is running right now, for the tests.</summary>
    internal bool UsageRebuildingForTests => _usage is { Building: not 0 };

    /// <summary>Runs before the final build starts reading, so a test can hold it.</summary>
    internal Action? HoldFinalUsageBuildForTests { get; set; }

    /// <summary>Runs before a grouping off the loop starts, so a test can hold it.</summary>
    internal Action? HoldUsageGroupingForTests { get; set; }

    /// <summary>
    /// With exactly one child, that child is the analyzed folder and the list starts at it; with
    /// several, the list starts at the root itself.
    /// </summary>
    private static string UsageTop(LanteZo.Core.Analysis.AnalysisTree tree)
    {
        var top = tree.ChildrenOf("scope");
        return top.Length == 1 ? top[0].Key : "scope";
    }

    /// <summary>The child list of the folder shown, sorted how it was asked to be.</summary>
    private static ImmutableArray<LanteZo.Core.Analysis.AnalysisTreeItem> UsageRows(
        UsageRun run, LanteZo.Core.Analysis.AnalysisTree tree)
    {
        // This mutates run.Scope, so callers see the scope the rows were actually built for.
        if (run.Scope == "scope")
        {
            run.Scope = UsageTop(tree);
        }
        // A scope the tree no longer holds falls back to the top instead of listing nothing
        if (run.Scope != "scope" && !tree.Items.ContainsKey(run.Scope))
        {
            run.Scope = UsageTop(tree);
        }
        // Rows are cached per tree reference and scope; a new tree or scope rebuilds them.
        if (ReferenceEquals(run.RowsOf, tree) && run.RowsScope == run.Scope)
        {
            return run.Rows;
        }
        if (run.Group != UsageGroup.None)
        {
            var grouped = run.Grouped;
            // Of checks scope, grouping, column and direction, so a grouping from another view is
            // never shown.
            if (grouped is null || !grouped.Of(run.Scope, run.Group, run.Sort, run.Ascending))
            {
                // No grouping for this view yet: ask for one off the loop and show no rows meanwhile
                run.GroupWanted = true;
                return ImmutableArray<LanteZo.Core.Analysis.AnalysisTreeItem>.Empty;
            }
            // A grouping of an older tree is shown until the regrouped one lands
            if (!ReferenceEquals(grouped.Tree, tree))
            {
                run.GroupWanted = true;
                // Stale rows are returned without caching, so the next paint checks again for the
                // regrouped tree.
                return grouped.Rows;
            }
            run.Rows = grouped.Rows;
            run.RowsOf = tree;
            run.RowsScope = run.Scope;
            return run.Rows;
        }
        // The size order, biggest first, may already be sorted for this folder
        var presorted = !run.Ascending && run.Sort == UsageSort.Size ? run.Presorted : null;
        run.Rows = presorted is { } kept && ReferenceEquals(kept.Tree, tree) && kept.Scope == run.Scope
            ? kept.Rows : SortUsageRows(tree.ChildrenOf(run.Scope), run.Sort, run.Ascending);
        run.RowsOf = tree;
        run.RowsScope = run.Scope;
        return run.Rows;
    }

    /// <summary>Whether the scan that built this tree hit its memory or observation limit, read once per tree.</summary>
    private static bool ScanLimited(UsageRun run, LanteZo.Core.Analysis.AnalysisTree tree)
    {
        // Cached per tree reference, so the issue list is scanned once for each tree.
        if (ReferenceEquals(run.LimitedOf, tree))
        {
            return run.Limited;
        }
        var limited = false;
        foreach (var issue in tree.Snapshot.Issues)
        {
            if (issue.Code is "memory-or-observation-limit")
            {
                limited = true;
                break;
            }
        }
        run.Limited = limited;
        run.LimitedOf = tree;
        return limited;
    }

    /// <summary>
    /// Groups the shown folder off the render loop on one long-running thread; a request while one is
    /// running waits for it instead of starting a second.
    /// </summary>
    private void GroupUsageOffLoop(UsageRun run, LanteZo.Core.Analysis.AnalysisTree tree)
    {
        // A request made during a grouping leaves GroupWanted set, and the next call after
        // GroupBuilding returns to 0 starts it.
        if (!run.GroupWanted || run.GroupBuilding != 0)
        {
            return;
        }
        run.GroupWanted = false;
        run.GroupBuilding = 1;
        // The view is captured before the thread starts, so keys pressed meanwhile do not change
        // what it builds; Of rejects the result if the view moved on.
        var scope = run.Scope;
        var group = run.Group;
        var sort = run.Sort;
        var ascending = run.Ascending;
        var hold = HoldUsageGroupingForTests;
        Task.Factory.StartNew(() =>
        {
            GroupedUsageRows? built = null;
            try
            {
                hold?.Invoke();
                // The view it was built for goes with the rows, so the page can tell whether they still fit
                built = new GroupedUsageRows(tree, scope, group, sort, ascending,
                    GroupUsageRows(tree, scope, group, sort, ascending));
            }
            catch (Exception exception) when (exception is InvalidOperationException
                or OverflowException or ArgumentException)
            {
                // The next repaint asks again
            }
            finally
            {
                _owner.Post(() =>
                {
                    run.GroupBuilding = 0;
                    // A failed grouping keeps the previous Grouped; UsageRows sets GroupWanted
                    // again on the next paint.
                    if (built is not null)
                    {
                        run.Grouped = built;
                    }
                    if (!_disposed && ReferenceEquals(_usage, run))
                    {
                        Changed?.Invoke();
                    }
                });
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>The folder's direct children in the size order, biggest first.</summary>
    private static ImmutableArray<LanteZo.Core.Analysis.AnalysisTreeItem> SortUsageRows(
        LanteZo.Core.Analysis.AnalysisTree tree, string scope)
    {
        // Same order as the page's default Size column, biggest first.
        return SortUsageRows(tree.ChildrenOf(scope), UsageSort.Size, false);
    }

    /// <summary>The children of one folder in the page's column order.</summary>
    private static ImmutableArray<LanteZo.Core.Analysis.AnalysisTreeItem> SortUsageRows(
        IEnumerable<LanteZo.Core.Analysis.AnalysisTreeItem> items, UsageSort sort, bool ascending)
    {
        IOrderedEnumerable<LanteZo.Core.Analysis.AnalysisTreeItem> order = sort switch
        {
            UsageSort.Name => ascending
                ? items.OrderBy(item => item.Name, StringComparer.Ordinal)
                : items.OrderByDescending(item => item.Name, StringComparer.Ordinal),
            UsageSort.Files => ascending ? items.OrderBy(item => item.Files) : items.OrderByDescending(item => item.Files),
            UsageSort.Modified => ascending
                ? items.OrderBy(item => item.ModifiedUtc ?? DateTimeOffset.MinValue)
                : items.OrderByDescending(item => item.ModifiedUtc ?? DateTimeOffset.MinValue),
            _ => ascending ? items.OrderBy(item => item.Value) : items.OrderByDescending(item => item.Value),
        };
        // Ties fall to the ordinal order of the names, in both directions
        return [.. order.ThenBy(item => item.Name, StringComparer.Ordinal)];
    }
}

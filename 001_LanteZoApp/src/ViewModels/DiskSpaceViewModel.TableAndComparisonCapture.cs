/*
 * Builds, reshapes and finishes the hierarchical sorted table, and holds the snapshot leases that
 * comparisons use. OrderLevels sorts the children of each parent into a TableLevel and walks down
 * into expanded rows. TableTree.Take then assembles those levels into the published table, and the
 * levels are disposed straight after. When a published table still reports Missing levels,
 * CompleteTableAsync orders them on the thread pool and merges them with the current table's
 * levels. It republishes and repeats until nothing is missing, it is cancelled, or it is disposed.
 * The comparison types pair each Retain of a lease with a Dispose, and they release partly
 * acquired leases when a step fails.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.ViewModels;

public sealed partial class DiskSpaceViewModel : IDisposable, IAnalysisSavedReferenceTarget
{
    private static readonly TimeSpan StartViewBudget = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// Returns true unless the tree is grouped by file type and the scope item is synthetic with at
    /// least one member. OrderLevels uses this value only for the scope's own level.
    /// </summary>
    private static bool OpensWithin(AnalysisTree tree, string scope)
        => tree.GroupingDimension != AnalysisGroupingDimension.FileType
            || tree.Items.GetValueOrDefault(scope) is not { Synthetic: true, Members.Length: > 0 };

    /// <summary>
    /// Drops key and every expanded key whose parent chain passes through key. For example, with
    /// expanded {a, a/b, c} and key a: a is removed directly, a/b is removed because its parent is
    /// a, and c stays because it climbs straight to "scope".
    /// </summary>
    private static ImmutableHashSet<string> WithoutBranch(
        AnalysisTree tree,
        ImmutableHashSet<string> expanded,
        string key)
    {
        // The loop below enumerates the original immutable set while removals build up in
        // remainder.
        var remainder = expanded.Remove(key);
        foreach (var candidate in expanded)
        {
            var current = candidate;
            // The climb stops at "scope" or after 258 parent steps, so a ParentOf chain that never
            // reaches "scope" cannot loop forever.
            for (var levels = 0; levels <= 257 && current != "scope"; levels++)
            {
                current = tree.ParentOf(current);
                if (current != key)
                    continue;
                remainder = remainder.Remove(candidate);
                break;
            }
        }
        return remainder;
    }

    /// <summary>
    /// Clear on an immutable set returns a new empty instance, so AfterTablePublished sees a
    /// different reference and reshapes.
    /// </summary>
    private void ForgetExpanded() => _expanded = _expanded.Clear();

    /// <summary>
    /// Passes an empty known set so every reachable expanded level is ordered from scope down. The
    /// levels are disposed after Take whether or not it succeeds.
    /// </summary>
    private TableTree BuildTable(
        AnalysisTree tree,
        string scope,
        ImmutableHashSet<string> expanded,
        AnalysisTableSort sort,
        bool descending,
        CancellationToken token)
    {
        var levels = OrderLevels(
            tree,
            scope,
            [scope],
            new HashSet<string>(StringComparer.Ordinal),
            expanded,
            sort,
            descending,
            token);
        try
        {
            return TableTree.Take(tree, scope, sort, descending, expanded, levels);
        }
        finally
        {
            foreach (var level in levels.Values)
                level.Dispose();
        }
    }

    /// <summary>
    /// Walks depth first with a stack. A parent that is already in known or already ordered is
    /// skipped, so duplicate keys are ordered once. On success the caller owns and must dispose the
    /// returned levels; on any exception the levels built so far are disposed before rethrowing.
    /// </summary>
    private Dictionary<string, TableLevel> OrderLevels(
        AnalysisTree tree,
        string scope,
        IEnumerable<string> parents,
        IReadOnlySet<string> known,
        ImmutableHashSet<string> expanded,
        AnalysisTableSort sort,
        bool descending,
        CancellationToken token)
    {
        var levels = new Dictionary<string, TableLevel>(StringComparer.Ordinal);
        try
        {
            var pending = new Stack<string>(parents);
            while (pending.TryPop(out var parent))
            {
                if (known.Contains(parent) || levels.ContainsKey(parent))
                    continue;
                // Cancellation is checked before each level, so a deep expansion can be stopped
                // between levels.
                token.ThrowIfCancellationRequested();
                var order = _orderRows(tree.ChildrenOf(parent), sort, descending, token);
                TableLevel level;
                try
                {
                    // The third argument is true for every level below scope and comes from
                    // OpensWithin for the scope level. The fourth is true only for an ascending
                    // ActiveMetric sort. If the constructor throws, the sorted order it would have
                    // taken is disposed here.
                    level = new TableLevel(
                        tree,
                        order,
                        parent != scope || OpensWithin(tree, scope),
                        sort == AnalysisTableSort.ActiveMetric && !descending,
                        token);
                }
                catch
                {
                    order.Dispose();
                    throw;
                }
                levels.Add(parent, level);
                // Skips the row scan entirely when nothing is expanded, since no child could be
                // pushed.
                if (!expanded.IsEmpty)
                    for (var index = 0; index < level.Rows.Length; index++)
                        if (level.Expandable[index] && expanded.Contains(level.Rows[index].Key))
                            pending.Push(level.Rows[index].Key);
            }
            return levels;
        }
        catch
        {
            foreach (var level in levels.Values)
                level.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reuses the current table's already sorted levels with the present _expanded set, so nothing
    /// is sorted again. TakeLevels hands those levels over, and they are disposed once Take has
    /// returned.
    /// </summary>
    private void ReshapeTable()
    {
        if (_disposed || _orderedRows is not { } table)
            return;
        var desired = table.TakeLevels();
        TableTree shaped;
        try
        {
            shaped = TableTree.Take(
                table.Tree,
                table.Scope,
                table.Sort,
                table.Descending,
                _expanded,
                desired);
        }
        finally
        {
            foreach (var level in desired.Values)
                level.Dispose();
        }
        ShowTable(shaped);
    }

    /// <summary>
    /// The new table is stored before Changed fires so that handlers read the new rows. The
    /// previous table is disposed in finally even if a handler throws.
    /// </summary>
    private void ShowTable(TableTree next)
    {
        var previous = _orderedRows;
        _orderedRows = next;
        Rows = next.Rows;
        try
        {
            Changed?.Invoke();
        }
        finally
        {
            previous?.Dispose();
        }
        // A table built from incomplete levels starts background completion. The call is not
        // awaited.
        if (next.Missing.Length > 0)
            _ = CompleteTableAsync();
    }

    /// <summary>
    /// Reference equality detects any change to the immutable expanded set since the table was
    /// built; such a change leads to a reshape, which may itself start completion.
    /// </summary>
    private void AfterTablePublished()
    {
        if (_disposed || _orderedRows is not { } table)
            return;
        if (!ReferenceEquals(table.Expanded, _expanded))
            ReshapeTable();
        else if (table.Missing.Length > 0)
            _ = CompleteTableAsync();
    }

    /// <summary>
    /// The _completingTable flag makes overlapping calls return at once. The running loop re-reads
    /// _orderedRows each pass, so it covers tables published in the meantime.
    /// </summary>
    private async Task CompleteTableAsync()
    {
        if (_completingTable)
            return;
        _completingTable = true;
        try
        {
            while (!_disposed
                && _orderedRows is { Missing.Length: > 0 } table)
        {
            // Only missing parents are ordered; levels the table already has are passed as known
            // and skipped. The expanded set is captured before the await.
            var known = table.LevelKeys();
            var missing = table.Missing;
            var expanded = _expanded;
            _tableCancel?.Dispose();
            // Each pass disposes the previous source and stores a new one in _tableCancel.
            var cancellation = _tableCancel = new CancellationTokenSource();
            IDisposable? actualWork = null;
            AnalysisSnapshotLease? retained = null;
            Dictionary<string, TableLevel> completed;
            try
            {
                // The work scope and a retained snapshot lease are held only for the background
                // ordering and are released in the finally below.
                actualWork = _actualWork.Enter();
                retained = _lease?.Retain();
                completed = await Task.Run(
                    () => OrderLevels(
                        table.Tree,
                        table.Scope,
                        missing,
                        known,
                        expanded,
                        table.Sort,
                        table.Descending,
                        cancellation.Token),
                    cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends completion without changing the table or the status.
                return;
            }
            catch (ObjectDisposedException) when (_disposed)
            {
                return;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException
                    or InvalidDataException
                    or OverflowException)
            {
                // On a data or ordering failure, each missing branch is collapsed so the same
                // level is not retried. The message is reported through AnalysisNames.Display with
                // 240, and the table is reshaped without those branches.
                foreach (var pending in missing)
                    _expanded = WithoutBranch(table.Tree, _expanded, pending);
                SetStatus("This folder's entries could not be shown: "
                    + AnalysisNames.Display(exception.Message, 240, false));
                ReshapeTable();
                return;
            }
            finally
            {
                retained?.Dispose();
                actualWork?.Dispose();
            }
            // If the table was replaced by one with a different tree, scope or sort while ordering
            // ran, the results are discarded. The loop then re-evaluates whatever table is
            // current.
            if (_disposed
                || _orderedRows is not { } current
                || !ReferenceEquals(current.Tree, table.Tree)
                || current.Scope != table.Scope
                || current.Sort != table.Sort
                || current.Descending != table.Descending)
            {
                foreach (var level in completed.Values)
                    level.Dispose();
                continue;
            }

            // Measures only the merge and publish, not the background ordering; the result is
            // stored in LastTableJoin.
            var completedAt = Stopwatch.StartNew();
            var mixed = current.TakeLevels();
            // When a level is already present in the current table, that copy is kept and the
            // newly computed duplicate is disposed.
            foreach (var (key, level) in completed)
                if (!mixed.TryAdd(key, level))
                    level.Dispose();
            TableTree next;
            try
            {
                // Uses the live _expanded, which may differ from the set captured before the
                // await.
                next = TableTree.Take(
                    current.Tree,
                    current.Scope,
                    current.Sort,
                    current.Descending,
                    _expanded,
                    mixed);
            }
            finally
            {
                foreach (var level in mixed.Values)
                    level.Dispose();
            }
            // Publishes like ShowTable but does not start another completion, because the loop
            // itself picks up any levels still missing.
            var previous = _orderedRows;
            _orderedRows = next;
            Rows = next.Rows;
            try
            {
                Changed?.Invoke();
            }
            finally
            {
                previous?.Dispose();
                LastTableJoin = completedAt.Elapsed;
            }
        }
        }
        finally
        {
            _completingTable = false;
        }
    }

    /// <summary>
    /// Takes the first top-level item whose node has ParentId 0 and a matching RootId. Each item
    /// scans all snapshot nodes in turn.
    /// </summary>
    internal static AnalysisTreeItem? FindRootItem(AnalysisTree tree, string rootId)
        => tree.ChildrenOf("scope").FirstOrDefault(item =>
            item.NodeId is { } id
            && tree.Snapshot.Nodes.FirstOrDefault(node => node.Id == id)
                is { ParentId: 0 } found
            && found.RootId == rootId);

    /// <summary>
    /// Splits on '/' (and also '\\' when windows is set), dropping empty segments. "." is ignored
    /// and ".." moves up, but returns null if already at "scope". Names match non-synthetic
    /// children only, ignoring case on Windows. For example, "a/./b/../c" from scope goes a, a, b,
    /// back to a, then c, and returns item c. A path that ends at scope returns null.
    /// </summary>
    internal static AnalysisTreeItem? ResolvePath(
        AnalysisTree tree,
        string from,
        string path,
        bool windows)
    {
        var current = from;
        var comparison = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var separators = windows ? new[] { '/', '\\' } : new[] { '/' };
        foreach (var name in path.Split(
            separators,
            StringSplitOptions.RemoveEmptyEntries))
        {
            if (name == ".")
                continue;
            if (name == "..")
            {
                if (current == "scope")
                    return null;
                current = tree.ParentOf(current);
                continue;
            }
            var child = tree.ChildrenOf(current).FirstOrDefault(item =>
                !item.Synthetic && string.Equals(item.Name, name, comparison));
            if (child is null)
                return null;
            current = child.Key;
        }
        return current == "scope"
            ? null
            : tree.Items.GetValueOrDefault(current);
    }

    /// <summary>
    /// Starts with text when no notice exists yet; otherwise it appends text after a single space.
    /// </summary>
    private static void AppendNotice(string text, ref string? notice)
        => notice = notice is null ? text : notice + " " + text;

    /// <summary>
    /// Changed is not raised once the view model is disposed.
    /// </summary>
    private void ReleaseSavingState()
    {
        IsSaving = false;
        if (!_disposed)
            Changed?.Invoke();
    }

    private void RememberPreparationDevice(string key) => _preparationDevice = key;

    /// <summary>
    /// Owns one lease on the current snapshot and one on the previous inventory, and releases both
    /// on Dispose. Every member takes _gate and throws once the object is disposed.
    /// </summary>
    internal sealed class ComparisonInputs : IDisposable
    {
        private AppServices _services;

        private string _name;

        private AnalysisMetric _metric;

        private AnalysisSnapshotLease _current;

        private AnalysisInventory _previous;
        /// <summary>
        /// Guards _disposed, _building and each access to the two owned objects.
        /// </summary>
        private readonly object _gate;
        private bool _disposed;
        private bool _building;

        public ComparisonInputs(
            AppServices services,
            string name,
            AnalysisMetric metric,
            AnalysisSnapshotLease current,
            AnalysisInventory previous)
        {
            _services = services;
            _name = name;
            _metric = metric;
            _current = current;
            _previous = previous;
            _gate = new object();
        }

        public ImmutableArray<RootBinding> PreviousRoots
        {
            get
            {
                lock (_gate)
                {
                    Guard();
                    return _previous.Snapshot.Roots;
                }
            }
        }

        public ImmutableArray<RootBinding> CurrentRoots
        {
            get
            {
                lock (_gate)
                {
                    Guard();
                    return _current.Snapshot.Roots;
                }
            }
        }

        /// <summary>
        /// True when at least one root mapping is suggested. An InvalidOperationException from the
        /// suggestion counts as no mapping.
        /// </summary>
        public bool HasAutomaticRoots
        {
            get
            {
                lock (_gate)
                {
                    Guard();
                    try
                    {
                        return AnalysisComparison.SuggestRootMapping(_previous.Snapshot, _current.Snapshot).Count > 0;
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Only one build may run at a time. The build retains its own leases, so disposing these
        /// inputs does not affect it. After the retain, the caller's token reaches Build itself but
        /// not Task.Run. On success, ownership of both leases and the result moves to the new view
        /// model, and clearing the locals keeps the finally from disposing them.
        /// </summary>
        public async Task<DiskSpaceViewModel> BuildAsync(
            IReadOnlyDictionary<string, string>? structuralRoots,
            CancellationToken cancellation)
        {
            AnalysisSnapshotLease? now = null;
            AnalysisSnapshotLease? before = null;
            AnalysisComparisonResult? result = null;
            lock (_gate)
            {
                Guard();
                if (_building)
                    throw new InvalidOperationException("These comparison inputs are already being used.");
                try
                {
                    now = _current.Retain();
                    before = _previous.Retain();
                    _building = true;
                }
                catch
                {
                    // A lease taken before a failed Retain is released here, and _building stays
                    // false.
                    now?.Dispose();
                    before?.Dispose();
                    throw;
                }
            }
            try
            {
                var mapping = structuralRoots?.ToImmutableDictionary(StringComparer.Ordinal);
                var oldSnapshot = before.Snapshot;
                var currentSnapshot = now.Snapshot;
                result = await Task.Run(() => AnalysisComparison.Build(
                    oldSnapshot,
                    currentSnapshot,
                    _metric,
                    mapping,
                    cancellation), CancellationToken.None);
                // If Build returns despite cancellation, this throws and the finally disposes the
                // result and both leases.
                cancellation.ThrowIfCancellationRequested();
                var model = new DiskSpaceViewModel(_services)
                {
                    _comparisonCurrent = now,
                    _comparisonPrevious = before,
                    _comparisonRootMapping = mapping,
                    Comparison = result,
                    ComparisonPreviousName = _name,
                    Metric = _metric,
                    Chart = "Table",
                    Phase = AnalysisPhase.Completed,
                    _comparisonReady = true
                };
                model.ComparisonView = new AnalysisComparisonView { Metric = _metric };
                model.Status = "Offline comparison. Source files are not connected; differences are metadata observations.";
                now = null;
                before = null;
                result = null;
                return model;
            }
            finally
            {
                result?.Dispose();
                before?.Dispose();
                now?.Dispose();
                lock (_gate)
                    _building = false;
            }
        }

        private void Guard()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        /// <summary>
        /// A second call returns without disposing anything again.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                    return;
                _disposed = true;
                _previous.Dispose();
                _current.Dispose();
            }
        }
    }

    /// <summary>
    /// Bundles two snapshot leases and a read lease on the comparison rows with immutable view
    /// data. Only the three leases are disposed.
    /// </summary>
    internal sealed class ComparisonCapture : IDisposable, IAsyncDisposable
    {
        internal readonly AnalysisSnapshotLease Previous;
        internal readonly AnalysisSnapshotLease Current;
        private readonly AnalysisComparisonResult.ReadLease _rows;
        internal readonly AnalysisComparisonView View;
        internal readonly ImmutableDictionary<string, string> Roots;
        internal readonly ImmutableDictionary<string, string> PreviousRootIds;
        internal readonly ImmutableDictionary<string, string> CurrentRootIds;
        internal readonly string PreviousLabel;

        internal AnalysisTaint Taint => _rows.Taint;

        internal ComparisonCapture(
            AnalysisSnapshotLease previous,
            AnalysisSnapshotLease current,
            AnalysisComparisonResult.ReadLease rows,
            AnalysisComparisonView view,
            ImmutableDictionary<string, string> roots,
            string label,
            ImmutableDictionary<string, string> previousRootIds,
            ImmutableDictionary<string, string> currentRootIds)
        {
            Previous = previous;
            Current = current;
            _rows = rows;
            View = view;
            Roots = roots;
            PreviousLabel = label;
            PreviousRootIds = previousRootIds;
            CurrentRootIds = currentRootIds;
        }

        /// <summary>
        /// Produces an independent capture with its own three leases that shares the immutable
        /// fields. Leases acquired before a failure are released in reverse order.
        /// </summary>
        internal ComparisonCapture Retain()
        {
            AnalysisSnapshotLease? previous = null;
            AnalysisSnapshotLease? current = null;
            AnalysisComparisonResult.ReadLease? rows = null;
            try
            {
                previous = Previous.Retain();
                current = Current.Retain();
                rows = _rows.Retain();
                return new ComparisonCapture(
                    previous,
                    current,
                    rows,
                    View,
                    Roots,
                    PreviousLabel,
                    PreviousRootIds,
                    CurrentRootIds);
            }
            catch
            {
                rows?.Dispose();
                current?.Dispose();
                previous?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The nested finally blocks make each of the three leases be disposed even if an earlier
        /// Dispose throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _rows.Dispose();
            }
            finally
            {
                try { Previous.Dispose(); }
                finally { Current.Dispose(); }
            }
        }

        /// <summary>
        /// Disposal is synchronous; the returned task is already complete.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }

    private sealed record PendingProjection(
        AnalysisTree Tree,
        TableTree Order,
        AnalysisSnapshotLease Lease,
        string Scope,
        AnalysisTableSort Sort,
        bool Descending,
        string PublishedScope,
        string Focus,
        int Generation,
        AnalysisSavedView View);

    private sealed partial class ViewHold(DiskSpaceViewModel model) : IDisposable
    {
        private DiskSpaceViewModel? _model = model;
    }
}

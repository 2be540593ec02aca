/*
 * Nested helpers for the disk-space view model: a view hold whose final release runs a rebuild
 * that was asked for while views were held, a progress sink that forwards only the newest report
 * to the UI thread, a cancellable deferred request, a reversible handoff of the live session from
 * a preview to its own tab, and the table builders. TableLevel holds one parent's ordered child
 * rows with a key index and expandability flags. TableTree.Take then takes levels out of a
 * caller's dictionary and flattens the expanded ones depth-first into a single row list. Levels it
 * keeps are disposed with the tree unless TakeLevels hands them back.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using LanteZo.Core.Analysis;
using LanteZo.Core.Threading;
using LanteZo.App.Services;

namespace LanteZo.App.ViewModels;
public sealed partial class DiskSpaceViewModel : IDisposable, IAnalysisSavedReferenceTarget
{
    sealed partial class ViewHold : IDisposable
    {
        public void Dispose()
        {
            // Swapping the model out makes a second Dispose a no-op, so one hold never decrements
            // _viewHolds twice.
            var model = Interlocked.Exchange(ref _model, null);
            if (model == null || --model._viewHolds > 0 || model._disposed) return;
            // A rebuild requested while holds were open runs here, once the last hold is released
            // on a live model; the returned task is not awaited.
            if (model._rebuildRequested)
            {
                model._rebuildRequested = false;
                model.RebuildAsync(true, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Coalesces reports: if three arrive before the posted callback runs, only one callback is
    /// queued and it consumes the third value.
    /// </summary>
    sealed class LatestProgress(IUiDispatcher ui,
        Action<AnalysisProgress> consume) : IProgress<AnalysisProgress>
    {
        readonly object _sync = new();
        AnalysisProgress? _latest;
        bool _queued;

        public void Report(AnalysisProgress value)
        {
            lock (_sync)
            {
                _latest = value;
                // A callback is already pending and will read the value just stored, so posting
                // again would only repeat work.
                if (_queued) return;
                _queued = true;
            }
            ui.Post(() =>
            {
                AnalysisProgress? current;
                lock (_sync)
                {
                    current = _latest;
                    // Clearing the flag inside the same lock lets a report arriving after this
                    // read queue a fresh callback instead of being lost.
                    _queued = false;
                }
                if (current != null) consume(current);
            });
        }
    }

    sealed class DeferredRequest : IDisposable
    {
        internal readonly Guid Id = Guid.NewGuid();
        internal readonly AnalysisSession? Session;
        internal readonly SessionIdentity Identity;
        internal readonly AnalysisSavedView View;
        internal readonly string Label;
        internal readonly CancellationTokenSource Cancellation = new();
        bool _closed;
        public DeferredRequest(AnalysisSession? session, SessionIdentity identity,
            AnalysisSavedView view, string label)
        {
            Session = session;
            Identity = identity;
            View = view;
            Label = label;
        }
        internal void Cancel()
        {
            // Skipping cancel after Dispose avoids calling Cancel on a disposed token source.
            if (!_closed) Cancellation.Cancel();
        }
        public void Dispose()
        {
            // Dispose is idempotent; the closed flag also stops later Cancel calls.
            if (_closed) return;
            _closed = true;
            Cancellation.Dispose();
        }
    }

    sealed record FastNtfsRequest(nint Owner,
        Func<FastNtfsScopeReview, CancellationToken, Task<bool>> Confirm);

    sealed record HierarchyTarget(Guid Session, long Epoch, ulong Path);

    /// <summary>One captured, settled transfer from a preview lease into the full owner tab.
    /// Settlement is exactly one of commit or rollback; companion state is restored only while
    /// the model has not been disposed.</summary>
    internal sealed class RecordedResultHandoff
    {
        readonly DiskSpaceViewModel _model;
        readonly AnalysisSession? _session;
        readonly AnalysisSnapshot? _observation;
        readonly AnalysisSnapshotLease? _capturedOwner;
        readonly string _notice;
        readonly AnalysisPhase _phase;
        readonly ImmutableDictionary<string, AnalysisVolumeCapacity> _capacities;
        bool _settled;

        internal AnalysisIndexedAcquisition? Acquisition { get; }

        /// <summary>
        /// Captures every field TryRollback restores before changing any of them. Both _session and
        /// Acquisition are dereferenced with the null-forgiving operator, so the model must hold a
        /// live session and acquisition.
        /// </summary>
        internal RecordedResultHandoff(DiskSpaceViewModel model,
            AnalysisSnapshotLease preview)
        {
            _model = model;
            Acquisition = model._acquisition;
            _session = model._session;
            _observation = model._observation;
            _capturedOwner = model._capturedOwner;
            _notice = model._capturedPreviewNotice;
            _phase = model.Phase;
            _capacities = model._capturedVolumeCapacities;

            // Pending table work must stop before the snapshot changes.
            model._projectionCancel?.Cancel();
            // Pending work is cancelled and released even on a disposed model; the disposed check
            // below throws before any state is swapped.
            model._generation++;
            model._pending?.Lease?.Dispose();
            model._pending?.Order.Dispose();
            model._pending = null;
            ObjectDisposedException.ThrowIf(model._disposed, model);

            // Replace the private preview lease first; no live session is retained by the preview.
            model._capturedOwner = preview;
            model._observation = preview.Snapshot;
            model._capturedVolumeCapacities = _session!.VolumeCapacities;
            // Publish the moved claim before clearing the acquisition.
            model._transferredPanelRuntime = new WeakReference<AnalysisIndexedAcquisition>(
                Acquisition!);
            model._acquisition = null;
            model._session = null;
            model.Dirty = false;
            // Relies on enum order: a preview snapshot still at or before Comparing is shown as
            // Partial, and any later phase is kept as is.
            model.Phase = preview.Snapshot.Phase <= AnalysisPhase.Comparing
                ? AnalysisPhase.Partial : preview.Snapshot.Phase;
            model._capturedPreviewNotice = "Captured preview. Its displayed subset and review "
                + "references remain unchanged; the full recorded result has its own tab.";
        }

        /// <summary>
        /// Settling by commit makes any later TryRollback return false without touching the model.
        /// </summary>
        internal void Commit() => _settled = true;

        internal bool TryRollback()
        {
            // Returns false when already settled. It also returns false on a disposed model, and
            // in that case the handoff still counts as settled and nothing is restored.
            if (_settled) return false;
            _settled = true;
            if (_model._disposed) return false;
            // Releases the preview lease installed by the constructor before putting the captured
            // owner back.
            _model._capturedOwner?.Dispose();
            _model._capturedOwner = _capturedOwner;
            _model._observation = _observation;
            _model._acquisition = Acquisition;
            _model._session = _session;
            _model.Phase = _phase;
            _model._transferredPanelRuntime = null;
            _model._capturedPreviewNotice = _notice;
            _model._capturedVolumeCapacities = _capacities;
            return true;
        }
    }

    sealed class TableLevel : IDisposable
    {
        AnalysisOrderedRows? _owner;
        internal ImmutableArray<AnalysisTreeItem> Rows { get; }
        internal int[] Shares { get; }
        internal bool[] Expandable { get; }
        internal Dictionary<string, int> Index { get; }

        internal TableLevel(AnalysisTree tree, AnalysisOrderedRows owner,
            bool opens, bool smallestFirst, CancellationToken token)
        {
            _owner = owner;
            Rows = owner.Rows;
            // A negative share is later reported as no share by TableTree.Row.
            Shares = ShareTenths(Rows, smallestFirst);
            Expandable = new bool[Rows.Length];
            Index = new(Rows.Length, StringComparer.Ordinal);
            for (var i = 0; i < Rows.Length; i++)
            {
                // Checks for cancellation on every 4096th row, starting with row 0, to keep the
                // loop cheap. A duplicate key overwrites its earlier index entry.
                if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
                Index[Rows[i].Key] = i;
                Expandable[i] = opens && OpensInTable(tree, Rows[i]);
            }
        }

        public void Dispose()
        {
            // The exchange makes sure the ordered rows are disposed at most once.
            Interlocked.Exchange(ref _owner, null)?.Dispose();
        }
    }
    sealed class TableTree : IDisposable
    {
        Dictionary<string, TableLevel> _levels;
        readonly Dictionary<string, int> _depths;

        internal AnalysisTree Tree { get; }
        internal string Scope { get; }
        internal AnalysisTableSort Sort { get; }
        internal bool Descending { get; }
        internal ImmutableHashSet<string> Expanded { get; }
        internal ImmutableArray<AnalysisTreeItem> Rows { get; }
        internal ImmutableArray<string> Missing { get; }

        TableTree(AnalysisTree tree, string scope, AnalysisTableSort sort, bool descending,
            ImmutableHashSet<string> expanded, Dictionary<string, TableLevel> levels,
            Dictionary<string, int> depths, ImmutableArray<AnalysisTreeItem> rows, ImmutableArray<string> missing)
        {
            Tree = tree; Scope = scope; Sort = sort; Descending = descending;
            Expanded = expanded; _levels = levels; _depths = depths;
            Rows = rows; Missing = missing;
        }

        /// <summary>
        /// Removes each level it shows from the caller's dictionary, so the caller keeps ownership
        /// of the rest. For scope rows [A,B,C] with B expanded and a level for B of [B1,B2], Rows
        /// becomes A,B,B1,B2,C. An expanded row with no level goes to Missing. If the scope itself
        /// has no level, the result is empty.
        /// </summary>
        internal static TableTree Take(AnalysisTree tree, string scope, AnalysisTableSort sort,
            bool descending, ImmutableHashSet<string> expanded, Dictionary<string, TableLevel> levels)
        {
            var shown = new Dictionary<string, TableLevel>(StringComparer.Ordinal);
            var depths = new Dictionary<string, int>(StringComparer.Ordinal);
            var rows = new List<AnalysisTreeItem>();
            var missing = ImmutableArray.CreateBuilder<string>();
            void Walk(string parent, int depth)
            {
                // Removing the level before recursing means a key met again later falls through to
                // Missing instead of failing on the duplicate Add.
                var level = levels[parent]; levels.Remove(parent);
                shown.Add(parent, level); depths.Add(parent, depth);
                var all = level.Rows.AsSpan();
                var copied = 0;
                for (var i = 0; i < all.Length; i++)
                {
                    if (!level.Expandable[i] || !expanded.Contains(all[i].Key)) continue;
                    // Copies rows up to and including the expanded row, so its children follow it
                    // directly.
                    rows.AddRange(all[copied..(i + 1)]); copied = i + 1;
                    if (levels.ContainsKey(all[i].Key)) Walk(all[i].Key, depth + 1);
                    else missing.Add(all[i].Key);
                }
                rows.AddRange(all[copied..]);
            }
            if (levels.ContainsKey(scope)) Walk(scope, 0);
            return new TableTree(tree, scope, sort, descending, expanded, shown, depths,
                ImmutableCollectionsMarshal.AsImmutableArray(rows.ToArray()), missing.ToImmutable());
        }

        internal IReadOnlySet<string> LevelKeys() => new HashSet<string>(_levels.Keys, StringComparer.Ordinal);
        internal Dictionary<string, TableLevel> TakeLevels()
        {
            // Hands all levels to the caller and leaves this tree empty, so its Dispose no longer
            // releases them, and Row and FirstChild return null afterwards.
            var levels = _levels; _levels = new(StringComparer.Ordinal); _depths.Clear(); return levels;
        }
        /// <summary>
        /// Items whose parent is not a shown level, and top-level items, are looked up in the scope
        /// level.
        /// </summary>
        string LevelOf(AnalysisTreeItem item) => item.ParentKey != Scope && _depths.ContainsKey(item.ParentKey)
            ? item.ParentKey : Scope;
        internal AnalysisTableRow? Row(AnalysisTreeItem item)
        {
            var parent = LevelOf(item);
            if (!_levels.TryGetValue(parent, out var level)
                || !level.Index.TryGetValue(item.Key, out var index)) return null;
            var expanded = level.Expandable[index] && Expanded.Contains(item.Key);
            var depth = _depths[parent];
            // Position is 1-based within the item's own level, given with that level's row count.
            return new AnalysisTableRow(depth, level.Expandable[index], expanded,
                level.Shares[index] < 0 ? null : level.Shares[index], index + 1, level.Rows.Length);
        }
        internal AnalysisTreeItem? FirstChild(string key)
        {
            // Returns only the first child of a level that is shown.
            return _depths.ContainsKey(key) && _levels.TryGetValue(key, out var level)
                && level.Rows.Length > 0 ? level.Rows[0] : null;
        }
        internal AnalysisTreeItem? Parent(AnalysisTreeItem item)
        {
            // Returns null for items not in the table and for top-level items; otherwise the
            // parent item is looked up in the tree by its key.
            return Row(item) is null ? null
                : LevelOf(item) == Scope ? null : Tree.Items.GetValueOrDefault(LevelOf(item));
        }
        public void Dispose()
        {
            // Disposes only the levels still held, and nothing after TakeLevels.
            foreach (var level in _levels.Values) level.Dispose();
            _levels.Clear(); _depths.Clear();
        }
    }
}

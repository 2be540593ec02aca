/*
 * Captures an exact, capped set of matching files from a completed scan lease according to a saved
 * view, and keeps that lease alive for review handles that share it. CaptureAsync checks that the
 * lease belongs to the requested session and validates the view. It then builds a filter and uses
 * a namespace-tree explorer or a group explorer, depending on the grouping, optionally narrowed by
 * depth. It returns at most 100000 matches after confirming that they come from the lease's own
 * revision. AnalysisDeferredIndexedReview hands out reference-counted handles, and the last
 * released handle closes the lease asynchronously.
 */
using System.Globalization;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>
/// Completion of a filtered selection once the indexed scan is exact and immutable.
/// The plan is reconstructed against the retained scan rather than retrospectively
/// interpreting an exact file path as a recursive branch.
/// </summary>
internal static class AnalysisDeferredIndexedMatches
{
    internal static async Task<AnalysisSelection> CaptureAsync(
        AnalysisDatasetLease source,
        SessionIdentity requested,
        AnalysisSavedView view,
        CancellationToken cancellation)
    {
        AnalysisDatasetDescriptor dataset = source.Descriptor;
        SessionIdentity identity = dataset.Identity;
        // Session, epoch and host profile must match exactly, but the revision may be newer: with
        // a requested revision of 4, a lease at revision 5 passes, while one at revision 3 throws.
        if (dataset.Phase != AnalysisPhase.Complete
            || identity.SessionId != requested.SessionId
            || identity.Epoch != requested.Epoch
            || identity.HostProfile != requested.HostProfile
            || identity.Revision < requested.Revision)
        {
            throw new InvalidOperationException(
                "The requested scan did not finish in its captured observation domain. No matches were selected.");
        }
        AnalysisSavedCatalog.ValidateView(view);
        if (view.Root is not null && !dataset.Roots.Any(root => root.Id == view.Root))
            throw new InvalidOperationException("The captured location is absent. No broader selection was substituted.");
        AnalysisFilterRequest filter = new(
            view.Query,
            view.CaseSensitive,
            view.ShowUnknown,
            view.Root)
        {
            RootDisplayIds = view.RootDisplayIds,
            PanelFilter = view.PanelFilter
        };
        (string owner, int depth) = AnalysisSavedCatalog.SplitAggregationScope(view.Scope);
        AnalysisSelection selection;
        if (AnalysisGroupingRules.UsesNamespaceProjection(view.Grouping))
        {
            // The node ID stays 0 for the "scope" owner and is passed on unchanged.
            ulong nodeId = 0;
            if (owner != "scope")
            {
                // NumberStyles.None rejects signs and whitespace. The final equality check also
                // rejects any spelling that AnalysisTree.Key would not produce for the parsed
                // number.
                bool nodeOwner =
                    // Canonical n-prefixed decimal unsigned, excluding zero and noncanonical synonyms.
                    owner.StartsWith("n:", StringComparison.Ordinal)
                    && ulong.TryParse(owner.AsSpan(2), NumberStyles.None,
                        CultureInfo.InvariantCulture, out nodeId)
                    && nodeId != 0 && owner == AnalysisTree.Key(nodeId);
                // Short-circuiting means ReadPathAsync runs only for a well-formed key. A missing
                // path and an Unavailable one are rejected alike.
                if (!nodeOwner
                    || (await source.ReadPathAsync(nodeId, cancellation))?.Kind
                        is null or AnalysisKind.Unavailable)
                {
                    throw new InvalidOperationException(
                        "The requested folder is unavailable. No broader selection was substituted.");
                }
            }
            AnalysisDatasetExplorer? explorer = null;
            try
            {
                explorer = await AnalysisDatasetExplorer.CreateAsync(
                    source,
                    view.Metric,
                    filter,
                    cancellation);
                if (depth != 0)
                {
                    // The scoped explorer is created before the unscoped one is disposed. If
                    // CreateScopeAsync throws, the finally block still disposes the original. If
                    // the disposal throws, the variable already holds the scoped explorer.
                    AnalysisDatasetExplorer scoped = await explorer.CreateScopeAsync(nodeId, depth, cancellation);
                    AnalysisDatasetExplorer previous = explorer;
                    explorer = scoped;
                    await previous.DisposeAsync();
                }
                selection = await explorer.CaptureMatchingFilesAsync(
                    nodeId,
                    100000,
                    cancellation);
            }
            finally
            {
                if (explorer is not null) await explorer.DisposeAsync();
            }
        }
        else
        {
            string? group = owner == "scope" ? null : owner;
            AnalysisDatasetGroupExplorer? groups = null;
            try
            {
                groups = await AnalysisDatasetGroupExplorer.CreateAsync(
                    source,
                    view.Metric,
                    view.Grouping,
                    filter,
                    cancellation);
                // The result is discarded; the call is awaited only for its effect before scoping.
                if (group is not null) await groups.ReadGroupAsync(group, cancellation);
                if (depth != 0)
                {
                    // This uses the same swap-then-dispose order as the namespace branch, so the
                    // finally block always owns the current explorer.
                    AnalysisDatasetGroupExplorer scoped = await groups.CreateScopeAsync(group, depth, cancellation);
                    AnalysisDatasetGroupExplorer previous = groups;
                    groups = scoped;
                    await previous.DisposeAsync();
                }
                selection = await groups.CaptureMatchingFilesAsync(
                    group,
                    100000,
                    cancellation);
            }
            finally
            {
                if (groups is not null) await groups.DisposeAsync();
            }
        }
        // Cancellation is checked again because the explorer disposals in the finally blocks run
        // after the capture.
        cancellation.ThrowIfCancellationRequested();
        // Unlike the entry check, the revision must equal the lease's revision exactly. The length
        // cap repeats the limit passed to the capture.
        if (selection.SessionId != identity.SessionId
            || selection.Epoch != identity.Epoch
            || selection.Revision != identity.Revision
            || selection.Kind != AnalysisSelectionKind.Exact
            || selection.NodeIds.Length > 100000)
            throw new InvalidDataException("Captured matches belong to another revision or exceed the review limit.");
        // For example, a query of "log" with case sensitivity on and no root or panel filter gives
        // "log · case sensitive".
        return selection with
        {
            FilterSummary = string.Concat(
                view.Query,
                view.PanelFilter is not null ? " · captured panel filter" : "",
                view.Root is null ? "" : " · captured location " + view.Root,
                view.CaseSensitive ? " · case sensitive" : "",
                view.ShowUnknown ? " · uncertain results" : "")
        };
    }
}

/// <summary>
/// A flyout review contributes its own retained scan while it remains open. Its exact
/// nodes are translated into the target session on each confirmation.
/// </summary>
internal sealed class AnalysisDeferredIndexedReview : IDisposable
{
    /// <summary>
    /// This is null once the handle is disposed; it is read with Volatile and cleared with
    /// Interlocked so threads observe the change.
    /// </summary>
    private Shared? _shared;
    internal Guid Request { get; }
    internal AnalysisSelection Selection { get; }
    internal AnalysisSavedView View { get; }
    internal string ScopeLabel { get; }
    internal AnalysisDatasetLease Dataset => State.Dataset;

    private Shared State =>
        Volatile.Read(ref _shared) ?? throw new ObjectDisposedException(nameof(AnalysisDeferredIndexedReview));

    internal AnalysisDeferredIndexedReview(Guid request, AnalysisSelection selection, AnalysisSavedView view,
        string label, AnalysisDatasetLease dataset, AnalysisViewWork work)
        : this(request, selection, view, label, new Shared(dataset, work))
    {
    }

    private AnalysisDeferredIndexedReview(Guid request, AnalysisSelection selection, AnalysisSavedView view,
        string label, Shared shared)
    {
        Request = request;
        Selection = selection;
        View = view;
        ScopeLabel = label;
        _shared = shared;
    }

    /// <summary>
    /// This increments the shared count and returns a separate handle over the same lease; each
    /// handle must be disposed independently.
    /// </summary>
    internal AnalysisDeferredIndexedReview Retain()
    {
        Shared shared = State;
        shared.Retain();
        return new AnalysisDeferredIndexedReview(Request, Selection, View, ScopeLabel, shared);
    }

    public void Dispose()
    {
        // The exchange ensures a handle releases its share at most once, even if Dispose is called
        // repeatedly or concurrently.
        Interlocked.Exchange(ref _shared, null)?.Release();
    }

    private sealed class Shared(AnalysisDatasetLease dataset, AnalysisViewWork work)
    {
        private readonly AnalysisViewWork _work = work;
        /// <summary>
        /// The work scope is entered when the first owner is created and is left only after the
        /// lease close has finished or failed.
        /// </summary>
        private readonly IDisposable _actual = work.Enter();
        internal AnalysisDatasetLease Dataset { get; } = dataset;
        // Exact counting and pagination may have joined one transport request before this
        // owner closes. The last borrower, not the initiating view, closes the lease.
        private readonly object _gate = new();
        private int _owners = 1;

        internal void Retain()
        {
            lock (_gate)
            {
                // Once the count reaches zero the lease is closing, so it cannot be revived.
                ObjectDisposedException.ThrowIf(_owners == 0, this);
                _owners = checked(_owners + 1);
            }
        }

        internal void Release()
        {
            bool close;
            // For example, the count starts at 1 and one Retain makes it 2. The first Release
            // leaves 1, and the second reaches 0 and starts the close. The close runs outside the
            // lock and is not awaited.
            lock (_gate) close = --_owners == 0;
            if (close) _ = CloseAsync();
        }

        private async Task CloseAsync()
        {
            try { await Dataset.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception)
            {
                // Because the task is never awaited, close failures are recorded on the work
                // object instead of being thrown. They are wrapped unless they are already the
                // unconfirmed-close type.
                _work.RecordUnconfirmedClose(exception as AnalysisCloseUnconfirmedException
                    ?? new AnalysisCloseUnconfirmedException(exception));
            }
            finally { _actual.Dispose(); }
        }
    }
}

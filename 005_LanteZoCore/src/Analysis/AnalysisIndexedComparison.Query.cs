/*
 * Holds the read and query side of an indexed comparison between a previous and a current dataset,
 * plus the chart state and source summaries used while building it. SourceInfo streams one side's
 * path rows and storage facts into sort inputs and records completeness flags as it goes, and
 * BasisSubset then walks the sorted bases step by step to test whether every file or directory
 * basis of one side has a match in the other. ReadLease and Query give shared, reference-counted
 * access to the built comparison; each public operation checks disposal under a lock before
 * delegating. Each disposable here caches or flags its close, so repeated disposal closes the
 * underlying resources at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

internal sealed partial class AnalysisIndexedComparison : IAsyncDisposable
{
    internal sealed partial class ChartState : IAnalysisScratchOwned, IDisposable
    {
        /// <summary>
        /// Per-node cursor state: the fixed child and relation ranges of one node, the next
        /// position to visit in each range, lazily loaded placements, and the evidence gathered so
        /// far.
        /// </summary>
        private sealed class Frame(ulong id, AnalysisIndexRange children, AnalysisIndexRange relations)
        {
            internal readonly ulong Id = id;
            internal readonly AnalysisIndexRange Children = children;
            internal readonly AnalysisIndexRange Relations = relations;
            internal AnalysisIndexRange Placements;
            internal ulong NextChild;
            internal ulong NextRelation;
            internal ulong NextPlacement;
            internal byte Kind = 1;
            internal bool LoadedPlacement;
            internal ChartEvidence Amount;
            internal ChartEvidence Bucket;
        }

        /// <summary>
        /// Maps a tree item to an evidence query by checking in order: a node id queries kind 0 for
        /// that node, the "scope" key queries kind 0 for node 0, and "shared" or
        /// "directory-allocation" query kind 1 or 2 for the parent path's id. Anything else reports
        /// Unknown with amount 0.
        /// </summary>
        internal ChartEvidence Evidence(AnalysisTreeItem item, CancellationToken token)
        {
            if (item.NodeId is { } node) return this.EvidenceCore(0, node, token);
            if (item.Key == "scope") return this.EvidenceCore(0, 0, token);
            if (item.Family is "shared" or "directory-allocation") return this.EvidenceCore(item.Family == "shared" ? (byte)1 : (byte)2, AnalysisIndexedComparison.PathId(item.ParentKey), token);
            return new(AnalysisChange.Unknown, 0);
        }

        /// <summary>
        /// Closes only the build-time inputs and keeps Colors, the writer and the arena open for
        /// later use.
        /// </summary>
        internal void CloseBuildInputs()
        {
            var relations = this.Relations;
            var placements = this.Placements;
            var input = this._input;
            var workspace = this.Workspace;
            // Fields are cleared before closing, so a later Dispose sees them as null and does not
            // close them a second time, even if this close throws.
            this.Relations = this.Placements = null;
            this._input = null;
            this.Workspace = null;
            try { AnalysisIndexedComparison.CloseAll(relations, placements, input, workspace); }
            catch (Exception ex)
            {
                // The failure is remembered so that Dispose still surfaces it after the caller has
                // handled or ignored this throw.
                this._closeFailure = ex;
                throw;
            }
        }

        /// <summary>
        /// Runs its body only on the first call; later calls return at once, even if the first one
        /// threw.
        /// </summary>
        public void Dispose()
        {
            if (this._disposed) return;
            this._disposed = true;
            Exception? failure = this._closeFailure;
            try { AnalysisIndexedComparison.CloseAll(this.Colors, this.Relations, this.Placements, this._input, this._writer, this._arena, this.Workspace); }
            catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
            // ExceptionDispatchInfo rethrows with the original stack trace rather than resetting
            // it here.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Bundles a read lease with the report header and chart context, so the data behind a chart
    /// stays readable until this capture is disposed.
    /// </summary>
    internal sealed class ChartCapture(AnalysisIndexedComparison.ReadLease source, AnalysisReportHeader header, AnalysisComparisonChartContext context) : System.IAsyncDisposable
    {
        private readonly object _gate = new();
        private Task? _closed;
        internal AnalysisReportHeader Header => header;
        internal AnalysisComparisonChartContext Context => context;
        public ValueTask DisposeAsync()
        {
            // The first call starts the lease disposal and caches its task; later or concurrent
            // calls get the same task, so the lease is released once.
            lock (this._gate) return new(this._closed ??= source.DisposeAsync().AsTask());
        }
    }

    /// <summary>
    /// Summarizes one side of the comparison, with the other side's descriptor as peer. The flags
    /// and counters below are filled in only while Entries is enumerated, so they are meaningful
    /// after a full enumeration.
    /// </summary>
    private sealed class SourceInfo(AnalysisDatasetDescriptor descriptor, AnalysisIndexedGraphReader graph, AnalysisDatasetDescriptor peer)
    {
        /// <summary>
        /// True only when the scan finished with complete coverage, matches the filesystem, has no
        /// pending, failed or unavailable issue counts or node metadata, and reports final coverage
        /// with no stale scopes or roots.
        /// </summary>
        internal bool Complete
        {
            get
            {
                if (descriptor.Phase != AnalysisPhase.Finished || descriptor.Coverage != NamespaceCoverage.Complete || descriptor.Freshness != AnalysisFreshness.ReportMatchesFilesystem ||
                    !GoodNodes || !descriptor.IssueTotals.All(static pair => pair.Key is not MeasurementState.Pending and not MeasurementState.Failed and not MeasurementState.Unavailable || pair.Value == 0)) return false;
                // A null CoverageDetails fails the property pattern, so a descriptor without
                // details is never complete.
                AnalysisDatasetCoverage? coverage = descriptor.CoverageDetails;
                return coverage is { EnumerationKnown: true, StaleScopesComplete: true, HasUnlocatedStaleScopes: false } &&
                    coverage.Observations is { DenominatorFinal: true, EnumerationFailed: 0, EnumerationPending: 0, FailedIssues: 0, PendingIssues: 0, StaleScopeNodes.IsEmpty: true, StaleRootIds.IsEmpty: true };
            }
        }

        /// <summary>
        /// Lazy iterator: the path rows are always yielded, and the storage facts follow when
        /// includeBases is set. Stopping early leaves the flags partly computed.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> Entries(CancellationToken token, bool includeBases)
        {
            for (ulong row = 1; row <= descriptor.Paths; row++)
            {
                token.ThrowIfCancellationRequested();
                AnalysisIndexedPathRecord record = graph.ReadPathRowRecord(row, token);
                AnalysisNode node = record.Node;
                // Builds a per-root bitmask of name encodings seen; a root with both utf8 and
                // unix-bytes names ends with 1 | 4 = 5. Any other encoding makes the graph
                // invalid.
                Encodings[record.RootIndex] |= node.NameEncoding switch { "utf8" => 1, "utf16le" => 2, "unix-bytes" => 4, _ => throw AnalysisIndexedGraph.Invalid() };
                if (node.IncludedByPolicy)
                {
                    HasFiles |= node.Kind is AnalysisKind.File or AnalysisKind.Unknown;
                    // One included node that is not of Unknown kind and has pending, failed or
                    // unavailable metadata clears GoodNodes for good.
                    GoodNodes &= node.Kind == AnalysisKind.Unknown || node.MetadataState is not (MeasurementState.Pending or MeasurementState.Failed or MeasurementState.Unavailable);
                }
                // Path entries carry no key; the cost estimate is 1024 plus two per name character
                // plus the raw name length, so a 10-char name with 12 raw bytes costs 1056.
                // checked throws instead of wrapping if it exceeds int.
                checked { yield return new(null, (int)(1024 + (node.Name.Length * 2L) + node.RawName.Length)); }
            }
            // Base facts are only needed when basis comparison is requested; skipping them also
            // leaves FileFacts at zero.
            if (!includeBases) yield break;
            for (ulong row = 1; row <= descriptor.Facts; row++)
            {
                token.ThrowIfCancellationRequested();
                StorageFact fact = graph.ReadFact(row, token);
                if (fact.ObjectId is not null)
                {
                    FileFacts++;
                    // Stays true only while every fact with an object id uses a basis id the peer
                    // policy lists, compared ordinally.
                    FileBasesAcceptedByPeer &= peer.Policy.BasisIds.Contains(fact.BasisId, StringComparer.Ordinal);
                }
                // Keyed by the basis hash with the fact row as value, so equal hashes sort
                // together and Duplicate can confirm true equality.
                yield return new(new(AnalysisIndexedComparison.BasisHash(fact), row), AnalysisIndexedComparison.FactCost(fact));
            }
        }

        /// <summary>
        /// Confirms that two entries sorted next to each other by hash describe the same basis,
        /// since equal hashes alone are not trusted.
        /// </summary>
        internal bool Duplicate(AnalysisSortEntry previous, AnalysisSortEntry current, CancellationToken token)
        {
            // Caches the previous fact by row, so a run of equal hashes compared against one row
            // reads it once. Rows start at 1, so the initial row 0 forces the first read.
            if (this._lastBasisRow != previous.Value) { this._lastBasis = graph.ReadFact(previous.Value, token); this._lastBasisRow = previous.Value; }
            return AnalysisIndexedComparison.SameBasis(this._lastBasis!, graph.ReadFact(current.Value, token));
        }

        internal AnalysisIndexedGraphReader Graph => graph;
        internal readonly byte[] Encodings = new byte[descriptor.Roots.Length];
        internal bool GoodNodes = true, HasFiles, FileBasesAcceptedByPeer = true;
        internal ulong FileFacts;
        private ulong _lastBasisRow;
        private StorageFact _lastBasis = null!;
        internal AnalysisSortedIndexReader? Bases;
    }

    /// <summary>
    /// Incremental check that every file basis (key kind 0) and directory basis (kind 1) of source
    /// has a same-basis fact in target; both sides need their Bases index loaded.
    /// </summary>
    private sealed class BasisSubset(AnalysisIndexedComparison.SourceInfo source, AnalysisIndexedComparison.SourceInfo target)
    {
        /// <summary>
        /// Performs one unit of work per call and returns its cost, so a caller can pace the work.
        /// It alternates between taking the next source basis and probing one target candidate.
        /// </summary>
        internal int Step(CancellationToken token)
        {
            if (this._fact is null)
            {
                // Sorted index positions are 1-based, so running past Count means every source
                // basis has been handled.
                if (this._at > source.Bases!.Count) { this.Finished = true; return 1; }
                AnalysisSortEntry entry = source.Bases!.Read(this._at++, token);
                this._kind = entry.Key[0];
                // Once a kind has failed there is nothing left to prove for it, so its entries are
                // skipped at a flat cost of 64.
                if (this._kind == 0 && !this.Files || this._kind == 1 && !this.Directories) return 64;
                // FindRange narrows the target to entries with the same hash key; only those can
                // hold a matching basis.
                this._fact = source.Graph.ReadFact(entry.Value, token); this._range = target.Bases!.FindRange(entry.Key, token); this._candidate = 0;
                return AnalysisIndexedComparison.FactCost(this._fact);
            }
            if (this._candidate == this._range.Count)
            {
                // No candidate matched, so this kind fails; any kind other than 0 clears
                // Directories.
                if (this._kind == 0) this.Files = false; else this.Directories = false;
                this._fact = null;
                return 1;
            }
            StorageFact candidate = target.Graph.ReadFact(target.Bases!.Read(this._range.First + this._candidate++, token).Value, token);
            // A match clears the current fact, so the next call moves on to the next source basis
            // without probing the rest of the range.
            if (AnalysisIndexedComparison.SameBasis(this._fact, candidate)) this._fact = null;
            return AnalysisIndexedComparison.FactCost(candidate);
        }

        private ulong _at = 1, _candidate;
        private AnalysisIndexRange _range;
        private StorageFact? _fact;
        private byte _kind;
        internal bool Finished, Files = true, Directories = true;
    }

    /// <summary>
    /// A counted handle on the comparison: while any lease is live the owner stays open, and each
    /// operation checks this lease's disposal under the owner's lock.
    /// </summary>
    internal sealed class ReadLease : IAsyncDisposable
    {
        private readonly AnalysisIndexedComparison owner;
        internal ReadLease(AnalysisIndexedComparison source) => this.owner = source;
        internal AnalysisDatasetDescriptor Descriptor(bool previous) => (previous ? owner._previous : owner._current).Descriptor;
        internal Task<AnalysisPathMetadata> ReadPathAsync(bool previous, ulong path, CancellationToken cancellation = default) => this.UseAsync(state => AnalysisIo.Run(owner._io, owner._devices, token => AnalysisPathMetadata.From((previous ? state.Previous : state.Current).Graph.ReadPath(path, token)), cancellation));
        /// <summary>
        /// The lock only covers the disposal check and the start of the call; the returned task
        /// runs after the lock is released.
        /// </summary>
        internal Task<T> UseAsync<T>(Func<AnalysisIndexedComparison.State, Task<T>> use)
        {
            lock (owner._gate)
            {
                ObjectDisposedException.ThrowIf(this._disposed, this);
                return owner._owned.UseAsync(use);
            }
        }
        internal Task<AnalysisDatasetPage<AnalysisIndexedComparisonRow>> ReadAsync(ulong offset = 0, int maximum = 256, CancellationToken cancellation = default) => this.UseAsync(state => AnalysisIo.Run(owner._io, owner._devices, token =>
        {
            return state.Page(offset, maximum, token);
        }, cancellation));
        internal Task<AnalysisDatasetPage<AnalysisPathMetadata>> ReadMembersAsync(bool previous, ulong entity, ulong offset = 0, int maximum = 256, CancellationToken cancellation = default)
        {
            lock (owner._gate) { ObjectDisposedException.ThrowIf(this._disposed, this); return owner.ReadMembersCoreAsync(previous, entity, offset, maximum, cancellation); }
        }
        internal Task<AnalysisComparisonAccountingEntity> ReadSideAsync(bool previous, ulong entity, CancellationToken cancellation = default)
        {
            lock (owner._gate) { ObjectDisposedException.ThrowIf(this._disposed, this); return owner.ReadSideCoreAsync(previous, entity, cancellation); }
        }
        internal AnalysisIndexedComparison.ReadLease Retain()
        {
            lock (owner._gate) { ObjectDisposedException.ThrowIf(this._disposed, this); return owner.RetainCore(); }
        }
        public ValueTask DisposeAsync()
        {
            lock (owner._gate)
            {
                if (this._disposed) return default;
                this._disposed = true;
                // Releasing the last reference starts the owner's close, and the caller gets the
                // owner's close task; other releases complete at once.
                owner._readers--;
                if (--owner._references != 0) return default;
                owner.CompleteCloseAsync();
                return new(owner._closed.Task);
            }
        }
        private bool _disposed;
    }

    internal sealed partial class Query : IAsyncDisposable
    {
        private readonly AnalysisIndexedComparison _owner;
        private readonly AnalysisOwnedDatasetIo<QueryState> _owned;
        private readonly ReadLease _source;
        /// <summary>
        /// Serializes building the navigation index, so concurrent FindOffsetAsync calls build it
        /// only once.
        /// </summary>
        private readonly SemaphoreSlim _navigation = new(1, 1);
        private readonly object _gate = new();
        private Task? _closed;
        /// <summary>
        /// Returns the position of a 1-based comparison row in this query's order, building the
        /// positions index the first time it is needed.
        /// </summary>
        internal async Task<ulong?> FindOffsetAsync(ulong row, CancellationToken cancellation = default)
        {
            cancellation.ThrowIfCancellationRequested();
            using IDisposable admission = AnalysisExplorerAdmission.Acquire();
            return await this._owned.UseAsync(async state =>
            {
                // Rows are 1-based and bounded by the owner's total count; 0 or anything larger
                // throws.
                if (row == 0 || row > this._owner.Count) throw new ArgumentOutOfRangeException(nameof(row));
                await this._navigation.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    // ??= under the semaphore means later callers reuse the index built by the
                    // first one.
                    state.Positions ??= await this._source.UseAsync(source => AnalysisIndexedComparison.BuildNavigationIndexAsync(source, AnalysisIndexedComparison.Positions(state.Order, cancellation), this._owner._io, this._owner._devices, cancellation)).ConfigureAwait(false);
                    return await AnalysisIo.Run(this._owner._io, this._owner._devices, token => AnalysisIndexedComparison.Position(state.Positions!, row, token), cancellation).ConfigureAwait(false);
                }
                finally { this._navigation.Release(); }
            }).ConfigureAwait(false);
        }
        internal AnalysisComparisonView View { get; }
        internal AnalysisTaint Taint { get; }
        internal ulong Count { get; }
        internal ulong Definite { get; }
        internal ulong Unknown { get; }
        /// <summary>
        /// Takes ownership of both the query state and the read lease; Count, Definite and Unknown
        /// are copied once from the state at construction.
        /// </summary>
        internal Query(AnalysisIndexedComparison owner, AnalysisIndexedComparison.QueryState state, ReadLease source, AnalysisComparisonView view)
        {
            this._owner = owner; this._owned = new(state, owner._io, owner._devices); this._source = source; this.View = view;
            this.Taint = owner.Taint; this.Count = state.Order.Count; this.Definite = state.Definite; this.Unknown = state.Unknown;
        }
        internal Task<AnalysisDatasetPage<AnalysisIndexedComparisonRow>> ReadAsync(ulong offset = 0, int maximum = 256, CancellationToken cancellation = default) => this._owned.RunAsync((state, token) => state.Page(offset, maximum, token), cancellation);
        internal Task<AnalysisDatasetPage<AnalysisIndexedComparisonRow>> ReadBeforeAsync(ulong before, int maximum = 256, CancellationToken cancellation = default) => this._owned.RunAsync((state, token) => state.PreviousPage(before, maximum, token), cancellation);
        internal Task<AnalysisDatasetPage<AnalysisPathMetadata>> ReadMembersAsync(bool previous, ulong entity, ulong offset = 0, int maximum = 256, CancellationToken cancellation = default) => this._owned.UseAsync(_ => this._source.ReadMembersAsync(previous, entity, offset, maximum, cancellation));
        internal Task<AnalysisComparisonAccountingEntity> ReadSideAsync(bool previous, ulong entity, CancellationToken cancellation = default) => this._owned.UseAsync(_ => this._source.ReadSideAsync(previous, entity, cancellation));
        internal bool BelongsTo(AnalysisIndexedComparison owner) => ReferenceEquals(this._owner, owner);
        internal AnalysisDatasetDescriptor Descriptor(bool previous) => this._source.Descriptor(previous);
        internal Task<AnalysisPathMetadata> ReadPathAsync(bool previous, ulong path, CancellationToken cancellation = default) => this._owned.UseAsync(_ => this._source.ReadPathAsync(previous, path, cancellation));
        /// <summary>
        /// Creates an independent query sharing the same owner: it retains a new lease and copies
        /// the state, so disposing either query leaves the other usable.
        /// </summary>
        internal Task<AnalysisIndexedComparison.Query> RetainAsync(CancellationToken cancellation = default) => this._owned.UseAsync(async state =>
        {
            cancellation.ThrowIfCancellationRequested();
            ReadLease source = this._source.Retain();
            QueryState? copy = null;
            Query? retained = null;
            try
            {
                copy = await AnalysisIo.Run(this._owner._io, this._owner._devices, _ => state.Retain(), cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                retained = new(this._owner, copy, source, this.View);
                // Clearing the locals hands ownership to the new query, so the finally block
                // releases nothing on success.
                copy = null;
                source = null!;
                return retained;
            }
            finally
            {
                // On failure or cancellation, the copied scratch state and the extra lease are
                // released here so neither leaks.
                if (copy is not null) await AnalysisIo.ReleaseScratchAsync(this._owner._io, this._owner._devices, copy).ConfigureAwait(false);
                if (source is not null) await source.DisposeAsync().ConfigureAwait(false);
            }
        });
        /// <summary>
        /// Caches the close task, so repeated or concurrent disposal closes the state and the lease
        /// only once.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            lock (this._gate) return new(this._closed ??= AnalysisIndexedComparison.CloseAsync(this._owned, this._source));
        }
    }
}

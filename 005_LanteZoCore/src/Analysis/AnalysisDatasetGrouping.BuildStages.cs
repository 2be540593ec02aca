/*
 * Reads paged rows and order entries out of a subset's sorted indexes, tears a subset down, and
 * defines the small holder objects that the grouping build and member selection pass around.
 * BuildScope turns a charge-index state into a grouping State, and BuildStages exposes that
 * State's visibility, emit and fold work as bool-returning stages, each batched step paired with a
 * finished check and a seal. The step-call and acquire classes carry the BuildStages and a token
 * so their methods can be handed over as delegates; the acquire classes write a newly acquired
 * sorted index into one of the State's index fields, chosen by kind. MemberSelectionScope and
 * MemberSelectionRun split a member capture into a begin call, repeated batches and a final
 * selection build, each run through AnalysisIo on the owner's device.
 */
namespace LanteZo.Core.Analysis;

using System.Collections;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Channels;

public sealed partial class AnalysisDatasetGrouping : IAsyncDisposable
{
    private sealed partial class SubsetState : IAnalysisScratchOwned, IDisposable
    {
        /// <summary>
        /// Returns one page of rows in the order named by sort, starting at offset and holding at
        /// most maximum items, together with the full row count. Each row's position comes from
        /// OrderedPosition, its stored value is read from Order and passed to read, which returns
        /// the item and its byte size.
        /// </summary>
        internal AnalysisDatasetPage<T> ReadTable<T>(
            AnalysisTableSort sort, ulong offset, int maximum, bool descending,
            Func<ulong, CancellationToken, (T Value, long Bytes)> read,
            CancellationToken token)
        {
            // Only named sort values are accepted, because the sort value becomes the one-byte
            // index prefix below.
            if (!Enum.IsDefined(sort))
            {
                throw new ArgumentOutOfRangeException(nameof(sort));
            }
            ValidatePage(offset, maximum, Rows);
            byte[] prefix = new[] { (byte)sort };
            // The prefix range for this sort must hold exactly Rows entries; any other count
            // throws the exception built by Invalid.
            AnalysisIndexRange range = Order.PrefixRange(prefix, token);
            if (range.Count != Rows)
            {
                throw Invalid();
            }
            var values = ImmutableArray.CreateBuilder<T>();
            long bytes = 0;
            // Stops at the end of the range or once maximum items are taken; for example offset 8,
            // maximum 5 and 10 rows yield two items, at offsets 8 and 9.
            while ((ulong)((long)offset + values.Count) < range.Count && values.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                ulong position = OrderedPosition(Order, prefix, range, offset + (ulong)values.Count,
                    sort, descending, token);
                (T Value, long Bytes) value = read(Order.Read(position, token).Value, token);
                // Fits checks this item's size against the running total in bytes; the first item
                // that does not fit ends the page without being added, so a page can be shorter
                // than maximum while rows remain.
                if (!Fits(value.Bytes, ref bytes))
                {
                    break;
                }
                values.Add(value.Value);
            }
            // The total is range.Count, not the page length, so a caller can continue from offset
            // plus the number of items returned.
            return new AnalysisDatasetPage<T>(offset, range.Count, values.ToImmutable());
        }

        /// <summary>
        /// Disposes each listed resource even if earlier ones throw, skipping null ones, in the
        /// listed order with Snapshot last.
        /// </summary>
        public void Dispose()
        {
            Exception? failure = null;
            foreach (IDisposable? resource in new IDisposable?[]
            {
                Members, Candidates, SharedObjects, Charges, Order, Paths, Selected, Workspace, Snapshot
            })
            {
                try
                {
                    resource?.Dispose();
                }
                catch (Exception failureAfterDispose)
                {
                    // A second failure wraps the first in an AggregateException, and a third wraps
                    // that aggregate again, so failures nest in the order they occurred.
                    failure = failure == null ? failureAfterDispose
                        : new AggregateException(failure, failureAfterDispose);
                }
            }
            if (failure != null)
            {
                // Rethrows the collected failure with its original stack trace, only after all
                // nine resources have had their turn.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// Lazily yields one sort input per row under this subset's parent, read from the
        /// snapshot's overview, reference or member order.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> OrderEntries(CancellationToken token)
        {
            // A subset with no parent, or whose parent has a non-default kind, reads reference
            // rows; otherwise it reads member rows.
            bool referenceContext = Parent == null || Parent.Kind != default;
            AnalysisSortedIndexReader source = Overview ? Snapshot.Order
                : referenceContext ? Snapshot.ReferenceOrder
                : Snapshot.MemberOrder;
            // The overview reads the whole source starting at index 1; other subsets read only the
            // rows prefixed by the hash of ParentKey.
            AnalysisIndexRange parent = Overview
                ? new AnalysisIndexRange(1, source.Count)
                : source.PrefixRange(Hash(ParentKey), token);
            for (ulong index = 0; index < parent.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                AnalysisSortEntry row = source.Read(parent.First + index, token);
                // Outside the overview, reference rows get the GeometryReference bits ORed into
                // their value before the token check.
                ulong value = !Overview && referenceContext ? row.Value | GeometryReference : row.Value;
                // A row whose value fails HasToken still yields an input, with a null entry;
                // non-overview keys drop their leading 32 bytes, and the size passed is the full
                // key length plus 256 in every case.
                yield return new AnalysisSortInput(HasToken(value, token) ? new AnalysisSortEntry(
                    Overview ? row.Key : row.Key.AsSpan(32).ToArray(), value) : null, row.Key.Length + 256);
            }
        }
    }

    /// <summary>
    /// Holds the inputs of one grouping build; CreateState builds a new State from the source graph
    /// and the chosen metric, totals and dimension.
    /// </summary>
    private sealed class BuildScope
    {
        public AnalysisObjectChargeIndex.State source = null!;
        public AnalysisMetric metric;
        public AnalysisTotals totals;
        public AnalysisGroupingDimension dimension;

        internal State CreateState(CancellationToken token)
        {
            return AnalysisDatasetGrouping.State.Create(source.Graph, metric, totals, dimension);
        }
    }

    /// <summary>
    /// Wraps one State and its BuildScope as a series of stage calls: batched visibility, emit and
    /// fold steps, each with a seal, and a final workspace release. Each non-batch stage returns
    /// true, so it fits where a bool result is expected.
    /// </summary>
    private sealed class BuildStages
    {
        public AnalysisDatasetGrouping.State state = null!;
        public AnalysisDatasetGrouping.BuildScope scope = null!;

        /// <summary>
        /// Hands Batch the visibility step and the visibility-finished check for this state, and
        /// returns whatever Batch returns.
        /// </summary>
        internal bool VisibilityBatch(CancellationToken token)
        {
            VisibilityStepCall step = new() { stages = this, token = token };
            return AnalysisDatasetGrouping.Batch(step.Run, this.IsVisibilityFinished, step.token);
        }

        internal bool IsVisibilityFinished()
        {
            return this.state.VisibilityFinished;
        }

        internal bool SealVisibility(CancellationToken token)
        {
            this.state.SealVisibility(token);
            return true;
        }

        /// <summary>
        /// Same pattern as VisibilityBatch, with the emit step and the Emitted flag.
        /// </summary>
        internal bool EmitBatch(CancellationToken token)
        {
            EmitStepCall step = new() { stages = this, token = token };
            return AnalysisDatasetGrouping.Batch(step.Run, this.IsEmitted, step.token);
        }

        internal bool IsEmitted()
        {
            return this.state.Emitted;
        }

        internal bool SealEvents(CancellationToken token)
        {
            this.state.SealEvents(token);
            return true;
        }

        /// <summary>
        /// Same pattern again, with the fold step and the Folded flag.
        /// </summary>
        internal bool FoldBatch(CancellationToken token)
        {
            FoldStepCall step = new() { stages = this, token = token };
            return AnalysisDatasetGrouping.Batch(step.Run, this.IsFolded, step.token);
        }

        internal bool IsFolded()
        {
            return this.state.Folded;
        }

        internal bool SealSummaries(CancellationToken token)
        {
            this.state.SealSummaries(token);
            return true;
        }

        /// <summary>
        /// Disposes and clears the state's Workspace; a second call finds Workspace null and
        /// throws.
        /// </summary>
        internal bool ReleaseWorkspace(CancellationToken token)
        {
            this.state.Workspace!.Dispose();
            this.state.Workspace = null;
            return true;
        }
    }

    /// <summary>
    /// Pairs a BuildStages with a kind that selects which order index an OrderIndexAcquire fills.
    /// </summary>
    private sealed class OrderIndexScope
    {
        public int kind;
        public AnalysisDatasetGrouping.BuildStages stages = null!;
    }

    private sealed class OrderIndexAcquire
    {
        public AnalysisSortedIndex index = null!;
        public AnalysisDatasetGrouping.OrderIndexScope scope = null!;

        /// <summary>
        /// Kind 0 stores the acquired index as MemberOrder; any other kind stores it as
        /// ReferenceOrder.
        /// </summary>
        internal bool Acquire(CancellationToken token)
        {
            if (this.scope.kind == 0)
            {
                this.scope.stages.state.MemberOrder = this.index.Acquire();
            }
            else
            {
                this.scope.stages.state.ReferenceOrder = this.index.Acquire();
            }
            return true;
        }
    }

    private sealed class GeometryIndexScope
    {
        public int kind;
        public AnalysisDatasetGrouping.BuildStages stages = null!;
    }

    private sealed class GeometryIndexAcquire
    {
        public AnalysisSortedIndex index = null!;
        public AnalysisDatasetGrouping.GeometryIndexScope scope = null!;

        /// <summary>
        /// Kind 0 fills GroupGeometry; any other kind fills MemberGeometry.
        /// </summary>
        internal bool Acquire(CancellationToken token)
        {
            if (this.scope.kind == 0)
            {
                this.scope.stages.state.GroupGeometry = this.index.Acquire();
            }
            else
            {
                this.scope.stages.state.MemberGeometry = this.index.Acquire();
            }
            return true;
        }
    }

    private sealed class VisibilityStepCall
    {
        public CancellationToken token;
        public AnalysisDatasetGrouping.BuildStages stages = null!;

        /// <summary>
        /// Runs one visibility step against the source's Query and returns its long result to
        /// Batch.
        /// </summary>
        internal long Run()
        {
            return this.stages.state.VisibilityStep(this.stages.scope.source.Query, this.token);
        }
    }

    private sealed class VisibilityIndexAcquire
    {
        public AnalysisSortedIndex index = null!;
        public AnalysisDatasetGrouping.BuildStages stages = null!;

        internal bool Acquire(CancellationToken token)
        {
            this.stages.state.VisibilityIndex = this.index.Acquire();
            return true;
        }
    }

    private sealed class EmitStepCall
    {
        public CancellationToken token;
        public AnalysisDatasetGrouping.BuildStages stages = null!;

        internal long Run()
        {
            // Emitting takes the whole charge-index state, not only its query.
            return this.stages.state.EmitStep(this.stages.scope.source, this.token);
        }
    }

    private sealed class EventIndexScope
    {
        public int kind;
        public AnalysisDatasetGrouping.BuildStages stages = null!;
    }

    private sealed class EventIndexAcquire
    {
        public AnalysisSortedIndex index = null!;
        public AnalysisDatasetGrouping.EventIndexScope scope = null!;

        internal bool Acquire(CancellationToken token)
        {
            // Unlike the other acquire classes, the kind is passed through unchanged and
            // SetEventIndex decides where the index goes.
            this.scope.stages.state.SetEventIndex(this.scope.kind, this.index.Acquire());
            return true;
        }
    }

    private sealed class FoldStepCall
    {
        public CancellationToken token;
        public AnalysisDatasetGrouping.BuildStages stages = null!;

        internal long Run()
        {
            // Folding works on the state alone, so no source is passed.
            return this.stages.state.FoldStep(this.token);
        }
    }

    private sealed class SummaryIndexScope
    {
        public int kind;
        public AnalysisDatasetGrouping.BuildStages stages = null!;
    }

    private sealed class SummaryIndexAcquire
    {
        public AnalysisSortedIndex index = null!;
        public AnalysisDatasetGrouping.SummaryIndexScope scope = null!;

        internal bool Acquire(CancellationToken token)
        {
            // Kind 0 fills Lookup; any other kind fills Order.
            if (this.scope.kind == 0)
            {
                this.scope.stages.state.Lookup = this.index.Acquire();
            }
            else
            {
                this.scope.stages.state.Order = this.index.Acquire();
            }
            return true;
        }
    }

    private sealed class MemberSelectionScope
    {
        public AnalysisDatasetGrouping owner = null!;
        public string groupKey = null!;
        public int maximumPaths;
        public bool filesOnly;
        public CancellationToken cancellation;

        /// <summary>
        /// Captures members of groupKey through three kinds of AnalysisIo call on the owner's
        /// device: one to start the capture, one per batch until the capture reports Complete, and
        /// one to build the selection. Every call gets the same cancellation token.
        /// </summary>
        internal async Task<AnalysisSelection> SelectAsync(State state)
        {
            MemberSelectionRun run = new() { scope = this, state = state };
            run.capture = await AnalysisIo.Run<MemberCapture>(owner._io, owner._device,
                run.BeginCapture, cancellation).ConfigureAwait(false);
            while (!run.capture.Complete)
            {
                await AnalysisIo.Run<bool>(owner._io, owner._device,
                    run.CaptureBatch, cancellation).ConfigureAwait(false);
            }
            return await AnalysisIo.Run<AnalysisSelection>(owner._io, owner._device,
                run.BuildSelection, cancellation).ConfigureAwait(false);
        }
    }

    private sealed class MemberSelectionRun
    {
        public AnalysisDatasetGrouping.State state = null!;
        public AnalysisDatasetGrouping.MemberCapture capture = null!;
        public AnalysisDatasetGrouping.MemberSelectionScope scope = null!;

        internal AnalysisDatasetGrouping.MemberCapture BeginCapture(CancellationToken token)
        {
            return new AnalysisDatasetGrouping.MemberCapture(this.state, scope.groupKey, this.scope.maximumPaths, token, scope.filesOnly);
        }

        /// <summary>
        /// The true result carries no information; progress is read from capture.Complete.
        /// </summary>
        internal bool CaptureBatch(CancellationToken token)
        {
            this.capture.Batch(token);
            return true;
        }

        /// <summary>
        /// Stamps the selection with the owner's session identity and the captured ids in ascending
        /// order; the Kind and ScopeSummary depend on filesOnly.
        /// </summary>
        internal AnalysisSelection BuildSelection(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            SessionIdentity identity = scope.owner.Descriptor.Identity;
            AnalysisSelection selection = new(identity.SessionId, identity.Epoch, identity.Revision,
                capture.Ids.Order().ToImmutableArray())
            {
                Kind = scope.filesOnly ? AnalysisSelectionKind.Files : AnalysisSelectionKind.GroupMembers,
                ScopeSummary = (scope.filesOnly ? "Matching files in captured scope: " : "") + capture.Label
            };
            AnalysisFilterSummary? filter = scope.owner.Filter;
            // Builds the filter text by appending optional parts to the request summary; with
            // RootId 7 and case sensitivity on, it reads the summary followed by " · captured root
            // 7 · case sensitive". With no filter it is empty.
            selection = selection with { FilterSummary = filter == null ? "" : filter.Request.Summary +
                (filter.Request.RootId == null ? "" : " · captured root " + filter.Request.RootId) +
                (filter.Request.CaseSensitive ? " · case sensitive" : "") +
                (filter.Request.UnknownOnly ? " · uncertain results" : "") };
            return selection;
        }
    }
}

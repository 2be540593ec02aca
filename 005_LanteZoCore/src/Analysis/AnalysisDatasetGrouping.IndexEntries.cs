/*
 * Builds the sortable entries behind a dataset grouping's geometry, placement, summary and
 * visibility indexes, and decodes sorted geometry entries back into tree items. Each entries
 * method walks a 1-based store row by row and yields an AnalysisSortInput that pairs a byte key
 * with a row value and an estimated cost. GeometryItem, MemberGeometryItem and ReadMemberRow
 * reverse that mapping, and they throw Invalid when a stored key, flag or hash disagrees with the
 * rows it points at. VisibilityStep walks the graph one step per call, and SealVisibility must run
 * after it reports finished so that VisibilityEntries and SelectionVisibility can read the sealed
 * store. Retain copies the state into a second owner that shares retained handles to every store.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisDatasetGrouping : IAsyncDisposable
{
    private sealed partial class State : IAnalysisScratchOwned
    {
        /// <summary>
        /// With members false, yields one group item per summary row. With members true, yields
        /// each summary's shared bucket, if it has one, and then every member and reference
        /// placement.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> GeometryEntries(bool members, CancellationToken token)
        {
            for (ulong row = 1; row <= Summaries.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                var bytes = Summaries.Read(row, token);
                var group = DecodeSummary(bytes);
                // In member mode a summary without a shared bucket gets a null item. It still
                // yields an input that carries only a cost, so the row numbers stay aligned with
                // the work done.
                var item = !members
                    ? AnalysisGroupedChart.GroupItem(group, Dimension, Metric, "scope")
                    : HasSharedBucket(group) ? SharedGeometryItem(group, Metric) : null;
                yield return new AnalysisSortInput(item is null ? null :
                    new AnalysisSortEntry(GeometryKey(item, !members), members ? row | GeometryBucket : row), bytes.Length * 3 + 1024);
            }
            if (!members)
            {
                // An overview has no member or reference rows, so the walk stops after the
                // summaries.
                yield break;
            }
            foreach (var reference in new[] { false, true })
            {
                var placements = reference ? ReferencePlacements : MemberPlacements;
                for (ulong row = 1; row <= placements.Count; row++)
                {
                    token.ThrowIfCancellationRequested();
                    // Reference placements carry the GeometryReference flag in their value;
                    // ReadMemberRow masks it off again to choose the reference stores.
                    var source = reference ? row | GeometryReference : row;
                    var item = MemberGeometryItem(source, token, out var bytes);
                    var issues = Graph.Find(AnalysisIndexedGraphRevision.IssueOwners, AnalysisGraphKeys.IssueOwner(item.NodeId!.Value, null, Graph.Header.Roots), false, token);
                    // Each issue owned by the node adds a cost-only input. The first issue whose
                    // state is not Excluded marks the item Unknown and ends the scan, since one is
                    // enough.
                    for (ulong issue = 0; issue < issues.Count; issue++)
                    {
                        token.ThrowIfCancellationRequested();
                        var value = Graph.ReadIssue(Graph.ReadIndex(AnalysisIndexedGraphRevision.IssueOwners, issues.First + issue, token)!.Value, token);
                        yield return new AnalysisSortInput(null, 1024 + value.Code.Length * 2);
                        if (value.State != MeasurementState.Excluded)
                        {
                            item = item with { Unknown = true };
                            break;
                        }
                    }
                    // The key is built after the issue scan, so an Unknown set by an issue is
                    // already part of it.
                    yield return new AnalysisSortInput(new AnalysisSortEntry(GeometryKey(item, false),
                        source), checked((int)bytes));
                }
            }
        }

        internal AnalysisTreeItem GeometryItem(bool overview, AnalysisSortEntry entry, CancellationToken token)
            => GeometryItem(overview, entry, token, out _);

        internal AnalysisTreeItem GeometryItem(bool overview, AnalysisSortEntry entry,
            CancellationToken token, out long bytes)
            => GeometryItem(overview, entry, token, out bytes, out _);

        /// <summary>
        /// Turns a sorted geometry entry back into its tree item, its cost estimate in bytes and
        /// the totals it stands for. The overview flag must match the one used by GeometryEntries.
        /// </summary>
        internal AnalysisTreeItem GeometryItem(bool overview, AnalysisSortEntry entry,
            CancellationToken token, out long bytes, out AnalysisTotals amount)
        {
            // The key's last byte may only be 0 or 1, because it is read below as the Unknown
            // flag.
            if (entry.Key.Length is 0 || entry.Key[^1] is not <= 1) throw Invalid();
            AnalysisTreeItem item;
            if (overview)
            {
                // Overview values must be plain summary rows with neither flag bit set.
                if ((entry.Value & (GeometryReference | GeometryBucket)) is not 0) throw Invalid();
                var value = Summaries.Read(entry.Value, token);
                bytes = 1024L + value.Length * 3L;
                var summary = DecodeSummary(value);
                amount = summary.Totals;
                item = AnalysisGroupedChart.GroupItem(summary, Dimension, Metric, "scope");
            }
            else if ((entry.Value & GeometryBucket) is not 0)
            {
                // A bucket entry can never also be a reference, and its summary must still have a
                // shared bucket, so a value that matches neither rule is rejected.
                if ((entry.Value & GeometryReference) is not 0) throw Invalid();
                var value = Summaries.Read(entry.Value & ~GeometryBucket, token);
                bytes = 1024L + value.Length * 3L;
                var summary = DecodeSummary(value);
                if (!HasSharedBucket(summary)) throw Invalid();
                amount = summary.Shared;
                item = SharedGeometryItem(summary, Metric);
            }
            else
            {
                item = MemberGeometryItem(entry.Value, token, out bytes, out amount);
            }
            bytes += 512L + (item.Name.Length + item.Key.Length + (item.NameEvidence?.Length ?? 0)) * 2L;
            // Unknown is taken from the key's last byte instead of repeating the issue scan from
            // GeometryEntries. The rebuilt key must then equal the stored key byte for byte, or
            // the entry is rejected as stale or corrupt.
            item = item with { Unknown = entry.Key[^1] is not 0 };
            if (!entry.Key.AsSpan().SequenceEqual(GeometryKey(item, overview))) throw Invalid();
            return item;
        }

        private AnalysisTreeItem MemberGeometryItem(ulong source, CancellationToken token, out long bytes)
            => MemberGeometryItem(source, token, out bytes, out _);

        /// <summary>
        /// Builds the tree item for one member or reference placement. Its amount is the row's
        /// assigned totals.
        /// </summary>
        private AnalysisTreeItem MemberGeometryItem(ulong source, CancellationToken token, out long bytes,
            out AnalysisTotals amount)
        {
            var row = ReadMemberRow(source, token, out var definition, out var kind, out bytes);
            amount = row.Assigned;
            var item = AnalysisGroupedChart.MemberItem(row, definition.Key, Metric);
            // Members of a group kind shared across groups get the group definition key put in
            // front of their key, so one path listed under several groups still gets distinct
            // keys. Unknown metadata also makes the item Unknown.
            return item with
            {
                Key = kind is AnalysisGroupKind.SharedAcrossGroups ? "group-reference:" + definition.Key + ":" + item.Key : item.Key,
                Unknown = item.Unknown ||
                    row.Member.Path.MetadataState is not MeasurementState.Known
            };
        }

        /// <summary>
        /// Resolves a placement value, with the reference flag optional, to its event, path record,
        /// node and object. It then assembles the member row and its totals.
        /// </summary>
        internal AnalysisDatasetGroupRow ReadMemberRow(ulong source, CancellationToken token,
            out AnalysisGroupDefinition definition, out AnalysisGroupKind kind, out long bytes)
        {
            var reference = (source & GeometryReference) is not 0;
            source &= ~GeometryReference;
            var placement = DecodePlacement((reference ? ReferencePlacements : MemberPlacements)
                .Read(source, token));
            var edge = DecodeEvent((reference ? References : Members).Read(placement.Event, token));
            // The placement must agree with its event on the reference flag, the path and the hash
            // of the group definition key. Otherwise the stores are out of step and the read
            // throws.
            if (placement.Reference != reference || placement.Path != edge.Path ||
                !placement.GroupHash.AsSpan().SequenceEqual(Hash(edge.Definition.Key))) throw Invalid();
            var record = Graph.ReadPathRecord(placement.Path, token);
            var node = record.Node;
            var obj = Object(node.ObjectId, token);
            // When there is no object, the length is recorded as Unsupported. The modified time
            // comes from the node's own times first and falls back to the object's.
            var row = new AnalysisDatasetGroupRow(
                new AnalysisDatasetGroupMember(
                    AnalysisPathMetadata.From(node),
                    obj?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported), reference,
                    node.Times?.ModifiedUtc ?? obj?.ModifiedUtc, node.Times?.ModifiedPrecisionTicks ?? obj?.ModifiedPrecisionTicks ?? 0)
                { CapturedDepth = record.Depth + 1 },
                new AnalysisTotals(placement.Known, placement.Unverified,
                    node.Kind is AnalysisKind.File ? 1UL : 0UL, placement.Missing, Totals.CompatibleBasis),
                placement.SharedElsewhere);
            bytes = 2048L + AnalysisIndexedFilter.Cost(node) + (obj?.Id.Length ?? 0) * 2L;
            definition = edge.Definition;
            kind = edge.Kind;
            return row;
        }

        /// <summary>
        /// Creates a second, fully built State that shares retained handles to the graph and to
        /// every store. It is marked Done, Folded and VisibilityFinished, so no build or visibility
        /// steps run on it.
        /// </summary>
        internal AnalysisDatasetGrouping.State Retain()
        {
            // The graph is retained first. Until the new State exists, this handle is the only
            // thing the catch block has to release.
            var retainedGraph = Graph.Retain();
            State? retained = null;
            try
            {
                retained = new State(retainedGraph, null!, Metric, Totals, Dimension)
                {
                    _stage = BuildStage.Done,
                    Folded = true,
                    VisibilityFinished = true,
                    _allKnown = _allKnown,
                    _allUnverified = _allUnverified,
                    _allLogical = _allLogical,
                    _allFiles = _allFiles,
                    MeasurementBases = MeasurementBases
                };
                // The missing-state dictionaries are copied entry by entry, so the two owners do
                // not share one mutable dictionary.
                foreach (var item in _allMissing) retained._allMissing.Add(item.Key, item.Value);
                foreach (var item in _allLogicalMissing) retained._allLogicalMissing.Add(item.Key, item.Value);
                retained.Members = Members.Retain();
                retained.Charges = Charges.Retain();
                retained.References = References.Retain();
                retained.Summaries = Summaries.Retain();
                retained.MemberPlacements = MemberPlacements.Retain();
                retained.ReferencePlacements = ReferencePlacements.Retain();
                retained.Visibility = Visibility.Retain();
                retained.MemberIndex = MemberIndex.Retain();
                retained.ChargeIndex = ChargeIndex.Retain();
                retained.ReferenceIndex = ReferenceIndex.Retain();
                retained.Lookup = Lookup.Retain();
                retained.Order = Order.Retain();
                retained.MemberOrder = MemberOrder.Retain();
                retained.ReferenceOrder = ReferenceOrder.Retain();
                retained.VisibilityIndex = VisibilityIndex.Retain();
                retained.GroupGeometry = GroupGeometry.Retain();
                retained.MemberGeometry = MemberGeometry.Retain();
                return retained;
            }
            catch
            {
                // Once the new State has been built it is disposed as a whole instead of the graph
                // alone, which also releases any stores retained before the failure.
                if (retained is not null) retained.Dispose();
                else retainedGraph.Dispose();
                throw;
            }
        }

        internal bool VisibilityFinished { get; private set; }

        /// <summary>
        /// Runs one step of an iterative depth-first walk over the graph and returns a rough cost
        /// for that step. Records are written in post-order, so a child's record is written before
        /// its parent's.
        /// </summary>
        internal long VisibilityStep(AnalysisIndexedFilter? query, CancellationToken token)
        {
            if (!_visibilityStarted)
            {
                _visibilityStarted = true;
                // The first call only pushes a sentinel frame with id 0. The sentinel stands for
                // the set of roots and stays at the bottom of the stack until the walk ends.
                _visibilityFrames.Push(new VisibilityFrame(0, default, true));
                return 1;
            }
            var frame = _visibilityFrames.Peek();
            // While the sentinel is on top, each step enters the next root. A root may have at
            // most one top-level child, and a root with none costs a single step.
            if (frame.Id is 0 && _visibilityRoot < Graph.Header.Roots.Length)
            {
                var children = Graph.Children(_visibilityRoot++, 0, token);
                if (children.Count > 1) throw Invalid();
                return children.Count is 0 ? 1 : Push(Graph.ReadIndex(AnalysisIndexedGraphRevision.Children, children.First, token)!.Value);
            }
            if (frame.Next < frame.Children.Count)
            {
                return Push(Graph.ReadIndex(AnalysisIndexedGraphRevision.Children, frame.Children.First + frame.Next++, token)!.Value);
            }
            // A frame is popped once all its children have been handled, which makes this walk
            // post-order.
            _visibilityFrames.Pop();
            if (frame.Id is 0)
            {
                // Finishing at the sentinel requires exactly one written record per child row in
                // the graph, so a skipped or repeated node fails here.
                if (_visibilitySeen != Graph.Count(AnalysisIndexedGraphRevision.Children)) throw Invalid();
                VisibilityFinished = true;
                return 1;
            }
            var bytes = new byte[9];
            BinaryPrimitives.WriteUInt64LittleEndian(bytes, frame.Id);
            // Each record is 9 bytes: the node id in little-endian, followed by a byte that is 1
            // when the node is visible.
            bytes[8] = (byte)(frame.Visible ? 1 : 0);
            _visibilityWriter.Append(bytes, token);
            _visibilitySeen++;
            // A node's visibility is ORed into its parent, so a directory counts as visible if it
            // matches itself or any descendant does. This works through Peek only because
            // VisibilityFrame is a class.
            _visibilityFrames.Peek().Visible |= frame.Visible;
            return 256;

            long Push(ulong row)
            {
                // The depth is capped: the check runs before the push, so the stack, sentinel
                // included, never grows past 258 frames.
                if (_visibilityFrames.Count > 257)
                {
                    throw Invalid();
                }
                var record = Graph.ReadPathRowRecord(row, token);
                var node = record.Node;
                // Without a query, or with an unfiltered one, every node is visible. Otherwise
                // only nodes included by policy can match: files by id, and directories by
                // namespace, given the ids of the open frames from the top of the stack down.
                var visible = query is null || query.IsUnfiltered ||
                        node is { Kind: AnalysisKind.File, IncludedByPolicy: true } &&
                            query.Matches(node.Id, token) ||
                        node is { Kind: AnalysisKind.Directory, IncludedByPolicy: true } &&
                            query.NamespaceMatches(node, _visibilityFrames.Select(static frame => frame.Id),
                                Graph.Header.Freshness);
                // Only directories get a child range; other nodes push a default range and are
                // popped on their next step.
                _visibilityFrames.Push(new VisibilityFrame(node.Id,
                    node.Kind is not AnalysisKind.Directory ? default : Graph.Children(record.RootIndex, node.Id, token), visible));
                return AnalysisIndexedFilter.Cost(node!);
            }
        }

        /// <summary>
        /// Flushes the visibility writer, captures what it committed as the Visibility store, and
        /// then disposes it. After this call VisibilityStep has no writer left to append to.
        /// </summary>
        internal void SealVisibility(CancellationToken token)
        {
            _visibilityWriter.Flush(token);
            Visibility = _visibilityWriter.CaptureCommitted();
            _visibilityWriter.Dispose();
            _visibilityWriter = null!;
        }

        /// <summary>
        /// Keys each visibility record by the encoded node id, with the 1-based record row as its
        /// value, so VisibilityIndex can look records up by id.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> VisibilityEntries(CancellationToken token)
        {
            for (ulong row = 1; row <= Visibility.Count; row++)
            {
                var bytes = Visibility.Read(row, token);
                if (bytes.Length is not 9 || bytes[8] > 1) throw Invalid();
                yield return new AnalysisSortInput(new AnalysisSortEntry(Number(BinaryPrimitives.ReadUInt64LittleEndian(bytes)), row), 256);
            }
        }

        /// <summary>
        /// Returns null for an id the walk never reached. Otherwise it returns the record's visible
        /// flag, after checking that there is exactly one record and that its stored id matches.
        /// </summary>
        internal bool? SelectionVisibility(ulong id, CancellationToken token)
        {
            var range = VisibilityIndex.FindRange(Number(id), token);
            if (range.Count is 0) return null;
            if (range.Count is not 1) throw Invalid();
            var bytes = Visibility.Read(VisibilityIndex.Read(range.First, token)!.Value, token);
            if (bytes.Length is not 9 || bytes[8] > 1 || BinaryPrimitives.ReadUInt64LittleEndian(bytes) != id) throw Invalid();
            return bytes[8] is 1;
        }

        internal bool HasMember(string group, ulong id, bool reference, CancellationToken token)
        {
            // The lookup key joins the group hash with the encoded id, and a pair found more than
            // once is treated as corrupt.
            var range = (reference ? ReferenceIndex : MemberIndex).FindRange(Join(Hash(group), Number(id)), token);
            if (range.Count > 1) throw Invalid();
            return range.Count is not 0;
        }

        /// <summary>
        /// True when this pair's count differs from the overall missing count for the same state; a
        /// state absent from Totals counts as zero.
        /// </summary>
        private bool Missing(KeyValuePair<MeasurementState, ulong> pair) =>
            Totals.Missing.GetValueOrDefault(pair.Key) != pair.Value;

        /// <summary>
        /// Holds the mutable state of one open node in the visibility walk: Next is the index of
        /// its next child, and Visible gathers what its children found.
        /// </summary>
        private sealed class VisibilityFrame(ulong id, AnalysisIndexRange children, bool visible)
        {
            internal readonly ulong Id = id;
            internal readonly AnalysisIndexRange Children = children;
            internal ulong Next;
            internal bool Visible = visible;
        }

        /// <summary>
        /// Yields one sort entry per placement for each AnalysisTableSort value. The key prefix
        /// joins the group hash with the sort byte, so every entry is tied to both its group and
        /// its order.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> PlacementEntries(bool references, CancellationToken token)
        {
            var placements = references ? ReferencePlacements : MemberPlacements;
            var events = references ? References : Members;
            for (ulong row = 1; row <= placements.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                var placement = DecodePlacement(placements.Read(row, token));
                var edge = DecodeEvent(events.Read(placement.Event, token));
                var node = Graph.ReadPath(placement.Path, token);
                foreach (var sort in Enum.GetValues<AnalysisTableSort>())
                {
                    // The active metric is zero when the basis is not compatible. OnDisk adds
                    // unverified bytes to known ones, so Known 100 and Unverified 20 give 120,
                    // while other metrics give 100.
                    UInt128 active = !Totals.CompatibleBasis ? 0
                        : Metric is AnalysisMetric.OnDisk ? checked(placement.Known + placement.Unverified) : placement.Known;
                    var value = sort switch
                    {
                        AnalysisTableSort.FilePaths => (UInt128)(node.Kind is AnalysisKind.File ? 1u : 0u),
                        AnalysisTableSort.FileSize => edge.Logical.Value ?? 0,
                        _ => active
                    };
                    // The unknown flag marks values that cannot be trusted for ordering. Examples
                    // are a zero active value while measurements are missing, a file size of a
                    // non-file, or a placement shared elsewhere.
                    var unknown = sort switch
                    {
                        AnalysisTableSort.ActiveMetric => !Totals.CompatibleBasis || placement.SharedElsewhere ||
                            active == 0 && (placement.Missing.Count is not 0 ||
                                Metric is AnalysisMetric.UniqueFileSize && placement.Unverified != 0),
                        AnalysisTableSort.FileSize => node.Kind is not AnalysisKind.File || !edge.Logical.IsKnown,
                        AnalysisTableSort.FilePaths => node.Kind is not AnalysisKind.File,
                        AnalysisTableSort.MeasurementState => node.MetadataState is not MeasurementState.Known ||
                            placement.Missing.Count is not 0 || placement.SharedElsewhere,
                        _ => false
                    };
                    var key = OrderKey(Join(placement.GroupHash, new[] { (byte)sort }), Number(placement.Path), node.Name,
                        placement.Path, sort, value, unknown, node.MetadataState);
                    yield return new AnalysisSortInput(new AnalysisSortEntry(key, row),
                        checked((int)(AnalysisIndexedFilter.Cost(node) + 512L)));
                }
            }
        }

        /// <summary>
        /// With kind 0, yields one entry per summary keyed by the hash of its group key, for lookup
        /// by group. Any other kind yields one ordering entry per summary for each sort.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> SummaryEntries(int kind, CancellationToken token)
        {
            for (ulong row = 1; row <= Summaries.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                var bytes = Summaries.Read(row, token);
                var group = DecodeSummary(bytes);
                var hash = Hash(group.Definition.Key);
                if (kind is 0)
                {
                    // The checked arithmetic throws on overflow instead of wrapping into a
                    // negative cost.
                    yield return new AnalysisSortInput(new AnalysisSortEntry(hash, row), checked(bytes.Length * 3 + 1024));
                    continue;
                }
                foreach (var sort in Enum.GetValues<AnalysisTableSort>())
                {
                    UInt128 active = !group.Totals.CompatibleBasis ? 0
                        : Metric is AnalysisMetric.OnDisk ? checked(group.Totals.Known + group.Totals.IdentityUnverified) : group.Totals.Known;
                    var value = sort switch
                    {
                        AnalysisTableSort.FilePaths => (UInt128)group.Totals.MatchingPaths,
                        AnalysisTableSort.FileSize => group.Logical.KnownBytes,
                        _ => active
                    };
                    // A file size counts as unknown only when nothing is known at all, meaning
                    // some files are unknown and the known bytes are zero.
                    var unknown = sort is AnalysisTableSort.FileSize
                        ? group.Logical.UnknownFiles != 0 && value == 0
                        : sort is AnalysisTableSort.ActiveMetric
                            ? !group.Totals.CompatibleBasis || value == 0 && (group.Totals.Missing.Count is not 0 ||
                                Metric is AnalysisMetric.UniqueFileSize && group.Totals.IdentityUnverified != 0)
                            : sort is AnalysisTableSort.MeasurementState && group.Totals.Missing.Count is not 0;
                    // The group's state is the missing state with the highest enum value, or Known
                    // when nothing is missing.
                    var state = group.Totals.Missing.Count is 0 ? MeasurementState.Known : group.Totals.Missing.Keys.Max();
                    yield return new AnalysisSortInput(new AnalysisSortEntry(OrderKey(new[] { (byte)sort }, hash,
                        group.Definition.Label, row, sort, value, unknown, state), row), checked(bytes.Length * 3 + 1024));
                }
            }
        }
    }
}

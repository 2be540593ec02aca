/*
 * Builds and holds a captured subset of a dataset grouping: the geometry entries after the first
 * skipped ones, either across the whole scope or under one parent group. CreateAsync makes a
 * SubsetState on the I/O scheduler. It then streams each of the state's entry enumerators through
 * an external sparse sort and publishes the resulting readers in a fixed order, because later
 * enumerators read indexes and flags set by earlier ones. While enumerating, the state also
 * accumulates counts and totals in SubsetAmount objects. Once every index is built and
 * synchronized, the state passes to a new Subset; on failure its scratch is released.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisDatasetGrouping : IAsyncDisposable
{
    /// <summary>
    /// Owns one captured Other-child subset and publishes immutable view state only after every index is
    /// written and synchronized.
    /// </summary>
    public sealed partial class Subset : IAsyncDisposable
    {
        /// <summary>Creates the complete subset.</summary>
        private static async Task<Subset> CreateAsync(State snapshot, string? parent, int skipped,
            AnalysisDatasetDescriptor descriptor, AnalysisFilterSummary filter, LanteZo.Core.Threading.DeviceIoScheduler io,
            AnalysisIoDevices device, CancellationToken cancellation)
        {
            // SubsetState.Create runs on the scheduler for the chosen device and validates skipped
            // and retains the snapshot before any index is built.
            SubsetState state = await AnalysisIo.Run(io, device,
                token => SubsetState.Create(snapshot, parent, skipped, token), cancellation).ConfigureAwait(false);
            try
            {
                // Order matters here. Enumerating SelectedEntries sets Shared, Rows, Unknown and
                // Amount, and later steps read Selected through HasToken. Paths must exist before
                // ChargeEntries, Charges before SharedEntries, SharedObjects before
                // CandidateEntries, and Candidates before MemberEntries. The last argument is
                // passed to the sort as maximumRecords.
                await Build(state.SelectedEntries(cancellation), reader => state.Selected = reader, 30020002);
                await Build(state.PathEntries(cancellation), reader => state.Paths = reader, 30020002);
                await Build(state.OrderEntries(cancellation), reader => state.Order = reader, 50000010);
                await Build(state.ChargeEntries(cancellation), reader => state.Charges = reader, 10000000);
                await Build(state.SharedEntries(cancellation), reader => state.SharedObjects = reader, 10000000);
                await Build(state.CandidateEntries(cancellation), reader => state.Candidates = reader, 20000000);
                await Build(state.MemberEntries(cancellation), reader => state.Members = reader, 20000000);
                // Synchronize runs only after all seven readers are published, so a Subset is
                // never built over partly written indexes.
                await AnalysisIo.Run(io, device, token => { state.Synchronize(token); return true; }, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                Subset subset = new(state, descriptor, filter, io, device);
                // Clearing the local hands ownership to the subset, so the finally block releases
                // scratch only when an exception or cancellation came before this point.
                state = null!;
                return subset;
            }
            finally
            {
                if (state is not null)
                    await AnalysisIo.ReleaseScratchAsync(io, device, state).ConfigureAwait(false);
            }

            // Fully consumes one lazy enumerator through the sparse external sort, so the
            // enumerator's side effects happen during this call. The acquired reader is published
            // on the I/O scheduler, and the index is released whether or not publishing succeeded.
            async Task Build(IEnumerable<AnalysisSortInput> entries, Action<AnalysisSortedIndexReader> publish, int limit)
            {
                using IEnumerator<AnalysisSortInput> rows = entries.GetEnumerator();
                AnalysisSortedIndex index = await AnalysisExternalSort.BuildSparseAsync(state.Workspace, io, device, rows, cancellation, maximumRecords: limit).ConfigureAwait(false);
                try { await AnalysisIo.Run(io, device, _ => { publish(index.Acquire()); return true; }, cancellation).ConfigureAwait(false); }
                finally { await AnalysisIo.ReleaseScratchAsync(io, device, index).ConfigureAwait(false); }
            }
        }
    }

    /// <summary>
    /// Running totals for a subset; every addition is checked, so overflow throws OverflowException
    /// instead of wrapping.
    /// </summary>
    private sealed class SubsetAmount
    {
        internal readonly Dictionary<MeasurementState, ulong> Missing = new();
        internal UInt128 Known;
        internal UInt128 Unverified;
        internal ulong Files;

        /// <summary>
        /// Merges one entry's totals: Known and unverified sums are added, and each missing-state
        /// count is added to its key, starting from zero when the key is absent. Files is not
        /// changed here.
        /// </summary>
        internal void Add(AnalysisTotals value)
        {
            Known = checked(Known + value.Known);
            Unverified = checked(Unverified + value.IdentityUnverified);
            foreach (KeyValuePair<MeasurementState, ulong> pair in value.Missing)
            {
                Missing[pair.Key] = checked(Missing.GetValueOrDefault(pair.Key) + pair.Value);
            }
        }

        /// <summary>
        /// Counts one logical file: a known measurement adds its value to Known, otherwise the
        /// count for its state rises by one. For example, measurements 100, Unsupported and 50 give
        /// Files 3, Known 150 and Missing[Unsupported] 1.
        /// </summary>
        internal void Logical(AnalysisMeasurement value)
        {
            Files = checked(Files + 1);
            if (value.IsKnown)
                Known = checked(Known + value.Value!.Value);
            else
                Missing[value.State] = checked(Missing.GetValueOrDefault(value.State) + 1);
        }

        /// <summary>
        /// Export takes the file count from the caller rather than from Files, which Add never
        /// updates; the missing counts are copied into an immutable dictionary.
        /// </summary>
        internal AnalysisTotals Export(bool compatible, ulong files) => new(Known, Unverified, files,
            Missing.ToImmutableDictionary(), compatible);
        internal AnalysisLogicalTotals ExportLogical() => new(Known, Files,
            Missing.ToImmutableDictionary());
    }

    private sealed partial class SubsetState : IAnalysisScratchOwned, IDisposable
    {
        internal readonly State Snapshot;
        internal readonly string? ParentKey;
        internal readonly AnalysisDatasetGroup? Parent;
        internal readonly int Skipped;
        internal readonly AnalysisIndexRange Geometry;
        /// <summary>
        /// Create sets Workspace right after construction; the seven readers start null and are
        /// filled in order by the Build calls in CreateAsync.
        /// </summary>
        internal AnalysisScratchWorkspace Workspace = null!;
        internal AnalysisSortedIndexReader Selected = null!;
        internal AnalysisSortedIndexReader Paths = null!;
        internal AnalysisSortedIndexReader Order = null!;
        internal AnalysisSortedIndexReader Charges = null!;
        internal AnalysisSortedIndexReader SharedObjects = null!;
        internal AnalysisSortedIndexReader Candidates = null!;
        internal AnalysisSortedIndexReader Members = null!;
        /// <summary>
        /// These counters and flags are side effects of enumerating the entry methods, so they hold
        /// final values only after the matching index has been built.
        /// </summary>
        internal ulong Rows;
        internal ulong ChargeCount;
        internal ulong MemberCount;
        internal bool Shared;
        internal bool Unknown;
        internal readonly SubsetAmount Amount = new();
        internal readonly SubsetAmount Logical = new();
        /// <summary>
        /// Overview mode covers the whole scope; a non-null ParentKey limits the subset to the
        /// members of that one group.
        /// </summary>
        internal bool Overview => ParentKey is null;
        internal string ScopeKey
            => AnalysisTree.OtherKey(ParentKey ?? "scope", Skipped);
        /// <summary>
        /// Overview reads group geometry and otherwise member geometry; Geometry is a range inside
        /// whichever index this returns.
        /// </summary>
        internal AnalysisSortedIndexReader GeometryIndex
            => Overview ? Snapshot.GroupGeometry : Snapshot.MemberGeometry;

        private SubsetState(State snapshot, string? parent, int skipped, AnalysisDatasetGroup? group,
            AnalysisIndexRange geometry)
        {
            Snapshot = snapshot;
            ParentKey = parent;
            Skipped = skipped;
            Parent = group;
            Geometry = geometry;
        }

        internal static SubsetState Create(State source, string? parent, int skipped, CancellationToken token)
        {
            // skipped must be at least 1 and no larger than the number of geometry entries in
            // range; the upper check waits until the range is known.
            if (skipped < 1) throw new ArgumentOutOfRangeException(nameof(skipped));
            // The literal "scope" is treated as a null parent, the same fallback ScopeKey uses.
            if (parent == "scope") parent = null;
            AnalysisDatasetGroup? group = parent is null ? null : source.Group(parent, token);
            // Overview covers all group geometry from position 1; a parent narrows it to
            // member-geometry entries prefixed by the parent's hash.
            AnalysisIndexRange geometry = parent is null
                ? new(1, source.GroupGeometry.Count)
                : source.MemberGeometry.PrefixRange(Hash(parent), token);
            if ((ulong)skipped > geometry.Count)
                throw new ArgumentOutOfRangeException(nameof(skipped));
            // If constructing the state or borrowing the workspace throws, the state is disposed
            // when it exists, otherwise the retained snapshot directly, and the exception is
            // rethrown.
            State retained = source.Retain();
            SubsetState? state = null;
            try
            {
                state = new(retained, parent, skipped, group, geometry);
                state.Workspace = retained.Graph.BorrowWorkspace();
                return state;
            }
            catch
            {
                if (state is not null) state.Dispose(); else retained.Dispose();
                throw;
            }
        }

        internal IEnumerable<AnalysisSortInput> SelectedEntries(CancellationToken token)
        {
            // Offsets are relative to Geometry.First and start at Skipped, so with Count 12 and
            // Skipped 4 offsets 4 to 11 are read.
            for (ulong at = (ulong)Skipped; at < Geometry.Count; at++)
            {
                token.ThrowIfCancellationRequested();
                AnalysisSortEntry index = GeometryIndex.Read(Geometry.First + at, token);
                AnalysisTreeItem item = Snapshot.GeometryItem(Overview, index, token, out long encoded, out AnalysisTotals total);
                Unknown |= item.Unknown;
                Amount.Add(total);
                // In member mode, entries with the GeometryBucket bit mark the subset Shared and
                // are not counted in Rows; every other entry, and every overview entry, adds one
                // row.
                if (!Overview && (index.Value & GeometryBucket) != 0) Shared = true;
                else if (!Overview) Rows = checked(Rows + 1);
                if (Overview) Rows = checked(Rows + 1);
                // Keyed by Number of the entry's value. The size is the larger of the encoded size
                // and 2048 plus two bytes per name and evidence character: a 10-character name
                // without evidence and encoded size 1000 gives 2068. The int cast is checked.
                yield return new(new AnalysisSortEntry(Number(index.Value), index.Value),
                    checked((int)Math.Max(encoded, 2048 + item.Name.Length * 2L + (item.NameEvidence?.Length ?? 0) * 2L)));
            }
        }

        internal IEnumerable<AnalysisSortInput> PathEntries(CancellationToken token)
        {
            for (ulong at = (ulong)Skipped; at < Geometry.Count; at++)
            {
                token.ThrowIfCancellationRequested();
                AnalysisSortEntry index = GeometryIndex.Read(Geometry.First + at, token);
                // Overview and bucket entries carry no member path, so they yield an input without
                // an entry at a fixed cost of 256.
                if (Overview || (index.Value & GeometryBucket) != 0)
                {
                    yield return new(null, 256);
                    continue;
                }
                AnalysisDatasetGroupRow row = Snapshot.ReadMemberRow(index.Value, token, out AnalysisGroupDefinition _,
                    out AnalysisGroupKind _, out long encoded);
                // Keyed by the member's path id, so Paths answers whether a path belongs to this
                // subset.
                yield return new(new AnalysisSortEntry(Number(row.Member.Path.Id), index.Value), checked((int)encoded));
            }
        }

        /// <summary>
        /// Tests membership in Selected, which is keyed by Number of each selected geometry value.
        /// </summary>
        internal bool HasToken(ulong source, CancellationToken token)
            => Selected.FindRange(Number(source), token).Count != 0;

        /// <summary>
        /// Resolves a group hash through the snapshot lookup, which must match exactly one record,
        /// then tests that record's value in Selected.
        /// </summary>
        private bool SelectedGroup(byte[] hash, CancellationToken token)
        {
            AnalysisIndexRange found = Snapshot.Lookup.FindRange(hash, token);
            if (found.Count != 1) throw Invalid();
            ulong group = Snapshot.Lookup.Read(found.First, token).Value;
            return HasToken(group, token);
        }

        /// <summary>
        /// In overview mode a group is accepted only if it is selected; otherwise only the parent
        /// group itself is accepted.
        /// </summary>
        internal AnalysisDatasetGroup RequireGroup(string key, CancellationToken token)
        {
            AnalysisDatasetGroup group = Snapshot.Group(key, token);
            bool selected = Overview
                ? SelectedGroup(Hash(key), token)
                : key == ParentKey;
            if (!selected) throw new InvalidOperationException("This captured group is outside the Other scope.");
            return group;
        }

        internal IEnumerable<AnalysisSortInput> ChargeEntries(CancellationToken token)
        {
            AnalysisSortedIndexReader index = Snapshot.ChargeIndex;
            AnalysisIndexRange range = Overview
                ? new(1, index.Count)
                : index.PrefixRange(Hash(ParentKey!), token);
            for (ulong at = 0; at < range.Count; at++)
            {
                token.ThrowIfCancellationRequested();
                AnalysisSortEntry locator = index.Read(range.First + at, token);
                Event decoded = DecodeEvent(Snapshot.Charges.Read(locator.Value, token));
                // Overview charges count when their group is selected. In member mode a path-0
                // charge counts only if the subset is Shared, and any other charge counts when its
                // path is in Paths.
                bool selected = Overview
                    ? SelectedGroup(Hash(decoded.Definition.Key), token)
                    : decoded.Path == 0
                        ? Shared
                        : Paths.FindRange(Number(decoded.Path), token).Count != 0;
                if (selected) ChargeCount = checked(ChargeCount + 1);
                // Unselected charges still yield an input without an entry, so every indexed
                // charge is visited; ChargeCount counts only the selected ones.
                yield return new(selected ? locator : null, 2048 + locator.Key.Length);
            }
        }

        internal IEnumerable<AnalysisSortInput> SharedEntries(CancellationToken token)
        {
            // Shared object charges exist only under a parent whose geometry contained a bucket
            // entry.
            if (!Shared || Overview) yield break;
            // Reads the subset's own Charges index, not the snapshot's, limited to keys starting
            // with the parent hash followed by path 0.
            AnalysisIndexRange range = Charges.PrefixRange(Join(Hash(ParentKey!), Number(0)), token);
            for (ulong at = 0; at < range.Count; at++)
            {
                token.ThrowIfCancellationRequested();
                Event decoded = DecodeEvent(Snapshot.Charges.Read(Charges.Read(range.First + at, token).Value, token));
                AnalysisObjectCharge charge = decoded.Charge ?? throw Invalid();
                // Each such charge must be a shared, non-DirectorySelf object charge with an
                // object id whose object has a verified identity; anything else throws Invalid().
                if (decoded.Path != 0 || !charge.Shared || charge.DirectorySelf || charge.ObjectId is null)
                    throw Invalid();
                AnalysisObject obj = Snapshot.Object(charge.ObjectId, token) ?? throw Invalid();
                if (obj.VerifiedIdentity is null) throw Invalid();
                ulong canonical = Canonical(obj, token);
                yield return new(new AnalysisSortEntry(Number(canonical), canonical), 2048 + obj.Id.Length * 2);
            }
        }

        /// <summary>
        /// Looks up the object's identity key in graph index 6 and returns the value of the first
        /// match; no match throws Invalid().
        /// </summary>
        private ulong Canonical(AnalysisObject obj, CancellationToken token)
        {
            AnalysisIndexRange found = Snapshot.Graph.Find(6,
                AnalysisGraphKeys.ObjectIdentity(obj), false, token);
            if (found.Count == 0) throw Invalid();
            return Snapshot.Graph.ReadIndex(6, found.First, token).Value;
        }

        internal IEnumerable<AnalysisSortInput> CandidateEntries(CancellationToken token)
        {
            // Two passes: member placements first, then reference placements, each read with its
            // matching order index.
            foreach (bool reference in new[] { false, true })
            {
                AnalysisScratchVectorCheckpoint records = reference
                    ? Snapshot.ReferencePlacements
                    : Snapshot.MemberPlacements;
                AnalysisSortedIndexReader order = reference
                    ? Snapshot.ReferenceOrder
                    : Snapshot.MemberOrder;
                // Overview reads every placement record from position 1. A member-kind parent
                // reads only member placements, and any other parent only reference placements,
                // through the order prefix of the parent hash plus a zero byte. The other pass
                // gets an empty default range.
                AnalysisIndexRange range = Overview
                    ? new(1, records.Count)
                    : (Parent!.Kind != AnalysisGroupKind.Member) != reference
                        ? default
                        : order.PrefixRange(Join(Hash(ParentKey!), [0]), token);
                for (ulong at = 0; at < range.Count; at++)
                {
                    token.ThrowIfCancellationRequested();
                    ulong record = Overview ? range.First + at : order.Read(range.First + at, token).Value;
                    AnalysisDatasetGrouping.Placement placement = DecodePlacement(records.Read(record, token));
                    if (placement.Reference != reference) throw Invalid();
                    // Reference records are tested with GeometryReference OR'd in, so member and
                    // reference records with the same number stay distinct in Selected.
                    bool selected = Overview
                        ? SelectedGroup(placement.GroupHash, token)
                        : HasToken(reference ? record | GeometryReference : record, token);
                    // A placement that is not directly selected is still taken when the subset is
                    // Shared and its node's verified object resolves to a canonical value present
                    // in SharedObjects.
                    if (!Overview && !selected && Shared)
                    {
                        AnalysisNode node = Snapshot.Graph.ReadPath(placement.Path, token);
                        AnalysisObject? obj = Snapshot.Object(node.ObjectId, token);
                        selected = obj?.VerifiedIdentity is not null
                            && SharedObjects.FindRange(Number(Canonical(obj, token)), token).Count != 0;
                    }
                    // Selected placements are keyed by path number with the path row as value, at
                    // a fixed cost of 4096.
                    yield return new(selected
                        ? new AnalysisSortEntry(Number(placement.Path), Snapshot.Graph.PathRow(placement.Path, token))
                        : null, 4096);
                }
            }
        }

        internal IEnumerable<AnalysisSortInput> MemberEntries(CancellationToken token)
        {
            // Candidates is read in key order, so a path reached through several placements
            // appears in adjacent entries; each repeat yields an input without an entry and is not
            // counted.
            ulong previous = 0;
            for (ulong at = 1; at <= Candidates.Count; at++)
            {
                token.ThrowIfCancellationRequested();
                AnalysisSortEntry node = Candidates.Read(at, token);
                // Keys must be 8-byte big-endian path ids, non-zero and equal to the id of the row
                // they point at.
                if (node.Key.Length != sizeof(ulong)) throw Invalid();
                ulong candidate = BinaryPrimitives.ReadUInt64BigEndian(node.Key);
                if (candidate == previous) { yield return new(null, 256); continue; }
                if (candidate == 0) throw Invalid();
                previous = candidate;
                AnalysisNode value = Snapshot.Graph.ReadPathRow(node.Value, token);
                if (value.Id != candidate) throw Invalid();
                MemberCount = checked(MemberCount + 1);
                // Only files included by policy add to Logical; a missing object or missing
                // logical length counts as Unsupported.
                AnalysisObject? obj = value.Kind == AnalysisKind.File && value.IncludedByPolicy
                    ? Snapshot.Object(value.ObjectId, token) : null;
                if (value.Kind == AnalysisKind.File && value.IncludedByPolicy)
                    Logical.Logical(obj?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported));
                yield return new(node, checked((int)(AnalysisIndexedFilter.Cost(value) + 2048 + (obj?.Id.Length ?? 0) * 2L)));
            }
        }

        internal AnalysisDatasetPage<AnalysisTreeItem> ReadGeometry(ulong offset, int maximum, CancellationToken token)
        {
            // Pages over the entries after Skipped: with Count 50 and Skipped 10 the total is 40,
            // and offset 5 starts at Geometry.First + 15. Reading stops at the end, at maximum
            // items, or when Fits rejects the next encoded size; each item is re-parented to
            // ScopeKey.
            ulong total = Geometry.Count - (ulong)Skipped;
            ValidatePage(offset, maximum, total);
            ImmutableArray<AnalysisTreeItem>.Builder builder = ImmutableArray.CreateBuilder<AnalysisTreeItem>();
            long bytes = 0;
            while ((ulong)((long)offset + builder.Count) < total && builder.Count < maximum)
            {
                AnalysisSortEntry index = GeometryIndex.Read(Geometry.First + (ulong)Skipped + offset
                    + (ulong)builder.Count, token);
                AnalysisTreeItem item = Snapshot.GeometryItem(Overview, index, token, out long encoded);
                if (!Fits(encoded, ref bytes)) break;
                builder.Add(item with { ParentKey = ScopeKey });
            }
            return new(offset, total, builder.ToImmutable());
        }
    }
}

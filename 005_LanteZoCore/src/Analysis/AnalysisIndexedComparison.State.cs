/*
 * Compares a previous and a current entity set and records one encoded row per compared entity in
 * scratch storage. `State` pairs the two sides through sorted index readers: `Edges` links current
 * to previous entities, `Incoming` holds the reverse links, and the identity indexes serve
 * entities that have no path edge. `Initialize` must run first, because it creates the fallback
 * and row writers and the root masks that `Mapped` reads. `AddFallback` and `SealFallback` come
 * before `EdgeEntries`; `Emit` and `SealRows` come before `RankEntries`, `ReadRow` and `Page`.
 * `CloseBases` and `FinishBuild` release the build-time indexes, while `Rows`, `Order`, `PathRows`
 * and `Positions` stay open.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;

namespace LanteZo.Core.Analysis;

internal sealed partial class AnalysisIndexedComparison : IAsyncDisposable {
    /// <summary>
    /// Previous or Current is null for a one-sided plan even though the parameters are
    /// non-nullable; Ambiguous means the edge indexes held more than one candidate link, so `Emit`
    /// records Unknown.
    /// </summary>
    internal sealed record MatchPlan(
        AnalysisComparisonAccountingEntity Previous,
        AnalysisComparisonAccountingEntity Current,
        bool Ambiguous);

    /// <summary>
    /// Candidates is the range of rows in `OldIdentities` sharing the current entity's identity
    /// key; `IdentityCandidate` reads them by offset from its First row.
    /// </summary>
    internal sealed record IdentitySearch(
        AnalysisComparisonAccountingEntity Current,
        AnalysisIndexRange Candidates);

    internal sealed partial class State(AnalysisComparisonPaths.State paths,
        AnalysisComparisonEntities.State previous, AnalysisComparisonEntities.State current,
        AnalysisDatasetDescriptor oldDescriptor, AnalysisDatasetDescriptor newDescriptor,
        ImmutableDictionary<string, string> mapping, bool structural) : IAnalysisScratchOwned, IDisposable {
        private AnalysisComparisonPaths.State paths = paths;
        private AnalysisComparisonEntities.State previous = previous, current = current;
        private AnalysisDatasetDescriptor oldDescriptor = oldDescriptor, newDescriptor = newDescriptor;
        private readonly ImmutableDictionary<string, string> mapping = mapping;
        private readonly bool structural = structural;
        internal AnalysisScratchWorkspace Workspace;
        internal AnalysisSortedIndexReader OldBases, NewBases, PathEdges, Edges, Incoming,
            OldIdentities, NewIdentities, Order, PathRows, Positions;
        private AnalysisScratchVector _fallbackWriter, _rowWriter;
        private AnalysisScratchArena _pendingArena;
        private AnalysisScratchVectorCheckpoint _fallback;
        internal AnalysisScratchVectorCheckpoint Rows;
        internal AnalysisComparisonCompatibility Compatibility;
        internal bool HasCurrentRows, HasPreviousOnlyRows;
        /// <summary>
        /// Bit i is set when root i of the matching descriptor takes part in the root mapping;
        /// `Mapped` tests entity root masks against these bits.
        /// </summary>
        private uint _mappedPrevious, _mappedCurrent;
        internal bool Structural => structural;
        private bool _disposed;
        internal AnalysisComparisonEntities.State Previous => previous;
        internal AnalysisComparisonEntities.State Current => current;

        /// <summary>
        /// Returns null unless the current entity can be matched by identity alone. It must be
        /// fresh with all roots mapped, and it must have no path edge. Its identity key must be
        /// unique among the new identities and shared by at least one old identity. cost reports
        /// only the evidence read; the index lookups are not counted.
        /// </summary>
        internal AnalysisIndexedComparison.IdentitySearch? FindIdentitySearch(ulong entity,
            CancellationToken token, out long cost) {
            AnalysisComparisonAccountingEntity currentEntity = current.ReadEvidence(entity, token, out long read);
            cost = read;
            if (!currentEntity.Fresh || !Mapped(currentEntity, false))
                return null;
            if (PathEdges.PrefixRange(AnalysisGraphKeys.PathId(entity), token).Count != 0)
                return null;
            byte[]? key = IdentityKey(currentEntity);
            if (key is null)
                return null;
            if (NewIdentities.FindRange(key, token).Count != 1)
                return null;
            AnalysisIndexRange old = OldIdentities.FindRange(key, token);
            return old.Count == 0 ? null : new AnalysisIndexedComparison.IdentitySearch(currentEntity, old);
        }

        internal AnalysisComparisonAccountingEntity? IdentityCandidate(
            AnalysisIndexedComparison.IdentitySearch search, ulong offset,
            CancellationToken token) {
            // Offset is relative to the candidate range, so offset 0 reads the range's First row;
            // the evidence cost of the old entity is discarded.
            ulong candidate = OldIdentities.Read(search.Candidates.First + offset, token).Value;
            AnalysisComparisonAccountingEntity entity = previous.ReadEvidence(candidate, token, out long cost);
            return entity.Fresh && Mapped(entity, true) ? entity : null;
        }

        /// <summary>
        /// Decides how a current entity pairs: no edge gives an unmatched addition, and two or more
        /// edges give an ambiguous plan. One edge still counts as ambiguous when the linked
        /// previous entity has any number of incoming links other than one. Only a one-to-one link
        /// reads the previous evidence and adds its cost.
        /// </summary>
        internal AnalysisIndexedComparison.MatchPlan CurrentPlan(ulong entity,
            CancellationToken token, out long cost) {
            AnalysisComparisonAccountingEntity currentEntity = current.ReadEvidence(
                entity, token, out cost);
            AnalysisIndexRange range = Edges.PrefixRange(
                AnalysisGraphKeys.PathId(entity), token);
            if (range.Count == 0)
                return new AnalysisIndexedComparison.MatchPlan(
                    null!, currentEntity, false);
            if (range.Count != 1)
                return new AnalysisIndexedComparison.MatchPlan(
                    null!, currentEntity, true);
            // `Second` takes the previous entity id from the edge key, which stores the current
            // entity first.
            ulong previousEntity = AnalysisIndexedComparison.Second(
                Edges.Read(range.First, token).Key);
            if (Incoming.PrefixRange(AnalysisGraphKeys.PathId(previousEntity), token).Count != 1)
                return new AnalysisIndexedComparison.MatchPlan(null!, currentEntity, true);
            AnalysisComparisonAccountingEntity previousEvidence =
                previous.ReadEvidence(previousEntity, token, out long previousRead);
            cost += previousRead;
            return new AnalysisIndexedComparison.MatchPlan(
                previousEvidence, currentEntity, false);
        }

        /// <summary>
        /// Returns null when the previous entity has exactly one incoming link and that link's
        /// current entity has exactly one edge, because `CurrentPlan` emits that pair. Otherwise it
        /// builds a previous-only plan, ambiguous when any incoming link exists. cost stays 64 only
        /// on the null path and is otherwise overwritten by the evidence read.
        /// </summary>
        internal AnalysisIndexedComparison.MatchPlan? PreviousPlan(ulong entity,
            CancellationToken token, out long cost) {
            AnalysisIndexRange range = Incoming.PrefixRange(AnalysisGraphKeys.PathId(entity), token);
            cost = 64;
            if (range.Count == 1 && Edges.PrefixRange(AnalysisGraphKeys.PathId(AnalysisIndexedComparison.Second(Incoming.Read(range.First, token).Key)), token).Count == 1)
                return null;
            return new AnalysisIndexedComparison.MatchPlan(
                previous.ReadEvidence(entity, token, out cost),
                null!, range.Count != 0);
        }

        /// <summary>
        /// Maps the current member's path row back to a previous row; 0 means the path has no
        /// previous row, so the member is not the same.
        /// </summary>
        internal bool SameMember(ulong oldEntity, ulong newEntity, ulong offset,
            CancellationToken token) {
            ulong previousRow = paths.PreviousRow(
                current.MemberPathRow(newEntity, offset, token), token);
            return previousRow != 0 &&
                previous.EntityForPathRow(previousRow, token) == oldEntity;
        }

        /// <summary>
        /// If either parent is null, the sides match only when both are null. A zero parent matches
        /// only another zero. Otherwise the new parent's path row is mapped back and compared with
        /// the old parent's path row.
        /// </summary>
        private bool SameAttribution(AnalysisComparisonAccountingEntity before,
            AnalysisComparisonAccountingEntity now, CancellationToken token) {
            if (before.AttributionParent is not ulong oldParent ||
                now.AttributionParent is not ulong newParent)
                return before.AttributionParent == now.AttributionParent;
            if (oldParent == 0 || newParent == 0)
                return oldParent == newParent;
            return paths.PreviousRow(current.Graph.PathRow(newParent, token), token) ==
                this.previous.Graph.PathRow(oldParent, token);
        }

        internal void Emit(AnalysisIndexedComparison.MatchPlan plan,
            AnalysisMetric metric, bool sameMetadata, bool samePaths,
            CancellationToken token) {
            AnalysisComparisonAccountingEntity? before = plan.Previous, now = plan.Current;
            // Structural runs always report StructuralOnly. Otherwise identity-and-version
            // compatibility needs a verified identity context, equal non-null identity and version
            // evidence, two fresh sides and the same metadata; any other case is
            // InsufficientCompatibility.
            AnalysisComparisonEvidence evidence = structural
                ? AnalysisComparisonEvidence.StructuralOnly
                : (Compatibility.VerifiedIdentityContext &&
                    before?.ObservedIdentity is not null &&
                    before.ObservedIdentity == now?.ObservedIdentity &&
                    before.VersionEvidence is not null &&
                    before.VersionEvidence == now.VersionEvidence && before.Fresh &&
                    now.Fresh && sameMetadata)
                    ? AnalysisComparisonEvidence.CompatibleIdentityAndVersion
                    : AnalysisComparisonEvidence.InsufficientCompatibility;
            AnalysisChange change;
            AnalysisDelta? delta = null;
            byte flags;
            if (plan.Ambiguous) {
                change = AnalysisChange.Unknown;
                // Ambiguous rows get flag 3 when only the previous side exists and flag 2
                // otherwise.
                flags = now is null ? (byte)3 : (byte)2;
            } else {
                AnalysisComparisonAccountingEntity? value = before ?? now;
                // A one-sided change is verified only if the opposite side was read completely: a
                // deletion checks that the current side is complete, and an addition checks that
                // the previous side is complete.
                bool side = now is null ? Compatibility.CurrentComplete : Compatibility.PreviousComplete;
                if (before is null || now is null) {
                    bool found = side && Compatibility.ComparableValues &&
                        Mapped(value!, now is null) && value!.Fresh &&
                        value.Value is { IsKnown: true };
                    change = found
                        ? now is null ? AnalysisChange.Deleted : AnalysisChange.Added
                        : now is null ? AnalysisChange.UnverifiedDeleted : AnalysisChange.UnverifiedAdded;
                    // Flags 6 and 5 mark verified deletions and additions, 4 an unverified one.
                    // The missing side counts as 0, so deleting an entity of value 100 gives
                    // Between(100, 0).
                    flags = found ? now is null ? (byte)6 : (byte)5 : (byte)4;
                    if (found)
                        delta = AnalysisDelta.Between(before?.Value.Value ?? 0,
                            now?.Value.Value ?? 0);
                } else {
                    // Both sides must be comparable, fully mapped, fresh and of known value;
                    // otherwise the pair is Unknown with flag 1 and no delta.
                    if (!Compatibility.ComparableValues ||
                        !Mapped(before, true) || !Mapped(now, false) ||
                        !before.Fresh || !now.Fresh ||
                        before.Value is not { IsKnown: true } ||
                        now.Value is not { IsKnown: true }) {
                        change = AnalysisChange.Unknown;
                        flags = 1;
                    } else {
                        delta = AnalysisDelta.Between(
                            before.Value.Value!.Value, now.Value.Value!.Value);
                        flags = 0;
                        bool sameFile = before.ObservedIdentity is not null &&
                            before.ObservedIdentity == now.ObservedIdentity;
                        // Checks run in a fixed order: two distinct observed identities mean
                        // Replaced, even with a nonzero delta; then any size difference wins over
                        // attribution, move and metadata checks.
                        if (before.ObservedIdentity is not null &&
                            now.ObservedIdentity is not null && !sameFile)
                            change = AnalysisChange.Replaced;
                        else if (delta.Value.Magnitude != 0)
                            change = delta.Value.Negative
                                ? AnalysisChange.Shrunk
                                : AnalysisChange.Grew;
                        else if ((metric is AnalysisMetric.UniqueFileSize
                            or AnalysisMetric.FileSize) && sameFile &&
                            (!samePaths || !SameAttribution(before, now, token)))
                            change = AnalysisChange.Attribution;
                        else if (!samePaths && evidence ==
                            AnalysisComparisonEvidence.CompatibleIdentityAndVersion)
                            change = AnalysisChange.Moved;
                        else if (samePaths &&
                            before.VersionEvidence == now.VersionEvidence &&
                            before.ModifiedUtc == now.ModifiedUtc && sameMetadata)
                            change = AnalysisChange.NoObservedMetadataChange;
                        else
                            change = AnalysisChange.MetadataChanged;
                    }
                }
            }
            // Row ids follow append order, which is the order `Emit` is called; zero stands for an
            // absent side in the encoded row.
            _rowWriter.Append(EncodeRow(new RowData(
                before?.Id ?? 0, now?.Id ?? 0, change, evidence, delta, flags)), token);
            HasCurrentRows |= now is not null;
            HasPreviousOnlyRows |= now is null;
        }

        internal AnalysisDatasetPage<AnalysisIndexedComparisonRow> Page(ulong offset,
            int maximum, CancellationToken token) {
            // offset may equal Rows.Count, which yields an empty page; maximum must be between 1
            // and 512.
            if (offset > Rows.Count || maximum < 1 || maximum > 512)
                throw new ArgumentOutOfRangeException(nameof(offset));
            var builder = ImmutableArray.CreateBuilder<AnalysisIndexedComparisonRow>();
            long payload = 0;
            while ((ulong)((long)offset + builder.Count) < Rows.Count &&
                builder.Count < maximum) {
                token.ThrowIfCancellationRequested();
                // `Order` is 1-based, so offset 10 reads ranked positions 11, 12 and onward, each
                // giving a row id.
                AnalysisIndexedComparisonRow row = ReadRow(
                    Order.Read(offset + (ulong)builder.Count + 1, token).Value,
                    token, out long cost);
                // A single row over the 262144 budget can never fit on any page and throws. A row
                // that only overflows what remains ends the page early, so the caller resumes from
                // offset plus the returned count.
                if (cost > 262144)
                    throw new IOException("A comparison scalar row exceeds the bounded page payload.");
                if (cost > 262144 - payload)
                    break;
                builder.Add(row);
                payload += cost;
            }
            return new AnalysisDatasetPage<AnalysisIndexedComparisonRow>(
                offset, Rows.Count, builder.ToImmutable());
        }

        internal AnalysisIndexedComparisonRow ReadRow(ulong id,
            CancellationToken token, out long cost) {
            // `Rows.Read` takes the 1-based row id that `Emit` assigned by append order.
            RowData row = DecodeRow(Rows.Read(id, token));
            long before = 0, now = 0;
            AnalysisComparisonAccountingEntity? previousEntity = row.Previous == 0
                ? null : previous.ReadEvidence(row.Previous, token, out before);
            AnalysisComparisonAccountingEntity? currentEntity = row.Current == 0
                ? null : current.ReadEvidence(row.Current, token, out now);
            // Each row is charged 1024 on top of the evidence reads of its sides, which `Page`
            // counts against its payload budget.
            cost = before + now + 1024;
            return new AnalysisIndexedComparisonRow(
                id, previousEntity, currentEntity, row.Change, row.Evidence,
                row.Delta, Explanation(row));
        }

        /// <summary>
        /// Workspace is borrowed from the current graph; both writers draw their arenas from it.
        /// </summary>
        internal void Initialize() {
            Workspace = current.Graph.BorrowWorkspace();
            _pendingArena = Workspace.CreateArena();
            // `_pendingArena` holds each new arena only until the vector built on it is created,
            // and is cleared right after.
            _fallbackWriter = new AnalysisScratchVector(_pendingArena,
                10000000, 2029758, true);
            _pendingArena = null;
            _pendingArena = Workspace.CreateArena();
            _rowWriter = new AnalysisScratchVector(_pendingArena,
                20000000, 2029758, true);
            _pendingArena = null;
            // Previous roots are matched against mapping keys and current roots against mapping
            // values, both by ordinal id comparison.
            for (int index = 0; index < oldDescriptor.Roots.Length; index++)
                if (mapping.ContainsKey(oldDescriptor.Roots[index].Id))
                    _mappedPrevious |= 1u << index;
            for (int index = 0; index < newDescriptor.Roots.Length; index++)
                if (mapping.Values.Contains(newDescriptor.Roots[index].Id, StringComparer.Ordinal))
                    _mappedCurrent |= 1u << index;
        }

        /// <summary>
        /// Every root in the entity's mask must be mapped; for example, RootMask 0b101 against
        /// mapped bits 0b001 leaves 0b100, so the entity is not mapped.
        /// </summary>
        internal bool Mapped(AnalysisComparisonAccountingEntity entity, bool old) =>
            (entity.RootMask & ~(old ? _mappedPrevious : _mappedCurrent)) == 0;

        /// <summary>
        /// Produces one sort input per new path row. An entry keyed by the (new, old) entity pair
        /// is produced only when both sides have an entity and agree on DirectorySelf. Other rows
        /// give a null entry that still reports its cost. The cost starts at 128 plus both evidence
        /// reads and throws on int overflow.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> PathEntries(CancellationToken token) {
            for (ulong row = 1; row <= newDescriptor.Paths; row++) {
                token.ThrowIfCancellationRequested();
                ulong oldRow = paths.PreviousRow(row, token);
                ulong oldEntity = oldRow == 0 ? 0 : previous.EntityForPathRow(oldRow, token);
                ulong newEntity = current.EntityForPathRow(row, token);
                bool kind = false;
                long cost = 128, oldCost = 0, newCost = 0;
                if (oldEntity != 0 && newEntity != 0) {
                    AnalysisComparisonAccountingEntity old = previous.ReadEvidence(oldEntity, token, out oldCost);
                    AnalysisComparisonAccountingEntity newEvidence = current.ReadEvidence(
                        newEntity, token, out newCost);
                    kind = old.DirectorySelf == newEvidence.DirectorySelf;
                    cost += oldCost + newCost;
                }
                yield return new AnalysisSortInput(kind
                    ? new AnalysisSortEntry(AnalysisIndexedComparison.Pair(newEntity, oldEntity), row)
                    : null, checked((int)cost));
            }
        }

        /// <summary>
        /// Rows of the source without an identity key yield a null entry, so each row still reports
        /// its evidence cost.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> IdentityEntries(
            AnalysisComparisonEntities.State source, CancellationToken token) {
            for (ulong row = 1; row <= source.Count; row++) {
                token.ThrowIfCancellationRequested();
                byte[]? key = IdentityKey(source.ReadEvidence(row, token, out long cost));
                yield return new AnalysisSortInput(
                    key is null ? null : new AnalysisSortEntry(key, row), checked((int)cost));
            }
        }

        /// <summary>
        /// Pairs are stored as (now, before), the same order as path edge keys, so `EdgeEntries`
        /// treats both sources alike.
        /// </summary>
        internal void AddFallback(ulong before, ulong now, CancellationToken token) =>
            _fallbackWriter.Append(AnalysisIndexedComparison.Pair(now, before), token);
        /// <summary>
        /// Must run before `EdgeEntries`, which reads `_fallback`; the writer is disposed
        /// afterwards, so no more fallback pairs can be added.
        /// </summary>
        internal void SealFallback(CancellationToken token) {
            _fallbackWriter.Flush(token); _fallback = _fallbackWriter.CaptureCommitted();
            _fallbackWriter.Dispose(); _fallbackWriter = null;
        }
        /// <summary>
        /// Streams path edges and then fallback pairs, each with value 1 and cost 32. With reverse
        /// set, the two ids swap so the key starts with the previous entity; that order suits the
        /// incoming direction used by `Incoming`.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> EdgeEntries(bool reverse,
            CancellationToken token) {
            for (ulong row = 1; row <= PathEdges.Count; row++) {
                token.ThrowIfCancellationRequested();
                AnalysisSortEntry entry = PathEdges.Read(row, token);
                yield return new AnalysisSortInput(new AnalysisSortEntry(
                    reverse ? AnalysisIndexedComparison.Pair(
                        AnalysisIndexedComparison.Second(entry.Key),
                        AnalysisIndexedComparison.First(entry.Key)) : entry.Key, 1), 32);
            }
            for (ulong row = 1; row <= _fallback.Count; row++) {
                token.ThrowIfCancellationRequested();
                byte[] key = _fallback.Read(row, token);
                yield return new AnalysisSortInput(new AnalysisSortEntry(reverse
                    ? AnalysisIndexedComparison.Pair(AnalysisIndexedComparison.Second(key),
                        AnalysisIndexedComparison.First(key)) : key, 1), 32);
            }
        }
        /// <summary>
        /// After this, rows are read only through the `Rows` checkpoint, and `Emit` can no longer
        /// append.
        /// </summary>
        internal void SealRows(CancellationToken token) {
            _rowWriter.Flush(token); Rows = _rowWriter.CaptureCommitted();
            _rowWriter.Dispose(); _rowWriter = null;
        }
        /// <summary>
        /// The 24-byte key is the value UInt128.MaxValue minus the delta magnitude, then the row
        /// id, both big-endian. Byte order therefore puts larger changes first: a magnitude of 5
        /// sorts before 2, and rows without a delta, or with equal magnitudes, fall back to id
        /// order. Each entry is charged 64.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> RankEntries(CancellationToken token) {
            for (ulong id = 1; id <= Rows.Count; id++) {
                token.ThrowIfCancellationRequested();
                RowData before = DecodeRow(Rows.Read(id, token));
                byte[] key = new byte[24];
                BinaryPrimitives.WriteUInt128BigEndian(key, UInt128.MaxValue -
                    (before.Delta?.Magnitude ?? 0));
                BinaryPrimitives.WriteUInt64BigEndian(key.AsSpan(16), id);
                yield return new AnalysisSortInput(
                    new AnalysisSortEntry(key, id), 24 + 24 + 16);
            }
        }
        /// <summary>
        /// Fields are cleared before closing, so a throwing close cannot leave references to
        /// readers that are already closed. basesOnly closes just the two base readers; otherwise
        /// the edge and identity readers, the fallback checkpoint and the workspace are closed too.
        /// </summary>
        private void CloseTransient(bool basesOnly) {
            AnalysisSortedIndexReader? bo = OldBases, bn = NewBases;
            OldBases = NewBases = null;
            if (basesOnly) {
                TryClose(bo, bn);
                return;
            }
            AnalysisSortedIndexReader? pe = PathEdges, i = Incoming, e = Edges,
                oi = OldIdentities, ni = NewIdentities;
            AnalysisScratchVectorCheckpoint? fallback = _fallback;
            AnalysisScratchWorkspace? workspace = Workspace;
            PathEdges = Incoming = Edges = OldIdentities = NewIdentities = null;
            _fallback = null;
            Workspace = null;
            TryClose(bo, bn, pe, i, e, oi, ni, fallback, workspace);
        }

        private Exception? _closeFailure;
        /// <summary>
        /// A failure is kept, combined with any earlier one in an AggregateException, and then
        /// rethrown to the caller.
        /// </summary>
        private void TryClose(params IDisposable?[] owners) {
            try { AnalysisIndexedComparison.CloseAll(owners); }
            catch (Exception failure) {
                _closeFailure = _closeFailure is null ? failure :
                    new AggregateException(_closeFailure, failure);
                throw;
            }
        }
        internal void CloseBases() => CloseTransient(true);
        internal void FinishBuild() => CloseTransient(false);
    }
}

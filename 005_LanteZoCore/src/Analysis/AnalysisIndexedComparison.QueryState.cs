/*
 * Compares two analysis snapshots through disk-backed indexes and builds the filtered, ordered
 * result sets the comparison view pages through. QueryWork streams every comparison row of State,
 * checks each present side against the view's filters, and produces sort entries plus cost-only
 * progress items. QueryState stores those entries in a scratch vector until they are sorted into
 * the Order index, which Page then reads. The QueryState calls go in this order: Initialize, then
 * Append, then Seal, then Entries, then CloseBuildInputs. ExactSetComparison separately checks
 * whether two sorted indexes hold the same set of distinct keys.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;
internal sealed partial class AnalysisIndexedComparison : IAsyncDisposable
{
    internal sealed partial class State : IAnalysisScratchOwned, IDisposable
    {
        /// <summary>
        /// Calling this a second time does nothing. A failure saved earlier by a close step is
        /// rethrown together with any new close failure as an AggregateException, and
        /// ExceptionDispatchInfo keeps the original stack trace.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Exception? failure = _closeFailure;
            try { CloseAll(PathRows, Positions, Order, Rows, _rowWriter, _fallbackWriter, _fallback, OldBases, NewBases, PathEdges, Incoming, Edges, OldIdentities, NewIdentities, _pendingArena, Workspace); }
            catch (Exception exception) { failure = failure == null ? exception : new AggregateException(failure, exception); }
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
    /// <summary>
    /// Walks two sorted indexes one read per Step and checks that their distinct keys match
    /// pairwise. A key that repeats the last accepted key on its side is read but not kept, so
    /// duplicates do not affect the result.
    /// </summary>
    sealed class ExactSetComparison(AnalysisSortedIndexReader previous, AnalysisSortedIndexReader current)
    {
        ulong _previousId = 1, _currentId = 1;
        byte[]? _lastPrevious, _lastCurrent, _previousKey, _currentKey;
        bool _previousEnded, _currentEnded;
        internal bool Equal = true;
        internal bool Finished;
        /// <summary>
        /// Each read returns the key length plus 32 as its cost, and a comparison step returns 1.
        /// Equal is only meaningful once Finished is true; it is true when both sides end at the
        /// same point.
        /// </summary>
        internal int Step(CancellationToken token)
        {
            if (_previousKey is null && !_previousEnded)
            {
                if (_previousId > previous.Count) _previousEnded = true;
                else
                {
                    var key = previous.Read(_previousId++, token).Key;
                    if (_lastPrevious is null || !key.AsSpan().SequenceEqual(_lastPrevious)) _previousKey = key;
                    return key.Length + 32;
                }
            }
            if (_currentKey is null && !_currentEnded)
            {
                if (_currentId > current.Count) _currentEnded = true;
                else
                {
                    var key = current.Read(_currentId++, token).Key;
                    if (_lastCurrent is null || !key.AsSpan().SequenceEqual(_lastCurrent)) _currentKey = key;
                    return key.Length + 32;
                }
            }
            if (_previousKey is null && !_previousEnded || _currentKey is null && !_currentEnded) return 1;
            // When one side runs out while the other still holds a key, the key sets are
            // different, so Equal becomes false.
            if (_previousEnded || _currentEnded) { Equal = _previousEnded && _currentEnded; Finished = true; return 1; }
            if (!_previousKey!.AsSpan().SequenceEqual(_currentKey!)) { Equal = false; Finished = true; return 1; }
            _lastPrevious = _previousKey; _lastCurrent = _currentKey; _previousKey = _currentKey = null;
            return 1;
        }
    }
    sealed class MetadataWork : IAnalysisScratchOwned, IDisposable
    {
        internal AnalysisScratchWorkspace Workspace = null!;
        internal AnalysisSortedIndexReader Previous = null!, Current = null!;
        /// <summary>
        /// Closes the readers before the workspace they were opened in.
        /// </summary>
        public void Dispose() => CloseAll(Current, Previous, Workspace);
    }
    internal sealed class QueryState(State source) : IAnalysisScratchOwned, IDisposable
    {
        internal AnalysisScratchWorkspace Workspace = null!;
        internal AnalysisIndexedFilter PreviousFilter = null!, CurrentFilter = null!;
        internal AnalysisSortedIndexReader Order = null!, Positions = null!;
        internal ulong Definite, Unknown;
        AnalysisScratchArena? _arena;
        AnalysisScratchVector? _writer;
        AnalysisScratchVectorCheckpoint? _input;
        Exception? _closeFailure;
        bool _disposed;
        /// <summary>
        /// Builds a second handle that shares the same source, retains Order and Positions
        /// (Positions may be null), and copies the counts. It does not take the workspace or
        /// filters. If retaining Positions fails, the already retained Order is released before
        /// rethrowing.
        /// </summary>
        internal QueryState Retain()
        {
            var order = Order.Retain();
            AnalysisSortedIndexReader? positions = null;
            try { positions = Positions?.Retain(); return new(source) { Order = order, Positions = positions!, Definite = Definite, Unknown = Unknown }; }
            catch { try { positions?.Dispose(); } finally { order.Dispose(); } throw; }
        }
        /// <summary>
        /// The arena goes into the vector, and the field is cleared so that Dispose closes the
        /// vector but not the arena a second time.
        /// </summary>
        internal void Initialize() { Workspace = source.Current.Graph.BorrowWorkspace(); _arena = Workspace.CreateArena(); _writer = new(_arena, 20_000_000, 2_029_758, true); _arena = null; }
        /// <summary>
        /// Each record is the 8-byte little-endian row id followed by the key bytes. Entries
        /// decodes this same layout.
        /// </summary>
        internal void Append(AnalysisSortEntry entry, CancellationToken token) { var value = new byte[8 + entry.Key.Length]; BinaryPrimitives.WriteUInt64LittleEndian(value, entry.Value); entry.Key.CopyTo(value, 8); _writer!.Append(value, token); }
        /// <summary>
        /// Must run after every Append and before Entries. The committed checkpoint becomes the
        /// readable input, and the writer is released.
        /// </summary>
        internal void Seal(CancellationToken token) { _writer!.Flush(token); _input = _writer.CaptureCommitted(); _writer.Dispose(); _writer = null; }
        /// <summary>
        /// The fields are cleared before closing so that Dispose cannot close these objects again.
        /// A close failure is saved so that Dispose rethrows it together with any later failure.
        /// </summary>
        internal void CloseBuildInputs() { var previous = PreviousFilter; var current = CurrentFilter; var input = _input; var workspace = Workspace; PreviousFilter = CurrentFilter = null!; _input = null; Workspace = null!; try { AnalysisIndexedComparison.CloseAll(previous, current, input, workspace); } catch (Exception exception) { _closeFailure = exception; throw; } }
        internal IEnumerable<AnalysisSortInput> Entries(CancellationToken token)
        {
            for (ulong id = 1; id <= _input!.Count; id++)
            {
                token.ThrowIfCancellationRequested();
                var value = _input.Read(id, token);
                // A stored record holds at least the 8-byte id plus one key byte, so a shorter
                // record means the scratch data is corrupt.
                if (value.Length <= 8) throw AnalysisIndexedGraph.Invalid();
                yield return new(new AnalysisSortEntry(value.AsSpan(8).ToArray(), BinaryPrimitives.ReadUInt64LittleEndian(value)), checked(value.Length + 64));
            }
        }
        /// <summary>
        /// Order ids start at 1, so row offset + n is read at id offset + n + 1. The rows' encoded
        /// costs are capped at 262,144 bytes per page. For example, with 200,000 bytes already
        /// taken, a 70,000-byte row stops the page early and is left for the next request.
        /// </summary>
        internal AnalysisDatasetPage<AnalysisIndexedComparisonRow> Page(ulong offset, int maximum, CancellationToken token)
        {
            if (offset > Order.Count || maximum is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(offset));
            var rows = ImmutableArray.CreateBuilder<AnalysisIndexedComparisonRow>();
            long payload = 0;
            while (offset + (ulong)rows.Count < Order.Count && rows.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                var row = source.ReadRow(Order.Read(offset + (ulong)rows.Count + 1, token).Value, token, out var cost);
                // A single row larger than the whole budget could never fit on any page, so it
                // throws instead of returning an empty page forever.
                if (cost > 262_144) throw new IOException("A comparison scalar row exceeds the bounded page payload.");
                if (cost > 262_144 - payload) break;
                rows.Add(row); payload += cost;
            }
            return new(offset, Order.Count, rows.ToImmutable());
        }
        internal AnalysisDatasetPage<AnalysisIndexedComparisonRow> PreviousPage(ulong before, int maximum, CancellationToken token) => RowsBefore(source, Order, before, maximum, token);
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Exception? failure = _closeFailure;
            try { CloseAll(Positions, Order, PreviousFilter, CurrentFilter, _input, _writer, _arena, Workspace); }
            catch (Exception exception) { failure = failure == null ? exception : new AggregateException(failure, exception); }
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
    sealed class QueryWork(State source, AnalysisIndexedFilter before, AnalysisIndexedFilter now, AnalysisComparisonView view, QueryState output)
    {
        AnalysisTruth _sideTruth;
        byte[]? _pathKey;
        readonly Dictionary<string, StorageFact> _facts = new(StringComparer.Ordinal);
        /// <summary>
        /// Yields two kinds of item. Items with a null entry only report work cost, and items with
        /// an entry are matches to be sorted. For Both, only the side the row currently has is
        /// evaluated: current if it exists, otherwise previous.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> Steps(CancellationToken token)
        {
            for (ulong id = 1; id <= source.Rows.Count; id++)
            {
                token.ThrowIfCancellationRequested(); var row = source.ReadRow(id, token, out var cost); yield return new(null, checked((int)cost));
                if (!AnalysisComparisonProjection.InCohort(row.Change, view.Cohort)) continue;
                var previous = AnalysisTruth.Unknown; var current = AnalysisTruth.Unknown;
                var evaluatePrevious = view.QuerySide is AnalysisComparisonSide.Previous or AnalysisComparisonSide.Either || view.QuerySide == AnalysisComparisonSide.Both && row.Current is null;
                var evaluateCurrent = view.QuerySide is AnalysisComparisonSide.Current or AnalysisComparisonSide.Either || view.QuerySide == AnalysisComparisonSide.Both && row.Current is not null;
                if (evaluatePrevious && row.Previous is { } oldSide)
                {
                    foreach (var step in Evaluate(row, oldSide, source.Previous, before, token))
                        yield return step;
                    previous = _sideTruth;
                }
                if (evaluateCurrent && row.Current is { } currentSide)
                {
                    foreach (var step in Evaluate(row, currentSide, source.Current, now, token))
                        yield return step;
                    current = _sideTruth;
                }
                // Under Either, a missing side counts as False, so an Unknown from one side alone
                // cannot be overruled by a side that does not exist.
                var match = view.QuerySide switch { AnalysisComparisonSide.Current => current, AnalysisComparisonSide.Previous => previous, AnalysisComparisonSide.Either => AnalysisFilter.Or(row.Previous is null ? AnalysisTruth.False : previous, row.Current is null ? AnalysisTruth.False : current), _ => row.Current is null ? previous : current };
                if (match == AnalysisTruth.True) output.Definite++; else if (match == AnalysisTruth.Unknown) output.Unknown++;
                // With ShowUnknown, only rows whose result is Unknown are kept. Otherwise only
                // definite matches are kept, but both counts are still taken.
                if (match == (view.ShowUnknown ? AnalysisTruth.Unknown : AnalysisTruth.True))
                {
                    byte[] key;
                    // Path hands back its key through _pathKey because an iterator cannot return a
                    // value. The field is cleared right away so the next row cannot reuse a stale
                    // key.
                    if (view.Order == AnalysisComparisonOrder.Path) { foreach (var step in Path(row, token)) yield return step; key = _pathKey!; _pathKey = null; }
                    else key = NumericKey(row, view.Order);
                    yield return new(new AnalysisSortEntry(key, id), checked(key.Length + 64));
                }
            }
        }
        /// <summary>
        /// Sets _sideTruth to the OR of the filter results over each observed path of the entity,
        /// and stops at the first True. The result reaches the caller only through the field once
        /// the loop has been fully enumerated.
        /// </summary>
        IEnumerable<AnalysisSortInput> Evaluate(AnalysisIndexedComparisonRow row, AnalysisComparisonAccountingEntity entity, AnalysisComparisonEntities.State side, AnalysisIndexedFilter filter, CancellationToken token)
        {
            _sideTruth = AnalysisTruth.False;
            for (ulong member = 0; member < entity.ObservedPaths; member++)
            {
                token.ThrowIfCancellationRequested(); var node = side.Graph.ReadPathRow(side.MemberPathRow(entity.Id, member, token), token); yield return new(null, checked((int)AnalysisIndexedFilter.Cost(node)));
                AnalysisObject? obj = null;
                if (node.ObjectId is { } objectId)
                {
                    var objects = side.Graph.Find(1, AnalysisGraphKeys.Text(objectId), false, token);
                    // The object id must resolve to exactly one entry in index 1. Zero or several
                    // matches mean the graph is inconsistent.
                    if (objects.Count != 1) throw AnalysisIndexedGraph.Invalid();
                    obj = side.Graph.ReadObject(side.Graph.ReadIndex(1, objects.First, token).Value, token);
                    yield return new(null, checked(1024 + obj.Id.Length * 2 + (obj.VerifiedIdentity?.Length ?? 0) * 2 + (obj.VersionEvidence?.Length ?? 0) * 2));
                }
                var allocation = AnalysisMeasurement.Missing(MeasurementState.Unsupported);
                if (filter.NeedsAllocation && (node.Kind == AnalysisKind.Directory || obj is not null))
                {
                    _facts.Clear(); long factBytes = 0;
                    // Facts are looked up by object id for files and by node id for directories.
                    var facts = side.Graph.Find(3, AnalysisGraphKeys.FactOwner(node.Kind == AnalysisKind.Directory ? null : obj!.Id, node.Kind == AnalysisKind.Directory ? node.Id : (ulong?)null), false, token);
                    for (ulong streamed = 0; streamed < facts.Count; streamed++)
                    {
                        token.ThrowIfCancellationRequested(); var fact = side.Graph.ReadFact(side.Graph.ReadIndex(3, facts.First + streamed, token).Value, token); var cost = FactCost(fact);
                        // Repeated facts for the same component must agree on basis, measurement,
                        // method and includes (with includes compared regardless of order). Only
                        // distinct components count toward the limits of 256 facts and 2,097,152
                        // bytes.
                        if (_facts.TryGetValue(fact.ComponentId, out var existing))
                        { if (existing.BasisId != fact.BasisId || existing.Measurement != fact.Measurement || existing.Method != fact.Method || !existing.Includes.Order(StringComparer.Ordinal).SequenceEqual(fact.Includes.Order(StringComparer.Ordinal), StringComparer.Ordinal)) throw AnalysisIndexedGraph.Invalid(); }
                        else { if (_facts.Count >= 256 || cost > 2_097_152 - factBytes) throw new IOException("The comparison allocation-predicate buffer limit was reached. Keep the applied view and narrow the query."); _facts.Add(fact.ComponentId, fact); factBytes += cost; }
                        yield return new(null, cost);
                    }
                    allocation = AnalysisAggregate.CompatibleAllocation(_facts.Values); _facts.Clear();
                }
                filter.Begin(node);
                while (filter.Walking) { token.ThrowIfCancellationRequested(); yield return new(null, checked((int)filter.Walk(side.Graph, token))); }
                // For the unique-size and on-disk metrics, a known value whose identity cannot be
                // confirmed is treated as Unsupported, so it cannot count as a definite match.
                var protectedMissing = view.Metric is AnalysisMetric.UniqueFileSize or AnalysisMetric.OnDisk && entity.Value.IsKnown && (node.Kind == AnalysisKind.Directory ? node.ObservedIdentity is null : obj?.VerifiedIdentity is null);
                var state = protectedMissing ? MeasurementState.Unsupported : entity.Value.State;
                var times = node.Times;
                // When there is no object but timestamps were recorded, a placeholder object
                // carries only the modified time, so time predicates can still be evaluated.
                obj ??= times is null ? null : new("recorded-metadata", null, AnalysisMeasurement.Missing(MeasurementState.Unsupported), AnalysisMeasurement.Missing(MeasurementState.Unsupported), times.ModifiedUtc, null, times.ModifiedPrecisionTicks);
                _sideTruth = AnalysisFilter.Or(_sideTruth, filter.EvaluateComparison(obj, allocation, state, entity.Fresh, Change(row.Change), row.Delta));
                yield return new(null, checked((int)filter.EvaluationBytes));
                if (_sideTruth == AnalysisTruth.True) yield break;
                obj = null;
            }
        }
        /// <summary>
        /// Builds the displayed path of the current side, or of the previous side if the row was
        /// removed, by walking parent links from member 0. The walk stops at the root node, whose
        /// own name is replaced by the root's locator prefix. A change of root or a depth over 257
        /// means a broken graph.
        /// </summary>
        IEnumerable<AnalysisSortInput> Path(AnalysisIndexedComparisonRow row, CancellationToken token)
        {
            var side = row.Current is null ? source.Previous : source.Current; var entity = row.Current ?? row.Previous!;
            var node = side.Graph.ReadPathRow(side.MemberPathRow(entity.Id, 0, token), token);
            int depth = 0, characters = 0; var root = node.RootId; var parts = new List<string>();
            for (;;)
            {
                token.ThrowIfCancellationRequested(); yield return new(null, checked((int)AnalysisIndexedFilter.Cost(node)));
                if (node.RootId != root || ++depth > 257) throw AnalysisIndexedGraph.Invalid();
                if (node.ParentId == 0) break;
                var name = AnalysisNames.DisplayName(node, int.MaxValue); characters = checked(characters + name.Length + 1); if (characters > 65_563) throw PathLimit(); parts.Add(name); node = side.Graph.ReadPath(node.ParentId, token);
            }
            var binding = side.Graph.Header.Roots.Single(r => r.Id == root); var sep = binding.NameRules == AnalysisNameRules.Windows ? "\\" : "/"; var prefix = AnalysisNames.Display(binding.CanonicalLocator, int.MaxValue, false); parts.Reverse();
            // A separator is added only when there are parts and the prefix does not already end
            // with one, so a root such as "/" does not become "//".
            var display = prefix + (parts.Count == 0 || prefix.EndsWith(sep, StringComparison.Ordinal) ? "" : sep) + string.Join(sep, parts);
            if (display.Length > 65_563 || display.Contains('\0')) throw PathLimit();
            // UTF-16 code units are written big-endian so that byte order matches ordinal
            // character order. Two zero bytes separate the text from the big-endian row id.
            // Because NUL is rejected, "a" gives 00 61 00 00 followed by the id and sorts before
            // "ab", whose bytes continue 00 62. The row id only breaks ties.
            var key = new byte[display.Length * 2 + 10]; for (var i = 0; i < display.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(key.AsSpan(i * 2), display[i]); BinaryPrimitives.WriteUInt64BigEndian(key.AsSpan(^8), row.Id); _pathKey = key;
        }
        static IOException PathLimit() => new("A displayed comparison path exceeds the bounded exact ordering key. Keep the applied view or choose another order; paths were not truncated for ranking.");
        /// <summary>
        /// Under ascending byte order, the first byte puts missing values last. The inverted
        /// magnitude puts larger magnitudes first, for example 5 before 3 because MaxValue−5 &lt;
        /// MaxValue−3, and the trailing row id breaks ties.
        /// </summary>
        static byte[] NumericKey(AnalysisIndexedComparisonRow row, AnalysisComparisonOrder order)
        {
            // For non-negative doubles the IEEE bit patterns grow with the value, so subtracting
            // the bits of |value| from ulong.MaxValue gives a descending order.
            if (order == AnalysisComparisonOrder.RelativeChange) { var value = row.RelativePercent; var key = new byte[17]; key[0] = (byte)(!value.HasValue ? 1 : 0); BinaryPrimitives.WriteUInt64BigEndian(key.AsSpan(1), ulong.MaxValue - BitConverter.DoubleToUInt64Bits(Math.Abs(value ?? 0))); BinaryPrimitives.WriteUInt64BigEndian(key.AsSpan(^8), row.Id); return key; }
            else { var key = new byte[25]; var useCurrent = order == AnalysisComparisonOrder.CurrentAmount; key[0] = (byte)(useCurrent && row.Current?.Value.IsKnown != true ? 1 : 0); var magnitude = useCurrent ? row.Current?.Value.Value ?? 0 : row.Delta?.Magnitude ?? 0; BinaryPrimitives.WriteUInt128BigEndian(key.AsSpan(1), UInt128.MaxValue - magnitude); BinaryPrimitives.WriteUInt64BigEndian(key.AsSpan(^8), row.Id); return key; }
        }
        /// <summary>
        /// The three named cases get hyphenated filter tokens, and every other change uses its enum
        /// name in lower case.
        /// </summary>
        static string Change(AnalysisChange change) => change switch { AnalysisChange.MetadataChanged => "metadata-changed", AnalysisChange.NoObservedMetadataChange => "unchanged", AnalysisChange.PreviouslyUnknown => "previously-unknown", _ => change.ToString().ToLowerInvariant() };
    }
    sealed record RowData(ulong Previous, ulong Current, AnalysisChange Change, AnalysisComparisonEvidence Evidence, AnalysisDelta? Delta, byte Reason);
}

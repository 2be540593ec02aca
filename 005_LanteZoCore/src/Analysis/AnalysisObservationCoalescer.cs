/*
 * Rebuilds a raw observation capture into an indexed graph, merging captured file records that
 * share an identity key into one canonical object per key. BuildAsync streams the raw issue table
 * into the graph and external-sorts the file records by identity. It coalesces each identity group
 * while emitting a path-to-representative mapping, then re-sorts the canonical records by path id
 * and appends them as objects and facts. Paths are then rewritten to point at their representative
 * object, the remaining facts are copied and the graph is sealed under an updated header. Every
 * scratch structure is parked in an Ownership instance, so whatever is still held when the method
 * exits goes to ReleaseScratchAsync along with the raw input.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

internal static class AnalysisObservationCoalescer
{
    /// <summary>
    /// Raw tables are addressed by number: 0 holds paths, 1 captured file records, 2 standalone
    /// facts and 3 issues; rows are 1-based. The steps must run in this order, because path
    /// rewriting reads the mapping produced while coalescing, and that mapping is released before
    /// the facts are copied.
    /// </summary>
    internal static async Task<AnalysisIndexedGraphRevision> BuildAsync(AnalysisIndexedGraphHeader header, AnalysisScratchCompositeRevision raw,
        AnalysisScratchWorkspace workspace, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
    {
        // Ownership takes the raw revision from the start, so raw is released with the scratch
        // state even if graph creation fails.
        Ownership owned = new(raw);
        AnalysisIndexedGraphRevision? result = null;
        try
        {
            AnalysisIndexedGraph graph = await AnalysisIo.Run(io, device, _ =>
            {
                AnalysisScratchArena arena = workspace.CreateArena();
                try
                {
                    // If the graph constructor throws, the arena has no owner yet, so it is
                    // disposed here before rethrowing.
                    return new AnalysisIndexedGraph(arena, header);
                }
                catch
                {
                    arena.Dispose();
                    throw;
                }
            }, cancellation).ConfigureAwait(false);
            owned.Graph = graph;
            // Totals start from the header's counts and are only ever incremented, so the
            // replacement header carries both old and newly found issues.
            Dictionary<MeasurementState, ulong> issues = header.IssueTotals.ToDictionary();
            Dictionary<AnalysisBoundaryKind, ulong> boundaries = header.BoundaryTotals.ToDictionary();
            ulong staleEvents = header.StaleEvidence?.Events ?? 0;
            HashSet<string> staleRoots = (header.StaleEvidence?.RootIds ?? []).ToHashSet(StringComparer.Ordinal);
            // Counts issues already placed in the graph; the raw issue copy below adds to it too,
            // so newly raised issues share the same 10,000 cap.
            ulong sampled = 0;
            // Starts true when the header already reports any Changed issue, so an earlier change
            // still downgrades freshness.
            bool changed = header.IssueTotals.GetValueOrDefault(MeasurementState.Changed) != 0;
            // Records one issue found during coalescing: it bumps the per-state and per-boundary
            // totals with overflow checks. For stale issues it decodes the path row to learn its
            // root id.
            void Issue(string code, ulong node, MeasurementState state, CancellationToken token)
            {
                issues[state] = checked(issues.GetValueOrDefault(state) + 1);
                if (AnalysisCoverage.BoundaryKind(code) is { } boundary)
                {
                    boundaries[boundary] = checked(boundaries.GetValueOrDefault(boundary) + 1);
                }

                if (AnalysisCoverage.IsStaleIssue(code, state))
                {
                    staleEvents = checked(staleEvents + 1);
                    // The node argument is a path id, used here as the row number in path table 0.
                    staleRoots.Add(AnalysisIndexedPathCodec.Decode(raw.Read(0, node, token), node, header.Roots).Node.RootId);
                }

                // Totals are always updated, but the issue itself is stored only while fewer than
                // 10,000 are sampled.
                if (sampled < 10_000)
                {
                    graph.AppendIssue(new AnalysisIssue(code, node, state), token);
                    sampled++;
                }
            }
            // Copies raw issues from table 3 unchanged; the cap is not checked here.
            await CopyAsync(3, (bytes, token) =>
            {
                graph.AppendIssue(AnalysisIndexedValueCodec.DecodeIssue(bytes), token);
                sampled++;
            }, raw, io, device, cancellation).ConfigureAwait(false);

            // Lazily yields each captured file's identity sort key paired with its row, so the
            // external sort can consume table 1 without loading it whole.
            IEnumerable<AnalysisSortInput> Pairs()
            {
                ulong count = raw.Count(1);
                for (ulong row = 1; row <= count; row++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    byte[] key = AnalysisCapturedFileCodec.SortKey(raw.Read(1, row, cancellation));
                    yield return new AnalysisSortInput(new AnalysisSortEntry(key, row), key.Length);
                }
            }

            // The enumerator is disposed after sorting, so the lazy iterator is not left suspended
            // if BuildSparseAsync stops early.
            using (IEnumerator<AnalysisSortInput> source = Pairs().GetEnumerator())
            {
                owned.Identities = await AnalysisExternalSort.BuildSparseAsync(workspace, io, device, source, cancellation).ConfigureAwait(false);
            }
            owned.IdentityReader = await AnalysisIo.Run(io, device, _ => owned.Identities!.Acquire(), cancellation).ConfigureAwait(false);
            owned.Canonical = await AnalysisIo.Run(io, device, _ =>
            {
                AnalysisScratchArena arena = workspace.CreateArena();
                try
                {
                    return new AnalysisScratchVector(arena, 10_000_000, 2_029_758, true);
                }
                catch
                {
                    arena.Dispose();
                    throw;
                }
            }, cancellation).ConfigureAwait(false);

            // Walks the identity-sorted records. Consecutive records with equal keys form one
            // group represented by the first record. Each group is flushed to Canonical, and a
            // mapping entry from every path id to the group's first path id is yielded. Example:
            // paths 5, 9 and 12 with one key yield 5→5, 9→5 and 12→5.
            IEnumerable<AnalysisSortInput> IdentityPairs()
            {
                AnalysisCapturedFile? first = null;
                byte[]? firstKey = null;
                StorageFact? extra = null;
                ImmutableArray<string> includes = ImmutableArray<string>.Empty;
                bool logicalChanged = false, allocationChanged = false, linksChanged = false, extraChanged = false;
                ulong pendingPath = 0;
                // Flushes the current group, if any, as one canonical record that keeps the first
                // record's data. Any measurement that differed inside the group is replaced by a
                // Missing(Changed) value.
                void AppendCanonical()
                {
                    if (first is null)
                    {
                        return;
                    }

                    AnalysisObject coalescedObject = first.Object with { LogicalLength = logicalChanged ? AnalysisMeasurement.Missing(MeasurementState.Changed) : first.Object.LogicalLength, LinkCount = linksChanged ? AnalysisMeasurement.Missing(MeasurementState.Changed) : first.Object.LinkCount };
                    // A logical change also invalidates the allocation measurement, since both are
                    // tied to the same content.
                    StorageFact coalescedFact = first.Fact with { Includes = includes, Measurement = logicalChanged || allocationChanged ? AnalysisMeasurement.Missing(MeasurementState.Changed) : first.Fact.Measurement };
                    // Extra data keeps its value unless it changed or the logical content changed;
                    // with no extra at all it stays null.
                    StorageFact? coalescedExtra = extra is null || !(extraChanged || logicalChanged) ? extra : extra with { Measurement = AnalysisMeasurement.Missing(MeasurementState.Changed) };
                    owned.Canonical!.Append(AnalysisCapturedFileCodec.Encode(first with { Object = coalescedObject, Fact = coalescedFact, Extra = coalescedExtra }), cancellation);
                    // Logical change takes precedence: the allocation issue is raised only when
                    // the logical data stayed the same. Link-count and extra issues are
                    // independent of both.
                    if (logicalChanged)
                    {
                        Issue("changed-during-observation", first.PathId, MeasurementState.Changed, cancellation);
                    }
                    else if (allocationChanged)
                    {
                        Issue("allocation-changed-during-observation", first.PathId, MeasurementState.Changed, cancellation);
                    }
                    if (linksChanged)
                    {
                        Issue("link-count-changed-during-observation", first.PathId, MeasurementState.Changed, cancellation);
                    }
                    if (extraChanged)
                    {
                        Issue("extra-data-changed-during-observation", first.PathId, MeasurementState.Changed, cancellation);
                    }
                    // Also counts measurements already marked Changed on the first record, not
                    // only differences found inside the group.
                    changed |= logicalChanged || allocationChanged || linksChanged || coalescedObject.LogicalLength.State == MeasurementState.Changed || coalescedObject.LinkCount.State == MeasurementState.Changed || coalescedFact.Measurement.State == MeasurementState.Changed || coalescedExtra?.Measurement.State == MeasurementState.Changed;
                }

                for (ulong identityRow = 1; identityRow <= owned.IdentityReader.Count; identityRow++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    AnalysisSortEntry sortedIdentity = owned.IdentityReader.Read(identityRow, cancellation);
                    // A sorted entry pointing past the end of table 1 means the index does not
                    // match the raw data.
                    if (sortedIdentity.Value > raw.Count(1))
                    {
                        throw AnalysisIndexedGraph.Invalid();
                    }

                    AnalysisCapturedFile captured = AnalysisCapturedFileCodec.DecodeSortKey(sortedIdentity.Key, out byte[] key);
                    // Sort keys are compared byte-wise, so only an exactly equal identity key
                    // continues the current group.
                    if (firstKey is null || !firstKey.AsSpan().SequenceEqual(key))
                    {
                        AppendCanonical();
                        // pendingPath resets to 0 so the new group's first record passes the
                        // increasing-path check below.
                        firstKey = key; first = captured; pendingPath = 0; extra = captured.Extra; includes = captured.Fact.Includes;
                        logicalChanged = allocationChanged = linksChanged = extraChanged = false;
                    }
                    // Within a group, path ids must strictly increase and the verified identity,
                    // basis, component and method must match the first record; otherwise the
                    // capture is rejected as invalid.
                    if (captured.PathId <= pendingPath || first is null || captured.Object.VerifiedIdentity != first.Object.VerifiedIdentity ||
                        captured.Fact.BasisId != first.Fact.BasisId || captured.Fact.ComponentId != first.Fact.ComponentId || captured.Fact.Method != first.Fact.Method)
                    {
                        throw AnalysisIndexedGraph.Invalid();
                    }
                    pendingPath = captured.PathId;

                    // Any difference in version evidence, logical length, modification time or its
                    // precision marks the group's content as changed.
                    logicalChanged |= captured.Object.VersionEvidence != first.Object.VersionEvidence || captured.Object.LogicalLength != first.Object.LogicalLength ||
                        captured.Object.ModifiedUtc != first.Object.ModifiedUtc || captured.Object.ModifiedPrecisionTicks != first.Object.ModifiedPrecisionTicks;
                    allocationChanged |= captured.Fact.Measurement != first.Fact.Measurement;
                    linksChanged |= captured.Object.LinkCount != first.Object.LinkCount;
                    if (captured.Extra is { } nextExtra)
                    {
                        // Extra data counts as changed if it appears after being absent, or if its
                        // component, basis, method or measurement differs from the group's extra.
                        extraChanged |= extra is null || nextExtra.ComponentId != extra.ComponentId || nextExtra.BasisId != extra.BasisId || nextExtra.Method != extra.Method || nextExtra.Measurement != extra.Measurement;
                        // The first extra seen in a group is rebound to the group's first object
                        // id.
                        extra ??= nextExtra with { ObjectId = first!.Object.Id };
                        // A component is added to the merged includes only when this record
                        // includes it and the list lacks it, so includes never holds duplicates.
                        if (captured.Fact.Includes.Contains(nextExtra.ComponentId) && !includes.Contains(nextExtra.ComponentId))
                        {
                            includes = includes.Add(nextExtra.ComponentId);
                        }
                    }
                    else
                    {
                        extraChanged |= extra is not null;
                    }
                    // Big-endian encoding makes the byte-wise key order match numeric path id
                    // order, which path rewriting relies on.
                    byte[] mapKey = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(mapKey, captured.PathId);
                    yield return new AnalysisSortInput(new AnalysisSortEntry(mapKey, first.PathId), sortedIdentity.Key.Length);
                }
                // Flushes the last group, which no later key change would trigger.
                AppendCanonical();
            }

            using (IEnumerator<AnalysisSortInput> source = IdentityPairs().GetEnumerator())
            {
                owned.Mapping = await AnalysisExternalSort.BuildSparseAsync(workspace, io, device, source, cancellation).ConfigureAwait(false);
            }
            // Identities are no longer needed once mapping is built; each field is set to null
            // after release so Ownership does not dispose it again.
            await AnalysisIo.ReleaseScratchAsync(io, device, owned.IdentityReader).ConfigureAwait(false);
            owned.IdentityReader = null;
            await AnalysisIo.ReleaseScratchAsync(io, device, owned.Identities).ConfigureAwait(false);
            owned.Identities = null;
            owned.MapReader = await AnalysisIo.Run(io, device, _ => owned.Mapping!.Acquire(), cancellation).ConfigureAwait(false);
            // Flushing before capturing the committed view ensures every appended canonical record
            // is visible to the reader.
            owned.CanonicalReader = await AnalysisIo.Run(io, device, token =>
            {
                owned.Canonical!.Flush(token);
                return owned.Canonical.CaptureCommitted();
            }, cancellation).ConfigureAwait(false);
            // Keys each canonical record by its 8-byte big-endian path id followed by its
            // encoding, so sorting orders objects by representative path id.
            IEnumerable<AnalysisSortInput> CanonicalPairs()
            {
                for (ulong row = 1; row <= owned.CanonicalReader!.Count; row++)
                {
                    byte[] value = owned.CanonicalReader.Read(row, cancellation);
                    AnalysisCapturedFile captured = AnalysisCapturedFileCodec.Decode(value);
                    byte[] key = new byte[checked(8 + value.Length)];
                    BinaryPrimitives.WriteUInt64BigEndian(key, captured.PathId);
                    value.CopyTo(key, 8);
                    yield return new AnalysisSortInput(new AnalysisSortEntry(key, row), key.Length);
                }
            }
            using (IEnumerator<AnalysisSortInput> source = CanonicalPairs().GetEnumerator())
            {
                owned.CanonicalIndex = await AnalysisExternalSort.BuildSparseAsync(workspace, io, device, source, cancellation).ConfigureAwait(false);
            }
            // Canonical storage is released as soon as it is indexed, since the sorted index holds
            // the full records in its keys.
            await AnalysisIo.Run(io, device, _ => { owned.CanonicalReader!.Dispose(); return true; }, cancellation).ConfigureAwait(false);
            owned.CanonicalReader = null;
            await AnalysisIo.Run(io, device, _ => { owned.Canonical!.Dispose(); return true; }, cancellation).ConfigureAwait(false);
            owned.Canonical = null;
            owned.CanonicalIndexReader = await AnalysisIo.Run(io, device, _ => owned.CanonicalIndex!.Acquire(), cancellation).ConfigureAwait(false);
            // previousCanonical starts at 0 so the first path id passes the strictly increasing
            // check.
            ulong nextCanonical = 1, previousCanonical = 0;
            while (nextCanonical <= owned.CanonicalIndexReader.Count)
            {
                await AnalysisIo.Run(io, device, token =>
                {
                    int writes = 0, bytes = 0;
                    // Each scheduled I/O batch handles up to 512 entries, stopping once 262,144
                    // bytes are reached; the check runs before each read, so one entry can push a
                    // batch past the limit.
                    while (nextCanonical <= owned.CanonicalIndexReader!.Count && writes < 512 && bytes < 262_144)
                    {
                        AnalysisSortEntry sorted = owned.CanonicalIndexReader.Read(nextCanonical++, token);
                        if (sorted.Key.Length <= 8)
                        {
                            throw AnalysisIndexedGraph.Invalid();
                        }

                        AnalysisCapturedFile captured = AnalysisCapturedFileCodec.Decode(sorted.Key.AsSpan(8));
                        // The path id prefix must match the decoded record and rise strictly, so
                        // each representative yields exactly one object.
                        if (captured.PathId <= previousCanonical || captured.PathId != BinaryPrimitives.ReadUInt64BigEndian(sorted.Key))
                        {
                            throw AnalysisIndexedGraph.Invalid();
                        }

                        previousCanonical = captured.PathId;
                        // The object id derives from the representative path id; its facts reuse
                        // it with an "f" prefix and the extra fact with an "e" prefix.
                        string objectId = AnalysisObservationCapture.Id('o', captured.PathId);
                        owned.Graph.AppendObject(captured.Object with { Id = objectId }, token);
                        owned.Graph.AppendFact(captured.Fact with { Id = "f" + objectId, ObjectId = objectId }, token);
                        if (captured.Extra is { } recovered)
                        {
                            owned.Graph.AppendFact(recovered with { Id = "e" + objectId, ObjectId = objectId }, token);
                        }
                        writes++; bytes += sorted.Key.Length;
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            await AnalysisIo.ReleaseScratchAsync(io, device, owned.CanonicalIndexReader).ConfigureAwait(false);
            owned.CanonicalIndexReader = null;
            await AnalysisIo.ReleaseScratchAsync(io, device, owned.CanonicalIndex).ConfigureAwait(false);
            owned.CanonicalIndex = null;

            // Cursor into the path-to-representative mapping, consumed in step with file paths in
            // table 0.
            ulong map = 1;
            await CopyAsync(0, (bytes, token) =>
            {
                if (bytes.Length < 12)
                {
                    throw AnalysisIndexedGraph.Invalid();
                }

                // Reads the path id as a little-endian value at byte 4, which is why rows shorter
                // than 12 bytes are rejected.
                ulong offset = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(4));
                AnalysisNode node = AnalysisIndexedPathCodec.Decode(bytes, offset, header.Roots).Node;
                if (node.Kind == AnalysisKind.File)
                {
                    // File paths must appear in table 0 in the same ascending path id order as the
                    // mapping. Each file takes the next entry, and running out of entries is
                    // invalid.
                    if (map > owned.MapReader.Count)
                    {
                        throw AnalysisIndexedGraph.Invalid();
                    }

                    AnalysisSortEntry mapping = owned.MapReader.Read(map++, token);
                    // The entry must be for this path id and point at a representative no later
                    // than it. The node must still carry its placeholder 'p' id before that id is
                    // swapped for the representative's 'o' id.
                    if (mapping.Key.Length != 8 || BinaryPrimitives.ReadUInt64BigEndian(mapping.Key) != offset || mapping.Value > offset ||
                        node.ObjectId != AnalysisObservationCapture.Id('p', offset))
                    {
                        throw AnalysisIndexedGraph.Invalid();
                    }

                    node = node with { ObjectId = AnalysisObservationCapture.Id('o', mapping.Value) };
                }
                owned.Graph!.AppendPath(node, token);
            }, raw, io, device, cancellation).ConfigureAwait(false);
            // Every mapping entry must have been consumed by exactly one file path.
            if (map != owned.MapReader.Count + 1)
            {
                throw AnalysisIndexedGraph.Invalid();
            }
            await AnalysisIo.ReleaseScratchAsync(io, device, owned.MapReader).ConfigureAwait(false);
            owned.MapReader = null;
            await AnalysisIo.ReleaseScratchAsync(io, device, owned.Mapping).ConfigureAwait(false);
            owned.Mapping = null;

            // Remaining facts are copied unchanged, but any Changed measurement among them still
            // marks the graph as changed.
            await CopyAsync(2, (bytes, token) =>
            {
                StorageFact fact = AnalysisIndexedValueCodec.DecodeFact(bytes);
                changed |= fact.Measurement.State == MeasurementState.Changed;
                owned.Graph!.AppendFact(fact, token);
            }, raw, io, device, cancellation).ConfigureAwait(false);

            // Freshness drops only from Complete to PossiblyStale; other values are kept. Stale
            // roots are written sorted ordinally and the Unlocated flag is carried over.
            AnalysisIndexedGraphHeader replacement = header with
            {
                Freshness = changed && header.Freshness == AnalysisFreshness.Complete ? AnalysisFreshness.PossiblyStale : header.Freshness,
                IssueTotals = issues.ToImmutableDictionary(), BoundaryTotals = boundaries.ToImmutableDictionary(),
                StaleEvidence = new AnalysisStaleEvidence(staleEvents, [.. staleRoots.Order(StringComparer.Ordinal)], header.StaleEvidence?.Unlocated ?? false)
            };
            result = await owned.Graph.SealAsync(workspace, io, device, replacement, cancellation).ConfigureAwait(false);
            return result;
        }
        finally
        {
            // If releasing scratch state fails after sealing succeeded, the sealed result is
            // released too before the failure propagates.
            try { await AnalysisIo.ReleaseScratchAsync(io, device, owned).ConfigureAwait(false); }
            catch { if (result is not null) { await AnalysisIo.ReleaseScratchAsync(io, device, result).ConfigureAwait(false); } throw; }
        }
    }

    /// <summary>
    /// Feeds every row of one raw table to consume, in row order and in batches of at most 512 rows
    /// or about 262,144 bytes per scheduled I/O call. The next cursor is captured, so each batch
    /// resumes where the last stopped.
    /// </summary>
    private static async Task CopyAsync(int table, Action<byte[], CancellationToken> consume, AnalysisScratchCompositeRevision raw,
        DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
    {
        ulong next = 1, count = raw.Count(table);
        while (next <= count)
        {
            await AnalysisIo.Run(io, device, token =>
            {
                int writes = 0, bytes = 0;
                while (next <= count && writes < 512 && bytes < 262_144)
                {
                    token.ThrowIfCancellationRequested();
                    byte[] value = raw.Read(table, next++, token);
                    consume(value, token);
                    writes++; bytes += value.Length;
                }
                return true;
            }, cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Holds every scratch resource alive at a given moment; fields are nulled once released so
    /// each is disposed at most once.
    /// </summary>
    private sealed class Ownership(AnalysisScratchCompositeRevision raw) : IAnalysisScratchOwned
    {
        internal AnalysisIndexedGraph? Graph;
        internal AnalysisSortedIndex? Identities, Mapping, CanonicalIndex;
        internal AnalysisSortedIndexReader? IdentityReader, MapReader, CanonicalIndexReader;
        internal AnalysisScratchVector? Canonical;
        internal AnalysisScratchVectorCheckpoint? CanonicalReader;

        public void Dispose()
        {
            Exception? failure = null;
            // Readers are disposed before the indexes and vectors they read, and the graph and raw
            // input come last.
            foreach (IDisposable? item in new IDisposable?[] { IdentityReader, MapReader, Identities, Mapping, CanonicalIndexReader, CanonicalIndex, CanonicalReader, Canonical, Graph, raw })
            {
                try { item?.Dispose(); }
                catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
            }
            if (failure is not null)
            {
                // Rethrows the collected failure with its original stack trace preserved.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
    }
}

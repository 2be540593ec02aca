/*
 * Sorts a marked set of captured paths into review states and estimates the bytes held by files
 * whose exact logical length is shared with another selected file. FromSnapshotAsync resolves each
 * selected ID to its node and object record, then passes them to Add in ascending ID order. Add
 * classifies each path and counts candidate lengths. Finish, called after every Add, marks lone
 * lengths as NoSizePeer and sums the rest. The size table and seen-object set persist across
 * calls, so one instance serves one pass.
 */
using System.Collections.Immutable;
using System.IO;
using System.Numerics;

namespace LanteZo.Core.Analysis;

/// <summary>Duplicate-size triage above one analysis snapshot.</summary>
internal sealed class AnalysisDuplicateEstimates
{
    internal const int MaximumMarks = 4096;
    /// <summary>
    /// Active root IDs; a file under any other root is classed as excluded by policy.
    /// </summary>
    private readonly HashSet<string> _activeRoots;
    private readonly List<AnalysisDuplicateCandidate> _rows = [];
    /// <summary>
    /// Objects already counted; a later path to the same object becomes HardLinkAlias, so its
    /// length is counted once.
    /// </summary>
    private readonly HashSet<string> _objects = new(StringComparer.Ordinal);
    /// <summary>
    /// Candidate count per exact length, read by Finish to separate lone sizes from shared ones.
    /// </summary>
    private readonly Dictionary<UInt128, int> _sizes = [];

    internal AnalysisDuplicateEstimates(
        ImmutableArray<RootBinding> roots,
        SessionIdentity identity,
        AnalysisSelection selection)
    {
        if (selection.SessionId != identity.SessionId ||
            selection.Epoch != identity.Epoch ||
            selection.Revision != identity.Revision ||
            selection.Kind != AnalysisSelectionKind.Marked ||
            selection.NodeIds.IsDefaultOrEmpty)
        {
            throw new InvalidOperationException("Select marked paths from this captured analysis revision.");
        }
        if (selection.NodeIds.Length > MaximumMarks)
        {
            throw new InvalidOperationException(
                $"Narrow the marked selection to at most {MaximumMarks:N0} entries for duplicate review.");
        }
        // Zero is refused, which also keeps the 1-based lookup in FromSnapshotAsync off index -1;
        // repeats are refused so each ID yields one row.
        if (selection.NodeIds.Contains(0UL) ||
            selection.NodeIds.Distinct().Count() != selection.NodeIds.Length)
        {
            throw new ArgumentException("Duplicate review requires distinct captured path IDs.", nameof(selection));
        }
        _activeRoots = roots.Where(
            static root => root.Disposition == AnalysisRootDisposition.Active)
            .Select(static root => root.Id)
            .ToHashSet(StringComparer.Ordinal);
    }

    internal void Add(ulong id, AnalysisNode? path, AnalysisObject? observed)
    {
        // A given path must carry the requested ID, and a given object must be the one that path
        // references.
        if ((path is not null && path.Id != id) ||
            (observed is not null && path?.ObjectId != observed.Id))
        {
            throw new InvalidDataException("The recorded path and object evidence disagree.");
        }
        var bytes = observed?.LogicalLength.Value;
        // The first matching test wins, in this order: missing, not a file, excluded or inactive
        // root, cloud, unknown length or incomplete metadata, unverified identity, alias. A cloud
        // file of unknown size is therefore Cloud, not UnknownSize.
        var state = path is null
            ? AnalysisDuplicateCandidateState.Absent
            : path.Kind != AnalysisKind.File
                ? AnalysisDuplicateCandidateState.NotRegularFile
                : !path.IncludedByPolicy || !_activeRoots.Contains(path.RootId)
                    ? AnalysisDuplicateCandidateState.ExcludedByPolicy
                    : path.Cloud == true
                        ? AnalysisDuplicateCandidateState.Cloud
                        : bytes is null || path.MetadataState != MeasurementState.Complete
                            ? AnalysisDuplicateCandidateState.UnknownSize
                            : string.IsNullOrEmpty(observed?.VerifiedIdentity) ||
                                string.IsNullOrEmpty(observed.VersionEvidence) ||
                                observed.VerifiedIdentity != path.ObservedIdentity
                                ? AnalysisDuplicateCandidateState.UnverifiedObject
                                : !_objects.Add(observed.Id)
                                    ? AnalysisDuplicateCandidateState.HardLinkAlias
                                    : AnalysisDuplicateCandidateState.Candidate;
        if (state == AnalysisDuplicateCandidateState.Candidate)
        {
            // bytes is non-null here, since a null length was already classed UnknownSize.
            _sizes[bytes!.Value] = _sizes.GetValueOrDefault(bytes.Value) + 1;
        }
        _rows.Add(new AnalysisDuplicateCandidate(
            id,
            path?.RootId,
            path is null ? "Missing observation" : AnalysisNames.DisplayName(path, 256),
            bytes,
            state));
    }

    internal AnalysisDuplicateEstimate Finish(
        SessionIdentity identity,
        AnalysisOrigin origin,
        NamespaceCoverage coverage)
    {
        var unknown = 0;
        var retained = 0;
        var estimate = BigInteger.Zero;
        var rows = ImmutableArray.CreateBuilder<AnalysisDuplicateCandidate>(_rows.Count);
        foreach (var row in _rows)
        {
            if (row.State == AnalysisDuplicateCandidateState.UnknownSize) unknown++;
            if (row.State != AnalysisDuplicateCandidateState.Candidate)
            {
                rows.Add(row);
                continue;
            }
            // Only candidates with a same-length peer count. For example, candidates of 10, 10 and
            // 7 bytes give estimate 20 and retained 2, and the 7-byte row becomes NoSizePeer.
            var count = _sizes[row.Bytes!.Value];
            if (count < 2)
            {
                rows.Add(row with { State = AnalysisDuplicateCandidateState.NoSizePeer });
            }
            else
            {
                // Each member of a shared size adds its full length, so the sum covers every copy
                // in the group.
                estimate += row.Bytes.Value;
                retained++;
                rows.Add(row);
            }
        }
        return new AnalysisDuplicateEstimate(
            identity,
            origin,
            coverage,
            estimate,
            unknown,
            retained,
            rows.MoveToImmutable());
    }

    internal static async Task<AnalysisDuplicateEstimate> FromSnapshotAsync(
        AnalysisSnapshotLease source,
        AnalysisSelection selection,
        CancellationToken cancellation)
    {
        // The lease and the admission slot are released only after the awaited work ends; Acquire
        // throws when eight explorer requests are already running.
        using var retained = source.Retain();
        using var admission = AnalysisExplorerAdmission.Acquire();

        return await Task.Run(() =>
        {
            var snapshot = retained.Snapshot;
            var builder = new AnalysisDuplicateEstimates(snapshot.Roots, snapshot.Identity, selection);
            var selected = selection.NodeIds.ToHashSet();
            var paths = new Dictionary<ulong, AnalysisNode>();
            foreach (var id in selection.NodeIds)
            {
                cancellation.ThrowIfCancellationRequested();
                // Node IDs are first tried as 1-based positions in Nodes, and an entry is accepted
                // only when its stored ID matches.
                if (id <= (ulong)snapshot.Nodes.Length)
                {
                    var indexed = snapshot.Nodes[(int)id - 1];
                    if (indexed is not null && indexed.Id == id) paths.Add(id, indexed);
                }
            }
            // If any ID was missed, a full scan runs and stops once all are found; IDs never found
            // reach Add with no path and become Absent.
            if (paths.Count != selected.Count)
            {
                foreach (var path in snapshot.Nodes)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (selected.Contains(path.Id)) paths.TryAdd(path.Id, path);
                    if (paths.Count == selected.Count) break;
                }
            }
            var objectIds = paths.Values.Where(static path => path.ObjectId is not null)
                .Select(static path => path.ObjectId!).ToHashSet(StringComparer.Ordinal);
            var objects = new Dictionary<string, AnalysisObject>(StringComparer.Ordinal);
            if (objectIds.Count != 0)
            {
                foreach (var item in snapshot.Objects)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (objectIds.Contains(item.Id)) objects.Add(item.Id, item);
                    if (objects.Count == objectIds.Count) break;
                }
            }
            // Ascending order fixes the row order and which path wins a shared object: the lowest
            // qualifying ID becomes Candidate, and later ones become HardLinkAlias.
            foreach (var id in selection.NodeIds.Order())
            {
                cancellation.ThrowIfCancellationRequested();
                var path = paths.GetValueOrDefault(id);
                builder.Add(id, path, path?.ObjectId is string objectId && objects.TryGetValue(
                    objectId,
                    out var item) ? item : null);
            }
            return builder.Finish(snapshot.Identity, snapshot.Origin, snapshot.Coverage);
        }, cancellation).ConfigureAwait(false);
    }
}

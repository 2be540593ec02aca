/*
 * Immutable totals for a cleanup selection within a session: entry counts by kind and measurement
 * outcome, logical bytes summed as a BigInteger so the sum has no fixed upper limit, and
 * allocation entries with a label-limit flag.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core;
using LanteZo.Core.Analysis;

namespace LanteZo.Core.Analysis;
internal sealed record AnalysisCleanupTotals(SessionIdentity Identity, int Selected, BigInteger LogicalBytes,
    int MeasuredFiles, int UnknownSizes, int Folders, int Excluded, int MeasuredAllocationObjects, int IncompleteAllocationPaths,
    ImmutableArray<AnalysisCleanupAllocation> Allocation, bool AllocationLabelsExceeded);

/*
 * Builds a forest from a snapshot's observation nodes and numbers each node on entry and exit
 * during a depth-first walk, so subtree membership reduces to an interval check. Each root binding
 * then gets a scope: a Covered root maps to the single node inside its covering root that matches
 * its identity signature, kind and relative path. Resolved roots map to their own observations,
 * excluded private state to a known scope with no root, and anything else to an unknown scope.
 * IsMember combines scope and intervals to answer True, False or Unknown.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Prepares exact root-active projections and root-scoped observation membership.</summary>
public sealed class AnalysisRootScopeIndex
{
    /// <summary>
    /// ActiveRoot names the observation root whose nodes belong; Node, when set, limits membership
    /// to that node's subtree; Known false makes every answer Unknown.
    /// </summary>
    private sealed record Scope(string? ActiveRoot, int? Node, bool Known);

    private readonly Dictionary<string, Scope> _scopes = new(StringComparer.Ordinal);
    private readonly Dictionary<ulong, int> _indices;
    private readonly AnalysisNode[] _nodes;
    private readonly int[] _enter, _exit;

    public AnalysisRootScopeIndex(AnalysisSnapshot snapshot, CancellationToken cancellation = default)
    {
        _nodes = [.. snapshot.Nodes];
        int count = _nodes.Length;
        _indices = new Dictionary<ulong, int>();
        _enter = new int[count];
        _exit = new int[count];
        var parent = new int[count];
        var firstChild = new int[count];
        var nextSibling = new int[count];
        Array.Fill(firstChild, -1);
        Array.Fill(nextSibling, -1);
        Array.Fill(parent, -1);
        var observationsByAncestrySignature = new Dictionary<(string Root, string Signature, AnalysisKind Kind), List<int>>();
        var objects = snapshot.Objects.ToDictionary(o => o.Id, o => o, StringComparer.Ordinal);
        var roots = new Dictionary<string, int>(StringComparer.Ordinal);
        var depth = new int[count];
        for (int i = 0; i < count; i++)
        {
            // Cancellation is polled once per 4096 nodes to keep the check cheap.
            if ((i & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            AnalysisNode node = _nodes[i];
            if (!_indices.TryAdd(node.Id, i)) throw new InvalidDataException("Duplicate observation id.");
            if (node.ParentId == 0)
            {
                if (!roots.TryAdd(node.RootId, i)) throw new InvalidDataException("Duplicate root observation.");
            }
            else
            {
                // The parent must already be indexed, so parents must precede children in Nodes;
                // it must also differ from the node, share its root and be a directory.
                if (!_indices.TryGetValue(node.ParentId, out int p) || p == i || _nodes[p].RootId != node.RootId || _nodes[p].Kind != AnalysisKind.Directory)
                    throw new InvalidDataException("Invalid observation ancestry.");
                parent[i] = p;
                // Children are prepended to the parent's sibling list; depth is capped at 256
                // levels.
                nextSibling[i] = firstChild[p];
                firstChild[p] = i;
                depth[i] = depth[p] + 1;
                if (depth[i] > 256) throw new InvalidDataException("Observation ancestry exceeds its limit.");
            }
            // The observed identity wins; otherwise the verified identity of the linked object is
            // used.
            string? signature = node.ObservedIdentity ?? (node.ObjectId is not null && objects.TryGetValue(node.ObjectId, out var o) ? o.VerifiedIdentity : null);
            if (signature is not null)
            {
                var key = (node.RootId, signature, node.Kind);
                if (!observationsByAncestrySignature.TryGetValue(key, out var list))
                    observationsByAncestrySignature[key] = list = [];
                list.Add(i);
            }
        }
        // Iterative preorder walk: a root A with one child B gives enter A=0, B=1 and exit B=2,
        // A=2, so descendants of x have enter values in [enter[x], exit[x]).
        int ordinal = 0;
        foreach (int start in roots.Values)
        {
            int current = start;
            while (current >= 0)
            {
                if ((ordinal & 4095) == 0) cancellation.ThrowIfCancellationRequested();
                _enter[current] = ordinal++;
                if (firstChild[current] >= 0) { current = firstChild[current]; continue; }
                while (current >= 0 && nextSibling[current] < 0) { _exit[current] = ordinal; current = parent[current]; }
                if (current >= 0) { _exit[current] = ordinal; current = nextSibling[current]; }
            }
        }
        foreach (RootBinding root in snapshot.Roots)
            if (root.Disposition == AnalysisRootDisposition.Covered && root.CoveredByRootId is { } parentId &&
                root.CoveredRelativePath is { } path && root.ObservedObjectIdentity is { } signature &&
                observationsByAncestrySignature.TryGetValue((parentId, signature, root.Kind), out var candidates))
            {
                // An empty relative path means the covered root matches a root observation itself.
                string[] parts = path.Length == 0 ? [] : path.Split('/');
                // A case-insensitive match is tried only when the exact-case search finds no
                // candidate or more than one.
                int? match = Find(StringComparison.Ordinal) ?? Find(StringComparison.OrdinalIgnoreCase);
                _scopes[root.Id] = match is not null ? new Scope(parentId, match, true) : new Scope(null, null, false);
                continue;

                int? Find(StringComparison comparison)
                {
                    int? found = null;
                    int scanned = 0;
                    foreach (int candidate in candidates)
                    {
                        if ((scanned++ & 4095) == 0) cancellation.ThrowIfCancellationRequested();
                        int n = candidate, p = parts.Length - 1;
                        // Walks upward from the candidate, matching names against path parts from
                        // last to first; for "a/b" the candidate is named b, its parent a, and the
                        // grandparent must be a root node.
                        for (; p >= 0 && n >= 0 && parent[n] >= 0 && _nodes[n].Name.Equals(parts[p], comparison); p--, n = parent[n]) { }
                        if (p >= 0 || n < 0 || parent[n] >= 0) continue;
                        // A second match makes the result ambiguous, reported as null.
                        if (found is not null) return null;
                        found = candidate;
                    }
                    return found;
                }
            }
            else if (root.Disposition == AnalysisRootDisposition.Resolved)
                _scopes[root.Id] = new Scope(root.Id, null, true);
            else if (root.Disposition == AnalysisRootDisposition.ExcludedPrivateState)
                _scopes[root.Id] = new Scope(null, null, true);
            else
                _scopes[root.Id] = new Scope(null, null, false);
    }

    public AnalysisTruth IsMember(string rootId, AnalysisNode node)
    {
        // Unknown for an unregistered root, an unknown scope or a node not in the snapshot.
        if (!_scopes.TryGetValue(rootId, out var scope) || !scope.Known || !_indices.TryGetValue(node.Id, out int i))
            return AnalysisTruth.Unknown;
        // Excluded private state has a null ActiveRoot, so every node compares False.
        if (node.RootId != scope.ActiveRoot) return AnalysisTruth.False;
        if (scope.Node is { } ancestor && (_enter[i] < _enter[ancestor] || _enter[i] >= _exit[ancestor]))
            return AnalysisTruth.False;
        return AnalysisTruth.True;
    }
}

using System.Buffers.Binary;

namespace LanteZo.Core.Analysis;

internal sealed partial class AnalysisComparisonPaths
{
    internal sealed partial class State
    {
        /// <summary>
        /// Pairs the next current path row with the previous path at the same place: the same raw
        /// name and name encoding under the previous counterpart of its parent, in the previous
        /// root that the root mapping names. A root path pairs with that root's own path. Rows are
        /// visited in order and a parent's row always precedes its children's, so the parent's
        /// counterpart is already recorded. The match (or 0 for none) is appended as the row's
        /// value; the return value is the step's cost.
        /// </summary>
        internal long Step(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            ulong row = _next;
            var current = _current!.ReadPathRowRecord(row, token);
            var node = current.Node;
            ulong match = 0;
            int previousRoot = current.RootIndex < _previousRoots.Length ? _previousRoots[current.RootIndex] : -1;
            if (previousRoot >= 0)
            {
                ulong previousParent = 0;
                bool located = true;
                if (node.ParentId != 0)
                {
                    ulong parentRow = _current.PathRow(node.ParentId, token);
                    if (parentRow >= row) throw AnalysisIndexedGraph.Invalid();
                    ulong parentMatch = Decode(_writer!.ReadCurrent(parentRow, token));
                    located = parentMatch != 0;
                    if (located) previousParent = _previous!.ReadPathRow(parentMatch, token).Id;
                }
                if (located)
                {
                    var key = AnalysisGraphKeys.Child(current with { RootIndex = previousRoot, Node = node with { ParentId = previousParent } });
                    // A root path is found by its root alone, as a mapped root may carry another name.
                    var range = node.ParentId == 0 ? _previous!.Children(previousRoot, 0, token) : _previous!.Find(AnalysisIndexedGraphRevision.Children, key, false, token);
                    // Two previous entries under one name cannot be told apart, so neither is paired.
                    if (range.Count == 1) match = _previous.ReadIndex(AnalysisIndexedGraphRevision.Children, range.First, token).Value;
                }
            }
            Span<byte> value = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(value, match);
            _writer!.Append(value, token);
            _next++;
            return 512L + node.Name.Length * 2L + node.RawName.Length;
        }
    }
}

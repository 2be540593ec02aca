/*
 * Builds per-path change colors for one side of a comparison. RelationEntries yields sort inputs
 * that map paths or placement owners to comparison rows. Step walks the side's path graph
 * depth-first, one unit at a time. It merges each row's change into the nodes that hold or own it
 * and appends a 17-byte record per node and per filled placement bucket. After Finished, Seal
 * commits the records, ColorEntries feeds them back as sort input, and EvidenceCore looks evidence
 * up in the resulting Colors index.
 */
namespace LanteZo.Core.Analysis;

partial class AnalysisIndexedComparison
{
    internal sealed partial class ChartState : IAnalysisScratchOwned, IDisposable
    {
        private readonly State _state;
        private readonly bool _previous;
        private readonly AnalysisMetric _metric;
        internal AnalysisScratchWorkspace Workspace = null!;
        internal AnalysisSortedIndexReader Relations = null!;
        internal AnalysisSortedIndexReader Placements = null!;
        internal AnalysisSortedIndexReader Colors = null!;
        private AnalysisScratchArena _arena = null!;
        private AnalysisScratchVector _writer = null!;
        private AnalysisScratchVectorCheckpoint _input = null!;
        private readonly Stack<Frame> _pending;
        private int _root;
        internal bool Finished;
        private Exception? _closeFailure;
        private bool _disposed;

        public ChartState(State source, bool previous, AnalysisMetric metric)
        {
            _state = source;
            _previous = previous;
            _metric = metric;
            _pending = new Stack<Frame>();
        }

        private AnalysisComparisonEntities.State Side => _previous ? _state.Previous : _state.Current;

        /// <summary>
        /// Must run before Step. It pushes a sentinel frame with Id 0 whose children are the side's
        /// roots.
        /// </summary>
        internal void Initialize()
        {
            Workspace = Side.Graph.BorrowWorkspace();
            _arena = Workspace.CreateArena();
            _writer = new AnalysisScratchVector(_arena, 30000001, 2029758, true);
            _arena = null!;
            _pending.Push(new Frame(0, default, default));
        }

        /// <summary>
        /// Returns null when the root slot is empty or its single node is not a directory; more
        /// than one child under a root is invalid.
        /// </summary>
        internal (ulong Id, string Text)? Root(int index, CancellationToken token)
        {
            AnalysisIndexRange range = Side.Graph.Children(index, 0, token);
            if (range.Count > 1) throw AnalysisIndexedGraph.Invalid();
            if (range.Count == 0) return null;
            AnalysisNode node = Side.Graph.ReadPathRow(Side.Graph.ReadIndex(0, range.First, token)!.Value, token);
            return node.Kind != AnalysisKind.Directory
                ? null
                : (node.Id, AnalysisNames.DisplayName(node, 128) + " [" + AnalysisNames.Display(node.RootId, 64, false) + "]");
        }

        /// <summary>
        /// Yields one input per comparison row, starting at row 1. Rows with no path on this side,
        /// and placement rows of kind 0 or with no owner, give an entry without a key.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> RelationEntries(bool placement, CancellationToken token)
        {
            for (ulong row = 1; row <= _state.Rows.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                RowData data = DecodeRow(_state.Rows.Read(row, token));
                ulong path = _previous ? data.Previous : data.Current;
                if (path == 0)
                {
                    yield return new AnalysisSortInput(null, 64);
                    continue;
                }
                if (!placement) { yield return new AnalysisSortInput(new AnalysisSortEntry(AnalysisGraphKeys.PathId(path), row), 128); continue; }
                AnalysisComparisonAccountingEntity evidence = Side.ReadEvidence(path, token, out long stream);
                byte kind;
                // Kind 2 marks a directory's own amount, and kind 1 a logical file seen at several
                // paths under the unique-size metric. Both are keyed by the attribution parent.
                if (evidence.DirectorySelf) kind = 2;
                else
                {
                    bool logical = evidence.ObservedPaths > 1 && evidence.ObservedIdentity is not null
                        && _metric is AnalysisMetric.UniqueFileSize;
                    kind = (byte)(logical ? 1 : 0);
                }
                ulong? owner = kind == 0 ? null : evidence.AttributionParent;
                yield return new AnalysisSortInput(owner is null ? null : new AnalysisSortEntry(ChartKey(kind, owner.Value), row), checked((int)stream));
            }
        }

        /// <summary>
        /// Each call does one unit of work on the top frame and returns a cost estimate. First the
        /// frame's related rows are merged into Amount. Then, for kinds 0 to 2, that kind's
        /// placement rows are merged into Bucket and recorded. The sentinel then pushes roots,
        /// children are pushed, and finally the frame is popped.
        /// </summary>
        internal long Step(CancellationToken token)
        {
            Frame frame = _pending.Peek();
            if (frame.NextRelation < frame.Relations.Count)
            {
                ulong row = Relations.Read(frame.Relations.First + frame.NextRelation++, token)!.Value;
                frame.Amount = frame.Amount.Merge(RowEvidence(row, token));
                return 128;
            }
            if (frame.Kind < 3)
            {
                if (!frame.LoadedPlacement) { frame.Placements = Placements.FindRange(ChartKey(frame.Kind, frame.Id), token); frame.LoadedPlacement = true; }
                if (frame.NextPlacement < frame.Placements.Count)
                {
                    ulong row = Placements.Read(frame.Placements.First + frame.NextPlacement++, token)!.Value;
                    frame.Bucket = frame.Bucket.Merge(RowEvidence(row, token));
                    return 128;
                }
                // An empty bucket records nothing; a filled one is written under its kind and also
                // counts toward the node's amount.
                if (frame.Bucket.Change is not null) { Append(frame.Kind, frame.Id, frame.Bucket, token); frame.Amount = frame.Amount.Merge(frame.Bucket); }
                frame.Kind++; frame.Bucket = default; frame.NextPlacement = 0; frame.LoadedPlacement = false;
                return 128;
            }
            if (frame.Id == 0 && _root < Side.Graph.Header.Roots.Length)
            {
                AnalysisIndexRange roots = Side.Graph.Children(_root++, 0, token);
                if (roots.Count > 1) throw AnalysisIndexedGraph.Invalid();
                // An empty root slot only advances _root.
                return roots.Count == 0 ? 1 : Push(Side.Graph.ReadIndex(0, roots.First, token)!.Value, token);
            }
            if (frame.NextChild < frame.Children.Count)
                return Push(Side.Graph.ReadIndex(0, frame.Children.First + frame.NextChild++, token)!.Value, token);

            // A node that never got evidence is recorded as Unknown, and its result is merged into
            // the parent; popping the sentinel sets Finished.
            _pending.Pop();
            frame.Amount = frame.Amount.Change is null ? new(AnalysisChange.Unknown, 0) : frame.Amount;
            Append(0, frame.Id, frame.Amount, token);
            if (_pending.TryPeek(out Frame? parent)) parent.Amount = parent.Amount.Merge(frame.Amount);
            else Finished = true;
            return 128;
        }

        private long Push(ulong row, CancellationToken token)
        {
            // Depth is capped at 257 pending frames, and anything deeper is treated as an invalid
            // graph.
            if (_pending.Count > 257) throw AnalysisIndexedGraph.Invalid();
            AnalysisIndexedPathRecord source = Side.Graph.ReadPathRowRecord(row, token);
            AnalysisNode node = source.Node;
            ulong path = node.Id;
            ulong entity = Side.EntityForPathRow(row, token);
            AnalysisIndexRange relations = entity == 0 ? default : Relations.FindRange(AnalysisGraphKeys.PathId(entity), token);
            AnalysisIndexRange children = node.Kind == AnalysisKind.Directory ? Side.Graph.Children(source.RootIndex, node.Id, token) : default;
            Frame frame = new(path, children, relations);
            // Presetting Unknown pins the node to Unknown, because Merge keeps Unknown against any
            // other change. This covers files without related rows, incomplete metadata and paths
            // excluded by policy.
            if ((node.Kind != AnalysisKind.Directory && relations.Count == 0) ||
                node.MetadataState != MeasurementState.Complete || !node.IncludedByPolicy)
                frame.Amount = new(AnalysisChange.Unknown, 0);
            _pending.Push(frame);
            // The returned cost grows with the node's name lengths.
            return 1024L + (long)node.Name.Length * sizeof(char) + node.RawName.Length;
        }

        private ChartEvidence RowEvidence(ulong id, CancellationToken token) => new(DecodeRow(_state.Rows.Read(id, token)).Change, id);

        private void Append(byte kind, ulong path, ChartEvidence evidence, CancellationToken token)
        {
            // The chart key sits in the first nine bytes, as ColorEntries reads it back, followed
            // by the packed evidence as a little-endian ulong at offset 9.
            byte[] value = new byte[17];
            ChartKey(kind, path).CopyTo(value.AsSpan());
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(value.AsSpan(9), evidence.Packed);
            _writer.Append(value, token);
        }

        /// <summary>
        /// Ends writing: the committed records become the input read by ColorEntries, and the
        /// writer is gone afterwards.
        /// </summary>
        internal void Seal(CancellationToken token)
        {
            _writer.Flush(token);
            _input = _writer.CaptureCommitted();
            _writer.Dispose();
            _writer = null!;
        }

        internal IEnumerable<AnalysisSortInput> ColorEntries(CancellationToken token)
        {
            for (ulong id = 1; id <= _input.Count; id++)
            {
                token.ThrowIfCancellationRequested();
                byte[] value = _input.Read(id, token);
                if (value.Length != 17) throw AnalysisIndexedGraph.Invalid();
                yield return new AnalysisSortInput(new AnalysisSortEntry(value.AsSpan(0, 9).ToArray(), System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(value.AsSpan(9))), 128);
            }
        }

        private ChartEvidence EvidenceCore(byte kind, ulong id, CancellationToken token)
        {
            AnalysisIndexRange item = Colors.FindRange(ChartKey(kind, id), token);
            // A node with no record reads as Unknown with row 0; more than one record for a key is
            // invalid.
            if (item.Count == 0) return new(AnalysisChange.Unknown, 0);
            if (item.Count != 1) throw AnalysisIndexedGraph.Invalid();
            return ChartEvidence.Unpack(Colors.Read(item.First, token)!.Value);
        }
    }
}

/*
 * Builds and serves a row correspondence between the path tables of two indexed graphs, a previous
 * one and a current one. BuildAsync runs every stage as work on the device I/O scheduler:
 * State.Initialize retains both readers, repeated Step calls run until Finished, Seal requires a
 * forward vector holding one 8-byte previous-row number per current path row, and an external sort
 * turns that vector into a reverse index keyed by previous path id. The built State then belongs
 * to AnalysisOwnedDatasetIo, which runs page reads against it. A static flag lets only one
 * instance exist at a time.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;

namespace LanteZo.Core.Analysis;

/// <summary>
/// One page entry: a side is null when that path has no counterpart, and Mapped tells whether the
/// path's root takes part in the root mapping.
/// </summary>
internal sealed record AnalysisPathCorrespondence(
    AnalysisPathMetadata? Previous,
    AnalysisPathMetadata? Current,
    bool Mapped);

/// Derived path comparison/reverse indexes.
internal sealed partial class AnalysisComparisonPaths : IAsyncDisposable
{
    /// <summary>
    /// Set to 1 by BuildAsync and back to 0 by State.Dispose, so a second build fails while an
    /// instance is alive.
    /// </summary>
    private static int s_active;
    private readonly AnalysisOwnedDatasetIo<State> _owned;
    internal AnalysisDatasetDescriptor Previous { get; }
    internal AnalysisDatasetDescriptor Current { get; }
    /// <summary>
    /// Keys are previous root ids and values are current root ids, as Initialize and Page read
    /// them.
    /// </summary>
    internal ImmutableDictionary<string,string> RootMapping { get; }
    internal sealed partial class State : IAnalysisScratchOwned, IDisposable
    {
        AnalysisIndexedGraphReader? _previous,_current;
        internal AnalysisScratchWorkspace? Workspace; AnalysisScratchArena? _arena;
        AnalysisScratchVector? _writer; AnalysisScratchVectorCheckpoint? _rows;
        internal AnalysisSortedIndexReader? Reverse;
        /// <summary>
        /// Indexed by current root position; holds the previous root position mapped onto it, or -1
        /// when none is.
        /// </summary>
        readonly int[] _previousRoots;
        readonly ImmutableDictionary<string,string> _mapping;
        /// <summary>
        /// Path rows are 1-based, so building is done once _next passes the current path count.
        /// </summary>
        ulong _next=1; internal bool Finished=>_next>_current!.Count(0);
        bool _disposed;
        internal AnalysisIndexedGraphReader Graph(bool previous)=>previous?_previous!:_current!;
        internal ulong PreviousRow(ulong currentRow,CancellationToken token)=>Decode(_rows!.Read(currentRow,token));
        /// <summary>
        /// Returns 0 when the previous row has no current match; two current rows claiming the same
        /// previous row make the index invalid.
        /// </summary>
        internal ulong CurrentRow(ulong previousRow,CancellationToken token)
        { var r=Reverse!.FindRange(AnalysisGraphKeys.PathId(previousRow),token);
          if(r.Count==0)return 0; if(r.Count!=1)throw AnalysisIndexedGraph.Invalid(); return Reverse.Read(r.First,token).Value; }
        /// <summary>
        /// Every current root starts as unmapped (-1) until Initialize fills in matches.
        /// </summary>
        internal State(ImmutableDictionary<string,string> mapping,int currentRoots){_mapping=mapping;_previousRoots=Enumerable.Repeat(-1,currentRoots).ToArray();}
        internal void Initialize(AnalysisIndexedGraphReader previous,AnalysisIndexedGraphReader current)
        {
            // Retained here and released in Dispose, so the readers stay usable for the State's
            // whole lifetime.
            _previous=previous.Retain(); _current=current.Retain();
            Workspace=current.BorrowWorkspace(); _arena=Workspace.CreateArena();
            // Once passed to the vector, _arena is cleared, so Dispose no longer disposes the
            // arena itself.
            _writer=new AnalysisScratchVector(_arena,10000000,2029758,true); _arena=null;
            // Example: mapping {"a"→"x"} with previous roots [a,b] and current roots [x,y] gives
            // _previousRoots [0,-1]; if two previous roots map to the same current id, the later
            // one wins.
            for(var c=0;c<current.Header.Roots.Length;c++)for(int r=0;r<previous.Header.Roots.Length;r++)
                if(_mapping.TryGetValue(previous.Header.Roots[r].Id,out string? mapped)&&mapped==current.Header.Roots[c].Id)_previousRoots[c]=r;
        }
        /// <summary>
        /// The writer is finished and only its committed rows are kept; a row count that differs
        /// from the current path count marks the build as invalid.
        /// </summary>
        internal void Seal(CancellationToken token){_writer!.Flush(token);_rows=_writer.CaptureCommitted();_writer.Dispose();_writer=null;
            if(_rows.Count!=_current!.Count(0))throw AnalysisIndexedGraph.Invalid();}
        /// <summary>
        /// Yields one sort input per current row, keyed by the matched previous path id with the
        /// current row as value; unmatched rows yield a null entry.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> ReverseEntries(CancellationToken token)
        {for(ulong row=1;row<=_rows!.Count;row++){token.ThrowIfCancellationRequested();ulong target=Decode(_rows.Read(row,token));
            yield return new(target==0?null:new(AnalysisGraphKeys.PathId(target),row),8);}}
        /// <summary>
        /// Previous pages look up the current match through the reverse index, while current pages
        /// decode the forward vector.
        /// </summary>
        internal AnalysisDatasetPage<AnalysisPathCorrespondence> Page(bool previous,ulong offset,int maximum,CancellationToken token)
        {ulong count=Graph(previous).Count(0); if(maximum is<1 or>512||offset>count)throw new ArgumentOutOfRangeException(nameof(offset));
            var b=ImmutableArray.CreateBuilder<AnalysisPathCorrespondence>(); long dynamic=0;
            while(offset+(ulong)b.Count<count&&b.Count<maximum)
            {
                token.ThrowIfCancellationRequested(); ulong logical=offset+(ulong)b.Count+1; AnalysisNode? p=null,c=null;
                if(previous)
                {p=_previous!.ReadPathRow(logical,token); var range=Reverse!.FindRange(AnalysisGraphKeys.PathId(logical),token);
                    if(range.Count>1)throw AnalysisIndexedGraph.Invalid();
                    if(range.Count==1)c=_current!.ReadPathRow(Reverse.Read(range.First,token).Value,token);
                }
                else {c=_current!.ReadPathRow(logical,token); ulong pr=Decode(_rows!.Read(logical,token)); p=pr==0?null:_previous!.ReadPathRow(pr,token);}
                // Example: one path with a 100-char Name and a 100-byte RawName costs 1024+200+100
                // = 1324, so the pair costs 2648; a single pair above 262144 is an error, and
                // otherwise the page stops before exceeding that total.
                long cost=PathCost(p)+PathCost(c); if(cost>262144L)throw new IOException("A comparison path pair exceeds the bounded page payload.");
                if(cost>262144L-dynamic)break;
                // Previous paths check their root among mapping keys, and current paths check
                // theirs among the values with ordinal comparison.
                bool mapped=previous?_mapping.ContainsKey(p!.RootId):_mapping.Values.Contains(c!.RootId,StringComparer.Ordinal);
                b.Add(new(p is null?null:AnalysisPathMetadata.From(p),c is null?null:AnalysisPathMetadata.From(c),mapped)); dynamic+=cost;
            }
            return new(offset,count,b.ToImmutable()); }
        /// <summary>
        /// Stored rows must be exactly 8 bytes, read little-endian.
        /// </summary>
        static ulong Decode(byte[] bytes)=>bytes.Length==8?BinaryPrimitives.ReadUInt64LittleEndian(bytes):throw AnalysisIndexedGraph.Invalid();
        /// <summary>
        /// Disposes each resource even when an earlier one throws, gathering the failures into one
        /// exception that is rethrown with its original stack once the budget flag is cleared.
        /// </summary>
        public void Dispose(){if(_disposed)return;_disposed=true;Exception?failure=null;foreach(IDisposable? resource in new IDisposable?[]{Reverse,_rows,_writer,_arena,Workspace,_current,_previous})
            {try{resource?.Dispose();}catch(Exception exception){failure=failure is null?exception:new AggregateException(failure,exception);}}
            Interlocked.Exchange(ref s_active,0);
            if(failure is not null)ExceptionDispatchInfo.Capture(failure).Throw();
        }
        static long PathCost(AnalysisNode? n)=>n is null?0:1024+n.Name.Length*2L+n.RawName.Length;
    }
    AnalysisComparisonPaths(State state,AnalysisDatasetDescriptor previous,AnalysisDatasetDescriptor current,ImmutableDictionary<string,string> mapping,LanteZo.Core.Threading.DeviceIoScheduler io,AnalysisIoDevices devices)
        {_owned=new AnalysisOwnedDatasetIo<State>(state,io,devices);Previous=previous;Current=current;RootMapping=mapping;}
    internal static async Task<AnalysisComparisonPaths> BuildAsync(AnalysisIndexedGraphReader previous,AnalysisIndexedGraphReader current,
        AnalysisDatasetDescriptor previousDescriptor,AnalysisDatasetDescriptor currentDescriptor,ImmutableDictionary<string,string> mapping,
        LanteZo.Core.Threading.DeviceIoScheduler io,AnalysisIoDevices devices,CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var state=new State(mapping,currentDescriptor.Roots.Length);
        // Claimed after the State is created, so a competing build is rejected before any reader
        // is retained.
        if(Interlocked.CompareExchange(ref s_active,1,0)!=0)throw new InvalidOperationException("The indexed comparison path budget is in use. Close the other indexed comparison first.");
        bool transferred=false;
        try
        {
            // Initialize runs as its own scheduled step; the loop after it then calls Step in
            // slices of at most 512 steps, 262144 bytes or 20 ms each, going back to the scheduler
            // between slices.
            await AnalysisIo.Run(io,devices,_=>{state.Initialize(previous,current);return true;},cancellation).ConfigureAwait(false);
            while(!state.Finished)await AnalysisIo.Run(io,devices,token=>{int steps=0;long bytes=0;var sw=System.Diagnostics.Stopwatch.StartNew();
                while(!state.Finished&&steps++<512&&bytes<262144){token.ThrowIfCancellationRequested();bytes+=state.Step(token);if(sw.ElapsedMilliseconds>=20)break;}return true;},cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(io,devices,token=>{state.Seal(token);return true;},cancellation).ConfigureAwait(false);
            AnalysisSortedIndex reverse;
            // The forward vector is enumerated lazily into the external sort, which builds the
            // reverse index in the borrowed workspace.
            using(var entries=state.ReverseEntries(cancellation).GetEnumerator())
                reverse=await AnalysisExternalSort.BuildSparseAsync(state.Workspace!,io,devices,entries,cancellation,16777216,10000000,null).ConfigureAwait(false);
            // The State takes its own acquired reader, and the sort output is released whether or
            // not acquiring succeeds.
            try{await AnalysisIo.Run(io,devices,_=>{state.Reverse=reverse.Acquire();return true;},cancellation).ConfigureAwait(false);}
            finally{await AnalysisIo.ReleaseScratchAsync(io,devices,reverse).ConfigureAwait(false);}
            // The workspace is only needed while building, so it is given back before the object
            // is returned.
            await AnalysisIo.Run(io,devices,_=>{state.Workspace!.Dispose();state.Workspace=null;return true;},cancellation).ConfigureAwait(false);
            // After transferred is set, the State belongs to the new object; on any earlier
            // failure the finally block releases it.
            cancellation.ThrowIfCancellationRequested();var result=new AnalysisComparisonPaths(state,previousDescriptor,currentDescriptor,mapping,io,devices);transferred=true;return result;
        }
        finally{if(!transferred)await AnalysisIo.ReleaseScratchAsync(io,devices,state).ConfigureAwait(false);}
    }
    /// <summary>
    /// Pages current paths with their previous matches, each read running through the owned I/O
    /// wrapper.
    /// </summary>
    internal Task<AnalysisDatasetPage<AnalysisPathCorrespondence>> ReadCurrentAsync(ulong offset=0,int maximum=256,CancellationToken cancellation=default)
        =>_owned.RunAsync((s,t)=>s.Page(false,offset,maximum,t),cancellation);
    internal Task<AnalysisDatasetPage<AnalysisPathCorrespondence>> ReadPreviousAsync(ulong offset=0,int maximum=256,CancellationToken cancellation=default)
        =>_owned.RunAsync((s,t)=>s.Page(true,offset,maximum,t),cancellation);
    public ValueTask DisposeAsync()=>_owned.DisposeAsync();
    /// <summary>
    /// Passes the raw State to a caller-supplied delegate under the same ownership wrapper.
    /// </summary>
    internal Task<T> UseAsync<T>(Func<State,Task<T>> use)=>_owned.UseAsync(use);
}

/*
 * Builds a dataset grouping from a charge-index state in a fixed order of phases: visibility,
 * events, fold, summaries, placements and geometry. Each phase is emitted through the I/O
 * scheduler, often in repeated passes, then sorted externally into a sparse index that is written
 * back into the state. The Builds semaphore is held for the whole build and released in the outer
 * finally. Each sort's scratch index is released before any write error is rethrown. On success
 * the state passes to the new grouping; otherwise its scratch is released.
 */
using System.Runtime.ExceptionServices;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisDatasetGrouping : IAsyncDisposable{
/// <summary>
/// The source identity must match the descriptor, or Invalid is thrown. The descriptor's taint is
/// joined with the source header's taint. MeasurementBases is filled only for the OnDisk metric and
/// is null for any other metric. Visibility emission then repeats until the state reports
/// VisibilityFinished.
/// </summary>
public async static Task<AnalysisDatasetGrouping> BuildAsync(AnalysisObjectChargeIndex.State source,AnalysisMetric metric,AnalysisTotals totals,AnalysisGroupingDimension dimension,LanteZo.Core.Threading.DeviceIoScheduler io,AnalysisIoDevices device,AnalysisDatasetDescriptor descriptor,CancellationToken cancellation){await Builds.WaitAsync(cancellation).ConfigureAwait(false);State? state=null;try{if(source.Graph.Header.Identity!=descriptor.Identity) throw Invalid();descriptor=descriptor with{Taint=AnalysisPrivacy.Join(descriptor.Taint,source.Graph.Header.Taint)};state=await AnalysisIo.Run(io,device,_=>new State(),cancellation).ConfigureAwait(false);state.MeasurementBases=metric==AnalysisMetric.OnDisk?source.ReportBases():null;
while(!state.VisibilityFinished)await AnalysisIo.Run(io,device,ct=>source.EmitVisibility(state,totals,ct),cancellation).ConfigureAwait(false);
// Closes the visibility phase before its entries are enumerated for sorting.
await AnalysisIo.Run(io,device,_=>state.EndVisibility(),cancellation).ConfigureAwait(false);
var visibility=state.VisibilityEntries(cancellation).GetEnumerator();
// A write failure is held until the scratch index has been released, then rethrown through
// ExceptionDispatchInfo so the original stack trace survives. The enumerator is disposed whether
// or not the sort succeeds.
try{var index=await AnalysisExternalSort.BuildSparseAsync(state.Workspace,io,device,visibility,cancellation).ConfigureAwait(false);Exception? write=null;try{await AnalysisIo.Run(io,device,_=>state.WriteVisibilitySparse(index),cancellation).ConfigureAwait(false);}catch(Exception e){write=e;}await AnalysisIo.ReleaseScratchAsync(io,device,index).ConfigureAwait(false);if(write!=null)ExceptionDispatchInfo.Capture(write).Throw();}finally{visibility.Dispose();}
while(!state.Emitted)await AnalysisIo.Run(io,device,ct=>source.EmitEvents(state,ct),cancellation).ConfigureAwait(false);
await AnalysisIo.Run(io,device,_=>state.EndEvents(),cancellation).ConfigureAwait(false);
// Event kinds 0, 1 and 2 are sorted and written one after another, each into its own sparse index.
for(int kind=0;kind<3;kind++)
{
var events=state.EventEntries(kind,cancellation).GetEnumerator();
try{var index=await AnalysisExternalSort.BuildSparseAsync(state.Workspace,io,device,events,cancellation).ConfigureAwait(false);Exception? write=null;try{await AnalysisIo.Run(io,device,_=>state.WriteEventSparse(kind,index),cancellation).ConfigureAwait(false);}catch(Exception e){write=e;}await AnalysisIo.ReleaseScratchAsync(io,device,index).ConfigureAwait(false);if(write!=null)ExceptionDispatchInfo.Capture(write).Throw();}finally{events.Dispose();}
}
while(!state.Folded)await AnalysisIo.Run(io,device,ct=>source.Fold(state,ct),cancellation).ConfigureAwait(false);
await AnalysisIo.Run(io,device,_=>state.FinishFold(),cancellation).ConfigureAwait(false);
// Summaries come in two kinds, and each kind gets a different first sort capacity.
for(int kind=0;kind<2;kind++)
{
var summaries=state.SummaryEntries(kind,cancellation).GetEnumerator();
try{var index=await AnalysisExternalSort.BuildSparseAsync(state.Workspace,io,device,summaries,cancellation,firstSortCapacity:kind==0?10000002:50000010).ConfigureAwait(false);Exception? write=null;try{await AnalysisIo.Run(io,device,_=>state.WriteSummarySparse(kind,index),cancellation).ConfigureAwait(false);}catch(Exception e){write=e;}await AnalysisIo.ReleaseScratchAsync(io,device,index).ConfigureAwait(false);if(write!=null)ExceptionDispatchInfo.Capture(write).Throw();}finally{summaries.Dispose();}
}
// The kind is passed to PlacementEntries as a flag that is true only for kind 1.
for(int kind=0;kind<2;kind++)
{
var placements=state.PlacementEntries(kind!=0,cancellation).GetEnumerator();
try{var index=await AnalysisExternalSort.BuildSparseAsync(state.Workspace,io,device,placements,cancellation,firstSortCapacity:50000010).ConfigureAwait(false);Exception? write=null;try{await AnalysisIo.Run(io,device,_=>state.WriteExternalSparse(kind,index),cancellation).ConfigureAwait(false);}catch(Exception e){write=e;}await AnalysisIo.ReleaseScratchAsync(io,device,index).ConfigureAwait(false);if(write!=null)ExceptionDispatchInfo.Capture(write).Throw();}finally{placements.Dispose();}
}
// Geometry blocks use the same two-pass pattern, with the first sort capacity chosen by kind.
for(int kind=0;kind<2;kind++)
{
var blocks=state.GeometryEntries(kind!=0,cancellation).GetEnumerator();
try{var index=await AnalysisExternalSort.BuildSparseAsync(state.Workspace,io,device,blocks,cancellation,firstSortCapacity:kind==0?10000002:30020002).ConfigureAwait(false);Exception? write=null;try{await AnalysisIo.Run(io,device,_=>state.WriteGeometrySparse(kind,index),cancellation).ConfigureAwait(false);}catch(Exception e){write=e;}await AnalysisIo.ReleaseScratchAsync(io,device,index).ConfigureAwait(false);if(write!=null)ExceptionDispatchInfo.Capture(write).Throw();}finally{blocks.Dispose();}
}
// Runs only after both geometry sparse indexes have been written.
await AnalysisIo.Run(io,device,_=>state.WriteGeometryPartitions(),cancellation).ConfigureAwait(false);
// Clearing state hands its ownership to the grouping, so the finally does not release scratch the
// grouping now holds.
var grouping=new AnalysisDatasetGrouping(state,descriptor,io,device,source.Query?.Summary);state=null;return grouping;
}finally{try{if(state!=null)await AnalysisIo.ReleaseScratchAsync(io,device,state).ConfigureAwait(false);}finally{Builds.Release();}}}
}

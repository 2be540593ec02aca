using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Core.Analysis;

/// <summary>One captured report scope with current-only explorer sessions and a monotonic disposal gate.</summary>
public sealed class AnalysisDatasetExplorer : IAsyncDisposable{
 /// <summary>Cancelled on disposal so that scope openings still in progress stop.</summary>
 readonly CancellationTokenSource _scopeLifetime = new();
 readonly object _scopeCancelGate = new();
 bool _scopeCancelled;
 readonly object _gate = new();
 readonly Lane _pages = new();
 readonly Lane _inspections = new();
 readonly Lane _charts = new();
 readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
 readonly AnalysisDatasetLease _dataset;
 readonly AnalysisDatasetHierarchy? _hierarchy;
 /// <summary>Retained current-report snapshot. The caller's older hierarchy remains separate.</summary>
 readonly AnalysisDatasetHierarchy.Subset? _subset;
 AnalysisExplorerPage? _page;
 AnalysisExplorerInspection? _inspection;
 AnalysisIndexedChart? _chart;
 int _active;
 bool _disposed;
 bool _closing;
 /// <summary>
 /// Exactly one of _hierarchy and _subset is set by each constructor, and the null-forgiving
 /// accesses rely on that.
 /// </summary>
 private AnalysisDatasetExplorer(AnalysisDatasetLease dataset,AnalysisDatasetHierarchy hierarchy){_dataset=dataset;_hierarchy=hierarchy;}
 /// <summary>Retains the dataset and builds its hierarchy for the metric and optional filter.</summary>
 public static async Task<AnalysisDatasetExplorer> CreateAsync(AnalysisDatasetLease dataset,AnalysisMetric metric,AnalysisFilterRequest? filter=null,CancellationToken cancellation=default)
 {
  ArgumentNullException.ThrowIfNull(dataset);cancellation.ThrowIfCancellationRequested();
  using(AnalysisExplorerAdmission.Acquire())
  {
   AnalysisDatasetLease retained=await dataset.RetainAsync(cancellation).ConfigureAwait(false);AnalysisDatasetHierarchy? hierarchy=null;
   try{
    hierarchy=filter is null?await retained.BuildHierarchyAsync(metric,cancellation).ConfigureAwait(false):
     await retained.BuildHierarchyAsync(metric,filter,cancellation).ConfigureAwait(false);
    // A cancellation that arrives after the build still disposes the new hierarchy instead of
    // returning it.
    cancellation.ThrowIfCancellationRequested();
    return new AnalysisDatasetExplorer(retained,hierarchy);
   }catch{
    // The hierarchy is disposed before the lease it was built from, and the lease is disposed even
    // if that fails.
    try{if(hierarchy is not null)await hierarchy.DisposeAsync().ConfigureAwait(false);}
    finally{await retained.DisposeAsync().ConfigureAwait(false);}throw;
   }
  }
 }
 /// <summary>Analyzer-owned identity for a computed context scan.</summary>
 public AnalysisDatasetDescriptor Descriptor => _subset?.Descriptor ?? _hierarchy!.Descriptor;
 /// <summary>Exact metric projected by the retained sorted hierarchy.</summary>
 public AnalysisMetric Metric => _subset?.Metric ?? _hierarchy!.Metric;
 /// <summary>Exact captured view predicate. Null means the complete report.</summary>
 public AnalysisFilterSummary? Filter => _subset is null ? _hierarchy!.Filter : _subset.Filter;
 /// <summary>Exact analysis actions captured when the report was prepared.</summary>
 public AnalysisTotals Totals => _subset?.Totals ?? _hierarchy!.Totals;
 /// <summary>Exact visible logical extents, availability, and source evidence.</summary>
 public AnalysisLogicalTotals LogicalTotals => _subset?.LogicalTotals ?? _hierarchy!.LogicalTotals;

 /// <summary>Skip count captured by this scope's geometry, or zero for the complete report.</summary>
 public int GeometrySkipped => _subset?.Skipped ?? 0;
 /// <summary>Parent of the captured geometry, or zero at an ordinary root. This is not necessarily a visible row.</summary>
 public ulong GeometryParent => _subset?.ParentId ?? 0UL;
 /// <summary>Exact opaque key used to load Other rows for a root when no visible full scope exists.</summary>
 public string? OtherScopeKey => _subset?.ScopeKey;
 internal bool ReportIsSubset=>_subset is not null;
 internal AnalysisReportBases? ReportBases=>_subset?.MeasurementBases??_hierarchy?.MeasurementBases;
 internal bool ReportUnknown=>_subset?.HasUnmeasuredEvidence??_hierarchy!.HasUnmeasuredEvidence;
 internal bool ReportLogicalUnknown=>_subset?.HasUnmeasuredLogicalEvidence??_hierarchy!.HasUnmeasuredLogicalEvidence;
 /// <summary>
 /// Parent zero means there is no parent row.
 /// </summary>
 internal Task<AnalysisHierarchyRow?> ReportParentAsync(ulong parent,CancellationToken cancellation)=>parent==0?Task.FromResult<AnalysisHierarchyRow?>(null):ReadReportParentAsync(parent,cancellation);
 async Task<AnalysisHierarchyRow?> ReadReportParentAsync(ulong parent,CancellationToken cancellation)=>await ReadRowAsync(parent,cancellation).ConfigureAwait(false);
 /// <summary>Latest completed path/children page. A cancelled or superseded request cannot replace it.</summary>
 public AnalysisExplorerPage? Page {get{lock(_gate)return _page;}}
 /// <summary>Latest completed pass-2 path metadata and latest-evidence inspection.</summary>
 public AnalysisExplorerInspection? Inspection {get{lock(_gate)return _inspection;}}
 /// <summary>Latest completed chart projection for the caller-selected parent.</summary>
 public AnalysisIndexedChart? Chart {get{lock(_gate)return _chart;}}
 /// <summary>Count of live completion tasks, including a request that has been cancelled but not yet finished.</summary>
 public int PendingRequests {get{lock(_gate)return _active;}}
 /// <summary>Pass-three visibility proof for candidate marks against this explorer's exact retained metric/policy snapshot.</summary>
 public Task<AnalysisSelectionVisibility> ClassifyMarksAsync(ImmutableHashSet<ulong> marks,ulong scope=0,CancellationToken cancellation=default)=>
  _subset is null?_hierarchy!.ClassifyMarksAsync(marks,scope,cancellation):CurrentSubset(scope,true).ClassifyMarksAsync(marks,cancellation);
 /// <summary>
 /// Materializes the parent view's bounded stable ordering and returns the rank and block that contain
 /// a captured path. A fixed live table can then request its normal bounded block and scroll to the selected row.
 /// </summary>
 public Task<AnalysisTablePosition?> LocateChildAsync(ulong path,AnalysisHierarchySort sort=AnalysisHierarchySort.Metric,bool descending=true,CancellationToken cancellation=default)=>_subset is null?_hierarchy!.LocateChildAsync(path,sort,descending,cancellation):_subset.LocateChildAsync(path,sort,descending,cancellation);
 /// <summary>
 /// Captures the matching files below a scope of the retained hierarchy, up to the caller's path limit.
 /// </summary>
 public Task<AnalysisSelection> CaptureMatchingFilesAsync(ulong scope=0,int maximumPaths=100000,CancellationToken cancellation=default)
  =>_subset is null?_hierarchy!.CaptureMatchingFilesAsync(scope,maximumPaths,cancellation):CurrentSubset(scope,true).CaptureMatchingFilesAsync(maximumPaths,cancellation);
 /// <summary>Captures a contiguous range of a parent's ordered child rows.</summary>
 public Task<AnalysisCapturedTableRange> CaptureTableRangeAsync(
   ulong parent,ulong first,ulong last,
   AnalysisHierarchySort sort=AnalysisHierarchySort.Metric,bool descending=true,CancellationToken cancellation=default)
  =>_subset is null?_hierarchy!.CaptureTableRangeAsync(parent,first,last,sort,descending,cancellation):
  CurrentSubset(parent).CaptureTableRangeAsync(first,last,sort,descending,cancellation);
 /// <summary>
 /// Reads one stable ordered block of a parent's child rows under process-wide explorer admission.
 /// </summary>
 public async Task<AnalysisDatasetPage<AnalysisHierarchyRow>> ReadChildRowsAsync(ulong parent,AnalysisHierarchySort sort,ulong offset,int maximum=128,CancellationToken cancellation=default,bool descending=true){using var admission=AnalysisExplorerAdmission.Acquire();return await ReadChildrenAsync(parent,sort,offset,maximum,cancellation,descending).ConfigureAwait(false);}
 /// <summary>Builds the indexed chart for a parent. A cancelled or superseded request cannot replace the current chart.</summary>
 public Task<bool> LoadChartAsync(ulong parent=0,CancellationToken cancellation=default)
  =>RequestAsync(_charts,token=>_subset is not null?AnalysisIndexedChart.BuildAsync(CurrentSubset(parent),token):AnalysisIndexedChart.BuildAsync(_hierarchy!,parent,token),value=>_chart=value,cancellation);
 /// <summary>
 /// Loads the scope row, one ordered block of children, buckets and ancestors for a visible directory scope.
 /// Only the latest completed request is published.
 /// </summary>
 public Task<bool> LoadPageAsync(
  ulong parent=0,
  AnalysisHierarchySort sort=AnalysisHierarchySort.Metric,ulong offset=0,
  int maximum=128,CancellationToken cancellation=default,bool descending=true)
 {
  // Arguments are checked before lane admission, so bad input throws from the call itself and
  // never faults the returned task.
  ValidateMaximum(maximum);
  if(!Enum.IsDefined(sort))throw new ArgumentOutOfRangeException(nameof(sort));
  // The projection runs only once the lane's serialized turn begins.
  return RequestAsync(_pages,async token=>{
   // This checks the parent against the captured geometry inside the lane, so a mismatch faults
   // this request only.
   if(_subset is not null)CurrentSubset(parent);
   AnalysisHierarchyRow? scope=parent==0?null:await ReadRowAsync(parent,token).ConfigureAwait(false);
   if(scope is not null&&(scope.Path.Kind!=AnalysisKind.Directory||!scope.IsVisible))
    throw new InvalidOperationException("Only a visible directory can be an explorer scope.");
   AnalysisDatasetPage<AnalysisHierarchyRow> children=await ReadChildrenAsync(parent,sort,offset,maximum,token,descending).ConfigureAwait(false);
   var buckets=_subset is null?await _hierarchy!.ReadBucketsAsync(parent,token).ConfigureAwait(false):
    await _subset.ReadBucketsAsync(token).ConfigureAwait(false);
   var ancestors=await ReadAncestorsAsync(scope?.Path,token).ConfigureAwait(false);
   // In a subset, the scope row takes the subset's captured totals so that it matches the child
   // rows shown below it.
   if(_subset is not null&&scope is not null)scope=scope with{Totals=_subset.Totals,Logical=_subset.LogicalTotals};
   return new AnalysisExplorerPage(parent,scope,sort,children,buckets,ancestors.Item1,ancestors.Item2){Descending=descending,GeometrySkipped=GeometrySkipped};
  },value=>_page=value,cancellation);
 }
 /// <summary>
 /// Loads a listed path's ancestors, object metadata, aliases, facts and issues. Alias, fact and
 /// issue offsets page independently.
 /// </summary>
 public Task<bool> InspectAsync(ulong path,ulong aliasOffset=0,ulong factOffset=0,ulong issueOffset=0,int maximum=128,CancellationToken cancellation=default)
 {
  ValidateMaximum(maximum);if(path==0)throw new ArgumentOutOfRangeException(nameof(path));
  return RequestAsync(_inspections,async token=>{
   // Without an ObjectId there are no aliases, and facts are read for the directory path.
   AnalysisHierarchyRow row=await ReadRowAsync(path,token).ConfigureAwait(false);
   var ancestors=await ReadAncestorsAsync(row.Path,token).ConfigureAwait(false);AnalysisObjectMetadata? obj=null;AnalysisDatasetPage<AnalysisPathMetadata> aliases;AnalysisDatasetPage<StorageFact> facts;
   if(row.Path.ObjectId is string objectId){
    obj=await _dataset.ReadObjectAsync(objectId,token).ConfigureAwait(false);
    aliases=await _dataset.ReadAliasesAsync(objectId,aliasOffset,maximum,token).ConfigureAwait(false);
    facts=await _dataset.ReadObjectFactsAsync(objectId,factOffset,maximum,token).ConfigureAwait(false);
   }else{
    // An alias page is always empty without an ObjectId, so only offset zero is accepted.
    if(aliasOffset!=0)throw new ArgumentOutOfRangeException(nameof(aliasOffset));
    aliases=new(0,0,[]);facts=await _dataset.ReadDirectoryFactsAsync(path,factOffset,maximum,token).ConfigureAwait(false);
   }
   AnalysisDatasetPage<AnalysisIssue> issues=await _dataset.ReadPathIssuesAsync(path,issueOffset,maximum,token).ConfigureAwait(false);
   return new AnalysisExplorerInspection(row,obj,ancestors.Item1,ancestors.Item2,aliases,facts,issues);
  },value=>_inspection=value,cancellation);
 }
 private async Task<(ImmutableArray<AnalysisPathMetadata>,bool)> ReadAncestorsAsync(AnalysisPathMetadata? path,CancellationToken cancellation){
  var rows=ImmutableArray.CreateBuilder<AnalysisPathMetadata>();long bytes=0;ulong id=path?.ParentId??0;
  while(id!=0){
   cancellation.ThrowIfCancellationRequested();
   // The chain is capped at 256 ancestors and about 256 KiB of estimated size. False means the
   // chain was truncated. Rows are collected child-first and reversed, so the result is
   // root-first.
   if(rows.Count==256)return(rows.ToImmutable().Reverse().ToImmutableArray(),false);
   AnalysisPathMetadata parent=(await ReadRowAsync(id,cancellation).ConfigureAwait(false)).Path;
   // path is non-null here because id starts non-zero only when path has a parent.
   if(parent.RootId!=path!.RootId||parent.Kind!=AnalysisKind.Directory)throw new InvalidDataException("The captured ancestor chain is inconsistent.");
   // For example, Name 10, RawName 10 and RootId 4 characters, with no ObjectId or identity, gives
   // 384+20+10+8=422.
   long size=384L+parent.Name.Length*2L+parent.RawName.Length+parent.RootId.Length*2L+(parent.ObjectId?.Length??0)*2L+(parent.ObservedIdentity?.Length??0)*2L;
   // The limit is compared as a remaining budget, so bytes+size is never computed past the cap.
   if(size>262144L-bytes)return(rows.ToImmutable().Reverse().ToImmutableArray(),false);
   rows.Add(parent);bytes+=size;id=parent.ParentId;
  }
  return(rows.ToImmutable().Reverse().ToImmutableArray(),true);
 }
 Task<bool> RequestAsync<T>(
  Lane lane,Func<CancellationToken,Task<T>> read,Action<T> publish,CancellationToken cancellation)
 {
  Request? previous;Request request;
  // Synchronous, non-blocking request admission: at most eight live completion tasks.
  lock(_gate){
   ObjectDisposedException.ThrowIf(_disposed,this);cancellation.ThrowIfCancellationRequested();
   // Supersession cancels/replaces only the caller's current request. Completion tasks that
   // are finishing their cancellation bookkeeping continue to occupy a bounded slot.
   if(_active>=8)throw new InvalidOperationException("Eight explorer requests are still completing. Wait before requesting another page or inspection.");
   var acquired=AnalysisExplorerAdmission.Acquire();
   // If building the request throws, the admission acquired just before is released so the slot is
   // not lost.
   try{request=new(cancellation,acquired);}catch{acquired.Dispose();throw;}
   // Each increment here is matched by exactly one decrement in Complete's finally. The previous
   // request is cancelled later, outside the lock.
   previous=lane.Current;lane.Current=request;_active++;
  }
  return Complete();
  async Task<bool> Complete(){
   bool turn=false;
   try{
    try{
     // The previous request may already be disposed. Request.Cancel checks that under its own lock
     // and does nothing in that case.
     previous?.Cancel();
     // Waiting uses the request's own token, so a request superseded while queued never takes the
     // turn. The turn flag records whether Release is owed.
     await lane.Turn.WaitAsync(request.Token).ConfigureAwait(false);turn=true;
     T value=await read(request.Token).ConfigureAwait(false);
     // Publishing is decided under the gate, so disposal or a newer request in the same lane
     // cannot interleave. The caller's own cancellation is rethrown. A superseded or disposed
     // request returns false and leaves the published value unchanged.
     lock(_gate){cancellation.ThrowIfCancellationRequested();if(_disposed||!ReferenceEquals(lane.Current,request))return false;publish(value);return true;}
    }catch(OperationCanceledException)when(request.Token.IsCancellationRequested&&!cancellation.IsCancellationRequested){return false;}
   }finally{
    try{
     // The turn must be released before _active is decremented. Once the count reaches zero after
     // disposal, CloseAsync disposes the lane semaphores, and a later Release would throw
     // ObjectDisposedException.
     if(turn)lane.Turn.Release();
     request.Dispose();
     bool close;
     lock(_gate)
     {
      // Compare per request, so a newer request can own this lane while this one
      // performs tracked cancellation cleanup in the background.
      if(ReferenceEquals(lane.Current,request))lane.Current=null;
      _active--;
      close=BeginClose();
     }
     if(close)await CloseAsync().ConfigureAwait(false);
    }finally{request.ReleaseAdmission();}
   }
  }
 }
 /// <summary>Stops all three lanes, waits for every visible completion task to finish, then disposes accepted leases exactly once.</summary>
 public ValueTask DisposeAsync(){
  // Disposal is idempotent, and every call returns the same close task. Published values are
  // cleared under the gate. Lane requests are cancelled outside the lock, and closing starts here
  // only when nothing is active; otherwise the last request or scope opening to finish starts it.
  Request? pages,inspections,charts;bool close;lock(_gate){if(_disposed)return new(_closed.Task);_disposed=true;_page=null;_inspection=null;_chart=null;pages=_pages.Current;inspections=_inspections.Current;charts=_charts.Current;close=BeginClose();}
  // Cancellation and disposal of _scopeLifetime share this lock and flag. Calling Cancel after
  // CloseAsync has disposed the source would throw.
  lock(_scopeCancelGate)if(!_scopeCancelled){_scopeCancelled=true;_scopeLifetime.Cancel();}
  // Discarding this task is acceptable because CloseAsync routes every failure into _closed.
  pages?.Cancel();inspections?.Cancel();charts?.Cancel();if(close)_=CloseAsync();return new(_closed.Task);
 }
 /// <summary>
 /// Callers hold _gate. Closing can start only once: after disposal, with no live tasks, and not
 /// already started.
 /// </summary>
 bool BeginClose(){if(!_disposed||_active!=0||_closing)return false;_closing=true;return true;}
 /// <summary>
 /// The hierarchy or subset is disposed before the dataset lease it was built from. The semaphores
 /// and the scope token source are disposed only after no request can touch them.
 /// </summary>
 async Task CloseAsync(){
  try{
   try{
    try{
     if(_subset is not null)await _subset.DisposeAsync().ConfigureAwait(false);
     else await _hierarchy!.DisposeAsync().ConfigureAwait(false);
    }finally{await _dataset.DisposeAsync().ConfigureAwait(false);}
   }
   finally{
    _pages.Turn.Dispose();_inspections.Turn.Dispose();_charts.Turn.Dispose();
    lock(_scopeCancelGate){if(!_scopeCancelled){_scopeCancelled=true;_scopeLifetime.Cancel();}_scopeLifetime.Dispose();}
   }
   _closed.TrySetResult();
  }catch(Exception failure){_closed.TrySetException(failure);}
 }
 /// <summary>
 /// The accepted page size is 1 through 512.
 /// </summary>
 static void ValidateMaximum(int maximum){if(maximum<1||maximum>512)throw new ArgumentOutOfRangeException(nameof(maximum));}
 private AnalysisDatasetExplorer(AnalysisDatasetLease dataset,AnalysisDatasetHierarchy.Subset subset){_dataset=dataset;_subset=subset;}
 /// <summary>
 /// Zero means the subset's own parent only when allowDefault is set. For example, with ParentId
 /// 42, a parent of 42 is accepted, 0 is accepted with allowDefault, and 7 throws.
 /// </summary>
 AnalysisDatasetHierarchy.Subset CurrentSubset(ulong parent,bool allowDefault=false)
  {if(_subset is null||(parent!=_subset.ParentId&&(!allowDefault||parent!=0)))
   throw new InvalidOperationException("This request belongs to another captured geometry scope.");return _subset;}
 Task<AnalysisHierarchyRow> ReadRowAsync(ulong path,CancellationToken cancellation)=>_subset is null?_hierarchy!.ReadAsync(path,cancellation):_subset.ReadSnapshotRowAsync(path,cancellation);
 Task<AnalysisDatasetPage<AnalysisHierarchyRow>> ReadChildrenAsync(ulong parent,AnalysisHierarchySort sort,ulong offset,int maximum,CancellationToken cancellation,bool descending)=>_subset is null?_hierarchy!.ReadChildrenAsync(parent,sort,offset,maximum,cancellation,descending):CurrentSubset(parent).ReadChildrenAsync(sort,offset,maximum,cancellation,descending);
 /// <summary>
 /// Opens a second explorer over the same dataset: the same geometry when nothing is skipped, otherwise a
 /// subset below the parent. The returned object must be disposed independently.
 /// </summary>
 public Task<AnalysisDatasetExplorer> CreateScopeAsync(ulong parent,int geometrySkipped=0,CancellationToken cancellation=default)
 {
  if(geometrySkipped<0)throw new ArgumentOutOfRangeException(nameof(geometrySkipped));
  CancellationTokenSource linked;
  // The linked token lets disposal cancel an opening in progress. Incrementing _active keeps
  // CloseAsync from disposing _dataset while Open still retains from it.
  lock(_gate){ObjectDisposedException.ThrowIf(_disposed,this);cancellation.ThrowIfCancellationRequested();if(_active>=8)throw new InvalidOperationException("Eight explorer requests are still completing. Wait before opening another scope.");linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,_scopeLifetime.Token);_active++;}
  return Open();
  async Task<AnalysisDatasetExplorer> Open(){
   try{
    AnalysisDatasetLease retained=await _dataset.RetainAsync(linked.Token).ConfigureAwait(false);AnalysisDatasetHierarchy? retainedHierarchy=null;AnalysisDatasetHierarchy.Subset? subset=null;
    try{
     // Without a skip, the same geometry is reopened. A subset source makes a sibling subset, and
     // a full hierarchy makes a new subset below the parent.
     if(geometrySkipped==0&&_subset is not null)retainedHierarchy=await _subset.OpenHierarchyAsync(linked.Token).ConfigureAwait(false);
     else if(geometrySkipped==0)retainedHierarchy=await _hierarchy!.RetainAsync(linked.Token).ConfigureAwait(false);
     else if(_subset is not null)subset=await _subset.CreateSiblingAsync(parent,geometrySkipped,linked.Token).ConfigureAwait(false);
     else subset=await _hierarchy!.CreateSubsetAsync(parent,geometrySkipped,linked.Token).ConfigureAwait(false);
     // Ownership passes to the new explorer under the gate. Clearing the locals stops the catch
     // block from disposing what the result now owns. If this explorer was disposed meanwhile, the
     // throw sends everything to cleanup.
     AnalysisDatasetExplorer result;lock(_gate){linked.Token.ThrowIfCancellationRequested();ObjectDisposedException.ThrowIf(_disposed,this);result=subset is null?new(retained,retainedHierarchy!):new(retained,subset);retained=null!;retainedHierarchy=null;subset=null;}return result;
    }catch{
     try{if(subset is not null)await subset.DisposeAsync().ConfigureAwait(false);if(retainedHierarchy is not null)await retainedHierarchy.DisposeAsync().ConfigureAwait(false);}
     finally{await retained.DisposeAsync().ConfigureAwait(false);}throw;
    }
   }finally{linked.Dispose();bool close;lock(_gate){_active--;close=BeginClose();}if(close)await CloseAsync().ConfigureAwait(false);}
  }
 }
 /// <summary>Plans from the explorer's retained unfiltered hierarchy without rebuilding it; otherwise the dataset plans.</summary>
 internal async Task<AnalysisRecipePreview> PreviewLargestFoldersAsync(AnalysisRecipeRequest request,CancellationToken cancellation)
 {
  AnalysisDatasetHierarchy? hierarchy=_hierarchy;
  // A filtered hierarchy cannot stand in for the unfiltered plan, so the dataset plans instead.
  if(hierarchy is null||hierarchy.Filter is not null)return await _dataset.PreviewRecipeAsync(request,Metric,cancellation).ConfigureAwait(false);
  AnalysisDatasetDescriptor descriptor;
  using(AnalysisExplorerAdmission.Acquire())
  {
   descriptor=hierarchy.Descriptor;AnalysisRecipePreviews preview=new(request,descriptor.Roots,descriptor.Identity,hierarchy.Metric);
   // The preview holds its own retention, which is released when it ends.
   var retained=await hierarchy.RetainAsync(cancellation).ConfigureAwait(false);
   try{return await retained.PreviewLargestFoldersAsync(preview,cancellation).ConfigureAwait(false);}
   finally{if(retained is not null)await retained.DisposeAsync();}
  }
 }
 /// <summary>
 /// Current is the newest request in this lane, and Turn lets only one read run at a time.
 /// </summary>
 sealed class Lane{internal Request? Current;internal readonly SemaphoreSlim Turn=new(1,1);}
 /// <summary>
 /// Cancel and Dispose share a lock, so cancelling after disposal does nothing. The admission is
 /// released separately, after closing bookkeeping.
 /// </summary>
 sealed class Request : IDisposable{readonly CancellationTokenSource _cancel;readonly IDisposable _admission;bool _disposed;internal CancellationToken Token{get;}readonly object _gate=new();
  internal Request(CancellationToken cancellation,IDisposable admission){_admission=admission;_cancel=CancellationTokenSource.CreateLinkedTokenSource(cancellation);Token=_cancel.Token;}
  internal void Cancel(){lock(_gate)if(!_disposed)_cancel.Cancel();}public void Dispose(){lock(_gate){if(_disposed)return;_disposed=true;_cancel.Dispose();}}
  internal void ReleaseAdmission(){_admission.Dispose();}}
}

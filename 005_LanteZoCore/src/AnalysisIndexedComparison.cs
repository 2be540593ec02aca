/*
 * Holds a finished comparison between a previous and a current entity dataset, built once by
 * BuildAsync and then read through paged queries, charts and captures. BuildAsync fills a State in
 * stages on the device IO scheduler, computes the compatibility verdict with its warnings, and
 * hands the state to the constructor, which takes ownership. Reads go through OwnerUse, which
 * refuses them once the comparison is disposed. Retain hands out up to eight leases, each adding a
 * reference. DisposeAsync drops the comparison's own reference and starts closing only when the
 * count reaches zero.
 */
using System.Buffers.Binary; using System.Collections.Immutable; using System.Diagnostics; namespace LanteZo.Core.Analysis; internal sealed partial class AnalysisIndexedComparison:IAsyncDisposable
{
/// <summary>
/// s_chart is a process-wide 0/1 flag switched with Interlocked, so only one comparison chart can
/// exist at a time.
/// </summary>
static int s_chart;static int s_queryBuild;
/// <summary>
/// _references starts at 1 for the comparison itself and gains one per lease from RetainCore.
/// _closed is completed only by CompleteCloseAsync, and its continuations run asynchronously, so
/// awaiters of DisposeAsync do not run inside TrySetResult.
/// </summary>
readonly AnalysisOwnedDatasetIo<State>_owned;readonly AnalysisComparisonEntities _previous,_current;readonly AnalysisComparisonPaths _paths;readonly Threading.DeviceIoScheduler _io;readonly AnalysisIoDevices _devices;int _readers;bool _disposed;readonly TaskCompletionSource _closed=new(TaskCreationOptions.RunContinuationsAsynchronously);int _references=1;readonly SemaphoreSlim _navigation=new(1,1);
/// <summary>
/// NetChange is computed only when totals are declared comparable, both bases are compatible,
/// neither side has missing totals and neither has unverified identities. Otherwise it stays null,
/// so a change that cannot be trusted is never reported as a number.
/// </summary>
internal static string? IndexCapacityRefusal=>AnalysisComparisonEntities.HasCapacityForPair?null:"One indexed comparison can be open at a time. Close the open comparison and wait for its work to finish before opening another. Saved copies can still be browsed or deleted.";AnalysisIndexedComparison(State state,AnalysisComparisonPaths paths,AnalysisComparisonEntities previous,AnalysisComparisonEntities current,AnalysisComparisonCompatibility compatibility,Threading.DeviceIoScheduler io,AnalysisIoDevices devices){_owned=new(state,io,devices);_paths=paths;_previous=previous;_current=current;_io=io;_devices=devices;Count=state.Rows.Count;Compatibility=compatibility;Taint=AnalysisPrivacy.Join(previous.Descriptor.Taint,current.Descriptor.Taint);var a=previous.Descriptor;var b=current.Descriptor;ChartContext=new(a.Identity,b.Identity,false,a.Coverage,b.Coverage,a.Freshness,b.Freshness,Taint,compatibility,state.Structural);var pt=previous.Totals;var ct=current.Totals;NetChange=!compatibility.ComparableTotals||!pt.CompatibleBasis||!ct.CompatibleBasis||pt.Missing.Count!=0||ct.Missing.Count!=0||pt.IdentityUnverified!=0||ct.IdentityUnverified!=0?null:AnalysisDelta.Between(pt.Known,ct.Known);}
internal AnalysisComparisonCompatibility Compatibility{get;}
internal AnalysisTotals PreviousTotals=>_previous.Totals;internal AnalysisTotals CurrentTotals=>_current.Totals;
internal AnalysisMetric Metric=>_current.Metric;
internal AnalysisTaint Taint{get;}
internal AnalysisComparisonChartContext ChartContext{get;}
internal AnalysisDelta?NetChange{get;}
internal ulong Count{get;}
internal ImmutableDictionary<string,string>RootMapping=>_paths.RootMapping;
/// <summary>
/// The metric must equal the applied one. The lease from Retain passes to the bundle once the
/// bundle is constructed. If the focus path read or the constructor throws, the finally disposes
/// the lease. A FocusNode of 0 skips the focus read, and RootMapping is passed only for structural
/// comparisons.
/// </summary>
internal async Task<AnalysisCapturedIndexedComparisonBundle>CaptureBundleAsync(AnalysisComparisonView view,string previousLabel="Previous observations",ImmutableDictionary<string,string>? previousRootDisplayIds=null,ImmutableDictionary<string,string>? currentRootDisplayIds=null,CancellationToken cancellation=default)
{AnalysisComparisonView.Validate(view);if(view.Metric!=Metric)throw new ArgumentException("Choose the applied comparison metric.",nameof(view));cancellation.ThrowIfCancellationRequested();var retained=Retain();bool transferred=false;try{if(view.FocusNode!=0)await retained.ReadPathAsync(view.PreviousFocus,view.FocusNode,cancellation).ConfigureAwait(false);var capture=new AnalysisCapturedIndexedComparisonBundle(retained,_io,_devices,view,ChartContext.Structural?RootMapping:null,previousLabel,previousRootDisplayIds,currentRootDisplayIds);transferred=true;return capture;}finally{if(!transferred)await retained.DisposeAsync().ConfigureAwait(false);}}
internal Task<AnalysisCapturedIndexedComparisonReport>CaptureReportAsync(AnalysisComparisonView view,AnalysisReportFormat format,Query? applied=null,bool entire=false,CancellationToken cancellation=default)=>AnalysisCapturedIndexedComparisonReport.CreateAsync(this,_io,_devices,view,format,applied,entire,cancellation);
/// <summary>
/// On success the returned Chart owns the lease, hierarchy and scratch state, and s_chart stays
/// set. On any failure the finally releases the scratch state first, then closes the hierarchy and
/// the lease, and clears the flag only if this call set it.
/// </summary>
internal async Task<Chart>BuildChartAsync(bool previous,CancellationToken cancellation=default)
{cancellation.ThrowIfCancellationRequested();var reader=Retain();AnalysisDatasetHierarchy? hierarchy=null;ChartState? state=null;bool admitted=false,transferred=false;
// If the compare-exchange finds 1, the call throws before admitted is set, so the finally of this
// failed call does not clear a flag owned by the open chart.
try{using(AnalysisExplorerAdmission.Acquire()){if(Interlocked.CompareExchange(ref s_chart,1,0)!=0)throw new InvalidOperationException("The indexed comparison chart place is in use. Close the other chart first.");admitted=true;
// The finally copies whatever the build produced even when BuildAsync throws, so partly built
// hierarchy and state are still cleaned up by the outer finally.
var build=new ChartBuild{previous=previous,owner=this,cancellation=cancellation};try{await reader.UseAsync(build.BuildAsync).ConfigureAwait(false);}finally{hierarchy=build.hierarchy;state=build.state;}cancellation.ThrowIfCancellationRequested();var chart=new Chart(this,reader,hierarchy!,state!,previous);transferred=true;return chart;}
}finally{if(!transferred){try{if(state!=null)await AnalysisIo.ReleaseScratchAsync(_io,_devices,state).ConfigureAwait(false);}finally{await CloseAsync(hierarchy,reader).ConfigureAwait(false);}if(admitted)Interlocked.Exchange(ref s_chart,0);}}}
/// <summary>
/// Produces a 9-byte key: the kind byte, then the path as big-endian. Byte order therefore sorts
/// like numeric order within one kind. For example, kind 2 with path 1 gives 02 00 00 00 00 00 00
/// 00 01.
/// </summary>
static byte[]ChartKey(byte kind,ulong path){var bytes=new byte[9];bytes[0]=kind;BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(1),path);return bytes;}
/// <summary>
/// Maps "scope" to 0 and "n:42" to 42. NumberStyles.None rejects signs and whitespace, so "n:+5",
/// "n: 5", "n:" and "n:0" all throw, which keeps 0 reserved for the scope.
/// </summary>
static ulong PathId(string key){if(key=="scope")return 0;if(!key.StartsWith("n:",StringComparison.Ordinal)||!ulong.TryParse(key.AsSpan(2),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var id)||id==0)throw new ArgumentException("Choose a recorded folder chart scope.",nameof(key));return id;}
/// <summary>
/// Each field is written as a 4-byte little-endian length followed by its UTF-8 bytes, so "ab","c"
/// and "a","bc" hash differently. Includes are sorted ordinally, so their order does not matter,
/// and Method is not hashed. The result is 33 bytes: a status byte (1 when DirectoryId is present)
/// followed by the 32-byte SHA-256.
/// </summary>
static byte[]BasisHash(StorageFact fact){using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);void Field(string value){var bytes=BasisUtf8.GetBytes(value);Span<byte>length=stackalloc byte[4];BinaryPrimitives.WriteInt32LittleEndian(length,bytes.Length);hash.AppendData(length);hash.AppendData(bytes);}Field(fact.ComponentId);Field(fact.BasisId);foreach(var include in fact.Includes.Order(StringComparer.Ordinal))Field(include);var status=fact.DirectoryId.HasValue?(byte)1:(byte)0;var hashed=hash.GetHashAndReset();var result=new byte[1+hashed.Length];result[0]=status;hashed.CopyTo(result.AsSpan(1));return result;}
/// <summary>
/// Compares exactly the fields that BasisHash covers, with includes sorted and compared ordinally;
/// Method is ignored as it is there.
/// </summary>
static bool SameBasis(StorageFact a,StorageFact b)=>a.DirectoryId.HasValue==b.DirectoryId.HasValue&&a.ComponentId==b.ComponentId&&a.BasisId==b.BasisId&&a.Includes.Order(StringComparer.Ordinal).SequenceEqual(b.Includes.Order(StringComparer.Ordinal),StringComparer.Ordinal);
/// <summary>
/// Cost is 1024 plus 2 per character of the three strings, plus 2 per character and 32 per include.
/// For example, lengths 4, 6 and 2 with one 10-character include give 1024+24+52=1100. checked
/// throws OverflowException if the total exceeds int.
/// </summary>
static int FactCost(StorageFact f)=>checked((int)(1024+((long)f.ComponentId.Length+f.BasisId.Length+f.Method.Length)*2+f.Includes.Sum(x=>(long)x.Length*2+32)));
/// <summary>
/// The basis check runs only for OnDisk. Both BasisSubset walks are advanced in slices that stop
/// after 512 steps, 262144 counted bytes or 20 ms, which returns the scheduler between slices. The
/// outer loop resubmits work until both walks finish, advancing the old side before the new one.
/// </summary>
static async Task<AnalysisComparisonCompatibility>CompatibilityAsync(SourceInfo previous,SourceInfo current,AnalysisDatasetDescriptor a,AnalysisDatasetDescriptor b,AnalysisMetric metric,AnalysisTotals at,AnalysisTotals bt,ImmutableDictionary<string,string>map,bool structural,Threading.DeviceIoScheduler io,AnalysisIoDevices devices,CancellationToken cancellation)
{bool basis=true;if(metric==AnalysisMetric.OnDisk){var oldDirectories=new BasisSubset(previous,current);var newDirectories=new BasisSubset(current,previous);while(!oldDirectories.Finished||!newDirectories.Finished)await AnalysisIo.Run(io,devices,token=>{int steps=0,bytes=0;var sw=Stopwatch.StartNew();while(!oldDirectories.Finished||!newDirectories.Finished)
{if(steps++>=512||bytes>=262144)break;token.ThrowIfCancellationRequested();bytes+=oldDirectories.Finished?newDirectories.Step(token):oldDirectories.Step(token);
// When either walk reports incomplete file coverage, the basis is still accepted if one side has
// no file facts and no files, its policy lists bases, and the other side accepts its file bases.
// The result is then ANDed with both totals' basis flags and both directory verdicts.
if(sw.ElapsedMilliseconds>=20)break;}return true;},cancellation).ConfigureAwait(false);if(!oldDirectories.Files||!newDirectories.Files)basis=(previous.FileFacts==0&&!previous.HasFiles&&a.Policy.BasisIds.Length>0&&current.FileBasesAcceptedByPeer)||(current.FileFacts==0&&!current.HasFiles&&b.Policy.BasisIds.Length>0&&previous.FileBasesAcceptedByPeer)?true:false;basis&=at.CompatibleBasis&&bt.CompatibleBasis&&oldDirectories.Directories&&newDirectories.Directories;}
// Only the counts are compared. A mapping of 3 pairs against 4 active roots on either side sets
// roots false.
bool roots=map.Count==a.Roots.Count(r=>r.Disposition==AnalysisRootDisposition.Active)&&map.Count==b.Roots.Count(r=>r.Disposition==AnalysisRootDisposition.Active);
bool encodings=map.All(pair=>previous.Encodings[ValidRootIndex(a.Roots,pair.Key)]==current.Encodings[ValidRootIndex(b.Roots,pair.Value)]);
// Host continuity requires a non-structural comparison, equal host profiles that carry host
// context, and a matching captured binding for every mapped pair. Single throws if a mapped id is
// absent or repeated among the roots.
bool host=!structural&&a.Identity.HostProfileIdentity is{HasHostContext:true}h&&h==b.Identity.HostProfileIdentity&&map.All(pair=>AnalysisComparison.SameCapturedBinding(a.Roots.Single(r=>r.Id==pair.Key),b.Roots.Single(r=>r.Id==pair.Value)));
bool compatibleScan=a.Policy.Fingerprint==b.Policy.Fingerprint;var warnings=ImmutableArray.CreateBuilder<string>();
if(!compatibleScan)warnings.Add("Scan policies differ. Values are shown side by side; affected differences are unknown.");
if(!basis)warnings.Add("Allocation components or bases differ. No combined allocation difference is inferred.");
if(!roots)warnings.Add("Only some captured roots match. Unmapped observations and the total difference are unknown.");
if(!encodings)warnings.Add("Raw name representations differ between these roots. Missing entries and differences are unknown.");
// The structural and path-based warnings exclude each other. Host continuity, when established,
// adds neither.
if(structural)warnings.Add("Explicit structural comparison. Matching paths do not establish object identity or continuity.");
else if(!host)warnings.Add("Path-based comparison. Captured host/profile and source-binding continuity are not established.");
if(!previous.Complete)warnings.Add("Earlier coverage is incomplete or stale. Missing earlier entries are previously unknown, not additions.");
if(!current.Complete)warnings.Add("Current coverage is incomplete or stale. Missing current entries are unknown, not removals.");
// The Previous/Current order is kept as chosen; a later previous observation only adds a warning.
if(a.Identity.ObservedUtc>b.Identity.ObservedUtc)warnings.Add("The chosen previous inventory was observed later. Differences follow the selected Previous/Current order.");
// Added unconditionally, so the warning list is never empty.
warnings.Add("All values are metadata observations over an interval. Unchanged metadata does not prove unchanged content.");
// Root coverage and encoding equality are combined into one flag.
return new(compatibleScan,basis,roots&&encodings,host,previous.Complete,current.Complete,warnings.ToImmutable());}
/// <summary>
/// The page is produced by the owned state; OwnerUse only guards against use after disposal.
/// </summary>
internal Task<AnalysisDatasetPage<AnalysisIndexedComparisonRow>>ReadAsync(ulong offset=0,int maximum=256,CancellationToken cancellation=default)=>OwnerUse(()=>_owned.RunAsync((state,token)=>state.Page(offset,maximum,token),cancellation));
internal Task<AnalysisDatasetPage<AnalysisPathMetadata>>ReadMembersAsync(bool previous,ulong entity,ulong offset=0,int maximum=256,CancellationToken cancellation=default)=>OwnerUse(()=>ReadMembersCoreAsync(previous,entity,offset,maximum,cancellation));
Task<AnalysisDatasetPage<AnalysisPathMetadata>>ReadMembersCoreAsync(bool previous,ulong entity,ulong offset,int maximum,CancellationToken cancellation)=>_owned.UseAsync(_=>(previous?_previous:_current).ReadMembersAsync(entity,offset,maximum,cancellation));
internal Task<AnalysisComparisonAccountingEntity>ReadSideAsync(bool previous,ulong entity,CancellationToken cancellation=default)=>OwnerUse(()=>ReadSideCoreAsync(previous,entity,cancellation));
/// <summary>
/// Entities are 1-based here: entity 1 reads offset 0. Entity 0, or one past the end (an empty
/// page), throws ArgumentOutOfRangeException.
/// </summary>
Task<AnalysisComparisonAccountingEntity>ReadSideCoreAsync(bool previous,ulong entity,CancellationToken cancellation)=>_owned.UseAsync(async _=>{if(entity==0)throw new ArgumentOutOfRangeException(nameof(entity));var page=await (previous?_previous:_current).ReadAsync(entity-1,1,cancellation).ConfigureAwait(false);return page.Rows.Length!=1?throw new ArgumentOutOfRangeException(nameof(entity)):page.Rows[0];});
/// <summary>
/// The lock covers the disposed check and the synchronous start of use, so DisposeAsync cannot set
/// _disposed between the check and the start. The awaited work continues after the lock is
/// released.
/// </summary>
Task<T>OwnerUse<T>(Func<Task<T>>use){lock(_gate){ObjectDisposedException.ThrowIf(_disposed,this);return use();}}
readonly object _gate=new();
internal ReadLease Retain(){lock(_gate){ObjectDisposedException.ThrowIf(_disposed,this);return RetainCore();}}
/// <summary>
/// Each lease adds one reader and one reference. A ninth concurrent lease throws instead of
/// waiting.
/// </summary>
ReadLease RetainCore(){if(_readers>=8)throw new InvalidOperationException("The eight comparison reader places are in use.");ReadLease reader=new(this);_readers++;_references++;return reader;}
/// <summary>
/// Repeated calls only return the same task. Closing starts here only if no lease still holds a
/// reference, and the returned task completes when _closed does.
/// </summary>
public ValueTask DisposeAsync(){lock(_gate){if(!_disposed){_disposed=true;if(--_references==0)_=CompleteCloseAsync();}
return new(_closed.Task);}}
/// <summary>
/// Closing failures go into _closed, so they surface to everyone awaiting DisposeAsync instead of
/// being lost in the discarded task.
/// </summary>
async Task CompleteCloseAsync(){try{await DisposeCoreAsync().ConfigureAwait(false);_closed.TrySetResult();}catch(Exception exception){_closed.TrySetException(exception);}}
/// <summary>
/// Disposes the owned state first, then the entities and paths. The second step still runs if the
/// first fails, and two failures are combined into one AggregateException.
/// </summary>
async Task DisposeCoreAsync()
{Exception? failure=null;try{await _owned.DisposeAsync().ConfigureAwait(false);}
catch(Exception exception){failure=exception;}
try{await CloseAsync(_current,_previous,_paths).ConfigureAwait(false);}
catch(Exception exception){failure=failure is null?exception:new AggregateException(failure,exception);}
// ExceptionDispatchInfo rethrows with the original stack trace preserved.
if(failure is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();}
/// <summary>
/// Disposes in argument order, skipping nulls and continuing past failures. Three failures nest as
/// AggregateException(AggregateException(f1,f2),f3).
/// </summary>
internal static async Task CloseAsync(params IAsyncDisposable?[]owners)
{Exception? failure=null;foreach(var owner in owners)if(owner!=null)
try{await owner.DisposeAsync().ConfigureAwait(false);}
catch(Exception exception){failure=failure is null?exception:new AggregateException(failure,exception);}
if(failure is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();}
/// <summary>
/// The base readers for both sides are built before CompatibilityAsync, which reads them through
/// the SourceInfo objects, and they are closed right after it. Identity readers and links are built
/// only when the verdict reports a verified identity context. If any stage throws or is cancelled,
/// the finally releases the state's scratch data.
/// </summary>
internal static async Task<AnalysisIndexedComparison>BuildAsync(AnalysisComparisonPaths paths,AnalysisComparisonPaths.State pathState,AnalysisComparisonEntities previous,AnalysisComparisonEntities.State a,AnalysisComparisonEntities current,AnalysisComparisonEntities.State b,bool structural,Threading.DeviceIoScheduler io,AnalysisIoDevices devices,CancellationToken cancellation)
{var state=new State(pathState,a,b,previous.Descriptor,current.Descriptor,paths.RootMapping,structural);bool transferred=false;try{await AnalysisIo.Run(io,devices,_=>{state.Initialize();return true;},cancellation).ConfigureAwait(false);var oldInfo=new SourceInfo(previous.Descriptor,a.Graph,current.Descriptor);var newInfo=new SourceInfo(current.Descriptor,b.Graph,previous.Descriptor);using(var entries=oldInfo.Entries(cancellation,current.Metric==AnalysisMetric.OnDisk).GetEnumerator())state.OldBases=oldInfo.Bases=await BuildReaderAsync(state.Workspace,entries,20_000_000,io,devices,cancellation,oldInfo.Duplicate).ConfigureAwait(false);using(var entries=newInfo.Entries(cancellation,current.Metric==AnalysisMetric.OnDisk).GetEnumerator())state.NewBases=newInfo.Bases=await BuildReaderAsync(state.Workspace,entries,20_000_000,io,devices,cancellation,newInfo.Duplicate).ConfigureAwait(false);var compatibility=await CompatibilityAsync(oldInfo,newInfo,previous.Descriptor,current.Descriptor,current.Metric,previous.Totals,current.Totals,paths.RootMapping,structural,io,devices,cancellation).ConfigureAwait(false);state.Compatibility=compatibility;await AnalysisIo.Run(io,devices,_=>{state.CloseBases();return true;},cancellation).ConfigureAwait(false);using(var entries=state.PathEntries(cancellation).GetEnumerator())state.PathEdges=await BuildReaderAsync(state.Workspace,entries,10_000_000,io,devices,cancellation,static(_,_,_)=>true).ConfigureAwait(false);if(compatibility.VerifiedIdentityContext){using(var entries=state.IdentityEntries(a,cancellation).GetEnumerator())state.OldIdentities=await BuildReaderAsync(state.Workspace,entries,10_000_000,io,devices,cancellation,null).ConfigureAwait(false);using(var entries=state.IdentityEntries(b,cancellation).GetEnumerator())state.NewIdentities=await BuildReaderAsync(state.Workspace,entries,10_000_000,io,devices,cancellation,null).ConfigureAwait(false);await BuildIdentityLinksAsync(state,current.Count,io,devices,cancellation).ConfigureAwait(false);}
// The fallback is sealed before the forward edges (false) and the incoming edges (true) are built.
await AnalysisIo.Run(io,devices,token=>{state.SealFallback(token);return true;},cancellation).ConfigureAwait(false);using(var entries=state.EdgeEntries(false,cancellation).GetEnumerator())state.Edges=await BuildReaderAsync(state.Workspace,entries,20_000_000,io,devices,cancellation,static(_,_,_)=>true).ConfigureAwait(false);using(var entries=state.EdgeEntries(true,cancellation).GetEnumerator())state.Incoming=await BuildReaderAsync(state.Workspace,entries,20_000_000,io,devices,cancellation,static(_,_,_)=>true).ConfigureAwait(false);
// Rows are built only after both edge readers exist.
await BuildRowsAsync(state,previous.Count,current.Count,current.Metric,io,devices,cancellation).ConfigureAwait(false);
// Rows are sealed before the rank order reader is built from them.
await AnalysisIo.Run(io,devices,token=>{state.SealRows(token);return true;},cancellation).ConfigureAwait(false);using(var entries=state.RankEntries(cancellation).GetEnumerator())state.Order=await BuildReaderAsync(state.Workspace,entries,20_000_000,io,devices,cancellation,null).ConfigureAwait(false);
await AnalysisIo.Run(io,devices,_=>{state.FinishBuild();return true;},cancellation).ConfigureAwait(false);
// Cancellation is checked once more before ownership moves to the constructor. From then on the
// state is disposed with the comparison, not released here.
cancellation.ThrowIfCancellationRequested();var comparison=new AnalysisIndexedComparison(state,paths,previous,current,compatibility,io,devices);transferred=true;return comparison;}finally{if(!transferred)await AnalysisIo.ReleaseScratchAsync(io,devices,state).ConfigureAwait(false);}}
/// <summary>
/// Delegates to the chosen side's entities, inside the owned-state scope and behind the disposal
/// check.
/// </summary>
internal Task<ulong>FindMemberOffsetAsync(bool previous,ulong entity,ulong path,CancellationToken cancellation=default)=>OwnerUse(()=>_owned.UseAsync(_=>(previous?_previous:_current).FindMemberOffsetAsync(entity,path,cancellation)));
}

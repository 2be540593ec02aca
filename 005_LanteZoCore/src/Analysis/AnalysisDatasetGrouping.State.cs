/*
 * Holds the build state for a dataset grouping and exposes asynchronous reads over it. State takes
 * its own retain on the indexed graph, borrows a scratch workspace and allocates seven scratch
 * vectors, whose checkpoints and sorted index readers back the member, reference and summary
 * tables. Public methods do their work through _owned.UseAsync and AnalysisIo.Run and slice long
 * scans into batches capped by a row count, a cost budget or 20 ms. Sort keys are laid out so
 * plain byte order gives descending values with missing measurements after known ones, and
 * OrderedPosition walks that order backwards for ascending requests.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using LanteZo.Core.Threading;
namespace LanteZo.Core.Analysis;
public sealed partial class AnalysisDatasetGrouping:IAsyncDisposable
{
    /// <summary>
    /// Shared by every instance; at most two holders can be inside it at once.
    /// </summary>
    static readonly SemaphoreSlim Builds=new(2,2);
    private sealed partial class State:IAnalysisScratchOwned,IDisposable
    {
        /// <summary>
        /// State is created only through Create, which allocates every writer before returning, so
        /// a caller never sees a State with a null writer.
        /// </summary>
        internal AnalysisReportBases MeasurementBases;
        ulong _path=1,_charge=1;
        internal readonly AnalysisIndexedGraphReader Graph;
        internal AnalysisScratchWorkspace Workspace;
        internal readonly AnalysisMetric Metric;
        internal readonly AnalysisGroupingDimension Dimension;
        internal readonly AnalysisTotals Totals;
        /// <summary>
        /// Checkpoints taken from the writers below; readers of finished tables go through these
        /// rather than the writers.
        /// </summary>
        internal AnalysisScratchVectorCheckpoint Members,Charges,References,Summaries;
        internal AnalysisScratchVectorCheckpoint MemberPlacements,ReferencePlacements;
        /// <summary>
        /// These stay null until the matching table has been sorted, so reads that need them belong
        /// after the build.
        /// </summary>
        internal AnalysisSortedIndexReader? MemberIndex,ChargeIndex,ReferenceIndex,Lookup,Order,MemberOrder,ReferenceOrder;
        AnalysisScratchVector? _memberWriter,_chargeWriter,_referenceWriter,_summaryWriter,_memberPlacementWriter,_referencePlacementWriter;
        /// <summary>
        /// True only once the build stage has reached Done.
        /// </summary>
        internal bool Emitted=>_stage==BuildStage.Done;
        BuildStage _stage;ulong _objectAt,_aliasAt,_seenAliases;AnalysisIndexRange _objects,_aliases;AnalysisNode? _pendingPath;AnalysisObject? _aliasObject;AnalysisObjectCharge? _current;
        AnalysisGroupDefinition? _definition,_first;AnalysisGroupDefinition? _cachedDefinition;AnalysisGroupKind _kind,_cachedKind;bool _cross,_referencesPass;bool _cachedShared;bool _cachedDirectory;string? _cachedObject;ulong _cachedPath;
        readonly ulong[] _positions=new ulong[3];
        readonly AnalysisSortEntry?[] _heads=new AnalysisSortEntry?[3];
        /// <summary>
        /// Counts per measurement state of entries whose value could not be measured, kept apart
        /// for the current group and for the running total over all groups.
        /// </summary>
        readonly Dictionary<MeasurementState,ulong> _missing=[],_logicalMissing=[],_allMissing=[],_allLogicalMissing=[];
        readonly ulong[] _lastPath=new ulong[3];
        AnalysisGroupDefinition? _foldDefinition;AnalysisGroupKind _foldKind;
        /// <summary>
        /// 128-bit accumulators, so sums of many 64-bit values cannot overflow.
        /// </summary>
        System.UInt128 _known,_unverified,_logical,_allKnown,_allUnverified,_allLogical;
        ulong _files;
        ulong _memberCount,_chargeCount,_allFiles;
        readonly Dictionary<MeasurementState,ulong> _placementMissing=[],_sharedMissing=[],_referenceMissing=[];
        ulong _placementPath,_placementEvent;
        System.UInt128 _placementKnown,_placementUnverified;
        bool _placementShared,_placementReference;
        System.UInt128 _sharedKnown,_sharedUnverified;
        ulong _sharedCharges;
        System.UInt128 _referenceLogical;
        ulong _referenceFiles;
        internal AnalysisSortedIndexReader? GroupGeometry,MemberGeometry;
        AnalysisScratchVector? _visibilityWriter;
        internal AnalysisScratchVectorCheckpoint? Visibility;
        internal AnalysisSortedIndexReader? VisibilityIndex;
        bool _visibilityStarted;int _visibilityRoot;ulong _visibilitySeen;
        readonly Stack<VisibilityFrame> _visibilityFrames=new();
        State(AnalysisIndexedGraphReader graph,AnalysisScratchWorkspace workspace,AnalysisMetric metric,AnalysisTotals totals,AnalysisGroupingDimension dimension){Graph=graph;Workspace=workspace;Metric=metric;Totals=totals;Dimension=dimension;}
        /// <summary>
        /// Once the State owns the graph retain and the workspace, the locals are set to null so
        /// the catch closes them only through the State and never twice. On failure, state,
        /// workspace and graph are closed in that order; if Close hands back an exception, that one
        /// is rethrown with its captured stack, otherwise the original exception propagates. The
        /// summary writer gets room for two more records than the default.
        /// </summary>
        internal static State Create(AnalysisIndexedGraphReader source,AnalysisMetric metric,AnalysisTotals totals,AnalysisGroupingDimension dimension){AnalysisIndexedGraphReader? graph=null;AnalysisScratchWorkspace? workspace=null;State? state=null;try{graph=source.Retain();workspace=graph.BorrowWorkspace();state=new State(graph,workspace,metric,totals,dimension);graph=null;workspace=null;state._memberWriter=CreateVector(state.Workspace);state._chargeWriter=CreateVector(state.Workspace);state._referenceWriter=CreateVector(state.Workspace);state._summaryWriter=CreateVector(state.Workspace,10000002);state._memberPlacementWriter=CreateVector(state.Workspace);state._referencePlacementWriter=CreateVector(state.Workspace);state._visibilityWriter=CreateVector(state.Workspace);return state;}catch{Exception? close=null;Close(state,ref close);Close(workspace,ref close);Close(graph,ref close);if(close!=null)ExceptionDispatchInfo.Capture(close).Throw();throw;}}
        /// <summary>
        /// A null id gives null; otherwise the id must match exactly one ObjectIds entry, and zero
        /// or several matches are treated as a corrupt dataset.
        /// </summary>
        internal AnalysisObject? Object(string? id,CancellationToken token){if(id==null)return null;var range=Graph.Find(AnalysisIndexedGraphRevision.ObjectIds,AnalysisGraphKeys.Text(id),false,token);if(range.Count!=1)throw AnalysisDatasetGrouping.Invalid();return Graph.ReadObject(Graph.ReadIndex(AnalysisIndexedGraphRevision.ObjectIds,range.First,token).Value,token);}
        /// <summary>
        /// Classification also depends on the graph header's identity and roots, not only on the
        /// node.
        /// </summary>
        AnalysisGroupDefinition Classify(AnalysisNode node,AnalysisObject? obj)=>AnalysisGroupingRules.Classify(Dimension,node,obj,Graph.Header.Identity,Graph.Header.Roots);
        /// <summary>
        /// If the vector cannot be built, the arena is disposed here because nothing else owns it
        /// yet; should disposal fail too, both exceptions surface together in an
        /// AggregateException.
        /// </summary>
        private static AnalysisScratchVector CreateVector(AnalysisScratchWorkspace workspace,int records=10000000)
        {
            var arena=workspace.CreateArena();
            try{return new AnalysisScratchVector(arena,records,2029758,true);}catch(Exception exception){try{arena.Dispose();}catch(Exception close){throw new AggregateException(exception,close);}throw;}
        }
    }
    public Task<AnalysisDatasetPage<AnalysisTreeItem>> ReadGeometryAsync(string? groupKey=null,ulong offset=0,int maximum=128,CancellationToken cancellation=default)=>ReadAsync((state,token)=>state.ReadGeometry(groupKey,offset,maximum,token),cancellation);
    /// <summary>
    /// The new grouping shares a retained State; if its constructor throws, that retain is released
    /// on the I/O worker so the State is not leaked.
    /// </summary>
    public Task<AnalysisDatasetGrouping> RetainAsync(CancellationToken cancellation=default)=>ReadAsync((state,_) =>{var retained=state.Retain();try{return new AnalysisDatasetGrouping(retained,Descriptor,_io,_device,Filter);}catch{AnalysisIo.CloseOnWorker(retained);throw;}},cancellation);
    static bool HasSharedBucket(AnalysisDatasetGroup group)=>group.HasSharedAccounting;
    /// <summary>
    /// The key is the group key prefixed with "group-shared:", so it cannot clash with the group's
    /// own item. One flag is set when the shared bucket has missing measurements or, for the
    /// unique-file-size metric, unverified identity.
    /// </summary>
    static AnalysisTreeItem SharedGeometryItem(AnalysisDatasetGroup group,AnalysisMetric metric)=>new("group-shared:"+group.Definition.Key,group.Definition.Key,"Shared files — charged once",null,AnalysisKind.Special,true,true,AnalysisGroupedChart.Area(group.Shared,metric),default,0,group.Shared.Missing.Count!=0||metric==AnalysisMetric.UniqueFileSize&&group.Shared.IdentityUnverified!=default,false,"shared",[],[]){IdentityUnverified=group.Shared.IdentityUnverified,LogicalUnknown=true};
    /// <summary>
    /// The first 8 bytes of the geometry order key are dropped and an unknown-flag byte is
    /// appended. Outside overview mode, the parent key's hash goes first, so siblings form one
    /// contiguous prefix range.
    /// </summary>
    static byte[] GeometryKey(AnalysisTreeItem item,bool overview){var tie=AnalysisGeometryOrder.Key(0,item).AsSpan(8).ToArray();var tail=new[]{(byte)(item.Unknown?1:0)};return overview?Join(tie,tail):Join(Hash(item.ParentKey!),tie,tail);}
    /// <summary>
    /// Values are stored as MaxValue minus the value in big-endian, so ascending byte order is
    /// descending value: 5 becomes MaxValue-5 and sorts before 3. The flag byte, 0 for measured and
    /// 1 for missing, puts missing entries after measured ones under the same prefix. Name sorting
    /// uses the name key with a fixed 0 byte.
    /// </summary>
    static byte[] OrderKey(byte[] prefix,byte[] tie,string name,ulong id,AnalysisTableSort field,System.UInt128 value,bool missing,MeasurementState state){if(field==AnalysisTableSort.Name){var key=AnalysisHierarchyNameKey.Create(0,id,name);return Join(prefix,[0],key.AsSpan(8).ToArray(),tie);}var order=System.UInt128.MaxValue-(field==AnalysisTableSort.MeasurementState?(System.UInt128)(int)state:value);var bytes=new byte[16];BinaryPrimitives.WriteUInt64BigEndian(bytes,(ulong)(order>>64));BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(8),(ulong)order);return Join(prefix,[missing?(byte)1:(byte)0],bytes,tie);}
    /// <summary>
    /// The index holds each prefix in descending order, so a descending request is a direct offset.
    /// An ascending one reads the measured part backwards, then the missing part. Example:
    /// First=100, Count=10 with 7 measured; position 0 gives 106 and 6 gives 100; position 7 gives
    /// 107, or 109 when sorting by measurement state. For Name the whole range counts as measured
    /// and is simply reversed.
    /// </summary>
    static ulong OrderedPosition(AnalysisSortedIndexReader index,byte[] prefix,AnalysisIndexRange range,ulong position,AnalysisTableSort field,bool descending,CancellationToken token){
        if(descending)return range.First+position;
        var valid=field==AnalysisTableSort.Name?range:index.PrefixRange(Join(prefix,[0]),token);
        if(position<valid.Count)return valid.First+valid.Count-1-position;
        return field==AnalysisTableSort.MeasurementState?range.First+range.Count-1-(position-valid.Count):range.First+position;
    }
    public Task<AnalysisSelection> CaptureMembersAsync(string? groupKey=null,int maximumPaths=100000,CancellationToken cancellation=default)=>CaptureMembersCoreAsync(groupKey,maximumPaths,false,cancellation);
    public Task<AnalysisSelection> CaptureMatchingFilesAsync(string? groupKey=null,int maximumPaths=100000,CancellationToken cancellation=default)=>CaptureMembersCoreAsync(groupKey,maximumPaths,true,cancellation);
    async Task<AnalysisSelection> CaptureMembersCoreAsync(string? groupKey,int maximumPaths,bool filesOnly,CancellationToken cancellation){
        // Accepts 1 to 100,000 paths.
        if(maximumPaths<1||maximumPaths>100000)throw new ArgumentOutOfRangeException(nameof(maximumPaths));
        cancellation.ThrowIfCancellationRequested();
        using var _=AnalysisExplorerAdmission.Acquire();
        // The capture reads each group's placements through its own order and hash (every group
        // at All groups) and, for matching files, keeps regular files included by policy.
        return await _owned.UseAsync(new MemberSelectionScope{owner=this,groupKey=groupKey!,maximumPaths=maximumPaths,filesOnly=filesOnly,cancellation=cancellation}.SelectAsync).ConfigureAwait(false);
    }
    public Task<Subset> CreateSubsetAsync(string groupKey,int skipped,CancellationToken cancellation=default)=>Subset.CreateAsync(this,groupKey,skipped,cancellation);
    /// <summary>
    /// A scope that is null or "scope" means all groups. Marks are counted as missing, hidden by
    /// the filter, included or excluded.
    /// </summary>
    public async Task<AnalysisSelectionVisibility> ClassifyMarksAsync(System.Collections.Immutable.ImmutableHashSet<ulong> marks,string? scope=null,CancellationToken cancellation=default){
        using var counter=new AnalysisMarkCounter(marks);
        cancellation.ThrowIfCancellationRequested();using var _=AnalysisExplorerAdmission.Acquire();
        return await _owned.UseAsync(async state=>{
            AnalysisDatasetGroup? group=scope is null||scope=="scope"?null:await AnalysisIo.Run(_io,_device,token=>state.Group(scope,token),cancellation).ConfigureAwait(false);
            // Each I/O run handles one bounded batch and returns, so other work can use the device
            // between batches; the loop repeats until every mark is counted.
            while(!counter.Complete){
                await AnalysisIo.Run(_io,_device,token=>{
                    int rows=0;long cost=0;var timer=Stopwatch.StartNew();
                    // The row and cost limits are tested before counter.Next, so a spent budget
                    // never takes a path it will not classify. Each row adds 1024 to cost, so with
                    // no filter cost a batch stops after 256 rows.
                    while(rows++<512&&cost<262144&&counter.Next(out var path)){
                        token.ThrowIfCancellationRequested();
                        var visible=state.SelectionVisibility(path,token);
                        if(visible==null){counter.Count(AnalysisMarkPlace.Missing);}
                        else if(!visible.Value){counter.Count(AnalysisMarkPlace.HiddenByFilter);}
                        else{
                            bool belongs;
                            // For a group scope, membership is checked in the reference table when
                            // the group has a non-default kind.
                            if(group!=null)belongs=state.HasMember(group.Definition.Key,path,group.Kind!=default,token);
                            else{var node=state.Graph.ReadPath(path,token);cost+=AnalysisIndexedFilter.Cost(node);
                                // Without a group, a directory is checked against the directory
                                // group's reference table, a regular file included by policy
                                // against its classified group, and any other node counts as
                                // excluded. For the ModifiedAge dimension the object is loaded
                                // only when the node carries no times.
                                belongs=node.Kind==AnalysisKind.Directory?state.HasMember(AnalysisGroupingRules.Directory.Key,path,true,token):node is{Kind:AnalysisKind.File,IncludedByPolicy:true}&&state.HasMember(AnalysisGroupingRules.Classify(Dimension,node,Dimension==AnalysisGroupingDimension.ModifiedAge&&node.Times==null?state.Object(node.ObjectId,token):null,Descriptor.Identity,Descriptor.Roots).Key,path,false,token);}
                            counter.Count(belongs?AnalysisMarkPlace.Included:AnalysisMarkPlace.Excluded);
                        }
                        cost+=1024;
                        // Also ends the batch after 20 ms, whatever the row count.
                        if(timer.ElapsedMilliseconds>=20)break;
                    }
                    return true;
                },cancellation).ConfigureAwait(false);
            }
            cancellation.ThrowIfCancellationRequested();
            return counter.Result(Descriptor.Identity);
        }).ConfigureAwait(false);
    }
    public async Task<AnalysisCapturedTableRange> CaptureTableRangeAsync(string? groupKey,ulong first,ulong last,AnalysisTableSort sort=AnalysisTableSort.ActiveMetric,bool descending=true,CancellationToken cancellation=default){
        // "scope" is treated as the all-groups table, and a reversed range is rejected before any
        // I/O.
        if(!Enum.IsDefined(sort))throw new ArgumentOutOfRangeException(nameof(sort));if(groupKey=="scope")groupKey=null;if(first>last)throw new ArgumentOutOfRangeException(nameof(first));
        using var _=AnalysisExplorerAdmission.Acquire();
        return await _owned.UseAsync(async state=>{
            var start=await AnalysisIo.Run(_io,_device,token=>{
                AnalysisSortedIndexReader order;AnalysisScratchVectorCheckpoint placements;byte[] prefix;bool reference=false;
                // At the all-groups level, rows are accounting group summaries keyed only by the
                // sort byte, and last must be below the grouping's Count.
                if(groupKey==null){if(last>=Count)throw new ArgumentOutOfRangeException(nameof(last));order=state.Order;placements=state.Summaries;prefix=[(byte)sort];}
                else{var group=state.Group(groupKey,token);reference=group.Kind!=default;if(last>=group.Members)throw new ArgumentOutOfRangeException(nameof(last));if(last-first>=100000)throw new InvalidOperationException("Refine the captured table range to at most 100,000 real paths.");order=reference?state.ReferenceOrder:state.MemberOrder;placements=reference?state.ReferencePlacements:state.MemberPlacements;prefix=Join(Hash(groupKey),[(byte)sort]);}
                return (order,placements,prefix,reference);
            },cancellation).ConfigureAwait(false);
            var ids=ImmutableArray.CreateBuilder<ulong>();ulong position=first;
            // Only group member rows are expanded to path ids; the all-groups capture returns no
            // ids and instead reports its row count.
            if(groupKey!=null)while(position<=last)await AnalysisIo.Run(_io,_device,token=>{
                var range=start.order.PrefixRange(start.prefix,token);int rows=0;var timer=Stopwatch.StartNew();
                // position lives outside the lambda, so each batch resumes where the last stopped,
                // with at most 512 rows or 20 ms per batch. Each placement must have a non-zero
                // path, the expected reference flag and a group hash equal to the prefix's first
                // 32 bytes, or the dataset is treated as invalid.
                while(position<=last&&rows++<512){token.ThrowIfCancellationRequested();var at=AnalysisDatasetGrouping.OrderedPosition(start.order,start.prefix,range,position++,sort,descending,token);var placement=AnalysisDatasetGrouping.DecodePlacement(start.placements.Read(start.order.Read(at,token).Value,token));if(placement.Path==0||placement.Reference!=start.reference||!placement.GroupHash.AsSpan().SequenceEqual(start.prefix.AsSpan(0,32)))throw AnalysisDatasetGrouping.Invalid();ids.Add(placement.Path);if(timer.ElapsedMilliseconds>=20)break;}
                return true;
            },cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            var identity=Descriptor.Identity;
            // The last argument is last-first+1 only for all-groups captures; for member captures
            // the ids carry the rows.
            return new AnalysisCapturedTableRange(new AnalysisSelection(identity.SessionId,identity.Epoch,identity.Revision,ids.ToImmutable()){ScopeSummary=groupKey==null?"Captured accounting group rows; members not expanded":"Captured group member rows"},first,last,groupKey==null?last-first+1:0);
        }).ConfigureAwait(false);
    }
}

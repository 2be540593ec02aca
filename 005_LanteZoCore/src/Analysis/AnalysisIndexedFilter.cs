/*
 * Evaluates a parsed filter over the rows of an indexed path graph and stores each row's
 * three-state result in packed bit arrays sized from the path count. CreateAsync parses the filter
 * text, builds per-root membership scopes and, when roots matter, scans the graph to locate
 * covered roots. For each node a caller runs Begin, then Walk until Walking is false, then
 * Evaluate, and keeps the answer with Record. Every live instance reserves its array bytes against
 * one shared 8 MiB process-wide budget, and Dispose returns them.
 */
using System.Diagnostics;
using LanteZo.Core.Threading;
namespace LanteZo.Core.Analysis;
internal sealed class AnalysisIndexedFilter:IDisposable,IAnalysisRootMembership
{
 /// <summary>
 /// Root is the root ID a node must carry, Ancestor a path ID the node must descend from, and Known
 /// whether membership can be decided at all.
 /// </summary>
 private sealed record Scope(string Root,ulong? Ancestor,bool Known);
 private static readonly object BudgetGate=new();
 /// <summary>
 /// Sum of live reservations, read and changed only under BudgetGate.
 /// </summary>
 private static long Reserved;
 private readonly long _reservation;
 private readonly AnalysisIndexedGraphReader _source;
 private readonly bool _comparison;
 /// <summary>
 /// Two bits per path row holding an AnalysisTruth, four rows to a byte.
 /// </summary>
 private byte[]? _truth;
 /// <summary>
 /// One bit per path row marking it as context.
 /// </summary>
 private byte[]? _context;
 private readonly Dictionary<string,Scope> _scopes=new(StringComparer.Ordinal);
 /// <summary>
 /// IDs of the current node and every ancestor reached so far, which IsMember checks against a
 /// resolved covered-root ancestor.
 /// </summary>
 private readonly HashSet<ulong> _ancestors=[];
 /// <summary>
 /// Names collected leaf first; EvaluateCore reverses them to build the relative path.
 /// </summary>
 private readonly List<string> _parts=[];
 private AnalysisNode? _node;
 private ulong _walk;
 private int _depth;
 private int _characters;
 private bool _textAvailable;
 private bool _walking;
 internal readonly AnalysisFilter Filter;
 internal readonly AnalysisFilterRequest Request;
 internal ulong DefinitePaths;
 internal ulong UnknownPaths;
 internal bool NeedsPath=>(Filter.Needs&AnalysisFilterNeeds.Path)!=0;
 internal bool NeedsAllocation=>(Filter.Needs&AnalysisFilterNeeds.Allocation)!=0;
 internal bool NeedsObject=>(Filter.Needs&(AnalysisFilterNeeds.Object|AnalysisFilterNeeds.State))!=0;
 /// <summary>
 /// A root walk is needed only when some known scope is pinned to an ancestor path, which only
 /// ResolveAsync produces.
 /// </summary>
 internal bool NeedsRootWalk=>_scopes.Values.Any(s=>s.Known&&s.Ancestor.HasValue);
 internal bool NamespaceOnly=>Filter.NamespaceOnly&&!Request.UnknownOnly;
 internal bool IsUnfiltered=>Request.IsEmpty;
 private AnalysisIndexedFilter(AnalysisFilter filter,AnalysisFilterRequest request,AnalysisIndexedGraphReader source,bool comparison)
 {
  Filter=filter;Request=request;_source=source;_comparison=comparison;
  // Comparison mode reserves no rows, so both arrays are empty.
  ulong rows=comparison?0UL:source.Count(AnalysisIndexedGraph.Paths);
  // Rounding up, e.g. 10 rows need 3 truth bytes and 2 context bytes, a reservation of 5.
  int truthBytes=checked((int)((rows+3)/4));int contextBytes=checked((int)((rows+7)/8));_reservation=truthBytes+(long)contextBytes;
   lock(BudgetGate)
   {
    // Written as a subtraction from the limit so the check cannot overflow when Reserved is near
    // it.
    if(_reservation>8388608L-Reserved)throw new IOException("The shared filter-membership memory budget is in use.");
    Reserved+=_reservation;
   }
  // If an allocation throws, the reservation taken above is returned before rethrowing, since
  // Dispose will never run for this instance.
  try{_truth=new byte[truthBytes];_context=new byte[contextBytes];}catch
  {
   lock(BudgetGate)Reserved-=_reservation;
   throw;
  }
 }
 internal static async Task<AnalysisIndexedFilter> CreateAsync(AnalysisIndexedGraphReader source,AnalysisFilterRequest request,DeviceIoScheduler io,AnalysisIoDevices device,CancellationToken cancellation,bool comparison=false)
 {
  ArgumentNullException.ThrowIfNull(request);ArgumentNullException.ThrowIfNull(request.Text);
  if(request.RootId is not null&&!source.Header.Roots.Any(r=>r.Id==request.RootId))throw new FormatException("Choose a captured root ID.");
  // An empty request always matches on True, so unknown-only mode is switched off.
  if(request.IsEmpty)request=request with{UnknownOnly=false};
  // The capture's recorded time zone is used for dates when it can be found; otherwise parsing
  // falls back to UTC and is told the zone is missing.
  AnalysisFilter parsed=await AnalysisIo.Run(io,"analysis-filter-calendar",_=>{TimeZoneInfo? calendar;try{calendar=TimeZoneInfo.FindSystemTimeZoneById(source.Header.Identity.TimeZoneId);}catch(Exception ex) when(ex is TimeZoneNotFoundException or InvalidTimeZoneException){calendar=null;}return AnalysisFilter.Parse(request.Text,calendar??TimeZoneInfo.Utc,request.CaseSensitive,comparison,source.Header.Roots,null,calendar is not null,request.RootDisplayIds).WithPanelFilter(request.PanelFilter);},cancellation).ConfigureAwait(false);
  AnalysisIndexedFilter result=new(parsed,request,source,comparison);
  try
  {
   // Private roots are known and bound to their own ID, ExcludedPrivateState roots are known with
   // no root ID, and all other dispositions start as unknown.
   foreach(RootBinding root in source.Header.Roots)result._scopes[root.Id]=new(root.Disposition==AnalysisRootDisposition.Private?root.Id:null,null,root.Disposition is AnalysisRootDisposition.Private or AnalysisRootDisposition.ExcludedPrivateState);
   if(request.RootId is not null||(parsed.Needs&AnalysisFilterNeeds.Roots)!=0)foreach(var root in source.Header.Roots.Where(r=>r.Disposition==AnalysisRootDisposition.Covered))await result.ResolveAsync(source,root,io,device,cancellation).ConfigureAwait(false);
   return result;
  }catch{result.Dispose();throw;}
 }
 private async Task ResolveAsync(AnalysisIndexedGraphReader source,RootBinding root,DeviceIoScheduler io,AnalysisIoDevices device,CancellationToken cancellation)
 {
  // Roots lacking a covering root, a relative path or an observed identity stay unknown.
  string? covering=root.CoveredByRootId;if(covering is null||root.CoveredRelativePath is not {} relative||root.ObservedObjectIdentity is not {} sought)return;
  string[] parts=relative.Length==0?[]:relative.Split('/');
  if(parts.Length>256)return;
  // The first walk position is the terminal itself: its identity must equal ObservedObjectIdentity.
  ulong at=1,exact=0,folded=0,current=0;int exactCount=0,foldedCount=0,part=-1,depth=0;bool equal=true,insensitive=true;AnalysisNode? candidate=null;
  // One bounded slice of the scan, stopping after 512 steps, about 256 KiB of read cost or 20 ms,
  // so the I/O scheduler can interleave other work; it resumes from the captured locals.
  bool Step(CancellationToken token)
  {
   int steps=0;long bytes=0;Stopwatch clock=Stopwatch.StartNew();
   // The loop also continues past the last row while a candidate's ancestry is still being
   // checked.
   while((at<=source.Count(AnalysisIndexedGraph.Paths)||candidate is not null)&&steps++<512&&bytes<256*1024L)
   {
    token.ThrowIfCancellationRequested();
    if(candidate is null)
    {
     AnalysisNode next=source.ReadPathRow(at++,token);bytes+=Cost(next);
     if(next.RootId!=covering||next.Kind!=root.Kind)continue;
     string? identity=next.ObservedIdentity;
     // Rows without an observed identity borrow it from their object, which must resolve to
     // exactly one index entry.
     if(identity is null&&next.ObjectId is {} oid)
     {
      var range=source.Find(AnalysisIndexedGraphRevision.ObjectIdentities,AnalysisGraphKeys.Text(oid),false,token);
      if(range.Count!=1)throw new InvalidDataException("Ambiguous covered-root object.");
      identity=source.ReadObject(source.ReadIndex(AnalysisIndexedGraphRevision.ObjectIdentities,range.First,token).Value,token).VerifiedIdentity;
      bytes+=10*1024;
     }
     if(identity!=sought)continue;
     // A row of the covering root with the same kind and identity becomes a candidate, and its
     // names are then matched against the relative path from the last part backwards.
     candidate=next;current=next.Id;part=parts.Length-1;depth=0;equal=insensitive=true;
    }
    else
    {
     AnalysisNode node=source.ReadPath(current,token);bytes+=Cost(node);if(++depth>257)throw new InvalidDataException("Invalid covered-root ancestry.");
     // Reaching the node directly under the root path ends the walk; it matches only if every part
     // was consumed, e.g. "a/b" matches after the candidate named b and its parent named a.
     if(node.ParentId==AnalysisGraphKeys.RootPath)
     {
      if(part==-1&&equal){exact=candidate.Id;exactCount=int.Min(2,exactCount+1);}
      if(part==-1&&insensitive){folded=candidate.Id;foldedCount=int.Min(2,foldedCount+1);}
      candidate=null;
     }
     else if(part<0||(node.NameEncoding!="utf16le"&&!AnalysisRawNames.HasLosslessText(node)))candidate=null;
     else
     {
      // Exact and case-insensitive results are tracked separately, and the candidate is dropped
      // once even the case-insensitive comparison fails.
      equal&=node.Name.Equals(parts[part],StringComparison.Ordinal);insensitive&=node.Name.Equals(parts[part],StringComparison.OrdinalIgnoreCase);part--;current=node.ParentId;if(!insensitive)candidate=null;
     }
    }
    if(clock.ElapsedMilliseconds>=20)break;
   }
   return true;
  }
  while(at<=source.Count(AnalysisIndexedGraph.Paths)||candidate is not null)await AnalysisIo.Run(io,device,Step,cancellation).ConfigureAwait(false);
  // A single exact match wins; a single case-insensitive match is used only when there is no exact
  // one, and counts capped at 2 mark ambiguity, which leaves the root unknown.
  ulong? scope=exactCount==1?exact:exactCount==0&&foldedCount==1?folded:null;if(scope is not null)_scopes[root.Id]=new(covering,scope,true);
 }
 /// <summary>
 /// Resets per-node state, with the walk starting at the node itself so its own name and ID are
 /// included.
 /// </summary>
 internal void Begin(AnalysisNode node){_node=node;_ancestors.Clear();_ancestors.Add(node.Id);_parts.Clear();_walk=node.Id;_depth=_characters=0;_textAvailable=true;_walking=NeedsPath||NeedsRootWalk;}
 /// <summary>
 /// Estimated evaluation memory is a fixed 1 KiB plus two bytes per collected path character.
 /// </summary>
 internal bool Walking=>_walking;internal long EvaluationBytes=>1024+(NeedsPath&&_textAvailable?_characters*2L:0);
 /// <summary>
 /// Reads one ancestor per call and returns its read cost, stopping once the node under the root
 /// path is reached.
 /// </summary>
 internal long Walk(AnalysisIndexedGraphReader source,CancellationToken token)
 {
  AnalysisNode ancestor=source.ReadPath(_walk,token);
  if(++_depth>257)throw new InvalidDataException("Invalid filter ancestry.");
  if(ancestor.ParentId==AnalysisGraphKeys.RootPath)_walking=false;else{_ancestors.Add(ancestor.ParentId);_walk=ancestor.ParentId;}
  // The node directly under the root path contributes no name, except in comparison mode when it
  // is not a file.
  if(ancestor.ParentId!=AnalysisGraphKeys.RootPath||(_comparison&&ancestor.Kind!=AnalysisKind.File))
   if(NeedsPath){_textAvailable&=AnalysisRawNames.HasLosslessText(ancestor);_characters+=ancestor.Name.Length+1;if(_characters>131072){_textAvailable=false;_parts.Clear();}else if(_textAvailable)_parts.Add(ancestor.Name);}
  return Cost(ancestor);
 }
 public AnalysisTruth IsMember(string root)
 {
  // Unknown when there is no current node, the root was never captured, or its scope could not be
  // resolved.
  if(_node is null||!_scopes.TryGetValue(root,out Scope? scope)||!scope.Known)return AnalysisTruth.Unknown;
  if(_node.RootId!=scope.Root)return AnalysisTruth.False;
  if(scope.Ancestor is not null&&!_ancestors.Contains(scope.Ancestor.Value))return AnalysisTruth.False;
  return AnalysisTruth.True;
 }
 /// <summary>
 /// Anything not fresh counts as stale, and a failed metadata or active measurement marks the node
 /// unreadable.
 /// </summary>
 internal AnalysisTruth Evaluate(AnalysisObject? obj,AnalysisMeasurement allocation,MeasurementState active,AnalysisFreshness freshness)
  =>EvaluateCore(obj,allocation,active,freshness!=AnalysisFreshness.Fresh,_node?.MetadataState==MeasurementState.Failed||active==MeasurementState.Failed,null,null);
 internal AnalysisTruth EvaluateComparison(AnalysisObject? obj,AnalysisMeasurement allocation,MeasurementState active,bool fresh,string? change,AnalysisDelta? delta)
  =>EvaluateCore(obj,allocation,active,!fresh,_node?.MetadataState==MeasurementState.Failed,change,delta);
 private AnalysisTruth EvaluateCore(AnalysisObject? obj,AnalysisMeasurement allocation,MeasurementState active,bool stale,bool unreadable,string? change,AnalysisDelta? delta)
 {
  if(_walking||_node is null)throw new InvalidOperationException("The filter path is not ready.");
  string path=NeedsPath&&_textAvailable?string.Join('/',_parts.AsEnumerable().Reverse()):"";
  AnalysisTruth truth=Filter.Evaluate(new(_node,obj,path,allocation,Change:change,Stale:stale,Unreadable:unreadable,ActiveState:active,RelativePathTextAvailable:_textAvailable,ExactDelta:delta){RootMembership=this});
  // A request limited to one root ANDs the filter result with that root's membership, so the
  // combined result is unknown whenever membership is.
  return Request.RootId is null?truth:AnalysisFilter.And(truth,IsMember(Request.RootId));
 }
 internal bool NamespaceMatches(AnalysisNode node,IEnumerable<ulong> ancestors,AnalysisFreshness freshness)
 {
  if(!NamespaceOnly)return false;
  // Ancestors come from the caller instead of a walk.
  _node=node;_ancestors.Clear();_ancestors.Add(node.Id);foreach(ulong ancestor in ancestors)_ancestors.Add(ancestor);
  _walking=false;_textAvailable=true;
  return Evaluate(null,AnalysisMeasurement.Missing(MeasurementState.Unsupported),MeasurementState.Known,freshness)==AnalysisTruth.True;
 }
 internal void Record(ulong path,AnalysisTruth truth,CancellationToken cancellation=default)
 {
  // Rows are 1-based, e.g. row 6 lands in byte 1 at bit offset 2.
  path=_source.PathRow(path,cancellation);int i=checked((int)((path-1)/4));int s=(int)((path-1)%4*2);
  // Clears the row's two bits before writing, so recording a row again replaces its value.
  _truth![i]=(byte)((_truth[i]&~(3<<s))|((int)truth<<s));
  if(truth==AnalysisTruth.True)DefinitePaths++;
  else if(truth==AnalysisTruth.Unknown)UnknownPaths++;
 }
 internal AnalysisTruth Truth(ulong path,CancellationToken cancellation=default)
 {
  path=_source.PathRow(path,cancellation);
  return (AnalysisTruth)((_truth![checked((int)((path-1)/4))]>>(int)((path-1)%4*2))&3);
 }
 /// <summary>
 /// In unknown-only mode a row matches when its result is Unknown, otherwise only when it is True.
 /// </summary>
 internal bool Matches(ulong path,CancellationToken cancellation=default)=>Truth(path,cancellation)==(Request.UnknownOnly?AnalysisTruth.Unknown:AnalysisTruth.True);
 /// <summary>
 /// Row 10, for example, sets bit 1 of byte 1.
 /// </summary>
 internal void Context(ulong path,CancellationToken cancellation=default){path=_source.PathRow(path,cancellation);_context![checked((int)((path-1)/8))]|=(byte)(1<<(int)((path-1)%8));}
 internal bool IsContext(ulong path,CancellationToken cancellation=default)
 {
  path=_source.PathRow(path,cancellation);
  return (_context![checked((int)((path-1)/8))]&(1<<(int)((path-1)%8)))!=0;
 }
 internal AnalysisFilterSummary Summary=>new(Request,DefinitePaths,UnknownPaths);
 public void Dispose()
 {
  // A null truth array marks an instance already disposed, so the reservation is released once.
  if(_truth is null)return;
  _truth=_context=null;_node=null;_parts.Clear();_ancestors.Clear();lock(BudgetGate)Reserved-=_reservation;
 }
 /// <summary>
 /// Read cost is 1 KiB per node plus two bytes per name character and one per raw name byte.
 /// </summary>
 internal static long Cost(AnalysisNode node)=>1024+node.Name.Length*2L+node.RawName.Length;
}

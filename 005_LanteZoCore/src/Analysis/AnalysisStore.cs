/*
 * Collects scan results in memory and then orders them for tables. AnalysisStore keeps nodes, file
 * objects (merged by identity), allocation facts and issues under one lock; Append and Issue feed
 * it, Seal stops new input, Snapshot copies it into an immutable AnalysisSnapshot, and Dispose
 * clears it. Every store draws from one static 128 MiB budget, and what a store reserved is
 * returned only on Dispose. AnalysisTableOrder sorts rows with a stable merge sort under its own
 * 32 MiB budget. AnalysisOrderedRows holds that reservation until it is disposed.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
namespace LanteZo.Core.Analysis;
public sealed class AnalysisStore:IDisposable
{
 bool _canonicalPathIds;int _pathLimit;readonly List<AnalysisNode> _nodes=[];readonly List<AnalysisObject> _objects=[];readonly List<StorageFact> _facts=[];readonly List<(int File,int? Extra)> _objectFactIndices=[];readonly List<AnalysisIssue> _issues=[];readonly Dictionary<MeasurementState,ulong> _issueTotals=[];readonly Dictionary<AnalysisBoundaryKind,ulong> _boundaryTotals=[];readonly Dictionary<string,int> _identities=new(StringComparer.Ordinal);long _reserved;bool _disposed,_sealed;readonly object _sync=new();static long s_reserved;const long SharedBudget=128L<<20;
 public AnalysisStore(bool canonicalPathIds=false,int pathLimit=10_000_000){_canonicalPathIds=canonicalPathIds;_pathLimit=pathLimit;}
 public ulong IssueCount{get;private set;}
 public bool Limited{get;private set;}
 public int Count=>_nodes.Count;
 /// <summary>
 /// Only an empty store that is not sealed may switch. Append clamps the limit to 1..10,000,000, so
 /// this sets the highest cap it allows.
 /// </summary>
 internal void UseBoundedMemory(){lock(_sync){ObjectDisposedException.ThrowIf(_disposed,this);if(_sealed||_nodes.Count!=0)throw new InvalidOperationException("Memory fallback requires an empty accepting store.");_pathLimit=10_000_000;}}
 public ulong? Append(AnalysisEntry e,ulong parent,string rootId,string basis,bool includeDirectoryAllocation=false){lock(_sync)return AppendLocked(e,parent,rootId,basis,includeDirectoryAllocation);}
 /// <summary>
 /// The byte cost is an estimate: 2048 plus 4 per RawName element, plus 8 per UTF-8 byte of Name,
 /// plus 8 per Identity character, plus ExtraBytes. For a Name and RawName of "a.txt" with no
 /// identity and no extra bytes, that is 2048+20+40=2108. A sealed store returns null without
 /// setting Limited.
 /// </summary>
 ulong? AppendLocked(AnalysisEntry e,ulong parent,string rootId,string basis,bool includeDirectoryAllocation)
 {ObjectDisposedException.ThrowIf(_disposed,this);if(_sealed)return null;AnalysisEntry w=e;var times=w.CaptureTimes(e.ObservedUtc??DateTimeOffset.UtcNow);var bytes=checked(2048L+e.RawName.Length*4L+Encoding.UTF8.GetByteCount(e.Name)*8L+(e.Identity?.Length??0)*8L+AnalysisPendingPayload.ExtraBytes(e));
  // When the path cap or the shared budget refuses, no node is stored, Limited stays set and the
  // caller gets null. Node ids are the 1-based insertion position, so the first node is 1.
  if(_nodes.Count>=Math.Clamp(_pathLimit,1,10_000_000)||!Reserve(bytes)){Limited=true;return null;}var id=checked((ulong)_nodes.Count+1UL);string?oid=null;
  // Only files get an object. A file with a null Identity never matches an earlier one, so each
  // such file gets its own object.
  if(e.Kind==AnalysisKind.File)
  {var known=e.Identity!=null&&_identities.TryGetValue(e.Identity,out var indexCandidate);var oi=known?_identities[e.Identity!]:_objects.Count;
   if(!known)
   {string candidateId;if(!_canonicalPathIds){indexCandidate=_objects.Count+1;candidateId=indexCandidate.ToString(System.Globalization.CultureInfo.InvariantCulture);}else candidateId=AnalysisObservationCapture.Id('o',id);oid=candidateId;
    // An empty Version is stored as null, so it compares equal to a later empty Version.
    _objects.Add(new AnalysisObject(oid,e.Identity,e.LogicalLength,e.Links,e.ModifiedUtc,e.Version.Length==0?null:e.Version,e.ModifiedPrecisionTicks));if(e.Identity!=null)_identities.Add(e.Identity,oi);
    // _objectFactIndices runs parallel to _objects. The extra fact, when present, is always added
    // right after the file fact, hence File+1.
    _objectFactIndices.Add((_facts.Count,e.ExtraAllocation==null?null:_facts.Count+1));
    _facts.Add(new("f"+id.ToString(),oid,null,"reported-data",basis,e.Allocation,basis,e.ObservedUtc??DateTimeOffset.UtcNow,e.ExtraAllocation?.CoveredComponents??ImmutableArray<string>.Empty,true));
    if(e.ExtraAllocation is{} extra)_facts.Add(extra.Fact("e"+id.ToString(),oid,times.ObservedUtc));
   }
   else
   {var existing=_objects[oi];oid=existing.Id;var indices=_objectFactIndices[oi];var changed=existing.VersionEvidence!=(e.Version.Length==0?null:e.Version)||existing.LogicalLength!=e.LogicalLength;
    // The same identity was seen again. A different version or logical length marks both the
    // object and its file fact Changed. Otherwise, only a differing allocation marks the fact
    // Changed.
    if(changed){_objects[oi]=existing with{LogicalLength=AnalysisMeasurement.Missing(MeasurementState.Changed)};_facts[indices.File]=_facts[indices.File] with{Measurement=AnalysisMeasurement.Missing(MeasurementState.Changed)};Issue("changed-during-observation",id,MeasurementState.Changed);}
    else if(_facts[indices.File].Measurement!=e.Allocation){_facts[indices.File]=_facts[indices.File] with{Measurement=AnalysisMeasurement.Missing(MeasurementState.Changed)};Issue("allocation-changed-during-observation",id,MeasurementState.Changed);}
    // An extra fact already marked Changed raises no second issue.
    if(indices.Extra is int factIndex)
    {var fact=_facts[factIndex];
     // The fact is marked Changed when the file changed, or when this observation has no extra
     // allocation or one that does not match.
     if(fact.Measurement.State!=MeasurementState.Changed&&(changed||e.ExtraAllocation?.Matches(fact)!=true))
     {_facts[factIndex]=fact with{Measurement=AnalysisMeasurement.Missing(MeasurementState.Changed)};Issue("extra-data-changed-during-observation",id,MeasurementState.Changed);}
    }
    else if(e.ExtraAllocation is{} extraAppearance)
    {_objectFactIndices[oi]=(indices.File,_facts.Count);if(extraAppearance.IncludedInReportedAllocation)_facts[indices.File]=_facts[indices.File] with{Includes=extraAppearance.CoveredComponents};
     _facts.Add(extraAppearance.Fact("e"+id.ToString(),oid,times.ObservedUtc) with{Measurement=AnalysisMeasurement.Missing(MeasurementState.Changed)});Issue("extra-data-changed-during-observation",id,MeasurementState.Changed);}
   }
  }
  // Directory facts carry the node id instead of an object id. They are written only when asked
  // for and when the directory is included by policy.
  if(includeDirectoryAllocation&&e.Kind==AnalysisKind.Directory&&e.IncludedByPolicy)_facts.Add(new("d"+id.ToString(),null,id,"directory-self",basis,e.Allocation,basis,e.ObservedUtc??DateTimeOffset.UtcNow,ImmutableArray<string>.Empty,true));
  _nodes.Add(new(id,rootId,parent,e.Name,e.Kind,oid,e.Sparse,e.Compressed,e.Cloud){NameEncoding=e.NameEncoding,RawName=e.RawName,Times=times,ObservedIdentity=e.Identity,MetadataState=e.MetadataState,IncludedByPolicy=e.IncludedByPolicy});return id;
 }
 /// <summary>
 /// Counts and totals are always updated. Only the stored list is capped at 10,000 entries and by
 /// the memory budget; an issue at the limit, where the walk stops and drops its unread folders,
 /// takes no budget. After Seal or Dispose, calls are ignored.
 /// </summary>
 public void Issue(string code,ulong? node=null,MeasurementState state=MeasurementState.Failed,string? rootId=null,bool atLimit=false)
 {lock(_sync){if(_sealed||_disposed)return;IssueCount=checked(IssueCount+1);_issueTotals[state]=checked(_issueTotals.GetValueOrDefault(state)+1);if(AnalysisCoverage.BoundaryKind(code) is{} boundary)_boundaryTotals[boundary]=checked(_boundaryTotals.GetValueOrDefault(boundary)+1);if(_issues.Count<10_000&&(atLimit||Reserve(512)))_issues.Add(new AnalysisIssue(code,node,state){RootId=rootId});}}
 /// <summary>
 /// Issues without a node stay in the issue list but are attached to no node. Each object's aliases
 /// are the ids of the nodes pointing to it, in append order.
 /// </summary>
 public AnalysisSnapshot Snapshot(SessionIdentity session,ImmutableArray<RootBinding> roots,ScanPolicy policy,AnalysisPhase phase,NamespaceCoverage coverage){lock(_sync){
  var aliases=_nodes.Where(n=>n.ObjectId!=null).ToLookup(n=>n.ObjectId!,StringComparer.Ordinal);var issues=_issues.Where(i=>i.NodeId!=null).ToLookup(i=>i.NodeId!.Value);
  return new AnalysisSnapshot(session,roots,_nodes.Select(n=>n with{IssueCodes=issues[n.Id].Select(i=>i.Code).Distinct(StringComparer.Ordinal).ToImmutableArray()}).ToImmutableArray(),_objects.Select(o=>o with{ObservedAliases=aliases[o.Id].Select(n=>n.Id).ToImmutableArray()}).ToImmutableArray(),_facts.ToImmutableArray(),_issues.ToImmutableArray(),policy,phase,coverage,AnalysisFreshness.Observed,AnalysisOrigin.LiveSession,AnalysisTaint.OrdinarySensitive)with{IssueTotals=_issueTotals.ToImmutableDictionary(),BoundaryTotals=_boundaryTotals.ToImmutableDictionary()};
 }}
 /// <summary>
 /// After sealing, Append returns null and Issue does nothing, while Snapshot still works.
 /// </summary>
 public void Seal(){lock(_sync)_sealed=true;}
 /// <summary>
 /// The check is written as bytes &gt; budget - old so that old+bytes is never formed when it would
 /// overflow. The compare-exchange retries if another store changed the total in between. The
 /// per-store total is written under the caller's lock.
 /// </summary>
 bool Reserve(long bytes){long old;do{old=Volatile.Read(ref s_reserved);if(bytes>SharedBudget-old)return false;}while(Interlocked.CompareExchange(ref s_reserved,old+bytes,old)!=old);_reserved+=bytes;return true;}
 /// <summary>
 /// Returns this store's whole reservation to the shared pool. A second call does nothing.
 /// </summary>
 public void Dispose(){lock(_sync){if(_disposed)return;_disposed=true;_nodes.Clear();_objects.Clear();_facts.Clear();_objectFactIndices.Clear();_issues.Clear();_issueTotals.Clear();_boundaryTotals.Clear();_identities.Clear();Interlocked.Add(ref s_reserved,-_reserved);_reserved=0;}}
}
/// <summary>
/// A nonzero reservation marks the rows as live. Interlocked.Exchange makes sure only one Dispose
/// releases the bytes, and Rows throws after that.
/// </summary>
public sealed class AnalysisOrderedRows:IDisposable{long _reservation;ImmutableArray<AnalysisTreeItem> _rows;internal AnalysisOrderedRows(ImmutableArray<AnalysisTreeItem> rows,long reservation){_rows=rows;_reservation=reservation;}public ImmutableArray<AnalysisTreeItem> Rows=>Volatile.Read(ref _reservation)==0?throw new ObjectDisposedException(nameof(AnalysisOrderedRows)):_rows;public void Dispose(){var old=Interlocked.Exchange(ref _reservation,0);_rows=ImmutableArray<AnalysisTreeItem>.Empty;if(old!=0)AnalysisTableOrder.Release(old);}}
public static class AnalysisTableOrder
{const long Budget=32L<<20;static long s_reserved;internal static void Release(long bytes)=>Interlocked.Add(ref s_reserved,-bytes);
 /// <summary>
 /// The cost is 128 plus 24 bytes per row, so 1000 rows reserve 24,128 bytes. When the 32 MiB pool
 /// is full this throws rather than waiting.
 /// </summary>
 public static AnalysisOrderedRows Apply(ImmutableArray<AnalysisTreeItem> rows,AnalysisTableSort field,bool descending=true,CancellationToken cancellation=default)
 { if(!Enum.IsDefined(field))throw new ArgumentOutOfRangeException(nameof(field));cancellation.ThrowIfCancellationRequested();var bytes=checked(128L+rows.Length*24L);long old;do{old=Volatile.Read(ref s_reserved);if(bytes>Budget-old)throw new InvalidOperationException("The shared table ordering memory budget is in use. The previous view remains displayed.");}while(Interlocked.CompareExchange(ref s_reserved,old+bytes,old)!=old);
   // Cancellation is checked on the first comparison step and then once every 4096 steps. Any
   // exception, cancellation included, releases the reservation before it is rethrown.
   try{var source=rows.ToArray();var scratch=new AnalysisTreeItem[source.Length];var work=0;void Check(){if(((work++)&4095)==0)cancellation.ThrowIfCancellationRequested();}
     // This is a bottom-up merge sort with runs of width 1, 2, 4 and so on. For 5 rows: width 1
     // merges the pairs 0-1 and 2-3 and copies 4; width 2 merges 0-3 and copies 4; width 4 merges
     // 0-3 with 4. After each pass the buffers swap.
     for(long width=1;width<source.Length;width*=2)
     {for(long left=0;left<source.Length;left+=2*width)
      {int i=(int)left,middle=(int)Math.Min(left+width,source.Length),k=middle,end=(int)Math.Min(left+2*width,source.Length),outIndex=i;
       // On a tie the left element is taken first, which keeps the sort stable.
       while(i<middle||k<end){Check();scratch[outIndex++]=(k>=end||i<middle&&Compare(source[i],source[k],field,descending)<=0)?source[i++]:source[k++];}
      }
      (source,scratch)=(scratch,source);
     }
     // The final buffer is wrapped without copying. Ownership of the reservation passes to the
     // returned object.
     cancellation.ThrowIfCancellationRequested();return new AnalysisOrderedRows(ImmutableCollectionsMarshal.AsImmutableArray(source),bytes);
   }catch{Release(bytes);throw;}
 }
 /// <summary>
 /// Missing items always sort after present ones, whatever the direction. Only the field comparison
 /// is reversed by descending.
 /// </summary>
 static int Compare(AnalysisTreeItem a,AnalysisTreeItem b,AnalysisTableSort field,bool descending)
 {bool Missing(AnalysisTreeItem item)=>field switch{AnalysisTableSort.ActiveMetric=>!item.IncludedByPolicy||item.IsNonFileLeaf||((item.Unknown||item.SharedElsewhere)&&item.Value==0),AnalysisTableSort.FileSize=>!item.IncludedByPolicy||item.IsNonFileLeaf||item.LogicalUnknown&&(item.ReferenceLogical?.KnownBytes??item.LogicalSize)==0,AnalysisTableSort.FilePaths=>!item.IncludedByPolicy||item.IsNonFileLeaf,AnalysisTableSort.MeasurementState=>item.Unknown,_=>false};
   var missing=Missing(a).CompareTo(Missing(b));if(missing!=0)return missing;
   var value=field switch{AnalysisTableSort.Name=>StringComparer.OrdinalIgnoreCase.Compare(a.CapturedOrderName??a.Name,b.CapturedOrderName??b.Name),AnalysisTableSort.FileSize=>(a.ReferenceLogical?.KnownBytes??a.LogicalSize).CompareTo(b.ReferenceLogical?.KnownBytes??b.LogicalSize),AnalysisTableSort.FilePaths=>(a.ReferenceLogical?.Files??a.Files).CompareTo(b.ReferenceLogical?.Files??b.Files),AnalysisTableSort.MeasurementState=>a.MetadataState.CompareTo(b.MetadataState),_=>a.Value.CompareTo(b.Value)};
   // Two captured-order names that tie fall back to node id, ascending when descending is true.
   // Other ties fall back to an ordinal Name and then Key, always ascending.
   if(value!=0)return descending?-Math.Sign(value):Math.Sign(value);if(field==AnalysisTableSort.Name&&a.CapturedOrderName!=null&&b.CapturedOrderName!=null&&a.NodeId is{} left&&b.NodeId is{} right)return descending?left.CompareTo(right):right.CompareTo(left);value=string.Compare(a.Name,b.Name,StringComparison.Ordinal);return value==0?string.Compare(a.Key,b.Key,StringComparison.Ordinal):value;
 }
}

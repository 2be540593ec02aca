/*
 * Builds and serves bounded chart data for grouped accounting in two modes. Overview and Members
 * turn a first accounting page into a flat item set, with a synthetic parent that lists its
 * children and an "other" remainder for area beyond the page. BuildAsync instead walks an explorer
 * breadth first, reading up to 32 geometry rows per parent and recording each parent's ordered
 * children, within 5000 items and an estimated 2097152 bytes. Both paths size scopes through Area
 * and reject children whose sum exceeds their parent. ChildrenOf, ParentOf, NameOf and ScopeValue
 * then answer navigation queries over what was retained.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>A retained, bounded grouped chart over group accounting.</summary>
public sealed class AnalysisGroupedChart : IAnalysisChartData
{
    /// <summary>
    /// Null in the flat mode built by Overview and Members; in geometry mode it maps each expanded
    /// parent key to its retained children in page order, with any remainder last.
    /// </summary>
    private readonly ImmutableDictionary<string,ImmutableArray<AnalysisTreeItem>>? _geometryChildren;
    /// <summary>
    /// Stays empty in flat mode; in geometry mode it holds one entry per remainder key, giving its
    /// group and how many rows precede it.
    /// </summary>
    public ImmutableDictionary<string,AnalysisGroupChartRemainder> Remainders { get; } = ImmutableDictionary<string,AnalysisGroupChartRemainder>.Empty;
    public AnalysisMetric Metric { get; }
    public DateTimeOffset ObservedUtc { get; }
    public string Scope { get; }
    public ImmutableDictionary<string,AnalysisTreeItem> Items { get; }
    public string? RemainderKey { get; }
    public ulong RemainderOffset { get; }
    public bool GeometryProjection => _geometryChildren is not null;
    /// <summary>
    /// In flat mode this is set whenever a remainder item exists; in geometry mode it comes from
    /// BuildAsync, which also sets it when a node is dropped for headroom or a row fails to fit.
    /// </summary>
    public bool DetailLimited { get; }
    private AnalysisGroupedChart(AnalysisMetric metric, DateTimeOffset observed, string scope, IEnumerable<AnalysisTreeItem> items, string? remainder, ulong offset) { Metric=metric; ObservedUtc=observed; Scope=scope; Items=items.ToImmutableDictionary(i=>i.Key); RemainderKey=remainder; RemainderOffset=offset; DetailLimited=remainder is not null; }
    private AnalysisGroupedChart(AnalysisMetric metric, DateTimeOffset observed, string scope, Dictionary<string,AnalysisTreeItem> items, Dictionary<string,ImmutableArray<AnalysisTreeItem>> children, Dictionary<string,AnalysisGroupChartRemainder> remainders, bool limited) {
        Metric=metric; ObservedUtc=observed; Scope=scope;
        Items=items.ToImmutableDictionary(StringComparer.Ordinal);
        _geometryChildren=children.ToImmutableDictionary(StringComparer.Ordinal);
        Remainders=remainders.ToImmutableDictionary(StringComparer.Ordinal);
        DetailLimited=limited;
        // Picks the remainder sitting directly under the scope; every remainder key was added to
        // Items before BuildAsync returns, so the indexer finds it.
        RemainderKey=remainders.Keys.FirstOrDefault(key=>Items[key].ParentKey==scope);
        RemainderOffset=(ulong)(RemainderKey is null?0L:remainders[RemainderKey].Skipped);
    }

    /// <summary>
    /// Keys that AnalysisTree.Other recognises as remainder keys report their parent from the key
    /// itself; other keys use the stored ParentKey, and unknown keys fall back to "scope".
    /// </summary>
    public string ParentOf(string key) => !AnalysisTree.Other(key,out _,out var from) ? Items.GetValueOrDefault(key)?.ParentKey ?? "scope" : from;
    /// <summary>
    /// Remainder keys always read "Other small items"; a key that is neither a remainder nor a
    /// stored item reads "All groups".
    /// </summary>
    public string NameOf(string key) => (!AnalysisTree.Other(key,out _,out _) ? Items.GetValueOrDefault(key)?.Name : "Other small items") ?? "All groups";
    /// <summary>
    /// For a key with no stored item, its children's values are summed with checked arithmetic, so
    /// an overflow throws rather than wrapping.
    /// </summary>
    public UInt128 ScopeValue(string key) => Items.GetValueOrDefault(key)?.Value ?? ChildrenOf(key).Aggregate((UInt128)0, (sum,item)=>checked(sum+item.Value));
    public ImmutableArray<AnalysisTreeItem> ChildrenOf(string key) {
        // Flat mode orders children by value, largest first, with ties broken by ordinal key; a
        // missing parent or a missing child key behaves as the Items lookups do.
        if (_geometryChildren is null) { return Items.TryGetValue(key,out var parent) ? [.. parent.Children.Select(k=>Items[k]).OrderByDescending(i=>i.Value).ThenBy(i=>i.Key,StringComparer.Ordinal)] : []; }
        // A remainder key with no projection climbs to its parent, adding the count encoded in
        // each key it passes, and returns that parent's list past that many entries.
        var skipped=0; var depth=0; while (true) {
            if (_geometryChildren.TryGetValue(key,out var projected)) return [.. projected.Skip(skipped)];
            // A remainder that is itself a retained item has no children of its own, so it stops
            // here before any climb.
            if (Items.TryGetValue(key,out var expandable) && expandable.Family=="other") return [];
            if (!AnalysisTree.Other(key,out var count,out var parent)) return [];
            // Caps the climb at 256 levels so that a chain of nested remainder keys cannot loop
            // without end.
            if (depth++>=256) throw new InvalidDataException("Grouped display aggregation nesting limit.");
            skipped=checked(skipped+count); key=parent;
        }
    }
    /// <summary>
    /// Incompatible totals chart as zero. With Known 10 and IdentityUnverified 4, OnDisk gives 14
    /// and every other metric gives 10.
    /// </summary>
    public static UInt128 Area(AnalysisTotals totals,AnalysisMetric metric)=>totals.CompatibleBasis?(metric!=AnalysisMetric.OnDisk?totals.Known:checked(totals.Known+totals.IdentityUnverified)):0;
    public static AnalysisGroupedChart Overview(SessionIdentity identity,AnalysisGroupingDimension dimension,AnalysisMetric metric,AnalysisTotals totals,AnalysisLogicalTotals logical,AnalysisDatasetPage<AnalysisDatasetGroup> page){
        // Up to 4998 rows, plus the remainder and the parent added by Create, make 5000 items.
        if(page.Offset!=0||page.Rows.Length>4998) throw new ArgumentException("Charts need a bounded first accounting page.",nameof(page));
        var children=page.Rows.Select(group=>GroupItem(group,dimension,metric,"scope")).ToList();
        return Create(identity,metric,"scope","All groups — "+AnalysisGroupingRules.Title(dimension),totals,logical,children,page.HasMore,page.NextOffset);
    }
    public static AnalysisGroupedChart Members(SessionIdentity identity,AnalysisGroupingDimension dimension,AnalysisMetric metric,AnalysisDatasetGroup group,AnalysisDatasetPage<AnalysisDatasetGroupRow> page){
        // One row fewer than Overview allows, because the shared-accounting item may be added
        // along with the remainder and the parent.
        if(page.Offset!=0||page.Rows.Length>4997) throw new ArgumentException("Charts need a bounded first member page.",nameof(page));
        var children=page.Rows.Select(row=>MemberItem(row,group.Definition.Key,metric)).ToList();
        // Shared files get one item valued from the group's shared totals. It is flagged
        // incomplete when files are missing, or when unique size has unverified identities.
        if(group.HasSharedAccounting) children.Add(new("group-shared:"+group.Definition.Key,group.Definition.Key,"Shared files — charged once",null,AnalysisKind.Special,true,true,Area(group.Shared,metric),0,0,group.Shared.Missing.Count>0||(metric==AnalysisMetric.UniqueFileSize&&group.Shared.IdentityUnverified!=0),false,"shared",[],[]){IdentityUnverified=group.Shared.IdentityUnverified,LogicalUnknown=true});
        return Create(identity,metric,group.Definition.Key,group.Definition.Label,group.Totals,group.Logical,children,page.HasMore,page.NextOffset);
    }
    public static AnalysisTreeItem GroupItem(AnalysisDatasetGroup group,AnalysisGroupingDimension dimension,AnalysisMetric metric,string parent)=>new(group.Definition.Key,parent,AnalysisNames.Display(group.Definition.Label),null,AnalysisKind.Directory,true,true,Area(group.Totals,metric),group.Logical.KnownBytes,group.Totals.MatchingPaths,!group.Totals.CompatibleBasis||group.Totals.Missing.Count>0||(metric==AnalysisMetric.UniqueFileSize&&group.Totals.IdentityUnverified!=0),false,group.Definition.Family,[],[]){GroupDefinition=group.Definition,GroupingDimension=dimension,IdentityUnverified=group.Totals.IdentityUnverified,LogicalUnknown=group.Logical.UnknownFiles!=0,ReferenceLogical=group.Kind==AnalysisGroupKind.SharedAcrossGroups?group.ReferenceLogical:null};
    public static AnalysisTreeItem MemberItem(AnalysisDatasetGroupRow row,string parent,AnalysisMetric metric){var path=row.Member.Path;var key=AnalysisTree.Key(path.Id);return new(key,parent,AnalysisNames.DisplayName(path),path.Id,path.Kind,false,true,Area(row.Assigned,metric),row.Member.LogicalLength.Value??0,path.Kind==AnalysisKind.File?1UL:0UL,!row.Assigned.CompatibleBasis||row.Assigned.Missing.Count>0||(metric==AnalysisMetric.UniqueFileSize&&row.Assigned.IdentityUnverified!=0),row.SharedElsewhere,path.Kind==AnalysisKind.Directory?"folder":AnalysisClassification.Family(path.Name),[],[]){CapturedDepth=row.Member.CapturedDepth,ModifiedUtc=row.Member.ModifiedUtc,ModifiedPrecisionTicks=row.Member.ModifiedPrecisionTicks,IdentityUnverified=row.Assigned.IdentityUnverified,LogicalUnknown=!row.Member.LogicalLength.IsKnown,MetadataState=path.MetadataState,IncludedByPolicy=path.IncludedByPolicy,NameEvidence=AnalysisNames.NameEvidence(path),ChargeLocation=row.SharedElsewhere?"Shared charge shown in its accounting group":null};}
    /// <summary>
    /// With area 100 and children summing to 70, a page that has more rows gets a 30-unit
    /// "group-other:" remainder. A complete page with that gap throws instead, as does any page
    /// whose children exceed the area.
    /// </summary>
    private static AnalysisGroupedChart Create(SessionIdentity identity,AnalysisMetric metric,string scope,string name,AnalysisTotals totals,AnalysisLogicalTotals logical,List<AnalysisTreeItem> children,bool more,ulong offset){var area=Area(totals,metric);UInt128 childArea=0;foreach(var item in children)childArea=checked(childArea+item.Value);if(childArea>area) throw new InvalidDataException("Grouped chart children exceed their accounting scope.");string? remainder=null;if(childArea<area){if(!more) throw new InvalidDataException("Grouped chart area is missing from a complete accounting page.");remainder="group-other:"+scope;children.Add(new(remainder,scope,"Other groups / members",null,AnalysisKind.Special,true,true,area-childArea,0,0,true,false,"other",[],[]){LogicalUnknown=true});}
        // The scope item lists every child key, including any remainder, and hangs under "scope".
        var parent=new AnalysisTreeItem(scope,"scope",name,null,AnalysisKind.Directory,true,true,area,logical.KnownBytes,logical.Files,!totals.CompatibleBasis||totals.Missing.Count>0,false,"folder",[.. children.Select(i=>i.Key)],[]){IdentityUnverified=totals.IdentityUnverified,LogicalUnknown=logical.UnknownFiles!=0};
        // ToImmutableDictionary keyed by Key throws if two children share a key.
        return new AnalysisGroupedChart(metric,identity.ObservedUtc,scope,children.Append(parent),remainder,offset);}

    /// <summary>Builds one retained group analysis using a per-parent bounded page queue.</summary>
    public static async Task<AnalysisGroupedChart> BuildAsync(AnalysisDatasetGroupExplorer explorer,string? groupKey=null,CancellationToken cancellation=default){
        // "scope" is the root sentinel, so it is read as no group.
        if(groupKey=="scope")groupKey=null;
        var group=groupKey is null?null:await explorer.ReadGroupAsync(groupKey,cancellation).ConfigureAwait(false);
        var totals=group?.Totals??explorer.Totals;var logical=group?.MemberLogical??explorer.LogicalTotals;
        // An explorer scoped to an other-items view keys the root by that scope, ahead of the
        // group key.
        var scope=explorer.OtherScopeKey??groupKey??"scope";
        var name=explorer.OtherScopeKey is not null?"Other small items":group is null?"All groups — "+AnalysisGroupingRules.Title(explorer.Dimension):AnalysisNames.Display(group.Definition.Label);
        AnalysisTreeItem ScopeItem(string key,string parent,string label,AnalysisTotals amount,AnalysisLogicalTotals paths)=>new(key,parent,label,null,AnalysisKind.Directory,true,true,Area(amount,explorer.Metric),paths.KnownBytes,paths.Files,!amount.CompatibleBasis||amount.Missing.Count>0||(explorer.Metric==AnalysisMetric.UniqueFileSize&&amount.IdentityUnverified!=0)||(explorer.OtherScopeKey is not null&&explorer.Unknown),false,"folder",[],[]){IdentityUnverified=amount.IdentityUnverified,LogicalUnknown=paths.UnknownFiles!=0,ReferenceLogical=group?.Kind==AnalysisGroupKind.SharedAcrossGroups?paths:null};
        // Under an other-items scope, the root hangs beneath its group; otherwise it hangs under
        // "scope".
        var root=ScopeItem(scope,explorer.OtherScopeKey is null?"scope":groupKey??"scope",name,totals,logical);
        var items=new Dictionary<string,AnalysisTreeItem>(StringComparer.Ordinal);var parentChildren=new Dictionary<string,ImmutableArray<AnalysisTreeItem>>(StringComparer.Ordinal);var remainders=new Dictionary<string,AnalysisGroupChartRemainder>(StringComparer.Ordinal);
        var bytes=0L;var limited=false;
        bool Add(AnalysisTreeItem item){
            // Estimates two bytes per character plus 768 of overhead. A name of 10, key of 20 and
            // parent of 5 characters cost 838.
            var cost=768L+item.Name.Length*2L+item.Key.Length*2L+item.ParentKey.Length*2L+(item.NameEvidence?.Length??0)*2L;
            // A duplicate key reports success without adding or charging, so the caller still
            // lists it as a child.
            if(items.ContainsKey(item.Key))return true;
            if(items.Count>=5000||bytes+cost>2097152L)return false;
            items.Add(item.Key,item);bytes+=cost;return true;}
        if(!Add(root))throw new IOException("The bounded grouped root could not fit.");
        // Stores the group itself under "scope" so that the root's parent key resolves to an item.
        if(explorer.OtherScopeKey is not null&&group is not null)Add(GroupItem(group,explorer.Dimension,explorer.Metric,"scope"));
        // Each entry carries the group to read, the key its children attach to, how many rows
        // precede it, and the totals its children must fit within.
        var pending=new Queue<(string? Group,string Parent,int Skipped,AnalysisTotals Totals,AnalysisLogicalTotals Logical)>();pending.Enqueue((groupKey,scope,explorer.GeometrySkipped,totals,logical));
        while(pending.TryDequeue(out var node)){cancellation.ThrowIfCancellationRequested();
            // Skips a node without reading when a full 32-row page plus a remainder, or 65536 more
            // estimated bytes, might not fit, and marks the chart as limited.
            if(items.Count+34>5000||bytes+65536>2097152L){limited=true;continue;}
            // A zero-area scope needs no children, so no page is read and no entry is recorded for
            // it.
            var scopeArea=Area(node.Totals,explorer.Metric);if(scopeArea==0)continue;
            var page=await explorer.ReadGeometryAsync(node.Group,0,32,cancellation).ConfigureAwait(false);
            var children=ImmutableArray.CreateBuilder<AnalysisTreeItem>();UInt128 area=0,childLogical=0,childShared=0;ulong childFiles=0;var retained=0;
            // Stops at the first zero-valued row, and re-parents each row under the node's key.
            foreach(var child in page.Rows){if(child.Value==0)break;var adopted=child with{ParentKey=node.Parent};
                if(!Add(adopted)){limited=true;break;}children.Add(adopted);retained++;area=checked(area+adopted.Value);childLogical=checked(childLogical+adopted.LogicalSize);childShared=checked(childShared+adopted.IdentityUnverified);childFiles=checked(childFiles+adopted.Files);
                // Only rows read at the top level, where no group is set, are expanded further,
                // each enqueued with its own group totals.
                if(node.Group is null&&adopted.GroupDefinition is {} definition){var subgroup=await explorer.ReadGroupAsync(definition.Key,cancellation).ConfigureAwait(false);pending.Enqueue((definition.Key,adopted.Key,0,subgroup.Totals,subgroup.MemberLogical));}}
            // The retained rows must fit within the node's area, known bytes, file count and
            // unverified amount; a breach means the page disagrees with the captured totals.
            if(area>scopeArea||childLogical>node.Logical.KnownBytes||childFiles>node.Logical.Files||childShared>node.Totals.IdentityUnverified)throw new InvalidDataException("Grouped chart children exceed their captured accounting or member observations.");
            // A remainder covers whatever area the retained rows leave, and its key encodes the
            // parent and retained count that ChildrenOf decodes. Without any retained row, no
            // remainder is made, so the build fails.
            if(area<scopeArea){if(retained==0)throw new IOException("The bounded grouped geometry made no progress. The previous view remains displayed.");var other=AnalysisTree.OtherKey(node.Parent,retained);var remainder=new AnalysisTreeItem(other,node.Parent,"Other small items",null,AnalysisKind.Special,true,true,scopeArea-area,node.Logical.KnownBytes-childLogical,node.Logical.Files-childFiles,node.Totals.Missing.Count>0,false,"other",[],[]){IdentityUnverified=node.Totals.IdentityUnverified-childShared,LogicalUnknown=node.Logical.UnknownFiles!=0};if(!Add(remainder))throw new IOException("The bounded grouped remainder could not fit. The previous view remains displayed.");children.Add(remainder);remainders.Add(other,new(node.Group,checked(node.Skipped+retained)));limited=true;}
            parentChildren.Add(node.Parent,children.ToImmutable());
        }
        // Hands over the retained items, per-parent child lists, remainders and limited flag.
        return new AnalysisGroupedChart(explorer.Metric,explorer.Descriptor.Identity.ObservedUtc,scope,items,parentChildren,remainders,limited);
    }
}

/*
 * Holds the settings of a saved comparison view and checks them before use, plus a receipt and two
 * holders that pair a previous and a current inventory. Each holder records the view, root maps
 * and label with a taint that merges the caller's taint with both inventories' taints. Each holder
 * also owns both inventories and releases them when it is disposed.
 */
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisComparisonView
{
    public AnalysisMetric Metric { get; init; }
    public AnalysisComparisonCohort Cohort { get; init; }
    public AnalysisComparisonOrder Order { get; init; }
    public string Query { get; init; } = "";
    public bool CaseSensitive { get; init; }
    public AnalysisComparisonSide QuerySide { get; init; }
    public bool ShowUnknown { get; init; }
    public AnalysisComparisonChartMode Chart { get; init; }
    public bool PreviousChart { get; init; }
    public string ChartScope { get; init; } = "scope";
    public ulong FocusNode { get; init; }
    public bool PreviousFocus { get; init; }

    /// <summary>
    /// Throws InvalidDataException for any undefined enum value, a null or malformed Query or
    /// ChartScope, a Query over 8192 UTF-8 bytes, a ChartScope over 256 bytes, or ShowUnknown with
    /// a blank query; the scope key is then checked.
    /// </summary>
    public static void Validate(AnalysisComparisonView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (!Enum.IsDefined(view.Metric) || !Enum.IsDefined(view.Cohort) ||
            !Enum.IsDefined(view.Order) || !Enum.IsDefined(view.QuerySide) ||
            !Enum.IsDefined(view.Chart) || view.Query is null ||
            view.ChartScope is null || !AnalysisPrivateInventoryStore.WellFormedText(view.Query) ||
            !AnalysisPrivateInventoryStore.WellFormedText(view.ChartScope) ||
            Encoding.UTF8.GetByteCount(view.Query) > 8192 || Encoding.UTF8.GetByteCount(view.ChartScope) > 256 || (view.ShowUnknown && string.IsNullOrWhiteSpace(view.Query)))
            throw new InvalidDataException("Unsupported saved comparison view.");
        // Only the key part of the split scope is checked; "scope" means no particular node.
        string scope=AnalysisSavedCatalog.SplitAggregationScope(view.ChartScope).Key;
        if (scope == "scope") return;
        // At most one prefix is removed, so "shared:scope" is accepted just like the bare "scope".
        if (scope.StartsWith("shared:", StringComparison.Ordinal))
            scope=scope["shared:".Length..];
        else if (scope.StartsWith("directory:", StringComparison.Ordinal))
            scope=scope["directory:".Length..];
        if (scope=="scope") return;
        // NumberStyles.None rejects signs and whitespace, and zero is refused. For example,
        // "directory:n:42" becomes "n:42" and passes only if it matches AnalysisTree.Key(42)
        // exactly.
        if (!scope.StartsWith("n:", StringComparison.Ordinal) || 
            !ulong.TryParse(scope.AsSpan(2), NumberStyles.None, 
                CultureInfo.InvariantCulture, out var n) || n==0 ||
            scope!=AnalysisTree.Key(n))
            throw new InvalidDataException("Unsupported saved comparison chart scope.");
    }
}
public sealed record AnalysisComparisonReceipt(Guid ComparisonId,string Name,long Bytes);

public sealed class AnalysisSavedComparison:IDisposable
{
    public Guid ComparisonId{get;}
    public AnalysisInventory Previous{get;}
    public AnalysisInventory Current{get;}
    public AnalysisComparisonView View{get;}
    public System.Collections.Immutable.ImmutableDictionary<string,string> StructuralRoots{get;}
    public string PreviousLabel{get;}
    public DateTimeOffset SavedUtc{get;}
    public AnalysisTaint Taint{get;}
    public System.Collections.Immutable.ImmutableDictionary<string,string> PreviousRootDisplayIds{get;}
    public System.Collections.Immutable.ImmutableDictionary<string,string> CurrentRootDisplayIds{get;}
    /// <summary>
    /// The stored Taint is the caller's taint joined with both snapshot taints, not the caller's
    /// value alone.
    /// </summary>
    internal AnalysisSavedComparison(Guid id,AnalysisInventory previous,AnalysisInventory current,AnalysisComparisonView view,System.Collections.Immutable.ImmutableDictionary<string,string> roots,string label,DateTimeOffset saved,AnalysisTaint taint,System.Collections.Immutable.ImmutableDictionary<string,string> previousRootDisplayIds,System.Collections.Immutable.ImmutableDictionary<string,string> currentRootDisplayIds){ComparisonId=id;Previous=previous;Current=current;View=view;StructuralRoots=roots;PreviousLabel=label;SavedUtc=saved;Taint=AnalysisPrivacy.Join(taint,AnalysisPrivacy.Join(previous.Snapshot.Taint,current.Snapshot.Taint));PreviousRootDisplayIds=previousRootDisplayIds;CurrentRootDisplayIds=currentRootDisplayIds;}
    /// <summary>
    /// The finally block still disposes Current if disposing Previous throws.
    /// </summary>
    public void Dispose(){try{Previous.Dispose();}finally{Current.Dispose();}}
}
public sealed class AnalysisSavedIndexedComparison:IAsyncDisposable
{
    public Guid ComparisonId{get;}
    public AnalysisIndexedInventory Previous{get;}
    public AnalysisIndexedInventory Current{get;}
    public AnalysisComparisonView View{get;}
    public System.Collections.Immutable.ImmutableDictionary<string,string> StructuralRoots{get;}
    public string PreviousLabel{get;}
    public DateTimeOffset SavedUtc{get;}
    public AnalysisTaint Taint{get;}
    public System.Collections.Immutable.ImmutableDictionary<string,string> PreviousRootDisplayIds{get;}
    public System.Collections.Immutable.ImmutableDictionary<string,string> CurrentRootDisplayIds{get;}
    /// <summary>
    /// Caches the close task so that every DisposeAsync call shares one close.
    /// </summary>
    private System.Threading.Tasks.Task? _close;
    private readonly object _gate=new();
    /// <summary>
    /// Unlike the non-indexed form, this joins the taint with each inventory's descriptor taint in
    /// a single three-argument call.
    /// </summary>
    internal AnalysisSavedIndexedComparison(Guid id,AnalysisIndexedInventory previous,AnalysisIndexedInventory current,AnalysisComparisonView view,System.Collections.Immutable.ImmutableDictionary<string,string> roots,string label,DateTimeOffset saved,AnalysisTaint taint,System.Collections.Immutable.ImmutableDictionary<string,string> previousRootIds,System.Collections.Immutable.ImmutableDictionary<string,string> currentRootIds){ComparisonId=id;Previous=previous;Current=current;View=view;StructuralRoots=roots;PreviousLabel=label;SavedUtc=saved;Taint=AnalysisPrivacy.Join(taint,previous.Descriptor.Taint,current.Descriptor.Taint);PreviousRootDisplayIds=previousRootIds;CurrentRootDisplayIds=currentRootIds;}
    /// <summary>
    /// The lock together with ??= starts CloseAsync only once, so repeated or concurrent calls all
    /// await the same task.
    /// </summary>
    public System.Threading.Tasks.ValueTask DisposeAsync(){lock(_gate) return new(_close??=AnalysisIndexedComparison.CloseAsync(Current,Previous));}
}

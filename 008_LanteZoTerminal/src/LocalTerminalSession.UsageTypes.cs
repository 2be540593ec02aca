using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

/// <summary>One user flow over the presentation contract, driven one keypress at a time while the caller
/// pumps the loop.</summary>
internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>What this client is working on; <see cref="Any"/> tells whether anything is.</summary>
    internal readonly partial record struct ActiveWork
    {
        /// <summary>
        /// The two counts are summed, so one pending item of either kind is enough. For example,
        /// Working 0 and Deciding 1 gives 1 &gt; 0.
        /// </summary>
        internal bool Any =>
            Jobs || Working + Deciding > 0 || PanelUpdates || Cleanup || ArchiveRecovery || ServerQuestion ||
            RemoteEdit || ArchiveEdit || ArchiveFolder || ArchiveDelete || ArchiveAdd || HexSave || HexRecovery || UsageExport;
    }

    private sealed class UsageRun(string root)
        : IProgress<AnalysisProgress>
    {
        internal string Root { get; } = root;
        /// <summary>
        /// This token belongs to the scan alone, and cancelling it leaves any export's own token
        /// untouched.
        /// </summary>
        internal readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// The clock starts when the run is constructed, so the elapsed time includes setup before
        /// scanning begins.
        /// </summary>
        internal readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Each entry holds the scope and focused row to restore when stepping back out of a deeper
        /// scope.
        /// </summary>
        internal readonly Stack<(string Scope, string FocusKey)> Up = new();
        internal AnalysisSession? Session;
        /// <summary>
        /// These four fields are volatile because the scan writes them from another thread while
        /// the interaction thread reads them.
        /// </summary>
        internal volatile string? Problem;
        internal volatile AnalysisProgress? Progress;
        internal volatile AnalysisTree? Tree;
        internal volatile bool Finished;
        internal AnalysisMetric Metric = AnalysisMetric.OnDisk;
        internal string Scope = "scope";
        internal string? FocusKey;
        internal int Building;
        internal bool Again;
        internal TimeSpan? Took;
        internal Timer? Refresh;
        /// <summary>
        /// Each field ending in Of records the tree that the value beside it was built from. When
        /// it differs from the current tree, that value belongs to an earlier estimate.
        /// </summary>
        internal Dictionary<ulong, AnalysisNode>? Nodes;
        internal AnalysisTree? NodesOf;
        internal AnalysisTree? RowsOf;
        internal AnalysisTree? CoverageOf;
        internal string? RowsScope;
        internal string? CoverageScope;
        internal ImmutableArray<AnalysisTreeItem> Rows;
        internal (long Files, long Indeterminate, long Unsupported) Coverage;
        internal AnalysisTree? LimitedOf;
        internal bool Limited;

        /// <summary>The completed estimate for the chosen metric.</summary>
        internal volatile AnalysisTree? FinalTree;

        /// <summary>The completed rows for the current key, already ordered off the interaction thread.</summary>
        internal volatile SortedUsageRows? Presorted;

        /// <summary>The current rows with one grouping already applied.</summary>
        internal volatile GroupedUsageRows? Grouped;
        internal bool GroupWanted;
        internal int GroupBuilding;

        /// <summary>Whether the read-failure panel is open over the chart, its highlighted line, and the one
        /// problem it expands.</summary>
        internal bool ShowProblems;
        internal bool ShowProblemDetail;
        internal int ProblemIndex;

        /// <summary>A save was asked for while the estimate was still being finished.</summary>
        internal bool ExportWhenReady;

        /// <summary>Someone has been asked whether to throw this estimate away.</summary>
        internal bool DiscardAsked;
        /// <summary>
        /// Interlocked makes each run take a distinct number even when runs are created on
        /// different threads, and each later run's number is lower than any earlier one's.
        /// </summary>
        internal readonly int FactsGeneration = Interlocked.Decrement(ref s_usageFactsGenerations);
        internal bool Released;
        internal UsageSort Sort;
        internal bool Ascending;
        internal UsageGroup Group;
        internal HashSet<ulong>? Shared;
        internal AnalysisTree? SharedOf;
        /// <summary>
        /// Only the latest report is kept and each one overwrites the last. The field is volatile
        /// so a reader on another thread sees the newest value.
        /// </summary>
        public void Report(AnalysisProgress value) => Progress = value;
    }

    /// <summary>A computed usage ordering and the scope it belongs to, handed back to the interaction
    /// thread as one value rather than through a shared field and cursor; sorted scope rows belong to
    /// one estimate and none other.</summary>
    private sealed record SortedUsageRows(
        AnalysisTree Tree,
        string Scope,
        ImmutableArray<AnalysisTreeItem> Rows);

    /// <summary>A computed grouping and everything its order depended on, handed back as one value like
    /// the ordering it was made from: the tree, scope, key and direction must all still be the current
    /// ones when it lands.</summary>
    private sealed record GroupedUsageRows(
        AnalysisTree Tree,
        string Scope,
        UsageGroup Group,
        UsageSort Sort,
        bool Ascending,
        ImmutableArray<AnalysisTreeItem> Rows)
    {
        /// <summary>
        /// The tree is not compared here, so a caller must match it separately before trusting the
        /// rows.
        /// </summary>
        internal bool Of(string scope, UsageGroup group, UsageSort sort, bool ascending) =>
            Scope == scope && Group == group && Sort == sort && Ascending == ascending;
    }

    /// <summary>A usage report being saved: the estimate it is made from and how it is written.</summary>
    private sealed class UsageExportScreen(
        AnalysisSnapshotLease revision,
        AnalysisTree tree,
        string scope,
        string scopePath)
    {
        /// <summary>
        /// The lease is kept alongside the tree it covers for as long as the save exists.
        /// </summary>
        internal readonly AnalysisSnapshotLease Revision = revision;
        internal readonly AnalysisTree Tree = tree;
        internal readonly string Scope = scope;
        internal readonly string ScopePath = scopePath;
        /// <summary>
        /// Cancelling this stops only this save. The usage run's token is separate.
        /// </summary>
        internal readonly CancellationTokenSource Stop = new();
        internal string? OutputPath;
        internal AnalysisReportFormat Format;
        internal bool RedactPaths;
        internal bool Started;
        internal bool Checking;
        internal string? Problem;
    }

    /// <summary>Where extracted members are going and how that destination was reviewed.</summary>
    private sealed class ExtractReview(
        IReadOnlyList<ItemRef> members,
        Location source,
        ListingModel origin,
        long markRevision,
        Location destination,
        string archiveName,
        Location resultOrigin,
        bool recovery)
    {
        internal IReadOnlyList<ItemRef> Members { get; } = members;
        internal Location Source { get; } = source;
        internal ListingModel Origin { get; } = origin;
        internal long MarkRevision { get; } = markRevision;
        internal Location Destination { get; } = destination;
        internal string ArchiveName { get; } = archiveName;
        internal Location ResultOrigin { get; } = resultOrigin;
        internal bool Recovery { get; } = recovery;
        internal ConflictPolicy Conflicts;
        internal DestinationPathReview? Reviewed;
        internal IReadOnlyDictionary<ItemRef, SourcePathReview>? ReviewedLocalSources;
        internal bool SourcesReady;
        internal bool Checked;
        internal int InspectIndex;
        internal int Offset;
        internal int DetailOffset;
        internal int BodyRows = 1;
        internal Page ReturnPage;
        internal bool Details;
        internal string? Problem;
        /// <summary>
        /// This is an exact, case-sensitive match on the scheme.
        /// </summary>
        internal bool Device => Source.Scheme == "mtp";
        /// <summary>One member rooted on this computer makes those sources' origin part of the answer too.</summary>
        internal bool MixedLocal => Members.Any(member => member.Parent.IsFileSystem);
    }

    /// <summary>One resolved hop along a chain of links, found without following anything: where it points,
    /// which folder that leaves current, a refusal, or the report that the walk itself could not be read.</summary>
    private sealed partial record LinkHop(
        string Next,
        string Real = "",
        bool Directory = false,
        string Folder = "",
        string? Refusal = null,
        string? Problem = null);
}

/*
 * Holds the nested state objects behind the session's review and list screens: retained edit
 * sessions, remote mutation and transfer reviews, search form and run, sync review, and detection
 * of names that collide in a listing. The transfer review copies the source listing's generation,
 * mark revision and applied view version, and the target's generation, at construction. Most types
 * are plain field bags. The only logic sits in the constructors and in a few derived properties
 * that read that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Compare;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Keeps the page to return to, a stop token, an optional pending task, and either loaded rows
    /// or a problem text, with the selected index.
    /// </summary>
    private sealed class RetainedEditList
    {
        internal Page ReturnPage;
        internal CancellationTokenSource Stop;
        internal Task? Pending;
        internal IReadOnlyList<EditSessionRecord>? Rows;
        internal string? Problem;
        internal int Index;

        public RetainedEditList(Page returnPage)
        {
            ReturnPage = returnPage;
            // A new token source per instance means Stop is never null, even before any load
            // starts.
            Stop = new CancellationTokenSource();
        }
    }

    /// <summary>
    /// Immutable snapshot of a pending remote change: the listing, its generation and mark
    /// revision, the focused store and the source items.
    /// </summary>
    private sealed record RemoteMutationReview(RemoteMutationKind Kind, ListingModel Listing, Location Location,
        int Generation, long MarkRevision, int FocusedStore, ItemRef[] Sources);

    /// <summary>
    /// Done, Partial and Problem are volatile so a thread reading them sees the latest writes;
    /// Items is a plain long.
    /// </summary>
    private sealed class RemoteDescendants
    {
        internal long Items;
        internal volatile bool Done;
        internal volatile bool Partial;
        internal volatile string? Problem;
    }

    /// <summary>
    /// Enumeration sink that appends every entry of each batch to the caller's list and only counts
    /// reported issues, dropping their message text.
    /// </summary>
    private sealed class CountSink : IEnumerationSink
    {
        private List<EntryData> into;
        internal int Issues;

        public CountSink(List<EntryData> into)
        {
            this.into = into;
        }

        public void AddBatch(ReadOnlySpan<EntryData> entries)
        {
            // A span cannot be stored beyond the call, so each entry is copied into the list one
            // by one.
            foreach (var entry in entries)
                into.Add(entry);
        }

        public void ReportIssue(string message)
        {
            Issues++;
        }
    }

    private sealed class RemoteTransferReview
    {
        internal CancellationTokenSource? Stop;
        internal int PreparationRevision;
        internal bool Closed;
        internal IReadOnlyDictionary<ItemRef, SourcePathReview>? LocalSources;
        internal DestinationPathReview LocalDestination;
        internal bool Prepared;
        internal string? Problem;
        internal bool IncludeHidden;
        internal ConflictPolicy Conflicts;
        internal string? WordProblem;
        internal VerifyMode Verify;
        internal int Offset;
        internal int InspectIndex;
        internal int DetailOffset;
        internal bool Details;
        internal Location ResultOrigin;

        public RemoteTransferReview(JobKind kind, ListingModel source, Location sourceLocation, ListingModel target,
            Location targetLocation, ItemRef[] roots, int visibleRoots)
        {
            Kind = kind;
            Source = source;
            SourceLocation = sourceLocation;
            SourceGeneration = source.Generation;
            MarkRevision = source.MarkRevision;
            SourceViewRevision = source.AppliedViewSpecVersion;
            // Any marks or more than one root gives -1; only a single unmarked root keeps the
            // listing's focused store index, e.g. three roots give -1.
            FocusedStore = source.HasMarks || roots.Length > 1 ? -1 : source.FocusedStoreIndex;
            Target = target;
            TargetLocation = targetLocation;
            TargetGeneration = target.Generation;
            Roots = roots;
            VisibleRoots = visibleRoots;
            // Starting with hidden items included makes EffectiveCount equal Roots.Length until
            // this flag is cleared.
            IncludeHidden = true;
        }

        internal JobKind Kind { get; }
        internal ListingModel Source { get; }
        internal Location SourceLocation { get; }
        internal int SourceGeneration { get; }
        internal long MarkRevision { get; }
        internal int SourceViewRevision { get; }
        internal int FocusedStore { get; }
        internal ListingModel Target { get; }
        internal Location TargetLocation { get; }
        internal int TargetGeneration { get; }
        internal ItemRef[] Roots { get; }
        internal int VisibleRoots { get; }

        /// <summary>
        /// With 5 roots of which 3 are visible, this is 5 while hidden items are included and 3
        /// otherwise.
        /// </summary>
        internal int EffectiveCount => IncludeHidden ? Roots.Length : VisibleRoots;

        /// <summary>
        /// Take uses the first EffectiveCount roots, and the result is true if any of them has a
        /// Parent other than SourceLocation; with no roots it is false.
        /// </summary>
        internal bool SeveralSourceFolders => Roots.Take(EffectiveCount).Any(root => root.Parent != SourceLocation);
    }

    /// <summary>
    /// One review row; Arrow defaults to " -&gt; " and Safe to true, so callers set only the parts
    /// that differ.
    /// </summary>
    private readonly record struct ReviewItem(string Prefix, string Name, string Suffix = "", bool IsPath = false,
        string? LooksLike = null, string? Target = null, string Arrow = " -> ", TerminalText.PathStyle? Style = null, bool Safe = true)
    {
        /// <summary>This one row as the review lists draw it, fitted to <paramref name="width"/>.</summary>
        internal string Render(int width) => ReviewRows([this], width, new HashSet<string>(StringComparer.Ordinal), out _)[0];
    }

    /// <summary>
    /// Both collections compare ordinally, so names differing only in case are separate keys.
    /// </summary>
    private sealed class ListingTwins
    {
        internal EntryStore Store;
        internal int Seen;
        internal readonly Dictionary<string, string> FirstByForm = new(StringComparer.Ordinal);
        internal readonly HashSet<string> Twins = new(StringComparer.Ordinal);
    }

    private sealed class SearchForm
    {
        internal bool MatchCase;
        internal bool WholeWords;
        internal bool Regex;
        internal bool Archives;
        internal int Field;
        internal string? Problem;

        /// <summary>
        /// Joins both field texts and the six flags with newlines; bools appear as "True" or
        /// "False", so any change to a field or option yields a different string.
        /// </summary>
        internal string State => string.Join("\n", Names.Text, Text.Text, Subfolders, Hidden, MatchCase, WholeWords,
            Regex, Archives);

        private static TerminalTextField NewField(string value)
        {
            var field = new TerminalTextField();
            field.Set(value, 1024, 0, 0);
            return field;
        }

        /// <summary>
        /// The name pattern starts as "*" and the text field starts empty.
        /// </summary>
        internal readonly TerminalTextField Names = NewField("*");
        internal readonly TerminalTextField Text = NewField("");
        internal bool Subfolders = true;
        internal bool Hidden = true;
    }

    /// <summary>
    /// Holds the rows shown for one search, log view position and timing; Started is read from
    /// TickCount64 in the constructor.
    /// </summary>
    private sealed class SearchRun
    {
        internal List<(ItemRef, string)> Rows;
        internal long RowsRewrites;
        internal int Index;
        internal bool ShowLog;
        internal int LogTop;
        internal long Started;
        internal long Ended;
        internal bool TextSearch;
        internal Timer? Refresh;

        public SearchRun(string root, string description, SearchSession session, ResultSet results,
            CancellationTokenSource stop)
        {
            Root = root;
            Description = description;
            Session = session;
            Results = results;
            Stop = stop;
            Rows = new List<(ItemRef, string)>();
            RowsRewrites = -1L;
            Started = Environment.TickCount64;
        }

        internal string Root { get; }
        internal string Description { get; }
        internal SearchSession Session { get; }
        internal ResultSet Results { get; }
        internal CancellationTokenSource Stop { get; }
        /// <summary>
        /// A run counts as finished only once Ended is set to a nonzero tick value, so Ended must
        /// stay 0 while the search is running.
        /// </summary>
        internal bool Done => Ended != 0L;
    }

    /// <summary>
    /// Starts with the left side as source, replacing enabled, an empty twin set and word list, and
    /// a page size of one row.
    /// </summary>
    private sealed class SyncReview
    {
        internal bool SourceIsLeft;
        internal int Revision;
        internal int SubmitPending;
        internal int SubmitGeneration;
        internal SyncMode Mode;
        internal bool Permanent;
        internal IReadOnlySet<string> Twins;
        internal bool Confirming;
        internal string[] Words;
        internal int WordIndex;
        internal int PageRows;
        internal List<SyncItem> Items;
        internal int Index;
        internal string? Problem;
        internal bool Replaces;
        internal int KeptChanged;

        public SyncReview(TreeCompareResult comparison, Location left, Location right, string overlap)
        {
            Comparison = comparison;
            Left = left;
            Right = right;
            Overlap = overlap;
            SourceIsLeft = true;
            Twins = new HashSet<string>();
            Words = Array.Empty<string>();
            PageRows = 1;
            Items = new List<SyncItem>();
            Replaces = true;
        }

        internal TreeCompareResult Comparison { get; }
        internal Location Left { get; }
        internal Location Right { get; }
        internal string Overlap { get; }

        /// <summary>
        /// WordIndex is clamped into range: with three words, index 5 reads Words[2] and -1 reads
        /// Words[0]; with no words the result is "".
        /// </summary>
        internal string Word => Words.Length != 0 ? Words[Math.Clamp(WordIndex, 0, Words.Length - 1)] : "";
    }

    /// <summary>
    /// Immutable record pairing a set of Windows access rules with a folder flag, an optional link
    /// count, a digest text and a changed flag.
    /// </summary>
    private sealed record WindowsRemovalList(WindowsDacl Rules, bool Folder, uint? Links, string Digest, bool Changed);
}

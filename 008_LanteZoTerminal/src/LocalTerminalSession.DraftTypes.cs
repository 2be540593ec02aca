/*
 * Declares the private state holders the session fills in while an action is being prepared:
 * creating, deleting, renaming or uploading at an MTP location, packing items into an archive, a
 * page prompt, recalling earlier input and completing typed text. Most drafts capture the listing,
 * location, generation and mark revision they started from, so later code can compare them with
 * current values. Check lanes keep a queue of checks not yet started, next to a flag set while one
 * runs.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Positional record, so two create drafts compare equal when all four captured values match,
    /// and none of them can be changed after construction.
    /// </summary>
    private sealed record MtpCreateDraft(
        ListingModel Listing,
        Location Folder,
        int Generation,
        long MarkRevision);

    /// <summary>
    /// The captured values are get-only and fixed at construction, while ParentIdentity, Problem,
    /// Details and DetailOffset are plain fields that stay null, false or zero until something
    /// assigns them.
    /// </summary>
    private sealed class MtpDeleteDraft(
        ListingModel listing,
        Location folder,
        int generation,
        long markRevision,
        ItemRef item)
    {
        internal ListingModel Listing { get; } = listing;
        internal Location Folder { get; } = folder;
        internal int Generation { get; } = generation;
        internal long MarkRevision { get; } = markRevision;
        internal ItemRef Item { get; } = item;
        internal string ParentIdentity;
        internal string Problem;
        internal bool Details;
        internal int DetailOffset;
    }

    /// <summary>
    /// Same members and the same split between fixed captured values and mutable fields as
    /// MtpDeleteDraft.
    /// </summary>
    private sealed class MtpRenameDraft(
        ListingModel listing,
        Location folder,
        int generation,
        long markRevision,
        ItemRef item)
    {
        internal ListingModel Listing { get; } = listing;
        internal Location Folder { get; } = folder;
        internal int Generation { get; } = generation;
        internal long MarkRevision { get; } = markRevision;
        internal ItemRef Item { get; } = item;
        internal string ParentIdentity;
        internal string Problem;
        internal bool Details;
        internal int DetailOffset;
    }

    /// <summary>
    /// Element type of MtpUploadDraft.Mappings.
    /// </summary>
    private sealed record MtpUploadMapping(string Source, string Relative, bool Folder, long Size);

    private sealed class MtpUploadDraft
    {
        internal ListingModel Origin { get; }
        internal Location Source { get; }
        internal int SourceGeneration { get; }
        internal long MarkRevision { get; }
        internal int SourceViewRevision { get; }
        internal int FocusedStore { get; }
        internal ListingModel TargetListing { get; }
        internal Location Target { get; }
        internal int TargetGeneration { get; }
        internal ItemRef[] Roots { get; }
        internal int VisibleRoots { get; }
        /// <summary>
        /// While IncludeHidden is true every root counts, otherwise only VisibleRoots do; for
        /// example 5 roots with VisibleRoots 3 give 5, then 3 once IncludeHidden is cleared.
        /// </summary>
        internal int EffectiveCount => IncludeHidden ? Roots.Length : VisibleRoots;

        /// <summary>
        /// The range slice copies the first EffectiveCount entries into a new array, so the roots
        /// left out are whatever lie past index VisibleRoots - 1, and a VisibleRoots larger than
        /// Roots.Length throws once hidden roots are excluded.
        /// </summary>
        internal ItemRef[] EffectiveRoots =>
            Roots[..EffectiveCount];

        /// <summary>
        /// Recomputed on every read, so toggling IncludeHidden changes the answer at once; it is
        /// true when any counted root is a container.
        /// </summary>
        internal bool EffectiveFolders =>
            Roots.Take(EffectiveCount).Any(item => item.IsContainer);
        internal MtpUploadMapping[] Mappings;
        internal string TargetIdentity;
        internal string Problem;
        internal int Index;
        internal int Offset;
        internal int DetailOffset;
        internal bool Details;
        internal bool IncludeHidden;
        internal IReadOnlyDictionary<ItemRef, LanteZo.Core.FileSystem.SourcePathReview> ReviewedSources;
        internal IReadOnlyDictionary<ItemRef, LanteZo.Core.Jobs.ReviewedSourceTree> ReviewedTrees;

        public MtpUploadDraft(
            ListingModel origin,
            Location source,
            int sourceGeneration,
            long markRevision,
            int sourceViewRevision,
            int focusedStore,
            ListingModel targetListing,
            Location target,
            int targetGeneration,
            ItemRef[] roots,
            int visibleRoots)
        {
            Origin = origin;
            Source = source;
            SourceGeneration = sourceGeneration;
            MarkRevision = markRevision;
            SourceViewRevision = sourceViewRevision;
            FocusedStore = focusedStore;
            TargetListing = targetListing;
            Target = target;
            TargetGeneration = targetGeneration;
            Roots = roots;
            VisibleRoots = visibleRoots;
            // Hidden roots start included, so EffectiveCount equals Roots.Length until
            // IncludeHidden is cleared.
            IncludeHidden = true;
        }
    }

    private sealed record PackFormat(string Name, string Suffix, ArchiveWriteProfile Profile);

    // Whether the destination folder and the named source roots are
    // still as the review first saw them.
    private sealed record PackProbe(
        string Path,
        LanteZo.Core.FileSystem.DestinationPathReview Folder,
        IReadOnlyDictionary<string, LanteZo.Core.FileSystem.SourcePathReview> ExpectedRoots,
        bool Available,
        string Reason);

    private sealed class PackReview(
        ItemRef[] sources,
        ListingModel origin,
        Location source,
        int sourceGeneration,
        long markRevision,
        ListingModel target,
        Location destination,
        int targetGeneration)
    {
        internal ItemRef[] Sources { get; } = sources;
        internal ListingModel Origin { get; } = origin;
        internal Location Source { get; } = source;
        internal int SourceGeneration { get; } = sourceGeneration;
        internal long MarkRevision { get; } = markRevision;
        internal ListingModel Target { get; } = target;
        internal Location Destination { get; } = destination;
        internal int TargetGeneration { get; } = targetGeneration;
        /// <summary>
        /// Read from PackFormats on every access, so changing FormatIndex switches the format with
        /// no other update.
        /// </summary>
        internal LocalTerminalSession.PackFormat Format => PackFormats[FormatIndex];
        internal int FormatIndex;
        internal int ProbeGeneration;
        internal System.Threading.CancellationTokenSource ProbeStop;
        internal PackProbe Probe;
        internal string Problem;
        internal int StatusOffset;
        internal bool Details;
        internal int InspectIndex;
        internal int DetailOffset;
    }

    private sealed class PageEntry
    {
        /// <summary>
        /// ReadyPage starts as the given page and WasReady as true, so a new entry reads as ready
        /// before anything else is set; Field is a fresh text field owned by this entry.
        /// </summary>
        public PageEntry(Page page)
        {
            Page = page;
            Field = new TerminalTextField();
            ReadyPage = page;
            WasReady = true;
        }

        internal Page Page { get; set; }
        internal TerminalTextField Field { get; }
        internal int DetailOffset { get; set; }
        internal bool AskFirst { get; set; }
        internal bool SubmitDuringWait { get; set; }
        internal bool SubViewEnter { get; set; }
        internal long GuardUntil { get; set; }
        internal Page ReadyPage { get; set; }
        internal bool WasReady { get; set; }
        internal Palette Palette { get; set; }
    }

    // The text a lane refused a check with, and the words it knows.
    private sealed record LaneProblem(string Shown, string Words);

    /// <summary>
    /// Pairs a getter and a setter so callers can read and replace one problem text without holding
    /// the object it is stored in.
    /// </summary>
    private sealed record ProblemLine(Func<string> Get, Action<string> Set);

    // One review lane's checks, in the order they were asked.
    private sealed class CheckLaneState
    {
        // Set while one check runs.
        internal bool Running;

        // The device path whose check has not answered, once one has timed out.
        internal string HungPath;

        internal int Token;

        /// <summary>
        /// The reference is readonly and created once per lane, while the list is changed in place;
        /// a linked list lets a queued check be removed from any position.
        /// </summary>
        internal readonly LinkedList<QueuedCheck> Waiting = new();
    }

    // One check that has not been started: how to start it, how to refuse
    // it, and whether it is still wanted.
    private sealed class QueuedCheck
    {
        public QueuedCheck(Action start, Action<LaneProblem> refuse, Func<bool> wanted)
        {
            Start = start;
            Refuse = refuse;
            wanted_ = wanted;
        }

        private readonly Func<bool> wanted_;

        internal Action Start { get; }
        internal Action<LaneProblem> Refuse { get; }

        /// <summary>
        /// A check made with a null predicate reads as wanted on every call.
        /// </summary>
        internal bool Wanted => wanted_?.Invoke() ?? true;

        /// <summary>
        /// Holds the default registration until assigned, and disposing a default
        /// CancellationTokenRegistration does nothing.
        /// </summary>
        internal CancellationTokenRegistration Expiry;
    }

    private sealed class Recall(TerminalTextField field, string prompt, string draft)
    {
        internal TerminalTextField Field { get; } = field;
        internal string Prompt { get; } = prompt;
        internal string Draft { get; } = draft;
        /// <summary>
        /// Index -1 points at no entry and Shown starts equal to Draft, so before any step the text
        /// shown is the draft itself.
        /// </summary>
        internal int Index = -1;
        internal string Shown = draft;
    }

    private sealed class Completion
    {
        /// <summary>
        /// Page is copied from entry.Page here and never refreshed, so comparing it with Entry.Page
        /// later tells whether the entry's page was replaced after completion began. Index -1 with
        /// Shown equal to Typed means no candidate is chosen yet, and Listing starts true with an
        /// empty candidate list.
        /// </summary>
        public Completion(PageEntry entry, TerminalTextField field, string typed, string head, Action changed)
        {
            Entry = entry;
            Page = entry.Page;
            Field = field;
            Typed = typed;
            Head = head;
            Changed = changed;
            Candidates = new List<string>();
            Listing = true;
            Index = -1;
            Shown = typed;
        }

        internal PageEntry Entry { get; }
        internal Page Page { get; }
        internal TerminalTextField Field { get; }
        internal List<string> Candidates;
        internal bool Listing;
        internal bool Truncated;
        internal int Index;
        internal string Typed { get; }
        internal string Head { get; }
        internal string Note;
        internal string Shown;
        internal Action Changed { get; }
    }
}

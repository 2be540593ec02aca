/*
 * Holds the private state objects that the terminal session keeps for its palettes, archive add,
 * delete, edit and folder screens, archive read attempts, rename forms, hash and compare runs,
 * page messages and panel tabs. Most archive screens pair a Stop token source and a Tasks list
 * with a volatile Closed flag, so work they start can be cancelled and tracked. Screens built over
 * a listing copy its Generation and MarkRevision in the constructor, which keeps the values seen
 * when the screen opened apart from the listing's later ones. PageMessage decides at display time
 * whether text still needs escaping, and PanelTab owns the archive views it holds until
 * CloseArchiveViews disposes them.
 */
using System.Threading;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Edit;
using LanteZo.Core.Listing;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>One action palette: its actions, the view a filter and a
    /// cursor work over, and a lookup for typed text.</summary>
    private sealed class Palette
    {
        internal List<PanelAction> Actions { get; } = new();
        /// <summary>
        /// View has a setter, unlike Actions, so a filter can replace the whole list while Actions
        /// keeps every entry.
        /// </summary>
        internal List<PanelAction> View { get; set; } = new();
        /// <summary>
        /// Index is a plain int with no bounds check here, so code that changes View must keep it
        /// inside the new list.
        /// </summary>
        internal int Index { get; set; }
        internal string Title { get; init; } = "PAGE / ACTIONS";
        /// <summary>
        /// Typed may itself be null, and when set it may return null for text that matches no
        /// action.
        /// </summary>
        internal Func<string, PanelAction?>? Typed { get; init; }
        internal bool ForPage { get; init; }
        internal bool Colon { get; init; }
    }

    /// <summary>
    /// State for adding selected roots from the Origin listing at Source into Destination, with
    /// MoveSources and Standalone fixed when the screen is built.
    /// </summary>
    private sealed class ArchiveAddScreen
    {
        internal readonly ListingModel Origin;
        internal readonly ListingModel Target;
        internal readonly Location Source;
        internal readonly Location Destination;
        internal readonly bool MoveSources;
        internal readonly bool Standalone;
        internal readonly SelectionSnapshot Roots;
        /// <summary>
        /// VisibleRoots is supplied by the caller rather than counted from Roots, so it is only as
        /// accurate as the value passed in.
        /// </summary>
        internal readonly int VisibleRoots;
        /// <summary>
        /// Copied from the origin listing at construction and never updated, so they keep the
        /// values seen when the screen opened.
        /// </summary>
        internal readonly int SourceGeneration;
        internal readonly long MarkRevision;
        /// <summary>
        /// Created once per screen and readonly, so the token source and task list stay the same
        /// objects for the screen's whole life.
        /// </summary>
        internal readonly CancellationTokenSource Stop = new();
        internal readonly List<Task> Tasks = new();
        /// <summary>
        /// Volatile, so a write on one thread is seen by reads on another without a lock.
        /// </summary>
        internal volatile bool Closed;
        internal bool IncludeHidden;
        internal bool PasswordRetry;
        internal bool OpenOperationsOnAccepted;
        internal int Offset;
        internal int PageRows;
        internal ArchiveAddConflictPolicy Conflicts;
        internal ArchiveAddStage Stage;
        internal bool Details;
        internal int InspectIndex;
        internal int DetailOffset;
        internal ArchiveMemberHost.Review? Review;
        internal ArchivePlan? Plan;
        internal string? Problem;

        public ArchiveAddScreen(ListingModel origin, Location source,
            SelectionSnapshot roots, int visible, ListingModel target,
            Location destination, bool moveSources, bool standalone)
        {
            Origin = origin;
            Target = target;
            Source = source;
            Destination = destination;
            MoveSources = moveSources;
            Standalone = standalone;
            Roots = roots;
            VisibleRoots = visible;
            SourceGeneration = origin.Generation;
            MarkRevision = origin.MarkRevision;
            // PageRows starts at 1 rather than 0, so it is a positive row count before any layout
            // assigns it.
            PageRows = 1;
        }

        /// <summary>
        /// With Roots.Count 5 and VisibleRoots 3, this gives 3 while IncludeHidden is false and 5
        /// once it is true.
        /// </summary>
        internal int EffectiveCount => IncludeHidden ? Roots.Count : VisibleRoots;
    }

    /// <summary>
    /// Delete counterpart of the add screen: the same hidden-root counting, snapshot values,
    /// cancellation and paging, plus a Deletion result.
    /// </summary>
    private sealed class ArchiveDeleteScreen
    {
        internal readonly ListingModel Listing;
        internal readonly Location Folder;
        internal readonly SelectionSnapshot Roots;
        internal readonly int VisibleRoots;
        internal readonly int Generation;
        internal readonly long MarkRevision;
        internal readonly CancellationTokenSource Stop = new();
        internal readonly List<Task> Tasks = new();
        internal volatile bool Closed;
        internal bool IncludeHidden;
        internal int Offset;
        internal int PageRows;
        internal bool PasswordRetry;
        internal ArchiveDeleteStage Stage;
        internal ArchiveMemberHost.Review? Review;
        internal ArchiveMemberHost.Deletion? Deletion;
        internal string? Problem;

        /// <summary>
        /// Counts the same way as the add screen: hidden roots are included only when IncludeHidden
        /// is set.
        /// </summary>
        internal int EffectiveCount => IncludeHidden ? Roots.Count : VisibleRoots;

        public ArchiveDeleteScreen(ListingModel listing, Location folder,
            SelectionSnapshot roots, int visible)
        {
            Listing = listing;
            Folder = folder;
            Roots = roots;
            VisibleRoots = visible;
            // Snapshot of the listing at construction, the same as on the add screen.
            Generation = listing.Generation;
            MarkRevision = listing.MarkRevision;
            PageRows = 1;
        }
    }

    private sealed class ArchiveEditScreen
    {
        internal readonly Location Folder;
        internal readonly ItemRef Item;
        internal readonly string Path;
        internal readonly CancellationTokenSource Stop = new();
        internal readonly List<Task> Tasks = new();
        internal volatile bool Closed;
        internal ArchiveEditStage Stage;
        /// <summary>
        /// Session, Working, ArchiveCheck and Secret stay null until assigned, so readers must
        /// handle their absence.
        /// </summary>
        internal EditSessionRecord? Session;
        internal EditWorkingReview? Working;
        internal CommitCheck? ArchiveCheck;
        internal string? ReviewedSha256;
        internal ArchiveJobPassword? Secret;
        internal bool PasswordForCommit;
        internal bool PasswordRetry;
        internal bool EditorOpen;
        internal bool PathsOpen;
        internal int PathsOffset;
        internal string? CompletionNotice;
        /// <summary>
        /// Message is created in the constructor and never replaced; Problem only forwards to its
        /// Text.
        /// </summary>
        internal readonly PageMessage Message;
        internal string? Problem
        {
            get => Message.Text;
            // Setting Problem goes through PageMessage.Text, which also clears the escaped flag,
            // so a problem string is escaped when shown.
            set => Message.Text = value;
        }
        public ArchiveEditScreen(Location folder, ItemRef item, string path)
        {
            Folder = folder;
            Item = item;
            Path = path;
            Message = new PageMessage();
        }
    }

    private sealed class ArchiveFolderScreen
    {
        internal readonly ListingModel Listing;
        internal readonly Location Folder;
        internal readonly ItemRef? Item;
        internal readonly int Generation;
        internal readonly long MarkRevision;
        internal readonly CancellationTokenSource Stop = new();
        internal readonly List<Task> Tasks = new();
        internal volatile bool Closed;
        internal ArchiveFolderStage Stage;
        internal ArchiveMemberHost.Review? Review;
        internal bool PasswordRetry;
        internal string? Problem;
        /// <summary>
        /// Derived rather than stored: passing an item makes this true, and the default null
        /// argument leaves it false.
        /// </summary>
        internal bool Rename => Item is not null;

        public ArchiveFolderScreen(ListingModel listing, Location folder,
            ItemRef? item = null)
        {
            Listing = listing;
            Folder = folder;
            Item = item;
            Generation = listing.Generation;
            MarkRevision = listing.MarkRevision;
        }
    }

    private sealed class ArchiveReadAttempt
    {
        public ArchiveReadAttempt(Location location, PanelTab tab)
        {
            Location = location;
            Tab = tab;
            Stop = new CancellationTokenSource();
        }

        internal Location Location { get; }
        internal PanelTab Tab { get; }
        /// <summary>
        /// Answer is null until assigned; once set, completing it hands a password to whatever
        /// awaits its Task.
        /// </summary>
        internal TaskCompletionSource<ArchiveJobPassword>? Answer;
        /// <summary>
        /// Created in the constructor, so each attempt has its own token source, separate from
        /// other attempts.
        /// </summary>
        internal CancellationTokenSource Stop { get; }
        internal bool Retry;
    }

    /// <summary>
    /// Wraps another content source and forwards name, length, seeking, reads and revision to it
    /// unchanged.
    /// </summary>
    private sealed class ArchiveMemberContent : IHeldContentSource
    {
        private IContentSource inner;
        public ArchiveMemberContent(IContentSource inner)
        { this.inner = inner; }
        public string DisplayName => inner.DisplayName;
        public long Length => inner.Length;
        public bool CanSeek => inner.CanSeek;
        public int Read(long offset, Span<byte> buffer)
            => inner.Read(offset, buffer);
        public ContentRevision? GetRevision() => inner.GetRevision();
        /// <summary>
        /// Reports no local path and always claims to be still named, whatever the inner source
        /// says.
        /// </summary>
        public string? LocalPath => null;
        public bool IsStillNamed() => true;
        /// <summary>
        /// Disposing the wrapper disposes the inner source, so the wrapper owns it once
        /// constructed.
        /// </summary>
        public void Dispose() => inner.Dispose();
    }

    private sealed record Question(
        PageEntry Entry,
        Page Page,
        KeyChord Opener,
        bool AnswerIsEnter,
        string Text);

    /// <summary>
    /// Holds the rename inputs, options and preview rows for a set of items taken from one listing.
    /// </summary>
    private sealed class RenameForm
    {
        internal readonly TerminalTextField[] Fields;
        internal bool Regex;
        internal bool MatchCase;
        internal int Case;
        internal int Field;
        internal int Offset;
        internal int Generation;
        internal int PageRows;
        internal bool ListCut;
        internal IReadOnlyList<RenamePreview>? Rows;
        internal bool Computing;
        /// <summary>
        /// Unlike the archive screens, Stop is nullable and not created here, so it exists only
        /// once something assigns it.
        /// </summary>
        internal CancellationTokenSource? Stop;
        internal RenameRules RowsFor;
        internal string? Problem;
        internal bool Submitting;

        public RenameForm(IReadOnlyList<ItemRef> items, Location location,
            ListingModel listing, long markRevision)
        {
            Items = items;
            Location = location;
            Listing = listing;
            MarkRevision = markRevision;
            // Nine fields are built in order, so Value accepts indexes 0 to 8 and any other index
            // throws.
            Fields = new[]
            {
                NewField("[N]"),
                NewField("[E]"),
                NewField(""),
                NewField(""),
                NewField(""),
                NewField(""),
                NewField(""),
                NewField("1"),
                NewField("auto")
            };
            PageRows = 1;
        }

        internal IReadOnlyList<ItemRef> Items { get; }
        internal Location Location { get; }
        internal ListingModel Listing { get; }
        internal long MarkRevision { get; }
        internal string Value(int index) => Fields[index].Text;
        private static TerminalTextField NewField(string value)
        {
            var field = new TerminalTextField();
            // Each field is filled through Set with its starting text, and every field gets the
            // same remaining arguments.
            field.Set(value, 255, 0, 0);
            return field;
        }
    }

    /// <summary>
    /// Path, Display, Size and Modified are fixed at construction; Hashes and Problem are plain
    /// fields that stay null until assigned.
    /// </summary>
    private sealed class HashFile
    {
        public HashFile(string path, string display, long size, long modified)
        {
            Path = path;
            Display = display;
            Size = size;
            Modified = modified;
        }

        internal string Path { get; }
        internal string Display { get; }
        internal long Size { get; }
        internal long Modified { get; }
        internal IReadOnlyDictionary<ChecksumKind, string>? Hashes;
        internal string? Problem;
    }

    private sealed class HashRun
    {
        /// <summary>
        /// Stop is created here, so each hash run has its own token source.
        /// </summary>
        public HashRun(IReadOnlyList<HashFile> files, ChecksumKind[] kinds, string? skipped)
        {
            Files = files;
            Kinds = kinds;
            Skipped = skipped;
            Stop = new CancellationTokenSource();
        }

        internal IReadOnlyList<HashFile> Files { get; }
        internal ChecksumKind[] Kinds { get; }
        internal string? Skipped { get; }
        internal CancellationTokenSource Stop { get; }
        internal int Current;
        internal long CurrentBytes;
        /// <summary>
        /// Volatile so a change made on one thread is seen by readers on another.
        /// </summary>
        internal volatile bool Finished;
        internal int Offset;
        /// <summary>
        /// Refresh is null until a timer is assigned to it.
        /// </summary>
        internal System.Threading.Timer? Refresh;
        internal int Pick;
        internal bool FollowPick;
    }

    private sealed class CompareRun
    {
        /// <summary>
        /// The token source is passed in rather than created, so the caller chooses which source
        /// this run shares.
        /// </summary>
        public CompareRun(CancellationTokenSource stop,
            int leftGeneration, int rightGeneration)
        {
            Stop = stop;
            LeftGeneration = leftGeneration;
            RightGeneration = rightGeneration;
        }

        internal CancellationTokenSource Stop { get; }
        /// <summary>
        /// The two generation values are stored as given and stay fixed for the run.
        /// </summary>
        internal int LeftGeneration { get; }
        internal int RightGeneration { get; }
        internal int Pairs;
    }

    /// <summary>
    /// One page message that remembers whether its text is already escaped.
    /// Text that is not goes through <see cref="TerminalText.Evidence"/>
    /// when it is shown.
    /// </summary>
    private sealed class PageMessage
    {
        private string? _text;
        private bool _escaped;

        internal string? Text
        {
            get => _text;
            set
            {
                _text = value;
                // Assigning Text always resets the flag, so text stored earlier through
                // SetEvidence does not leave a later plain value unescaped.
                _escaped = false;
            }
        }

        /// <summary>A message carrying a file name or other listing content,
        /// already escaped; shown as is.</summary>
        internal void SetEvidence(string escaped)
        {
            _text = escaped;
            // Marks the stored text as escaped, so Shown returns it without passing it through
            // Evidence again.
            _escaped = true;
        }

        internal string? Shown
            => _text is null ? null : _escaped ? _text : TerminalText.Evidence(_text);
    }

    /// <summary>
    /// One history entry: a location plus an optional name to focus there.
    /// </summary>
    private sealed record PanelVisit(Location Location, string? FocusName);

    private sealed class PanelTab
    {
        public PanelTab(ListingModel listing)
        {
            Listing = listing;
            // Back, Forward and ArchiveViews are created empty and their references never change;
            // only their contents do.
            Back = new List<PanelVisit>();
            Forward = new List<PanelVisit>();
            ArchiveViews = new Dictionary<Location, PreparedLocation>();
        }

        internal ListingModel Listing { get; }
        internal List<PanelVisit> Back { get; }
        internal List<PanelVisit> Forward { get; }
        internal Dictionary<Location, PreparedLocation> ArchiveViews { get; }
        /// <summary>
        /// OpenedFrom is null unless another tab is assigned to it.
        /// </summary>
        internal PanelTab? OpenedFrom { get; set; }
        /// <summary>Index of the first visible row.</summary>
        internal int Top { get; set; }

        /// <summary>Disposes and forgets every archive view the tab holds.</summary>
        internal void CloseArchiveViews()
        {
            // Each view is disposed before the dictionary is cleared, so no disposed view stays
            // reachable from the tab.
            foreach (PreparedLocation prepared in ArchiveViews.Values) prepared.Dispose();
            ArchiveViews.Clear();
        }
    }

    /// <summary>
    /// Which kinds of work were active when a page's notes were captured.
    /// </summary>
    internal readonly partial record struct ActiveWork(
        bool Jobs, int Working, int Deciding, bool PanelUpdates,
        bool Cleanup, bool ArchiveRecovery, bool ServerQuestion,
        bool RemoteEdit, bool ArchiveEdit, bool ArchiveFolder,
        bool ArchiveDelete, bool ArchiveAdd, bool HexSave,
        bool HexRecovery, bool UsageExport);
}

/*
 * Holds the state for the session's longer-running screens: a two-file comparison, a hex edit, a
 * browse of hex recovery records, a link-creation review and a folder-size count. Several of these
 * carry a CancellationTokenSource plus a task or callback, so background work can fill fields
 * while the screen draws from them. The records describe comparison output: line spans, byte
 * samples, and a bundle that joins both with their flags. LinkHop works out which folder Enter
 * opens and which name it focuses for a link.
 */
using LanteZo.Core;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    private sealed partial record LinkHop
    {
        /// <summary>The folder Enter goes to: the link's target when it is a folder, else the folder holding it.</summary>
        internal string? Requested => Next is null ? null : Directory || System.IO.Directory.Exists(Next) ? Next : Path.GetDirectoryName(Next);

        /// <summary>The name focused there: the target's own name when it is not a folder.</summary>
        internal string? RequestedName => Next is null || Directory || System.IO.Directory.Exists(Next) ? null : Path.GetFileName(Next);
    }

    /// <summary>
    /// Each side keeps its own start and count, so the two sides of one hunk can differ in length.
    /// </summary>
    private sealed record TextHunk(LanteZo.Core.Compare.DiffKind Kind, int LeftStart,
        int LeftCount, int RightStart, int RightCount, bool TerminatorOnly = false);

    /// <summary>
    /// Left and Right can be null, so a sample may lack bytes on either side, and readers must
    /// check both before comparing.
    /// </summary>
    private sealed record ByteSample(long Offset, byte[]? Left, byte[]? Right);

    /// <summary>
    /// Finish treats a null LeftText as a pair with no text view and switches the screen to hex.
    /// </summary>
    private sealed record FileDiffData(LanteZo.Core.Compare.BinaryDiffResult Binary,
        IReadOnlyList<ByteSample> Samples, LanteZo.Core.Compare.TextSide LeftText,
        LanteZo.Core.Compare.TextSide RightText, IReadOnlyList<TextHunk> TextHunks,
        bool Approximate, bool Heuristic, string? TextProblem);

    /// <summary>
    /// The comparison worker reports through Finish or Fail, and the screen reads the same fields
    /// to draw. Stage is volatile, so a value written on one thread is seen on another without a
    /// lock.
    /// </summary>
    private sealed class FileDiffScreen
    {
        public FileDiffScreen(ItemRef left, ItemRef right, string leftPath, string rightPath)
        {
            Left = left; Right = right; LeftPath = leftPath; RightPath = rightPath;
            // Stop exists from the start, so the screen can be cancelled before any work begins.
            // Stage shows an opening notice until something else sets it.
            Stop = new CancellationTokenSource(); Stage = "Opening selected files…"; PageRows = 1;
        }

        internal ItemRef Left { get; }
        internal ItemRef Right { get; }
        internal string LeftPath { get; }
        internal string RightPath { get; }
        internal CancellationTokenSource Stop { get; }
        internal bool ShowControls;
        internal FileDiffData? Data;
        internal string? Problem;
        internal volatile string Stage;
        internal long Scanned;
        internal bool Hex;
        internal bool Paths;
        internal int HunkIndex;
        internal int LineOffset;
        internal int Column;
        internal int PageRows;
        internal string? Notice;
        internal int HexRow;
        /// <summary>
        /// Hunk starts at -1, which is never a valid hunk index, so this cached width matches no
        /// hunk until it is first filled.
        /// </summary>
        internal (int Hunk, int Cells, int Stop, bool Controls) Widest = (-1, 0, 0, false);
        /// <summary>Told, on the worker's thread, once the comparison has finished or failed.</summary>
        internal Action? Settled;

        /// <summary>The comparison's result; dropped when the screen was closed meanwhile.</summary>
        internal void Finish(FileDiffData data)
        {
            // Once Stop is cancelled, the result is discarded and Settled is not raised.
            if (Stop.IsCancellationRequested) return;
            Data = data;
            // A pair with no text view opens on its hex runs, as the viewer opens a binary file.
            Hex |= data.LeftText is null;
            // Clearing Problem lets a result replace an earlier failure message.
            Problem = null;
            Settled?.Invoke();
        }

        /// <summary>Why the comparison ended without a result; an unexpected failure says so.</summary>
        internal void Fail(string problem, bool unexpected)
        {
            // Unlike Finish, Fail does not check Stop, so the message is set and Settled is raised
            // even after cancellation.
            Problem = unexpected ? "The comparison failed unexpectedly: " + problem : problem;
            Settled?.Invoke();
        }
    }

    private sealed class HexRun
    {
        /// <summary>
        /// Holds one hex-editing session: the cursor, staged bytes, recovery and destination state,
        /// and Busy and Work for a background task.
        /// </summary>
        public HexRun(TerminalHexEditor editor) { Editor = editor; _message = "Select a byte, then E to stage a change in memory."; }

        internal TerminalHexEditor Editor { get; }
        internal long Cursor;
        private string _message;
        private bool _messageShown;
        /// <summary>
        /// Setting Message marks it as unescaped, so MessageShown passes it through
        /// TerminalText.Evidence. SetMessageEvidence stores text that is already escaped and skips
        /// that step, so the text is not escaped twice.
        /// </summary>
        internal string Message { get => _message; set { _message = value; _messageShown = false; } }
        internal void SetMessageEvidence(string escaped) { _message = escaped; _messageShown = true; }
        internal string MessageShown => _messageShown ? _message : TerminalText.Evidence(_message);
        internal byte[]? Before;
        internal byte[]? After;
        internal byte[]? PendingValue;
        internal HexRecoveryRecord? Interrupted;
        internal HexRecoveryInspection? Inspection;
        internal string? JournalPath, Destination;
        internal DestinationPathReview? DestinationReview;
        internal long DestinationReviewGeneration;
        internal int ReviewOffset;
        internal bool Busy;
        internal Task? Work;
        internal string? RecoveryWord;
    }

    /// <summary>
    /// Paths starts empty and Message starts as a reading notice. Index and Scroll refer to
    /// positions within Paths.
    /// </summary>
    private sealed class HexRecoveryRun
    {
        internal int Index;
        internal int Scroll;
        internal IReadOnlyList<string> Paths = Array.Empty<string>();
        internal string? Outcome;
        internal string Message = $"Reading the private hex recovery folder{TerminalGlyphs.Ellipsis}";
        internal HexRecoveryRecord? Record;
        internal HexRecoveryInspection? Inspection;
        internal bool Busy;
        internal Task? Work;
        internal int Generation;
        internal string? Word;
    }

    /// <summary>
    /// The origin's and target's Generation values and the origin's MarkRevision are copied at
    /// construction. Later changes to either listing or its marks can then be told apart from the
    /// state the review was built on.
    /// </summary>
    private sealed class LinkReview
    {
        public LinkReview(ItemRef[] items, ListingModel origin, Location source,
            ListingModel target, Location destination)
        { Items=items; Origin=origin; Target=target; Source=source; Destination=destination;
          SourceGeneration=origin.Generation; TargetGeneration=target.Generation;
          MarkRevision=origin.MarkRevision; PageRows=1; }
        internal readonly ItemRef[] Items;
        internal readonly ListingModel Origin, Target;
        internal readonly Location Source, Destination;
        internal readonly int SourceGeneration, TargetGeneration;
        internal readonly long MarkRevision;
        internal LinkKind Kind; internal bool Relative;
        internal int Generation,Offset,PageRows; internal bool Computing;
        internal IReadOnlyList<LinkPreview>? Rows; internal string? Problem;
        internal CancellationTokenSource? Stop;
    }

    /// <summary>
    /// Total adds the four widths; for example, 10, 16, 10 and 8 give 44.
    /// </summary>
    private readonly record struct PanelColumns(int Size, int Time, int Mode, int Owner)
    { internal int Total => Size + Time + Mode + Owner; }

    /// <summary>
    /// Stop cancels the sizing of one listing at one location. Pending, Counted and Partial are
    /// plain int counters for that run.
    /// </summary>
    private sealed class FolderSizing
    {
        public FolderSizing(ListingModel listing, Location location)
        { Listing = listing; Location = location; Stop = new CancellationTokenSource(); }
        internal ListingModel Listing { get; }
        internal Location Location { get; }
        internal readonly CancellationTokenSource Stop;
        internal int Pending, Counted, Partial;
    }
}

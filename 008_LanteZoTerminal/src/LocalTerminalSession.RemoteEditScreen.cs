/*
 * Holds the state of one remote-edit screen, plus small records for remote waits and registry
 * drafts. RemoteEditScreen keeps several things together: the folder, item and path being edited,
 * a cancellation source, the pending and collected tasks, the current stage, the edit session and
 * working review, and what is known of the server's copy (revision, SHA-256 and commit check). Its
 * Problem property reads and writes the text of its PageMessage.
 */
using LanteZo.Core.Edit;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    private sealed class RemoteEditScreen(Location folder, ItemRef item, string path)
    {
        internal Location Folder = folder;
        internal ItemRef Item = item;
        internal string Path = path;
        internal CancellationTokenSource Stop = new();
        internal Task? Pending;
        internal List<Task> Tasks = [];
        /// <summary>
        /// Volatile, so a write on one thread is seen by reads on other threads without a lock.
        /// </summary>
        internal volatile bool Closed;
        internal RemoteEditStage Stage;
        internal EditSessionRecord? Session;
        internal EditWorkingReview? Working;
        internal ContentRevision? ServerRevision;
        internal string? ServerSha256;
        internal CommitCheck? ServerCheck;
        internal bool EditorOpen;
        internal readonly PageMessage Message = new();

        /// <summary>
        /// Problem is another name for Message.Text, so setting either one changes what the page
        /// message shows.
        /// </summary>
        internal string Problem
        {
            get => Message.Text;
            set => Message.Text = value;
        }
    }

    private sealed record RemoteWait(string ProfileId, PageEntry Entry, Page Page, long InputSerial, Func<bool> Running);

    private sealed record RegistryKeyRenameDraft(ListingModel Listing, Location Parent, int Generation, int FocusedStore, string SourceName, string TargetName);
    private sealed record RegistryNewValueDraft(ListingModel Listing, Location Parent, int Generation, string Name);
    private sealed record RegistryValueRenameDraft(ListingModel Listing, Location Parent, int Generation, int FocusedStore, string SourceName, string TargetName);
    private sealed record RegistryKeyRenameEvidence(string Digest, int Keys, int Values, long Bytes, int Links);
}

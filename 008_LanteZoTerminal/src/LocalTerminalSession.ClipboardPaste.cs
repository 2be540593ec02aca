using LanteZo.Core.Listing;
using LanteZo.Transfers;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// B (clipboard.paste): a fresh copy or move review of the internal clipboard's captured roots
    /// into the active panel's folder. The clipboard keeps its capture; the review works on a copy
    /// of it, and a succeeded move of exactly that capture clears it (ClipboardJobFinished).
    /// </summary>
    private void OpenClipboardPaste()
    {
        if (ExitPending()) return;
        if (_clipboardRoots is not { Count: > 0 } roots || _clipboardSource is not { IsDisposed: false } source
            || _clipboardLocation is not { } origin)
        {
            _status = "The internal clipboard is empty. Ctrl+C copies or Ctrl+X cuts local items first.";
            return;
        }
        if (WaitForListing(OpenClipboardPaste)) return;
        if (Active.Location is not { IsFileSystem: true } destination || InArchive(Active))
        {
            _status = "Paste needs an ordinary local folder in the active panel.";
            return;
        }
        var panel = Active;
        // The review stays valid while this panel is active and still shows the folder it opened on.
        Func<bool> current = () => ReferenceEquals(panel, Active) && panel.Location == destination;
        _draft = LocalCopyDraft.CaptureRoots(source, origin, new SelectionSnapshot(roots, roots.Store),
            _clipboardVisibleRoots, destination, current, _owner, _io, _jobs.FileOperations, _paths.Refusal);
        if (_draft is null)
        {
            _status = "The clipboard's items are no longer listed where they were captured. Copy or cut them again.";
            return;
        }
        _duplicateReview = false;
        _renameReview = false;
        _transferKind = _clipboardKind;
        _clipboardReview = true;
        // A move refreshes the panel the items were cut from, wherever the user goes meanwhile.
        _clipboardReviewOrigin = source;
        EnterReview(destination);
    }
}

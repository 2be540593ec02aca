using LanteZo.Core.Edit;
using LanteZo.Core.Resources;

namespace LanteZo.Edits;

/// <summary>
/// The reviewed state of a private edit that the user asked to discard: the session and the working
/// copy as it was read. Removal runs only while the working copy still reads the same.
/// </summary>
public sealed class EditDiscardReview
{
    public EditDiscardReview(EditSessionRecord record, EditWorkingReview working)
    {
        Record = record ?? throw new ArgumentNullException(nameof(record));
        Working = working ?? throw new ArgumentNullException(nameof(working));
    }

    public EditSessionRecord Record { get; }

    public EditWorkingReview Working { get; }

    /// <summary>Only a working copy that was read completely, as unchanged or edited, may be confirmed for removal.</summary>
    public bool CanConfirm => Record.IsSupported && Working.State is EditState.Unchanged or EditState.Edited
        && Working.Sha256.Length > 0;

    /// <summary>
    /// Reads the working copy again and removes the session when it is still as reviewed. Null when
    /// it changed after the review (nothing was removed); otherwise the store's outcome.
    /// </summary>
    public EditDiscardResult? Execute(EditSessionStore store, ResourceProvider local, Action check, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (!CanConfirm)
            return new EditDiscardResult(false, false, "The working copy was not reviewed completely; it is kept for recovery.");
        var now = store.ReviewWorking(Record, local, check);
        if (now.State != Working.State || !string.Equals(now.Sha256, Working.Sha256, StringComparison.OrdinalIgnoreCase))
            return null;
        ct.ThrowIfCancellationRequested();
        return store.Discard(Record, check, ct);
    }
}

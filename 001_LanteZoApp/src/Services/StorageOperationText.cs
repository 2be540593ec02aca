using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

namespace LanteZo.App.Services;

// The words storage reports use for a storage action, its scope and its recorded outcome.
internal static class StorageOperationText
{
    internal static string Action(StorageAction action) => action switch
    {
        StorageAction.Compress => "Compress with NTFS compression",
        StorageAction.Decompress => "Remove compression",
        StorageAction.EncryptEfs => "Encrypt with EFS",
        StorageAction.DecryptEfs => "Decrypt EFS",
        StorageAction.ChangeFormat => "Change storage format",
        _ => action.ToString(),
    };

    internal static string Scope(StorageScope scope) => scope switch
    {
        StorageScope.SelectedObjects => "Selected items only",
        StorageScope.ExistingDescendants => "Selected items and everything inside them",
        _ => scope.ToString(),
    };

    // One line with the outcome counts. Until the job has finished the counts are only what has
    // been observed so far, and an incomplete discovery is said to leave an unknown remainder.
    internal static string Details(StorageResultSnapshot result, bool finished)
    {
        var counts = result.Counts;
        string text = (finished ? "Outcome: " : "Observed so far: ")
            + $"{counts.Changed:N0} changed; {counts.AlreadySatisfied:N0} already as requested; "
            + $"{counts.Skipped:N0} skipped; {counts.Failed:N0} failed; {counts.Uncertain:N0} uncertain; "
            + $"{counts.NotProcessed:N0} not processed";
        if (result.Discovery != StorageCompleteness.Complete)
            text += "; discovery incomplete, the remainder is unknown";
        if (result.Canceled) text += "; canceled";
        if (result.ExecutionRefused) text += "; execution refused";
        if (result.ReviewPending) text += "; review pending";
        if (result.PersistenceFault) text += "; the record could not be saved completely";
        return text + ".";
    }
}

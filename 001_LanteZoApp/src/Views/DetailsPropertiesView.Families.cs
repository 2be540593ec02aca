/*
 * Builds the Avalonia pieces for inspecting and maintaining saved analyses: a panel that reads one
 * selected saved analysis in the background and shows its details, plus confirmation dialogs for
 * delete or restore, replacement, and recovery of a pending replacement. The panel keeps one read
 * in flight at a time and uses a generation counter so a stale read never overwrites text for a
 * newer selection or a closed panel. The host calls SelectionChanged whenever its list selection
 * moves and awaits CloseAsync when the panel goes away. Each dialog builds a StackPanel of wrapped
 * text lines and maps the IDialogService result to a bool, a chosen action, or null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.ViewModels;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

/// <summary>
/// Holds two delegates: one that returns a string, and one that takes a flag and a cancellation
/// token and returns a Task.
/// </summary>
public sealed record DetailsCompressionLink(
    Func<string> Unavailable,
    Func<bool, CancellationToken, Task> Open);

internal sealed partial class SavedAnalysisInspectionPanel : StackPanel
{
    private readonly Avalonia.Controls.TextBlock _details;
    private readonly Func<AnalysisSavedEntry?> _selection;
    private readonly Func<Guid, CancellationToken, Task<OwnedAnalysisInventoryDetails>> _read;
    private readonly Action<Exception> _recordCloseFailure;
    /// <summary>
    /// Each inspection enters this for its whole duration, and CloseAsync returns its CloseAsync
    /// task, so callers await it when closing the panel.
    /// </summary>
    private readonly AnalysisViewWork _work = new();
    private readonly CancellationToken _lifetime;
    private readonly string _directory;
    /// <summary>
    /// The linked source of the read in flight, kept so SelectionChanged and CloseAsync can cancel
    /// it; it is null when no read is running.
    /// </summary>
    private CancellationTokenSource? _request;
    private AnalysisSavedEntry? _lastSelection;
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// Incremented on every real selection change and on close; an inspection captures it at start
    /// and shows its result only if it is unchanged.
    /// </summary>
    private int _generation;

    internal SavedAnalysisInspectionPanel(
        string directory,
        Func<AnalysisSavedEntry?> selection,
        Func<Guid, CancellationToken, Task<OwnedAnalysisInventoryDetails>> read,
        CancellationToken lifetime,
        Action<Exception> recordCloseFailure)
    {
        _inspect = new Avalonia.Controls.Button { Content = "Inspect selected analysis", IsEnabled = false };
        _details = new Avalonia.Controls.TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _directory = directory;
        _selection = selection;
        _read = read;
        _lifetime = lifetime;
        _recordCloseFailure = recordCloseFailure;
        Spacing = 6;
        Children.Add(_inspect);
        Children.Add(_details);
        Avalonia.Automation.AutomationProperties.SetAutomationId(_details, "Saved analysis details");
        Avalonia.Automation.AutomationProperties.SetLiveSetting(
            _details, Avalonia.Automation.AutomationLiveSetting.Polite);
        // The constructor starts with the button disabled, so nothing can be inspected until
        // SelectionChanged sees a non-null selection.
        _inspect.Click += async (_, _) => await InspectAsync();
    }

    internal void SelectionChanged()
    {
        if (_closed)
        {
            return;
        }

        var selected = _selection();
        // The static Equals also treats two nulls as equal, so repeated notifications for the same
        // entry only refresh the button and keep the shown details.
        if (Equals(selected, _lastSelection))
        {
            _inspect.IsEnabled = !_busy && selected is not null;
            return;
        }

        _lastSelection = selected;
        // Bumping the generation before cancelling means the cancelled read's catch block sees a
        // mismatch and leaves the cleared text alone instead of writing "Inspection canceled."
        _generation++;
        _request?.Cancel();
        _details.Text = "";
        // While a read is busy the button stays disabled even for a new selection; the finally
        // block in InspectAsync re-enables it once that read ends.
        _inspect.IsEnabled = !_busy && selected is not null;
    }

    private async Task InspectAsync()
    {
        // Reads the selection fresh rather than using _lastSelection, and the busy flag keeps two
        // reads from overlapping.
        if (_closed || _busy || _selection() is not { } selected)
        {
            return;
        }

        using var operation = _work.Enter();
        // Linking to the panel lifetime means either a lifetime cancellation or an explicit Cancel
        // on _request stops the read.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime);
        _request = request;
        _busy = true;
        _inspect.IsEnabled = false;
        // Captured after the busy state is set; for example, if it is 3 here and the user picks
        // another entry during the await, the counter becomes 4 and the result below is dropped.
        var generation = _generation;
        _details.Text = "Checking the saved file's format and checksum…";
        try
        {
            var details = await _read(selected.InventoryId, request.Token);
            // The await can finish after the panel closed or the selection moved, so both are
            // checked before any text is written.
            if (_closed || generation != _generation)
            {
                return;
            }
            // N0 formats the raw byte count with group separators in the current culture, for
            // example 1234567 as "1,234,567" under en-US, beside the human-readable size.
            _details.Text =
                $"Name: {AnalysisNames.Display(details.Entry.Name)}" +
                $"\nLocation: {AnalysisNames.Display(Path.Combine(_directory, details.Entry.Name), 4096)}" +
                $"\nSize: {DiskSpaceViewModel.Bytes((UInt128)details.Bytes)} ({details.Bytes:N0} bytes)" +
                $"\nObserved: {details.StartedUtc:u} – {details.ObservedUtc:u}" +
                $"\n{(details.Entry.Coverage == NamespaceCoverage.Complete ? "Complete under captured policy." : "Partial captured observations.")}" +
                "\nFile checksum and record format verified. These observations have not been refreshed." +
                (details.Taint.HasFlag(AnalysisTaint.Elevated) ? "\nContains sensitive observations gathered with administrator access." : "");
        }
        catch (OperationCanceledException)
        {
            if (!_closed && generation == _generation)
            {
                _details.Text = "Inspection canceled.";
            }
        }
        catch (Exception error) when (
            error is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or
                InvalidOperationException or NotSupportedException or FormatException or OverflowException)
        {
            // The error is recorded even when the result is stale, so failures from superseded
            // reads are still passed to the callback.
            _recordCloseFailure(error);
            if (!_closed && generation == _generation)
            {
                _details.Text = "Inspection unavailable: " + AnalysisNames.Display(error.Message, 400);
            }
        }
        finally
        {
            // This runs before the using declarations dispose the source and the work entry at
            // method exit, so later Cancel calls find null rather than a disposed source.
            _request = null;
            _busy = false;
            if (!_closed)
            {
                // The selection is read again because it may have changed during the read, and an
                // empty selection leaves the button disabled.
                _inspect.IsEnabled = _selection() is not null;
            }
        }
    }

    internal Task CloseAsync()
    {
        // Setting the flag first makes any inspection still awaiting skip all UI updates when it
        // resumes.
        _closed = true;
        _generation++;
        _request?.Cancel();
        _inspect.IsEnabled = false;
        return _work.CloseAsync();
    }
}

/// <summary>
/// Builds one confirmation dialog that serves two cases, restoring a pending analysis or deleting a
/// saved one.
/// </summary>
internal static class SavedAnalysisMaintenanceDialog
{
    internal static async Task<bool> ConfirmAsync(
        IDialogService dialogs,
        OwnedAnalysisDeleteReview review,
        string directory,
        bool restore)
    {
        var entry = review.Entry;
        var body = new StackPanel { Spacing = 8 };
        // Picks one of three texts: restore, delete when the inventory file still exists, or
        // finishing removal of the catalog record when the file is already absent.
        Add(restore
            ? "Restore this saved analysis to the named catalog. Its saved inventory file will be kept."
            : review.PayloadPresent
                ? "Delete this saved inventory and its catalog entry, including saved display settings. Any independent observations already open in other tabs remain there. Source files are unchanged."
                : "The saved inventory file is already absent. Finish removing its private pending catalog record. Source files are unchanged.");
        Add("Name: " + AnalysisNames.Display(entry.Name));
        Add("Location: " + AnalysisNames.Display(Path.Combine(directory, entry.Name), 4096));
        Add("Captured inventory size: " + DiskSpaceViewModel.Bytes((UInt128)entry.Bytes) + " (" + entry.Bytes.ToString("N0") + " bytes)");
        Add("Saved: " + entry.SavedUtc.ToString("u"));
        if (entry.Taint.HasFlag(AnalysisTaint.Elevated))
        {
            Add("Contains sensitive observations gathered with administrator access.");
        }
        if (!restore)
        {
            // The secure-erasure notice appears only for deletion, not for restore.
            Add("Deletion is not secure erasure. Remaining recovery metadata is shown if the operation cannot finish.");
        }
        var result = await dialogs.ShowCustomAsync(
            restore ? "Restore named analysis" : "Delete named analysis",
            body,
            restore
                ? [new("Leave pending", false, true, true), new("Restore named analysis", true, false, false)]
                : [new("Keep analysis", false, true, true), new("Delete analysis", true, false, false, true)]);
        // Any result other than boolean true, including null when the dialog is dismissed, counts
        // as not confirmed.
        return result is true;

        void Add(string text) => body.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
    }
}

internal static class SavedAnalysisReplacementDialog
{
    /// <summary>
    /// Shows the previous and incoming versions one above the other and returns true only when the
    /// replace button's true result comes back.
    /// </summary>
    internal static async Task<bool> ConfirmAsync(
        IDialogService dialogs,
        OwnedAnalysisReplacementReview review,
        string directory,
        DialogCloser? closer = null)
    {
        var body = new StackPanel { Spacing = 8 };
        Add("Replace this named analysis with the complete prepared inventory. The previous saved inventory and its display settings will be removed after the new copy is confirmed. Observations already open in tabs remain open. Source files are unchanged.");
        Add("Name: " + AnalysisNames.Display(review.Previous.Entry.Name));
        Add("Location: " + AnalysisNames.Display(Path.Combine(directory, review.Previous.Entry.Name), 4096));
        Add(Version("Previous", review.Previous.Bytes, review.Previous.StartedUtc, review.Previous.ObservedUtc,
            review.Previous.Entry.Coverage, review.Previous.Entry.Taint));
        Add(Version("Incoming", review.Incoming.Bytes, review.Incoming.StartedUtc, review.Incoming.ObservedUtc,
            review.Incoming.Coverage, review.Incoming.Taint));
        Add("Keep existing discards only the prepared incoming copy. If qualified replacement or backup space is unavailable, keep the existing analysis and choose a new name.");
        var result = await dialogs.ShowCustomAsync(
            "Replace named analysis",
            body,
            [new("Keep existing", false, true, true),
             new("Replace analysis", true, false, false, true)],
            closer: closer);
        return result is true;

        void Add(string text) => body.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
    }

    /// <summary>
    /// Produces one summary line, for example "Previous: &lt;size&gt; (1,024 bytes) · observed
    /// &lt;start&gt; – &lt;end&gt; · partial observations." with the Elevated and Imported
    /// sentences appended for each flag that is set.
    /// </summary>
    internal static string Version(
        string label,
        long bytes,
        DateTimeOffset started,
        DateTimeOffset observed,
        NamespaceCoverage coverage,
        AnalysisTaint taint) =>
        label + ": " + DiskSpaceViewModel.Bytes((UInt128)bytes) + " (" + bytes.ToString("N0") + " bytes) · observed " +
        started.ToString("u") + " – " + observed.ToString("u") +
        (coverage == NamespaceCoverage.Complete ? " · complete under the captured policy." : " · partial observations.") +
        (taint.HasFlag(AnalysisTaint.Elevated) ? " Sensitive observations gathered with administrator access." : "") +
        (taint.HasFlag(AnalysisTaint.Imported) ? " Imported, unverified observations." : "");
}

internal static class SavedAnalysisRecoveryDialog
{
    /// <summary>
    /// Runs up to two dialogs: the action chooser, then a filename prompt only for
    /// CopyPreviousToNewName; the closer factory is invoked separately for each dialog.
    /// </summary>
    internal static async Task<(OwnedAnalysisRecoveryAction, string)?> ReviewAsync(
        IDialogService dialogs,
        OwnedAnalysisReplacementRecoveryReview review,
        string directory,
        Func<DialogCloser?>? closer = null)
    {
        // "Leave pending" returns false, which is not an action value, so dismissal and leaving
        // both end here with null.
        if (await ChooseAsync(dialogs, review, directory, closer?.Invoke()) is not OwnedAnalysisRecoveryAction action)
        {
            return null;
        }
        if (action is not OwnedAnalysisRecoveryAction.CopyPreviousToNewName)
        {
            // Actions other than the copy need no filename, so the name slot is null.
            return (action, null);
        }
        var name = new Avalonia.Controls.TextBox
        {
            Text = $"Recovered {DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture)}.fcdsa",
            MaxLength = 120,
        };
        Avalonia.Automation.AutomationProperties.SetName(name, "Recovery inventory filename");
        var error = new Avalonia.Controls.TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        Avalonia.Automation.AutomationProperties.SetLiveSetting(error, Avalonia.Automation.AutomationLiveSetting.Assertive);
        // The error line is recomputed on every edit, and with the Assertive live setting screen
        // readers announce the change.
        name.TextChanged += (_, _) => error.Text = NameError(name.Text) ?? "";
        var promptBody = new StackPanel { Spacing = 8 };
        promptBody.Children.Add(new Avalonia.Controls.TextBlock { Text = "Copy the complete verified previous inventory to a new filename. The pending replacement, original name and remaining versions are kept. The copy opens by filename using the default view.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        promptBody.Children.Add(new Avalonia.Controls.TextBlock { Text = "Folder: " + AnalysisNames.Display(directory, 4096), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        promptBody.Children.Add(name);
        promptBody.Children.Add(error);
        var result = await dialogs.ShowCustomAsync(
            "Copy previous inventory",
            promptBody,
            [new("Cancel", false, true, true),
             new("Save recovery copy", true, false, false)
             { IsAvailable = () => NameError(name.Text) is null }],
            initialFocus: name,
            closer: closer?.Invoke());
        return result is true ? (action, name.Text) : null;
    }

    /// <summary>
    /// Returns the raw dialog result as object: false for "Leave pending", or an
    /// OwnedAnalysisRecoveryAction for the other buttons.
    /// </summary>
    internal static Task<object?> ChooseAsync(
        IDialogService dialogs,
        OwnedAnalysisReplacementRecoveryReview review,
        string directory,
        DialogCloser? closer = null)
    {
        var body = new StackPanel { Spacing = 8 };
        Add("A named replacement is pending. These facts were read from the remaining private files. Leave pending keeps them all. Each recovery action rechecks the reviewed objects and complete bytes before changing anything.");
        Add("Name: " + AnalysisNames.Display(review.Pending.Previous.Name));
        Add("Location: " + AnalysisNames.Display(Path.Combine(directory, review.Pending.Previous.Name), 4096));
        AddFile("At the original name", review.Original);
        AddFile("Incoming prepared copy", review.Incoming);
        AddFile("Previous backup", review.Previous);
        // A non-null blocked reason from the review is shown as its own line; the button
        // availability below comes from the review's flags.
        var guard = review.BlockedReason;
        if (guard is not null)
        {
            Add(guard);
        }
        Add("Restore previous discards the reviewed incoming version and restores the previous inventory and its saved view. Keep incoming and finish discards the reviewed previous version and completes the incoming save. Already open observations and source files are unchanged.");
        // The default-view note appears only when the pending record has no current entry.
        if (review.Pending.Current is null)
        {
            Add("If the incoming catalog record must be reconstructed, its display settings use the default view.");
        }
        if (review.CopySource is not null)
        {
            Add("Copy previous to a new name preserves the pending replacement and every remaining version. The copy opens by filename using the default view.");
        }
        return dialogs.ShowCustomAsync(
            "Review pending replacement",
            body,
            [new("Leave pending", false, true, true),
             new("Restore previous analysis", OwnedAnalysisRecoveryAction.RestorePrevious, false, false, true)
             { IsAvailable = () => review.CanRestorePrevious },
             new("Keep incoming and finish", OwnedAnalysisRecoveryAction.KeepIncomingAndFinish, false, false, true)
             { IsAvailable = () => review.CanFinishIncoming },
             new("Copy previous to a new name…", OwnedAnalysisRecoveryAction.CopyPreviousToNewName, false, false, false)
             { IsAvailable = () => review.CopySource is not null }],
            closer: closer);

        void Add(string text) => body.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });

        // When an inventory could be read, its summary line is shown and any problem follows;
        // otherwise the line reports either unavailable with the problem text or absent.
        void AddFile(string label, OwnedAnalysisRecoveryFile file)
        {
            var prepared = file.Inventory;
            if (prepared is not null)
            {
                Add(SavedAnalysisReplacementDialog.Version(
                    label, prepared.Bytes, prepared.StartedUtc, prepared.ObservedUtc,
                    prepared.Coverage, prepared.Taint));
                if (file.Problem is not null)
                {
                    Add($"{label}: {AnalysisNames.Display(file.Problem, 320)}");
                }
                return;
            }
            Add(label + (file.Present
                ? ": unavailable or unsupported. " + AnalysisNames.Display(file.Problem ?? "", 320)
                : ": absent."));
        }
    }

    /// <summary>
    /// Returns null for a valid name and a fixed hint otherwise; null input is checked as an empty
    /// string, and only ArgumentException is turned into the hint.
    /// </summary>
    internal static string? NameError(string? value)
    {
        try
        {
            AnalysisPrivateInventoryStore.ValidateName(value ?? "");
            return null;
        }
        catch (ArgumentException)
        {
            return "Use a new portable filename ending in .fcdsa (up to 120 characters).";
        }
    }
}

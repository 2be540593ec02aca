/*
 * Runs a paged, modal browser over the private analysis history store and routes each chosen row
 * action to the history service. Each loop pass loads one page, rebuilds a list and a wrapping
 * button row, shows them in one custom dialog, and turns the pressed button into a Choice that
 * carries the action and the selected row. Paging and refresh loop back with a new offset. Row
 * actions run inside a try whose listed exception types become warnings, and the loop then
 * reloads. Every store call goes through ProgressAsync, which shows a cancellable progress dialog
 * only when the call does not finish at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

/// <summary>
/// Stateless entry point; all browsing state lives in locals of one ShowAsync call.
/// </summary>
internal static class AnalysisHistoryBrowser
{
    /// <summary>
    /// Returns when the user picks Close, when cancellation closes the open dialog, or when an
    /// opened analysis is taken by a window. A failure while loading a page happens outside the try
    /// below and reaches the caller.
    /// </summary>
    internal static async Task ShowAsync(
        AppServices services,
        IDialogService dialogs,
        CancellationToken cancellation = default)
    {
        // offset is the zero-based row index of the requested page, and selectedId is the
        // inventory id to reselect. Both survive across loop passes, so a refresh or a finished
        // action reloads the same page with the same row selected if it is still listed.
        var offset = 0;
        Guid? selectedId = null;
        while (true)
        {
            var page = await ProgressAsync(
                "Loading private history inventory",
                dialogs,
                token => services.AnalysisHistory.ReadHistoryPageAsync(offset, token),
                cancellation);
            // When the remembered row is not on this page, FirstOrDefault yields null and nothing
            // is preselected, which hides every row action.
            var selectedRow = page.Rows.FirstOrDefault(item => item.InventoryId == selectedId);
            var list = new ListBox
            {
                ItemsSource = page.Rows.ToArray(),
                MaxHeight = 260,
                IsVisible = page.Rows.Length > 0
            };
            if (selectedRow is not null)
                list.SelectedItem = selectedRow;
            var browserCloser = new DialogCloser();
            // Read at click time, not when the button is built, so each Choice carries the row
            // that is selected when it is pressed.
            AnalysisHistoryRow? SelectedRow() => list.SelectedItem as AnalysisHistoryRow;
            // Every button, including paging and Close, closes the browser dialog through the
            // shared closer with its action; the code after the dialog decides what follows.
            Button button(string label, Action action)
            {
                var value = new Button { Content = label };
                value.Click += (_, _) => browserCloser.Close(new Choice(action, SelectedRow()));
                return value;
            }
            var inspect = button("Inspect selected", Action.Inspect);
            var open = button("Open selected read-only", Action.Open);
            var pinCommand = button(
                "Adopt selected into saved analyses…",
                Action.Pin);
            var remove = button("Remove selected…", Action.Delete);
            var restoreCommand = button(
                "Restore selected to enabled history…",
                Action.Restore);
            var recover = button(
                "Recover selected to saved analyses…",
                Action.Recover);
            var opaque = button(
                "Remove damaged or unindexed selected private copy…",
                Action.RemoveOpaque);
            // Shows only the actions that apply to the selected row's state. For example, a
            // PendingPresent row offers only restore, a PendingAbsent row only removal, and an
            // Unindexed row recovery or opaque removal. With no selection every row action is
            // hidden, while refresh, paging and close stay visible.
            void syncButtons()
            {
                var state = SelectedRow()?.State;
                inspect.IsVisible = state is
                    AnalysisHistoryRowState.Saved
                    or AnalysisHistoryRowState.Recoverable;
                open.IsVisible = pinCommand.IsVisible = state is AnalysisHistoryRowState.Saved;
                remove.IsVisible = state is
                    AnalysisHistoryRowState.Saved
                    or AnalysisHistoryRowState.Recoverable
                    or AnalysisHistoryRowState.PendingAbsent;
                restoreCommand.IsVisible = state is AnalysisHistoryRowState.PendingPresent;
                recover.IsVisible = state is AnalysisHistoryRowState.Unindexed;
                opaque.IsVisible = state is
                    AnalysisHistoryRowState.Saved
                    or AnalysisHistoryRowState.Recoverable
                    or AnalysisHistoryRowState.Unindexed;
            }
            // Runs once before the dialog opens so the buttons match any preselected row, then
            // again on every selection change.
            syncButtons();
            list.SelectionChanged += (_, _) => syncButtons();
            var refresh = button("Refresh", Action.Refresh);
            var previous = button("Previous page", Action.Previous);
            var next = button("Next page", Action.Next);
            var close = button("Close", Action.Close);
            // The token callback can run on any thread, so the close is posted to the UI thread.
            // Closing with a bare Action.Close, not a Choice, ends the loop through the pattern
            // check below.
            void cancelDialog()
            {
                Dispatcher.UIThread.Post(
                    () => browserCloser.Close(Action.Close));
            }
            // Because it is declared inside the loop body, the registration is disposed at the end
            // of each pass, so cancellation only closes the dialog that is currently shown.
            using var registration = cancellation.Register(cancelDialog);
            // The row wraps: wider than the dialog, it scrolled sideways to bring a pressed button
            // into view, and the release then fell on another button.
            var buttons = new WrapPanel
            {
                ItemSpacing = 8,
                LineSpacing = 8,
                Children =
                {
                    inspect, open, pinCommand, remove, restoreCommand, recover, opaque, refresh, previous, next, close
                }
            };
            var content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // One-based range from the page's offset, e.g. offset 20 with 10 rows of 57
                        // reads "Rows 21-30 of 57". An empty page reads "Rows 0-0 of 0", or past the
                        // end, where the offset is clamped to the row count, "Rows 57-57 of 57".
                        Text =
                            $"Rows {page.Offset + (page.Rows.Length == 0 ? 0 : 1):N0}-"
                            + $"{page.Offset + page.Rows.Length:N0} of {page.Total:N0}. "
                            + "Catalog and bounded inventory markers are combined with separate private source receipts; rows can still disappear before an action. "
                            + "External privacy and file cleanup remain separate.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    page.Rows.Length == 0
                        ? new TextBlock
                        {
                            Text = "No private history copies are listed on this page.",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        }
                        : list,
                    buttons
                }
            };
            // Waits until the dialog's own Close button, a button in the wrapping row, or
            // cancellation closes it.
            var result = await dialogs.ShowCustomAsync(
                "Private disk-space history",
                content,
                new[]
                {
                    new DialogButton("Close", Action.Close, true, true, false)
                },
                closer: browserCloser);
            // The dialog's own Close button and cancellation return Action.Close rather than a
            // Choice, so either one fails the pattern. A Choice holding Close also ends browsing.
            if (result is not Choice { Action: var choice, Row: var row }
                || choice == Action.Close)
                return;
            // Stored before the switch so that paging and refresh, as well as the row actions, try
            // to reselect this row on the reloaded page.
            selectedId = row?.InventoryId;
            switch (choice)
            {
                case Action.Refresh:
                    continue;
                case Action.Previous:
                    // Clamped at zero; for example, offset 10 with a limit of 25 goes back to 0.
                    offset = Math.Max(0, offset - page.Limit);
                    continue;
                case Action.Next:
                    // Not bounded by Total, so paging past the end shows an empty page.
                    // Checked arithmetic throws OverflowException rather than wrapping to a
                    // negative offset.
                    offset = checked(offset + page.Limit);
                    continue;
            }
            // Row actions need a selection; without one the page simply reloads.
            if (row is null)
                continue;
            // Failures from any row action are shown as a warning when Expected accepts them, and
            // the loop then reloads the page. Other exception types leave ShowAsync.
            try
            {
                switch (choice)
                {
                    case Action.Inspect:
                    {
                        // Inspection only reports what the service verified and changes nothing;
                        // the loop reloads afterwards.
                        var inspectDetails =
                            await ProgressAsync(
                                "Verifying private history inventory",
                                dialogs,
                                token => services.AnalysisHistory.InspectHistoryAsync(
                                    row,
                                    token),
                                cancellation);
                        await dialogs.ShowInformationAsync(
                            "Private analysis inventory is verified and unchanged",
                            $"{inspectDetails.Entry.Name}\nSize: {inspectDetails.Bytes:N0} bytes · {inspectDetails.Records:N0} records\nSHA256: {inspectDetails.Sha256}\nObserved: {inspectDetails.ObservedUtc:u}",
                            onlyContinue: true);
                        break;
                    }
                    case Action.Open:
                    {
                        var opened =
                            await ProgressAsync(
                                "Opening private history inventory",
                                dialogs,
                                token => services.AnalysisHistory.OpenHistoryAsync(row, token),
                                cancellation);
                        // When a window takes the opened analysis, the browser returns at once.
                        // Otherwise the opened result is disposed here before the warning is
                        // shown.
                        var completed =
                            await services.Windows.TryOpenCompletedAnalysisAsync(
                                opened,
                                cancellation);
                        if (!completed)
                        {
                            await opened.DisposeAsync();
                            await dialogs.ShowWarningAsync(
                                "Private history analysis was not opened",
                                AnalysisNames.Display(row.Name, 160, false)
                                + " passed private decoding, but no disk scan result was "
                                + "loaded, so no successful open outcome is claimed.",
                                onlyContinue: true);
                            break;
                        }
                        return;
                    }
                    case Action.Pin:
                    {
                        // Pre-filled with the history row's name; the name is checked only after
                        // the user confirms.
                        var filename = new TextBox
                        {
                            Text = row.Name,
                            Watermark = "Analysis name"
                        };
                        bool validFilename() => ValidName(filename.Text);
                        var decisionResult =
                            await dialogs.ShowCustomAsync(
                                "Save private history copy as a named analysis",
                                new StackPanel
                                {
                                    Spacing = 8,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text =
                                                "Save a new independent named copy. This adoption is saved immediately and does not wait for the later "
                                                + "Settings OK button. Nothing is overwritten; the history copy currently remains eligible for its enabled automatic policy.",
                                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                                        },
                                        filename
                                    }
                                },
                                new DialogButton[]
                                {
                                    new("Keep private copy", false, true, true, false),
                                    new("Save new named copy", true, false, false, false)
                                });
                        // Anything other than the save button, including closing the dialog,
                        // leaves the history copy untouched.
                        if (decisionResult is not true)
                        {
                            await dialogs.ShowInformationAsync(
                                "Private history copy was kept",
                                "No named analysis was created or overwritten. It remains eligible for the existing enabled automatic policy.",
                                onlyContinue: true);
                            break;
                        }
                        // An invalid name is reported after the dialog closes, and nothing is
                        // written.
                        if (!validFilename())
                        {
                            await dialogs.ShowWarningAsync(
                                "Analysis name is not valid",
                                "No named analysis was created. Choose a name that can be used for a saved analysis.",
                                onlyContinue: true);
                            break;
                        }
                        // Receives the dialog service so it can raise its own prompts. An
                        // AnalysisHistoryPinException from here is shown by DisplayError as a
                        // published copy whose cleanup is unconfirmed.
                        await services.AnalysisHistory.PinHistoryAsync(
                            row,
                            filename.Text!,
                            dialogs,
                            cancellation);
                        await dialogs.ShowInformationAsync(
                            "Named copy saved",
                            "A new independent named copy is committed.",
                            onlyContinue: true);
                        break;
                    }
                    case Action.Delete:
                    case Action.Restore:
                    {
                        // Delete and Restore share one prepare, confirm, change sequence. This
                        // flag picks the wording and is passed to ChangeHistoryAsync to select the
                        // change.
                        var restore = choice == Action.Restore;
                        // ChangeHistoryAsync acts on this captured result, not on the row, so the
                        // change applies to what the user reviewed.
                        var captured =
                            await ProgressAsync(
                                restore
                                    ? "Verifying pending-removal copy"
                                    : "Checking private history copy",
                                dialogs,
                                token => services.AnalysisHistory.PrepareHistoryMaintenanceAsync(
                                    row,
                                    token),
                                cancellation);
                        var reviewed = captured.Review;
                        var directory = services.Paths.AnalysisHistoryDirectory;
                        // The review decides the dialog text: a restore, removal of a present
                        // payload, or cleanup of a payload that is already absent.
                        if (!await ConfirmMaintenanceAsync(
                            dialogs,
                            reviewed,
                            directory,
                            restore))
                        {
                            await dialogs.ShowInformationAsync(
                                restore
                                    ? "Pending removal was left unchanged"
                                    : "Private history copy was kept",
                                restore
                                    ? "No private saved copy or catalog record changed."
                                    : "The reviewed copy remains eligible for its enabled automatic policy.",
                                onlyContinue: true);
                            break;
                        }
                        var outcome =
                            await ProgressAsync(
                                restore
                                    ? "Restoring history entry"
                                    : "Removing history entry",
                                dialogs,
                                token => services.AnalysisHistory.ChangeHistoryAsync(
                                    captured,
                                    restore,
                                    token),
                                cancellation);
                        await dialogs.ShowInformationAsync(
                            restore
                                ? "History entry restored; catalog cleanup is confirmed"
                                : "History entry removed; catalog cleanup is confirmed",
                            outcome.Detail,
                            onlyContinue: true);
                        break;
                    }
                    case Action.RemoveOpaque:
                    {
                        // Follows the same prepare, confirm, act order, using a review that does
                        // not validate the inventory records.
                        var captured =
                            await ProgressAsync(
                                "Checking private metadata damage",
                                dialogs,
                                token => services.AnalysisHistory
                                    .PrepareOpaqueHistoryRemovalAsync(row, token),
                                cancellation);
                        var directory =
                            services.Paths.AnalysisHistoryDirectory;
                        if (!await ConfirmOpaqueRemovalAsync(
                            dialogs,
                            captured.Review,
                            directory))
                        {
                            await dialogs.ShowInformationAsync(
                                "Private history removal was not requested",
                                "No reviewed damaged-copy or partial-catalog bytes removed.",
                                onlyContinue: true);
                            break;
                        }
                        var outcome =
                            await ProgressAsync(
                                "Removing damaged private history copy",
                                dialogs,
                                token => services.AnalysisHistory
                                    .RemoveOpaqueHistoryAsync(
                                        captured,
                                        token),
                                cancellation);
                        await dialogs.ShowInformationAsync(
                            "Private copy removed; catalog cleanup is confirmed",
                            outcome.Detail,
                            onlyContinue: true);
                        break;
                    }
                    case Action.Recover:
                    {
                        var captured =
                            await ProgressAsync(
                                "Verifying unindexed private history copy",
                                dialogs,
                                token => services.AnalysisHistory.PrepareHistoryRecoveryAsync(
                                    row,
                                    token),
                                cancellation);
                        var details = captured.Review;
                        // The confirmation shows the size and SHA256 from the verified capture, so
                        // the user approves exactly those bytes.
                        var decision = await dialogs.ShowCustomAsync(
                            "Publish private copy to saved analyses?",
                            new ScrollViewer
                            {
                                Content = new SelectableTextBlock
                                {
                                    Text =
                                        "Recover only these verified private bytes to a new rolling saved-analysis entry with the same observations and identity. "
                                        + "They are copied byte-for-byte; their spellings and numeric fields are not reinterpreted. "
                                        + "The private source receipt is removed after the publish step is confirmed."
                                        + Environment.NewLine
                                        + "Private size: " + details.Bytes.ToString("N0") + " bytes"
                                        + Environment.NewLine
                                        + "SHA256: " + details.Sha256
                                        + Environment.NewLine
                                        + "Nothing else is scanned, modified or privacy-cleaned.",
                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                                },
                                HorizontalScrollBarVisibility =
                                    Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                                MaxHeight = 360
                            },
                            new DialogButton[]
                            {
                                new("Cancel", false, true, true, false),
                                new("Recover copy", true, false, false)
                            });
                        // Only the Recover copy button returns true; Cancel or dismissal leaves
                        // the receipt in place.
                        if (decision is not true)
                        {
                            await dialogs.ShowInformationAsync(
                                "Unindexed copy was not recovered",
                                "The private receipt remains intact. Refresh before using any other action.",
                                onlyContinue: true);
                            break;
                        }
                        var outcome =
                            await ProgressAsync(
                                "Recovering unindexed copy",
                                dialogs,
                                token => services.AnalysisHistory.RecoverHistoryAsync(
                                    captured,
                                    token),
                                cancellation);
                        await dialogs.ShowInformationAsync(
                            "Saved analysis recovered from its verified private bytes",
                            outcome.Detail,
                            onlyContinue: true);
                        break;
                    }
                }
            }
            catch (Exception error) when (Expected(error))
            {
                // Only exception types listed in Expected reach this warning, and DisplayError
                // chooses the text.
                await dialogs.ShowWarningAsync(
                    "Private history operation could not finish",
                    DisplayError(error),
                    onlyContinue: true);
            }
        }
    }

    /// <summary>
    /// Returns true only when the remove button was chosen; any other outcome, including closing
    /// the dialog, keeps the copy. The name and folder pass through AnalysisNames.Display with
    /// limits of 160 and 4096.
    /// </summary>
    internal static async Task<bool> ConfirmOpaqueRemovalAsync(
        IDialogService dialogs,
        AnalysisRollingOpaqueDeleteReview review,
        string directory)
    {
        var choiceResult = await dialogs.ShowCustomAsync(
            "Remove damaged or unindexed history copy",
            new TextBlock
            {
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Text =
                    "Remove only these exact private history bytes "
                    + "and any associated history catalog record. "
                    + "The bytes may be incomplete or corrupt; "
                    + "this review does not validate their "
                    + "inventory records. Recovery may become "
                    + "impossible after removal."
                    + "\nName: "
                    + AnalysisNames.Display(review.Name, 160, false)
                    + "\nFolder: "
                    + AnalysisNames.Display(directory, 4096, false)
                    + "\nActual size: "
                    + review.Bytes.ToString("N0")
                    + " bytes\nSHA256: "
                    + review.Sha256
                    + "\nOther history entries, named "
                    + "analyses and source files are unchanged. "
                    + "Removal is logical deletion, not secure "
                    + "erasure."
            },
            new DialogButton[]
            {
                new(
                    "Keep private copy",
                    false,
                    true,
                    true,
                    false),
                new(
                    "Remove private history copy",
                    true,
                    false,
                    false,
                    true)
            });
        return choiceResult is true;
    }

    /// <summary>
    /// Builds one of three texts from restore and review.PayloadPresent, and returns true only for
    /// the second button, the one that acts.
    /// </summary>
    private static async Task<bool> ConfirmMaintenanceAsync(
        IDialogService dialogs,
        OwnedAnalysisDeleteReview review,
        string directory,
        bool restore)
    {
        var content = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text =
                (restore
                    ? "Restore this rolling catalog entry and keep its saved bytes. It becomes eligible for the enabled retention policy again. "
                    : review.PayloadPresent
                        ? "Remove only this rolling inventory and its private catalog record. "
                        : "The inventory is already absent. Finish only its pending private catalog cleanup. ")
                + "\nName: "
                + AnalysisNames.Display(review.Entry.Name, 160, false)
                + "\nFolder: "
                + AnalysisNames.Display(directory, 4096, false)
                + "\nRecorded size: "
                + review.Entry.Bytes.ToString("N0")
                + " bytes · saved "
                + DiskSpaceViewModel.LocalTime(review.Entry.SavedUtc)
                + "\nNamed copies and source files are unchanged. Removal is logical deletion, not secure erasure."
        };
        var result = await dialogs.ShowCustomAsync(
            restore ? "Restore history entry" : "Remove history entry",
            content,
            restore
                ? new DialogButton[]
                {
                    new("Leave pending", false, true, true, false),
                    new("Restore history entry", true, false, false)
                }
                : new DialogButton[]
                {
                    new("Keep history entry", false, true, true, false),
                    new("Remove history entry", true, false, false, true)
                });
        return result is true;
    }

    /// <summary>
    /// Starts operation with a token linked to cancellation and returns its result. A task that has
    /// already completed is returned without showing a dialog. Otherwise a progress dialog with a
    /// Cancel button is shown, and if that dialog closes first the linked token is cancelled. The
    /// method still awaits the operation, so the store's work and cleanup finish before it returns
    /// or throws.
    /// </summary>
    internal static async Task<T> ProgressAsync<T>(
        string title,
        IDialogService dialogs,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellation)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var task = operation(stop.Token);
        if (task.IsCompleted)
            return await task;
        var closer = new DialogCloser();
        var dismissed = dialogs.ShowCustomAsync(
            title,
            new TextBlock
            {
                Text =
                    "Working in the private history store. Cancellation waits for "
                    + "actual native work and cleanup.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            },
            new DialogButton[] { new("Cancel", false, true, true) },
            closer: closer);
        try
        {
            if (ReferenceEquals(await Task.WhenAny(task, dismissed), dismissed))
                stop.Cancel();
            var result = await task;
            // A result that arrives after cancellation, from the dialog or the caller's token, is
            // disposed if it is IAsyncDisposable and then reported as cancellation, so no
            // disposable result is handed back once cancellation was requested.
            if (stop.IsCancellationRequested && result is IAsyncDisposable disposable)
            {
                await disposable.DisposeAsync();
                throw new OperationCanceledException(stop.Token);
            }
            return result;
        }
        finally
        {
            // Runs whether the operation succeeds, is cancelled or throws, so the progress dialog
            // is closed in every case.
            closer.Close();
        }
    }

    /// <summary>
    /// Maps a rejected name to false by catching the ArgumentException from the store's check. A
    /// null name is checked as an empty string.
    /// </summary>
    private static bool ValidName(string name)
    {
        try { AnalysisPrivateInventoryStore.ValidateName(name ?? ""); return true; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// The close result of every browser button: the action and the row selected at press time,
    /// which may be null.
    /// </summary>
    private sealed record Choice(Action Action, AnalysisHistoryRow? Row);

    private enum Action
    {
        Close = 0,
        Refresh = 1,
        Previous = 2,
        Next = 3,
        Inspect = 4,
        Open = 5,
        Pin = 6,
        Delete = 7,
        Restore = 8,
        Recover = 9,
        RemoveOpaque = 10
    }

    /// <summary>
    /// Decides which failures become a warning inside the browser loop; other exception types
    /// propagate out of ShowAsync.
    /// </summary>
    private static bool Expected(Exception error) => error is
        IOException
        or UnauthorizedAccessException or ArgumentException
        or InvalidOperationException or NotSupportedException or FormatException
        or OverflowException or OperationCanceledException;

    /// <summary>
    /// Specific history exceptions show their outcome detail, and cancellation gets a fixed
    /// message. Any other message passes through AnalysisNames.Display with a limit of 500.
    /// </summary>
    private static string DisplayError(Exception error) => error switch
    {
        AnalysisHistoryPinException pin =>
            "Named copy published as "
            + AnalysisNames.Display(pin.Receipt.Name, 160, false)
            + ", but cleanup was not confirmed. Inspect that named copy before retrying.",
        AnalysisRollingCaptureException rolling => rolling.Outcome.Detail,
        OwnedAnalysisDeletionException deletion => deletion.Outcome.Detail,
        OperationCanceledException =>
            "History operation canceled. Inspect the current list before retrying; no successful change is claimed.",
        _ => AnalysisNames.Display(error.Message, 500, false)
    };
}

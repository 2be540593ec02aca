/*
 * Offers the work an earlier run left unfinished in one dialog and carries out the user's choice
 * for the selected item. The journal scan runs on the thread pool, and each found job becomes a
 * row view model. The buttons follow the selected row, and the dialog's answer is read together
 * with the selection once the dialog closes. Continue submits a new job linked to the interrupted
 * one. Cleanup takes an admission from the job manager, shows the exact file for confirmation, and
 * then deletes or finishes through that admission. Mark reviewed saves a review record before and
 * after closing the journal.
 */
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// Work an earlier run left unfinished (the app was killed or the system stopped): offered at start
// and from Operations, to continue a transfer, clean up its partial file, or read its report.
public sealed partial class MainWindow
{
    /// <summary>Reads the journals off the UI thread and offers what an earlier run left, if anything.</summary>
    private async Task OfferInterruptedWorkAsync(bool always)
    {
        var jobs = Model.Services.Jobs;
        InterruptedJobScan scan;
        // Reading the journals touches the disk, so the scan runs off the UI thread. Only I/O,
        // access and invalid-operation errors are caught and reported as a notice; any other
        // exception propagates to the caller.
        try { scan = await Task.Run(jobs.InterruptedJobs); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Model.Notify("The journals of earlier work could not be read: " + Formatters.SafeName(error.Message), true);
            return;
        }
        // At start-up (always false) an empty scan stays silent; when asked from Operations the
        // user is told that nothing was left.
        if (scan.Jobs.Count == 0)
        {
            if (always) await Model.Dialogs.ShowInformationAsync("Interrupted work", "No earlier work was left unfinished.");
            return;
        }
        var rows = scan.Jobs.Select(job => new InterruptedJobViewModel(job)).ToList();
        var list = new ListBox { ItemsSource = rows.Select(row => row.Title).ToList(), SelectedIndex = 0, MinWidth = 520, MaxHeight = 200 };
        Avalonia.Automation.AutomationProperties.SetName(list, "Interrupted work");
        var details = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
        var closer = new DialogCloser();
        // Maps the list's selection to its row; index -1 (no selection) gives null, which leaves
        // only Review unavailable and Close usable.
        InterruptedJobViewModel? Chosen() => list.SelectedIndex >= 0 ? rows[list.SelectedIndex] : null;
        // Runs once before the dialog opens, so the first row's details are already filled, and
        // again on every selection change so the closer can requery the buttons' availability for
        // the new row.
        void Show()
        {
            details.Text = Chosen() is { } row ? row.Details : "";
            closer.Requery();
        }
        list.SelectionChanged += (_, _) => Show();
        Show();
        // Counts unreadable journal directories and undecodable journals together; for example 1
        // and 2 add the sentence " 3 journal(s) could not be read.", and zero adds nothing.
        string problem = scan.DirectoriesUnavailable + scan.Undecodable > 0
            ? $" {scan.DirectoriesUnavailable + scan.Undecodable:N0} journal(s) could not be read." : "";
        var content = new StackPanel
        {
            Spacing = 8,
            Children = { new TextBlock { Text = "Earlier work was interrupted before it finished." + problem, TextWrapping = TextWrapping.Wrap }, list, details },
        };
        // Cleanup needs both the row's permission and at least one recorded copy artifact. Close
        // answers null, which matches no case below.
        var buttons = new DialogButtonList(
            new DialogButton("Continue", "continue", IsDefault: true) { IsAvailable = () => Chosen()?.CanRunAgain == true },
            new DialogButton("Clean up partial files", "cleanup") { IsAvailable = () => Chosen() is { CanCleanup: true } row && row.Job.CopyArtifacts.Count > 0 },
            new DialogButton("Review report", "report") { IsAvailable = () => Chosen() is not null },
            new DialogButton("Mark reviewed…", "reviewed") { IsAvailable = () => Chosen()?.CanMarkReviewed == true },
            new DialogButton("Close", null, IsCancel: true));
        var answer = await Model.Dialogs.ShowCustomAsync("Interrupted work", content, buttons, initialFocus: list, closer: closer);
        // The selection is read after the dialog closes; with no row selected, whatever button was
        // pressed is ignored.
        if (Chosen() is not { } chosen) return;
        switch (answer)
        {
            case "continue": ContinueInterrupted(chosen.Job); break;
            case "cleanup": await CleanUpInterruptedAsync(chosen.Job); break;
            case "report":
                await Model.Dialogs.ShowInformationAsync(chosen.Title,
                    InterruptedRecoveryReport.Format(chosen.Job, "Review", [], [], new CopyReview([], [], false), false));
                break;
            case "reviewed": await MarkReviewedAsync(chosen); break;
        }
    }

    /// <summary>
    /// Stops tracking interrupted work the user has reviewed: its recovery report is kept in the
    /// profile's reviewed reports and its journal is closed, so it is no longer offered. No file is
    /// deleted or repaired.
    /// </summary>
    private async Task MarkReviewedAsync(InterruptedJobViewModel row)
    {
        var job = row.Job;
        // Declining returns before anything is recorded or deleted.
        if (!await Model.Dialogs.ConfirmAsync(row.MarkReviewedLabel,
                "Stop offering this interrupted work? Its recovery report is kept with the profile. No file is deleted or repaired: what it left in "
                + Formatters.SafeName(Location.Deserialize(job.Destination)?.Path ?? "its destination") + " stays as it is.", "Mark reviewed"))
            return;
        string journals = Model.Services.Paths.JournalDirectory;
        string report = InterruptedRecoveryReport.Format(job, "Mark reviewed", [], [], new CopyReview([], [], false), false);
        // The record starts with ClosureConfirmed false; it is only set after the journal is gone.
        var record = new RecoveryReviewRecord(job.Journal, job.Title, job.Kind, DateTime.UtcNow, "Mark reviewed", report, false);
        await Task.Run(() =>
        {
            // The order matters: the record is saved unconfirmed, the journal is deleted, then the
            // record is saved again as confirmed. If the delete throws, the stored record stays
            // unconfirmed and the journal remains.
            RecoveryReviewStore.Save(journals, record);
            File.Delete(job.Journal);
            RecoveryReviewStore.Save(journals, record with { ClosureConfirmed = true });
        });
        Model.Notify("Marked “" + Formatters.SafeName(job.Title) + "” reviewed; its report is kept in " + Formatters.SafeName(RecoveryReviewStore.DirectoryOf(journals)) + ".");
    }

    /// <summary>Runs the recorded transfer again over its recorded roots, skipping what is already there; once it
    /// succeeds, the interrupted work is finished.</summary>
    private void ContinueInterrupted(InterruptedJob interrupted)
    {
        // Only jobs with a recorded transfer intent can be continued; any other job returns
        // silently.
        if (interrupted.TransferIntent is not { } intent) return;
        var sources = intent.Roots.Select(root =>
        {
            // Trimming the ending separator lets GetDirectoryName and GetFileName split the root
            // into parent and name: "/data/photos/" becomes parent "/data" and name "photos". A
            // bare root such as "/" has no parent, so the root itself becomes the location and the
            // name is empty.
            string trimmed = Path.TrimEndingDirectorySeparator(root.Path);
            // The kind is decided from the disk now: an existing directory is a Directory,
            // anything else, including a missing path, is a File.
            return new ItemRef(Location.FileSystem(Path.GetDirectoryName(trimmed) ?? trimmed), Path.GetFileName(trimmed),
                Directory.Exists(root.Path) ? EntryKind.Directory : EntryKind.File) { RelativeFolder = root.RelativeFolder };
        }).ToList();
        // ContinuationOf ties the new job to the interrupted one, so the interrupted work is
        // finished only when this job succeeds.
        var job = Model.Services.Jobs.Submit(new JobRequest
        {
            Kind = intent.Kind, Sources = sources, Destination = intent.Destination, NewName = intent.NewName,
            Options = intent.RecoveryOptions(), Description = "Continue " + interrupted.Title, ContinuationOf = interrupted,
        });
        Model.Notify(job.Title + " started.");
    }

    /// <summary>Deletes the recorded partial file of an interrupted copy, once the user confirms that exact file.</summary>
    private async Task CleanUpInterruptedAsync(InterruptedJob interrupted)
    {
        var jobs = Model.Services.Jobs;
        string journals = Model.Services.Paths.JournalDirectory;
        JobManager.DirectCopyCleanupAdmission admission;
        DirectCopyCleanupReview? review;
        PendingDirectCopyCleanupReview? pending;
        try
        {
            (admission, review, pending) = await Task.Run(() =>
            {
                // The call returns the admission and fills either a review or a pending record
                // through its out parameters; all three are returned together as a tuple.
                var taken = jobs.BeginDirectCopyCleanup(interrupted.Journal, journals, out var r, out var p);
                return (taken, r, p);
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            Model.Notify("The partial file could not be checked: " + Formatters.SafeName(error.Message), true);
            return;
        }
        // Disposing the admission on every exit, including a declined confirmation, keeps it from
        // outliving this method.
        using (admission)
        {
            // The path comes from the review's receipt when there is a review, otherwise from the
            // pending record's receipt.
            string path = review?.Receipt.FullPath ?? pending!.Receipt.FullPath;
            if (!await Model.Dialogs.ConfirmAsync("Clean up partial files",
                    "Delete the incomplete copy “" + Formatters.SafeName(path) + "” that the interrupted work left? Its source is not touched.",
                    "Delete", destructive: true))
                return;
            // A review is deleted through the admission; a pending record is finished instead.
            var result = await Task.Run(() => review is not null ? admission.Delete(review) : admission.Finish(pending!));
            // The result's message is shown as an error whenever the file was not removed.
            Model.Notify(Formatters.SafeName(result.Message), !result.Removed);
        }
    }
}

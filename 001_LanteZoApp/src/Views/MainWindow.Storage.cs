/*
 * Runs the storage commands of the main window. The marked roots of the active listing are
 * captured, limited to 1 to 64, checked against the platform adapter's refusal, and passed through
 * the rejected-selection dialog before any review opens. For compression and EFS, a storage review
 * inspects the roots inside a dialog. It is then frozen at the inspected revision, approved, and
 * submitted as a job. For EFS key backup, the files are inspected once off the UI thread, and the
 * key chooser loops: each chosen key is backed up, and its result is fed back into the next round.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.App.Views;

// NTFS compression, EFS protection and EFS key backup of the selected items: the platform's own
// refusal first, then the rejected-selection review, then the storage review and the job.
public sealed partial class MainWindow
{
    /// <summary>The marked roots (visible ones first) or the focused item, and which of them the filter hides.</summary>
    private (IReadOnlyList<ItemRef> Sources, IReadOnlyList<bool> Hidden) StorageSelection()
    {
        // Nothing is selected when there is no active tab, when its listing is disposed, or when
        // the listing captures no transfer roots; both lists are then empty, which the callers
        // reject by count.
        if (Model.ActiveTab is not { Listing: { IsDisposed: false } listing } || listing.CaptureTransferRoots() is not { } captured)
            return ([], []);
        // Roots come visible first, so an index at or past VisibleRoots marks a root the filter
        // hides. For example, 5 roots with VisibleRoots 3 give false, false, false, true, true.
        return (captured.Roots, captured.Roots.Select((_, index) => index >= captured.VisibleRoots).ToArray());
    }

    /// <summary>Why the platform's storage transforms refuse this action; null when they can take it.</summary>
    private static string? StorageRefusal(IStorageTransforms adapter, StorageAction action)
    {
        // An adapter that reports the action unavailable is refused with its own message before
        // RequireAction is tried.
        if (adapter.Unavailable(action) is { } unavailable) return unavailable.Message;
        // RequireAction signals refusal by throwing NotSupportedException, whose message becomes
        // the refusal text; a normal return means the action can be taken.
        try { ReviewedStorageRoots.RequireAction(adapter, action); return null; }
        catch (NotSupportedException refused) { return refused.Message; }
    }

    /// <summary>Reviews the selected items for an NTFS compression or EFS change and submits the approved change as a job.</summary>
    private async Task ChangeStorageAsync(bool efs)
    {
        var jobs = Model.Services.Jobs;
        var feature = efs ? "EFS protection" : "NTFS compression";
        var (sources, hidden) = StorageSelection();
        // Both an empty selection and more than 64 roots stop here with an error notice, before
        // any dialog opens.
        if (sources.Count is < 1 or > 64) { Model.Notify("Choose 1 to 64 items for a storage change.", true); return; }
        // Only the feature's first action (encrypt or compress) is checked against the adapter
        // here; the reverse action offered in the review is not.
        if (StorageRefusal(jobs.StorageTransforms, efs ? StorageAction.EncryptEfs : StorageAction.Compress) is { } refusal)
        {
            await Model.Dialogs.ShowMessageAsync(feature + "…", refusal);
            return;
        }
        // When the rejected-selection dialog reports true, the command stops without a review.
        if (await StorageRejectedSelectionDialog.ShowIfRejectedAsync(Model.Dialogs, sources, hidden, efs)) return;
        try
        {
            // The review is disposed when this block ends, whether the user approves or cancels,
            // or an exception is thrown.
            using var review = jobs.ReviewStorage(sources);
            using var choice = await ChooseStorageChangeAsync(review, hidden, efs);
            // A null choice means the dialog was cancelled or its state was not approvable, so
            // nothing is submitted.
            if (choice is null) return;
            // The job receives the frozen roots, the approval made from them, and the queue mode
            // chosen in the dialog.
            var job = jobs.SubmitStorage(choice.Roots, choice.Approval, choice.Mode);
            Model.Notify(job.Title + (choice.Mode is QueueMode.Later ? " is queued." : " started."));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException or IOException)
        {
            // The review changed, or its roots cannot be recorded: nothing was changed.
            Model.Notify(feature + ": " + ex.Message + " Nothing was changed.", true);
        }
    }

    /// <summary>
    /// The storage review: the action and scope are chosen, every root is inspected through the
    /// platform's adapter, and only an inspection that can be approved gives a choice.
    /// </summary>
    private async Task<StorageChangeChoice?> ChooseStorageChangeAsync(StorageSelectionReview review, IReadOnlyList<bool> hidden, bool efs)
    {
        // The action and scope arrays run parallel to the combo boxes' items, so a SelectedIndex
        // maps straight back to the enum value. Index 0 is the forward action (encrypt or
        // compress).
        StorageAction[] actions = efs ? [StorageAction.EncryptEfs, StorageAction.DecryptEfs] : [StorageAction.Compress, StorageAction.Decompress];
        StorageScope[] scopes = [StorageScope.SelectedObjects, StorageScope.ExistingDescendants];
        var action = new ComboBox { ItemsSource = actions.Select(StorageOperationText.Action).ToArray(), SelectedIndex = 0 };
        var scope = new ComboBox { ItemsSource = scopes.Select(StorageOperationText.Scope).ToArray(), SelectedIndex = 0 };
        var later = new CheckBox { Content = "Queue it to start later" };
        var links = new CheckBox { Content = "Other names (hard links) of these files change with them" };
        // This box must be ticked for EncryptEfs and left unticked for DecryptEfs; Acknowledged
        // compares the two.
        var streams = new CheckBox { Content = "Every stream of these files is decompressed before encryption" };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var rows = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 220 };
        Avalonia.Automation.AutomationProperties.SetName(action, "Storage change");
        Avalonia.Automation.AutomationProperties.SetName(scope, "What the change reaches");
        Avalonia.Automation.AutomationProperties.SetName(rows, "Selected items and their inspected storage state");
        var io = Model.Services.Io;
        // Every inspection runs against the device of the first target's path, through the shared
        // I/O scheduler.
        var device = PathUtil.GetDeviceKey(review.Targets[0].Path);
        // Cancelled once the dialog closes, which stops any inspection still running.
        using var stop = new CancellationTokenSource();
        // Holds the last state shown. Approvable reads it, so it changes only through Show.
        StorageSelectionState state = review.State;
        // Records the state, then rewrites the status line and the rows; a problem message wins
        // over every other status.
        void Show(StorageSelectionState current)
        {
            state = current;
            status.Text = current.Problem?.Message ?? (current.Inspecting ? $"Inspecting… {current.Checked} of {review.Targets.Length}"
                : current.NeedsInspection ? "Inspect the selected items for this change."
                : current.CanApprove ? "Every selected item can take this change."
                : "Some selected items cannot take this change; see below.");
            // One block per target in the review's order, so the same index also addresses hidden
            // and current.Roots.
            rows.Text = string.Join("\n\n", review.Targets.Select((target, index) =>
            {
                // Before any inspection Roots may be default or empty, and every row then reads
                // Not inspected.
                var root = current.Roots.IsDefaultOrEmpty ? null : current.Roots[index];
                var observed = root?.Observation;
                // The path is serialized as a JSON string, so it appears quoted and escaped. A
                // root's own problem beats its ineligibility.
                return JsonSerializer.Serialize(target.Path) + (hidden[index] ? " · Hidden mark" : "") + "\n" +
                    (root?.Problem?.Message ?? observed?.Ineligible?.Message ?? (observed is null ? "Not inspected"
                        : $"Compression: {observed.Compression} · EFS: {observed.Efs}"));
            }));
        }
        async Task InspectAsync()
        {
            try
            {
                // Each Inspect requests a new revision for the chosen action and scope; Math.Max
                // maps an index of -1 (no selection) to the first entry.
                var revision = review.Request(actions[Math.Max(0, action.SelectedIndex)], scopes[Math.Max(0, scope.SelectedIndex)]);
                // Progress arrives off the UI thread and is posted to it; the Show after the await
                // draws the finished state.
                await review.InspectAsync(io, device, revision, stop.Token, current => Avalonia.Threading.Dispatcher.UIThread.Post(() => Show(current)));
                Show(review.State);
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException or IOException or OperationCanceledException)
            {
                // On failure or cancellation the review's state is still drawn, and then the
                // status line is replaced by the exception's message.
                Show(review.State);
                status.Text = ex.Message;
            }
        }
        // Compression needs no acknowledgement. For EFS the hard-link box must be ticked, and the
        // streams box must be ticked exactly when the action is EncryptEfs.
        bool Acknowledged() => !efs || (links.IsChecked == true && (streams.IsChecked == true) == (actions[action.SelectedIndex] == StorageAction.EncryptEfs));
        // Change needs the last shown state to be approvable and fully inspected, for the action
        // and scope now selected. Changing a combo after inspecting therefore blocks Change until
        // Inspect runs again.
        bool Approvable() => state is { CanApprove: true, NeedsInspection: false } && state.Action == actions[action.SelectedIndex]
            && state.Scope == scopes[scope.SelectedIndex] && Acknowledged();
        // Changing the action or scope invalidates the shown inspection: the state is redrawn as
        // needing inspection and not approvable.
        action.SelectionChanged += (_, _) => Show(review.State with { NeedsInspection = true, CanApprove = false });
        scope.SelectionChanged += (_, _) => Show(review.State with { NeedsInspection = true, CanApprove = false });
        Show(state);
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = $"{review.Targets.Length} selected items. Includes {hidden.Count(value => value)} marked items hidden by the filter.", TextWrapping = TextWrapping.Wrap });
        content.Children.Add(action);
        content.Children.Add(scope);
        if (efs) { content.Children.Add(links); content.Children.Add(streams); }
        content.Children.Add(later);
        content.Children.Add(status);
        content.Children.Add(new Expander { Header = $"Selected items ({review.Targets.Length})", IsExpanded = true, Content = rows });
        // Inspect has a null result and runs InspectAsync while the dialog stays open. Change
        // closes with true only when Approvable passes, both for availability and for validation.
        var result = await Model.Dialogs.ShowCustomAsync(
            efs ? "EFS protection…" : "NTFS compression…",
            content,
            [
                new DialogButton("Inspect", null) { InvokeAsync = InspectAsync },
                new DialogButton("Change", true, IsDefault: true) { IsAvailable = Approvable, Validate = Approvable },
                new DialogButton("Cancel", false, IsCancel: true),
            ],
            action,
            resizable: true,
            behavior: new DialogBehavior { KeepOperationsUsable = true, SizeKey = "storage.change" });
        // The dialog has closed, so any inspection still running is cancelled.
        stop.Cancel();
        // Approvable is checked again on the closing state, so a true result with a stale or
        // incomplete inspection still gives no choice.
        if (result is not true || !Approvable()) return null;
        // The roots are frozen at the revision whose inspection was approved.
        var roots = review.Freeze(state.Revision);
        try
        {
            // EFS approval records the acknowledgements. The link change is always accepted, and
            // the stream decompression only for encryption, matching what Acknowledged required.
            var approval = efs
                ? roots.ApproveEfs(state.Action!.Value, state.Scope, new StorageEfsAcknowledgments(
                    AcceptConcurrentLinkChange: true, AcceptAllStreamDecompression: state.Action == StorageAction.EncryptEfs))
                : roots.Approve(state.Action!.Value, state.Scope);
            // From here the choice holds the frozen roots; the caller disposes the choice.
            return new StorageChangeChoice(roots, approval, later.IsChecked == true ? QueueMode.Later : QueueMode.Automatic);
        }
        catch
        {
            // If approval throws, no choice holds the frozen roots, so they are disposed here. The
            // exception then goes on to the caller's handler.
            roots.Dispose();
            throw;
        }
    }

    /// <summary>Reviews the EFS keys of the selected files and backs up the one the user chooses through Windows.</summary>
    private async Task BackUpEfsKeyAsync()
    {
        var adapter = Model.Services.Jobs.StorageTransforms;
        var (sources, hidden) = StorageSelection();
        if (sources.Count is < 1 or > 64) { Model.Notify("Choose 1 to 64 encrypted files.", true); return; }
        // The backup is refused whenever encryption is refused, and also when the adapter does not
        // implement IStorageEfsFileBackup.
        var refusal = StorageRefusal(adapter, StorageAction.EncryptEfs);
        if (refusal is not null || adapter is not IStorageEfsFileBackup backup)
        {
            // The adapter's refusal message wins; the fixed text covers an adapter without the
            // backup interface.
            await Model.Dialogs.ShowMessageAsync("Back up EFS key…", refusal ?? "This build cannot review EFS keys.");
            return;
        }
        if (await StorageRejectedSelectionDialog.ShowIfRejectedAsync(Model.Dialogs, sources, hidden, efs: true)) return;
        // Targets are captured once, and every backup in the loop below works on this single
        // inspection.
        ImmutableArray<StorageTarget> targets = StoragePaths.Capture(sources);
        // The inspection runs on the thread pool and is not cancellable.
        var review = await Task.Run(() => backup.InspectFiles(targets, CancellationToken.None));
        // Results are keyed by the chosen key with ordinal comparison, so backing up the same key
        // again replaces its earlier result.
        var results = new Dictionary<string, StorageEfsFileBackupResult>(StringComparer.Ordinal);
        string? last = null;
        // Each chosen key is backed up through the Windows wizard; the dialog then shows what Windows reported.
        while (await EfsFileBackupDialog.ChooseKeyAsync(Model.Dialogs, review, hidden, results, last, Model.NativeOwner() != 0) is { } key)
        {
            // last tells the chooser which key was backed up most recently. The loop ends when the
            // chooser returns null.
            last = key;
            // The native owner handle is read fresh for each backup; the chooser only learns
            // whether one exists, by comparison with 0.
            var owner = Model.NativeOwner();
            results[key] = await Task.Run(() => backup.BackUpFileKey(review, key, owner, CancellationToken.None));
        }
    }
}

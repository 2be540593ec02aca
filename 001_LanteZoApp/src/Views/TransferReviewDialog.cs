/*
 * Builds two review dialogs on the dialog service, one for local copy, move, rename and duplicate
 * and one for local delete, and turns the user's answer into a result or null. In each dialog a
 * local Prepare function raises a shared generation counter, clears the current review and awaits
 * the draft's PrepareAsync. It keeps the outcome only if no later call started in the meantime.
 * The primary button is enabled through canPrimary only while the kept review is prepared and the
 * draft still reports it as current. The same test runs again after the dialog closes, and the
 * generation is raised then so that a preparation still running is dropped.
 */
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;
using LanteZo.Transfers;

namespace LanteZo.App.Views;

/// <summary>
/// The transfer dialog (copy, move, rename, duplicate) and the delete dialog. Each prepares the
/// panel's captured draft again whenever the user changes a choice, shows what the review found,
/// and offers its button only for a prepared review that is still current.
/// </summary>
internal static class TransferReviewDialog
{
    /// <summary>Shows the review of a local copy or move; null when the user cancelled.</summary>
    /// <param name="select">The part of the destination text selected at first (the name's stem for rename and duplicate).</param>
    internal static async Task<TransferDialogResult?> ShowAsync(IDialogService dialogs, TransferDialogInput input, bool rename,
        (int Offset, int Length)? select = null)
    {
        // Without a captured local draft there is nothing to prepare, so the dialog fails before
        // any control is built.
        var draft = input.LocalDraft ?? throw new InvalidOperationException("The transfer has no captured selection.");
        // A select range marks rename or duplicate: the text is then read as parent and name, and
        // the placement choice is hidden.
        bool exact = select is not null;
        var destination = new TextBox { Text = input.Destination, MinWidth = 480 };
        Avalonia.Automation.AutomationProperties.SetName(destination, input.TargetLabel);
        var hidden = new CheckBox { Content = $"Include {input.HiddenMarked:N0} hidden marked item(s)", IsChecked = true, IsVisible = input.HiddenMarked > 0 };
        var verify = new CheckBox { Content = "Verify the copy by reading it back", IsVisible = input.Kind == JobKind.Copy };
        var placement = new ComboBox { ItemsSource = new[] { "Choose when ambiguous", "Into folder", "Use exact name" }, SelectedIndex = 0, IsVisible = !exact };
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
        var closer = new DialogCloser();
        LocalCopyReview? review = null;
        // True until the user edits the destination text, and passed as such to every PrepareAsync
        // call.
        bool suggested = !exact;
        // Counts Prepare calls; each call remembers its own number and drops its result if the
        // counter has moved on.
        int generation = 0;
        // Conflicts are always set to Ask here; only the verify choice varies, and the result-set
        // flag comes from the input.
        LocalCopyOptions Options() => new(ConflictPolicy.Ask, verify.IsChecked == true ? VerifyMode.ReadBack : VerifyMode.None, null, 0, input.FromResultSet);

        async void Prepare()
        {
            int mine = ++generation;
            // Clearing the review first means that canPrimary and the final check find no review
            // while a preparation is pending, so a stale review cannot be submitted.
            review = null;
            state.Text = "Checking the destination…";
            state.Classes.Remove("error");
            closer.Requery();
            LocalCopyReview prepared;
            try
            {
                // Placement index 1 picks IntoFolder and 2 picks ExactName; 0 or any other index
                // means Automatic.
                prepared = await draft.PrepareAsync(new LocalCopyInput(destination.Text ?? "",
                    exact ? LocalCopyDestinationMode.ParentAndName : placement.SelectedIndex switch
                    {
                        1 => LocalCopyDestinationMode.IntoFolder,
                        2 => LocalCopyDestinationMode.ExactName,
                        _ => LocalCopyDestinationMode.Automatic,
                    },
                    hidden.IsChecked == true, Options(), suggested, false, input.Kind, rename));
            }
            catch (OperationCanceledException) { return; }
            // For example, typing two letters quickly starts calls 1 and 2; if call 1 finishes
            // last, mine is 1 and generation is 2, so its result is thrown away.
            if (mine != generation) return;
            review = prepared;
            state.Text = Describe(prepared, rename);
            // The error class is removed at the start of each Prepare, so it marks only the latest
            // problem.
            if (prepared.Problem is not null) state.Classes.Add("error");
            closer.Requery();
        }

        // Avalonia also raises TextChanged once the box is shown, with the text unchanged: only an edit prepares again.
        string? shownText = destination.Text;
        destination.TextChanged += (_, _) =>
        {
            if (destination.Text == shownText) return;
            shownText = destination.Text;
            // After any edit, later preparations no longer treat the destination as suggested,
            // including those started by the check boxes or the placement.
            suggested = false;
            Prepare();
        };
        hidden.IsCheckedChanged += (_, _) => Prepare();
        verify.IsCheckedChanged += (_, _) => Prepare();
        placement.SelectionChanged += (_, _) => Prepare();
        // Once focused, only the name's stem is selected, so typing replaces the stem and keeps the extension.
        bool selected = false;
        if (select is { } range)
            destination.GotFocus += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The range is applied on the first focus only; later focus changes keep whatever
                // the user has selected since.
                if (selected) return;
                selected = true;
                destination.SelectionStart = range.Offset;
                destination.SelectionEnd = range.Offset + range.Length;
            });
        // The first preparation starts before the dialog is shown, so its result may arrive before
        // or after the dialog is displayed.
        Prepare();

        // Rename takes precedence over the job kind, and a non-rename with a select range reads as
        // Duplicate; for example, rename false, Kind Copy and a range give "Duplicate".
        string verb = rename ? "Rename" : input.Kind == JobKind.Move ? "Move" : exact ? "Duplicate" : "Copy";
        var content = new StackPanel
        {
            Spacing = 6,
            Children = { new TextBlock { Text = verb + " " + input.Summary + (rename ? " to:" : " to:"), TextWrapping = TextWrapping.Wrap }, destination, placement, hidden, verify, state },
        };
        // Both action buttons carry a QueueMode, Automatic for the verb and Later for Queue;
        // Cancel carries null, which the check below turns into a null result.
        var buttons = new DialogButtonList(
            new DialogButton(verb, QueueMode.Automatic, IsDefault: true),
            new DialogButton("Queue", QueueMode.Later),
            new DialogButton("Cancel", null, IsCancel: true));
        var answer = await dialogs.ShowCustomAsync(verb, content, buttons, initialFocus: destination, closer: closer,
            canPrimary: () => review is { IsPrepared: true } r && draft.IsCurrent(r), behavior: new() { DismissOnBackdrop = false });
        // Raising the generation after the dialog closes makes any preparation still in flight
        // discard its result.
        generation++;
        // Cancel, or a review that went stale or unprepared before the button was pressed, gives
        // null.
        if (answer is not QueueMode mode || review is not { IsPrepared: true } chosen || !draft.IsCurrent(chosen)) return null;
        var options = chosen.Input.Options;
        // The options are taken from the chosen review's input rather than from the controls, so
        // the result matches what was reviewed.
        return new TransferDialogResult(destination.Text ?? "",
            new TransferOptions { Conflicts = options.Conflicts, Verify = options.Verify, Flatten = options.Flatten, RateLimit = options.RateLimit },
            mode == QueueMode.Later, chosen.Input.IncludeHidden)
        {
            ResolvedDestination = chosen.Destination,
            NewName = chosen.NewName,
            LocalReview = chosen,
        };
    }

    /// <summary>What a prepared copy or move will do, or why it cannot.</summary>
    private static string Describe(LocalCopyReview review, bool rename)
    {
        // A problem replaces every other line of the description.
        if (review.Problem is { } problem) return Formatters.SafeName(problem);
        var lines = new List<string>();
        // When a new name is set, the target reads as the path followed by that name in quotes.
        string target = Formatters.SafeName(review.Destination.Path) + (review.NewName is { } name ? " as “" + Formatters.SafeName(name) + "”" : "");
        // A rename states only the new name; other jobs state the count of top-level items and
        // where they go.
        lines.Add(rename ? $"New name: “{Formatters.SafeName(review.NewName ?? "")}”." : $"{review.RootCount:N0} item(s) go into {target}.");
        if (review.CreatesFolder) lines.Add("The folder is created; it exists up to " + Formatters.SafeName(review.ExistingAncestor) + ".");
        if (review.ExistingTargetCount > 0) lines.Add($"{review.ExistingTargetCount:N0} item(s) already exist there: each is asked about.");
        if (review.SkippedLinkCount > 0) lines.Add($"{review.SkippedLinkCount:N0} link(s) stay where they are.");
        if (review.UnreadableCount > 0) lines.Add($"{review.UnreadableCount:N0} item(s) cannot be read, such as {Formatters.SafeName(review.FirstUnreadable ?? "")}.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Shows the review of a local delete (to the trash or permanent); the review to submit, or null.</summary>
    internal static async Task<LocalDeleteReview?> ShowDeleteAsync(IDialogService dialogs, DeleteDialogInput input, LocalDeleteDraft draft)
    {
        // Unlike in the transfer dialog, hidden items start unchecked here.
        var hidden = new CheckBox { Content = $"Include {input.HiddenMarked:N0} hidden marked item(s)", IsVisible = input.HiddenMarked > 0 };
        // Prepare never resets this text, so on later preparations the previous description stays
        // shown while the button is disabled.
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560, Text = "Counting what is deleted…" };
        var closer = new DialogCloser();
        LocalDeleteReview? review = null;
        int generation = 0;

        async void Prepare()
        {
            int mine = ++generation;
            review = null;
            closer.Requery();
            LocalDeleteReview prepared;
            // Permanent comes from the input and cannot change inside the dialog; only the hidden
            // choice starts a new preparation.
            try { prepared = await draft.PrepareAsync(new LocalDeleteInput(input.Permanent, hidden.IsChecked == true)); }
            catch (OperationCanceledException) { return; }
            if (mine != generation) return;
            review = prepared;
            state.Text = DescribeDelete(prepared);
            closer.Requery();
        }
        hidden.IsCheckedChanged += (_, _) => Prepare();
        Prepare();

        string title = input.Permanent ? "Delete permanently" : "Delete";
        string where = input.Permanent ? "Delete " + input.Summary + " permanently? This cannot be undone." : $"Move {input.Summary} to {RecycleText.Destination}?";
        // The review itself holds the keyboard, so Enter answers the dialog, not the panel behind it.
        var content = new StackPanel { Spacing = 6, Focusable = true, Children = { new TextBlock { Text = where, TextWrapping = TextWrapping.Wrap }, hidden, state } };
        // The answer is a bool that is true only for the primary button.
        var buttons = new DialogButtonList(
            new DialogButton(title, true, IsDefault: true, IsDanger: input.Permanent),
            new DialogButton("Cancel", false, IsCancel: true));
        var answer = await dialogs.ShowCustomAsync(title, content, buttons, initialFocus: content, closer: closer,
            canPrimary: () => review is { IsPrepared: true } r && draft.IsCurrent(r), behavior: new() { DismissOnBackdrop = false });
        generation++;
        // As in the transfer dialog, only a prepared review that the draft still reports as
        // current is returned.
        return answer is true && review is { IsPrepared: true } chosen && draft.IsCurrent(chosen) ? chosen : null;
    }

    /// <summary>What a prepared delete removes, and what it cannot move to the trash.</summary>
    private static string DescribeDelete(LocalDeleteReview review)
    {
        if (review.Problem is { } problem) return Formatters.SafeName(problem);
        // For example, 2 roots holding 5 files, 1 folder and no links read "2 item(s) holding 5
        // file(s), 1 folder(s), " followed by the size; with no files, folders or links the
        // holding part is dropped.
        var lines = new List<string>
        {
            $"{review.RootCount:N0} item(s)" + (review.Files + review.Folders + review.Links > 0
                ? $" holding {review.Files:N0} file(s), {review.Folders:N0} folder(s)" + (review.Links > 0 ? $", {review.Links:N0} link(s)" : "") : "")
                + $", {Formatters.SizeWithUnit(review.Bytes)}" + (review.Partial ? " at least (the count stopped early)." : "."),
        };
        if (review.Mounts > 0) lines.Add($"{review.Mounts:N0} mounted volume(s) inside are left alone.");
        if (review.Unreadable > 0) lines.Add($"{review.Unreadable:N0} folder(s) could not be read.");
        // Trash problems matter only for a move to the trash, and at most five such roots are
        // named.
        if (!review.Input.Permanent)
            foreach (var root in review.Roots.Where(r => r.TrashProblem is not null).Take(5))
                lines.Add($"“{Formatters.SafeName(Path.GetFileName(root.Path))}” cannot go to {RecycleText.Destination}: {root.TrashProblem} It stays.");
        return string.Join(Environment.NewLine, lines);
    }
}

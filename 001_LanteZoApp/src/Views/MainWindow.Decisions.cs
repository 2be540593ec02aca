/*
 * Turns the questions that running jobs ask into modal dialogs on the UI thread, and hands the
 * chosen answer back to the job. WatchDecisions subscribes to the job service's change event.
 * Whenever a job is in AwaitingDecision with a pending decision, it posts AnswerAsync to the UI
 * thread. AnswerAsync builds the dialog from the request's kind, awaits a button, and then either
 * resolves the pending decision or cancels the job. The _shownDecisions set is state shared by
 * every call: a question enters it when its dialog opens and leaves it when the dialog closes, so
 * repeated change reports never stack duplicate dialogs, but a question asked again can reopen.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;
using LanteZo.Transfers;

namespace LanteZo.App.Views;

// The questions a running operation asks the user.
public sealed partial class MainWindow
{
    /// <summary>The questions on screen now, so each opens once however often its job reports a change.</summary>
    private readonly HashSet<PendingDecision> _shownDecisions = [];

    /// <summary>Shows each question a job asks (a job waits on it in AwaitingDecision) as it is asked.</summary>
    private void WatchDecisions()
    {
        var jobs = Model.Services.Jobs;
        void Changed(Job job)
        {
            // The handler only posts and returns; the dialog is built later on the UI thread,
            // where Avalonia controls must be created. A change report for a job in any other
            // state does nothing.
            if (job.State is JobState.AwaitingDecision && job.Decision is { } pending)
                Dispatcher.UIThread.Post(() => _ = AnswerAsync(pending));
        }
        jobs.JobChanged += Changed;
        // Unsubscribing when the window closes stops the job service from keeping the window alive
        // and from posting dialogs to a closed window.
        Closed += (_, _) => jobs.JobChanged -= Changed;
    }

    /// <summary>
    /// Shows a job's question with the answers its request offers and gives the job the one chosen.
    /// Cancel job (and Escape) resolves the question with Cancel where the request offers it, else cancels the job.
    /// </summary>
    private async Task AnswerAsync(PendingDecision pending)
    {
        // Returns when the question is already answered or already on screen; HashSet.Add returns
        // false for a question already in the set. Many change reports for one waiting job
        // therefore open one dialog.
        if (pending.Task.IsCompleted || !_shownDecisions.Add(pending)) return;
        var request = pending.Request;
        var content = new StackPanel { Spacing = 4, MaxWidth = 560 };
        void Line(string text, bool warning = false)
        {
            var line = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            // The first line added, the job title, is styled muted; every later line is plain
            // unless it is a warning. For example, the title line is muted, and the message line
            // is plain because the panel already holds one child.
            if (warning) line.Classes.Add("warning");
            else if (content.Children.Count == 0) line.Classes.Add("muted");
            content.Children.Add(line);
        }
        Line(Formatters.SafeName(pending.Job.Title));
        Line(request.Message);
        var choices = new List<DialogButton>();
        string? applyText = null;
        bool replaceDeletesOld = false;
        switch (request)
        {
            case ConflictRequest conflict:
                Line($"Incoming: {Formatters.SafeName(conflict.SourcePath)} — {Formatters.SizeWithUnit(conflict.Incoming.Size)}, {Formatters.Date(conflict.Incoming.ModifiedUtc.ToLocalTime())}");
                Line($"Existing: {Formatters.SafeName(conflict.DestinationPath)} — {Formatters.SizeWithUnit(conflict.Existing.Size)}, {Formatters.Date(conflict.Existing.ModifiedUtc.ToLocalTime())}");
                choices.Add(new DialogButton("Skip", DecisionAction.Skip, IsDefault: true));
                // Replace is offered only when the request allows it, the two sides are the same
                // kind of item, and they are not the same item.
                if (conflict.CanReplace && !conflict.TypeMismatch && !conflict.SameItem)
                {
                    // When this is true, replacing deletes the old file instead of keeping it. The
                    // explanation line then becomes a warning, the Replace button is marked as
                    // danger, and choosing Replace for all later conflicts asks once more below.
                    replaceDeletesOld = Model.Services.Jobs.FileOperations.CanReplaceReviewed(conflict.DestinationPath);
                    Line(replaceDeletesOld
                        ? "Replace deletes the old file once the incoming one is in place; Undo cannot restore the old bytes."
                        : $"Replace keeps the old file: it goes to {RecycleText.Destination}, or stays beside it as a hidden backup. Operations says where.", replaceDeletesOld);
                    choices.Add(new DialogButton("Replace", DecisionAction.Replace, IsDanger: replaceDeletesOld));
                }
                if (conflict.SuggestedIncomingName is { } both)
                {
                    Line($"Keep both names the incoming item “{Formatters.SafeName(both)}”.");
                    choices.Add(new DialogButton("Keep both", DecisionAction.KeepBoth));
                }
                applyText = "Do the same for every later conflict of this kind in this job";
                break;
            case ErrorRequest error:
                Line(Formatters.SafeName(error.Path));
                choices.Add(new DialogButton("Skip", DecisionAction.Skip, IsDefault: true));
                if (error.CanRetry) choices.Add(new DialogButton("Retry", DecisionAction.Retry));
                // For errors, the apply-to-all box only ever covers skipping: the answer below
                // sets the flag only when Skip was chosen.
                applyText = $"Skip later “{error.ErrorClass}” errors in this job";
                break;
            case ConfirmRequest confirm:
                Line(Formatters.SafeName(confirm.Path));
                // Cancel is left out here because the Cancel job button, added for every request,
                // resolves the question with Cancel when the request lists it.
                foreach (var action in confirm.Actions.Where(a => a != DecisionAction.Cancel))
                    choices.Add(new DialogButton(ActionLabel(action, confirm.ProceedLabel), action, IsDefault: action == confirm.InitialAction));
                if (confirm.OffersApplyToAll) applyText = "Do the same for later questions of this kind in this job";
                break;
        }
        // Cancel job becomes the default button only when no earlier button claimed that role. For
        // example, a confirm request whose InitialAction is not among its actions leaves Cancel
        // job as the default.
        choices.Add(new DialogButton("Cancel job", DecisionAction.Cancel, IsDefault: !choices.Any(c => c.IsDefault), IsCancel: true));
        var applyToAll = applyText is null ? null : new CheckBox { Content = applyText };
        if (applyToAll is not null) content.Children.Add(applyToAll);
        object? answer;
        // Passing the job's token ties the dialog to the job, so cancelling the job elsewhere ends
        // the dialog. The finally block takes the question out of the set even if the dialog
        // throws, so it can be shown again.
        try { answer = await Model.Dialogs.ShowCustomAsync(request.Title, content, choices, cancellation: pending.Job.Token, dismissOnBackdrop: false); }
        finally { _shownDecisions.Remove(pending); }
        // An answer that is not a DecisionAction returns without resolving anything, and the job
        // keeps waiting.
        if (answer is not DecisionAction chosen) return;
        bool all = applyToAll?.IsChecked == true;
        // Replacing every later conflict when each replace deletes the old file is confirmed once more.
        if (chosen == DecisionAction.Replace && all && replaceDeletesOld
            && !await Model.Dialogs.ConfirmAsync(request.Title, "Replace this and every later conflict of this kind in this job? Each old file is deleted and Undo cannot restore it.", "Replace all", destructive: true))
        {
            // Declining the second confirmation reopens the same question. The finally block has
            // already removed it from the set, so the Add check lets it through again.
            _ = AnswerAsync(pending);
            return;
        }
        // Conflicts are answered through LocalCopyConflict.TryAnswer, while errors and confirms
        // resolve the pending decision directly. A confirm accepts only an action its request
        // lists. Each branch yields false when the answer was not taken.
        bool answered = request switch
        {
            ConflictRequest => LocalCopyConflict.TryAnswer(pending, new Decision(chosen, all)),
            ErrorRequest => pending.TryResolve(new Decision(chosen, all && chosen == DecisionAction.Skip)),
            ConfirmRequest confirm when confirm.Actions.Contains(chosen) => pending.TryResolve(new Decision(chosen, all && chosen != DecisionAction.Cancel)),
            _ => false,
        };
        // A Cancel that could not be given as an answer, because the request does not list it or
        // the question was already resolved, cancels the whole job instead.
        if (!answered && chosen == DecisionAction.Cancel) pending.Job.Cancel();
    }

    /// <summary>
    /// Button labels for a confirm's actions. Proceed uses the request's own label when it has one,
    /// and any action not listed here falls back to its enum name.
    /// </summary>
    private static string ActionLabel(DecisionAction action, string? proceedLabel) => action switch
    {
        DecisionAction.Proceed => proceedLabel ?? "Proceed",
        DecisionAction.Retry => "Retry",
        DecisionAction.Skip => "Skip",
        DecisionAction.FollowLink => "Follow link",
        DecisionAction.KeepLink => "Keep source",
        DecisionAction.CreateJunction => "Create junction",
        DecisionAction.Replace => "Replace",
        DecisionAction.KeepBoth => "Keep both",
        _ => action.ToString(),
    };
}

/*
 * Builds two Avalonia dialogs for finished jobs: one confirms removing finished operations from
 * the session history, and one explains a single job issue in detail. The retirement class filters
 * the jobs once at construction and counts unused Undo records, active Undo attempts and jobs with
 * reports. Those counts decide whether confirmation is needed at all and fill the dialog's text.
 * The issue dialog adds labeled lines and exact-text rows to one stack panel through two local
 * helpers, then shows that panel through the main view model's dialog service. Exact values are
 * displayed escaped but copied raw, and only paths known to be local get a reveal button.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;

namespace LanteZo.App.Views;

/// <summary>
/// All counts are computed once in the constructor from the filtered array, so later changes to the
/// jobs' state are not reflected in them.
/// </summary>
internal sealed class OperationHistoryRetirement
{
    internal IReadOnlyList<Job> Jobs { get; }
    internal int AvailableUndoCount { get; }
    internal int ActiveUndoCount { get; }
    internal int ReportCount { get; }
    /// <summary>
    /// Confirmation is skipped only when nothing would be lost: no unused Undo, no active Undo
    /// attempt and no job with a report.
    /// </summary>
    internal bool NeedsConfirmation => AvailableUndoCount > 0 || ActiveUndoCount > 0 || ReportCount > 0;

    internal OperationHistoryRetirement(IEnumerable<Job> jobs)
    {
        // Unfinished jobs are dropped and duplicates are collapsed by Job equality, so the same
        // finished job passed twice counts once; three entries made of one running job and the
        // same finished job twice leave one job.
        Jobs = jobs.Where(j => j.State.IsFinished()).Distinct().ToArray();
        AvailableUndoCount = Jobs.Count(j => j.CanUndo);
        // Counted independently of CanUndo, so one job can add to both counts.
        ActiveUndoCount = Jobs.Count(j => j.UndoState is UndoAttemptState.Admitted or UndoAttemptState.Running);
        ReportCount = Jobs.Count(HasReviewableReport);
    }

    /// <summary>
    /// Also used per row by Describe, so the list marks exactly the jobs that ReportCount counted.
    /// </summary>
    internal static bool HasReviewableReport(Job job) =>
        job.UndoReport is not null || job.VerificationReport is not null ||
        job.IssueTotals is { Warning: > 0 } or { Error: > 0 } or { Omitted: > 0 } || job.ItemsFailed > 0 ||
        job.State is JobState.Cancelled or JobState.PartiallyCompleted or JobState.Unable;

    /// <summary>
    /// Returns false without showing a dialog when no finished jobs remain, and true without a
    /// dialog when nothing needs confirming; otherwise it is true only when the user picks the
    /// button labeled with action.
    /// </summary>
    internal async Task<bool> ConfirmAsync(MainViewModel main, string action)
    {
        if (Jobs.Count == 0)
            return false;
        if (!NeedsConfirmation)
            return true;
        var body = new StackPanel { Spacing = 9 };
        body.Children.Add(new TextBlock
        {
            Text = $"Remove {Jobs.Count:N0} finished operation{(Jobs.Count == 1 ? "" : "s")} from this session's history?",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // Reused as help text for both the list and the Keep history button, so assistive
        // technology reads the same impact summary for each.
        string operationImpact =
            $"Clearing history removes {AvailableUndoCount:N0} unused Undo {(AvailableUndoCount == 1 ? "record" : "records")} and the selected operation reports; it does not change files. " +
            (ActiveUndoCount > 0 ? "Already running Undo work continues. " : string.Empty) +
            "Keep history preserves the available Undo and reports.";
        var consequences = new StackPanel { Spacing = 5 };
        consequences.Children.Add(new TextBlock { Text = "Important effects", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        consequences.Children.Add(OverlayDialogService.ReviewLine(
            $"Unused Undo: {AvailableUndoCount:N0} eligible record{(AvailableUndoCount == 1 ? "" : "s")} removed if approved"));
        consequences.Children.Add(OverlayDialogService.ReviewLine("Reports: selected operation reports leave this session's history if approved"));
        consequences.Children.Add(OverlayDialogService.ReviewLine("File changes: none"));
        if (ActiveUndoCount > 0)
            consequences.Children.Add(OverlayDialogService.ReviewLine("Active Undo: already admitted inverse work continues independently"));
        body.Children.Add(new Border { Classes = { "reviewWarnings" }, Child = consequences });
        body.Children.Add(new TextBlock
        {
            Text = $"{AvailableUndoCount:N0} unused Undo record{(AvailableUndoCount == 1 ? "" : "s")}; {ReportCount:N0} operation{(ReportCount == 1 ? "" : "s")} with retained results or problems. " +
                "Removing these rows also removes their reports and unused Undo steps. It does not change files.",
            TextWrapping = TextWrapping.Wrap
        });
        if (ActiveUndoCount > 0)
            body.Children.Add(new TextBlock
            {
                Text = $"{ActiveUndoCount:N0} Undo attempt{(ActiveUndoCount == 1 ? " is" : "s are")} being reviewed or run. " +
                    "Removing the original row does not cancel active Undo work; its result remains in Operations.",
                TextWrapping = TextWrapping.Wrap
            });
        body.Children.Add(new TextBlock
        {
            Text = $"History is kept only for this session. LanteZo is configured to keep {Math.Max(0, main.Services.Jobs.KeepFinished):N0} finished operations; older records retire as new work is submitted. " +
                "Copy or save a report you need before clearing it or closing LanteZo.",
            TextWrapping = TextWrapping.Wrap
        });
        var list = new ListBox
        {
            ItemsSource = Jobs.Select(Describe).ToArray(),
            MinHeight = 80,
            MaxHeight = 230,
            ItemTemplate = DialogLayout.WrappingListText
        };
        AutomationProperties.SetName(list, "Finished operations and records to remove");
        AutomationProperties.SetHelpText(list, operationImpact);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        body.Children.Add(list);
        // Keep history returns false and is both default and cancel, so Enter or Escape keeps the
        // history; only the danger button returns true.
        var result = await main.Dialogs.ShowCustomAsync(
            "Remove operation history",
            body,
            new[]
            {
                new DialogButton("Keep history", false, IsDefault: true, IsCancel: true) { HelpText = operationImpact },
                new DialogButton(action, true, IsDanger: true)
            },
            initialFocusTarget: list,
            isOpenMotion: true,
            behavior: new DialogBehavior { SizeKey = "operations.remove-history" });
        // Any result other than boolean true, including a null or non-boolean result, counts as
        // declined.
        return result is bool value && value;
    }

    /// <summary>
    /// Builds one list row from the safe title and the matching statuses joined by "; ", or
    /// "finished" when none apply; a job with unused Undo and failed items reads "Title — unused
    /// Undo available; report or problem details".
    /// </summary>
    private static string Describe(Job job)
    {
        var statuses = new List<string>();
        if (job.CanUndo)
            statuses.Add("unused Undo available");
        if (job.UndoState is UndoAttemptState.Admitted or UndoAttemptState.Running)
            statuses.Add("Undo in progress");
        if (HasReviewableReport(job))
            statuses.Add("report or problem details");
        return Formatters.SafeName(job.Title) + " — " + (statuses.Count == 0 ? "finished" : string.Join("; ", statuses));
    }
}

/// <summary>Explains one job issue exactly. Local exact paths may be revealed; remote/archive paths are copied, never opened as local shell targets.</summary>
internal static class OperationIssueDialog
{
    /// <summary>
    /// Fields the issue leaves null show fallback wording instead of being omitted, while path
    /// rows, the archive member and the error class appear only when present; the returned task is
    /// the dialog service's task.
    /// </summary>
    internal static Task ShowAsync(MainViewModel main, Job job, JobIssue issue)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock
        {
            Text = $"{issue.Severity} · {issue.Outcome}",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // When the issue names no requested action, the job's kind is shown instead.
        raw("Requested action", issue.RequestedAction ?? job.Kind.ToString());
        raw("Committed effect", issue.CommittedEffect ?? "Not established by this issue; inspect the outcome and reason.");
        raw("Source disposition", issue.SourceDisposition ?? "Not established by this issue.");
        raw("Target disposition", issue.TargetDisposition ?? "Not established by this issue.");
        raw("Certainty", issue.Certainty ?? "No further certainty is claimed by this issue.");
        if (issue.SourcePath is string source)
        {
            raw("Source location", LocationKind(issue.SourceIsLocal));
            exact("Source path", source, issue.SourceIsLocal, isPath: true);
        }
        if (issue.TargetPath is string target)
        {
            raw("Target location", LocationKind(issue.TargetIsLocal));
            exact("Target path", target, issue.TargetIsLocal, isPath: true);
        }
        // When a source or target path exists, the issue path gets its own row only if it differs
        // from both, so the same path is not listed twice.
        if (issue.Path.Length > 0 && (issue.SourcePath is not null || issue.TargetPath is not null) &&
            issue.Path != issue.SourcePath && issue.Path != issue.TargetPath)
            exact("Issue path", issue.Path, false, isPath: true);
        // With neither a source nor a target path, a non-empty issue path is the only path row;
        // passing false means it never gets a reveal button.
        if (issue.SourcePath is null && issue.TargetPath is null && issue.Path.Length > 0)
            exact("Issue path", issue.Path, false, isPath: true);
        // The member of the archive at the issue path that the issue is about (a damaged member a test found).
        if (issue.ArchiveMemberPath is { Length: > 0 } member)
            exact("Archive member", member, false, isPath: true);
        exact("Reason", issue.Message, false, isPath: false);
        if (issue.Cause is not null)
            raw("Error class", issue.Cause);
        return main.Dialogs.ShowCustomAsync(
            "Operation issue details",
            body,
            new[] { new DialogButton("Close", "close", IsDefault: true, IsCancel: true) },
            isOpenMotion: true,
            behavior: new DialogBehavior { SizeKey = "operations.issue-details" });

        // Shows only the escaped form of the value; there is no copy button for these lines.
        void raw(string label, string value) => body.Children.Add(OverlayDialogService.ReviewLine(label + ": " + Formatters.SafeName(value)));

        // Inside this helper, raw is the string parameter and shadows the raw line helper. The
        // text box shows the escaped value, but the copy button puts the unescaped raw string on
        // the clipboard.
        void exact(string label, string raw, bool? local, bool isPath = true)
        {
            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 4 };
            actions.Children.Add(new TextBlock
            {
                Text = label + " (hidden characters escaped):",
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            var copy = new Button { Content = isPath ? "Copy exact " + label.ToLowerInvariant() : "Copy exact reason" };
            copy.Click += async (_, _) =>
            {
                // Clipboard failures become error notices, but the exception filter lets
                // OutOfMemoryException propagate.
                try
                {
                    var clipboard = main.View.Clipboard;
                    // When the view exposes no clipboard, an error notice replaces the copy.
                    if (clipboard is null)
                    {
                        main.Notify("The clipboard is not available.", true);
                        return;
                    }
                    await clipboard.SetTextAsync(raw);
                    main.Notify(label + " copied exactly.");
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    main.Notify("The text could not be copied: " + Formatters.SafeName(ex.Message), true);
                }
            };
            actions.Children.Add(copy);
            // A reveal button is added only when local is exactly true; false and null (not
            // established) get the copy button alone.
            if (local == true && isPath)
            {
                Func<bool>? availability = null;
                var reveal = new Button { Content = "Reveal locally" };
                reveal.Click += async delegate
                {
                    try
                    {
                        // The check is created on the first click and reused. It requires a fully
                        // qualified path that currently exists as a file or a directory, and it
                        // runs through Task.Run so the file system is not queried on the UI
                        // thread.
                        availability ??= () => Path.IsPathFullyQualified(raw) && (File.Exists(raw) || Directory.Exists(raw));
                        if (!await Task.Run(availability))
                        {
                            main.Notify("That local item is no longer available. Copy its exact path to inspect it elsewhere.", true);
                            return;
                        }
                        // Reached only after the availability check passed; exceptions from the
                        // shell service are reported as an error notice.
                        main.Services.Shell.Reveal(raw);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        main.Notify("The local item could not be revealed: " + Formatters.SafeName(ex.Message), true);
                    }
                };
                actions.Children.Add(reveal);
            }
            body.Children.Add(actions);
            var exactText = new TextBox
            {
                Text = Formatters.SafeName(raw),
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                MinWidth = 300,
                MaxHeight = isPath ? 100 : 160
            };
            AutomationProperties.SetName(exactText, label + " with hidden characters escaped");
            body.Children.Add(exactText);
        }
    }

    /// <summary>
    /// Maps the three-valued flag: true means local, false means a non-local provider, and null
    /// means the issue does not say.
    /// </summary>
    private static string LocationKind(bool? local) => local is true
        ? "Local filesystem"
        : local is false
            ? "Non-local provider"
            : "Not established by this issue";
}

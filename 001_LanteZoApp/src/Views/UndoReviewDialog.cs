/*
 * Builds and shows the confirmation dialog that comes before an undo plan runs, and reports
 * whether the user chose to run it. The dialog lists the plan's inverse steps in reverse of their
 * stored order, with a statement of what Undo does and does not promise. When some recorded
 * effects have no inverse, it adds a second list and a note on how many were counted beyond those
 * listed.
 */
using System;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;

namespace LanteZo.App.Views;

internal static class UndoReviewDialog
{
    /// <summary>
    /// Renders each action string through OverlayDialogService.ReviewLine.
    /// </summary>
    private static readonly IDataTemplate ActionText = new FuncDataTemplate<string>((text, _) => OverlayDialogService.ReviewLine(text));

    /// <summary>
    /// The step count uses N0, so it gets culture-specific digit grouping, e.g. 1234 shows as 1,234
    /// in English cultures.
    /// </summary>
    internal static string Explanation(UndoPlan plan)
    {
        return $"{plan.Steps.Count:N0} recorded inverse actions. Changed files and occupied original names are kept and reported; nothing is overwritten to make Undo succeed. "
            + "Moving a folder back moves its current contents; no recursive unchanged-content snapshot is promised. Created empty items are removed only while their individual safety checks still pass. This is one attempt. Completed, kept, failed, and unattempted actions remain in its report; they are not automatically retried.";
    }

    public static async System.Threading.Tasks.Task<bool> ShowAsync(MainViewModel vm, UndoPlan plan, bool mostRecentUndoable, bool newerOperationsExist)
    {
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock { Text = Formatters.SafeName(plan.OriginalTitle), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (newerOperationsExist) content.Children.Add(new TextBlock { Text = "This is the most recent undoable operation. More recent finished operations are not covered by this Undo.", TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = Explanation(plan), TextWrapping = TextWrapping.Wrap });
        // Math.Max keeps a negative KeepFinished setting from being shown as a negative limit.
        content.Children.Add(new TextBlock { Text = $"The complete report is kept in Operations for this session, within its history limit of {Math.Max(0, vm.Services.Jobs.KeepFinished):N0} finished operations. "
            + "Use Copy all in the report before clearing its operation or closing LanteZo.", TextWrapping = TextWrapping.Wrap });
        var actions = new ListBox
        {
            ItemsSource = plan.Steps.Reverse().Select(s => Formatters.SafeName(UndoActions.Describe(s))).ToArray(),
            ItemTemplate = ActionText,
            MinHeight = 100, MaxHeight = 260, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(actions, "Recorded Undo actions, with full affected paths");
        // Turning off horizontal scrolling makes long paths wrap inside the list instead of
        // scrolling sideways.
        ScrollViewer.SetHorizontalScrollBarVisibility(actions, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        content.Children.Add(actions);
        // The irreversible-effects section appears only when the plan counts at least one such
        // effect.
        if (plan.RemainderCount > 0)
        {
            content.Children.Add(new TextBlock { Text = $"Undo reverses only the actions above. {plan.RemainderCount:N0} other recorded effects have no inverse; overwritten destination contents cannot be restored.", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold });
            var remainder = new ListBox
            {
                ItemsSource = plan.Remainder.Select(r => Formatters.SafeName(r.Path + ": " + r.Reason)).ToArray(),
                MaxHeight = 140,
                ItemTemplate = DialogLayout.WrappingListText
            };
            AutomationProperties.SetName(remainder, "Effects that Undo cannot reverse");
            ScrollViewer.SetHorizontalScrollBarVisibility(remainder, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
            content.Children.Add(remainder);
            // Remainder can hold fewer entries than RemainderCount; e.g. a count of 250 with 100
            // listed reads "The first 100 … 150 additional effects are counted."
            if (plan.RemainderCount > plan.Remainder.Count) content.Children.Add(new TextBlock { Text = $"The first {plan.Remainder.Count:N0} irreversible effects are listed; {plan.RemainderCount - plan.Remainder.Count:N0} additional effects are counted.", TextWrapping = TextWrapping.Wrap });
        }
        // The title depends on mostRecentUndoable. The Cancel button carries false and the run
        // button carries true.
        object? choice = await vm.Dialogs.ShowCustomAsync(mostRecentUndoable ? "Review most recent undoable operation" : "Review Undo", content,
            new[] { new DialogButton("Cancel", false, true, true), new DialogButton("Run these inverse actions", true, false, false, true) }, actions, null, null, true,
            behavior: new DialogBehavior { SizeKey = "undo.review" });
        // Only the boolean true confirms; a null result or any other value counts as a refusal.
        return choice is true;
    }
}

using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls;
using LanteZo.App.ViewModels;
using LanteZo.Core;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    #region Analysis cleanup review

    private static partial class AnalysisCleanupReviewDialog
    {
        internal enum Outcome { Keep, ChooseCopy, ShowInResults }

        public static async Task<Outcome> ShowAsync(
            IDialogService dialogs,
            AnalysisVerb verb,
            ImmutableHashSet<ulong> paths,
            ImmutableArray<RootBinding> roots,
            bool basket,
            AnalysisOrigin origin,
            AnalysisTaint taint,
            AnalysisPhase phase,
            AnalysisFreshness freshness,
            bool hasRuntimeContext,
            SessionIdentity identity,
            string selection,
            NamespaceCoverage coverage,
            string? copyRefusal,
            string? resultsRefusal,
            Func<ulong, CancellationToken, Task<AnalysisPathMetadata?>> findPath,
            Func<ulong, CancellationToken, Task<AnalysisPathMetadata?>> readPath,
            Func<AnalysisPathMetadata, CancellationToken, Task<AnalysisCleanupReviewEvidence>> readEvidence,
            Func<CancellationToken, Task<AnalysisSelectionVisibility>> classify,
            Func<CancellationToken, Task<AnalysisCleanupTotals>> summarize,
            CancellationToken lifetime)
        {
            // Sorted so paging and detail lookups see the same order each time the dialog opens
            // for the same set.
            var ids = paths.Order().ToArray();
            var locations = roots.ToDictionary(location => location.Id, StringComparer.Ordinal);
            var capabilities = new AnalysisCapabilities();
            var choices = new[]
            {
                new ActionChoice(AnalysisVerb.Recycle, "Recycle / Trash", "Recycle included entries",
                    "Files moved to Trash on the same volume may still occupy space there. Recovery and free-space gain are separate."),
                new ActionChoice(AnalysisVerb.Delete, "Permanent deletion", "Permanently delete included entries",
                    "Permanent deletion can release storage after open handles close. Other links, shared blocks and snapshots can retain it."),
                new ActionChoice(AnalysisVerb.Copy, "Copy to a new destination", "Copy included entries",
                    "Copying needs space at the destination and keeps the source data in place."),
                new ActionChoice(AnalysisVerb.Move, "Move to a new destination", "Move included entries",
                    "Moving within a filesystem usually keeps the data there. Moving across filesystems needs destination space, and source space depends on the outcome.")
            };
            int initialChoice = Array.FindIndex(choices, choice => choice.Verb == verb);
            // Outside the basket, Recycle also offers permanent deletion and any other verb is
            // offered alone. In both of those cases the intended choice is first, so index 0
            // selects it. The box is hidden when only one choice remains.
            var offeredChoices = basket
                ? choices
                : verb == AnalysisVerb.Recycle ? choices[..2] : new[] { choices[initialChoice] };
            var action = new ComboBox { ItemsSource = offeredChoices, SelectedIndex = basket ? initialChoice : 0,
                IsVisible = offeredChoices.Length > 1 };
            AutomationProperties.SetName(action, "Cleanup action");
            var availability = Text("", secondary: true);
            var spaceEffect = ReadingLabel("Text", FontWeight.Normal);
            var measuredText = ReadingLabel("Secondary", FontWeight.Normal);
            measuredText.Text = "Expected free-space gain is unknown.";
            var actionStatus = new ReadingStatus(availability);
            var confirm = new DialogButtonPresentation(new DialogButtonSnapshot(
                choices[initialChoice].Confirmation));
            // Checked in order: a recorded or tainted source, then an unfinished or stale phase,
            // then a missing runtime context. The text is empty only when all three pass.
            var binding = origin != AnalysisOrigin.LiveNtfs || taint != AnalysisTaint.Ordinary
                ? "This review uses recorded observations. A fresh, ordinary live source is required for file actions."
                : phase != AnalysisPhase.Complete || freshness != AnalysisFreshness.Fresh
                    ? "The observation is unfinished or may be stale. File actions require a fresh, finished live analysis."
                    : hasRuntimeContext ? ""
                    : "This result has no current source binding for file actions.";
            // A new verb can differ in what it may do, so the earlier status and capabilities are
            // dropped and the count is taken again.
            action.SelectionChanged += (_, _) =>
            {
                var selected = (ActionChoice)action.SelectedItem!;
                spaceEffect.Text = selected.Effect;
                confirm.Snapshot = new(selected.Confirmation);
                SetChoiceStatus("");
                capabilities = new();
                InvalidateCount();
            };
            UpdateChoice();
            var pageLabel = Text("", secondary: true);
            var visibility = Text("Checking selection against the displayed scope and filters…", secondary: true);
            var selectionTotals = MeasureLabel();
            selectionTotals.Text = "Measuring the selected observations…";
            var measuredDetails = ReadingLabel("Secondary", FontWeight.Normal);
            measuredDetails.IsVisible = false;
            AutomationProperties.SetLiveSetting(selectionTotals, AutomationLiveSetting.Polite);
            AutomationProperties.SetAutomationId(selectionTotals, "Recorded cleanup selection totals");
            var allocationDetails = ReadingLabel("Secondary", FontWeight.Normal);
            var list = new ListBox { MaxHeight = 248, ItemTemplate = DialogLayout.WrappingListText };
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            AutomationProperties.SetName(list, "Cleanup review entries");
            var previous = new Button { Content = "Previous review entries", IsEnabled = false };
            var next = new Button { Content = "Next review entries", IsEnabled = false };
            var inspect = new Button { Content = "Inspect recorded entry", IsEnabled = false };
            var pager = new WrapPanel { ItemSpacing = 8, LineSpacing = 6, Children = { previous, next, inspect } };
            // Paging buttons appear only when the ids span more than one page.
            previous.IsVisible = next.IsVisible = ids.Length > PageSize;
            var details = Text("", secondary: true);
            AutomationProperties.SetAutomationId(details, "Recorded cleanup entry details");
            var technical = new Expander
            {
                Header = "Measurement and entry details",
                Content = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        Text($"{OriginLabel(origin)} · revision {identity.Revision:N0} · observed {identity.ObservedUtc.ToLocalTime():g}", secondary: false),
                        allocationDetails,
                        details
                    }
                }
            };
            var selectionCount = ReadingLabel("Secondary", FontWeight.Normal);
            selectionCount.Text = $"{selection} · {ids.Length:N0} {(ids.Length == 1 ? "path" : "paths")}";
            var overview = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    selectionCount,
                    selectionTotals,
                    measuredDetails,
                    visibility
                }
            };
            // Anything short of exact coverage gets a warning, because the list then holds the
            // requested references rather than a complete set.
            if (coverage != NamespaceCoverage.Exact)
            {
                var message = new ReadingStatus(Text(
                    "Coverage is partial. The list shows the requested references.", secondary: false));
                message.SetWarning(true);
                overview.Children.Add(message);
            }
            var content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    ReadingSurface(overview, new Thickness(8, 5), new Thickness(2, 0, 0, 0), "Accent"),
                    action,
                    ReadingSurface(new StackPanel { Spacing = 5, Children = { actionStatus, spaceEffect, measuredText } },
                        new Thickness(8, 5), new Thickness(0, 1, 0, 0), "Divider"),
                    pageLabel, list, pager, technical
                }
            };
            var closer = new DialogCloser();
            // Work started by the dialog stops when the dialog closes or when the owner's lifetime
            // ends, whichever comes first.
            using var dialogClosing = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            // Ending the lifetime closes the dialog as Keep. If the lifetime is already cancelled,
            // this runs at once and the next line throws before anything is shown.
            using var dialogAbandoned = lifetime.Register(() => closer.Close(Outcome.Keep));
            var token = dialogClosing.Token;
            token.ThrowIfCancellationRequested();
            int offset = 0;
            bool readingPage = false, readingDetails = false;
            var pageWork = Task.CompletedTask;
            var detailWork = Task.CompletedTask;
            Exception? unconfirmed = null;
            previous.Click += (_, _) => ShowPage(offset - PageSize);
            next.Click += (_, _) => ShowPage(offset + PageSize);
            inspect.Click += (_, _) =>
                ShowDetails(list.SelectedIndex >= 0 ? list.SelectedIndex : offset, announce: true);
            list.SelectionChanged += (_, _) =>
            {
                var selected = list.SelectedIndex;
                // Inspect stays off while a page is loading, so details are not read for rows that
                // are being replaced.
                inspect.IsEnabled = selected >= 0 && !readingPage;
                if (selected >= 0) ShowDetails(selected);
            };
            // The Show in results button is offered only when nothing refuses it. Cancel returns
            // false and confirm returns true.
            var buttons = resultsRefusal is null
                ? new[]
                {
                    new DialogButton("Cancel / Keep files", false, true, true, false),
                    new DialogButton(ShowInResultsCaption, Outcome.ShowInResults, false, false, false),
                    new DialogButton(choices[initialChoice].Confirmation, true, false, false, false)
                        { Presentation = confirm, IsAvailable = CanConfirm }
                }
                : new[]
                {
                    new DialogButton("Cancel / Keep files", false, true, true, false),
                    new DialogButton(choices[initialChoice].Confirmation, true, false, false, false)
                        { Presentation = confirm, IsAvailable = CanConfirm }
                };
            var shown = dialogs.ShowCustomAsync(
                verb == AnalysisVerb.Copy ? "Review copy" : verb == AnalysisVerb.Move ? "Review move" : "Review cleanup",
                content, buttons, null, null, closer, true, null,
                new DialogBehavior { SizeKey = "analysis.cleanup-review" });
            // The first page is requested only after the dialog task exists, so the closer and the
            // token are already in place.
            pageWork = ShowPage(0);
            var pageUpdates = UpdatePageControlsAsync();
            var detailWarmups = WarmDetailsAsync();
            object? result;
            try
            {
                result = await shown;
            }
            finally
            {
                // Runs even when the dialog task fails. The background reads are cancelled and
                // awaited so that none of them touches these controls after this method returns.
                dialogClosing.Cancel();
                var workers = new[] { pageWork, detailWork, pageUpdates, detailWarmups };
                await Task.WhenAll(workers);
            }
            // A failure recorded by the background work outranks whatever button was pressed.
            if (unconfirmed is { } unconfirmedFailure) throw unconfirmedFailure;
            // An ended lifetime always yields Keep, even if the dialog closed with another result.
            if (lifetime.IsCancellationRequested) return Outcome.Keep;
            if (result is Outcome.ShowInResults) return Outcome.ShowInResults;
            // Confirmation is checked again at close, because capabilities can change after the
            // button was shown.
            return result is true && CanConfirm() ? Outcome.ChooseCopy : Outcome.Keep;
        }
    }

    #endregion

    /// <summary>
    /// Remembers which control inside the owner had focus when a command started, and returns focus
    /// to it when the command ends.
    /// </summary>
    private sealed class CommandFocus(Control owner)
    {
        private Control? _invoker;

        internal void Busy(bool busy)
        {
            var top = TopLevel.GetTopLevel(owner);
            if (busy)
            {
                // Only a focused control inside the owner is remembered. Focus elsewhere is left
                // alone when the command ends.
                _invoker = top?.FocusManager?.GetFocusedElement() as Control is { } current
                    && owner.IsVisualAncestorOf(current) ? current : null;
                return;
            }
            // Clearing the slot means a second Busy(false) restores nothing.
            var invoker = Interlocked.Exchange(ref _invoker, null);
            if (invoker is null) return;
            // Posted at Input priority so the state changes that end the busy period are applied
            // first.
            Dispatcher.UIThread.Post(() =>
            {
                var focused = top?.FocusManager?.GetFocusedElement();
                // Focus is taken back only if it has fallen to nothing, to a tab, or to the window
                // itself. A control the user has moved to keeps its focus.
                var idle = focused is null or TabItem or TabControl || ReferenceEquals(focused, top);
                if (idle && invoker.IsEffectivelyVisible && invoker.IsEffectivelyEnabled
                    && TopLevel.GetTopLevel(invoker) is not null)
                    invoker.Focus(NavigationMethod.Tab);
            }, DispatcherPriority.Input);
        }
    }
}

/*
 * Builds a modal review of selected analysis paths before a recycle, delete, copy or move, and
 * puts keyboard focus back after a command finishes. ShowAsync builds the controls and opens the
 * dialog through the dialog service. It then starts page loading, detail warm-up and selection
 * measuring as background tasks, which all watch one token that is cancelled when the dialog
 * closes. These tasks share local state: the shown page offset, busy flags that stop page and
 * detail reads from overlapping, the capabilities object and any unconfirmed-close failure. Once
 * the dialog returns and every worker has ended, that failure is rethrown or the reply is mapped
 * to an outcome, with confirmation checked again at that moment. CommandFocus records the focused
 * control inside its owner when work starts and gives focus back when the work ends.
 */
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
        /// <summary>
        /// Keep covers cancel, the end of the lifetime and any confirm that no longer passes
        /// CanConfirm. ShowInResults comes only from its own button. ChooseCopy is returned only
        /// for a confirmed reply that still passes CanConfirm when the dialog closes.
        /// </summary>
        internal enum Outcome { Keep, ChooseCopy, ShowInResults }

        /// <summary>
        /// The paths may come in any order, and roots map an entry's RootId to a location label.
        /// The delegates are called only from the background tasks, always with the dialog token.
        /// Ending lifetime both cancels that work and closes the dialog as Keep.
        /// </summary>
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
            // Sorting fixes the page order, so a given offset reads the same ids each time its
            // page is loaded.
            var ids = paths.Order().ToArray();
            // Ordinal keys; ToDictionary throws if two roots share an Id.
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
            // A basket review names no single verb and starts at the first choice.
            int initialChoice = Math.Max(0, Array.FindIndex(choices, choice => choice.Verb == verb));
            // Worked cases: a basket offers all four rows. Recycle outside a basket offers Recycle
            // and Permanent deletion. Any other verb offers only its own row, so Move gives just
            // choices[3].
            var offeredChoices = basket
                ? choices
                : verb == AnalysisVerb.Recycle ? choices[..2] : new[] { choices[initialChoice] };
            // In a basket the box starts on the verb's row. Otherwise offered row 0 is already the
            // verb's row, since Recycle is the first of its pair. With a single choice the box is
            // hidden.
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
            // An empty string means file actions may go ahead; otherwise the first failing check
            // gives the reason. The checks run in order: source and taint, then phase and
            // freshness, then runtime context. Example: a live, ordinary but stale analysis gets
            // the second message whatever hasRuntimeContext is.
            var binding = origin != AnalysisOrigin.LiveNtfs || taint != AnalysisTaint.Ordinary
                ? "This review uses recorded observations. A fresh, ordinary live source is required for file actions."
                : phase != AnalysisPhase.Complete || freshness != AnalysisFreshness.Fresh
                    ? "The observation is unfinished or may be stale. File actions require a fresh, finished live analysis."
                    : hasRuntimeContext ? ""
                    : "This result has no current source binding for file actions.";
            // Choosing another action resets capabilities to defaults and clears the status line.
            // It also relabels the confirm button through confirm, then lets InvalidateCount
            // rebuild the gain text and the availability line.
            action.SelectionChanged += (_, _) =>
            {
                var selected = (ActionChoice)action.SelectedItem!;
                spaceEffect.Text = selected.SpaceEffect;
                confirm.Update(new(selected.Confirmation));
                SetChoiceStatus("");
                capabilities = new();
                InvalidateCount();
            };
            // The handler above only sees later changes, so the initial choice's texts are filled
            // here.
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
            // The paging buttons show only when the ids don't fit on one page.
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
            // Example: one id reads "… · 1 path", twelve read "… · 12 paths".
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
            // With any coverage other than Exact, a warning explains that the list shows the
            // requested references.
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
            // Background failures and the end of the lifetime use the closer to end the dialog
            // from outside its buttons.
            var closer = new DialogCloser();
            // The linked source also follows lifetime, and it is cancelled after the dialog
            // returns so that every worker stops.
            using var dialogClosing = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            // If the lifetime ends, the dialog closes as Keep; the registration is disposed when
            // the method returns.
            using var dialogAbandoned = lifetime.Register(() => closer.Close(Outcome.Keep));
            var token = dialogClosing.Token;
            // If the lifetime has already ended, this throws before any dialog appears.
            token.ThrowIfCancellationRequested();
            int offset = 0;
            bool readingPage = false, readingDetails = false;
            var pageWork = Task.CompletedTask;
            var detailWork = Task.CompletedTask;
            Exception? unconfirmed = null;
            previous.Click += (_, _) => ShowPage(offset - PageSize);
            next.Click += (_, _) => ShowPage(offset + PageSize);
            // With no row selected, offset is passed, and ShowDetails maps it to the first row of
            // the shown page.
            inspect.Click += (_, _) =>
                ShowDetails(list.SelectedIndex >= 0 ? list.SelectedIndex : offset, announce: true);
            list.SelectionChanged += (_, _) =>
            {
                var selected = list.SelectedIndex;
                // Inspect stays disabled while a page is being read, even if a row is selected.
                inspect.IsEnabled = selected >= 0 && !readingPage;
                if (selected >= 0) ShowDetails(selected);
            };
            // When results are refused, the Show in results button is left out. In both sets the
            // confirm button takes its label from confirm and its availability from CanConfirm.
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
            // A basket whose verb is Recycle or Delete gets the "Review cleanup" title.
            var shown = dialogs.ShowCustomAsync(
                verb == AnalysisVerb.Copy ? "Review copy" : verb == AnalysisVerb.Move ? "Review move" : "Review cleanup",
                content, buttons, null, null, closer, true, null,
                new DialogBehavior { SizeKey = "analysis.cleanup-review" });
            // Workers start only after the dialog is requested. Each one handles its expected
            // failures through Failed.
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
                // Cancelling first lets each worker stop at its next token check. Waiting on them
                // all means no worker touches the controls or unconfirmed after this returns. A
                // worker failure that Failed didn't absorb is rethrown by this await.
                dialogClosing.Cancel();
                var workers = new[] { pageWork, detailWork, pageUpdates, detailWarmups };
                await Task.WhenAll(workers);
            }
            // An unconfirmed close outranks any reply, a confirm included.
            if (unconfirmed is { } unconfirmedFailure) throw unconfirmedFailure;
            // An ended lifetime yields Keep even when the user confirmed.
            if (lifetime.IsCancellationRequested) return Outcome.Keep;
            if (result is Outcome.ShowInResults) return Outcome.ShowInResults;
            // The confirm is checked again here, since page reads or capability changes may have
            // made it unavailable.
            return result is true && CanConfirm() ? Outcome.ChooseCopy : Outcome.Keep;

            ActionChoice Chosen() => (ActionChoice)action.SelectedItem!;

            // The availability line: empty when the chosen action may proceed, otherwise why not.
            void SetChoiceStatus(string text)
            {
                // An empty text hides the line and clears the warning style.
                availability.Text = text;
                availability.IsVisible = text.Length != 0;
                actionStatus.SetWarning(text.Length != 0);
            }

            // Shows what the chosen action does to space and whether this review allows it.
            void UpdateChoice()
            {
                var chosen = Chosen();
                spaceEffect.Text = chosen.SpaceEffect;
                var capability = capabilities.For(chosen.Verb);
                // Priority: the binding message first, then the capability's reason, then a copy
                // refusal that applies only to Copy.
                SetChoiceStatus(binding.Length != 0 ? binding
                    : !capability.Enabled ? capability.Reason
                    : chosen.Verb == AnalysisVerb.Copy && copyRefusal is not null ? copyRefusal : "");
            }

            // What the chosen action could free is counted again for its own capabilities.
            void InvalidateCount()
            {
                var capability = capabilities.For(Chosen().Verb);
                // The gain text is only conditional when the action is enabled and the binding is
                // live; in every other case it stays unknown.
                measuredText.Text = capability.Enabled && binding.Length == 0
                    ? "Expected free-space gain depends on the outcome of each entry."
                    : "Expected free-space gain is unknown.";
                UpdateChoice();
            }

            // Confirmation needs a fresh live binding, an action this source allows and no page
            // being read; a copy also needs no copy refusal.
            bool CanConfirm()
            {
                var chosen = Chosen();
                // This runs each time the button's availability is asked for and once more when
                // the dialog closes.
                return binding.Length == 0 && !readingPage && capabilities.For(chosen.Verb).Enabled
                    && (chosen.Verb != AnalysisVerb.Copy || copyRefusal is null);
            }

            // The recorded path of an entry, from its location's top down; "…" past 256 levels.
            async Task<string> LocationAsync(AnalysisPathMetadata path)
            {
                // Names are pushed leaf first and the stack enumerates last pushed first. So entry
                // c under b under a reads "a/b/c", and a ParentId of 0 ends the walk.
                var parts = new Stack<string>();
                var current = path;
                for (int depth = 0; current is not null; depth++)
                {
                    // After 257 names, "…" goes on top, so a deeper chain shows as a cut-off path.
                    if (depth > 256) { parts.Push("…"); break; }
                    parts.Push(current.Name);
                    current = current.ParentId == 0 ? null : await readPath(current.ParentId, token);
                }
                return AnalysisNames.Display(string.Join('/', parts), 1024, false);
            }

            // A failure of background work: an unconfirmed close is kept for the caller and ends
            // the dialog; anything else expected is shown beside what failed.
            bool Failed(Exception error, TextBlock target)
            {
                // Cancellation by the dialog token counts as handled and shows nothing. Other
                // cancellations go on to the expected-error check.
                if (error is OperationCanceledException && token.IsCancellationRequested) return true;
                if (AnalysisCloseUnconfirmedException.IsPresent(error))
                {
                    // Only the first unconfirmed failure is kept, and the dialog ends as Keep.
                    unconfirmed ??= error;
                    closer.Close(Outcome.Keep);
                    return true;
                }
                // Returning false lets the exception through the catch filter, so the worker
                // faults and its error is rethrown when the workers are awaited.
                if (!IndexedExpectedError(error)) return false;
                target.Text = "Unavailable: " + AnalysisNames.Display(error.Message, 320, false);
                return true;
            }

            // Loads the page of review entries that starts at the given position.
            Task ShowPage(int start)
            {
                // A request made during a read, or before 0, or past the last id, returns the
                // running task. With no ids, start 0 still loads, so the label says there is
                // nothing to review.
                if (readingPage || start < 0 || (start >= ids.Length && ids.Length != 0)) return pageWork;
                return pageWork = LoadPageAsync(start);
            }

            async Task LoadPageAsync(int start)
            {
                readingPage = true;
                previous.IsEnabled = next.IsEnabled = inspect.IsEnabled = false;
                pageLabel.Text = "Reading review entries…";
                try
                {
                    var entries = new List<Entry>();
                    // Ids are looked up one at a time, with a token check before each.
                    foreach (var id in ids.Skip(start).Take(PageSize))
                    {
                        token.ThrowIfCancellationRequested();
                        var path = await findPath(id, token);
                        // An id with no metadata gets a placeholder row. Otherwise the row shows
                        // name, kind and, when the root is bound, its location.
                        entries.Add(new Entry(id, path, path is null
                            ? $"Entry {id:N0} · not shown in this captured view"
                            : AnalysisNames.DisplayName(new AnalysisNode(path.Id, path.RootId, path.ParentId, path.Name, path.Kind), 256)
                                + " · " + DescribeKind(path.Kind)
                                + (locations.TryGetValue(path.RootId, out var root) ? " · " + AnalysisRecipeDialog.LocationLabel(root) : "")));
                    }
                    // The offset and the list change only after the whole page is read, so a
                    // cancelled or failed read keeps the previous page.
                    token.ThrowIfCancellationRequested();
                    offset = start;
                    list.ItemsSource = entries;
                    pageLabel.Text = ids.Length == 0 ? "No entries to review."
                        : $"Review entries {start + 1:N0}–{start + entries.Count:N0} of {ids.Length:N0}";
                }
                catch (Exception error) when (Failed(error, pageLabel)) { }
                finally
                {
                    readingPage = false;
                    // Buttons are set from the kept offset. Example: with offset 0, next is
                    // enabled only when there are more than PageSize ids.
                    previous.IsEnabled = offset > 0;
                    next.IsEnabled = offset + PageSize < ids.Length;
                    inspect.IsEnabled = list.ItemCount > 0;
                }
            }

            // Shows the recorded details of a review entry: a row of the shown page, or the first
            // row when a position past the page is given.
            void ShowDetails(int index, bool announce = false)
            {
                // Only one detail read runs at a time; requests made during it are dropped.
                if (readingDetails || list.ItemCount == 0) return;
                // An index inside the page is used as the row. A larger one is taken as an
                // absolute position: offset 50 on a 20-row page gives index 50, then 50−50=0, then
                // row 0.
                int row = index < list.ItemCount ? index : Math.Clamp(index - offset, 0, list.ItemCount - 1);
                if (list.Items[row] is not Entry entry) return;
                detailWork = LoadDetailsAsync(entry, announce);
            }

            async Task LoadDetailsAsync(Entry entry, bool announce)
            {
                readingDetails = true;
                details.Text = "Reading the recorded entry…";
                try
                {
                    // Rows built from findPath already carry metadata; only placeholder rows try
                    // readPath.
                    var path = entry.Path ?? await readPath(entry.Id, token);
                    token.ThrowIfCancellationRequested();
                    // An entry counts as absent when it has no metadata or its root isn't among
                    // the bindings.
                    if (path is null || !locations.TryGetValue(path.RootId, out var root))
                    {
                        details.Text = $"Entry {entry.Id:N0} is absent from this captured revision.";
                        allocationDetails.Text = "";
                    }
                    else
                    {
                        var evidence = await readEvidence(path, token);
                        var location = await LocationAsync(path);
                        token.ThrowIfCancellationRequested();
                        details.Text = DescribeEntry(path, root, location, evidence);
                        // The totals breakdown writes to this same text as well, so whichever
                        // finishes last is shown.
                        allocationDetails.Text = "Recorded allocation · " + DescribeAmount(
                            AnalysisAggregate.CompatibleAllocation(AnalysisAggregate.SelectComponents(evidence.Facts.ToArray())));
                    }
                    // Only an Inspect click opens the details section.
                    if (announce) technical.IsExpanded = true;
                }
                catch (Exception error) when (Failed(error, details)) { }
                finally { readingDetails = false; }
            }

            // Classifies the selection against the displayed scope and filters, then measures it;
            // each answer replaces its waiting text.
            async Task UpdatePageControlsAsync()
            {
                try
                {
                    // Classify and summarize sit in separate tries, so a handled failure of the
                    // first still lets the totals be measured.
                    var seen = await classify(token);
                    token.ThrowIfCancellationRequested();
                    // Example: "5 in the displayed scope · 2 hidden by the filter." Zero counts
                    // other than the scope are left out.
                    var parts = new List<string> { $"{seen.InScope:N0} in the displayed scope" };
                    if (seen.Elsewhere != 0) parts.Add($"{seen.Elsewhere:N0} elsewhere in this result");
                    if (seen.HiddenByFilter != 0) parts.Add($"{seen.HiddenByFilter:N0} hidden by the filter");
                    if (seen.Missing != 0) parts.Add($"{seen.Missing:N0} absent from this revision");
                    visibility.Text = string.Join(" · ", parts) + ".";
                }
                catch (Exception error) when (Failed(error, visibility)) { }
                try
                {
                    var totals = await summarize(token);
                    token.ThrowIfCancellationRequested();
                    var (summary, part, breakdown) = DescribeTotals(totals);
                    selectionTotals.Text = summary;
                    measuredDetails.Text = part;
                    measuredDetails.IsVisible = part.Length != 0;
                    // An empty breakdown leaves any entry allocation text in place.
                    if (breakdown.Length != 0) allocationDetails.Text = breakdown;
                }
                catch (Exception error) when (Failed(error, selectionTotals)) { }
            }

            // Reads the first entry's details once its page is in, so they are ready to inspect.
            async Task WarmDetailsAsync()
            {
                // pageWork is the first page load here, and its handled failure is reported in the
                // details text.
                try { await pageWork; } catch (Exception error) when (Failed(error, details)) { }
                if (token.IsCancellationRequested || list.ItemCount == 0) return;
                // If a detail read is already running, this request is dropped and the running
                // read is awaited instead.
                ShowDetails(0);
                await detailWork;
            }
        }
    }

    #endregion

    /// <summary>
    /// Used as a pair: Busy(true) before a command runs and Busy(false) after it ends.
    /// </summary>
    private sealed class CommandFocus(Control owner)
    {
        private Control? _invoker;

        internal void Busy(bool busy)
        {
            var top = TopLevel.GetTopLevel(owner);
            if (busy)
            {
                // A control is recorded only when focus is inside the owner; otherwise nothing
                // will be restored.
                _invoker = top?.FocusManager?.GetFocusedElement() as Control is { } current
                    && owner.IsVisualAncestorOf(current) ? current : null;
                return;
            }
            // Exchange hands the recorded control out once, so a repeated Busy(false) finds null
            // and does nothing.
            var invoker = Interlocked.Exchange(ref _invoker, null);
            if (invoker is null) return;
            // The restore runs later at Input priority, so its checks see focus as it is by then.
            Dispatcher.UIThread.Post(() =>
            {
                var focused = top?.FocusManager?.GetFocusedElement();
                // Focus is restored only when it has drifted to nothing, a tab or the top level
                // itself, and when the control is still visible, enabled and attached.
                var idle = focused is null or TabItem or TabControl || ReferenceEquals(focused, top);
                if (idle && invoker.IsEffectivelyVisible && invoker.IsEffectivelyEnabled
                    && TopLevel.GetTopLevel(invoker) is not null)
                    invoker.Focus(NavigationMethod.Tab);
            }, DispatcherPriority.Input);
        }
    }
}

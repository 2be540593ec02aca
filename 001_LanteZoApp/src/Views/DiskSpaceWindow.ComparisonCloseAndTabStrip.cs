/*
 * Builds parts of the disk-space window's analysis UI: a tab strip that replaces a TabControl's
 * template, keyboard-focus revealing inside a scrolling viewport, and a report-options form that
 * turns combo-box choices into ReportOptions. It also tears down indexed comparisons by closing
 * the view first and the comparison resources second, and reports any failure only after both
 * steps have run. Small helpers post dialog closes onto the UI thread and build deferred readers
 * for the cleanup panel and the primary preview. Selection and focus handlers defer their
 * scrolling to Loaded priority so it happens after layout has settled.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// Posts a close with result false onto the UI thread, so Publish can be called from any
    /// thread; the delegate is built on first use and reused for later calls.
    /// </summary>
    private sealed class UiClosePublication(DialogCloser closer)
    {
        private System.Action? publish;

        public void Publish()
        {
            Dispatcher.UIThread.Post(publish ??= () => closer.Close(false));
        }
    }

    /// <summary>
    /// Closes in two stages, and a failure in the first never skips the second: the view is
    /// disposed and its CloseCompletion awaited, then the five comparison resources are closed in
    /// one call. Each caught error is wrapped as AnalysisCloseUnconfirmedException and merged with
    /// any earlier failure, starting from unconfirmed, through PreserveCloseFailure. Whatever
    /// failure remains is rethrown at the end.
    /// </summary>
    private static async Task CloseComparisonAsync(
        Exception? unconfirmed,
        IndexedComparisonView? view,
        AnalysisIndexedComparison.Query query,
        AnalysisIndexedComparison result,
        AnalysisDatasetLease baseline,
        AnalysisDatasetLease comparison,
        AnalysisSavedIndexedComparison? saved)
    {
        var failure = unconfirmed;
        try
        {
            if (view is not null)
            {
                // Dispose starts the close, and awaiting CloseCompletion means the resources below
                // are closed only after the view's close has finished or failed.
                view.Dispose();
                await view.CloseCompletion;
            }
        }
        catch (Exception error)
        {
            failure = AnalysisViewWork.PreserveCloseFailure(failure, new AnalysisCloseUnconfirmedException(error));
        }

        try
        {
            // Runs even when the view failed to close, so the query, result, leases and saved
            // comparison still get their close call.
            await AnalysisIndexedComparison.CloseAsync([query, result, baseline, comparison, saved]);
        }
        catch (Exception error)
        {
            failure = AnalysisViewWork.PreserveCloseFailure(failure, new AnalysisCloseUnconfirmedException(error));
        }

        if (failure is not null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the stack trace of the original error
            // instead of starting a new one here.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Applies the given compact selector to descendants of a StackPanel with class analysisHeader,
    /// so its setters affect only controls inside analysis headers.
    /// </summary>
    private static Func<Selector, Selector> UnderAnalysisHeader(Func<Selector, Selector> compact)
        => s => compact(s.OfType<StackPanel>().Class("analysisHeader").Descendant());

    /// <summary>
    /// Builds the tree used as a TabControl's template: tab headers and strip commands share a top
    /// strip that scrolls vertically, and the selected content fills the rest. Template parts are
    /// registered in names so they can be found by name. It also hooks the tabs' layout and
    /// selection events to cap the strip's height and scroll the selected tab into view.
    /// </summary>
    private Control AdaptifyingTabStrip(Control header, TabControl tabs, Control[] stripCommands, INameScope names)
    {
        var itemsPresenter = new ItemsPresenter
        {
            Name = "PART_ItemsPresenter",
            Margin = new Thickness(0, 0, 0, 2),
            [!ItemsPresenter.ItemsPanelProperty] = new TemplateBinding(ItemsControl.ItemsPanelProperty),
        };
        names.Register(itemsPresenter.Name, itemsPresenter);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(4, 1, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Each command is detached from its current panel first because a control can have only
        // one parent; a command whose parent is not a Panel is added without detaching.
        foreach (var command in stripCommands)
        {
            (command.Parent as Panel)?.Children.Remove(command);
            actions.Children.Add(command);
        }

        // Actions is added before the items presenter so it docks right, and the presenter, as the
        // last child, fills the remaining width.
        Panel lane = new DockPanel { Margin = new Thickness(6, 2, 0, 0) };
        DockPanel.SetDock(actions, Dock.Right);
        lane.Children.Add(actions);
        lane.Children.Add(itemsPresenter);

        // With horizontal scrolling disabled, the lane is measured to the strip's width and
        // overflow goes vertical, limited by the MaxHeight set below.
        var strip = new ScrollViewer
        {
            Content = lane,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        AutomationProperties.SetName(strip, "Analysis session tabs");
        DockPanel.SetDock(strip, Dock.Top);

        // Both content hosts overlap in one clipping panel; only PART_SelectedContentHost starts
        // visible.
        var content = new Panel { ClipToBounds = true };
        content.Children.Add(ContentHost("PART_SelectedContentHost2", false));
        content.Children.Add(ContentHost("PART_SelectedContentHost", true));

        tabs.LayoutUpdated += TabsLayoutUpdated;
        tabs.SelectionChanged += TabsSelectionChanged;

        return new Border
        {
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            Child = new DockPanel { Children = { strip, content } },
        };

        // Keeps at least maximum pixels below the header for tab content and gives the strip the
        // rest, but never less than one row of FontSize + 18. Example: FontSize 14 gives maximum
        // 180 (14 × 6.5 = 91 is smaller); with a client height of 700 and a header of 100,
        // MaxHeight becomes 420.
        void TabsLayoutUpdated(object? o, EventArgs a)
        {
            var maximum = System.Math.Max(180, FontSize * 6.5);
            var available = System.Math.Max(FontSize + 18, ClientSize.Height
                - header.Bounds.Height - maximum);
            // MaxHeight starts unbounded, so the first pass always sets it; after that it changes
            // only by more than half a pixel, because each change causes another layout pass and
            // another LayoutUpdated.
            if (!double.IsFinite(strip.MaxHeight) || System.Math.Abs(strip.MaxHeight - available) > 0.5)
            {
                strip.MaxHeight = available;
            }
        }

        void TabsSelectionChanged(object? o, SelectionChangedEventArgs args)
        {
            // SelectionChanged is routed and bubbles, so a selector inside a tab's content would
            // also arrive here; only changes raised by tabs itself are handled.
            if (args.Source != tabs || tabs.SelectedItem is not TabItem tab)
            {
                return;
            }
            // Deferred to Loaded priority so the new tab has been laid out; if the selection moved
            // on before then, the stale tab is not scrolled to.
            Dispatcher.UIThread.Post(() =>
            {
                if (tabs.SelectedItem == tab)
                {
                    tab.BringIntoView();
                }
            }, DispatcherPriority.Loaded);
        }

        // Creates a selected-content presenter whose margin follows the TabControl's Padding and
        // whose alignments follow its content alignments, and registers it under name.
        ContentPresenter ContentHost(string name, bool visible)
        {
            var host = new ContentPresenter
            {
                Name = name,
                IsVisible = visible,
                [!Layoutable.MarginProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                [!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(TabControl.HorizontalContentAlignmentProperty),
                [!ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(TabControl.VerticalContentAlignmentProperty),
            };
            names.Register(name, host);
            return host;
        }
    }

    /// <summary>Keyboard navigation reveals the focused control inside the
    /// analysis viewport.</summary>
    private static void AttachViewportKeyboardReveal(ScrollViewer viewport)
    {
        // Keeps at most one reveal pending across focus and bring-into-view events; RevealNow
        // clears it.
        var revealQueued = false;
        viewport.AddHandler(InputElement.GotFocusEvent, (object? _, GotFocusEventArgs _) =>
        {
            viewport.InvalidateMeasure();
            RevealFocus();
        }, RoutingStrategies.Bubble);
        viewport.AddHandler(InputElement.LostFocusEvent, (object? _, RoutedEventArgs _) => viewport.InvalidateMeasure(), RoutingStrategies.Bubble);
        // Only bring-into-view requests from the focused element or one of its descendants trigger
        // a reveal; other requests pass through unhandled.
        viewport.AddHandler(RequestBringIntoViewEvent, (object? _, RequestBringIntoViewEventArgs args) =>
        {
            if (args.Source is Visual visual && TopLevel.GetTopLevel(viewport)?.FocusManager?.GetFocusedElement() is Visual focused &&
                (visual == focused || focused.IsVisualAncestorOf(visual)))
            {
                RevealFocus();
            }
        }, RoutingStrategies.Bubble);

        void RevealFocus()
        {
            // Skips when a reveal is already queued or when keyboard focus is no longer inside the
            // viewport.
            if (revealQueued || !viewport.IsKeyboardFocusWithin)
            {
                return;
            }
            revealQueued = true;
            // Defer into the next normal frame, re-read focus, and require its
            // nearest viewport to be this pane.
            Dispatcher.UIThread.Post(RevealNow, DispatcherPriority.Loaded);
        }

        void RevealNow()
        {
            // Reveals only when the viewport is visible and the focused control is neither a
            // scroller nor an ItemsControl other than ComboBox, and its nearest enclosing
            // ScrollViewer is this viewport, so nested scrollers keep their own focus handling.
            if (viewport.IsEffectivelyVisible &&
                TopLevel.GetTopLevel(viewport)?.FocusManager?.GetFocusedElement() is Control focused &&
                focused is not ScrollViewer &&
                (focused is not ItemsControl || focused is ComboBox) &&
                focused.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault() == viewport)
            {
                DialogLayout.RevealVertically(viewport, focused);
                // After scrolling the control within the viewport, asks the viewport's ancestors
                // to bring the viewport itself into view.
                viewport.BringIntoView();
            }
            // Cleared whether or not the reveal ran, so the next focus change can queue again.
            revealQueued = false;
        }
    }

    /// <summary>
    /// Returns a predicate for whether name ends with a given extension, compared ordinally and
    /// ignoring case; for "a.TXT", ".txt" matches.
    /// </summary>
    private static Func<string, bool> EndsWithExtension(string name)
        => extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a reader, run later, that loads the selection's paths and label through
    /// AnalysisPanelResults.ReadAsync. A panel-target capture is passed only when owner exists, and
    /// it carries revision and roots so each capture is tied to the session revision this reader
    /// was built for.
    /// </summary>
    private static Func<CancellationToken, Task<AnalysisPanelFolder>> CleanupPanelReader(
        CleanupSelection selection,
        IReadOnlyList<RootBinding> roots,
        AnalysisTaint taint,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> read,
        AnalysisIndexedAcquisition? owner,
        SessionIdentity revision)
    {
        Func<AnalysisPathMetadata, CancellationToken, Task<AnalysisIndexedAcquisition.PanelTarget>>? capture = owner is null
            ? null
            : (path, ct) => owner.CapturePanelTargetAsync(revision, roots, path, read, ct);
        return token => AnalysisPanelResults.ReadAsync(
            selection.Paths, selection.Label, roots, taint, read, token, capture);
    }

    private sealed class PrimaryPreviewRequest(
        AnalysisIndexedAcquisition runtime, SessionIdentity identity, ulong path, DialogCloser closer)
    {
        private System.Action? dismiss;

        public Task<AnalysisPrimaryPreview> ReadAsync(CancellationToken token)
            => runtime.PreviewPrimaryAsync(identity, path, token);

        /// <summary>
        /// Posts a close with a null result onto the UI thread; the delegate is created once and
        /// reused.
        /// </summary>
        public void Dismiss()
        {
            Dispatcher.UIThread.Post(dismiss ??= () => closer.Close(null));
        }
    }

    private sealed partial class ReportOptionsForm
    {
        public ComboBox format;
        public List<(string, AnalysisReportScope)> scopes;
        public ComboBox scope;
        public AnalysisReportViewKind viewKind;
        public ComboBox size;
        public bool folderView;
        public TextBlock detail;
        public DialogCloser closer;
        public int marked;

        /// <summary>
        /// Format indexes 0–2 are report formats used directly; 3 and above select a chart, with
        /// the report format cast from 0 and ChartFormat set to index − 3, so index 4 gives report
        /// format 0 and chart format 1. Size index 0 gives 960 × 720, index 2 gives 1600 × 1200,
        /// and any other value, including no selection, gives 1280 × 960. Redaction counts as off
        /// when the check box is unchecked or indeterminate.
        /// </summary>
        public ReportOptions ReadOptions()
        {
            var options = new ReportOptions(
                (AnalysisReportFormat)(format.SelectedIndex < 3 ? format.SelectedIndex : 0),
                scopes[scope.SelectedIndex].Item2,
                redact.IsChecked.GetValueOrDefault())
            {
                ViewKind = viewKind,
                ChartFormat = format.SelectedIndex < 3 ? null : (AnalysisChartFormat)(format.SelectedIndex - 3),
                ChartWidth = size.SelectedIndex switch
                {
                    0 => 960,
                    2 => 1600,
                    _ => 1280,
                },
                ChartHeight = size.SelectedIndex switch
                {
                    0 => 720,
                    2 => 1200,
                    _ => 960,
                },
            };
            return options;
        }

        /// <summary>
        /// Charts show the size picker and disable scope, and in folder view a chart forces the
        /// first scope. The description is rebuilt only when format and scope both have a
        /// selection, because ReadOptions indexes scopes by the scope's selected index.
        /// </summary>
        public void Refresh()
        {
            var chart = format.SelectedIndex >= 3;
            size.IsVisible = chart;
            scope.IsEnabled = !chart;
            if (chart && folderView && scope.SelectedIndex != 0)
            {
                scope.SelectedIndex = 0;
            }
            if (format.SelectedIndex >= 0 && scope.SelectedIndex >= 0)
            {
                detail.Text = ReadOptions().Description;
            }
        }

        /// <summary>
        /// Each of these handlers funnels into Refresh so visibility, scope and description follow
        /// the current choices.
        /// </summary>
        public void OnFormatChanged(object? sender, SelectionChangedEventArgs args) => Refresh();

        public void OnScopeChanged(object? sender, SelectionChangedEventArgs args) => Refresh();

        public void OnSizeChanged(object? sender, SelectionChangedEventArgs args) => Refresh();

        public void OnRedactChanged(object? sender, RoutedEventArgs args) => Refresh();
    }
}

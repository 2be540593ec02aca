/*
 * Event handlers and small helpers for the session view inside the disk-space window. Display
 * records format comparison, root, marked and saved choices for pickers. The chrome focus and blur
 * handlers share the status-hint field so the status line can explain why a disabled command is
 * unavailable. A layout pass resizes the grid for the comparison, idle-setup or controls case. The
 * remaining handlers pass button clicks to the view model or to review and open flows.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Immutable;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Platform.Windows;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        private sealed record ComparisonChoice(string Name)
        {
            /// <summary>
            /// Comparison names are shown truncated through AnalysisNames.Display with a limit of
            /// 240.
            /// </summary>
            public override string ToString() => AnalysisNames.Display(Name, 240);
        }

        private sealed record RootChoice(string Id, string Label)
        {
            public override string ToString() => Label;
        }

        private sealed record MarkedEntry(ulong Id, string Label)
        {
            public override string ToString() => Label;
        }

        private sealed record SavedChoice(
            string Name,
            AnalysisSavedEntry? Entry,
            AnalysisPendingDeletion? Pending = null,
            AnalysisPendingReplacement? Replacement = null)
        {
            /// <summary>
            /// The detail suffix takes the first matching case: pending replacement, then pending
            /// removal, then a missing index entry, then the local save time and size.
            /// </summary>
            public override string ToString()
            {
                var name = AnalysisNames.Display(Name, 240);
                var detail = Replacement is not null
                    ? " · replacement pending · review remaining versions"
                    : Pending is not null
                    ? $" · pending removal · {(Pending.PayloadPresent ? "saved file present" : "saved file absent")}"
                    : Entry is null ? " · unindexed"
                    : $" · {Entry.SavedUtc.ToLocalTime():g} · {DiskSpaceViewModel.Bytes((UInt128)Math.Max(0L, Entry.Bytes))}" +
                      (Entry.Coverage == NamespaceCoverage.Complete ? "" : " · partial");
                return name + detail;
            }
        }

        private void OnChromeFocus(object? _, RoutedEventArgs e)
        {
            // This acts only when the focused element is a Border wrapping a disabled Button with
            // non-empty help text. The label falls back from string content to the automation name
            // to "This command".
            if (e.Source is not Border { Child: Button { IsEnabled: false } command } ||
                AutomationProperties.GetHelpText(command) is not { Length: > 0 } hint) return;
            _statusHint = (command.Content as string ?? AutomationProperties.GetName(command) ?? "This command") + " is unavailable: " + hint;
            _status.Text = _statusHint;
        }

        private void OnChromeBlur(object? _, RoutedEventArgs e)
        {
            // Clearing only while a hint is showing keeps unrelated blurs from overwriting the
            // model's status text.
            if (_statusHint is null || e.Source is not Border) return;
            _statusHint = null;
            _status.Text = Model.Status;
        }

        /// <summary>
        /// Height is chosen in one of three ways. In comparison mode it is at least
        /// ComparisonMinimumHeight. When idle with no tree, it is the visible non-setup children
        /// plus 80. Otherwise the toolbar is capped and the content height is summed. Height
        /// changes only when it differs by more than half a pixel.
        /// </summary>
        private void ArrangeSessionViewport(object? _, EventArgs __)
        {
            if (_disposed || _viewport is null) return;
            if (Model.Comparison is not null)
            {
                var target = Math.Max(_viewport.Bounds.Height, ComparisonMinimumHeight);
                if (double.IsFinite(target) && Math.Abs(Height - target) > .5) Height = target;
                return;
            }

            if (Model is { Phase: AnalysisPhase.Idle, Tree: null })
            {
                // Clearing the toolbar cap here undoes any whole-row limit set by the controls
                // branch below.
                _toolbarViewport.MaxHeight = double.PositiveInfinity;
                var requiredSetup = Children
                    .Where(c => c.IsVisible && c != _setupViewport)
                    .Sum(c => c.DesiredSize.Height);
                var idleTarget = Math.Max(_viewport.Bounds.Height, requiredSetup + 80);
                if (double.IsFinite(idleTarget) && Math.Abs(Height - idleTarget) > .5) Height = idleTarget;
                return;
            }

            var available = _window.ControlsViewportHeight(_viewport.Bounds.Height, _viewSummary.DesiredSize.Height);
            // On a narrow viewport the toolbar gives way to the table, unless keyboard focus is
            // inside the toolbar. With a viewport of 600, a summary of 40, a header of 30 and a
            // font size of 14, requiredTable is 40+30+28+22=120. The available height is then
            // capped at max(TreeExpanderTarget, 480).
            if (_viewport.Bounds.Width < 640 &&
                !_toolbarViewport.IsKeyboardFocusWithin)
            {
                var requiredTable = _viewSummary.DesiredSize.Height + _tableHeader.DesiredSize.Height +
                    2 * _window.FontSize +
                    22;
                available = Math.Min(available, Math.Max(TreeExpanderTarget, _viewport.Bounds.Height - requiredTable));
            }
            _toolbarViewport.MaxHeight = WholeRows(_toolbarViewport, available);
            // The explorer counts only its MinHeight, so it takes whatever height is left over
            // rather than forcing extra height.
            var requiredControls = Children
                .Where(c => c.IsVisible && c != _explorer)
                .Sum(c => c.DesiredSize.Height) + (_explorer.IsVisible ? _explorer.MinHeight : 0);
            var controlsTarget = Math.Max(_viewport.Bounds.Height, requiredControls);
            if (double.IsFinite(controlsTarget) && Math.Abs(Height - controlsTarget) > .5)
                Height = controlsTarget;
        }

        private bool IsLayoutVisible(Control c) => c.IsVisible && c != _setupViewport;
        private bool IsExplorerSetupVisible(Control c) => c.IsVisible && c != _explorer;

        /// <summary>
        /// The label is the root label truncated to 80, followed by the model's display id for the
        /// root in brackets, truncated to 256.
        /// </summary>
        private RootChoice ToRootChoice(RootBinding r) => new(
            r.Id,
            AnalysisNames.Display(r.Label, 80, true) + " [" + AnalysisNames.Display(Model.RootDisplayId(r.Id), 256, false) + "]");

        private bool IsRoot(RootChoice choice) => choice.Id == Model.RootFilter;
        private bool IsFocus(AnalysisTreeItem row) => row.Key == Model.Selection.Focus;

        private void OnFastNtfsScope(object? _, RoutedEventArgs __) => Model.RequestSelectionAfterScan();
        private void OnCancelFastNtfsScopeSelection(object? _, RoutedEventArgs __) => Model.CancelDeferredSelection();
        private async void OnConfirmFastNtfsScopeSelection(object? _, RoutedEventArgs __) => await ReviewDeferredSelectionAsync();
        private void OnToggleFocusedMark(object? _, RoutedEventArgs __) => Model.ToggleFocusedMark();

        private async void OnStartFastNtfs(object? _, RoutedEventArgs __)
        {
            var handle = _window.TryGetPlatformHandle();
            // A native window handle is passed only when the platform handle is an HWND; otherwise
            // zero is sent.
            nint hwnd = handle?.HandleDescriptor == "HWND" ? handle.Handle : 0;
            await Model.StartFastNtfsAsync(
                [.. _rootEditors.Select(r => r.Text ?? "")],
                hwnd,
                ConfirmFastNtfsScopeAsync,
                CaptureFolderExclusions(null),
                _usePanelFilter.IsChecked == true);
        }

        private Task<bool> ConfirmFastNtfsScopeAsync(FastNtfsScopeReview scope, CancellationToken token) =>
            DiskSpaceWindow.ConfirmFastNtfsScopeAsync(scope, _window._dialogs, token);

        private async void OnAttachedForHelperCheck(object? _, VisualTreeAttachmentEventArgs __) =>
            await Model.CheckFastNtfsHelperAsync();

        private async void OnMarkMatches(object? _, RoutedEventArgs __) => await Model.MarkMatchingFilesAsync();
        private void OnClearMarks(object? _, RoutedEventArgs __) => Model.ClearMarks();

        private async void OnUnmarkFocused(object? _, RoutedEventArgs __) => await ReviewMarksAsync(false);
        private void OnOpenPanel(object? _, RoutedEventArgs __) => OpenPanelResultsAsync(null);
        private async void OnReviewCleanup(object? _, RoutedEventArgs __) => await ReviewMarksAsync(true);
        private void OnGenericCleanup(object? _, RoutedEventArgs __) => ReviewCleanupAsync(AnalysisVerb.Cleanup, true);
        private void OnFindDuplicates(object? _, RoutedEventArgs __) => ReviewDuplicatesAsync();
        private void OnRequestMarkVisibility(object? _, RoutedEventArgs __)
        {
            Model.ScheduleMarkVisibility(true);
            Refresh();
        }

        private async void OnOpenFocusedResult(object? _, RoutedEventArgs __) => await OpenRecordedResultAsync();

        private void OnCancelResultOpening(object? _, RoutedEventArgs __)
        {
            // Cancellation is requested only if an opening is in progress. The status message says
            // the outstanding request is still awaited.
            _recordedOpenCancel?.Cancel();
            Model.SetStatus("Stopping result opening. Waiting for its outstanding request to return; the recorded scan is kept.");
            RefreshRecordedResultAvailability();
        }

        /// <summary>
        /// RootText suppresses null with !, so it pairs with IsRootText, which confirms non-blank
        /// text in the same row. Both index _rootEditors directly and require a valid row.
        /// </summary>
        private bool IsRootText(int row) => !string.IsNullOrWhiteSpace(_rootEditors[row].Text);
        private string RootText(int row) => _rootEditors[row].Text!;
    }
}

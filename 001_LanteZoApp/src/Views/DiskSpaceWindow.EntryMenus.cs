/*
 * Builds the context menus shared by the treemap, sunburst and list, and also runs export and
 * import of external inventories. Before a menu opens, the entry under the pointer is focused.
 * Menu items are then rebuilt on each opening from the focused entry, by mirroring existing
 * command buttons into separated groups, and a menu with no items is cancelled or not shown.
 * Keyboard menu keys reach the same menus through OpenEntryMenu. Export and import both enter the
 * actual-work scope, set the persistence-busy flag and refresh before and after. Export failures
 * go to the unconfirmed-close recorder.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.Core.Analysis;
using static LanteZo.App.Views.DiskSpaceWindow;

using AnalysisChartControl = LanteZo.App.Controls.DiskSpace.AnalysisChartControl;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class SessionView
    {
        private void AddEntryMenus()
        {
            AutomationProperties.SetHelpText(_toggleMark,
                "Mark or unmark the focused entry. Marks are inert references until reviewed.");
            _toggleMark.Click += (_, _) => Model.ToggleFocusedMark();
            foreach (var target in new Control[] { _treemap, _sunburst, _list })
            {
                var menu = new ContextMenu();
                AutomationProperties.SetName(menu, "Entry actions");
                // Items are rebuilt at every opening so they match the current focus and marks,
                // and opening is cancelled when there are none.
                menu.Opening += (_, args) =>
                {
                    var items = EntryMenuItems(menu);
                    menu.ItemsSource = items;
                    if (items.Count == 0)
                        args.Cancel = true;
                };
                target.ContextMenu = menu;
                // Stored per target so that OpenEntryMenu can find the menu for a keyboard
                // request.
                _entryMenus[target] = menu;
                // Runs in the tunnel phase, so the entry under the pointer becomes focused before
                // EntryMenuItems reads the focus.
                target.AddHandler(Control.ContextRequestedEvent,
                    (_, args) => FocusEntryAt(target, args),
                    RoutingStrategies.Tunnel);
                target.AddHandler(InputElement.KeyDownEvent, (_, args) =>
                {
                    // Ignores events that are already handled, and any key other than Apps or
                    // Shift+F10 exactly (Shift alone, with no other modifier).
                    if (args.Handled || args.Key != Key.Apps
                        && (args.Key != Key.F10 || args.KeyModifiers != KeyModifiers.Shift))
                        return;
                    args.Handled = true;
                    OpenEntryMenu(target);
                }, RoutingStrategies.Tunnel);
            }
        }

        internal void OpenEntryMenu(Control target)
        {
            // Does nothing when the view is disposed, a dialog is open, the target has no
            // registered menu, or no items would appear.
            if (_disposed || _window._dialogs.IsOpen || !_entryMenus.TryGetValue(target, out var menu))
                return;
            var items = EntryMenuItems(menu);
            if (items.Count == 0)
                return;
            menu.ItemsSource = items;
            menu.Open(target);
        }

        private void FocusEntryAt(Control target, ContextRequestedEventArgs args)
        {
            if (_disposed || Model.Tree is not { } tree
                || !args.TryGetPosition(target, out var point))
                return;
            // Charts resolve the key directly from the point. For the list, the hit-test result is
            // walked up to its ListBoxItem, and the key is taken from that item's AnalysisTreeItem
            // data context.
            string? key = target switch
            {
                AnalysisChartControl chart => chart.KeyAt(point),
                ListBox list => list.InputHitTest(point) is Visual visual
                    && visual.GetSelfAndVisualAncestors().OfType<ListBoxItem>()
                        .FirstOrDefault()?.DataContext is AnalysisTreeItem item ? item.Key : null,
                _ => null,
            };
            // When nothing valid lies under the pointer, or the key is no longer in the tree, the
            // request is marked handled and stops here rather than acting on the entry already
            // focused.
            if (key == null || !tree.Items.ContainsKey(key))
            {
                args.Handled = true;
                return;
            }
            // Activates only on a change, so right-clicking the focused entry does not activate it
            // again.
            if (key != Model.Selection.Focus)
                ActivateItem(key, false, false);
        }

        private List<Control> EntryMenuItems(ContextMenu menu)
        {
            var items = new List<Control>();
            // With no valid focused entry, the empty list makes callers cancel or skip the menu.
            var focused = _disposed || Model.Tree is not { } tree || Model.Selection.Focus is not { } key
                || !tree.Items.TryGetValue(key, out var item) ? null : item;
            if (focused == null)
                return items;
            // Reads "Unmark" only when the focused node's id is already marked; entries without a
            // NodeId get a disabled toggle.
            _toggleMark.Content = focused.NodeId is { } id && Model.Selection.Marks.Contains(id)
                ? "Unmark" : "Mark";
            _toggleMark.IsEnabled = focused.NodeId != null;
            foreach (var group in new Control[][]
            {
                [_previewFile, _revealInPanel, _openPanelResults, _bindCurrentSource],
                [_copyPath, _copyDetails],
                [_toggleMark, _markMatches, _markMembers, _addToReview],
                [_showHierarchy, _refreshBranch, _reviewCleanup],
            })
            {
                // Each mirror closes the menu when invoked, and results that are not MenuItems are
                // dropped.
                var mirrors = group.Select(command =>
                    AnalysisCommandMenu.Mirror(
                        command, () => menu.Close())).OfType<MenuItem>().ToArray();
                if (mirrors.Length == 0)
                    continue;
                // Separators go only between non-empty groups: if the first group yields nothing
                // and the second yields two items, the menu starts with no separator.
                if (items.Count != 0)
                    items.Add(new Separator());
                items.AddRange(mirrors);
            }
            return items;
        }

        private async Task ExportExternalAsync()
        {
            // Also refuses while an earlier close is still unconfirmed, or when no history
            // services exist.
            if (_disposed || _persistenceBusy || !Model.CanExport || _actualWork.HasUnconfirmedClose
                || Model.HistoryServices is not { } services)
                return;
            using var actualWork = _actualWork.Enter();
            _persistenceBusy = true;
            Model.Interaction(true);
            Refresh();
            try
            {
                // The revision is held until the export returns, so the exporter reads from one
                // snapshot throughout.
                using var revision = Model.CaptureDisplayedRevision();
                var source = revision.Snapshot;
                // A non-null result message becomes the status if the view is still alive.
                string? message = await _window.ExportExternalInventoryAsync(services,
                    ExportObservation(source.Identity, source.Coverage, source.Taint),
                    Model.HistoryLifetime,
                    (prepared, folder, name, token) =>
                        prepared.ExportInventoryAsync(source, folder, name, token),
                    _actualWork.RecordUnconfirmedClose);
                if (!_disposed && message != null)
                    Model.SetStatus(message);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException or NotSupportedException
                or AggregateException)
            {
                // Failures of the listed kinds are recorded as an unconfirmed close before the
                // status is set.
                _actualWork.RecordUnconfirmedClose(ex);
                if (!_disposed)
                    Model.SetStatus("Export or source release is unconfirmed: "
                        + LanteZo.Core.Analysis.AnalysisNames.Display(ex.Message));
                return;
            }
            finally
            {
                // Always clears the busy and interaction flags, then refreshes only if the view
                // survived.
                _persistenceBusy = false;
                Model.Interaction(false);
                if (!_disposed)
                    Refresh();
            }
        }

        /// <summary>
        /// Unlike export, this has no CanExport or unconfirmed-close guard, no interaction flag and
        /// no catch, so exceptions reach the caller after the busy flag is cleared.
        /// </summary>
        private async Task ImportExternalAsync()
        {
            if (_disposed || _persistenceBusy || Model.HistoryServices is not { } services)
                return;
            using var actualWork = _actualWork.Enter();
            _persistenceBusy = true;
            Refresh();
            try
            {
                await _window.ImportExternalInventoryAsync(
                    services, Model.HistoryLifetime,
                    _actualWork.RecordUnconfirmedClose);
            }
            finally
            {
                _persistenceBusy = false;
                if (!_disposed)
                    Refresh();
            }
        }
    }
}

/*
 * Turns mouse and keyboard gestures on the indexed list into range, mark and anchor requests, and
 * carries the state of one runtime rescan. ListRangeInput handles plain, Shift and Control/Meta
 * presses, and holds pointer capture on the list until release or capture loss. Shift plus a
 * navigation key only records the newest target on the view, cancels pending range work and starts
 * RunRangeKeysAsync when it is not already running. RuntimeRescan posts device-health and progress
 * callbacks to the UI thread and drops any whose cancellation source is no longer the view's
 * current one. It also begins the rescan and maps the saved scope and focus onto the new dataset.
 * RowKeyMatch and FocusMatch are small row predicates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Core.Threading;
using System.Collections.Immutable;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {

        /// <summary>
        /// view must be assigned before any handler runs, because every handler dereferences it
        /// without a check.
        /// </summary>
        internal sealed class ListRangeInput
        {
            /// <summary>
            /// True from a Shift or Control/Meta press that took capture until its release or
            /// capture loss, so a release only frees capture this class took.
            /// </summary>
            public bool captured;
            public IndexedSessionView view = null!;

            internal void HandleListPointerReleased(object? sender, PointerReleasedEventArgs args)
            {
                if (!captured) return;
                captured = false; args.Pointer.Capture(null);
            }

            internal void HandleListPointerCaptureLost(object? sender, PointerCaptureLostEventArgs args)
            {
                // Capture can end without a release reaching this class, so the flag is cleared
                // here as well.
                captured = false;
            }

            internal void HandleListPointer(object? sender, PointerPressedEventArgs args)
            {
                // Ignored while disposed or while a dialog is open, for anything but a left press,
                // and when any modifier besides Control, Shift or Meta is held, such as Alt+Shift.
                if (view._disposed || view._window._dialogs.IsOpen ||
                    !args.GetCurrentPoint(view._list).Properties.IsLeftButtonPressed ||
                    (args.KeyModifiers & ~(KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0) return;
                // Presses on or inside a checkbox are left to the checkbox, so ticking a box is
                // never read as a range gesture.
                if (args.Source is not Visual source ||
                    source is CheckBox || source.GetVisualAncestors().OfType<CheckBox>().Any()) return;
                var item = source as ListBoxItem ??
                    source.GetVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();
                if (item?.Content is not { } row || view._list.Items.IndexOf(row) < 0) return;
                var order = view.PublishedOrder(); if (order is null) return;
                // Absolute position in the published order, for example page offset 200 plus row
                // index 3 gives 203.
                var offset = view.PageOffset + (ulong)view._list.Items.IndexOf(row);
                // Shift is checked before Control/Meta, so Shift+Control yields a range with the
                // last argument of MarkTableRangeAsync set to true.
                if (args.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    args.Handled = true;
                    captured = true;
                    args.Pointer.Capture(view._list);
                    // A pointer range replaces any keyboard range: the pending key work is
                    // cancelled and the queued target is dropped.
                    view._rangeKeyCancel?.Cancel();
                    view._keyboardRange = null;
                    _ = view.MarkTableRangeAsync(order, row, offset,
                        (args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0);
                    item.Focus();
                }
                else if ((args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
                {
                    args.Handled = true;
                    captured = true;
                    args.Pointer.Capture(view._list);
                    // Control/Meta click moves the range row and toggles the mark of that row
                    // alone, and only when the row has an id.
                    view.SelectRangeRow(row);
                    if (RowId(row) is { } id) view.ToggleMark(id);
                    item.Focus();
                }
                else { view.CancelTableRange(); view.SetRangeAnchor(row); }
            }

            internal void HandleListKey(object? sender, KeyEventArgs args)
            {
                // Total > 0 is required so that Total - 1 below cannot wrap around to the maximum
                // ulong.
                if (view._disposed || view._window._dialogs.IsOpen ||
                    !args.KeyModifiers.HasFlag(KeyModifiers.Shift) ||
                    (args.KeyModifiers & ~(KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0 ||
                    view.PublishedOrder() is not { Total: > 0 } order) return;
                var key = args.Key;
                if (key is not (Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End)) return;
                args.Handled = true;
                var identity = view._focus != 0 ? AnalysisTree.Key(view._focus) : view._groupFocus;
                var index = -1;
                for (var i = 0; i < view._list.ItemCount; i++)
                    if (RowKey(view._list.Items[i]) == identity) { index = i; break; }
                // Continues from the last keyboard position while the order is unchanged;
                // otherwise starts from the focused row's absolute offset, or null when that row
                // is not on this page.
                var current = view._keyboardOwner == order ? view._keyboardPosition
                    : index >= 0 ? view.PageOffset + (ulong)index : null;
                // An anchor taken from another order is replaced by the current position.
                if (view._rangeAnchor?.Order != order && current is { } focus) view._rangeAnchor = new(order, focus);
                // Page step is list height divided by row height, clamped to 1..128. For example,
                // 600 / 24 gives 25 rows. It falls back to 1 when a height is zero or not finite.
                double height = view._list.ContainerFromIndex(Math.Max(0, index))?.Bounds.Height ?? 0;
                var step = height > 0 && double.IsFinite(height) && double.IsFinite(view._list.Bounds.Height)
                    ? (ulong)Math.Clamp(view._list.Bounds.Height / height, 1, 128)
                    : 1UL;
                // With no current position, Up and PageUp start at the last row, and Down and
                // PageDown start at the first. For example, current 10 with Total 12 and step 25
                // gives PageUp 0 and PageDown 11.
                var position = key switch
                {
                    Key.Home => 0UL,
                    Key.End => order.Total - 1,
                    Key.Up => current is not null
                        ? current.GetValueOrDefault() == 0 ? 0UL : current.GetValueOrDefault() - 1 : order.Total - 1,
                    Key.Down => current is not null
                        ? Math.Min(order.Total - 1, current.GetValueOrDefault() + 1)
                        : 0UL,
                    Key.PageUp => current is not null
                        ? (current.GetValueOrDefault() > step
                            ? current.GetValueOrDefault() - step : 0UL)
                        : order.Total - 1,
                    _ => current is not null
                        ? current.GetValueOrDefault() + Math.Min(step, order.Total - 1 - current.GetValueOrDefault())
                        : 0UL
                };
                // Key repeats overwrite _keyboardRange, so only the newest target is kept for the
                // running loop.
                view._keyboardOwner = order;
                view._keyboardPosition = position;
                view._keyboardRange = new(order, position,
                    (args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0);
                view._rangeKeyCancel?.Cancel();
                if (!view._rangeKeysRunning) _ = view.RunRangeKeysAsync();
            }
        }

        /// <summary>
        /// Compares items by RowKey against row, which must be set first.
        /// </summary>
        internal sealed class RowKeyMatch
        {
            public object row = null!;

            internal bool Matches(object item) => RowKey(item) == RowKey(row);
        }

        internal sealed class RuntimeRescan
        {
            public IndexedSessionView view = null!;
            public CancellationTokenSource cancel = null!;
            /// <summary>
            /// Written through Volatile.Write by the rescan's device callback and read with
            /// Volatile.Read when device health changes.
            /// </summary>
            public string? preparingDevice;
            public bool bindingUnresponsive;
            public AnalysisIndexedAcquisition original = null!;
            public Progress<AnalysisProgress> progress = null!;
            public AnalysisSavedView captured = null!;
            public ulong scope;
            public ulong focus;
            public ulong? restored;

            /// <summary>
            /// Acts only on Unresponsive, and only if this rescan is still current, no refreshed
            /// acquisition has been stored yet, and the device equals the one being prepared,
            /// ignoring case.
            /// </summary>
            internal void DeviceHealthChanged(string device, DeviceHealth health)
            {
                if (health != DeviceHealth.Unresponsive) return;
                Dispatcher.UIThread.Post(() =>
                {
                    if (view._disposed || view._runtimeRescanCancel != cancel || view._runtimeRefresh is not null ||
                        !StringComparer.OrdinalIgnoreCase.Equals(device, Volatile.Read(ref preparingDevice))) return;
                    bindingUnresponsive = true;
                    cancel.Cancel();
                    view._status.Text = "Rescan binding stopped because the device is not responding. Waiting for its outstanding request to return. Previous observations remain available.";
                });
            }

            internal void ReportProgress(AnalysisProgress update)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Accepts only this rescan's session and an epoch exactly one past the
                    // displayed one, for example displayed epoch 4 accepts only epoch 5.
                    if (view._disposed || view._runtimeRescanCancel != cancel ||
                        update.SessionId != view._source.Descriptor.Identity.SessionId ||
                        update.Epoch != view._source.Descriptor.Identity.Epoch + 1) return;
                    view._runtimePhase = update.Phase;
                    view._status.Text = $"Rescan: {DiskSpaceViewModel.PhaseLabel(update.Phase)} · {update.ObservedPaths:N0} observed paths · {update.Issues:N0} issues. Previous observations remain displayed.";
                    view.RefreshRuntimeRescanControls();
                });
            }

            internal async Task<AnalysisIndexedAcquisition> BeginRescanAsync(CancellationToken token)
            {
                var acquisition = await original.BeginRescanAsync(progress, token,
                    device => Volatile.Write(ref preparingDevice, device));
                // The acquisition is stored on the view before the disposal check. If the view was
                // disposed, the acquisition is released, and an OperationCanceledException is
                // thrown when the token is cancelled, otherwise an ObjectDisposedException.
                view._runtimeRefresh = acquisition;
                view._runtimeRescanIssued = true;
                if (view._disposed)
                {
                    await acquisition.DisposeAsync();
                    token.ThrowIfCancellationRequested();
                    throw new ObjectDisposedException(nameof(IndexedSessionView));
                }
                view.RefreshRuntimeRescanControls();
                return acquisition;
            }

            internal async Task<AnalysisSavedView> MapSavedViewAsync(AnalysisDatasetLease current, CancellationToken token)
            {
                // Scope and focus are mapped only for views of the captured folders (No grouping,
                // Folder hierarchy). A zero focus maps to nothing, and an unmapped or zero scope
                // falls back to "scope".
                var folders = AnalysisGroupingRules.UsesNamespaceProjection(captured.Grouping);
                ulong? mappedScope = folders
                    ? await AnalysisRefreshNavigation.MapAsync(view._source, current, scope, token)
                    : null;
                // restored is kept as state for Restored() rather than returned; it stays null for
                // a zero focus or a grouping without folders.
                restored = focus == 0 || !folders
                    ? null
                    : await AnalysisRefreshNavigation.MapAsync(view._source, current, focus, token);
                // Only Scope is replaced in the copy; every other saved setting comes from
                // captured unchanged.
                return captured with { Scope = mappedScope is > 0UL ? AnalysisTree.Key(mappedScope.Value) : "scope" };
            }

            internal ulong? Restored() => restored;
        }

        internal sealed class FocusMatch
        {
            public ulong focus;

            /// <summary>
            /// Matches a hierarchy row whose path id equals focus.
            /// </summary>
            internal bool Matches(AnalysisHierarchyRow row) => row.Path.Id == focus;
        }

    }
}

/*
 * Routes the indexed table's clicks, keys and pointer presses to the session view held in `view`.
 * Click handlers call one view method each, and the ones that change marks, basket or visibility
 * then call RefreshSelection. A left press on the list starts an interaction, and EndPress ends it
 * on release of the same pointer, window deactivation, capture loss or detach. The window-level
 * handlers that catch those releases are added once while the list is attached. `view` must be
 * assigned before any handler runs.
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
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.Core.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView
    {
        internal sealed partial class TableHandlers
        {
            /// <summary>
            /// Assigned by the owner after construction; every handler dereferences it.
            /// </summary>
            public IndexedSessionView view = null!;
            /// <summary>
            /// True from a starting press until EndPress, so each Interaction(true) is paired with
            /// exactly one Interaction(false).
            /// </summary>
            public bool pressed;
            /// <summary>
            /// The pointer that started the press; releases from any other pointer are ignored.
            /// </summary>
            public IPointer? pointer;
            /// <summary>
            /// Whether the window-level release and deactivation handlers are currently added, so
            /// repeated attach or detach events never add or remove them twice.
            /// </summary>
            public bool wired;

            internal void OpenResults(object? sender, RoutedEventArgs e)
            {
                view.OpenPanelResultsAsync(null);
            }

            internal void ShowCapturedFolder(object? sender, RoutedEventArgs e)
            {
                view.ShowCapturedFolderAsync(null, false);
            }
        }

        internal sealed partial class TableHandlers
        {
            internal void ToggleFocusedMark_Click(object? sender, RoutedEventArgs e)
            {
                // A focus of 0 means no focused row, so nothing is toggled.
                if (view._focus != 0) view.ToggleMark(view._focus);
            }

            internal void MarkMembers_Click(object? sender, RoutedEventArgs e)
            {
                view.MarkMembersAsync();
            }

            internal void MarkMatchingFiles_Click(object? sender, RoutedEventArgs e)
            {
                view.MarkMatchingFilesAsync();
            }

            internal void ClearMarks_Click(object? sender, RoutedEventArgs e)
            {
                // Any range marking and member capture in progress are cancelled before the marks
                // are cleared.
                view.CancelTableRange();
                view._memberCaptureCancel?.Cancel();
                view._selection.ClearMarks();
                view.RefreshSelection();
            }

            internal void StageCaptured_Click(object? sender, RoutedEventArgs e)
            {
                try
                {
                    // Stages the marks when any exist, otherwise only the focused row, otherwise
                    // an empty set; for example no marks and focus 42 stage {42}.
                    view._selection.StageCaptured(view._selection.Marks.Count == 0
                        ? view._focus != 0
                            ? ImmutableHashSet.Create(view._focus)
                            : ImmutableHashSet<ulong>.Empty
                        : view._selection.Marks);
                    view.RefreshSelection();
                }
                catch (InvalidOperationException ex)
                {
                    // A refused staging is shown in the status line instead of propagating, and
                    // the refresh is skipped.
                    view._status.Text = ex.Message;
                }
            }

            internal void ReviewCapturedAll_Click(object? sender, RoutedEventArgs e)
            {
                view.ReviewCapturedAsync(true);
            }

            internal void ReviewCleanup_Click(object? sender, RoutedEventArgs e)
            {
                view.ReviewCleanupAsync(AnalysisVerb.Delete, false);
            }

            internal void ReviewCleanupExpanded_Click(object? sender, RoutedEventArgs e)
            {
                view.ReviewCleanupAsync(AnalysisVerb.Delete, true);
            }

            internal void ReviewCaptured_Click(object? sender, RoutedEventArgs e)
            {
                view.ReviewCapturedAsync(false);
            }

            internal void ReviewDuplicates_Click(object? sender, RoutedEventArgs e)
            {
                view.ReviewDuplicatesAsync();
            }

            internal void ShowAll_Click(object? sender, RoutedEventArgs e)
            {
                // Clearing the visibility owner and refreshing shows every row again.
                view._visibilityOwner = null;
                view.RefreshSelection();
            }

            internal void ClearBasket_Click(object? sender, RoutedEventArgs e)
            {
                view._selection.ClearBasket();
                view.RefreshSelection();
            }

            internal void List_KeyDown(object? sender, KeyEventArgs args)
            {
                // Space on a row check box belongs to the check box itself.
                if (args.Key == Key.Space && view._window.FocusManager?.GetFocusedElement() is CheckBox) return;
                // Enter and Space always reach HandleKeys; other keys do only when they resolve to
                // an analysis command in the indexed table context, and the rest keep the list's
                // default handling.
                if (args.Key is Key.Enter or Key.Space
                    || view._window.ResolveAnalysisKey(args, CommandContext.IndexedTable) is not null)
                    view.HandleKeys(args);
            }

            internal void List_PointerPressed(object? sender, PointerPressedEventArgs args)
            {
                // Only the first left press starts an interaction; further presses while one is
                // held are ignored.
                if (!pressed && args.GetCurrentPoint(view._list).Properties.IsLeftButtonPressed)
                {
                    pressed = true;
                    pointer = args.Pointer;
                    view.Interaction(true);
                }
            }

            /// <summary>
            /// Safe to call repeatedly: it does nothing unless a press is held.
            /// </summary>
            internal void EndPress()
            {
                if (pressed)
                {
                    pressed = false;
                    pointer = null;
                    view.Interaction(false);
                }
            }

            internal void PointerReleased(object? sender, PointerReleasedEventArgs args)
            {
                // Only the release of the pointer that began the press ends it, so a second
                // pointer's release leaves it running.
                if (pointer == args.Pointer) EndPress();
            }

            internal void Window_Deactivated(object? sender, EventArgs args)
            {
                EndPress();
            }

            internal void List_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
            {
                EndPress();
            }

            internal void List_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
            {
                if (wired) return;
                wired = true;
                // Added on the window with handled events included, so a release outside the list
                // or one already handled by a child still ends the press.
                view._window.AddHandler<PointerReleasedEventArgs>(InputElement.PointerReleasedEvent,
                    PointerReleased, RoutingStrategies.Bubble, true);
                view._window.Deactivated += Window_Deactivated;
            }

            internal void List_DetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
            {
                if (wired)
                {
                    wired = false;
                    view._window.RemoveHandler<PointerReleasedEventArgs>(InputElement.PointerReleasedEvent,
                        PointerReleased);
                    view._window.Deactivated -= Window_Deactivated;
                }
                // Ends a held press even when no handlers were wired, so the interaction does not
                // outlive the list's attachment.
                EndPress();
            }
        }
    }
}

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
        internal sealed partial class kk
        {
            public IndexedSessionView fdl = null!;
            public bool pressed;
            public IPointer? pointer;
            public bool wired;

            internal void OpenResults(object? sender, RoutedEventArgs e)
            {
                fdl.OpenPanelResultsAsync(null);
            }

            internal void ShowCapturedFolder(object? sender, RoutedEventArgs e)
            {
                fdl.ShowCapturedFolderAsync(null, false);
            }
        }

        internal sealed partial class kk
        {
            /// <summary>
            /// Toggles the mark on the focused row. A focus of zero means no row has focus, so
            /// nothing changes.
            /// </summary>
            internal void ToggleFocusedMark_Click(object? sender, RoutedEventArgs e)
            {
                if (fdl._focus != 0) fdl.ToggleMark(fdl._focus);
            }

            internal void MarkMembers_Click(object? sender, RoutedEventArgs e)
            {
                fdl.MarkMembersAsync();
            }

            internal void MarkMatchingFiles_Click(object? sender, RoutedEventArgs e)
            {
                fdl.MarkMatchingFilesAsync();
            }

            /// <summary>
            /// Any pending range or member capture is cancelled first, so it cannot add marks back
            /// after they are cleared.
            /// </summary>
            internal void ClearMarks_Click(object? sender, RoutedEventArgs e)
            {
                fdl.CancelTableRange();
                fdl._memberCaptureCancel?.Cancel();
                fdl._selection.ClearMarks();
                fdl.RefreshSelection();
            }

            internal void StageCaptured_Click(object? sender, RoutedEventArgs e)
            {
                try
                {
                    // Stages the marks if there are any, otherwise only the focused row, otherwise
                    // an empty set. If StageCaptured refuses with InvalidOperationException, its
                    // message goes to the status line.
                    fdl._selection.StageCaptured(fdl._selection.Marks.Count == 0
                        ? fdl._focus != 0
                            ? ImmutableHashSet.Create(fdl._focus)
                            : ImmutableHashSet<ulong>.Empty
                        : fdl._selection.Marks);
                    fdl.RefreshSelection();
                }
                catch (InvalidOperationException ex)
                {
                    fdl._status.Text = ex.Message;
                }
            }

            internal void ReviewCapturedAll_Click(object? sender, RoutedEventArgs e)
            {
                fdl.ReviewCapturedAsync(true);
            }

            internal void ReviewCleanup_Click(object? sender, RoutedEventArgs e)
            {
                fdl.ReviewCleanupAsync(AnalysisVerb.Delete, false);
            }

            internal void ReviewCleanupExpanded_Click(object? sender, RoutedEventArgs e)
            {
                fdl.ReviewCleanupAsync(AnalysisVerb.Delete, true);
            }

            internal void ReviewCaptured_Click(object? sender, RoutedEventArgs e)
            {
                fdl.ReviewCapturedAsync(false);
            }

            internal void ReviewDuplicates_Click(object? sender, RoutedEventArgs e)
            {
                fdl.ReviewDuplicatesAsync();
            }

            internal void ShowAll_Click(object? sender, RoutedEventArgs e)
            {
                // A null visibility owner means no owner narrows the rows, so all of them are
                // shown.
                fdl._visibilityOwner = null;
                fdl.RefreshSelection();
            }

            internal void ClearBasket_Click(object? sender, RoutedEventArgs e)
            {
                fdl._selection.ClearBasket();
                fdl.RefreshSelection();
            }

            internal void List_KeyDown(object? sender, KeyEventArgs args)
            {
                // Space on a row check box belongs to the check box itself.
                if (args.Key == Key.Space && fdl._window.FocusManager?.GetFocusedElement() is CheckBox) return;
                // Enter and Space are always handled. Any other key is handled only if it resolves
                // to a command in the indexed-table context.
                if (args.Key is Key.Enter or Key.Space
                    || fdl._window.ResolveAnalysisKey(args, CommandContext.IndexedTable) is not null)
                    fdl.HandleKeys(args);
            }

            internal void List_PointerPressed(object? sender, PointerPressedEventArgs args)
            {
                // Only the first left press starts an interaction. The pressed flag keeps
                // Interaction(true) and Interaction(false) paired.
                if (!pressed && args.GetCurrentPoint(fdl._list).Properties.IsLeftButtonPressed)
                {
                    pressed = true;
                    pointer = args.Pointer;
                    fdl.Interaction(true);
                }
            }

            internal void EndPress()
            {
                if (pressed)
                {
                    pressed = false;
                    pointer = null;
                    fdl.Interaction(false);
                }
            }

            internal void PointerReleased(object? sender, PointerReleasedEventArgs args)
            {
                // Only the release of the pointer that started the press ends it.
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
                // Reattaching to the visual tree must not subscribe the window handlers a second
                // time.
                if (wired) return;
                wired = true;
                // This is registered on the window with handledEventsToo, so a release outside the
                // list, or one another control already handled, still ends the press.
                fdl._window.AddHandler<PointerReleasedEventArgs>(InputElement.PointerReleasedEvent,
                    PointerReleased, RoutingStrategies.Bubble, true);
                fdl._window.Deactivated += Window_Deactivated;
            }

            internal void List_DetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
            {
                if (wired)
                {
                    wired = false;
                    fdl._window.RemoveHandler<PointerReleasedEventArgs>(InputElement.PointerReleasedEvent,
                        PointerReleased);
                    fdl._window.Deactivated -= Window_Deactivated;
                }
                // Detaching always ends any open press, so the interaction is never left running.
                EndPress();
            }
        }
    }
}

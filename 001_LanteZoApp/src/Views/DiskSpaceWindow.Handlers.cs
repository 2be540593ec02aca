/*
 * Small handler objects nested in DiskSpaceWindow, each holding the state captured for one dialog,
 * row, tab or window and exposing methods wired up as event handlers or callbacks. Several keep a
 * back-reference to the window and use its private fields (_dialogs, _sessions, _items,
 * _indexedClosures) to show dialogs, route keys, close tabs or tear down sessions. The report,
 * reviewed-copy and root-mapping dialog classes recompute their status text from their controls
 * whenever a selection or checkbox changes. Dialog close requests are posted to the UI dispatcher
 * instead of running inside the current handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.Core.Commands;
using LanteZo.Core.Analysis;
using System.Collections.Generic;
using System.Collections.Immutable;
using LanteZo.App.ViewModels;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Search;

namespace LanteZo.App.Views
{
    public sealed partial class DiskSpaceWindow : Window
    {

        private sealed class ResourceLimitsHandler
        {
            public DiskSpaceWindow owner;

            public string scratchDirectory;

            public Func<long?> reservedBytes;

            public ResourceLimitsHandler ( ) { }

            /// <summary>
            /// reservedBytes is invoked on every call, so the limits dialog gets the reservation
            /// current at click time rather than one captured when the handler was built; the
            /// returned task is not awaited here.
            /// </summary>
            internal void ShowLimits ( ) { this.owner.ShowResourceLimitsAsync(this.scratchDirectory, this.reservedBytes()); }
        }

        private sealed partial class ComparisonReportDialog
        {
            public ComboBox format;

            public ComboBox scope;

            public ComboBox size;

            public TextBlock detail;

            public bool chartAvailable;

            public DialogCloser closer;

            public Action closeAction;

            public ComparisonReportDialog ( ) { }

            /// <summary>
            /// Format indexes 0 to 2 map straight onto AnalysisReportFormat; 3 and above select an
            /// image chart, with ChartFormat set to index minus 3 and the report format falling
            /// back to Markdown. Scope index 1 means Differences, anything else Folder. Size 0
            /// gives 960x720, 2 gives 1600x1200, any other index 1280x960. Example: format 4, size
            /// 2 yields Markdown, ChartFormat 1, 1600x1200.
            /// </summary>
            internal ReportOptions BuildOptions ( ) { return new ReportOptions(format.SelectedIndex < 3 ? (AnalysisReportFormat)format.SelectedIndex : AnalysisReportFormat.Markdown, scope.SelectedIndex == 1 ? AnalysisReportScope.Differences : AnalysisReportScope.Folder, redact.IsChecked == true) { ComparisonReport = true, ChartFormat = format.SelectedIndex >= 3 ? (AnalysisChartFormat?)(format.SelectedIndex - 3) : null, ChartWidth = size.SelectedIndex == 0 ? 960 : size.SelectedIndex == 2 ? 1600 : 1280, ChartHeight = size.SelectedIndex == 0 ? 720 : size.SelectedIndex == 2 ? 1200 : 960 }; }

            /// <summary>
            /// For chart formats, the size picker is shown, scope is locked and forced back to
            /// index 0; the nested Refresh that the scope change can trigger then sees index 0 and
            /// does not reset it again. Detail text is only rebuilt once both combos have a
            /// selection (index -1 means none), with a hint appended when an image is chosen but no
            /// chart is available.
            /// </summary>
            internal void Refresh ( ) { var chart = format.SelectedIndex >= 3; size.IsVisible = chart; scope.IsEnabled = !chart; if (chart && scope.SelectedIndex != 0) scope.SelectedIndex = 0; if (format.SelectedIndex >= 0 && scope.SelectedIndex >= 0) detail.Text = this.BuildOptions().Description + (chart && !chartAvailable ? " Select an available comparison Treemap or Sunburst before exporting an image." : ""); }

            internal void OnFormatChanged ( object a, SelectionChangedEventArgs b ) { this.Refresh(); }

            internal void OnScopeChanged ( object a, SelectionChangedEventArgs b ) { this.Refresh(); }

            internal void OnSizeChanged ( object a, SelectionChangedEventArgs b ) { this.Refresh(); }

            internal void OnRedactChanged ( object a, RoutedEventArgs b ) { this.Refresh(); }

            /// <summary>
            /// ??= caches the close delegate on the first request so later requests reuse the same
            /// Action, and Post defers the close to a later dispatcher pass so it never runs inside
            /// the event that asked for it.
            /// </summary>
            internal void RequestClose ( ) { Dispatcher.UIThread.Post(this.closeAction ??= this.CloseDialog); }

            internal void CloseDialog ( ) { this.closer.Close(false); }

            /// <summary>
            /// Accepts only format 0 to 4 and scope 0 or 1; image formats 3 and 4 additionally need
            /// chartAvailable, matching the hint Refresh shows.
            /// </summary>
            internal bool CanConfirm ( ) { return (format.SelectedIndex is >= 0 and <= 4 && scope.SelectedIndex is 0 or 1) && ((format.SelectedIndex < 3) || this.chartAvailable); }
        }

        private sealed class CoverageDetailsHandler
        {
            public DiskSpaceWindow owner;

            public Func<string> details;

            public Func<DialogCloser, Control> unread;

            public Func<DialogCloser, Task<Control?>> unreadAsync;

            public CoverageDetailsHandler ( ) { }

            /// <summary>
            /// The dialog-open check runs both before and after the optional await, because another
            /// dialog can open while unreadAsync is running. The synchronous unread builder is
            /// tried first and the async one only when it yields null. Nothing is shown if there is
            /// neither text nor extra content. If the dialog result is a Func&lt;Task&gt;, it is
            /// awaited after the dialog returns, letting the content hand back work to run once it
            /// closes.
            /// </summary>
            internal async void ShowDetails ( )
            {
                if (this.owner._dialogs.IsOpen) return;
                var closer = new DialogCloser();
                var text = this.details();
                var content = this.unread?.Invoke(closer);
                if (content is null && this.unreadAsync is not null) content = await this.unreadAsync(closer);
                if (this.owner._dialogs.IsOpen) return;
                if (text?.Length > 0 || content is not null)
                {
                    var info = new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap };
                    // Without extra content the text block is the whole body; otherwise text sits
                    // above the content with 14 units of spacing.
                    Control innerContent = content is null ?
                        info :
                        new StackPanel { Spacing = 14, Children = {
                        info,
                        content
                    } };

                    var result = await this.owner._dialogs.ShowCustomAsync("Coverage details", innerContent, [new DialogButton("Close", true, true, true, false)], null, null, closer);
                    if (result is Func<Task> execute) await execute();
                }
            }
        }

        private sealed class ReviewedCopyDialog
        {
            /// <summary>
            /// PathIds of the rows currently ticked for copying; Refresh derives the skipped count
            /// from this set and rows.Length.
            /// </summary>
            public HashSet<ulong> included;

            public DialogCloser closer;

            public ImmutableArray<AnalysisReviewedCopyRow> rows;

            public CancellationToken cancellation;

            public TextBlock count;

            public TextBlock conflict;

            public DialogButtonPresentation confirm;

            public Action closeAction;

            public ReviewedCopyDialog ( ) { }

            internal void RequestClose ( ) { Dispatcher.UIThread.Post(this.closeAction ??= this.CloseDialog); }

            internal void CloseDialog ( ) { this.closer.Close(false); }

            /// <summary>
            /// Only included rows count, grouped by Name ignoring case, so including "Report.txt"
            /// and "report.TXT" together is a conflict, while an excluded duplicate is not.
            /// </summary>
            internal bool HasNameConflict ( ) { return rows.Where(row => this.included.Contains(row.PathId)).GroupBy(row => row.Name, StringComparer.OrdinalIgnoreCase).Any(group => group.Skip(1).Any()); }

            /// <summary>
            /// Confirming needs an uncancelled token, at least one included file and no shared
            /// output name.
            /// </summary>
            internal bool CanConfirm ( ) { return !this.cancellation.IsCancellationRequested && this.included.Count > 0 && !this.HasNameConflict(); }

            /// <summary>
            /// Example: 10 rows with 3 included shows "3 included · 7 skipped" and "Queue copy of 3
            /// files"; exactly one switches to the singular label. The conflict line is hidden
            /// whenever its text is empty.
            /// </summary>
            internal void Refresh ( ) { this.count.Text = $"{this.included.Count:N0} included · {this.rows.Length - this.included.Count:N0} skipped"; this.conflict.Text = this.HasNameConflict() ? "Included files share an output filename. Clear Include for all but one file with each name." : ""; this.conflict.IsVisible = this.conflict.Text.Length > 0; this.confirm.Update(new(this.included.Count == 1 ? "Queue copy of 1 file" : $"Queue copy of {this.included.Count:N0} files")); }
        }

        private sealed partial class ReviewedCopyRowHandler
        {
            public AnalysisReviewedCopyRow row;

            public ReviewedCopyDialog dialog;

            public ReviewedCopyRowHandler ( ) { }

            internal void OnIncludeChanged ( object a, RoutedEventArgs b )
            {
                // HashSet Add and Remove are idempotent, so a repeated check event cannot
                // double-count a row.
                if (this.include.IsChecked == true) this.dialog.included.Add(this.row.PathId); else this.dialog.included.Remove(this.row.PathId);
                this.dialog.Refresh();
            }
        }

        private sealed class RootMappingDialog
        {
            public List<(RootBinding Previous, ComboBox Box)> choices;

            public TextBlock status;

            public RootBinding[] previous;

            public RootBinding[] current;

            public EventHandler<SelectionChangedEventArgs> choiceChanged;

            public RootMappingDialog ( ) { }

            internal ImmutableDictionary<string, string>? BuildMapping ( )
            {
                var builder = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
                // The key is the id of the root in the selected choice and the value is the id of
                // the tuple's Previous binding; combos whose choice has no Root are skipped. If
                // two combos select the same root, TryAdd fails and the whole mapping is null
                // rather than a partial one.
                foreach (var item in this.choices) if (item.Box.SelectedItem is RootMappingChoice choice && choice.Root is { } oldRoot && !builder.TryAdd(oldRoot.Id, item.Previous.Id)) return null;
                return builder.ToImmutable();
            }

            /// <summary>
            /// Three cases: null mapping means a duplicate selection, zero pairs asks for at least
            /// one, otherwise a count summary. Example: 2 pairs with 3 Previous and 2 Current roots
            /// is not a full pairing, so the partial-mapping sentence is added.
            /// </summary>
            internal void RefreshStatus ( ) { var mapping = this.BuildMapping(); this.status.Text = mapping is null ? "Each Previous root can map to only one Current root." : mapping.Count == 0 ? "Choose at least one compatible root pair. Roots with different entry or name rules cannot be paired here." : mapping.Count.ToString("N0") + " pairs selected · " + this.previous.Length.ToString("N0") + " Previous roots · " + this.current.Length.ToString("N0") + " Current roots. " + (mapping.Count == this.previous.Length && mapping.Count == this.current.Length ? "All active roots are paired; other compatibility checks still apply." : "Partial mappings retain unknown relationships and have no qualified combined difference."); }

            internal void OnChoiceChanged ( object a, SelectionChangedEventArgs b ) { this.RefreshStatus(); }

            /// <summary>
            /// Both the duplicate case (null) and an empty mapping count as having no usable
            /// mapping.
            /// </summary>
            internal bool HasMapping ( ) { var mapping = this.BuildMapping(); return mapping is not null && mapping.Count > 0; }
        }

        private sealed class RootChoiceDetail
        {
            public TextBlock detail;

            public ComboBox select;

            public RootChoiceDetail ( ) { }

            /// <summary>
            /// Rebuilt from the combo's current selection each time, falling back to a fixed
            /// message when the selection is not a choice carrying a root.
            /// </summary>
            internal void ShowDetail ( ) { this.detail.Text = this.select.SelectedItem is RootMappingChoice choice && choice.Root is { } root ? "Selected Previous [" + AnalysisNames.Display(root.Id, 256) + "]: " + AnalysisNames.Display(root.CanonicalLocator) : "No Previous root selected."; }

            internal void OnSelectionChanged ( object a, SelectionChangedEventArgs b ) { this.ShowDetail(); }
        }

        private sealed class VolumeCapacityHandler
        {
            public DiskSpaceWindow owner;

            public Func<ImmutableDictionary<string, AnalysisVolumeCapacity>> samples;

            public Func<ImmutableArray<RootBinding>> roots;

            public Func<UInt128?> fullAllocation;

            public Func<CapacityContext> currentAnalysis;

            public VolumeCapacityHandler ( ) { }

            internal async void OnClick ( object a, RoutedEventArgs b )
            {
                // Each provider is called at click time, so the capacity dialog sees the samples,
                // roots, allocation and analysis as they stand then.
                await this.owner.ShowVolumeCapacityAsync(this.samples(), this.roots(), this.fullAllocation(), this.currentAnalysis());
            }
        }

        private sealed class IndexedCloseTracker
        {
            public Task close;

            public DiskSpaceWindow owner;

            public IndexedCloseTracker ( ) { }

            /// <summary>
            /// Awaits a close task started elsewhere and records any failure instead of letting it
            /// escape. The finally block always removes the task from _indexedClosures, but
            /// refreshes the notice only while the window is still open, since OnClosed sets
            /// _closed first.
            /// </summary>
            internal async Task TrackAsync ( )
            {
                try
                {
                    await this.close;
                }
                catch (Exception ex)
                {
                    this.owner.RecordIndexedCloseFailure(ex);
                }
                finally
                {
                    this.owner._indexedClosures.Remove(this.close);
                    if (!this.owner._closed) this.owner.RefreshIndexedCloseNotice();
                }
            }
        }

        private sealed partial class CommandFrameFocus
        {
            public Border frame;

            public CommandFrameFocus ( ) { }

            /// <summary>
            /// Only IsEnabled changes matter. The frame is focusable only while the command is
            /// disabled, so keyboard focus has somewhere to rest. Focus is read before Focusable
            /// changes; if the frame held it and the command just became enabled, focus moves to
            /// the command as a Tab navigation.
            /// </summary>
            internal void OnPropertyChanged ( object a, AvaloniaPropertyChangedEventArgs change )
            {
                if (change.Property != InputElement.IsEnabledProperty) return;
                var focused = this.frame.IsFocused;
                this.frame.Focusable = !command.IsEnabled;
                if (focused && command.IsEnabled) command.Focus(NavigationMethod.Tab);
            }
        }

        private sealed class WindowHandlers
        {
            public LanteZo.App.Services.AppServices services;

            public DiskSpaceWindow owner;

            public WindowHandlers ( ) { }

            /// <summary>
            /// Returns the saved width and height unchanged, nulls included; the caller decides
            /// what a missing value means.
            /// </summary>
            internal (double?, double?) LoadSize ( ) { return (this.services.Settings.DiskUsageWidth, this.services.Settings.DiskUsageHeight); }

            internal void SaveSize ( Size size )
            {
                this.services.Settings.DiskUsageWidth = size.Width;
                this.services.Settings.DiskUsageHeight = size.Height;
                // Settings are written immediately after both dimensions are updated.
                this.services.SaveSettings();
            }

            internal IInputElement FocusTarget ( ) { return this.owner._tabs; }

            internal void NewAnalysis ( ) { owner._newAnalysis?.Invoke(); }

            internal void OnKeyDown ( object a, KeyEventArgs e )
            {
                var selected = this.owner._tabs.SelectedIndex;
                // A tab index outside _sessions, including -1 when no tab is selected, falls
                // through to the empty-window key handling.
                if (selected < 0 || selected >= this.owner._sessions.Count) { this.owner.HandleEmptyWindowKeys(e); return; }
                var session = this.owner._sessions[selected];
                // Tab-level shortcuts get first refusal; the session only sees keys that
                // HandleTabKeys did not handle.
                if (!this.owner.HandleTabKeys(session, e)) session.HandleKeys(e);
            }

            internal void OnClosing ( object a, WindowClosingEventArgs e )
            {
                // An explicit forced close, or an application or OS shutdown, passes through
                // without any prompt.
                var force = this.owner._forceClose || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown;
                if (force) return;
                if (this.owner.HasTemporaryWork)
                {
                    // Temporary work cancels this close attempt; _askingClose keeps repeated
                    // attempts from starting a second confirmation while one is already open.
                    e.Cancel = true;
                    if (!this.owner._askingClose) _ = this.owner.ConfirmCloseAsync();
                }
            }

            internal void OnClosed ( object a, EventArgs b )
            {
                // Set first so IndexedCloseTracker instances that finish later skip refreshing the
                // notice.
                this.owner._closed = true;
                this.owner._admissionPool.Changed -= this.owner.AdmissionChanged;
                this.owner._indexedLifetime.Cancel();
                this.owner._dialogs.CancelAll();
                foreach (var session in this.owner._sessions)
                    session.Dispose();
                this.owner._sessions.Clear();
                // The indexed lifetime is cancelled above but disposed here only when no indexed
                // work is pending; otherwise it is left undisposed at this point.
                if (this.owner._pendingIndexed == 0) this.owner._indexedLifetime.Dispose();
            }
        }

        private sealed class KeymapDefaults
        {
            public Keymap defaults;

            public KeymapDefaults ( ) { }

            /// <summary>
            /// Hands back the stored Keymap instance itself.
            /// </summary>
            internal Keymap GetDefaults ( ) { return this.defaults; }
        }

        private sealed partial class TabCloseHandler
        {
            public DiskSpaceWindow owner;

            public TabCloseHandler ( ) { }

            internal void OnCloseClick ( object a, RoutedEventArgs b )
            {
                // The clicked button's enclosing TabItem is located in _items, and that index is
                // used for _sessions, so both lists must stay in the same order; a button outside
                // any tab, or an index with no session, is ignored.
                var index = this.close.FindAncestorOfType<TabItem>() is { } item ? this.owner._items.IndexOf(item) : -1;
                if (index >= 0 && index < this.owner._sessions.Count) _ = this.owner.CloseTabAsync(this.owner._sessions[index]);
            }
        }

        private sealed class ActionClickHandler
        {
            public Action action;

            public ActionClickHandler ( ) { }

            internal void OnClick ( object a, RoutedEventArgs b ) { this.action(); }
        }

        private sealed class TabNameHandler
        {
            public DiskSpaceWindow owner;

            public TabItem self;

            public string name;

            public TabNameHandler ( ) { }

            /// <summary>
            /// The tab's own item is excluded, so keeping its current name never counts as taken;
            /// headers are compared with object Equals.
            /// </summary>
            internal bool IsTaken ( string candidate ) { return this.owner._items.Any(item => item != this.self && Equals(item.Header, candidate)); }

            /// <summary>
            /// Example: name "Scan" and value 2 give "Scan · 2", with the number formatted for the
            /// current culture.
            /// </summary>
            internal string FormatName ( int value ) { return this.name + " · " + value.ToString(CultureInfo.CurrentCulture); }
        }

        private sealed class EnterKeyHandler
        {
            public TextBox box;

            public EnterKeyHandler ( ) { }

            /// <summary>
            /// Only Enter sets the attached property, and it is set to true and never reset here.
            /// </summary>
            internal void OnKeyDown ( object a, KeyEventArgs e ) { if (e.Key == Key.Enter) this.box.SetValue(DiskSpaceWindow.EnterPressedProperty, true); }
        }

        private sealed class DialogCloseHandler
        {
            public DialogCloser closer;

            public Action closeAction;

            public DialogCloseHandler ( ) { }

            /// <summary>
            /// Same cached-delegate, posted close as the other dialogs, so the close runs after the
            /// current handler returns.
            /// </summary>
            internal void RequestClose ( ) { Dispatcher.UIThread.Post(this.closeAction ??= this.CloseDialog); }

            internal void CloseDialog ( ) { this.closer.Close(false); }
        }
    }
}

/*
 * The constructor builds a three-row grid: a START panel created with the window, the
 * inventory-only flag and CompleteAnalysisAsync, then a single-selection list of the Model.Rows
 * tree items, then a footer with Insights and Errors buttons. Tunnelling pointer and key handlers
 * on the list turn Shift and Control/Meta gestures into Model range and focus calls before the
 * ListBox runs its own selection handling. Each small nested class holds a session reference plus
 * a few captured values and exposes handler methods, so buttons, expanders, unread-entry dialogs
 * and the comparison panel send their events back into the session and its Model. ComparisonPanel
 * keeps the comparison list, its query controls and Model.ComparisonView in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using PDFtoImage;
using SkiaSharp;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        public SessionView(DiskSpaceWindow window, bool unavailable)
        {
            // _window is assigned first because the list handlers below read _window._dialogs and
            // _window._scrollPositions.
            _window = window;
            Model.BeginListening();
            DataContext = Model;
            // Row 0 (Auto) holds the start panel, row 1 (star) lets the list fill the remaining
            // height, and row 2 (Auto) holds the footer.
            RowDefinitions = RowDefinitions.Parse("Auto,*,Auto");
            _inventoryOnly = unavailable;
            Row(new START(window, unavailable, CompleteAnalysisAsync), 0);

            ListBox list = new()
            {
                ItemsSource = Model.Rows,
                ItemTemplate = new FuncDataTemplate<AnalysisTreeItem>((item, _) => item is null ? null : Tree(item)) { SupportsRecycling = true },
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                SelectionMode = SelectionMode.Single
            };
            _list = list;
            KeyboardNavigation.SetTabNavigation(list, KeyboardNavigationMode.Contained);
            AutomationProperties.SetName(list, "Disk usage");
            // Any change to the list's bounds removes the window's stored scroll position for this
            // view's _path.
            list.GetPropertyChangedObservable(BoundsProperty).Subscribe(_ => _window._scrollPositions.Remove(_path));
            // This is shared by every press on this list and is only ever set to true. Only the
            // first modified press calls Model.Interaction(true) and captures the pointer.
            bool modifiedPress = false;
            // Tunnel routing runs this before the ListBox's own press handling, so setting Handled
            // keeps the default selection from acting on Shift and Control/Meta clicks.
            list.AddHandler(PointerPressedEvent, (_, e) =>
            {
                if (_disposed || _window._dialogs.IsOpen) return;
                // Only left-button presses whose modifiers are limited to Control, Shift and Meta
                // are handled here. An Alt press, for example, passes straight to the list.
                if (!e.GetCurrentPoint(list).Properties.IsLeftButtonPressed ||
                    (e.KeyModifiers & ~(KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0 || e.Source is not Visual visual) return;
                // The event source is usually a child visual inside the row, so the nearest
                // ListBoxItem ancestor is looked up.
                ListBoxItem? container = visual as ListBoxItem ?? visual.GetVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();
                // The item must be one of the current row instances by reference, so a press on a
                // container holding any other item does nothing.
                if (container?.Content is not AnalysisTreeItem item || !Model.Rows.Any(row => ReferenceEquals(row, item))) return;
                if (e.KeyModifiers != KeyModifiers.None && !modifiedPress)
                {
                    modifiedPress = true;
                    Model.Interaction(true);
                    e.Pointer.Capture(list);
                }
                // Shift takes precedence over Control/Meta. Shift+Control passes true to
                // FocusTableRange, and the row gets keyboard focus only when that call reports
                // success.
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0)
                {
                    e.Handled = true;
                    if (Model.FocusTableRange(item.Key, (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0))
                        container.Focus();
                    return;
                }
                // Control/Meta alone sets focus through Model.Focus(key, true, false). A plain
                // click is not marked handled, so the list's normal selection runs after the click
                // is recorded as the anchor for later Shift ranges.
                if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
                {
                    e.Handled = true;
                    Model.Focus(item.Key, true, false);
                    container.Focus();
                }
                else Model.SetTableAnchor(item.Key);
            }, RoutingStrategies.Tunnel);
            list.AddHandler(KeyDownEvent, (_, e) =>
            {
                // Only Shift navigation, optionally with Control/Meta, is handled here, so
                // unshifted keys keep the list's default behaviour. Returning on empty rows keeps
                // every index below valid.
                if (_disposed || _window._dialogs.IsOpen || (e.KeyModifiers & KeyModifiers.Shift) == 0 ||
                    (e.KeyModifiers & ~(KeyModifiers.Control | KeyModifiers.Meta | KeyModifiers.Shift)) != 0 || Model.Rows.IsEmpty) return;
                switch (e.Key)
                {
                    case Key.PageUp: case Key.PageDown: case Key.Home: case Key.End: case Key.Up: case Key.Down: break;
                    default: return;
                }
                e.Handled = true;
                int index = -1;
                // index stays -1 when the focused key is not among the current rows.
                for (int i = 0; i < Model.Rows.Length; i++) if (Model.Rows[i].Key == Model.Selection.Focus) { index = i; break; }
                // With no focused row, row 0's container is measured instead. A container that is
                // not realized gives null and therefore height 0.
                Control? current = list.ContainerFromIndex(Math.Max(0, index));
                double height = current?.Bounds.Height ?? 0;
                // The page size is the number of rows that fit: a 300 px list with 24 px rows
                // gives 12.5, truncated to 12 and clamped to 1..Rows.Length. An unknown or
                // non-finite height falls back to 1.
                int jump = height > 0 && double.IsFinite(height) && double.IsFinite(list.Bounds.Height)
                    ? (int)Math.Clamp(list.Bounds.Height / height, 1, Model.Rows.Length) : 1;
                // With no focused row, Up and PageUp start from the last row and Down and PageDown
                // from the first. Otherwise moves are clamped, so index 3 with a page size of 12
                // and PageUp lands on 0.
                int target = e.Key switch
                {
                    Key.Up => index < 0 ? Model.Rows.Length - 1 : Math.Max(0, index - 1),
                    Key.Down => index < 0 ? 0 : Math.Min(Model.Rows.Length - 1, index + 1),
                    Key.Home => 0,
                    Key.End => Model.Rows.Length - 1,
                    Key.PageUp => index < 0 ? Model.Rows.Length - 1 : Math.Max(0, index - jump),
                    _ => index < 0 ? 0 : Math.Min(Model.Rows.Length - 1, index + jump)
                };
                // If the Model rejects the range, the list neither scrolls nor takes focus.
                if (!Model.FocusTableRange(Model.Rows[target].Key, (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)) return;
                // This scrolls to the list's selected item as it stands after FocusTableRange has
                // run.
                if (list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem);
                list.Focus();
            }, RoutingStrategies.Tunnel);
            Row(list, 1, 1, 2);

            Border footer = Border();
            footer.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(14, 10),
                Children =
                {
                    new Button { Content = "Insights", Classes = { "accent" } }.With(button =>
                    {
                        button.Click += (_, _) => ToggleInsights();
                        AutomationProperties.SetName(button, "Show analysis insights");
                        Tip(button, "Review notable folders and graph types.");
                    }),
                    new Button { Content = "Errors" }.With(errors =>
                    {
                        // The problem list and its truncation flag are read when the button is
                        // clicked, not when the footer is built.
                        errors.Click += (_, _) => _window.ShowProblems(Model.Problems, Model.Progress.ProbesAreTruncated);
                        ErrorCount(errors);
                        AutomationProperties.SetName(errors, "Show analysis errors");
                        Tip(errors, "Review entries that could not be measured.");
                    })
                }
            };
            Row(footer, 2);
            Closed += (_, _) => Dispose();
        }

        /// <summary>
        /// Connects the "always show options" check box to the saved settings.
        /// </summary>
        internal sealed class OptionsPreference
        {
            public SessionView session = null!;
            public AppServices services = null!;

            internal void OnAlwaysShowOptionsChanged(object? sender, RoutedEventArgs e)
            {
                bool alwaysShow = session._alwaysShowOptions.IsChecked ?? false;
                // A null check state and missing preferences both count as false. Settings are
                // written only when the stored value actually differs.
                if ((services.Settings.AnalysisPreferences?.AlwaysShowOptions ?? false) == alwaysShow) return;
                // The record 'with' copy keeps all other preferences, or defaults when none exist,
                // and changes only AlwaysShowOptions.
                services.Settings.AnalysisPreferences = (services.Settings.AnalysisPreferences ?? new AnalysisPreferences()) with { AlwaysShowOptions = alwaysShow };
                services.SaveSettings();
            }
        }

        internal sealed class FolderScan
        {
            public SessionView session = null!;
            public string folder = "";
            public string shown = "";

            internal void OnClick(object? sender, RoutedEventArgs e)
            {
                // The scan task is discarded, so the click handler returns at once. The label
                // prefixes shown with "Scan " and ties progress to _scanPanelFolder.
                _ = session.ScanLocationAsync(folder, "Scan " + shown, session._scanPanelFolder);
            }
        }

        internal sealed partial class VolumeScan
        {
            public SessionView session = null!;
            public AnalysisStartVolume volume = null!;
            public string root = "";

            internal void OnClick(object? sender, RoutedEventArgs e)
            {
                // The scan targets volume.Root. The root string only forms the "the … volume"
                // label.
                _ = session.ScanLocationAsync(volume.Root, "the " + root + " volume", button);
            }
        }

        internal sealed partial class LocationScan
        {
            public SessionView session = null!;
            public string folder = "";
            public string shown = "";

            internal void OnClick(object? sender, RoutedEventArgs e)
            {
                // The path and the label passed to ScanLocationAsync are taken unchanged from the
                // captured values.
                _ = session.ScanLocationAsync(folder, shown, button);
            }
        }

        internal sealed class LocationMatch
        {
            public string location = "";

            /// <summary>
            /// The static object.Equals compares the Tag with the location string by value. A null
            /// Tag never matches, because location is never null by default.
            /// </summary>
            internal bool Matches(Button other) => Equals(other.Tag, location);
        }

        internal sealed class ExpanderToggle
        {
            public SessionView session = null!;
            public AnalysisTreeItem item = null!;

            internal void OnClick(object? sender, RoutedEventArgs e)
            {
                // Marking the click handled stops it from bubbling further up the visual tree.
                e.Handled = true;
                // The new state is always the inverse of what the Model reports at click time.
                session.Model.SetExpanded(item.Key, !session.Model.IsExpanded(item.Key));
            }
        }

        internal sealed class SelectionFocus
        {
            public SessionView session = null!;
            public AnalysisTreeItem item = null!;

            internal void Restore()
            {
                // Does nothing once the session is disposed, when focus has moved to another key,
                // or when the list has no selection, so a late call cannot move focus onto the
                // wrong row.
                if (session._disposed || session.Model.Selection.Focus != item.Key || session._list.SelectedIndex < 0) return;
                // The container may be null when the selected row is not realized, and then focus
                // is left as it is.
                session._list.ContainerFromIndex(session._list.SelectedIndex)?.Focus();
            }
        }

        internal sealed class UnreadActions
        {
            public DialogCloser closer = null!;
            public SessionView session = null!;
            public AnalysisUnreadItem item = null!;

            /// <summary>
            /// Each action passes its matching Task-returning method to closer.Close instead of
            /// running it directly.
            /// </summary>
            internal void OnReveal(object? sender, RoutedEventArgs e) => closer.Close(RevealAsync);

            internal Task RevealAsync() => session.RevealUnreadAsync(item);

            internal void OnShowInResults(object? sender, RoutedEventArgs e) => closer.Close(ShowInResultsAsync);

            /// <summary>
            /// ShowInResults is synchronous, so it is wrapped in a completed task to fit the same
            /// delegate shape as the other actions.
            /// </summary>
            internal Task ShowInResultsAsync()
            {
                session.Model.ShowInResults(item.Key);
                return Task.CompletedTask;
            }

            internal void OnRescan(object? sender, RoutedEventArgs e) => closer.Close(RescanAsync);

            internal Task RescanAsync() => session.RescanUnreadAsync(item);
        }

        internal sealed partial class ComparisonPanel
        {
            public AnalysisComparisonResult comparison = null!;
            public SessionView session = null!;
            public TextBox query = null!;
            public ComboBox querySide = null!;
            public Border growth = null!;
            public TextBlock queryError = null!;
            public ComboBox status = null!;
            public ComboBox sort = null!;
            public ListBox list = null!;
            public bool updatingRows;
            public TextBlock count = null!;
            public string totals = "";
            public string comparisonKind = "";
            public AnalysisComparisonView savedView = null!;

            /// <summary>
            /// Builds a totals line from the known value in the comparison metric, then
            /// identity-unverified bytes when nonzero, then the number of unavailable measurements.
            /// Missing values of 2 and 3, for example, add " · 5 unavailable measurements". The
            /// checked sum throws OverflowException past ulong range. exact switches between
            /// ExactBytes and Bytes.
            /// </summary>
            internal string Total(AnalysisTotals total, bool exact = false)
            {
                if (!total.CompatibleBasis) return "No combined total · incompatible bases";
                return ComparisonValue(AnalysisMeasurement.Known(total.Known), comparison.Metric, exact) + " known" +
                    (total.IdentityUnverified > UInt128.Zero
                        ? " + " + (exact ? DiskSpaceViewModel.ExactBytes(total.IdentityUnverified) : DiskSpaceViewModel.Bytes(total.IdentityUnverified)) + " identity-unverified"
                        : "") +
                    (total.Missing.Count > 0
                        ? " · " + total.Missing.Values.Aggregate(0UL, (sum, value) => checked(sum + value)).ToString("N0") + " unavailable measurements"
                        : "");
            }

            internal void OnGrowthPreset(object? sender, RoutedEventArgs e)
            {
                // The preset applies only when Apply is enabled, the comparison is ready and its
                // values are comparable. It then fills the growth query, selects query side index
                // 1 and applies with true.
                if (!apply.IsEnabled || !session.Model.ComparisonReady || !comparison.Compatibility.ComparableValues) return;
                query.Text = GrowthRecipeQuery;
                querySide.SelectedIndex = 1;
                _ = ApplyQueryAsync(true);
            }

            internal void OnApply(object? sender, RoutedEventArgs e) => _ = ApplyQueryAsync(false);

            internal void OnQueryKeyDown(object? sender, KeyEventArgs e)
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                _ = ApplyQueryAsync(false);
            }

            /// <summary>
            /// The draft counts as changed when the text, the case-sensitivity box (null counts as
            /// false) or the side index differs from the applied view. Comparing the index with the
            /// cast QuerySide requires the combo items to follow the enum order.
            /// </summary>
            internal void UpdateDraftChanged()
            {
                if (session._disposed) return;
                AnalysisComparisonView view = session.Model.ComparisonView;
                session.Model.SetComparisonDraftChanged(query.Text != view.Query ||
                    (sensitive.IsChecked ?? false) != view.CaseSensitive ||
                    querySide.SelectedIndex != (int)view.QuerySide);
            }

            internal void MarkQueryChanged()
            {
                UpdateDraftChanged();
                // The reminder is shown only while Apply is enabled. The previously applied rows
                // stay in place until then.
                if (!session._disposed && apply.IsEnabled)
                    queryError.Text = "Query changed. Choose Apply comparison query; the last applied rows remain visible.";
            }

            internal void OnQueryTextChanged(object? sender, TextChangedEventArgs e) => MarkQueryChanged();

            internal void OnQuerySideChanged(object? sender, SelectionChangedEventArgs e) => MarkQueryChanged();

            internal void OnSensitiveChanged(object? sender, RoutedEventArgs e) => MarkQueryChanged();

            /// <summary>
            /// The running query is cancelled and the generation counter is bumped, so work started
            /// under the old generation can be told apart. The stored result is then disposed and
            /// dropped, and the view is reset. Refresh comes last so that, with no result left, it
            /// rebuilds from comparison.Rows.
            /// </summary>
            internal void ClearQuery()
            {
                session._comparisonQueryCancel?.Cancel();
                session._comparisonQueryGeneration++;
                query.Text = "";
                unknown.IsChecked = false;
                unknown.IsVisible = false;
                list.ItemsSource = null;
                session._comparisonQueryResult?.Dispose();
                session._comparisonQueryResult = null;
                session.Model.SetComparisonView(session.Model.ComparisonView with { Query = "", ShowUnknown = false });
                UpdateDraftChanged();
                queryError.Text = "All observations · no query applied.";
                Refresh();
            }

            /// <summary>
            /// An empty Border stands in for a null row. Each side line shows its first path, so
            /// every present entity needs at least one path.
            /// </summary>
            internal Control BuildRow(AnalysisComparisonRow? row, INameScope _)
            {
                if (row is null) return new Border();
                StackPanel panel = new() { Spacing = 4, Margin = new Thickness(8, 6) };
                string summary = ChangeLabel(row.Change) + " · " + ComparisonDelta(row.Delta, comparison.Metric, false) + " · " + RelativeChange(row);
                panel.Children.Add(session.SessionText(summary, 15));
                if (row.Current is { } current)
                    panel.Children.Add(session.SessionText("Current: " + current.Paths[0] + AliasCount(current) + " · " +
                        ComparisonValue(current.Value, comparison.Metric, false), null));
                if (row.Previous is { } previous)
                    panel.Children.Add(session.SessionText("Previous: " + previous.Paths[0] + AliasCount(previous) + " · " +
                        ComparisonValue(previous.Value, comparison.Metric, false), null));
                panel.Children.Add(session.SessionText(row.Evidence == AnalysisComparisonEvidence.Identity
                    ? "Compatible observed identity/version evidence"
                    : row.Evidence == AnalysisComparisonEvidence.Structural ? "Explicit structural comparison" : "Path-based observations", null));
                // The accessible name uses the current side's first path, else the previous one. A
                // row with no Current must therefore have a Previous.
                AutomationProperties.SetName(panel, summary + "; " + (row.Current?.Paths[0] ?? row.Previous!.Paths[0]));
                ToolTip.SetTip(panel, new RichTip("Observed difference", null,
                    row.Explanation + " " + row.Evidence + ". Inspect the entry for both path sets and measurement bases.",
                    [ComparisonExact(row, comparison.Metric)], null));
                return panel;
            }

            internal void Refresh()
            {
                // Returns unless the session is live, the comparison is ready and this panel's
                // list is still the session's comparison list, so a replaced panel cannot write
                // into the view.
                if (session._disposed || !session.Model.ComparisonReady || !ReferenceEquals(session._comparisonRows, list)) return;
                session.Model.SetComparisonView(session.Model.ComparisonView with
                {
                    Cohort = (AnalysisComparisonCohort)Math.Max(0, status.SelectedIndex),
                    Order = (AnalysisComparisonOrder)Math.Max(0, sort.SelectedIndex),
                    ShowUnknown = unknown.IsChecked ?? false
                });
                AnalysisComparisonQueryResult? result = session._comparisonQueryResult;
                // An applied query supplies either its uncertain matches or its confirmed matches,
                // depending on the check box. Without one, all comparison rows are used, then
                // filtered and ordered by cohort and order.
                IEnumerable<AnalysisComparisonRow> source = result is not null
                    ? (unknown.IsChecked ?? false) ? result.Unknown : result.Matches
                    : comparison.Rows;
                IEnumerable<AnalysisComparisonRow> projected = AnalysisComparisonProjection.Apply(source,
                    session.Model.ComparisonView.Cohort, session.Model.ComparisonView.Order);
                AnalysisComparisonRow? selected = list.SelectedItem as AnalysisComparisonRow;
                AnalysisComparisonView anchor = session.Model.ComparisonView;
                AnalysisComparisonRow[] rows = projected.ToArray();
                // When nothing is selected, the row is picked whose saved side holds FocusNode,
                // with 0 meaning no saved focus. SingleOrDefault throws InvalidOperationException
                // if two rows hold that node.
                selected ??= rows.SingleOrDefault(row => anchor.FocusNode != 0 &&
                    (anchor.PreviousFocus ? row.Previous : row.Current)?.NodeIds.Contains(anchor.FocusNode) == true);
                // While this is set, OnSelectionChanged ignores selection events raised by
                // swapping ItemsSource. The finally block clears it even if the assignment throws.
                updatingRows = true;
                try
                {
                    list.ItemsSource = rows;
                    // The earlier selection is restored only when the new rows still contain it.
                    if (selected is not null && rows.Contains(selected))
                        list.SelectedItem = selected;
                }
                finally
                {
                    updatingRows = false;
                }
                AnalysisComparisonQueryResult? applied = session._comparisonQueryResult;
                // This produces text such as "12 of 40 accounting rows · …". The second count is
                // always the full comparison, not the filtered source.
                count.Text = $"{rows.Length:N0} of {comparison.Rows.Length:N0} accounting rows · " +
                    $"{status.SelectedItem} · {sort.SelectedItem}{(applied is not null ? " · applied query" : "")}" +
                    (applied is not null ? $" · {applied.Unknown.Length:N0} uncertain query matches" : "") +
                    ". Shared aliases remain together. Totals above describe the full inventories.";
            }

            internal void OnStatusChanged(object? sender, SelectionChangedEventArgs e) => Refresh();

            internal void OnSortChanged(object? sender, SelectionChangedEventArgs e) => Refresh();

            internal void OnUnknownChanged(object? sender, RoutedEventArgs e) => Refresh();

            internal void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
            {
                // Uses the same guard as Refresh, plus updatingRows, so selection changes made by
                // Refresh are not written back into the view.
                if (session._disposed | updatingRows || !session.Model.ComparisonReady || !ReferenceEquals(session._comparisonRows, list)) return;
                AnalysisComparisonRow? row = list.SelectedItem as AnalysisComparisonRow;
                // The previous side is used only when the row has no current entity. The first
                // node id, or 0 when there is no row or id, becomes the focus that Refresh later
                // matches.
                bool previousFocus = row?.Current is null && row?.Previous is not null;
                AnalysisComparisonEntity? entity = previousFocus ? row?.Previous : row?.Current;
                ulong focus = entity?.NodeIds.FirstOrDefault() ?? 0;
                session.Model.SetComparisonView(session.Model.ComparisonView with { FocusNode = focus, PreviousFocus = previousFocus });
            }

            /// <summary>
            /// Tapping, pressing Enter and Inspect all open the same inspection with a null
            /// argument.
            /// </summary>
            internal void OnTapped(object? sender, TappedEventArgs e) => _ = session.InspectComparisonAsync(null);

            internal void OnListKeyDown(object? sender, KeyEventArgs e)
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                _ = session.InspectComparisonAsync(null);
            }

            internal void Inspect() => _ = session.InspectComparisonAsync(null);

            internal void CopySummary()
            {
                // Copies the metric, totals and comparison kind on separate lines, with an empty
                // second tuple element.
                _ = session.CopyCapturedTextAsync(($"{ComparisonMetric(comparison.Metric)}\n{totals}\n{comparisonKind}", ""), "the comparison summary");
            }

            /// <summary>
            /// Matches against savedView rather than the live ComparisonView, on the side that
            /// savedView.PreviousFocus picks.
            /// </summary>
            internal bool IsSavedFocus(AnalysisComparisonRow row) =>
                (savedView.PreviousFocus ? row.Previous : row.Current)?.NodeIds.Contains(savedView.FocusNode) == true;
        }
    }
}

/*
 * Builds and updates the location side of a disk-space analysis page. It edits the list of up to
 * 32 locations to analyze, filled by typing or through the platform folder and file pickers. It
 * also draws the breadcrumb trail and a typed-location box for moving between captured scopes, and
 * lays out one table row per analysis item. Most methods read from or call into `Model`, which
 * owns the tree, selection, breadcrumbs and status text. `_rootEditors` and the `_roots` panel
 * must stay in step, and every add or remove ends with `NameRootEditors` so the automation names
 * and remove-button state match the new order.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, DiskSpaceWindow.IAnalysisSessionView, IDisposable
    {
        /// <summary>
        /// Fixes the page height at 690 and wraps the view in a scroll viewer, which is kept in
        /// `_viewport`. Its `LayoutUpdated` event drives `ArrangeSessionViewport`, so the
        /// arrangement is redone after each layout pass.
        /// </summary>
        public ScrollViewer CreateViewport()
        {
            Height = 690;
            _viewport = AnalysisControlsViewport(this, "Analysis page");
            _viewport.Name = "AnalysisPageScroll";
            _viewport.LayoutUpdated += ArrangeSessionViewport;
            return _viewport;
        }

        /// <summary>
        /// A single-click (`open` false) on an item that is in the tree and sits deeper than the
        /// direct children of the current scope is first handled by `RevealInTable`. If that
        /// succeeds, the item is only marked when `toggleMark` asks for it, and focus does not
        /// move. In every other case, including when the reveal fails, `Model.Focus` runs normally.
        /// When opening a directory while the window is too narrow for the inspector,
        /// `InspectAsync` is started as well.
        /// </summary>
        private void ActivateItem(string key, bool toggleMark, bool open)
        {
            if (!open)
            {
                AnalysisTree tree = Model.Tree;
                if (tree != null
                    && tree.Items.ContainsKey(key)
                    && key != Model.Selection.Scope
                    && tree.ParentOf(key) != Model.Selection.Scope
                    && Model.RevealInTable(key))
                {
                    if (toggleMark)
                    {
                        Model.Focus(key, true, false);
                    }
                    return;
                }
            }

            Model.Focus(key, toggleMark, open);
            if (open && !InspectorFits)
            {
                AnalysisTree tree = Model.Tree;
                bool isDirectory = tree != null
                    && ImmutableDictionary.GetValueOrDefault(tree.Items, key)?.Kind == AnalysisKind.Directory;
                if (isDirectory)
                {
                    InspectAsync();
                }
            }
        }

        /// <summary>
        /// A disabled button does not take focus, so it is wrapped in a focusable `Border`. That
        /// border carries the tooltip, the accessible name and the help text that explain why the
        /// action is unavailable.
        /// </summary>
        private static Control Unavailable(string title, string reason)
        {
            var holder = new Border
            {
                Focusable = true,
                Child = new Button { Content = title, IsEnabled = false },
            };
            ToolTip.SetTip(holder, new RichTip(title, null, reason, null, null));
            AutomationProperties.SetName(holder, title);
            AutomationProperties.SetHelpText(holder, reason);
            return holder;
        }

        /// <summary>
        /// Returns without effect once 32 rows exist. Each row pairs a path box with a Remove
        /// button, and each row gets a folder-exclusion editor keyed by the same `TextBox`.
        /// </summary>
        private void AddRoot(string path)
        {
            if (_rootEditors.Count >= 32)
            {
                return;
            }

            var box = new TextBox { Text = path, HorizontalAlignment = HorizontalAlignment.Stretch };
            Button remove = ActionButton("Remove", () =>
            {
                // The last remaining row is never removed, so the form always keeps at least one
                // location editor.
                if (_rootEditors.Count <= 1)
                {
                    return;
                }
                _rootEditors.Remove(box);
                if (box.Parent is Grid row)
                {
                    _roots.Children.Remove(row);
                }
                RemoveFolderExclusionEditor(box);
                NameRootEditors();
            }, "Remove this location before starting.");
            _roots.Children.Add(new LocationEditorRow(box, remove));
            _rootEditors.Add(box);
            AddFolderExclusionEditor(box);
            NameRootEditors();
        }

        /// <summary>
        /// Renumbers every editor from 1 after each add or remove. With three rows, removing the
        /// second turns "Analysis location 3" into "Analysis location 2".
        /// </summary>
        private void NameRootEditors()
        {
            for (int index = 0; index < _rootEditors.Count; index++)
            {
                TextBox editor = _rootEditors[index];
                AutomationProperties.SetName(editor, "Analysis location " + (index + 1).ToString());
                NameFolderExclusionEditor(editor, index);
                if (editor.Parent is Grid row)
                {
                    // `Single` throws unless the row holds exactly one `Button`, which is the
                    // Remove button built in `AddRoot`.
                    Button remove = row.Children.OfType<Button>().Single();
                    AutomationProperties.SetName(remove, "Remove analysis location " + (index + 1).ToString());
                    // The first text is a reason to offer the button as unavailable. It is given
                    // only when a single row remains, and the action is otherwise offered with its
                    // normal description.
                    Offer(
                        remove,
                        _rootEditors.Count <= 1 ? "The form keeps one location row. Clear it, or add another location first." : null,
                        "Remove this location before starting.");
                }
            }
        }

        /// <summary>
        /// Does nothing once disposed or before a tree exists. Otherwise it replaces the breadcrumb
        /// trail with an editable box preloaded with the current location, focused and fully
        /// selected so typing overwrites it.
        /// </summary>
        private void ShowTypedLocation()
        {
            if (_disposed || Model.Tree == null)
            {
                return;
            }
            _typedLocation.Text = Model.TypedLocationText();
            _breadcrumbs.IsVisible = false;
            _typedLocation.IsVisible = true;
            _typedLocation.Focus(NavigationMethod.Tab, KeyModifiers.None);
            _typedLocation.SelectAll();
        }

        /// <summary>
        /// Restores the trail. By default focus lands on the last breadcrumb button, which keeps
        /// keyboard focus from being lost when the box disappears.
        /// </summary>
        private void HideTypedLocation(bool focusTrail = true)
        {
            _typedLocation.IsVisible = false;
            _breadcrumbs.IsVisible = true;
            if (focusTrail)
            {
                _breadcrumbs.Children.OfType<Button>().LastOrDefault()?.Focus(NavigationMethod.Tab, KeyModifiers.None);
            }
        }

        /// <summary>
        /// On success the box closes without moving focus to the trail. On failure it stays open,
        /// the status names the trimmed, shortened text, and the text is reselected for another
        /// try.
        /// </summary>
        private void GoToTypedLocation()
        {
            string text = _typedLocation.Text ?? "";
            if (Model.GoToTypedLocation(text))
            {
                HideTypedLocation(false);
                return;
            }
            Model.SetStatus("Nothing captured in this analysis is at " + AnalysisNames.Display(text.Trim(), 240, false) + ".");
            _typedLocation.SelectAll();
        }

        /// <summary>
        /// Rebuilds the trail only when its contents change. A default `_shownBreadcrumbs` means
        /// nothing has been drawn yet, so the first call always builds.
        /// </summary>
        private void RefreshBreadcrumbs()
        {
            ImmutableArray<AnalysisBreadcrumb> trail = Model.Breadcrumbs;
            if (!_shownBreadcrumbs.IsDefault && _shownBreadcrumbs.SequenceEqual(trail, (IEqualityComparer<AnalysisBreadcrumb>)null))
            {
                return;
            }

            _shownBreadcrumbs = trail;
            _breadcrumbs.Children.Clear();
            for (int index = 0; index < trail.Length; index++)
            {
                if (index > 0)
                {
                    _breadcrumbs.Children.Add(new TextBlock { Text = "›", VerticalAlignment = VerticalAlignment.Center });
                }

                // Trails longer than four parts keep the first and the last two, and fold the
                // middle into an "Ancestors…" menu. For six parts, indices 1–3 go in the menu and
                // the loop jumps so that parts 4 and 5 are drawn after it.
                if (index == 1 && trail.Length > 4)
                {
                    // The button's own action is empty; its `Click` handler below opens the menu
                    // of folded ancestors.
                    Button ancestors = ActionButton("Ancestors…", () => { }, "Choose an earlier captured ancestor without reconnecting to a source.");
                    var menu = new ContextMenu();
                    var items = new List<MenuItem>();
                    foreach (AnalysisBreadcrumb ancestor in trail.Skip(1).Take(trail.Length - 3))
                    {
                        // The key is copied into a local so each menu item navigates to its own
                        // ancestor.
                        string key = ancestor.Key;
                        var item = new MenuItem { Header = ancestor.Label };
                        item.Click += (_, _) => Model.NavigateToScope(key);
                        items.Add(item);
                    }
                    menu.ItemsSource = items;
                    ancestors.ContextMenu = menu;
                    ancestors.Click += (_, _) => menu.Open(ancestors);
                    _breadcrumbs.Children.Add(ancestors);
                    // Setting `index` to `Length - 3` makes the loop's increment continue at
                    // `Length - 2`, the first part not in the menu.
                    index = trail.Length - 3;
                }
                else
                {
                    AnalysisBreadcrumb part = trail[index];
                    var label = new TextBlock
                    {
                        Text = DiskSpaceViewModel.WithoutLongPathPrefix(part.Label),
                        MaxWidth = 220,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    // The last part is the current scope. It is shown as bold text rather than a
                    // button, because navigating to it would change nothing.
                    if (index == trail.Length - 1)
                    {
                        label.FontWeight = FontWeight.SemiBold;
                        label.VerticalAlignment = VerticalAlignment.Center;
                        AutomationProperties.SetName(label, "Current location: " + part.Label);
                        ToolTip.SetTip(label, new RichTip("Current captured location", null, part.Label, null, null));
                        _breadcrumbs.Children.Add(label);
                    }
                    else
                    {
                        Button crumb = ActionButton(part.Label, () => Model.NavigateToScope(part.Key), "Return to this captured ancestor: " + part.Label);
                        crumb.Content = label;
                        AutomationProperties.SetName(crumb, "Go to captured location: " + part.Label);
                        _breadcrumbs.Children.Add(crumb);
                    }
                }
            }
        }

        private async Task ChooseFoldersAsync()
        {
            if (_disposed)
            {
                return;
            }

            // The `_actualWork.Enter()` scope spans the whole picker dialog and the handling of
            // its results.
            using (_actualWork.Enter())
            {
                IStorageProvider storage = _window.StorageProvider;
                var options = new FolderPickerOpenOptions { Title = "Analyze folders", AllowMultiple = true };
                // Each returned folder is disposed after use. `_disposed` is checked again per
                // folder because the view may have been disposed while the picker was open, and
                // folders with no local path are skipped.
                foreach (IStorageFolder folder in await storage.OpenFolderPickerAsync(options))
                {
                    using (folder)
                    {
                        if (!_disposed)
                        {
                            string path = folder.TryGetLocalPath();
                            if (path != null)
                            {
                                AddChosenLocation(path);
                            }
                        }
                    }
                }
            }
        }

        private async Task ChooseFilesAsync()
        {
            if (_disposed)
            {
                return;
            }

            using (_actualWork.Enter())
            {
                IStorageProvider storage = _window.StorageProvider;
                var options = new FilePickerOpenOptions { Title = "Analyze files", AllowMultiple = true };
                // Mirrors `ChooseFoldersAsync` for files, with the same per-item disposal,
                // disposal recheck and skipping of non-local results.
                foreach (IStorageFile file in await storage.OpenFilePickerAsync(options))
                {
                    using (file)
                    {
                        if (!_disposed)
                        {
                            string path = file.TryGetLocalPath();
                            if (path != null)
                            {
                                AddChosenLocation(path);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the first blank or whitespace-only editor before adding a row, so picking into a
        /// fresh form reuses its empty row. At the 32-row limit, the path is dropped and the status
        /// says so.
        /// </summary>
        private void AddChosenLocation(string path)
        {
            TextBox empty = _rootEditors.FirstOrDefault(editor => string.IsNullOrWhiteSpace(editor.Text));
            if (empty != null)
            {
                empty.Text = path;
                return;
            }
            if (_rootEditors.Count < 32)
            {
                AddRoot(path);
                return;
            }
            Model.SetStatus("32 locations are captured. Remove a location before adding another.");
        }

        private Control Row(AnalysisTreeItem item)
        {
            var columns = new RankedColumns(false) { Margin = new Thickness(4, 1) };
            // The mark box is checked only when the item has a node id that is in the selection's
            // marks. Items without a node id cannot be marked, so the box is disabled for them.
            var mark = new CheckBox
            {
                IsChecked = item.NodeId is ulong nodeId && Model.Selection.Marks.Contains(nodeId),
                IsEnabled = item.NodeId.HasValue,
                VerticalAlignment = VerticalAlignment.Center,
                MinHeight = 0,
                MinWidth = 0,
                Padding = default,
                Margin = new Thickness(0, -6),
            };
            mark.Click += FocusOnClick(item);
            // `TrackMark` supplies attach and detach handlers. They are hooked to the visual-tree
            // events, so the tracking follows the row's life on screen.
            var (markAttached, markDetached) = TrackMark(mark, item);
            mark.AttachedToVisualTree += markAttached;
            mark.DetachedFromVisualTree += markDetached;
            columns.Children.Add(mark);

            // Package detection uses the snapshot policy when a tree exists and null otherwise.
            // The suffix becomes part of the displayed name, the mark's name and the accessible
            // name.
            bool package = HasMacPackageName(item, Model.Tree?.Snapshot.Policy, null);
            string name = AnalysisNames.Display(item.Name, 4096, false) + (package ? " (package)" : "");
            // The tree's projection metric takes precedence, and the model's own metric is used
            // only when there is no tree.
            AnalysisMetric metric = Model.Tree?.Projection.Metric ?? Model.Metric;
            AnalysisTableRow? tableRow = Model.TableRow(item);

            var label = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16d * (tableRow?.Depth ?? 0), 0, 0, 0),
            };
            label.Children.Add(TreeExpander(item, name, tableRow));
            label.Children.Add(EntryIcon(item));
            label.Children.Add(new TextBlock
            {
                Text = name,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
            Grid.SetColumn(label, 1);
            columns.Children.Add(label);

            string amount = DiskSpaceViewModel.AmountCell(item, metric);
            string size = DiskSpaceViewModel.SizeCell(item);
            string files = DiskSpaceViewModel.FilesCell(item);
            int? share = tableRow?.Share;
            // A known share is formatted as a percentage. With no share, an unknown item whose
            // value is zero shows "unknown", and any other item shows an empty cell.
            string shareText = share is int percent
                ? DiskSpaceViewModel.ShareText(percent)
                : item.Unknown && item.Value == 0 ? "unknown" : "";

            // Amount, size and file count go into grid columns 2, 4 and 5. A null cell text
            // becomes an empty string before `KeepMeasurementUnits` is applied.
            foreach ((int column, string text) in new[] { (2, amount), (4, size), (5, files) })
            {
                var cell = new TextBlock
                {
                    Text = text == null ? "" : KeepMeasurementUnits(text),
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(cell, column);
                columns.Children.Add(cell);
            }
            columns.Children.Add(ShareCell(share, shareText));

            string badge = DiskSpaceViewModel.StateBadge(item);
            if (badge != null)
            {
                columns.Children.Add(StateBadge(badge));
            }

            AutomationProperties.SetName(mark, "Mark " + name);
            string status = DiskSpaceViewModel.StatusText(item);
            // Builds one spoken summary of the row. A known share reads as "N of parent", while
            // the unknown case reads as "share unknown". The status is appended only when it is
            // not "Observed".
            string accessibleName = name + ", " + DiskSpaceViewModel.MeasureHeading(metric) + " " + DiskSpaceViewModel.ValueText(item, metric, false)
                + (shareText.Length == 0 ? "" : ", " + (share.HasValue ? shareText + " of parent" : "share " + shareText))
                + ", file size " + DiskSpaceViewModel.LogicalText(item, false)
                + ", " + DiskSpaceViewModel.FilesPhrase(item)
                + (status == "Observed" ? "" : ", " + status);

            string title = AnalysisNames.Display(item.Name, 240, false);
            string details = $"{DiskSpaceViewModel.MeasureHeading(metric)}: {DiskSpaceViewModel.ValueText(item, metric, true)}. File size: {DiskSpaceViewModel.LogicalText(item, true)}. File paths: {DiskSpaceViewModel.FilePathsText(item)}.";
            string explanation = DiskSpaceViewModel.EntryExplanation(item)
                ?? (item.Unknown ? "Some measurements or namespace entries are unavailable." : "Observed metadata, not an immutable filesystem snapshot.");
            ToolTip.SetTip(columns, new RichTip(title, null, details, [explanation], null));
            AutomationProperties.SetName(columns, accessibleName);
            return columns;
        }

        private void ApplySplit(bool tableOnly)
        {
            // The chart row and table row split the star space. For a `ChartShare` of 0.4, they
            // get 0.4* and 0.6*; in table-only mode the chart gets 0 and the table gets 1*.
            GridLength chartHeight = tableOnly ? new GridLength(0) : new GridLength(_window.ChartShare, GridUnitType.Star);
            GridLength tableHeight = new GridLength(tableOnly ? 1d : 1d - _window.ChartShare, GridUnitType.Star);
            // Each height is assigned only when it differs, so an unchanged split does not
            // reassign the row definitions.
            if (_explorer.RowDefinitions[0].Height != chartHeight)
            {
                _explorer.RowDefinitions[0].Height = chartHeight;
            }
            if (_explorer.RowDefinitions[2].Height != tableHeight)
            {
                _explorer.RowDefinitions[2].Height = tableHeight;
            }
        }

        /// <summary>
        /// Whenever widths are known, it re-measures the fixed overhead around the table header,
        /// excluding a visible 300-wide inspector. For example, a 1200 page, an 880 header and a
        /// visible inspector give an overhead of 20. The inspector then fits if 1200 − 20 − 300 =
        /// 880 is at least the wide column width for the current font size. Before the first
        /// layout, the last stored overhead is used.
        /// </summary>
        private bool InspectorFits
        {
            get
            {
                if (_tableHeader.Bounds.Width > 0 && Bounds.Width > 0)
                {
                    _tableOverhead = Math.Max(0d, Bounds.Width - _tableHeader.Bounds.Width - (_inspectorScroll.IsVisible ? 300 : 0));
                }
                return Bounds.Width - _tableOverhead - 300d >= RankedColumns.WideWidth(GetValue(TextElement.FontSizeProperty));
            }
        }

        /// <summary>
        /// Lists every part except the last as context. With the parts A, B and C it returns " in A
        /// › B"; a default, empty or single-part trail gives an empty string.
        /// </summary>
        private static string ScopeTrail(ImmutableArray<AnalysisBreadcrumb> trail)
        {
            if (!trail.IsDefaultOrEmpty && trail.Length >= 2)
            {
                return " in " + string.Join(" › ", trail.Take(trail.Length - 1).Select(part =>
                    DiskSpaceViewModel.WithoutLongPathPrefix(AnalysisNames.Display(part.Label, 4096, false))));
            }
            return "";
        }

        /// <summary>
        /// Builds the chart's combined "other" entry for the children of `key` and pairs it with
        /// the total number of those children.
        /// </summary>
        private static (AnalysisTreeItem Item, int Count) OtherBucket(AnalysisTree tree, string key)
        {
            ImmutableArray<AnalysisTreeItem> children = tree.ChildrenOf(key);
            return (AnalysisChartControl.OtherItem(key, tree.ParentOf(key), children), children.Length);
        }
    }
}

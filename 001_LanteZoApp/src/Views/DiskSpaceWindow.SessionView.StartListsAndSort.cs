/*
 * Runs the setup form, the table input and the tree header for one disk usage session. Rescans and
 * scans of a new location take an admission slot from the window's pool and build a fresh model,
 * then hand both to the window through AddReservedSession. Whatever was not handed over is
 * disposed in a finally block, and its slot is released once the model's close completes. The
 * setup form builds the panel folder button, volume and recent folder buttons and the options
 * preference. Each of these buttons feeds ScanLocationAsync. The table gets tunnel handlers for
 * mouse and keyboard selection, sort headers, compact toolbar buttons and chevron expanders.
 * Because of the awaits, most paths check _disposed again after each one.
 */
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Rendering.Composition;
using Avalonia.VisualTree;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Path = Avalonia.Controls.Shapes.Path;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>One interactive disk usage session inside the window.</summary>
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        /// <summary>
        /// Nothing happens after disposal, while a branch refresh runs, or when the model refuses a
        /// rescan.
        /// </summary>
        private async Task RescanAllAsync()
        {
            if (_disposed || _branchRefresh is not null || !Model.CanRescan)
                return;
            // These locals own the slot and the new model until the handover. Setting one to null
            // tells the finally block that the window now owns it.
            AnalysisSessionAdmission.Slot? admission = null;
            DiskSpaceViewModel? refreshed = null;
            // The work scope covers the handover and also the cleanup awaited in finally.
            using (_actualWork.Enter())
            {
                try
                {
                    // The slot is reserved before the rescanned model is built, so a new session
                    // never runs without one.
                    admission = _window._admissionPool.Acquire();
                    refreshed = await Model.CreateRescannedAsync();
                    // The window or this session may have closed during the await. Returning here
                    // leaves both locals set, so finally closes the model and frees the slot.
                    if (_disposed || _window._closed || refreshed is null)
                        return;
                    // The slot is moved into a local and the field cleared before
                    // AddReservedSession, so finally does not release a slot the new session now
                    // holds.
                    AnalysisSessionAdmission.Slot slot = admission;
                    admission = null;
                    _window.AddReservedSession(refreshed, Array.Empty<string>(), slot, "rescan");
                    // Once the window has taken the model, finally must not dispose it.
                    refreshed = null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    // A session disposed meanwhile gets no status. The error text is shortened by
                    // AnalysisNames.Display with a limit of 400.
                    if (!_disposed)
                        Model.SetStatus($"Rescan unavailable: {AnalysisNames.Display(ex.Message, 400)}");
                }
                finally
                {
                    // A session that was never handed over is closed here.
                    Task closing = Task.CompletedTask;
                    // The model is disposed first, and its CloseCompletion becomes the task the
                    // slot release waits on.
                    if (refreshed is not null)
                    {
                        refreshed.Dispose();
                        closing = refreshed.CloseCompletion;
                    }
                    // With a slot still held, it is released only after the close finishes.
                    // Without one, the close is just awaited.
                    if (admission is not null)
                        await admission.CloseAfterAsync(closing);
                    else
                        await closing;
                }
            }
        }

        /// <summary>
        /// Wires mouse and key routing on the list so marking follows modifiers and explicit
        /// movement instead of the list's default click selection.
        /// </summary>
        private void ConfigureTableSelection()
        {
            // Tunnel routing with handledEventsToo set to true lets this handler see releases even
            // when the row has already handled them.
            _list.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
            {
                // Right and middle releases never change the marked set.
                if (e.InitialPressMouseButton != MouseButton.Left)
                    return;
                // Avalonia's threshold may still report a simple click as a
                // frame of movement. That empty frame means "focus only", not
                // an instruction to replace the marked set.
                if (_modifiedPress || _list.MovedDuringLastPointerInteraction)
                    e.Handled = ApplyPointerSelection(e.KeyModifiers);
            }, RoutingStrategies.Tunnel, true);
            // Dropping the flag when capture is lost or the list detaches keeps a stale modifier
            // press from affecting the next release.
            _list.PointerCaptureLost += (_, _) => _modifiedPress = false;
            _list.DetachedFromVisualTree += (_, _) => _modifiedPress = false;
            // The help text states the marking rules that the handlers in this method apply.
            AutomationProperties.SetHelpText(_list, "Click focuses a row. Ctrl or Command-click toggles a real row mark. Shift-click or Shift with arrows, Home, End or Page keys marks the captured table range. Accounting groups require explicit Mark current members; the review basket stays separate.");
            _list.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                // Tunnel with handled events, so the flag is set before the row handles the press
                // and the list selects it. Only a single left press sets the flag. The second
                // press of a double-click keeps the value from the first press.
                if (e.GetCurrentPoint(_list).Properties.IsLeftButtonPressed && e.ClickCount == 1)
                    _modifiedPress = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift)) != 0;
            }, RoutingStrategies.Tunnel, true);
            // One handler is registered for both tunnel and bubble, without handled events. The
            // Route property tells the two passes apart.
            _list.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Escape cancels session work on the way up, only when nothing handled it earlier.
                // Any other key goes to selection on the way down, before the list moves its own
                // selection, and tree keys only when selection declined it.
                if (e.Key == Key.Escape)
                {
                    // If a child handled Escape first, session work keeps running.
                    if (e.Route == RoutingStrategies.Bubble && !e.Handled) e.Handled = CancelSessionWork();
                }
                else if (e.Route == RoutingStrategies.Tunnel)
                    e.Handled = SelectionKey(e) || _window.FlowRight(e.Key) is { } right && TreeKey(right);
            }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, false);
        }

        /// <summary>
        /// Places the Options expander in the setup form and, when history services exist, the
        /// checkbox that stores the always-show preference.
        /// </summary>
        private void AddAlwaysShowOptions()
        {
            // The expander and its name are set even when no services exist; only the preference
            // checkbox depends on them.
            _setupOptions.Content = _setupOptionsPanel;
            AutomationProperties.SetName(_setupOptions, "Options");
            // The preference; clearing it starts the chosen folder at once.
            var services = Model.HistoryServices;
            // Without history services there are no settings to read or save, so the checkbox is
            // never added.
            if (services is null)
                return;
            // Missing preferences count as off, so the expander starts collapsed.
            bool on = services.Settings.AnalysisPreferences?.AlwaysShowOptions ?? false;
            _setupOptions.IsExpanded = on;
            _alwaysShowOptions.IsChecked = on;
            AutomationProperties.SetName(_alwaysShowOptions, AlwaysShowOptionsLabel);
            ToolTip.SetTip(_alwaysShowOptions, new RichTip(AlwaysShowOptionsLabel, null,
                "When off, Disk usage… on a panel folder scans it at once with these defaults. When on, it shows this form first, with Options open.", null, null));
            // The handler runs for user toggles and for programmatic sets alike; the comparison
            // below tells them apart.
            _alwaysShowOptions.IsCheckedChanged += (_, _) =>
            {
                bool value = _alwaysShowOptions.IsChecked == true;
                if ((services.Settings.AnalysisPreferences?.AlwaysShowOptions ?? false) == value)
                    return; // programmatic sync; no write, no disk round-trip
                // The record is copied with `with`, or a default record is created when none is
                // stored yet. Only AlwaysShowOptions changes.
                services.Settings.AnalysisPreferences =
                    (services.Settings.AnalysisPreferences ?? new AnalysisPreferences()) with
                    { AlwaysShowOptions = value };
                // Each real change is saved at once.
                services.SaveSettings();
            };
            // The checkbox goes into the panel only here, after services were found.
            _setupOptionsPanel.Children.Add(_alwaysShowOptions);
        }

        /// <summary>
        /// Renders the model's current runtime change hints into the hint area. Nothing is done
        /// once the session is disposed.
        /// </summary>
        private void RefreshRuntimeChangeHint()
        {
            if (_disposed)
                return;
            PresentRuntimeChangeHint(_runtimeChangeHint,
                Model.RuntimeChangeHints());
        }

        /// <summary>Starts the scan with the form's defaults, unless the
        /// session has left Setup or is already preparing by then.</summary>
        internal void StartAtOnce()
        {
            // Posting defers the checks until queued UI work has run. By then the user or another
            // path may already have moved the session on.
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed || Model.Phase != AnalysisPhase.Setup
                    || Model.Tree is not null || Model.IsPreparing)
                    return; // The header, busy line, or setup home took over
                // The returned task is discarded; StartFromSetupAsync is left to handle its own
                // outcome.
                _ = StartFromSetupAsync();
            });
        }

        /// <summary>The panel folder's own large scan button, added to the
        /// setup form.</summary>
        private void AddScanPanelFolder()
        {
            // Without a panel folder the form has no dedicated scan button.
            string? folder = Model.PanelFolder;
            if (folder is null)
                return;
            // The shown path drops the long-path prefix and is limited to 240 by
            // AnalysisNames.Display. The full folder is still what gets scanned.
            string shown = AnalysisNames.Display(DiskSpaceViewModel.WithoutLongPathPrefix(folder), 240);
            _scanPanelFolder = new Button
            {
                Content = new TextBlock
                {
                    Text = $"Scan {shown}",
                    TextTrimming = TextTrimming.CharacterEllipsis
                },
                Classes = { "primary" },
                Padding = new Thickness(16, 7),
                MinHeight = 40,
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = 640
            };
            // The font size is bound to ReadingFont(2) rather than set once.
            _scanPanelFolder.Bind(TemplatedControl.FontSizeProperty, DiskSpaceWindow.ReadingFont(2));
            AutomationProperties.SetName(_scanPanelFolder, $"Scan {shown}");
            ToolTip.SetTip(_scanPanelFolder, new RichTip($"Scan {shown}", null,
                "Scan this folder now, with the options below. The locations further down are for other scans.",
                null, null));
            // The click captures the raw folder, not the shortened text, and discards the scan
            // task.
            _scanPanelFolder.Click += (_, _) => _ = ScanLocationAsync(folder, $"Scan {shown}", _scanPanelFolder);
            _setup.Children.Add(_scanPanelFolder);
        }

        // The startup lists stay empty until the setup view is attached.
        private void AddStartLists()
        {
            // Both headings stay hidden until a load finds at least one entry for them.
            _volumesHeading.IsVisible = _recentHeading.IsVisible = false;
            AutomationProperties.SetName(_volumes, "Volumes");
            AutomationProperties.SetName(_recentFolders, "Recent folders");
            _startLists.Children.Add(_volumesHeading);
            _startLists.Children.Add(_volumes);
            _startLists.Children.Add(_recentHeading);
            _startLists.Children.Add(_recentFolders);
            _setup.Children.Add(_startLists);
            // Every attach asks for a load. LoadStartListsAgain ignores it once the lists are
            // filled or the session has left Setup.
            AttachedToVisualTree += (_, _) => LoadStartListsAgain();
        }

        /// <summary>
        /// Returns the load that should be awaited, starting one only when none is in flight and
        /// the lists are still needed.
        /// </summary>
        private Task LoadStartListsAgain()
        {
            if (_disposed || _startListsLoaded || Model.Phase != AnalysisPhase.Setup
                || Model.Tree is not null)
                return Task.CompletedTask;
            // A load whose token is not cancelled is still running, so its task is shared instead
            // of starting a second one.
            if (_startViewLoad is { IsCancellationRequested: false })
                return _startListsLoading!;
            // LoadStartListsAsync sets _startViewLoad before its first await, so the check above
            // sees the new load at once.
            return _startListsLoading = LoadStartListsAsync();
        }

        private async Task LoadStartListsAsync()
        {
            // The token source is stored so other code can cancel this load and so
            // LoadStartListsAgain can detect it.
            CancellationTokenSource load = _startViewLoad = new();
            try
            {
                // Volumes load first, then recent folders. After each await, a disposed session or
                // a cancelled load leaves the lists as they are.
                IReadOnlyList<AnalysisStartVolume> volumes = await Model.StartVolumesAsync(load.Token);
                if (_disposed || load.IsCancellationRequested)
                    return;
                // Clearing first lets a repeated load replace the buttons instead of appending
                // duplicates.
                _volumes.Children.Clear();
                foreach (AnalysisStartVolume volume in volumes)
                    _volumes.Children.Add(VolumeButton(volume));
                _volumesHeading.IsVisible = volumes.Count > 0;
                IReadOnlyList<string> recent = await Model.RecentFoldersAsync(load.Token);
                if (_disposed || load.IsCancellationRequested)
                    return;
                _recentFolders.Children.Clear();
                foreach (string folder in recent)
                    _recentFolders.Children.Add(RecentFolderButton(folder));
                _recentHeading.IsVisible = recent.Count > 0;
                // The loaded flag is set only after both lists are filled. A cancel in between
                // leaves it false, so the next attach loads again.
                _startListsLoaded = true;
            }
            catch (OperationCanceledException)
            {
                // A returned Setup view may start another cancellable view load.
            }
        }

        /// <summary>
        /// Builds one volume button: the name and a used, free and total line above a proportional
        /// usage bar.
        /// </summary>
        private Control VolumeButton(AnalysisStartVolume volume)
        {
            Color accent = Color.Parse(ThemeManager.Current.ActiveAccent);
            // Byte counts are widened to UInt128 for DiskSpaceViewModel.Bytes.
            string used = DiskSpaceViewModel.Bytes((UInt128)volume.UsedBytes);
            string free = DiskSpaceViewModel.Bytes((UInt128)volume.FreeBytes);
            string total = DiskSpaceViewModel.Bytes((UInt128)volume.TotalBytes);
            string facts = $"{used} used · {free} free of {total}";
            var name = new TextBlock { Text = volume.Name, TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = FontWeight.SemiBold };
            var measure = new TextBlock
            {
                Text = DiskSpaceWindow.KeepMeasurementUnits(facts),
                Margin = new Thickness(10, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(measure, 1);
            // The bar's track is the accent at alpha 48 of 255, and the solid accent border sits
            // on top of it.
            var usage = new Grid { Height = 7, Margin = new Thickness(0, 4, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(48, accent.R, accent.G, accent.B)) };
            // Star widths split the bar by share. For example, 300 GB used and 200 GB free give
            // 3:2, so the filled part spans 60 percent. Negative counts are clamped to zero.
            usage.ColumnDefinitions = new ColumnDefinitions
            {
                new((double)Math.Max(volume.UsedBytes, 0), GridUnitType.Star),
                new((double)Math.Max(volume.FreeBytes, 0), GridUnitType.Star)
            };
            // The border goes into the default column 0, which is the used share.
            usage.Children.Add(new Border { Background = new SolidColorBrush(accent), CornerRadius = new CornerRadius(3) });
            AutomationProperties.SetName(usage, $"{used} used, {free} free");
            Grid.SetRow(usage, 1);
            Grid.SetColumnSpan(usage, 2);
            // The name and figures share row 0, and the bar spans both columns of row 1.
            var content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };
            content.Children.Add(name);
            content.Children.Add(measure);
            content.Children.Add(usage);
            // Tag holds the raw volume root.
            var button = new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(10, 5),
                MaxWidth = 640,
                Tag = volume.Root
            };
            string root = AnalysisNames.Display(DiskSpaceViewModel.WithoutLongPathPrefix(volume.Root), 240);
            AutomationProperties.SetName(button,
                $"Scan {volume.Name}: {used} used, {free} free of {total}");
            ToolTip.SetTip(button, new RichTip($"Scan {root}", null,
                $"{facts}. Scans the whole volume with the options above.", null, null));
            // The scan uses the raw root; the shortened root only labels the action.
            button.Click += (_, _) => _ = ScanLocationAsync(volume.Root, $"the {root} volume", button);
            return button;
        }

        /// <summary>
        /// Builds one recent folder button in the same way as the volume buttons, but with only the
        /// shortened path as its text.
        /// </summary>
        private Control RecentFolderButton(string folder)
        {
            string shown = AnalysisNames.Display(DiskSpaceViewModel.WithoutLongPathPrefix(folder), 240);
            var button = new Button
            {
                Content = new TextBlock { Text = shown, TextTrimming = TextTrimming.CharacterEllipsis },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 4),
                MaxWidth = 640,
                Tag = folder
            };
            AutomationProperties.SetName(button, $"Scan {shown}");
            ToolTip.SetTip(button, new RichTip($"Scan {shown}", null,
                "A folder the panels visited lately. Scans it with the options above.", null, null));
            // The raw folder is scanned, and the shortened text is passed as the label.
            button.Click += (_, _) => _ = ScanLocationAsync(folder, shown, button);
            return button;
        }

        /// <summary>
        /// Scans one location, either in this session while it is still in setup or in a new
        /// session that replaces this one.
        /// </summary>
        private async Task ScanLocationAsync(string location, string button, Button pressed)
        {
            // Nothing starts while the runtime change hint is showing.
            if (_disposed || _runtimeChangeHint.IsVisible)
                return;
            AnalysisSessionAdmission.Slot? admission = null;
            // The work scope stays open until the finally block has finished.
            using var _ = _actualWork.Enter();
            DiskSpaceViewModel? replacement = null;
            try
            {
                // A session that already holds or reads a result is replaced by a new session for
                // the location. A session still in setup starts this model in place.
                if (Model.Tree is not null || Model.Running || Model.IsPreparing)
                {
                    admission = _window._admissionPool.Acquire();
                    // The new model shares this session's history services and panel folder.
                    var model = new DiskSpaceViewModel(Model.HistoryServices, false) { PanelFolder = Model.PanelFolder };
                    replacement = model;
                    // Returning here leaves both the slot and the model set, so finally disposes
                    // the model and frees the slot.
                    if (_disposed || _window._closed)
                        return;
                    // Ownership of the model and its slot moves to the new session here.
                    AnalysisSessionAdmission.Slot slot = admission;
                    admission = null;
                    replacement = null;
                    // StartAtOnce posts its own checks, so the scan begins only if the new session
                    // is still in Setup at that point.
                    _window.AddReservedSession(model, [location], slot, "scan").StartAtOnce();
                    // The replacement is added before this session closes, so the window is never
                    // left without a session. The close runs once this work has ended.
                    Dispatcher.UIThread.Post(() => _window.CloseTabAsync(this));
                }
                else
                {
                    // In setup this model has no tree and nothing running, so it scans the
                    // location itself.
                    await Model.StartAsync([location]);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // A session disposed meanwhile gets no status. The message is limited to 400.
                if (!_disposed)
                    Model.SetStatus($"Scan unavailable: {AnalysisNames.Display(ex.Message, 400)}");
            }
            finally
            {
                // A replacement that was never handed over is closed, and its slot freed after that.
                if (admission is not null)
                {
                    replacement?.Dispose();
                    await admission.CloseAfterAsync(replacement?.CloseCompletion ?? Task.CompletedTask);
                }
            }
        }
        #region Tree mechanics

        /// <summary>
        /// Clicking the active column flips its direction. Clicking a new column picks a default
        /// direction: ascending for Name, descending for any other column.
        /// </summary>
        private void SortBy(AnalysisTableSort order)
        {
            // A header's own activation is what rebuilds this bar; a
            // re-entrant click finds the rebuild not yet in.
            if (_disposed || _updating)
                return;
            // For example, sorted by Name ascending, a click on Name gives descending. A click on
            // another header then gives that column descending.
            if (Model.Sort == order)
                Model.SortDescending = !Model.SortDescending;
            else
            {
                Model.Sort = order;
                Model.SortDescending = order != AnalysisTableSort.Name;
            }
            // The headers update before the rebuild starts, so the arrow moves right away.
            RefreshSortHeaders();
            // The frozen order changes; leaf fetches stop first.
            _ = Model.RebuildAsync();
        }

        /// <summary>A menu button still in the header: its text goes, the
        /// glyph stays, and the name and tip already describe the action.
        /// The original state is remembered for the return.</summary>
        private void CompactWith(Button button, string icon)
        {
            // The accessible name is preferred as the label. Without one, the string content is
            // used, or an empty string when the content is not text.
            string? name = AutomationProperties.GetName(button);
            string label = string.IsNullOrEmpty(name) ? button.Content as string ?? "" : name;
            // The entry holds the button, its original text content, the label and the icon name,
            // so the text can be restored later.
            _compactButtons.Add((button, button.Content as string ?? "", label, icon));
            // An existing tip is kept; otherwise the label becomes the tip so a glyph-only button
            // still explains itself.
            if (ToolTip.GetTip(button) is null)
                ToolTip.SetTip(button, label);
        }

        /// <summary>
        /// Switches every registered button between its glyph and its original text. Asking for the
        /// current state again does nothing.
        /// </summary>
        private void ApplyCompactToolbar(bool compact)
        {
            if (_compactToolbar == compact)
                return;
            _compactToolbar = compact;
            foreach (var (button, label, text, icon) in _compactButtons)
            {
                // The tuple names here follow their order: the second item is the original content
                // and the third is the accessible label.
                button.Content = compact ? MenuIconFactory.Create(icon) : label;
                // The name is set again on each switch, so a glyph-only button keeps its spoken
                // label.
                AutomationProperties.SetName(button, text);
            }
        }

        /// <summary>Shows the sort arrow on the active header and names
        /// each header's order for assistive tools.</summary>
        private void RefreshSortHeaders()
        {
            foreach (var (order, button, text, heading) in _sortHeaders)
            {
                // The Measure column's caption follows the metric, with the tree's projection
                // metric preferred over the model's own.
                string caption = heading == "Measure"
                    ? DiskSpaceViewModel.MeasureHeading(Model.Tree?.Projection.Metric ?? Model.Metric)
                    : heading;
                bool active = Model.Sort == order;
                // Only the active header gets an arrow: ▼ when descending, ▲ when ascending.
                string shown = caption + (active ? Model.SortDescending ? " ▼" : " ▲" : "");
                // The text is only written when it has changed.
                if (text.Text != shown)
                    text.Text = shown;
                // Screen readers hear the order and, on the active column, its current direction.
                AutomationProperties.SetName(button, "Order by " + caption
                    + (active ? Model.SortDescending ? ", now descending" : ", now ascending" : ""));
            }
        }

        // === Tree table rendering =========================================

        /// <summary>The toggle marker beside one row's label: a chevron for
        /// an expandable row, right when collapsed and down when expanded,
        /// and a fixed blank otherwise. Its own button, so a press toggles
        /// in place without taking focus.</summary>
        private Control TreeExpander(AnalysisTreeItem item, string caption, AnalysisTableRow? place)
        {
            // A null or non-expandable row gets a 16-wide blank, so labels stay aligned with rows
            // that have a chevron.
            if (place is not { Expandable: true } row)
                return new Border { Width = 16 };
            double target = TreeExpanderTarget;
            var glyph = new Path
            {
                Data = row.Expanded ? DiskSpaceWindow.ExpandedGlyph : DiskSpaceWindow.CollapsedGlyph,
                Width = 9,
                Height = 9,
                Stretch = Stretch.Uniform,
                Stroke = new SolidColorBrush(Color.Parse(ThemeManager.Current.TextMuted)),
                StrokeThickness = 1.6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A focus-transparent real target, not border padding around
            // a Path. The padding was compressed away by the surrounding
            // row layout.
            var target_button = new Button
            {
                Content = glyph,
                Width = target,
                Height = target,
                MinWidth = 0,
                MinHeight = 0,
                Padding = default,
                Margin = new Thickness(-4),
                Background = Brushes.Transparent,
                BorderThickness = default,
                Focusable = false,
                IsTabStop = false,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            string title = (row.Expanded ? "Collapse " : "Expand ") + caption;
            AutomationProperties.SetName(target_button, title);
            ToolTip.SetTip(target_button, title);
            // Marking the click handled keeps the row from treating the press as a selection.
            target_button.Click += (_, e) =>
            {
                e.Handled = true;
                // The toggle reads the model's current state, not the Expanded value captured when
                // this button was built.
                Model.SetExpanded(item.Key, !Model.IsExpanded(item.Key));
            };
            return target_button;
        }

        // --- tree keyboard -----------------------------------------------

        private bool TreeKey(bool right)
        {
            // Returns false when there is no tree, no focused key, no item for it, or no table
            // row. The key then stays unhandled.
            if (Model.Tree is not { } tree
                || Model.Selection.Focus is not { } focusKey
                || !tree.Items.TryGetValue(focusKey, out var item)
                || Model.TableRow(item) is not { } row)
                return false;
            // Right expands a collapsed row, or moves into the first child of an expanded one.
            // Left collapses an expanded row, or moves to its parent.
            if (right)
            {
                if (row.Expandable && !row.Expanded)
                    Model.SetExpanded(focusKey, true);
                else if (row.Expanded && Model.FirstTableChild(focusKey) is { } first)
                    FocusRow(first);
            }
            else if (row.Expanded)
                Model.SetExpanded(focusKey, false);
            else if (Model.TableParent(item) is { } parent)
                FocusRow(parent);
            // True is returned even when nothing changed, for example Right on a leaf, so the list
            // does not act on the key as well.
            return true;
        }

        /// <summary>
        /// Moves model focus to the item, then scrolls the list to the selected index and gives the
        /// row keyboard focus.
        /// </summary>
        private void FocusRow(AnalysisTreeItem item)
        {
            Model.Focus(item.Key);
            // With no selected index there is no row to scroll to or focus.
            if (_list.SelectedIndex < 0)
                return;
            _list.ScrollIntoView(_list.SelectedIndex);
            // A virtualised row may have no container until the scroll is done, which is why the
            // else branch posts a retry.
            if (_list.ContainerFromIndex(_list.SelectedIndex) is { } container)
            {
                container.Focus();
            }
            else
                // The container materialises after the scroll settles; then
                // focus and reveal it.
                Dispatcher.UIThread.Post(() =>
                {
                    // The retry runs at Loaded priority and first checks that focus is still on
                    // the same item, so a later key press is not overridden.
                    if (!_disposed && Model.Selection.Focus == item.Key
                        && _list.SelectedIndex >= 0
                        && _list.ContainerFromIndex(_list.SelectedIndex) is { } own)
                        own.Focus();
                }, DispatcherPriority.Loaded);
        }

        #endregion
    }
}

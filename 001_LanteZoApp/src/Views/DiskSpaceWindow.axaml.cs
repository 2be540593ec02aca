/*
 * Hosts each disk-space analysis in its own tab and moves finished acquisitions into that tab,
 * either as an indexed dataset session or as an in-memory view model. Every tab holds a slot from
 * an admission pool, and the window tracks the closing of indexed sessions so that callers can
 * wait for them and learn of the first failure. `Offer` and the helpers after it keep each
 * command's enabled state, help text and tooltip in step with the reason it is refused. The
 * root-mapping dialog builds an explicit map from previous roots to current roots for a structural
 * comparison. Most members touch controls, so they run on the UI thread, and work from other
 * threads is posted back to it.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Core.Commands;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private const string NotSavedByEnter = "Not saved: press Save new inventory to save.";
    private const string PersistenceBusy = "Another save, open or export of this analysis is running.";
    private const string BranchHelp = "Scan the selected captured folder in a new tab after verifying its live identity. The previous observations and review stay in their original tab.";
    private readonly TabControl _tabs;
    /// <summary>
    /// The tab items and the session views are kept in the same order, so a tab index from `_tabs`
    /// also indexes `_sessions`. `SelectTemporaryWork` and the mouse history handler rely on this.
    /// </summary>
    private readonly List<TabItem> _items;
    private readonly List<IAnalysisSessionView> _sessions;
    private readonly CancellationTokenSource _indexedLifetime;
    /// <summary>
    /// While this is non-zero, `WaitForIndexedCloseAsync` also waits on `_indexedIdle`.
    /// </summary>
    private int _pendingIndexed;
    private bool _closed;
    private TaskCompletionSource _indexedIdle;
    /// <summary>
    /// Holds close tasks from `TrackIndexedClose` until a posted UI-thread callback removes each
    /// one after it finishes.
    /// </summary>
    private readonly HashSet<Task> _indexedClosures;
    /// <summary>
    /// Only the first close failure is kept, because `RecordIndexedCloseFailure` assigns it with
    /// `??=`.
    /// </summary>
    private Exception? _indexedCloseError;
    /// <summary>
    /// Each tab holds one slot from this pool, and `CanAddSession` depends on its remaining
    /// capacity.
    /// </summary>
    private readonly AnalysisSessionAdmission _admissionPool;
    private readonly Panel _overlay;
    private readonly OverlayDialogService _dialogs;
    private readonly Action? _newAnalysis;
    private readonly Func<Keymap> _keymap;
    private readonly TextBlock _notice;
    private bool _forceClose;
    private bool _askingClose;
    private bool _closeWhenEmpty;
    internal const string TypedSetupQuestion = "This tab's form holds locations or folder exclusions you typed. Closing the tab discards them.";
    private readonly Dictionary<string, int> _tabNumbers;
    internal const string SelectionModelHelp = "The focused entry is the one the inspector shows. Marked entries are what Review cleanup, Show selection in results and the other review commands act on; with nothing marked they act on the focused entry. The review basket keeps a copy of marks for later: Add to review basket fills it, and only its own commands change it.";
    internal const string AddToBasketHelp = "Add the current marks, or the focused real entry when no paths are marked, to the review basket. Later filtering and navigation do not change this membership.";
    private bool _choosingCurrentSource;
    private const string GrowthRecipeQuery = "change:growing AND delta>0";
    internal const string EntryMenuStillReading = "The selected entry is still being read, so its menu did not open. Press Shift+F10 once its details show.";
    internal const string EntryMenuUnreadGroup = "The group could not be read, so its menu did not open. The reason is shown below.";
    private const string RevealHelp = "Verify the selected entry and open its current folder in the workspace.";
    internal const string RootFileRescanRefusal = "This file is a scanned location itself, so no captured folder holds it. Use Rescan all to read it again.";
    internal const string UsedMinusObservedLabel = "Reported used minus observed";

    /// <summary>
    /// Requires the UI thread and a session that completed successfully. It tries the indexed
    /// dataset first and falls back to an in-memory snapshot, so exactly one of the two result
    /// fields is set.
    /// </summary>
    internal async Task<AcquiredAnalysisView> AddAcquiredSessionAsync(
        AnalysisSession session, AppServices? memoryServices = null, CancellationToken cancellation = default)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_closed, this);
        if (!session.Completion.IsCompletedSuccessfully)
        {
            throw new InvalidOperationException("Wait for the acquisition to finish before transferring its result.");
        }
        cancellation.ThrowIfCancellationRequested();
        // History is captured only when memory services are given, and its detail becomes the new
        // tab's history notice.
        AnalysisRollingCaptureOutcome? history = memoryServices is null
            ? null : await memoryServices.AnalysisHistory.CaptureCompletedAsync(session);
        cancellation.ThrowIfCancellationRequested();
        // This check is repeated after each await, because the window can close while a capture or
        // lease request is pending.
        ObjectDisposedException.ThrowIf(_closed, this);
        // The dataset lease is disposed once `AddIndexedSessionAsync` returns or throws, whatever
        // the outcome.
        if (await session.AcquireDatasetAsync(cancellation) is AnalysisDatasetLease dataset)
        {
            try
            {
                var observations = await AddIndexedSessionAsync(
                    dataset, AnalysisMetric.OnDisk, null, cancellation,
                    memoryServices, history?.Detail);
                return new AcquiredAnalysisView(observations, null);
            }
            finally { await dataset.DisposeAsync(); }
        }
        cancellation.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_closed, this);
        AnalysisSnapshotLease? lease = session.AcquireSnapshot();
        DiskSpaceViewModel? model = null;
        try
        {
            // This transfers ownership. Once the model exists, `lease` is cleared so the finally
            // block leaves it to the model, and `model` is cleared after `AddSession` succeeds. If
            // the constructor throws, the lease is disposed; if `AddSession` throws, the model is
            // disposed.
            model = new DiskSpaceViewModel(lease, memoryServices, session.UsesMemoryFallback);
            lease = null;
            model.HistoryNotice = history?.Detail;
            AddSession(model);
            DiskSpaceViewModel result = model;
            model = null;
            return new AcquiredAnalysisView(null, result);
        }
        finally { model?.Dispose(); lease?.Dispose(); }
    }

    /// <summary>
    /// A null refusal enables the command and restores its usual help. Any other refusal disables
    /// it and shows the refusal as both help text and tooltip, with the tooltip body prefixed by
    /// "Unavailable: ".
    /// </summary>
    internal static void Offer(Control command, string? refusal, string? usualHelp = null)
    {
        command.IsEnabled = refusal is null;
        if (usualHelp is not null) UsualHelp.AddOrUpdate(command, usualHelp);
        // When nothing is stored yet, the factory takes the control's current automation help
        // text, or an empty string, as its usual help.
        string usual = UsualHelp.GetValue(command, control => AutomationProperties.GetHelpText(control) ?? "");
        // This method owns the command's whole explanation, so a retained refusal cannot outlive its cause.
        string text = refusal is null ? usual : refusal;
        // Disabled controls get no tooltip by default, so this keeps the refusal reason readable
        // while the command is off.
        ToolTip.SetShowOnDisabled(command, true);
        // When the help text is unchanged and a tip already exists, the method returns early
        // instead of rebuilding the `RichTip`.
        if (AutomationProperties.GetHelpText(command) == text
            && ToolTip.GetTip(command) is not null) return;
        AutomationProperties.SetHelpText(command, text);
        string label = (command as ContentControl)?.Content as string
            ?? AutomationProperties.GetName(command) ?? "";
        ToolTip.SetTip(command, new RichTip(label, body: refusal is null ? usual : "Unavailable: " + refusal));
    }

    /// <summary>
    /// The frame can take focus only while the command is disabled, which lets keyboard users reach
    /// the refusal. If the frame had focus when the command became enabled, focus moves to the
    /// command itself.
    /// </summary>
    private static void FocusFrameWhileOff(Border frame, Button command)
    {
        frame.Focusable = !command.IsEnabled;
        command.PropertyChanged += (_, change) =>
        {
            if (change.Property != InputElement.IsEnabledProperty) return;
            bool remembered = frame.IsFocused;
            frame.Focusable = !command.IsEnabled;
            if (remembered && command.IsEnabled) command.Focus(NavigationMethod.Tab);
        };
    }

    private static bool WatchEnter(TextBox box)
    {
        // A tunnelling handler with `handledEventsToo` sees Enter even when the text box handles
        // the key itself, and it records the press in `EnterPressedProperty`.
        box.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) box.SetValue(EnterPressedProperty, true);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        return false;
    }

    private static bool EnterPressed(TextBox box) => box.GetValue(EnterPressedProperty);

    private async Task RefreshBranchAsync(
        AnalysisIndexedAcquisition owner, AppServices services, SessionIdentity revision,
        ulong path, AnalysisSavedView previousView, CancellationToken cancellation, Action<string> report)
    {
        // The refreshed tab starts from the previous view's settings, but with scope, root, query,
        // case sensitivity, unknown filtering and grouping reset.
        AnalysisSavedView view = previousView with
        {
            Scope = "scope", Root = null, RootDisplayIds = null, Query = "", CaseSensitive = false,
            ShowUnknown = false, Grouping = AnalysisGroupingDimension.None
        };
        report("Revalidating the captured folder. Its previous observations remain available.");
        ulong? focus = null;
        var progress = new Progress<AnalysisProgress>(update =>
        {
            // Progress reports that arrive after cancellation are dropped, so a cancelled refresh
            // does not overwrite later status text.
            if (cancellation.IsCancellationRequested) return;
            report($"Branch refresh: {DiskSpaceViewModel.PhaseLabel(update.Phase)} · {update.ObservedPaths:N0} observed paths.");
        });
        AcquiredAnalysisView acquired = await AddOwnedAcquisitionAsync(
            services, token => owner.BeginBranchRefreshAsync(revision, path, progress, token),
            view, cancellation,
            async (dataset, token) =>
            {
                // Path id 1 is read as the first entry of the refreshed dataset. If it is a
                // directory with parent id 0, its id becomes the focus the tab opens on. Otherwise
                // `focus` stays null.
                AnalysisPathMetadata root = await dataset.ReadPathAsync(1, token);
                if (root.ParentId == 0 && root.Kind == AnalysisKind.Directory) focus = root.Id;
                return view;
            },
            () => focus,
            "refresh");
        // When the refresh fell back to memory, the tab focuses the first snapshot node if that
        // node has no parent.
        if (acquired.Memory?.Tree is { } memoryRefresh
            && memoryRefresh.Snapshot.Nodes.FirstOrDefault() is { ParentId: 0 } memoryFile)
        {
            acquired.Memory.Focus(AnalysisTree.Key(memoryFile.Id), false, false);
        }
        report("The refreshed branch opened in a new tab with its own totals. The earlier observations and review were kept.");
    }

    /// <summary>
    /// `previous` belongs to the caller and holds the last description shown, so the help border's
    /// text and tooltip are rebuilt only when the description changes.
    /// </summary>
    private static void SetBranchAvailability(
        Button button, Border help, string? refusal, ref string previous)
    {
        Offer(button, refusal, BranchHelp);
        string description = refusal ?? BranchHelp;
        if (description == previous) return;
        previous = description;
        AutomationProperties.SetHelpText(help, description);
        ToolTip.SetTip(help, new RichTip("Refresh captured folder", body: description));
    }

    private string? ResolveAnalysisKey(KeyEventArgs args, CommandContext context)
    {
        // Keys that form no chord resolve to no command.
        if (KeyMapper.ToChord(args.Key, args.KeyModifiers) is not KeyChord chord) return null;
        Keymap map = _keymap();
        string? command = map.Resolve(chord, context);
        // On macOS, a chord that resolves to nothing is tried once more through its Command-key
        // alias.
        if (command is null && OperatingSystem.IsMacOS()
            && KeyMapper.MacCommandAlias(chord) is { } alias)
        {
            command = map.Resolve(alias, context);
        }
        return command;
    }

    /// <summary>
    /// Only these three command ids map to a cleanup verb; every other id gives null.
    /// </summary>
    private static AnalysisVerb? CleanupVerb(string command) => command switch
    {
        "diskSpace.review" => AnalysisVerb.Review,
        "diskSpace.copy" => AnalysisVerb.Copy,
        "diskSpace.move" => AnalysisVerb.Move,
        _ => null,
    };

    private async Task<ImmutableDictionary<string, string>?> ReviewRootMappingAsync(
        ImmutableArray<RootBinding> previousRoots,
        ImmutableArray<RootBinding> currentRoots,
        DialogCloser? closer = null)
    {
        // Roots of any other disposition are neither listed nor offered as choices.
        RootBinding[] previous = previousRoots.Where(
            r => r.Disposition == AnalysisRootDisposition.Observed).ToArray();
        RootBinding[] current = currentRoots.Where(
            r => r.Disposition == AnalysisRootDisposition.Observed).ToArray();
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Map recorded roots", FontWeight = Avalonia.Media.FontWeight.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = "Choose the Previous root corresponding to each Current root. This is an explicit structural comparison of recorded paths. Identity continuity is not inferred, and neither source is opened. Compatible policies, measurement bases and coverage still qualify every difference.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        var choices = new List<(RootBinding Root, ComboBox Select)>();
        var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        foreach (RootBinding root in current)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"Current [{AnalysisNames.Display(root.Id)}]: {AnalysisNames.Display(root.CanonicalLocator)}",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
            // The first entry always means no mapping and is selected at first. The remaining
            // entries are previous roots whose Kind and NameRules match the current root.
            RootMappingChoice[] menu = new[] { new RootMappingChoice(null) }
                .Concat(previous.Where(p => p.Kind == root.Kind && p.NameRules == root.NameRules)
                    .Select(p => new RootMappingChoice(p))).ToArray();
            var select = new ComboBox
            {
                ItemsSource = menu,
                SelectedIndex = 0,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                MaxWidth = 620,
            };
            AutomationProperties.SetName(select, "Previous root for current " + AnalysisNames.Display(root.Id));
            choices.Add((root, select));
            panel.Children.Add(select);
            var detail = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            // Shows the locator of the mapped previous root beneath its combo box.
            void Refresh() => detail.Text = select.SelectedItem is RootMappingChoice { Root: { } mapped }
                ? AnalysisNames.Display(mapped.CanonicalLocator)
                : "No Previous root is mapped to this Current root.";
            select.SelectionChanged += (_, _) => Refresh();
            Refresh();
            panel.Children.Add(detail);
        }
        // Validation handlers are attached only after the loop, so `SelectionChanged` always sees
        // every combo box in `choices`. On each combo, the detail refresh handler was added first,
        // so it runs first.
        foreach ((RootBinding _, ComboBox select) in choices)
        {
            select.SelectionChanged += (_, _) => SelectionChanged();
        }
        panel.Children.Add(status);
        void SelectionChanged()
        {
            var selected = choices.Select(c => (c.Root, (c.Select.SelectedItem as RootMappingChoice)?.Root)).ToArray();
            (bool valid, string message) = AnalysisComparison.ValidateRootMapping(
                previousRoots, currentRoots, selected);
            status.Text = valid
                ? $"{selected.Length:N0} root has a mapping. Unmapped roots remain separate added and removed space."
                : message;
        }
        SelectionChanged();
        // The confirm button is available only while the current mapping validates. With no
        // observed current roots, `FirstOrDefault` yields a default tuple, and the initial focus
        // target is null.
        object? confirmed = await _dialogs.ShowCustomAsync("Review structural comparison", panel,
            new DialogButton[]
            {
                new("Cancel", false, IsCancel: true),
                new("Compare mapped observations", true)
                {
                    IsAvailable = () => AnalysisComparison.ValidateRootMapping(
                        previousRoots, currentRoots,
                        choices.Select(c => (c.Root, (c.Select.SelectedItem as RootMappingChoice)?.Root)).ToArray()).Valid,
                },
            },
            choices.FirstOrDefault().Select,
            null, closer);
        // Cancel or any other close returns null. A confirmed mapping is validated again, and a
        // failure there also returns null.
        if (confirmed is not true) return null;
        (bool mapped, string message) = AnalysisComparison.ValidateRootMapping(
             previousRoots,
             currentRoots,
             choices.Select(c => (c.Root, (c.Select.SelectedItem as RootMappingChoice)?.Root)).ToArray());
        // The keys are the mapped previous root ids and the values the current root ids, as the
        // comparison takes a structural map. Current roots left on "no mapping" are omitted.
        return mapped ? choices.Where(c => c.Select.SelectedItem is RootMappingChoice { Root: not null }).ToImmutableDictionary(
            c => ((RootMappingChoice)c.Select.SelectedItem!).Root!.Id, c => c.Root.Id) : null;
    }

    // The chart starts with 16 of the 25 star rows the session layout gives chart and table.
    internal double ChartShare { get; private set; } = 16d / 25;

    /// <summary>
    /// Loops until no indexed acquisition is pending and no close is tracked, and then throws the
    /// first recorded close failure wrapped in an `IOException`.
    /// </summary>
    internal async Task WaitForIndexedCloseAsync()
    {
        while (_pendingIndexed != 0 || _indexedClosures.Count != 0)
        {
            var tasks = _indexedClosures.ToList();
            if (_pendingIndexed != 0) tasks.Add(_indexedIdle.Task);
            // Failures are not thrown here, because the continuation in `TrackIndexedClose`
            // already records them in `_indexedCloseError`.
            try { await Task.WhenAll(tasks); } catch { }
            // Removal from `_indexedClosures` is posted to the dispatcher, so yielding lets a
            // finished close leave the set before the loop checks it again.
            await Task.Yield();
        }
        if (_indexedCloseError is not null)
            throw new IOException("An analysis owner could not close.", _indexedCloseError);
    }

    private void TrackIndexedClose(Task actualClose, AnalysisSessionAdmission.Slot admission)
    {
        // The admission slot closes only after the actual close, so its place stays reserved until
        // the owner has finished.
        Task close = admission.CloseAfterAsync(actualClose);
        _indexedClosures.Add(close);
        close.ContinueWith(task =>
        {
            // The continuation may run on a pool thread, so the set and the notice are updated
            // only through the dispatcher.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _indexedClosures.Remove(close);
                if (task.IsFaulted) RecordIndexedCloseFailure(task.Exception?.GetBaseException() ?? new IOException("Close failed."));
                RefreshIndexedCloseNotice();
            });
            return task;
        }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default)
        .Unwrap();
    }

    private void RecordIndexedCloseFailure(Exception error)
    {
        _indexedCloseError ??= error;
        // After the window closes, the failure is still kept for `WaitForIndexedCloseAsync`, but
        // the notice is left alone.
        if (!_closed)
        {
            _notice.Text = "An analysis could not close completely. Its place remains reserved until LanteZo restarts.";
            _notice.IsVisible = true;
        }
    }

    private void RefreshIndexedCloseNotice()
    {
        // The notice also covers failed closes that the pool reports from other windows through
        // `HasFailedClose`.
        _notice.IsVisible = _indexedCloseError is not null || _admissionPool.HasFailedClose;
        if (_notice.IsVisible)
            _notice.Text = "An analysis could not close completely. Its place remains reserved until LanteZo restarts.";
        // Close state and pool capacity affect whether rescans can start, so every tab
        // re-evaluates its rescan controls.
        foreach (SessionView view in _sessions.OfType<SessionView>()) view.RefreshRescanAvailability();
        foreach (IndexedSessionView view in _sessions.OfType<IndexedSessionView>()) view.RefreshRuntimeRescanControls();
    }

    /// <summary>
    /// Admission changes can be raised off the UI thread, so the refresh is posted and skipped once
    /// the window has closed.
    /// </summary>
    private void AdmissionChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        if (!_closed) RefreshIndexedCloseNotice();
    });

    public int SessionCount => _sessions.Count;

    /// <summary>Whether another independently cancellable scan may be started.</summary>
    internal bool CanAddSession => !_closed && _admissionPool.HasCapacity;

    /// <summary>True once at least one analysis exists for navigation to select.</summary>
    internal bool HasSessions => _sessions.Count > 0;

    /// <summary>
    /// Whether any tab still owns an item for which cancellation or removal is a
    /// meaningful foreground action. Completed observations and reviews do not.
    /// </summary>
    internal bool HasTemporaryWork => _sessions.Any(session => session.HasTemporaryWork);

    /// <summary>Select the first tab with work that can be stopped or removed.</summary>
    internal void SelectTemporaryWork()
    {
        // If the current tab already has stoppable work, it stays selected.
        int current = _tabs.SelectedIndex;
        if (current >= 0 && current < _sessions.Count && _sessions[current].HasTemporaryWork) return;
        int index = _sessions.FindIndex(session => session.HasTemporaryWork);
        if (index >= 0) _tabs.SelectedIndex = index;
    }

    protected override Avalonia.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
        new DescendantFocusWindowAutomationPeer(this);

    /// <summary>
    /// Windows built through this constructor share the global admission pool.
    /// </summary>
    public DiskSpaceWindow(Action? newAnalysis = null, Func<Keymap>? keymap = null)
        : this(newAnalysis, keymap, AnalysisSessionAdmission.Shared, null)
    {
    }

    private void OnHistoryButtonPressed(object? sender, PointerPressedEventArgs e)
    {
        // Mouse history buttons are ignored while an overlay dialog is open.
        if (_dialogs.IsOpen) return;
        var point = e.GetCurrentPoint(this).Properties.PointerUpdateKind;
        if (point is not (PointerUpdateKind.XButton1Pressed or PointerUpdateKind.XButton2Pressed)) return;
        int index = _tabs.SelectedIndex;
        // XButton2 passes true to `TryNavigateHistory` and XButton1 passes false. The event is
        // marked handled only when the session actually navigated.
        if (index >= 0 && index < _sessions.Count
            && _sessions[index].TryNavigateHistory(point == PointerUpdateKind.XButton2Pressed))
        {
            e.Handled = true;
        }
    }

    public void AddSession(
        DiskSpaceViewModel model, IReadOnlyList<string>? roots = null, bool startAtOnce = false)
    {
        if (_closed) throw new ObjectDisposedException(nameof(DiskSpaceWindow));
        // The admission slot is acquired before the view exists, and from then on
        // `AddReservedSession` is responsible for it.
        var view = AddReservedSession(model, roots ?? [], _admissionPool.Acquire());
        if (startAtOnce) view.StartAtOnce();
    }

    private SessionView AddReservedSession(
        DiskSpaceViewModel model, IReadOnlyList<string> roots,
        AnalysisSessionAdmission.Slot admission, string? tabRole = null)
    {
        SessionView? view = null;
        try
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            view = new SessionView(this, model, roots, admission);
            AddView(view, tabRole);
            return view;
        }
        catch
        {
            if (view is not null) view.Dispose();
            else admission.CloseAfterAsync(Task.CompletedTask);
            throw;
        }
    }

    private void AddView(IAnalysisSessionView view, string? tabRole = null)
    {
        RefreshIndexedCloseNotice();
        // Adding a tab cancels any pending request to close the window when its last tab goes.
        _closeWhenEmpty = false;
        // The header name is made unique among the open tabs and is also used as the tab's
        // automation name.
        string name = UniqueTabName(TabName(view, tabRole), null);
        var item = new AnalysisTabItem { Role = tabRole };
        item.Classes.Add("analysisTab");
        item.Header = name;
        item.HeaderTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>(
            (text, _) => TabHeader(text), supportsRecycling: false);
        item.Content = view.CreateViewport();
        item.Padding = new Avalonia.Thickness(10, 2, 4, 2);
        item.Margin = new Avalonia.Thickness(0, 0, 4, 0);
        item.MinHeight = 32;
        // The tab's font size follows the window's, including later changes.
        item.Bind(TemplatedControl.FontSizeProperty,
            this.GetObservable(TemplatedControl.FontSizeProperty));
        AutomationProperties.SetName(item, name);
        _sessions.Add(view);
        _items.Add(item);
        // A `List<T>` raises no change notifications, so the tab control is given a new array each
        // time.
        _tabs.ItemsSource = _items.ToArray();
        _tabs.SelectedItem = item;
    }
}

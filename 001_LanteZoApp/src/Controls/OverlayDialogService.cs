/*
 * Displays modal dialogs as layers stacked on a host panel. Each layer is a dimmed backdrop and a
 * card with content, an error line and a row of buttons, and it completes a task with the result
 * of whatever closed it. Every public helper builds its content and buttons and passes them to
 * ShowCustomAsync, which creates a Shown and opens it. All layers share the _shown list: its last
 * entry is the one that handles keys, and the host stays visible only while that list is
 * non-empty. Windows that show themselves take the dialog slot through TryOpen and free it by
 * disposing the Lease.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.App.Views;

namespace LanteZo.App.Controls;

/// <summary>
/// Shows dialogs as cards on an overlay panel of a window. The newest dialog is on top and takes
/// the keyboard; closing it hands focus back to what held it before.
/// </summary>
internal sealed class OverlayDialogService : IDialogService
{
    /// <summary>
    /// The panel that receives one Grid layer per open dialog; it is hidden again once its last
    /// layer is removed.
    /// </summary>
    private readonly Panel _host;
    /// <summary>
    /// Optional store of remembered card sizes, used only for resizable dialogs whose behavior
    /// carries a SizeKey.
    /// </summary>
    private readonly DialogSizeStore? _sizes;
    /// <summary>
    /// Open dialogs in the order they opened; the last one is topmost and is the only one whose key
    /// handler acts.
    /// </summary>
    private readonly List<Shown> _shown = [];
    /// <summary>
    /// Number of leases held by windows that show themselves; any non-zero count makes IsOpen true,
    /// so TryOpen refuses a second lease.
    /// </summary>
    private int _exclusive;

    /// <summary>
    /// The host starts hidden and becomes visible only when Open adds a layer to it.
    /// </summary>
    public OverlayDialogService(Panel host, DialogSizeStore? sizes = null)
    {
        _host = host;
        _sizes = sizes;
        _host.IsVisible = false;
    }

    /// <summary>
    /// True while any overlay dialog is shown or any lease is still undisposed.
    /// </summary>
    public bool IsOpen => _shown.Count > 0 || _exclusive > 0;

    /// <summary>A bulleted line of a review list.</summary>
    internal static Control ReviewLine(string text) => new TextBlock
    {
        Text = "• " + text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4, 0, 0, 0),
    };

    /// <summary>Whether focus is within the card or in a popup opened from it.</summary>
    internal static bool IsInCardOrPopup(Visual focus, DialogCard card) =>
        focus == card || focus.GetVisualAncestors().Contains(card)
        || (focus is ILogical logical && logical.GetLogicalAncestors().Contains(card));

    /// <summary>
    /// Several parameters are alternate names for one setting; for each setting the first non-null
    /// one, in the order they are listed, wins. The task completes with the result of the button or
    /// closer that ended the dialog, or with the cancel button's result when the dialog is
    /// dismissed.
    /// </summary>
    public Task<object?> ShowCustomAsync(
        string title, Control content, DialogButtonList buttons, Control? initialFocus = null,
        Func<bool>? validate = null, DialogCloser? closer = null, bool resizable = false,
        Control? secondaryActions = null, DialogBehavior? behavior = null, CancellationToken cancellation = default,
        DialogCloser? close = null, DialogCloser? closeSignal = null, DialogCloser? cancel = null,
        DialogCloser? onClose = null, DialogCloser? auxiliaryCloser = null, Control? control = null,
        Control? result = null, Control? initialFocusTarget = null, Func<bool>? canPrimary = null,
        bool? dismissOnBackdrop = null, bool? dismissOnBackgroundClick = null, DialogBehavior? size = null,
        Control? primaryActions = null, bool suspendCaller = false, bool input = false, bool isOpenMotion = false,
        Func<bool>? confirmationValidate = null, bool allowScroll = false, Control? message = null)
    {
        // An explicit behavior wins, then the one passed as size, then defaults.
        behavior ??= size ?? new DialogBehavior();
        // A message line of the caller's (such as its own error text) sits under the content, and
        // long content may scroll inside the card.
        if (message is not null) content = new StackPanel { Spacing = 8, Children = { content, message } };
        // The scroll viewer wraps the content after the message line is added, so the message
        // scrolls along with the content.
        if (allowScroll) content = new ScrollViewer { Content = content, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Closers passed under any of the six names are merged, with nulls dropped and duplicates
        // removed so that each is attached once. A SizeKey or PreferredSize makes the card
        // resizable even when resizable is false. For example, with initialFocus null and control
        // set, control receives the first focus.
        var shown = new Shown(this, title, content, buttons.ToArray(),
            initialFocus ?? control ?? result ?? initialFocusTarget,
            validate ?? canPrimary ?? confirmationValidate,
            new[] { closer, close, closeSignal, cancel, onClose, auxiliaryCloser }.OfType<DialogCloser>().Distinct().ToArray(),
            resizable || behavior.SizeKey is not null || behavior.PreferredSize is not null,
            primaryActions, secondaryActions, behavior,
            dismissOnBackdrop ?? dismissOnBackgroundClick ?? behavior.DismissOnBackdrop,
            input, isOpenMotion);
        // A caller that asks to be suspended waits here until the dialog is on screen.
        shown.Open(suspendCaller);
        // Only a token that can actually be cancelled is registered. The cancel callback may run
        // on any thread, so the dismissal is posted to the UI thread, where it acts as Escape
        // would.
        if (cancellation.CanBeCanceled)
        {
            var registration = cancellation.Register(() => Dispatcher.UIThread.Post(() => shown.Dismiss()));
            // The registration is released once the dialog has ended, whichever way it ended; a
            // late Dismiss would return early anyway, because the task is complete.
            shown.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }
        return shown.Task;
    }

    /// <summary>Shows content with the given buttons until a button, Escape or the token closes it.</summary>
    internal Task<object?> ShowAsync(string title, Control content, DialogButtonList buttons,
        CancellationToken closeToken = default, bool keyboard = true) =>
        ShowCustomAsync(title, content, buttons, cancellation: closeToken, input: !keyboard);

    /// <summary>
    /// Labels mark access keys with '&amp;' and are converted for Avalonia. Without a cancel label,
    /// OK is both the default and the cancel button, so Escape also answers Ok.
    /// </summary>
    public async Task<MessageBoxResult> ShowMessageAsync(string title, string message, string confirmLabel = "&OK",
        string? cancelLabel = null, CancellationToken cancellation = default)
    {
        var buttons = new DialogButtonList();
        if (cancelLabel is not null) buttons.Add(new DialogButton(AccessKey(cancelLabel), MessageBoxResult.Cancel, IsCancel: true));
        buttons.Add(new DialogButton(AccessKey(confirmLabel), MessageBoxResult.Ok, IsDefault: true, IsCancel: cancelLabel is null));
        object? answer = await ShowCustomAsync(title, Text(message), buttons, cancellation: cancellation);
        // Every other answer, including the cancel button's result, maps to Cancel.
        return answer is MessageBoxResult.Ok ? MessageBoxResult.Ok : MessageBoxResult.Cancel;
    }

    /// <summary>
    /// Escape, a backdrop click and cancellation of the token all resolve to false through the
    /// cancel button.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message, string confirmLabel = "OK", bool destructive = false,
        string cancelLabel = "Cancel", CancellationToken cancellation = default)
    {
        // A destructive confirmation leaves the safe answer as the default.
        DialogButtonList buttons =
        [
            new DialogButton(AccessKey(cancelLabel), false, IsDefault: destructive, IsCancel: true),
            new DialogButton(AccessKey(confirmLabel), true, IsDefault: !destructive, IsDanger: destructive),
        ];
        // The pattern is true only for a boxed true, so a false or null result gives false.
        return await ShowCustomAsync(title, Text(message), buttons, cancellation: cancellation) is true;
    }

    /// <summary>
    /// The single button is both default and cancel, so Enter, Escape or a backdrop click each
    /// close the dialog with true.
    /// </summary>
    public Task ShowInformationAsync(string title, string message, bool onlyContinue = false) =>
        ShowCustomAsync(title, Text(message), new DialogButton(onlyContinue ? "Continue" : "OK", true, IsDefault: true, IsCancel: true));

    /// <summary>
    /// Matches ShowInformationAsync except that the message carries the "warning" style class.
    /// </summary>
    public Task ShowWarningAsync(string title, string message, bool onlyContinue = false)
    {
        var text = Text(message);
        text.Classes.Add("warning");
        return ShowCustomAsync(title, text, new DialogButton(onlyContinue ? "Continue" : "OK", true, IsDefault: true, IsCancel: true));
    }

    public Task AlertAsync(string title, string message) => ShowInformationAsync(title, message);

    /// <summary>
    /// Returns the edited text on OK, or null on Cancel, Escape or cancellation; the box is passed
    /// as the initial focus.
    /// </summary>
    public async Task<string?> ShowInputAsync(string title, string message, string initial = "", CancellationToken cancel = default)
    {
        var box = new TextBox { Text = initial, MinWidth = 320 };
        AutomationProperties.SetName(box, message);
        var panel = new StackPanel { Spacing = 8, Children = { Text(message), box } };
        // Selecting all of the text once it is in the tree lets the first keystroke replace the
        // initial value.
        box.AttachedToVisualTree += (_, _) => box.SelectAll();
        object? answer = await ShowCustomAsync(title, panel,
            [new DialogButton("Cancel", false, IsCancel: true), new DialogButton("OK", true, IsDefault: true)],
            box, cancellation: cancel);
        // A box cleared to null text still yields an empty string on OK.
        return answer is true ? box.Text ?? "" : null;
    }

    /// <summary>
    /// Returns null unless the confirm button closes the dialog. The caller's validator runs only
    /// when confirm is pressed: a non-null message keeps the dialog open and shows that message
    /// under the fields.
    /// </summary>
    public async Task<PromptResult?> PromptAsync(PromptOptions options)
    {
        var box = new TextBox { Text = options.Text, MinWidth = 360 };
        AutomationProperties.SetName(box, options.Message);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        error.Classes.Add("error");
        // The assertive live setting has screen readers announce the error text as soon as it
        // changes.
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
        var panel = new StackPanel { Spacing = 8, Children = { Text(options.Message) } };
        if (options.History is { Count: > 0 } history)
        {
            var past = new ComboBox { ItemsSource = history, PlaceholderText = "Earlier entries", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetName(past, "Earlier entries");
            // Choosing an earlier entry overwrites the box; items that are not strings are
            // ignored.
            past.SelectionChanged += (_, _) => { if (past.SelectedItem is string chosen) box.Text = chosen; };
            panel.Children.Add(past);
        }
        panel.Children.Add(box);
        CheckBox? check = null;
        if (options.CheckboxText is not null)
        {
            check = new CheckBox { Content = options.CheckboxText, IsChecked = options.CheckboxValue };
            panel.Children.Add(check);
        }
        if (options.Hint is not null) panel.Children.Add(Text(options.Hint));
        panel.Children.Add(error);
        box.AttachedToVisualTree += (_, _) =>
        {
            string text = box.Text ?? "";
            // Selecting the stem leaves the extension of a file name as it is.
            int end = options.SelectStem && text.LastIndexOf('.') is > 0 and var dot ? dot : text.Length;
            box.SelectionStart = 0;
            box.SelectionEnd = end;
        };
        var confirm = new DialogButton(options.ConfirmText, true, IsDefault: true)
        {
            Validate = () =>
            {
                // No validator, or a null answer from one, counts as valid and clears the error
                // line.
                string? problem = options.Validate?.Invoke(box.Text ?? "");
                error.Text = problem;
                error.IsVisible = problem is not null;
                return problem is null;
            },
        };
        object? answer = await ShowCustomAsync(options.Title, panel,
            [new DialogButton("Cancel", false, IsCancel: true), confirm], box);
        // The checkbox state is reported only when a checkbox was shown; otherwise it is false.
        return answer is true ? new PromptResult(box.Text ?? "", check?.IsChecked == true) : null;
    }

    /// <summary>
    /// Each choice's text is its own result. The first choice is the default for Enter, and the
    /// last is the cancel button, so ["Save", "Discard", "Cancel"] returns "Cancel" on Escape. A
    /// single choice has no cancel button, so Escape gives null.
    /// </summary>
    public async Task<string?> ChooseAsync(string title, string message, IReadOnlyList<string> choices)
    {
        var buttons = new DialogButtonList();
        for (int i = 0; i < choices.Count; i++)
        {
            // The last choice is the way out, as Escape is.
            bool last = i == choices.Count - 1;
            buttons.Add(new DialogButton(choices[i], choices[i], IsDefault: i == 0, IsCancel: last && choices.Count > 1));
        }
        // A dismissal without a cancel button yields null, which the cast keeps as null.
        return await ShowCustomAsync(title, Text(message), buttons) as string;
    }

    /// <summary>
    /// The work runs on the thread pool, so it must not touch UI objects.
    /// </summary>
    public async Task<T> RunAsync<T>(string label, Func<T> work)
    {
        Task<T> running = Task.Run(work);
        // Quick work shows nothing; longer work shows what is being done until it ends.
        if (await Task.WhenAny(running, Task.Delay(150)) == running) return await running;
        var closer = new DialogCloser();
        var progress = new StackPanel
        {
            Spacing = 8,
            Children = { Text(label), new ProgressBar { IsIndeterminate = true, MinWidth = 280 } },
        };
        // The dialog has no buttons and ignores backdrop clicks; Escape still closes it early with
        // null, but the work keeps running and its result is still returned.
        Task<object?> shown = ShowCustomAsync(label, progress, new DialogButtonList(), closer: closer, dismissOnBackdrop: false);
        try { return await running; }
        finally
        {
            // Runs whether the work returns or throws. Awaiting shown makes the caller receive the
            // result or the exception only after the dialog has finished closing.
            closer.Close(null);
            await shown;
        }
    }

    /// <summary>Shows a loading-style dialog; true only when it closes with a true result.</summary>
    internal async Task<bool> ResolveLoadingAsync(GlassDialog dialog, CancellationToken cancellation)
    {
        // The closer lets the dialog close itself with a result of its own choosing.
        var closer = new DialogCloser();
        dialog.Attach(closer);
        object? answer = await ShowCustomAsync(dialog.Title, dialog.CreateContent(), new DialogButtonList(),
            dialog.Footer?.ConfirmButton ?? dialog.Footer?.CancelButton, closer: closer, cancellation: cancellation);
        return answer is true;
    }

    /// <summary>
    /// Takes the dialog slot for a window that shows itself: false while another dialog is open.
    /// Disposing the lease frees the slot.
    /// </summary>
    internal bool TryOpen(Window window, out Lease dialog)
    {
        // Refused while an overlay dialog or another lease is active.
        if (IsOpen)
        {
            // The out value is meaningless on failure; callers must check the return value first.
            dialog = null!;
            return false;
        }
        _exclusive++;
        dialog = new Lease(this, window);
        return true;
    }

    /// <summary>Closes every open dialog as if it were cancelled.</summary>
    public void CancelAll()
    {
        // Iterates over a copy because each Dismiss removes its dialog from _shown; each dialog
        // closes with its own cancel result.
        foreach (Shown shown in _shown.ToArray()) shown.Dismiss();
    }

    /// <summary>
    /// A width of 560 makes long messages wrap instead of widening the card.
    /// </summary>
    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };

    // Message labels mark their access key with '&'; Avalonia marks it with '_'.
    private static string AccessKey(string label) => label.Replace("_", "__").Replace("&&", "\0").Replace('&', '_').Replace('\0', '&');

    /// <summary>The dialog slot held by a window that shows itself.</summary>
    internal sealed class Lease : IDisposable
    {
        /// <summary>
        /// Cleared on Dispose, so a second Dispose does not lower the count again.
        /// </summary>
        private OverlayDialogService? _owner;

        internal Lease(OverlayDialogService owner, Window window)
        {
            _owner = owner;
            Window = window;
        }

        internal Window Window { get; }

        /// <summary>
        /// The window that contains the host panel; null after disposal or when the host is not in
        /// a window.
        /// </summary>
        internal Window? Owner => TopLevel.GetTopLevel(_owner?._host) as Window;

        public void Dispose()
        {
            if (_owner is null) return;
            _owner._exclusive--;
            _owner = null;
        }
    }

    /// <summary>
    /// One open dialog. It builds its layer, wires its closers, tracks busy work and completes its
    /// task exactly once.
    /// </summary>
    private sealed class Shown
    {
        private readonly OverlayDialogService _service;
        private readonly DialogButton[] _buttons;
        private readonly Control? _initialFocus;
        private readonly Func<bool>? _validate;
        private readonly DialogCloser[] _closers;
        private readonly DialogBehavior _behavior;
        private readonly bool _dismissOnBackdrop;
        private readonly bool _input;
        /// <summary>
        /// Asynchronous continuations keep awaiting callers from running inside TrySetResult, that
        /// is, inside Close.
        /// </summary>
        private readonly TaskCompletionSource<object?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Pairs each button model with its view, for enabling, the Enter key and focus lookup.
        /// </summary>
        private readonly List<(DialogButton Model, Button View)> _views = [];
        private readonly Grid _layer;
        private readonly DialogCard _card;
        /// <summary>
        /// The same delegate instances are passed to Attach in Open and to Detach in Close.
        /// </summary>
        private readonly Action<object?> _close;
        private readonly Action _dismiss;
        private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        /// <summary>
        /// Captured in Open before the layer is added, and refocused in Close.
        /// </summary>
        private IInputElement? _previousFocus;
        /// <summary>
        /// True while an action button's work runs; every button, including cancel, is disabled and
        /// presses are ignored.
        /// </summary>
        private bool _busy;

        internal Shown(OverlayDialogService service, string title, Control content, DialogButton[] buttons,
            Control? initialFocus, Func<bool>? validate, DialogCloser[] closers, bool resizable,
            Control? primaryActions, Control? secondaryActions, DialogBehavior behavior, bool dismissOnBackdrop,
            bool input, bool motion)
        {
            _service = service;
            _buttons = buttons;
            _initialFocus = initialFocus;
            _validate = validate;
            _closers = closers;
            _behavior = behavior;
            _dismissOnBackdrop = dismissOnBackdrop;
            _input = input;
            _close = Close;
            _dismiss = Dismiss;
            _error.Classes.Add("error");
            AutomationProperties.SetLiveSetting(_error, AutomationLiveSetting.Assertive);
            // Secondary actions come first, then primary actions, then the buttons in list order,
            // all aligned right.
            var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, ItemSpacing = 8, LineSpacing = 6 };
            if (secondaryActions is not null) row.Children.Add(secondaryActions);
            if (primaryActions is not null) row.Children.Add(primaryActions);
            foreach (DialogButton model in buttons)
            {
                // A presentation snapshot's text takes precedence over the model's text.
                var view = new Button { Content = model.Presentation?.Snapshot.Text ?? model.Text, MinWidth = 80 };
                if (model.IsDefault) view.Classes.Add("primary");
                if (model.IsDanger) view.Classes.Add("danger");
                ApplyPresentation(model, view);
                if (model.Presentation is { } presentation)
                    presentation.Changed += () => Dispatcher.UIThread.Post(() => ApplyPresentation(model, view));
                view.Click += async (_, _) => await PressAsync(model);
                _views.Add((model, view));
                row.Children.Add(view);
            }
            var footer = new StackPanel { Spacing = 6, Children = { _error, row } };
            _card = new DialogCard(title, content, footer, resizable ? 900 : 640)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = behavior.AlignTop ? VerticalAlignment.Top : VerticalAlignment.Center,
                Margin = new Thickness(24),
            };
            // Motion dialogs start invisible; the posted open step sets full opacity.
            if (motion) _card.Opacity = 0;
            // Tab and Shift+Tab go round the card's own controls, never out to the window behind the backdrop.
            KeyboardNavigation.SetTabNavigation(_card, KeyboardNavigationMode.Cycle);
            // The card's own close request acts as Escape, but without calling OnImplicitDismiss.
            _card.CloseRequested += Dismiss;
            if (resizable)
            {
                string? key = behavior.SizeKey;
                // A saved size is looked up, and a callback to remember new sizes is supplied,
                // only when both a key and a store exist.
                _card.EnableResizing(service._host, behavior.PreferredSize,
                    key is null ? null : service._sizes?.Find(key),
                    key is null || service._sizes is null ? null : value => service._sizes.Remember(key, value));
            }
            // A partly transparent black layer covers the window behind the card.
            var backdrop = new Border { Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)) };
            backdrop.PointerPressed += (_, e) =>
            {
                if (!_dismissOnBackdrop) return;
                e.Handled = true;
                _behavior.OnImplicitDismiss?.Invoke();
                Dismiss();
            };
            _layer = new Grid { Children = { backdrop, _card } };
            // The handler on the layer sees keys that bubble up from any control in the card.
            _layer.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
            // Any edit, choice or click inside the dialog can change which buttons are available.
            _layer.AddHandler(InputElement.KeyUpEvent, (_, _) => Requery(), RoutingStrategies.Bubble, handledEventsToo: true);
            _layer.AddHandler(InputElement.PointerReleasedEvent, (_, _) => Requery(), RoutingStrategies.Bubble, handledEventsToo: true);
            _layer.AddHandler(TextBox.TextChangedEvent, (_, _) => Requery(), RoutingStrategies.Bubble, handledEventsToo: true);
            _layer.AddHandler(SelectingItemsControl.SelectionChangedEvent, (_, _) => Requery(), RoutingStrategies.Bubble, handledEventsToo: true);
            _layer.AddHandler(ToggleButton.IsCheckedChangedEvent, (_, _) => Requery(), RoutingStrategies.Bubble, handledEventsToo: true);
        }

        /// <summary>
        /// Completes once, with the value passed to the first Close.
        /// </summary>
        internal Task<object?> Task => _completion.Task;

        internal void Open(bool suspendCaller)
        {
            // Read before the layer is added, while focus is still on the caller's control.
            _previousFocus = TopLevel.GetTopLevel(_service._host)?.FocusManager?.GetFocusedElement();
            foreach (DialogCloser closer in _closers)
            {
                closer.Attach(_close);
                closer.AttachRequery(Requery);
                closer.AttachDismiss(_dismiss);
            }
            // Becoming the last entry makes this dialog the one whose key handler acts.
            _service._shown.Add(this);
            _service._host.Children.Add(_layer);
            _service._host.IsVisible = true;
            // Sets the enabled state of every button before the first frame is shown.
            Requery();
            // Deferred so the card is laid out and list rows exist before focus is placed. Send
            // runs ahead of other queued work, while Loaded waits until layout has run.
            Dispatcher.UIThread.Post(() =>
            {
                // A dialog closed before this step ran, for example by its token, is left
                // untouched.
                if (_completion.Task.IsCompleted) return;
                _card.Opacity = 1;
                _card.AnnounceOpened();
                // When the card holds the keyboard itself, no target is chosen.
                if (DialogCard.KeepsKeyboard(_card)) return;
                // A disabled button takes no focus: the first enabled one does, so Escape still reaches the dialog.
                Control? target = _initialFocus ?? _views.FirstOrDefault(v => v.Model.IsDefault && v.View.IsEnabled).View
                    ?? _views.FirstOrDefault(v => v.View.IsEnabled).View ?? _views.FirstOrDefault().View;
                // A list takes none itself: its chosen row (else its first) does, so Up and Down move in it.
                if (target is ListBox list && list.ContainerFromIndex(Math.Max(list.SelectedIndex, 0)) is { } row) target = row;
                // One that takes no focus (a list still empty) leaves it to the close button, so the keys stay in the dialog.
                if (target?.Focus(NavigationMethod.Tab) != true) _card.CloseButton.Focus(NavigationMethod.Tab);
            }, suspendCaller ? DispatcherPriority.Send : DispatcherPriority.Loaded);
        }

        /// <summary>Closes as the cancel button would; with none, the result is null.</summary>
        internal void Dismiss() => Close(_buttons.FirstOrDefault(b => b.IsCancel)?.Result);

        /// <summary>
        /// Runs at construction and again after each presentation change. Help text also becomes a
        /// tooltip that shows on a disabled button, so the reason it is unavailable can be read.
        /// </summary>
        private void ApplyPresentation(DialogButton model, Button view)
        {
            DialogButtonSnapshot? snapshot = model.Presentation?.Snapshot;
            view.Content = snapshot?.Text ?? model.Text;
            string? help = snapshot?.HelpText ?? model.HelpText;
            if (snapshot?.AccessibleName is { } name) AutomationProperties.SetName(view, name);
            if (help is not null)
            {
                AutomationProperties.SetHelpText(view, help);
                ToolTip.SetTip(view, help);
                ToolTip.SetShowOnDisabled(view, true);
            }
        }

        /// <summary>
        /// Recomputes each button's enabled state and the shared error line. For example, a closer
        /// whose CanClose is false disables OK but leaves Cancel enabled.
        /// </summary>
        private void Requery()
        {
            // Changes after closing would touch views that are no longer in the tree.
            if (_completion.Task.IsCompleted) return;
            // Computed once, because it applies to every button that is not a way out.
            bool closable = _closers.All(closer => closer.CanClose);
            foreach ((DialogButton model, Button view) in _views)
            {
                // Busy work disables every button, including cancel.
                bool available = !_busy && (model.IsAvailable?.Invoke() ?? true);
                // The dialog's own check, and a closer that holds the dialog open, gate every
                // button that is not a way out.
                if (available && !model.IsCancel && _validate is not null) available = _validate();
                // A cancel button ignores both the dialog-wide check and the closers.
                if (!model.IsCancel) available &= closable;
                view.IsEnabled = available;
            }
            // Only the first non-null error among the closers is shown.
            string? error = _closers.Select(closer => closer.Error).FirstOrDefault(text => text is not null);
            _error.Text = error;
            _error.IsVisible = error is not null;
        }

        /// <summary>
        /// Checks the gates again at press time instead of relying only on the last Requery; a
        /// cancel button skips them.
        /// </summary>
        private async Task PressAsync(DialogButton model)
        {
            // Stops a second press while action work runs and any press after the dialog has
            // closed.
            if (_busy || _completion.Task.IsCompleted) return;
            if (!model.IsCancel && ((model.IsAvailable?.Invoke() ?? true) is false || _validate?.Invoke() == false
                || !_closers.All(closer => closer.CanClose))) return;
            if (model.InvokeAsync is { } action)
            {
                // An action button runs its work and keeps the dialog open. It is disabled meanwhile: the close
                // button holds the keyboard (Escape still closes the dialog) and hands it back after.
                Button view = _views.First(v => ReferenceEquals(v.Model, model)).View;
                // Focus is moved only when the pressed button held it, since disabling a focused
                // button would leave no focused element in the card.
                bool held = view.IsFocused;
                if (held) _card.CloseButton.Focus();
                _busy = true;
                // Disables all buttons before the work starts.
                Requery();
                try { await action(); }
                finally
                {
                    _busy = false;
                    Requery();
                    // Focus returns only when the close button still has it, so focus that moved
                    // during the work stays where it went.
                    if (held && _card.CloseButton.IsFocused) view.Focus();
                }
                return;
            }
            // The button's own check runs last; false keeps the dialog open without a result.
            if (model.Validate is { } check && !check()) return;
            Close(model.Result);
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Only the topmost dialog reacts, and keys a control inside it already handled are
            // left alone.
            if (e.Handled || _service._shown.LastOrDefault() != this) return;
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape notifies the behavior before dismissing, as a backdrop click does.
                _behavior.OnImplicitDismiss?.Invoke();
                Dismiss();
            }
            else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                // Enter confirms, except in a text input and where the behavior keeps Enter for
                // options or list items.
                if (e.Source is TextBox { AcceptsReturn: true } || (_input && e.Source is TextBox)) return;
                // By default Enter on a checkbox or option button does not confirm.
                if (!_behavior.ConfirmOnOptionEnter && e.Source is ToggleButton) return;
                // By default Enter on a list row does not confirm.
                if (!_behavior.ConfirmOnListItemEnter && e.Source is ListBoxItem) return;
                (DialogButton Model, Button View) primary = _views.FirstOrDefault(v => v.Model.IsDefault);
                // A disabled default button ignores Enter, so Enter cannot get past validation.
                if (primary.View is { IsEnabled: true })
                {
                    e.Handled = true;
                    // The task is not awaited here; PressAsync guards against a second press
                    // itself.
                    _ = PressAsync(primary.Model);
                }
            }
        }

        /// <summary>
        /// Only the first call has any effect; later calls, for example from a token that fires
        /// late, return at once.
        /// </summary>
        private void Close(object? value)
        {
            if (_completion.Task.IsCompleted) return;
            foreach (DialogCloser closer in _closers)
            {
                // Detaching stops closers from reaching a dialog that is gone.
                closer.Detach(_close);
                closer.DetachRequery(Requery);
                closer.DetachDismiss(_dismiss);
            }
            _service._shown.Remove(this);
            _service._host.Children.Remove(_layer);
            // The host stays visible while a lower dialog remains.
            _service._host.IsVisible = _service._shown.Count > 0;
            // The earlier focus is restored only when that element is still visible.
            if (_previousFocus is InputElement { IsEffectivelyVisible: true } previous) previous.Focus();
            // Completed last, so code awaiting the result sees the layer removed and focus
            // restored.
            _completion.TrySetResult(value);
        }
    }
}

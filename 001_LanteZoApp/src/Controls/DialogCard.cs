/*
 * DialogCard is a bordered dialog frame built from a grid. It stacks a header (accent stripe,
 * wrapping title, and a close button that raises CloseRequested), a scrolling body, an optional
 * pinned review row whose visibility follows its content, and an optional footer. Width reaches
 * the body from two places, the card's own MeasureOverride and the scroll viewer's viewport, and
 * both feed WidthConstrainedContent.ConstrainWidth. EnableResizing is called after construction
 * with the host panel. It appends a grip row, clamps the size to that host, and reports the final
 * size through its callback once each gesture ends. The automation peers skip focus moves when
 * KeepsKeyboard reports that focus is already inside the card.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Automation.Peers;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Views;

namespace LanteZo.App.Controls;

// Shared chrome for the overlay dialogs: accent stripe + close control, optional resize.
internal sealed partial class DialogCard : Border
{
    private readonly Border _bodyBorder;
    private readonly Control _body;
    private readonly TextBlock _titleText;
    private readonly WidthConstrainedContent _content;
    private readonly Grid _layout;
    /// <summary>
    /// NaN never equals a finite width, so the first finite measure always pushes a width into the
    /// content.
    /// </summary>
    private double _lastAvailableWidth = double.NaN;
    /// <summary>
    /// The size the user asked for, before clamping to the host, so a host that grows again can
    /// give back space that clamping took away.
    /// </summary>
    private Size _requestedSize;
    /// <summary>
    /// Set by EnableResizing; it makes the viewport height act as the body's minimum height.
    /// </summary>
    private bool _resizable;

    internal DialogCard(string title, Control body, Control buttons, double maxWidth, Control? pinnedReview = null)
    {
        _body = body;
        Classes.Add("card");
        AutomationProperties.SetName(this, $"{title} dialog");
        AutomationProperties.SetControlTypeOverride(this, AutomationControlType.Group);
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Content);
        MaxWidth = maxWidth;
        // Clips children to the card so nothing draws outside its border.
        ClipToBounds = true;
        // Check boxes and radio buttons render plain string content through the dialog's template.
        Styles.Add(new Style(static s => s.OfType<CheckBox>())
        {
            Setters = { new Setter(ContentControl.ContentTemplateProperty, DialogLayout.StringContentTemplate()) }
        });
        Styles.Add(new Style(static s => s.OfType<RadioButton>())
        {
            Setters = { new Setter(ContentControl.ContentTemplateProperty, DialogLayout.StringContentTemplate()) }
        });
        _titleText = new TextBlock { Text = title, Classes = { "dialogTitle" }, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(_titleText, 1);
        var closeButton = new Button
        {
            Name = "DialogCloseButton",
            Content = new PathIcon
            {
                Data = Geometry.Parse(
                    "M1.5,0 L6,4.5 L10.5,0 L12,1.5 L7.5,6 L12,10.5 L10.5,12 L6,7.5 L1.5,12 L0,10.5 L4.5,6 L0,1.5 Z"),
                Width = 14,
                Height = 14
            },
            Width = 30,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        CloseButton = closeButton;
        AutomationProperties.SetName(closeButton, "Close dialog");
        AutomationProperties.SetHelpText(closeButton, "Cancel this dialog without applying changes. Esc also closes it.");
        ToolTip.SetTip(closeButton, "Close dialog (Esc)");
        // Only raises the event; closing is left to whoever subscribes, and with no subscriber the
        // click does nothing.
        closeButton.Click += (_, _) => CloseRequested?.Invoke();
        Grid.SetColumn(closeButton, 2);
        _content = new WidthConstrainedContent { Child = body };
        // The body scrolls, and its content is kept to the viewport's width as the viewport changes.
        var scroll = new ScrollViewer
        {
            Name = "DialogBodyScroll",
            Content = _content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetName(scroll, $"{title} content");
        scroll.PropertyChanged += (_, e) =>
        {
            if (e.Property != ScrollViewer.ViewportProperty)
            {
                return;
            }
            // The viewport is zero wide before the first layout pass; passing that on would
            // squeeze the content to nothing.
            if (scroll.Viewport.Width > 0)
            {
                _content.ConstrainWidth(scroll.Viewport.Width);
            }
            if (_resizable && scroll.Viewport.Height > 0)
            {
                // A resized card can be taller than its content, so the body is stretched to fill
                // the viewport.
                _body.MinHeight = scroll.Viewport.Height;
            }
        };
        _bodyBorder = new Border { Classes = { "dialogBody" }, Child = scroll };

        // Rows are header, star-sized body, the optional review, then the footer; EnableResizing
        // adds one more Auto row after these.
        _layout = new Grid { RowDefinitions = new RowDefinitions(pinnedReview is null ? "Auto,*,Auto" : "Auto,*,Auto,Auto") };
        _layout.Children.Add(new Border
        {
            Classes = { "dialogHeader" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,*,Auto"),
                ColumnSpacing = 10,
                Children =
                {
                    new Border { Classes = { "dialogAccent" }, Height = 20, VerticalAlignment = VerticalAlignment.Center },
                    _titleText,
                    closeButton
                }
            }
        });
        Grid.SetRow(_bodyBorder, 1);
        _layout.Children.Add(_bodyBorder);
        if (pinnedReview is not null)
        {
            // Wrapping the review in its own padded border means hiding the review must hide the
            // border too, or its padding would remain as an empty strip.
            var review = new Border { Classes = { "dialogBody" }, Child = pinnedReview, IsVisible = pinnedReview.IsVisible };
            pinnedReview.PropertyChanged += (_, e) =>
            {
                if (e.Property == Visual.IsVisibleProperty)
                {
                    review.IsVisible = pinnedReview.IsVisible;
                }
            };
            Grid.SetRow(review, 2);
            _layout.Children.Add(review);
        }
        if (buttons is not null)
        {
            var footer = new Border { Classes = { "dialogFooter" }, Child = buttons };
            // The footer takes the row after the review when there is one, otherwise row 2.
            Grid.SetRow(footer, pinnedReview is null ? 2 : 3);
            _layout.Children.Add(footer);
        }
        Child = _layout;
    }

    internal event Action? CloseRequested;

    /// <summary>
    /// Styles are looked up as for a plain Border, so theme Border styles and the card class apply.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    protected override AutomationPeer OnCreateAutomationPeer() => new CardPeer(this);

    protected override Size MeasureOverride(Size availableSize)
    {
        // This runs only when the finite width changes. For example, 600 available with 1px
        // borders, no card padding and 16px body padding on each side gives the content 600-2-32 =
        // 566.
        if (double.IsFinite(availableSize.Width) && !availableSize.Width.Equals(_lastAvailableWidth))
        {
            _lastAvailableWidth = availableSize.Width;
            _content.ConstrainWidth(Math.Max(0, availableSize.Width
                - BorderThickness.Left - BorderThickness.Right
                - Padding.Left - Padding.Right
                - _bodyBorder.Padding.Left - _bodyBorder.Padding.Right));
        }
        Size measured = base.MeasureOverride(availableSize);
        // A finite width is returned whole so the card fills up to its MaxWidth instead of
        // shrinking to the content.
        return new Size(double.IsFinite(availableSize.Width) ? availableSize.Width : measured.Width, measured.Height);
    }

    private sealed partial class CardPeer : NoneAutomationPeer
    {
        private DialogCard _card = null!;

        protected override void SetFocusCore()
        {
            // The base focus move only happens when focus is not being kept inside the card.
            if (!KeepsKeyboard(_card))
            {
                base.SetFocusCore();
            }
        }
    }

    private sealed class ResizeGrip : Thumb
    {
        protected override Type StyleKeyOverride => typeof(Thumb);

        protected override AutomationPeer OnCreateAutomationPeer() => new GripPeer(this);
    }

    private sealed partial class GripPeer : ThumbAutomationPeer
    {
        private ResizeGrip _grip = null!;

        protected override void SetFocusCore()
        {
            // A grip that is not inside a card always takes the base focus path.
            if (_grip.FindAncestorOfType<DialogCard>() is not { } card || !KeepsKeyboard(card))
            {
                base.SetFocusCore();
            }
        }
    }

    // With the macOS bridge active, focus stays where it is while it is already inside the card.
    internal static bool KeepsKeyboard(DialogCard card) =>
        NativeLiveRegionBridges.UseMacBridge && TopLevel.GetTopLevel(card)?.FocusManager?.GetFocusedElement() is Visual focus
        && OverlayDialogService.IsInCardOrPopup(focus, card);

    internal void AnnounceOpened()
    {
        // On macOS the title is announced once, except under the headless platform.
        if (OperatingSystem.IsMacOS() && TopLevel.GetTopLevel(this) is Window window
            && ControlAutomationPeer.CreatePeerForElement(window) is IRootProvider { PlatformImpl: { } root }
            && root.GetType().Assembly.GetName().Name != "Avalonia.Headless")
        {
            // The live setting is applied only here, so on other platforms the title stays a plain
            // text element.
            AutomationProperties.SetLiveSetting(_titleText, AutomationLiveSetting.Polite);
            LiveRegions.Repeat(_titleText);
        }
    }

    // Adds a grip in the corner: drag or arrow keys to resize, Home or double-click to
    // restore the default size.
    internal void EnableResizing(Panel host, Size? preferredSize = null, Size? savedSize = null, Action<Size?>? remember = null)
    {
        // From now on the viewport handler also sets the body's minimum height.
        _resizable = true;
        // The constructor's MaxWidth is lifted, so the clamp against the host is the only width
        // limit.
        MaxWidth = double.PositiveInfinity;
        Size defaultSize = preferredSize ?? new Size(700, 560);
        // A saved size wins over the preferred size, which wins over 700×560; Home and
        // double-click still go back to the default, not to the saved size.
        _requestedSize = savedSize ?? defaultSize;
        _layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // The template is a transparent border, so the whole grip area receives presses.
        var grip = new ResizeGrip
        {
            Name = "DialogResizeGrip",
            Width = 32,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Right,
            Focusable = true,
            Background = Brushes.Transparent,
            Template = new FuncControlTemplate<Thumb>(static (_, _) =>
                new Border { Background = Brushes.Transparent })
        };
        AutomationProperties.SetName(grip, "Resize dialog");
        AutomationProperties.SetHelpText(grip,
            "Drag to resize, or use arrow keys. Hold Shift for larger steps. Double-click or press Home to restore the default size.");
        ToolTip.SetTip(grip,
            "Drag or use arrow keys to resize · Shift for larger steps · Double-click or Home to restore the default size");
        var gripContent = new Grid
        {
            Height = 24,
            Children =
            {
                new TextBlock
                {
                    // This glyph is only the visible mark; it ignores hit testing, so presses fall
                    // through to the transparent grip drawn over it.
                    Text = "◢",
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 7, 0),
                    IsHitTestVisible = false
                },
                grip
            }
        };
        // The grip goes into the row just appended, the last one.
        Grid.SetRow(gripContent, _layout.RowDefinitions.Count - 1);
        _layout.Children.Add(gripContent);
        // Arrow keys auto-repeat, so each one arms a 1s timer; its Tick closes the gesture.
        bool resized = false;
        bool dragging = false;
        bool ignoreDrag = false;
        var keysPaused = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        keysPaused.Tick += (_, _) => CloseResizeGesture();
        grip.DragStarted += (_, _) => { dragging = true; ignoreDrag = false; };
        // Each delta is added to the current Width and Height through ApplyResizeDelta.
        grip.DragDelta += (_, e) => { if (!ignoreDrag) ApplyResizeDelta(e.Vector.X, e.Vector.Y); };
        grip.DragCompleted += (_, _) => { dragging = ignoreDrag = false; CloseResizeGesture(); };
        // A double-tap in the middle of a drag sets ignoreDrag, so later deltas in that drag
        // cannot undo the restore.
        grip.DoubleTapped += (_, e) => { ignoreDrag = dragging; RestoreDefaultSize(); e.Handled = true; };
        grip.KeyDown += (_, e) =>
        {
            // Home with any modifier, such as Shift+Home, falls through to the switch, maps to no
            // movement and stays unhandled.
            if (e.Key == Key.Home && e.KeyModifiers == KeyModifiers.None)
            {
                RestoreDefaultSize();
                e.Handled = true;
                return;
            }
            // Only Shift is tested, so Ctrl+Left still moves 16. For example, Shift+Right grows
            // the width by 48 and Up shrinks the height by 16.
            var (dx, dy) = e.Key switch
            {
                Key.Left => (-(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 48D : 16D), 0D),
                Key.Right => (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 48D : 16D, 0D),
                Key.Up => (0D, -(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 48D : 16D)),
                Key.Down => (0D, e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 48D : 16D),
                _ => (0D, 0D)
            };
            // Other keys stay unhandled, so Tab and similar keys keep their usual behavior.
            if (dx == 0 && dy == 0)
            {
                return;
            }
            ApplyResizeDelta(dx, dy);
            // Stop then Start resets the countdown, so the size is reported one second after the
            // last press in a run.
            keysPaused.Stop();
            keysPaused.Start();
            e.Handled = true;
        };
        // A tab away hands over while the final press's timer may still be running.
        grip.LostFocus += (_, _) => CloseResizeGesture();
        host.SizeChanged += OnHostSizeChanged;
        // Detaching unsubscribes from the host and reports any pending change the timer has not
        // yet flushed.
        DetachedFromVisualTree += (_, _) => { host.SizeChanged -= OnHostSizeChanged; CloseResizeGesture(); };
        ApplyRequestedSize();

        void ApplyRequestedSize()
        {
            // Clamp the requested size to the host, keeping a 24px margin on each side.
            double maxW = Math.Max(1, host.Bounds.Width - 48);
            double maxH = Math.Max(1, host.Bounds.Height - 48);
            // The lower bound is min(400, maxW) so that it never exceeds maxW, which Math.Clamp
            // would reject. For example, a 300px host gives maxW 252, so both bounds are 252 and
            // the width becomes 252.
            Width = Math.Clamp(_requestedSize.Width, Math.Min(400, maxW), maxW);
            Height = Math.Clamp(_requestedSize.Height, Math.Min(280, maxH), maxH);
        }

        // resized is cleared so a running gesture does not report afterwards; null tells the
        // callback the default is back in force.
        void RestoreDefaultSize()
        {
            keysPaused.Stop();
            resized = false;
            _requestedSize = defaultSize;
            ApplyRequestedSize();
            remember?.Invoke(null);
        }

        // For example, with Width 700 in an 800 host (maxW 752), +48 gives 748 and a second +48 is
        // clamped to 752. That second step still records 796 as the request.
        void ApplyResizeDelta(double dx, double dy)
        {
            if (!double.IsFinite(dx) || !double.IsFinite(dy))
            {
                return;
            }
            double previousWidth = Width, previousHeight = Height;
            _requestedSize = new Size(Math.Max(1, Width + dx), Math.Max(1, Height + dy));
            ApplyRequestedSize();
            // Only a real change to the clamped size marks the gesture, so presses against a limit
            // report nothing.
            resized |= Width != previousWidth || Height != previousHeight;
        }

        void CloseResizeGesture()
        {
            keysPaused.Stop();
            // Gestures that changed nothing do not call the callback.
            if (!resized)
            {
                return;
            }
            resized = false;
            remember?.Invoke(new Size(Width, Height));
        }

        void OnHostSizeChanged(object? _, SizeChangedEventArgs __) => ApplyRequestedSize();
    }

    // Content that is wider than the card reports where it would have laid out unclipped, and
    // the overhang is handed back to the scroll viewer as measured width.
    private sealed class WidthConstrainedContent : Decorator
    {
        /// <summary>
        /// Distances by which descendants reached past the left and right edges at the last
        /// arrange.
        /// </summary>
        private double _leftOverflow;
        private double _rightOverflow;

        internal void ConstrainWidth(double width)
        {
            // Negative, infinite and sub-0.1 changes are ignored, which avoids remeasuring on
            // rounding noise.
            if (!double.IsFinite(width) || width < 0 || Math.Abs(_width - width) < 0.1)
            {
                return;
            }
            _width = width;
            InvalidateMeasure();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (Child is null)
            {
                return default;
            }
            Child.Measure(new Size(Math.Min(_width, availableSize.Width), availableSize.Height));
            // The overhang is added to the child's width so the scroll viewer's extent covers
            // content that sticks out.
            return new Size(Child.DesiredSize.Width + _leftOverflow + _rightOverflow, Child.DesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Child is null)
            {
                return finalSize;
            }
            double width = Math.Min(_width, finalSize.Width);
            // The child is shifted right by the left overhang so content reaching left of zero can
            // be scrolled to.
            Child.Arrange(new Rect(_leftOverflow, 0, width, finalSize.Height));
            double left = 0;
            double right = width;
            CollectOverflow(Child, ref left, ref right);
            double nextLeftOverflow = Math.Max(0, -left), nextRightOverflow = Math.Max(0, right - width);
            // A new measure is requested only when the overhang moves by more than half a pixel,
            // which keeps measure and arrange from looping on tiny differences.
            if (Math.Abs(nextLeftOverflow - _leftOverflow) > 0.5 || Math.Abs(nextRightOverflow - _rightOverflow) > 0.5)
            {
                _leftOverflow = nextLeftOverflow;
                _rightOverflow = nextRightOverflow;
                InvalidateMeasure();
            }
            return finalSize;
        }

        /// <summary>
        /// Recursive walk that widens left and right to the extent of every visible descendant, in
        /// child coordinates.
        /// </summary>
        private void CollectOverflow(Visual visual, ref double left, ref double right)
        {
            // Hidden visuals and their whole subtrees are skipped.
            if (!visual.IsVisible)
            {
                return;
            }
            // Both top corners are translated and the smaller and larger X used, so a flipping
            // transform still gives the right extent. Subtracting _leftOverflow undoes the arrange
            // shift.
            if (visual.TranslatePoint(default, this) is { } topLeft && visual.TranslatePoint(new Point(visual.Bounds.Width, 0), this) is { } topRight)
            {
                left = Math.Min(left, Math.Min(topLeft.X, topRight.X) - _leftOverflow);
                right = Math.Max(right, Math.Max(topLeft.X, topRight.X) - _leftOverflow);
            }
            // Clipping visuals and scroll viewers cannot draw past their own bounds, so the walk
            // stops at them.
            if (visual.ClipToBounds || visual is ScrollViewer)
            {
                return;
            }
            foreach (var child in visual.GetVisualChildren())
            {
                CollectOverflow(child, ref left, ref right);
            }
        }

        /// <summary>
        /// Until a width is set, the child is measured at the full available width.
        /// </summary>
        private double _width = double.PositiveInfinity;
    }
}

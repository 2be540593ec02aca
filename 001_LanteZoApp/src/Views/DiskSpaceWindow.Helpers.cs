using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

// Small builders the pieces of the window share: viewports, captions, history buttons, capacity
// rows, link buttons, the reading font and the comparison amounts.
public sealed partial class DiskSpaceWindow
{
    private sealed partial class SessionView
    {
        /// <summary>A scope history button: its caption, what it does and its key binding in the tip.</summary>
        private void AddScopeHistoryButton(Panel host, string label, Action action, string help, string command)
        {
            var button = new Button { Content = label };
            string? gesture = _window._keymap().GetGestureText(command);
            AutomationProperties.SetName(button, label);
            AutomationProperties.SetHelpText(button, help);
            ToolTip.SetTip(button, new RichTip(label, gesture, help));
            button.Click += (_, _) => action();
            host.Children.Add(button);
        }
    }

    private sealed partial class IndexedSessionView
    {
        /// <summary>
        /// Shows a captured folder: the folder first, then where in it to start and how to order
        /// it. The order of these arguments is the one the view's buttons and keys use.
        /// </summary>
        private Task<bool> NavigateAsync(ulong folder, ulong offset = 0, bool record = true,
            AnalysisHierarchySort? sort = null, bool? descending = null, CancellationToken cancellation = default,
            int? geometrySkipped = null, Action? onPublished = null)
            => NavigateChildAsync(offset, record, cancellation, geometrySkipped, folder, sort, descending, onPublished);
    }

    private partial class TabPeer
    {
        public TabPeer(AnalysisTabItem owner) : base(owner) => _owner = owner;
    }

    private static readonly ReadingFontSize ReadingFontSource = new();

    /// <summary>A wrapping line of review text, as the duplicate and copy reviews show it.</summary>
    internal static TextBlock ReviewText(string text) => DuplicateText(text);

    /// <summary>A wrapping reading line in one of the analysis text roles, such as "Text" or "Secondary".</summary>
    private static TextBlock Line(string text, string role)
    {
        var label = ReadingLabel(role);
        label.Text = text;
        return label;
    }

    /// <summary>A quiet heading over a group of lines.</summary>
    private static TextBlock Muted(string text)
    {
        var label = ReadingLabel("Secondary", FontWeight.SemiBold);
        label.Text = text;
        return label;
    }

    /// <summary>A framed group on the analysis reading surface.</summary>
    private static Border Section(Control content)
        => ReadingSurface(content, new Thickness(12, 10), new Thickness(1));


    /// <summary>The explorer sort that matches a saved table sort, so a saved view reopens in the same order.</summary>
    private static AnalysisHierarchySort SavedIndexedSort(AnalysisTableSort sort) => sort switch
    {
        AnalysisTableSort.Name => AnalysisHierarchySort.Name,
        AnalysisTableSort.FileSize => AnalysisHierarchySort.FileSize,
        AnalysisTableSort.FilePaths => AnalysisHierarchySort.Files,
        AnalysisTableSort.MeasurementState => AnalysisHierarchySort.State,
        _ => AnalysisHierarchySort.Metric,
    };


    /// <summary>The font size that reading text uses in the analysis views, before its increments.</summary>
    internal static double ReadingFontBase
    {
        get => ReadingFontSource.Base;
        set => ReadingFontSource.Base = value;
    }

    /// <summary>The reading font size plus a step, following every later change of the base.</summary>
    internal static IObservable<double> ReadingFont(double increment) => new ReadingFontSize.Step(ReadingFontSource, increment);

    /// <summary>A scroll viewer around controls, named for assistive technology.</summary>
    internal static ScrollViewer AnalysisControlsViewport(Control content, string name)
    {
        var viewport = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetName(viewport, name);
        return viewport;
    }

    /// <summary>A titled paragraph of an explanation.</summary>
    private static void AddThought(Panel body, string title, string text)
    {
        body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>Adds a label and its value as the next row of a two-column figure grid.</summary>
    private static void CapacityRow(string label, string value, ref Grid figures)
    {
        int row = figures.RowDefinitions.Count;
        figures.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var name = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap };
        var amount = new SelectableTextBlock { Text = value, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        AutomationProperties.SetName(amount, label + ": " + value);
        Grid.SetRow(name, row);
        Grid.SetRow(amount, row);
        Grid.SetColumn(amount, 1);
        figures.Children.Add(name);
        figures.Children.Add(amount);
    }

    /// <summary>A button that reads as a link: an action within a review rather than a dialog answer.</summary>
    private static Button Link(string text)
    {
        var button = new Button
        {
            Content = text,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 1),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        button.Classes.Add("link");
        AutomationProperties.SetName(button, text);
        return button;
    }

    private sealed partial class SessionView
    {
        /// <summary>A comparison side's totals in the comparison's metric; unknown parts make it a lower bound.</summary>
        private string Number(AnalysisTotals totals, bool exact)
        {
            if (!totals.CompatibleBasis) return "Incompatible measurement bases";
            AnalysisMetric metric = Model.Comparison?.Metric ?? Model.Metric;
            UInt128 area = AnalysisGroupedChart.Area(totals, metric);
            string text = exact ? DiskSpaceViewModel.ExactAmount(area, metric) : DiskSpaceViewModel.Amount(area, metric);
            return totals.Missing.Count == 0 ? text : text + " known";
        }

        /// <summary>One compared entity's measurement, or why it is not known.</summary>
        private string Number(AnalysisComparisonEntity entity, bool exact)
        {
            AnalysisMetric metric = Model.Comparison?.Metric ?? Model.Metric;
            return entity.Value.IsKnown
                ? exact ? DiskSpaceViewModel.ExactAmount(entity.Value.Value!.Value, metric) : DiskSpaceViewModel.Amount(entity.Value.Value!.Value, metric)
                : DiskSpaceViewModel.UnavailableLabel(entity.Value.State);
        }
    }

    /// <summary>The base reading size with the steps bound to it.</summary>
    private sealed class ReadingFontSize
    {
        private readonly List<Step> _steps = [];
        private double _base = 13;

        internal double Base
        {
            get => _base;
            set
            {
                if (value <= 0 || value == _base) return;
                _base = value;
                foreach (Step step in _steps.ToArray()) step.Publish();
            }
        }

        internal sealed class Step(ReadingFontSize owner, double increment) : IObservable<double>
        {
            private readonly List<IObserver<double>> _observers = [];

            public IDisposable Subscribe(IObserver<double> observer)
            {
                if (_observers.Count == 0) owner._steps.Add(this);
                _observers.Add(observer);
                observer.OnNext(owner._base + increment);
                return new Unsubscriber(() =>
                {
                    _observers.Remove(observer);
                    if (_observers.Count == 0) owner._steps.Remove(this);
                });
            }

            internal void Publish()
            {
                foreach (IObserver<double> observer in _observers.ToArray()) observer.OnNext(owner._base + increment);
            }
        }

        private sealed class Unsubscriber(Action dispose) : IDisposable
        {
            private Action? _dispose = dispose;

            public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}

internal static class ControlConfiguration
{
    /// <summary>Runs <paramref name="configure"/> on a control being built inline and returns the control.</summary>
    internal static T With<T>(this T control, Action<T> configure)
    {
        configure(control);
        return control;
    }
}

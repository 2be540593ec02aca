/*
 * Adds nested helper types to the disk space window: a status label that switches between warning
 * and normal styling, options that turn a chosen report format, scope and chart choice into a file
 * extension and a user-facing description, and a panel that shows a selected tree item's reading.
 * SelectionReading builds its coverage line inside a ReadingStatus, fills its labels from
 * DiskSpaceViewModel inspector text and rebuilds the same content when copied. ReportOptions is an
 * immutable record whose text is derived on every read. A small record struct groups the text and
 * warning flag of a capacity reading.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Platform.Windows;
using Avalonia.Skia;
using SkiaSharp;
using PDFtoImage;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// Border around a single TextBlock whose foreground, background, border brush, weight and
    /// padding follow one warning flag.
    /// </summary>
    private sealed class ReadingStatus : Border
    {
        /// <summary>
        /// Nullable so the constructor's SetWarning(false) differs from the initial null and always
        /// applies the first styling.
        /// </summary>
        private bool? _warning;
        /// <summary>
        /// Subscriptions from the current dynamic resource bindings, kept so each restyle can
        /// release them before binding again.
        /// </summary>
        private IDisposable? _foreground, _background, _border;

        internal ReadingStatus(TextBlock label)
        {
            Child = label;
            HorizontalAlignment = HorizontalAlignment.Left;
            SetWarning(false);
        }

        internal void SetWarning(bool warning)
        {
            // Repeated calls with the same flag return early and keep the existing bindings.
            if (_warning == warning)
                return;
            _warning = warning;
            // The constructor makes the label the only child; any other child type would make this
            // cast throw.
            var label = (TextBlock)Child!;
            // One resource name drives both the text colour and the border brush, so the stripe
            // matches the text.
            var resource = warning ? "FcAnalysisWarningText" : "FcAnalysisSecondary";
            // Earlier bindings are disposed first so two bindings never drive the same property.
            _foreground?.Dispose();
            _background?.Dispose();
            _border?.Dispose();
            _foreground = label.Bind(TextBlock.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(resource));
            label.FontWeight = warning ? FontWeight.SemiBold : FontWeight.Normal;
            _background = Bind(BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(warning ? "FcAnalysisWarningSurface" : "FcAnalysisSurface"));
            _border = Bind(BorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(resource));
            // Warning state draws a 2-pixel left stripe and pads the text away from it; the normal
            // state has no border and no padding.
            BorderThickness = new Thickness(warning ? 2 : 0, 0, 0, 0);
            Padding = warning ? new Thickness(5, 0, 4, 0) : default;
        }
    }

    /// <summary>
    /// Export choices for a report, chart image or comparison bundle; the members below derive the
    /// capture format, file extension and description from them.
    /// </summary>
    internal sealed record ReportOptions(AnalysisReportFormat Format, AnalysisReportScope Scope, bool RedactPaths)
    {
        internal AnalysisReportViewKind ViewKind { get; init; }
        internal AnalysisChartFormat? ChartFormat { get; init; }
        internal bool ComparisonBundle { get; init; }
        internal bool ComparisonReport { get; init; }
        /// <summary>
        /// Default chart image size is 1280×960, and the chart description quotes it.
        /// </summary>
        internal int ChartWidth { get; init; } = 1280;
        internal int ChartHeight { get; init; } = 960;
        /// <summary>
        /// Chart exports always capture CSV data; for example ChartFormat Png with Format Html
        /// yields Csv.
        /// </summary>
        internal AnalysisReportFormat CaptureFormat
            => ChartFormat is null ? Format : AnalysisReportFormat.Csv;

        /// <summary>
        /// Precedence is bundle, then chart, then format: ComparisonBundle with ChartFormat Svg
        /// gives ".fcdsc", and any format besides Markdown or Html gives ".csv".
        /// </summary>
        internal string Extension => ComparisonBundle ? ".fcdsc"
            : ChartFormat is AnalysisChartFormat chart ? (chart == AnalysisChartFormat.Svg ? ".svg" : ".png")
            : Format switch
            {
                AnalysisReportFormat.Markdown => ".md",
                AnalysisReportFormat.Html => ".html",
                _ => ".csv"
            };

        internal string Description
        {
            get
            {
                // Branches are checked in order: comparison report without a chart, then bundle,
                // then chart, then the plain report. A comparison chart takes the chart branch and
                // gets the comparison sentence appended.
                if (ComparisonReport && ChartFormat is null)
                    return (Scope == AnalysisReportScope.FullResult
                        ? "Export the entire unfiltered captured comparison. "
                        : "Export the captured comparison query, cohort and ranking. ")
                        + "Both previous and current value states, observed differences, compatibility, coverage and observation times are included. Shared aliases remain accounting rows; totals describe the full inventories. "
                        + (Format == AnalysisReportFormat.Csv
                            ? "CSV streams all accounting rows in the chosen scope and neutralizes formula-leading text. "
                            : "Human detail is limited to the first 5,000 ranked rows; choose CSV for all rows. ")
                        + (RedactPaths
                            ? "Names, paths, source identifiers and query text are omitted throughout. "
                            : "Sensitive displayed paths and query text are included. ")
                        + "File contents, source connections and operation approvals are excluded.";
                // Bundle text states that paths cannot be omitted, whatever RedactPaths holds.
                if (ComparisonBundle)
                    return "Export both entire captured inventories and the applied comparison metric, query, ranking, focus and chart settings in one self-contained .fcdsc bundle. "
                        + "Filters do not reduce the inventories. Exact raw names, locations, identities and observed metadata are included; this machine bundle cannot omit paths. "
                        + "File contents, current source connections and operation approvals are excluded. Opening the bundle restores offline observations.";
                // The chart text interpolates the current ChartWidth and ChartHeight, so custom
                // sizes appear in the message.
                if (ChartFormat is AnalysisChartFormat format)
                    return $"Export the current captured chart at {ChartWidth}×{ChartHeight}, including its metric, scope, observation time, legend and partial-state notice. "
                        + "Small items may be aggregated; this image does not include every table row. "
                        + (RedactPaths
                            ? "Names, locations and source identifiers are omitted throughout the image."
                            : "Sensitive displayed names and scope are included.")
                        + (ComparisonReport ? " Both observation intervals, the selected Previous/Current side, comparison limits and growth-color meaning are included. Table filters do not restrict this image." : "")
                        + " Image memory is bounded; choose a smaller image if unavailable. File contents and operation approvals are excluded.";
                // Namespace scope is worded by view kind. FilteredResult has one wording. Any
                // other scope splits on CSV versus human formats.
                var scope = Scope switch
                {
                    AnalysisReportScope.Namespace => ViewKind switch
                    {
                        AnalysisReportViewKind.AccountingGroups or AnalysisReportViewKind.SharedReferences
                            => "Export the captured accounting-group rows in the displayed order. Reference path statistics are descriptive and are not additional allocation.",
                        AnalysisReportViewKind.AccountingGroupPaths or AnalysisReportViewKind.SharedReferencePaths
                            => "Export the captured group member paths in the displayed order. Shared reference statistics do not add allocation.",
                        AnalysisReportViewKind.OtherSmallItems
                            => "Export the captured Other small-item view. Changing table sort does not change which captured entries are included.",
                        _ => "Export the captured filtered folder's immediate real rows in the displayed order."
                    } + " Table pagination does not limit this export.",
                    AnalysisReportScope.FilteredResult => "Export the marked real paths from the captured result. The summary describes the unfiltered source scope; marked rows are not added together.",
                    _ when Format == AnalysisReportFormat.Csv => "Export every real namespace row in the entire unfiltered captured result. Folder rollups overlap and must not be added together.",
                    _ => "Export a summary of the entire unfiltered result and up to 5,000 largest root-level real rows by the active metric. This is explicitly limited detail; choose full-result CSV for every row."
                } + (Format != AnalysisReportFormat.Csv && Scope != AnalysisReportScope.FullResult ? " Human reports include at most 5,000 rows; use CSV for all rows." : "") +
                    (RedactPaths ? " Names, displayed locations and source identifiers are omitted throughout the report." : " Sensitive displayed names and locations are included.");
                // The or-pattern applies to ViewKind alone, so this is true only for Namespace
                // scope with the AccountingGroups or SharedReferences view.
                bool hierarchy = Scope == AnalysisReportScope.Namespace
                    && ViewKind is AnalysisReportViewKind.AccountingGroups or AnalysisReportViewKind.SharedReferences;
                return scope + (hierarchy
                        ? " Accounting groups remain explicitly labelled in this overview."
                        : " Synthetic accounting buckets stay in the summary and are excluded from this namespace table.") +
                    " File contents and operation approvals are excluded.";
            }
        }
    }

    /// <summary>
    /// Vertical panel showing a selected item's name, coverage warning, amount, details and notes,
    /// with a plain-text form for copying.
    /// </summary>
    private sealed class SelectionReading : StackPanel
    {
        private readonly TextBlock _name = ReadingLabel("Accent", FontWeight.SemiBold),
            _amount = MeasureLabel(), _coverage = ReadingLabel(), _details = ReadingLabel(), _notes = ReadingLabel("Secondary");
        /// <summary>
        /// Wraps the coverage label. It is fixed in warning style, and only its visibility changes.
        /// </summary>
        private readonly ReadingStatus _warning;
        private AnalysisTreeItem? _item;
        private AnalysisMetric _metric;
        /// <summary>
        /// Notes and display name as given, kept so PlainText and Copy can rebuild the content.
        /// </summary>
        private string _plainNotes = "", _displayName = "";

        internal SelectionReading()
        {
            Spacing = 5;
            _warning = new(_coverage);
            _warning.SetWarning(true);
            Children.Add(_name);
            Children.Add(_warning);
            Children.Add(_amount);
            Children.Add(_details);
            Children.Add(_notes);
            // Starts with no item, so only the prompt notes show.
            Show(null, default, "Choose an entry in either chart or the table.");
        }

        /// <summary>
        /// With no item only the notes are returned. An item excluded by policy gives name, newline
        /// and notes. An included item puts its measurements between blank lines.
        /// </summary>
        internal string PlainText => _item is null
            ? _plainNotes
            : _displayName + (_item.IncludedByPolicy ? "\n\n" + DiskSpaceViewModel.InspectorMeasurements(_item, _metric) + "\n\n" : "\n") + _plainNotes;

        internal void Show(AnalysisTreeItem? item, AnalysisMetric metric, string notes, string? displayName = null)
        {
            _item = item;
            _metric = metric;
            _plainNotes = notes;
            // An explicit display name overrides the formatted item name; Copy passes the stored
            // one through.
            _displayName = displayName ?? (item is null ? "" : AnalysisNames.Display(item.Name));
            // Null or policy-excluded items get empty warning, amount and details, which hides the
            // warning status.
            var (warning, amount, details) = item is null || !item.IncludedByPolicy ? ("", "", "") : DiskSpaceViewModel.InspectorReading(item, metric);
            ShowReadingLabel(_name, _displayName);
            ShowReadingLabel(_amount, KeepMeasurementUnits(amount));
            ShowReadingLabel(_coverage, warning);
            // The status border shows only when the inspector returned warning text.
            _warning.IsVisible = warning.Length != 0;
            ShowReadingLabel(_details, KeepMeasurementUnits(details));
            ShowReadingLabel(_notes, notes);
        }

        /// <summary>
        /// Returns a new panel filled from the stored item, metric, notes and name, instead of
        /// sharing this panel's controls.
        /// </summary>
        internal SelectionReading Copy()
        {
            var copy = new SelectionReading();
            copy.Show(_item, _metric, _plainNotes, _displayName);
            return copy;
        }
    }

    /// <summary>
    /// Scope, amount, details and coverage text for a capacity reading, plus whether it should be
    /// shown as a warning.
    /// </summary>
    private readonly record struct CapacityContext(
        string Scope, string Amount, string Details, string Coverage, bool Warning);
}

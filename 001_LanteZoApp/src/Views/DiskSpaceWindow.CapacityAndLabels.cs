/*
 * Builds the visual pieces and wording for the disk space window: a proportional capacity bar with
 * its legend, labels for scope, volume difference and duplicate review, and small layout helpers
 * that append headings or figure rows to panels. The nested cleanup review dialog turns selection
 * totals and per-entry metadata into multi-line text. It also holds shared static resources: glyph
 * geometries, an item template, a recipe definition, an attached property and a timeout. Most
 * members are static and build fresh controls or strings from their arguments, so they keep no
 * per-window state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using AC = Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// Clamps the sample so the segments never add up to more than the total. Example: total 500,
    /// used 300, free 150, analysis 200 gives scanned 200, other 100 and unclaimed 50. If used
    /// reads 600, it is cut to 500 and free becomes 0. A missing analysis counts as 0 scanned
    /// bytes.
    /// </summary>
    internal static AC.Control CapacityBar(AnalysisVolumeCapacity sample,
        UInt128? analysis)
    {
        var total = sample.TotalBytes;
        var used = UInt128.Min(sample.UsedBytes, total);
        var free = UInt128.Min(sample.FreeBytes, total - used);
        var scanned = UInt128.Min(analysis ??
            0, used);
        var other = used - scanned;
        var unclaimed = total - used - free;
        var legend = new WrapPanel { ItemSpacing = 14,
            LineSpacing = 4 };
        (string Name, UInt128 Amount, string Brush, double Opacity)[] parts =
        [("This analysis", scanned, "FcAnalysisAccent", 1),
        ("Other used", other, "FcAnalysisSecondary", 1),
        ("Free", free, "FcAnalysisSurface", 1),
        ("Neither used nor free", unclaimed, "FcAnalysisDivider", .35)];
        // The four tuples above fix the order of segments and legend entries. Only the last one,
        // for space that is neither used nor free, is drawn faded.
        var bar = new Grid { Height = 14, ColumnSpacing = 1 };
        foreach (var item in parts)
        {
            // Parts with zero bytes get no column and no legend entry. A zero total is skipped so
            // the star ratio below never divides by zero.
            if (item.Amount == 0 || total == 0) continue;
            // Each column's star weight is its share of the total, such as 0.2 for 100 of 500
            // bytes. MinWidth 2 keeps tiny shares visible as a sliver.
            bar.ColumnDefinitions.Add(new ColumnDefinition(new((double)item.
                Amount / (double)total, GridUnitType.Star)) { MinWidth = 2
            });
            var segment = new Border { Opacity = item.Opacity, [!AC.Border.
                BackgroundProperty] = new DynamicResourceExtension(item.Brush)
            };
            // Skipped parts add no column, so the newest column's index is always Count - 1 rather
            // than the tuple's position.
            AC.Grid.SetColumn(segment, bar.ColumnDefinitions.Count - 1);
            bar.Children.Add(segment);
            var swatch = new Border { Width = 10, Height = 10, BorderThickness =
                new(1), Opacity = item.Opacity, VerticalAlignment =
                VerticalAlignment.Center, [!AC.Border.BackgroundProperty
                ] = new DynamicResourceExtension(item.Brush), [!AC.Border.
                BorderBrushProperty] = new DynamicResourceExtension(
                "FcAnalysisDivider") };
            var label = ReadingLabel("Secondary", FontWeight.Normal);
            label.Text = item.Name + " " +
                KeepMeasurementUnits(DiskSpaceViewModel.Bytes(item.Amount));
            legend.Children.Add(new StackPanel { Orientation =
                Orientation.Horizontal, Spacing = 5, Children = { swatch,
                label } });
        }
        var frame = new Border { Child = bar, Margin = new(0, 2, 0, 0),
            BorderThickness = new(1), [!AC.Border.BackgroundProperty] = new
            DynamicResourceExtension("FcAnalysisSurface"), [!AC.Border.
            BorderBrushProperty] = new DynamicResourceExtension(
            "FcAnalysisDivider") };
        // The "by this analysis" clause appears only when an analysis value was passed, even if
        // that value clamps to zero.
        var summary = DiskSpaceViewModel.Bytes(used) +
            " used of " + DiskSpaceViewModel.Bytes(total) + (
            analysis is null ? "" : ", " + DiskSpaceViewModel.Bytes(scanned) +
            " of it by this analysis") + ", " + DiskSpaceViewModel.Bytes(free) +
            " free";
        AutomationProperties.SetName(frame, "Capacity bar: " + summary);
        ToolTip.SetTip(frame, summary);
        var stack = new StackPanel { Spacing = 5, Children = { frame, legend } };
        AutomationProperties.SetAutomationId(stack, "AnalysisCapacityBar");
        return stack;
    }

    /// <summary>
    /// Showing unknown entries takes precedence. A query or panel filter only adds the "filtered
    /// results" suffix when unknowns are not shown.
    /// </summary>
    private static string CapacityScope(string label, AnalysisSavedView view)
        => label + (view.ShowUnknown ? " · uncertain filter results" :
            (!string.IsNullOrWhiteSpace(view.Query) || view.PanelFilter != null
            ? " · filtered results" : ""));

    /// <summary>
    /// Subtracts the smaller value from the larger, so the unsigned UInt128 never underflows. The
    /// sign is then prefixed separately: used 10 and known 7 give "+" and 3 bytes. The minus sign
    /// is a typographic minus, not a hyphen.
    /// </summary>
    internal static string VolumeDifference(UInt128 used, UInt128 known)
        => used == known ? DiskSpaceViewModel.Bytes(0) : used > known ?
            "+" + DiskSpaceViewModel.Bytes(used - known) :
            "−" + DiskSpaceViewModel.Bytes(known - used);

    /// <summary>
    /// A difference is only meaningful for a finished scan with exactly one basis, measured on
    /// disk, ungrouped, at no sub-root and with no filter or query. The scope must also be the
    /// plain "scope" value or the single root folder passed in.
    /// </summary>
    private static bool CanShowVolumeDifference(AnalysisSavedView view,
        AnalysisPhase phase, ScanPolicy policy, string? singleRootFolder = null)
        => phase == AnalysisPhase.Complete &&
            policy.BasisIds.Length == 1 &&
            view != null && view.Metric == AnalysisMetric.OnDisk &&
            view.Grouping == AnalysisGroupingDimension.None && view.Root == null &&
            !view.ShowUnknown &&
            view.PanelFilter == null &&
            (view.Scope == "scope" ||
                (singleRootFolder != null && view.Scope == singleRootFolder)) &&
            string.IsNullOrWhiteSpace(view.Query);
    /// <summary>
    /// Maps controls to help text without keeping them alive. An entry disappears once its control
    /// is garbage collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, string> UsualHelp =
        new();

    /// <summary>
    /// An attached bool registered for TextBox controls, with this window as the owner type.
    /// </summary>
    private static readonly AttachedProperty<bool> EnterPressedProperty =
        AvaloniaProperty.RegisterAttached<DiskSpaceWindow, AC.TextBox, bool>(
            "EnterPressed");

    /// <summary>
    /// A recipe definition with an identifier, version 1, a title and two descriptions, for a view
    /// of growth since a saved analysis.
    /// </summary>
    private static readonly AnalysisRecipeDefinition GrowthRecipe = new(
        AnalysisMetadataRecipe.LanteZoMonitoredGrowthV1, "growth-since-analysis",
        1, "Growth since saved analysis",
        "Show observed increases with known differences in the same recorded scope and measure.",
        "Attribution changes and unknown baselines stay outside this view.");

    /// <summary>
    /// Settable at run time, with a default of ten seconds.
    /// </summary>
    internal static TimeSpan IndexedEntryMenuWait { get; set; } =
        TimeSpan.FromSeconds(10);

    /// <summary>
    /// Applies only to items that are not controls themselves. Each such item is shown as its
    /// ToString text with wrapping, and a null item gives null text.
    /// </summary>
    private static readonly IDataTemplate WrappingChoice = new FuncDataTemplate<
        object>(static choice => choice is not Control,
        static (choice, _) => new TextBlock { Text = choice?.ToString(),
            TextWrapping = TextWrapping.Wrap });

    /// <summary>
    /// Extensions are stored with their leading dot.
    /// </summary>
    private static readonly string[] MacPackageExtensions =
    [
        ".app", ".bundle", ".framework", ".plugin", ".kext"
    ];

    /// <summary>
    /// Glyphs are drawn in a roughly 14-unit box: a folder with a tab, a page with a folded corner,
    /// a circle centred at (7,7), and two chevrons pointing right (collapsed) and down (expanded).
    /// </summary>
    private static readonly Geometry FolderGlyph =
        Geometry.Parse("M0,2 L5,2 L6.5,3.5 L14,3.5 L14,12 L0,12 Z");
    private static readonly Geometry FileGlyph =
        Geometry.Parse("M2,0 L9,0 L12,3 L12,14 L2,14 Z M9,0 L9,3 L12,3");
    private static readonly Geometry OtherGlyph =
        Geometry.Parse("M1,7 A6,6 0 1 1 13,7 A6,6 0 1 1 1,7 Z");
    private static readonly Geometry CollapsedGlyph =
        Geometry.Parse("M3,1 L8,6 L3,11");
    private static readonly Geometry ExpandedGlyph =
        Geometry.Parse("M1,3 L6,8 L11,3");

    /// <summary>
    /// The tooltip starts with the item's path. When a content proof exists, it adds the bytes read
    /// with thousand separators, the observation time converted to local time, and the SHA-256
    /// value.
    /// </summary>
    private static DuplicateReadDisplay DuplicateRead(
        AnalysisDuplicateReadRow row, string label)
    {
        var tip = ExactDuplicatePath(row.Item);
        if (row.Proof is { } proof)
            tip += "\nStable primary-content read · " +
                proof.BytesRead.ToString("N0") + " B · " +
                proof.ObservedUtc.ToLocalTime().ToString("G") +
                $"\nSHA-256 {proof.Sha256}";
        return new(row.Item, label, tip);
    }

    internal static TextBlock DuplicateText(string value)
        => new() { Text = value, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Each known state maps to a fixed caption, and any other value throws instead of showing a
    /// blank label.
    /// </summary>
    internal static string DuplicateStateLabel(
        AnalysisDuplicateCandidateState state) => state switch
    {
        AnalysisDuplicateCandidateState.SameSize => "Same-size candidate",
        AnalysisDuplicateCandidateState.Absent => "Absent from this revision",
        AnalysisDuplicateCandidateState.Ineligible =>
            "Outside regular-file review",
        AnalysisDuplicateCandidateState.Excluded =>
            "Excluded by scan policy",
        AnalysisDuplicateCandidateState.CloudOrOffline =>
            "Cloud or offline entry excluded",
        AnalysisDuplicateCandidateState.UnknownSize => "Size unavailable",
        AnalysisDuplicateCandidateState.HardlinkAmbiguous =>
            "Object identity or version unverified",
        AnalysisDuplicateCandidateState.ContainedByDuplicate =>
            "Additional name for the same recorded file",
        AnalysisDuplicateCandidateState.NotAGroundTruthDuplicate =>
            "No separate marked object with this size",
        _ => throw new ArgumentOutOfRangeException(nameof(state)),
    };

    /// <summary>
    /// The first error is stored unchanged and later ones are wrapped. Errors e1, e2 and e3 become
    /// Aggregate(Aggregate(e1, e2), e3), so nothing is lost.
    /// </summary>
    private static void AccumulateFailure(Exception error, ref Exception? failure)
    {
        failure = failure is null
            ? error
            : new AggregateException(failure, error);
    }

    /// <summary>
    /// Either argument may be null. The acquisition's async disposal starts first. The model is
    /// then disposed synchronously and its CloseCompletion task is awaited with it. With both null,
    /// the list is empty and WhenAll completes at once.
    /// </summary>
    private static Task CloseScanAccessAsync(IAsyncDisposable? acquisition,
        DiskSpaceViewModel? model)
    {
        List<Task> closures = [];
        if (acquisition is not null)
            closures.Add(acquisition.DisposeAsync().AsTask());
        if (model is not null)
        {
            model.Dispose();
            closures.Add(model.CloseCompletion);
        }
        return Task.WhenAll(closures);
    }

    /// <summary>
    /// Appends a bold heading and then its description, both wrapped, to the end of the panel.
    /// </summary>
    private static void AddSection(string heading, string description,
        Panel body)
    {
        body.Children.Add(new TextBlock
        {
            Text = heading,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        body.Children.Add(new TextBlock
        {
            Text = description,
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>
    /// The new row's index is read before its definition is added, so it equals the index of that
    /// row. The caption goes in column 0 and the right-aligned value in column 1, so the grid needs
    /// two columns.
    /// </summary>
    private static void AddFigure(string label, string value,
        Grid figures)
    {
        var row = figures.RowDefinitions.Count;
        figures.RowDefinitions.Add(new(GridLength.Auto));
        var caption = ReadingText(label);
        var figure = ReadingLabel("Text", FontWeight.SemiBold);
        figure.Text = KeepMeasurementUnits(value);
        figure.TextAlignment = TextAlignment.Right;
        figure.VerticalAlignment = VerticalAlignment.Top;
        AC.Grid.SetRow(caption, row);
        AC.Grid.SetRow(figure, row);
        AC.Grid.SetColumn(figure, 1);
        figures.Children.Add(caption);
        figures.Children.Add(figure);
    }

    /// <summary>
    /// Wraps the body with 8 by 6 padding and a 2-unit left edge in the "Accent" role.
    /// </summary>
    internal static Border Accent(AC.Control body)
        => ReadingSurface(body, new(8, 6), new(2, 0, 0, 0), "Accent");

    internal static TextBlock ReadingText(string text,
        string role = "Text")
    {
        var label = ReadingLabel(role, FontWeight.Normal);
        label.Text = text;
        return label;
    }

    internal static TextBlock SectionText(string text)
        => SectionLabel(text);

    private static partial class AnalysisCleanupReviewDialog
    {
        private const int PageSize = 32;
        internal const string ShowInResultsCaption =
            "Show selection in results";

        /// <summary>
        /// Returns three strings: the first descriptive line as the summary, the remaining lines
        /// joined as the detail part, and exact single-value amounts as the breakdown.
        /// </summary>
        private static (string Summary, string Part, string Breakdown) DescribeTotals(
            AnalysisCleanupTotals totals)
        {
            // BigInteger amounts that fit in UInt128 use the rounded byte formatting. Negative or
            // oversized amounts fall back to exact bytes.
            string RoundedToWholeNeighbor(BigInteger amount) =>
                amount >= 0 && amount <= UInt128.MaxValue
                ? DiskSpaceViewModel.Bytes((UInt128)amount)
                : ExactBytes(amount);
            List<string> many = [];
            List<string> singles = [];
            if (totals.MeasuredFiles > 0)
            {
                many.Add("Recorded file size · " + RoundedToWholeNeighbor(
                    totals.LogicalBytes) + " across " +
                    totals.MeasuredFiles.ToString("N0") + " measured file " +
                    (totals.MeasuredFiles == 1 ? "path" : "paths") + ".");
                singles.Add("Recorded file size · " + ExactBytes(totals.LogicalBytes));
            }
            if (totals.UnknownSizes > 0)
                many.Add("File size unavailable for " +
                    totals.UnknownSizes.ToString("N0") + " selected file paths.");
            if (totals.Folders > 0)
                many.Add("Selected folders · " + totals.Folders.ToString("N0") +
                    ". Folder contents require a separate review.");
            if (totals.Excluded > 0)
                many.Add("Excluded by scan policy · " +
                    totals.Excluded.ToString("N0") + " selected entries.");
            // When there are too many allocation bases, only a warning line is shown. Otherwise up
            // to four component and basis amounts are listed, with a note saying how many exist in
            // total.
            if (totals.AllocationLabelsExceeded)
                many.Add("The selection has too many allocation bases to summarize. Inspect individual entries.");
            else if (!totals.Allocation.IsEmpty)
            {
                many.Add("Reported file allocation by basis · " +
                    totals.MeasuredAllocationObjects.ToString("N0") +
                    " distinct verified " +
                    (totals.MeasuredAllocationObjects == 1 ? "object" : "objects") +
                    " measured.");
                foreach (var amount in totals.Allocation.Take(4))
                {
                    many.Add(RoundedToWholeNeighbor(amount.Bytes) + " · " +
                        AnalysisNames.Display(amount.Component, 64, false));
                    singles.Add(ExactBytes(amount.Bytes) + " · " +
                        AnalysisNames.Display(amount.Component, 64, false) +
                        " · " + AnalysisNames.Display(amount.Basis, 100, false));
                }
                if (totals.Allocation.Length > 4)
                    many.Add("Showing 4 of " + totals.Allocation.Length.ToString("N0") +
                        " component and basis combinations.");
            }
            if (totals.IncompleteAllocationPaths > 0) many.Add(
                "Complete, distinct allocation unavailable for " +
                totals.IncompleteAllocationPaths.ToString("N0") + " selected file paths.");
            // With no lines at all, the summary becomes the fallback sentence and both joined
            // strings are empty.
            return (many.FirstOrDefault() ?? "No measured file sizes or allocation in this selection.",
                string.Join(Environment.NewLine, many.Skip(1)),
                string.Join(Environment.NewLine, singles));
        }

        /// <summary>
        /// Builds the location, path and entry identity lines first. Kind-specific notes follow:
        /// exclusion, folder caveats, cloud sync risk, file size, identity and link count.
        /// </summary>
        private static string DescribeEntry(AnalysisPathMetadata path,
            RootBinding root, string location, AnalysisCleanupReviewEvidence evidence)
        {
            List<string> lines =
            [
                "Recorded location · " + AnalysisRecipeDialog.LocationLabel(root),
                "Recorded path · " + location,
                "Entry " + path.Id.ToString("N0") + " · " +
                DescribeKind(path.Kind) + " · " +
                DiskSpaceViewModel.MetadataLabel(path.MetadataState)
            ];
            if (AnalysisNames.NameEvidence(path) is { } names) lines.Add(names);
            if (!path.IncludedByPolicy) lines.Add("Excluded by scan policy.");
            if (path.Kind is AnalysisKind.Folder) lines.Add(
                "Folder descendants require a fresh, unfiltered operation review. Allocation below describes the folder entry itself.");
            if (path.Cloud is true)
                lines.Add("Cloud or offline entry. A deletion could sync to other devices.");
            if (path.Kind is AnalysisKind.File)
            {
                lines.Add("Recorded file size · " +
                    DescribeAmount(evidence.Object?.LogicalLength));
                if (evidence.Object?.VerifiedIdentity is null)
                    lines.Add("Recorded object identity is unverified.");
                // More than one link means deleting this path may free no space, because the other
                // names keep the object.
                if (evidence.Object?.LinkCount.Value is { } links && links > 1)
                    lines.Add(links.ToString("N0") + " links reported for this object. Removing one link may leave allocation unchanged.");
            }
            if (path.Kind is AnalysisKind.File or AnalysisKind.Folder)
            {
                // When the evidence says more facts exist than were loaded, no total is computed,
                // since a partial sum would understate the allocation.
                var components = AnalysisAggregate.SelectComponents(evidence.Facts.ToArray());
                if (evidence.HasMoreFacts)
                    lines.Add("Allocation observations exceed the bounded detail view. A complete amount is unavailable.");
                else lines.Add("Reported allocation · " + DescribeAmount(
                    AnalysisAggregate.CompatibleAllocation(components)));
                // At most twelve components are listed, with a count line when more exist.
                foreach (var fact in components.Take(12))
                    lines.Add(AnalysisNames.Display(fact.ComponentId, 88, false) + " · " +
                        DescribeAmount(fact.Measurement) + " · basis " +
                        AnalysisNames.Display(fact.BasisId, 100, false));
                if (components.Count > 12)
                    lines.Add("Showing 12 of " + components.Count.ToString("N0") +
                        " displayed allocation components.");
                if (components.Any(static fact => fact.MayShareExtents))
                    lines.Add("Recorded allocation may include shared extents.");
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// A known value prints in bytes with a singular form for 1. A state other than known uses
        /// that state's label, and a null amount reads "Unavailable".
        /// </summary>
        private static string DescribeAmount(AnalysisMeasurement? amount)
        {
            if (amount is { IsKnown: true, Value: { } bytes })
                return bytes == 1 ? "1 byte" : bytes.ToString("N0") + " bytes";
            return amount is { State: not MeasurementState.Known } value
                ? DiskSpaceViewModel.MeasurementLabel(value.State) : "Unavailable";
        }

        private static string DescribeKind(AnalysisKind kind)
            => DiskSpaceViewModel.KindLabel(kind);

        /// <summary>
        /// Any origin other than saved or imported is labelled as a live observation.
        /// </summary>
        private static string OriginLabel(AnalysisOrigin origin) => origin switch
        {
            AnalysisOrigin.Saved => "Saved inventory",
            AnalysisOrigin.ImportedInventory => "Imported inventory",
            _ => "Live analysis observation"
        };
        /// <summary>
        /// The secondary flag binds the foreground to a theme resource so it follows theme changes.
        /// The live flag marks the text as a polite live region, so assistive tools announce
        /// updates without interrupting.
        /// </summary>
        private static TextBlock Text(string value, bool live = false, bool secondary = false)
        {
            var text = new TextBlock { Text = value,
                TextWrapping = TextWrapping.Wrap };
            if (secondary) text[!TextBlock.ForegroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FcAnalysisSecondary");
            if (live)
                AutomationProperties.SetLiveSetting(text,
                    AutomationLiveSetting.Polite);
            return text;
        }
    }
}

/*
 * Builds the disk space window's parts that report scan coverage and freshness, the reviewed-copy
 * flow, tree row cells and volume capacity. Dialogs go through the shared `_dialogs` host, which
 * is checked with `IsOpen` so a second dialog is not stacked on one already shown. The reviewed
 * copy runs in a fixed order: refusal check, folder pick, preparation under a token linked to
 * `_indexedLifetime`, file choice, then submit. The capacity ribbon reads its delegates only when
 * clicked, so its dialog reflects the values current at that moment.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using Thm = LanteZo.App.Services.ThemeManager;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private static string KeepMeasurementUnits(string text) => Regex.Replace(text, @"(?<=\d) (?=(?:[KMGTPEZY]i)?B\b)", "\u00A0", RegexOptions.CultureInvariant);
    private static void ShowReadingLabel(TextBlock label, string text)
    {
        label.Text = text;
        // An empty reading hides the label so it takes no layout space.
        label.IsVisible = text.Length != 0;
    }

    private Button CoverageDetails(
        Func<string> details,
        Func<DialogCloser, Control>? unread = null,
        Func<DialogCloser, Task<Control>>? unreadAsync = null) =>
        ActionButton("Coverage details", async () =>
        {
            // Checked before and again after the awaited builder, because another dialog may open
            // while `unreadAsync` runs.
            if (_dialogs.IsOpen) return;
            var closer = new DialogCloser();
            var text = details();
            // The synchronous builder wins; the async one is awaited only when `unread` is absent
            // or returns null. Both get the same closer, so controls they build can close the
            // dialog.
            var unreadView = unread?.Invoke(closer) ?? (unreadAsync is null ? null : await unreadAsync(closer));
            if (_dialogs.IsOpen) return;
            // With neither text nor an unread view there is nothing to show, so no dialog opens.
            if (string.IsNullOrEmpty(text) && unreadView is null) return;
            var measurements = new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap };
            Control content = unreadView is null
                ? measurements
                : new StackPanel { Spacing = 14, Children = { measurements, unreadView } };
            // When the dialog result is a `Func<Task>`, it is run after the dialog has closed.
            if (await _dialogs.ShowCustomAsync(
                "Coverage details",
                content,
                [new DialogButton("Close", true, true, true)],
                close: closer) is Func<Task> followUp)
                await followUp();
        }, "Read measurement coverage, scan boundaries, issues and storage information.");
    private static string CoverageHeadline(NamespaceCoverage coverage,
        AnalysisFreshness freshness, bool compact = false)
    {
        var namespaceText = coverage switch
        {
            NamespaceCoverage.Complete => compact
                ? "Complete under policy"
                : "Complete under the scan policy",
            NamespaceCoverage.Partial => compact
                ? "Partial results"
                : "Partial results · some contents were not observed",
            _ => "Coverage is unknown",
        };
        var warning = freshness switch
        {
            AnalysisFreshness.Missing => compact
                ? "Source unavailable"
                : "Source unavailable · showing recorded observations",
            AnalysisFreshness.Different => compact
                ? "Source changed"
                : "Source changed · showing recorded observations",
            AnalysisFreshness.Unknown => "Results may be stale",
            _ => null,
        };
        // With Complete coverage, a freshness warning replaces the namespace text. Otherwise the
        // warning is prefixed. For example, Partial with Different in full mode gives "Source
        // changed · showing recorded observations · Partial results · some contents were not
        // observed". Freshness values without a warning yield the namespace text alone.
        return warning is null
            ? namespaceText
            : coverage == NamespaceCoverage.Complete
                ? warning
                : warning + " · " + namespaceText;
    }

    /// <summary>
    /// The "scope" key of a single-root, folder-projected tree shows that root's label; every other
    /// case uses the tree's own name for the key.
    /// </summary>
    private static string ResultScopeName(AnalysisTree tree, string scope) =>
        scope == "scope" && tree.Snapshot.Roots.Length == 1
            && AnalysisGroupingRules.UsesNamespaceProjection(tree.GroupingDimension)
            ? tree.Snapshot.Roots[0].Label
            : tree.NameOf(scope);

    private static string? CopyReviewRefusal(
        AnalysisIndexedAcquisition runtime,
        int count)
    {
        // A null runtime is refused as well, since `?.` yields null and null is not true.
        if (runtime?.CanReviewContentReads != true)
            return "Reviewed copy requires a finished live local NTFS analysis on Windows.";
        // The cap is inclusive: 16 entries pass and 17 are refused.
        if (count > 16)
            return "Review up to 16 captured entries at a time. Narrow the marks or basket to continue.";
        return null;
    }

    private async Task<string?> ChooseReviewedCopyAsync(
        AnalysisIndexedAcquisition runtime,
        SessionIdentity identity,
        ImmutableHashSet<ulong> paths,
        CancellationToken lifetime)
    {
        var refusal = CopyReviewRefusal(runtime, paths.Count);
        if (refusal is not null) return refusal;
        // Cancels when the caller's lifetime ends, when `_indexedLifetime` ends, or when the
        // checking dialog calls `Cancel` below.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime, _indexedLifetime.Token);
        var token = cancellation.Token;
        token.ThrowIfCancellationRequested();
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose copy destination",
            AllowMultiple = false,
        });
        // Disposes the picked storage items however the method exits.
        using var pickedItems = new PickedStorageItems(picked);
        token.ThrowIfCancellationRequested();
        // An empty pick means the picker was dismissed, so the method returns null without a
        // message.
        if (picked.Count == 0) return null;
        // A folder without a local path throws instead of returning a refusal message.
        var destination = picked[0].TryGetLocalPath()
            ?? throw new NotSupportedException("Choose a directly accessible local NTFS folder.");

        var preparing = runtime.PrepareReviewedCopyAsync(identity, paths, destination, token);
        // The checking dialog appears only when preparation did not finish synchronously.
        if (!preparing.IsCompleted)
        {
            var closer = new DialogCloser();
            // Cancellation may fire off the UI thread, so the close is posted to the dispatcher.
            // The registration is disposed when this block ends.
            using var closeOnExit = token.Register(() => Dispatcher.UIThread.Post(() => closer.Close(false)));
            try
            {
                var cancel = _dialogs.ShowCustomAsync(
                    "Checking reviewed copy",
                    CopyReviewText("Checking current file bindings, data streams and the selected output folder."),
                    [new("Cancel / Keep files", false, true, true)],
                    close: closer);
                // If the user's button finishes first, the preparation is cancelled. The
                // `preparing` task is still awaited below, so its outcome is observed there.
                if (await Task.WhenAny(preparing, cancel) == cancel) cancellation.Cancel();
            }
            catch
            {
                // On any failure, preparation is cancelled and awaited so a finished review is
                // disposed. Only cancellation caused by this token is swallowed, then the original
                // exception is rethrown.
                cancellation.Cancel();
                try { await using var abandoned = await preparing; }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                throw;
            }
            finally
            {
                // Closes the checking dialog whichever task finished first.
                closer.Close();
            }
        }

        // The prepared review is disposed asynchronously when the method exits.
        await using var review = await preparing;
        // Cancellation arriving after preparation ends the flow quietly with null.
        if (token.IsCancellationRequested) return null;
        var included = await ChooseReviewedCopyFilesAsync(_dialogs, review.Rows, review.Destination, token);
        // A null selection means the user backed out of the file chooser.
        if (included is null) return null;
        var job = await review.SubmitAsync(included, token);
        // The count uses N0 grouping and singular "file" only for exactly one.
        return $"Reviewed copy submitted for {included.Count:N0} {(included.Count == 1 ? "file" : "files")}. See Operations for progress and results (job {job.ShortId}).";
    }

    private static TextBlock CopyReviewText(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Starts hidden. The polite live setting lets screen readers announce new hints without
    /// interrupting.
    /// </summary>
    private static TextBlock CreateRuntimeChangeHint() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false,
        [AutomationProperties.AutomationIdProperty] = "Captured source change hints",
        [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
    };

    private static void PresentRuntimeChangeHint(TextBlock hint, string? text)
    {
        // Text is assigned only when it differs, so an unchanged hint is not set again.
        if (hint.Text != text) hint.Text = text;
        // Only null hides the hint; an empty string keeps it visible.
        hint.IsVisible = text is not null;
    }

    private static Control EntryIcon(AnalysisTreeItem item)
    {
        var palette = Thm.Current;
        // Directories and files get their own glyph and colour. Every other kind uses the muted
        // other glyph and is named "Group" when synthetic.
        var (glyph, colour, meaning) = item.Kind == AnalysisKind.Directory
            ? (FolderGlyph, palette.FolderIcon, "Folder")
            : item.Kind == AnalysisKind.File
                ? (FileGlyph, palette.FileIcon, "File")
                : (OtherGlyph, palette.TextMuted,
                    item.Synthetic ? "Group" : "Other entry");
        // Files are drawn as an outline with no fill and a 1.2 stroke. Other kinds are filled with
        // a zero-width stroke.
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = glyph, Width = 14, Height = 14,
            Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
            Fill = item.Kind == AnalysisKind.File ? null : new SolidColorBrush(Color.Parse(colour)),
            Stroke = new SolidColorBrush(Color.Parse(colour)),
            StrokeThickness = item.Kind == AnalysisKind.File ? 1.2 : 0,
        };
        AutomationProperties.SetName(icon, meaning);
        return icon;
    }

    // A track whose width is the entry's share of its parent, with a
    // right-aligned figure.
    private static Control ShareCell(int? tenths, string text)
    {
        var palette = Thm.Current;
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Stretch, ColumnDefinitions = new("*,Auto") };
        var track = new Grid { VerticalAlignment = VerticalAlignment.Center, Height = 6, Margin = new(0, 0, 6, 0) };
        // `tenths` is a share out of 1000. A null value draws no track fill, only the label.
        if (tenths is int width)
        {
            var accent = Color.Parse(palette.ActiveAccent);
            // Star columns split the track in proportion. For example, 250 gives "250*,750*", a
            // bar a quarter wide. Both sides are clamped at zero, so 1200 gives "1200*,0*" and
            // fills the track.
            track.ColumnDefinitions = new ColumnDefinitions(
                $"{Math.Max(width, 0)}*,{Math.Max(1000 - width, 0)}*");
            track.Children.Add(new Border { CornerRadius = new(3), Background = new SolidColorBrush(accent) });
            // The faint accent background, at alpha 40, shows the unfilled remainder of the track.
            track.Background = new SolidColorBrush(Color.FromArgb(40, accent.R, accent.G, accent.B));
        }
        grid.Children.Add(track);
        var label = new TextBlock
        {
            Text = text, VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right, MinWidth = 52,
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        // Column 3 is the cell's slot in the row grid the caller places it in.
        Grid.SetColumn(grid, 3);
        AutomationProperties.SetName(grid, text);
        return grid;
    }

    private static Control StateBadge(string text)
    {
        var palette = Thm.Current;
        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, CornerRadius = new(8),
            Padding = new(7, 0), BorderThickness = new(1),
            BorderBrush = new SolidColorBrush(Color.Parse(palette.TextMuted)),
            Child = new TextBlock
            {
                Text = text, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };
        AutomationProperties.SetName(badge, text);
        // Column 6 is the badge's slot in the row grid the caller places it in.
        Grid.SetColumn(badge, 6);
        return badge;
    }

    /// <summary>
    /// A directory rescans itself. Any other entry rescans its parent folder, or yields null when
    /// the parent id is missing or 0.
    /// </summary>
    internal static ulong? UnreadRescanFolder(AnalysisDatasetUnreadItem item) =>
        item.Node.Kind == AnalysisKind.Directory
            ? item.Node.Id
            : item.Node.ParentId is { } folder and > 0 ? folder : null;

    /// <summary>
    /// An explicit request always wins, even over a selection. A requested 0 yields null, and
    /// selection is used only when nothing was requested.
    /// </summary>
    internal static ulong? BranchTarget(ulong? requested, ulong? selected) =>
        requested is { } folder ? folder is > 0 ? folder : null : selected;

    /// <summary>
    /// Refusals are checked in order: a running refresh, a result that is not live, then missing or
    /// non-folder grouping. Once a folder is known, the caller's `capacity` text is returned
    /// unchanged.
    /// </summary>
    internal static string? MemoryUnreadRescanRefusal(
        bool refreshing, bool live, AnalysisGroupingDimension? grouping,
        bool hasFolder, string capacity) => refreshing
            ? "A branch refresh is already running."
        : !live ? "Available from a finished live result after its sources finish closing."
        : grouping is not { } shown || !AnalysisGroupingRules.UsesNamespaceProjection(shown) ? "Group the results by folders, or use Rescan all."
        : hasFolder ? capacity : RootFileRescanRefusal;

    internal static string UnreadIssueTip(AnalysisIssue issue) =>
        AnalysisReadFailure.Recorded(issue, 256);
    /// <summary>
    /// The delegates are invoked at click time, so the dialog shows current samples, roots and
    /// analysis.
    /// </summary>
    private Button VolumeCapacityRibbon(
        Func<ImmutableDictionary<string, AnalysisVolumeCapacity>> samples,
        Func<ImmutableArray<RootBinding>> roots,
        Func<UInt128?> fullAllocation,
        Func<CapacityContext> currentAnalysis)
    {
        // Hidden until `RefreshVolumeCapacityRibbon` finds samples.
        var ribbon = new Button
        {
            Content = new TextBlock { TextWrapping = TextWrapping.Wrap },
            IsVisible = false,
            [AutomationProperties.AutomationIdProperty] = "AnalysisVolumeCapacity",
            [AutomationProperties.HelpTextProperty] =
                "Open the observed filesystem capacity, measurement time and scope.",
        };
        ribbon.Click += async (_, _) =>
            await ShowVolumeCapacityAsync(samples(), roots(), fullAllocation(), currentAnalysis());
        return ribbon;
    }

    private static void RefreshVolumeCapacityRibbon(Button ribbon, ImmutableDictionary<string, AnalysisVolumeCapacity> samples)
    {
        ribbon.IsVisible = samples.Count != 0;
        if (samples.IsEmpty) return;
        // With several samples the text shows only the count, for example "Volume capacity for 3
        // locations". A single sample shows its used and free bytes instead.
        var text = $"Volume capacity for {samples.Count} locations";
        if (samples.Count == 1)
        {
            var one = samples.Values.Single();
            text = $"Volume capacity · {DiskSpaceViewModel.Bytes(one.UsedBytes)} used · {DiskSpaceViewModel.Bytes(one.FreeBytes)} free";
        }
        ((TextBlock)ribbon.Content!).Text = text;
        // The accessible name mirrors the visible text.
        AutomationProperties.SetName(ribbon, text);
    }

    private async Task ShowVolumeCapacityAsync(ImmutableDictionary<string, AnalysisVolumeCapacity> samples,
        ImmutableArray<RootBinding> roots, UInt128? fullAllocation,
        CapacityContext currentAnalysis)
    {
        // An empty sample set shows no dialog.
        if (samples.IsEmpty) return;
        var panel = new StackPanel { Spacing = 8 };
        var current = new StackPanel { Spacing = 4 };
        var currentCoverage = Line(currentAnalysis.Coverage, "Text");
        // The coverage line is wrapped so the analysis warning displays beside it.
        var currentWarning = new ReadingStatus(currentCoverage);
        currentWarning.SetWarning(currentAnalysis.Warning);
        current.Children.Add(Muted("Current analysis"));
        current.Children.Add(Line(currentAnalysis.Scope, "Secondary"));
        var currentAmount = MeasureLabel();
        currentAmount.Text = KeepMeasurementUnits(currentAnalysis.Amount);
        current.Children.Add(currentAmount);
        // Details are added only when non-empty.
        if (currentAnalysis.Details.Length != 0)
            current.Children.Add(Line(KeepMeasurementUnits(currentAnalysis.Details), "Secondary"));
        current.Children.Add(currentWarning);
        panel.Children.Add(Section(current));

        var filesystems = new StackPanel { Spacing = 7 };
        filesystems.Children.Add(Muted(roots.Length == 1 ? "Containing filesystem" : "Containing filesystems"));
        panel.Children.Add(Section(filesystems));
        foreach (var root in roots)
        {
            // Roots without a capacity sample are skipped entirely.
            if (!samples.TryGetValue(root.Id, out var sample)) continue;
            var boundary = sample.WholeVolumeVerified
                ? "The source is the filesystem root."
                : "File totals describe the scanned scope. Capacity describes the containing filesystem.";
            var observed = sample.ObservedUtc.ToLocalTime();
            // Per-root labels appear only when several roots share the dialog.
            if (roots.Length != 1)
                filesystems.Children.Add(Muted(AnalysisNames.Display(root.Label, 120, name: false)));
            // The full allocation is passed to the bar only for a single root.
            filesystems.Children.Add(CapacityBar(
                sample, roots.Length == 1 ? fullAllocation : null));
            Grid figures = new()
            {
                ColumnDefinitions = new("*,Auto"),
                ColumnSpacing = 10, RowSpacing = 4,
            };
            filesystems.Children.Add(figures);
            CapacityRow("Reported used", DiskSpaceViewModel.Bytes(sample.UsedBytes), ref figures);
            CapacityRow("Reported free", DiskSpaceViewModel.Bytes(sample.FreeBytes), ref figures);
            CapacityRow("Available to you", DiskSpaceViewModel.Bytes(sample.AvailableBytes), ref figures);
            CapacityRow("Reported capacity", DiskSpaceViewModel.Bytes(sample.TotalBytes), ref figures);
            // Possible shared capacity takes precedence over the allocation comparison. Allocation
            // and difference rows need a single, verified whole-volume root with a known
            // allocation. Otherwise a verified volume gets only the hint about where the
            // difference can be seen.
            if (sample.MayShareCapacity)
            {
                filesystems.Children.Add(Line(
                    "This filesystem may share capacity with other volumes. Pool identity is unavailable. Each volume is shown on its own.", "Text"));
            }
            else if (roots.Length == 1 && sample.WholeVolumeVerified && fullAllocation is { } allocation)
            {
                CapacityRow("Known observed allocation", DiskSpaceViewModel.Bytes(allocation), ref figures);
                CapacityRow(UsedMinusObservedLabel, VolumeDifference(sample.UsedBytes, allocation), ref figures);
                filesystems.Children.Add(Line("Only observed allocation is counted. The difference can reflect shared blocks, snapshots, reservations, unobserved space, measurement basis or activity during the scan.", "Text"));
            }
            else if (sample.WholeVolumeVerified)
            {
                filesystems.Children.Add(Line("The difference is available in the unfiltered On disk view of one finished whole-volume scan.", "Text"));
            }
            // The footer gives the scope boundary, the local measurement time in general format
            // with its UTC offset, and the volume identity.
            filesystems.Children.Add(Line(
                $"{boundary}\nMeasured {observed:g} ({observed:zzz})\nVolume ID {AnalysisNames.Display(sample.VolumeIdentity, 120, name: false)}", "Secondary"));
        }

        await _dialogs.ShowCustomAsync("Volume capacity", panel,
            [new("Close", true, true, true)]);
    }
}

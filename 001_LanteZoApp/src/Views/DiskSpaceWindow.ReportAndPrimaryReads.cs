/*
 * Builds three modal dialogs for the disk space window through the dialog service: a
 * report-options picker, a one-button result message, and a review that gates reading the primary
 * contents of duplicate candidates. Each dialog creates its controls locally, wires their events
 * to a local Update closure that keeps the text and enabled states in step, and closes through a
 * DialogCloser hooked to a cancellation token. The read review keeps an immutable set of included
 * path ids and recomputes the plan's read scope whenever it changes. Only after that dialog has
 * closed with recorded consent does it run the plan's read under a progress wrapper and then show
 * the results.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// Returns null unless the user presses the destination button; otherwise it returns options
    /// built from the control states at that moment.
    /// </summary>
    private static async Task<ReportOptions?> ChooseReportOptionsAsync(
        IDialogService dialogs,
        AnalysisReportViewKind viewKind,
        bool folderView,
        int marked,
        CancellationToken cancellation)
    {
        // The item order matters: indices 0–2 are cast straight to AnalysisReportFormat, and
        // indices 3–4 become AnalysisChartFormat values 0–1.
        var format = new ComboBox { ItemsSource = new[] { "Markdown (.md)", "HTML (.html)", "Spreadsheet-safe CSV (.csv)", "Current chart · SVG (.svg)", "Current chart · PNG (.png)" }, SelectedIndex = 0 };
        // The scope combo box index points into this list, so labels and scopes stay paired by
        // position. The current view comes first only when folderView is true, the marked manifest
        // only when marked is nonzero, and the full result is always last. For example, no folder
        // view and no marks leaves just the full result at index 0.
        var scopes = new List<(string Label, AnalysisReportScope Scope)>();
        if (folderView)
            scopes.Add((
                viewKind switch
                {
                    AnalysisReportViewKind.Type or AnalysisReportViewKind.ContainerType => "Captured accounting groups",
                    AnalysisReportViewKind.TypeFiles or AnalysisReportViewKind.ContainerTypeFiles => "Captured group member paths",
                    AnalysisReportViewKind.SmallItems => "Captured Other small-item view",
                    _ => "Captured filtered folder",
                },
                AnalysisReportScope.CurrentFilteredView));
        if (marked != 0) scopes.Add((string.Format("Marked real paths ({0:N0})", marked), AnalysisReportScope.Manifest));
        scopes.Add(("Entire unfiltered result", AnalysisReportScope.FullResult));
        var scope = new ComboBox { ItemsSource = scopes.Select(value => value.Label).ToArray(), SelectedIndex = 0 };
        var redact = new CheckBox { Content = "Omit names, locations and source identifiers", IsChecked = true };
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var size = new ComboBox { ItemsSource = new[] { "960 × 720", "1280 × 960", "1600 × 1200" }, SelectedIndex = 1, IsVisible = false };
        AutomationProperties.SetName(size, "Chart image dimensions");
        AutomationProperties.SetName(format, "Report format");
        AutomationProperties.SetName(scope, "Report scope");
        // Every input change reruns Update, so the size box visibility and the explanation text
        // follow the current choices.
        format.SelectionChanged += (_, _) => Update();
        scope.SelectionChanged += (_, _) => Update();
        size.SelectionChanged += (_, _) => Update();
        redact.IsCheckedChanged += (_, _) => Update();
        // The first Update call sets the detail text and size visibility for the default
        // selections before the dialog is shown.
        Update();
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = "Choose the captured report to share. These choices do not change the analysis or its marks.", TextWrapping = TextWrapping.Wrap });
        content.Children.Add(format);
        content.Children.Add(scope);
        content.Children.Add(size);
        content.Children.Add(redact);
        content.Children.Add(detail);
        if (!folderView)
            content.Children.Add(new TextBlock { Text = "No current view is available to capture. The other scopes remain explicit choices.", TextWrapping = TextWrapping.Wrap });

        var closer = new DialogCloser();
        using CancellationTokenRegistration registration = cancellation.Register(closer.Cancel);
        object? result = await dialogs.ShowCustomAsync(
            "Choose report scope",
            content,
            new[]
            {
                new DialogButton("Cancel", false, IsDefault: true, IsCancel: true),
                new DialogButton("Choose destination…", true) { IsAvailable = () => scopes[scope.SelectedIndex].Scope != AnalysisReportScope.CurrentFilteredView || folderView },
            },
            format,
            closeSignal: closer);
        // Only the button whose value is true yields true; Cancel and a cancellation-driven close
        // both fall through to null.
        return result is true
            ? SelectedOptions()
            : null;

        // A chart choice still sets the report format to Markdown, and ChartFormat carries the
        // chart kind. For example, index 4 gives chart format 1. Size index 0 maps to 960×720, 1
        // to 1280×960, and any other index to 1600×1200; the dimensions are filled in even for
        // text formats.
        ReportOptions SelectedOptions() =>
            new ReportOptions(format.SelectedIndex < 3 ? (AnalysisReportFormat)format.SelectedIndex : AnalysisReportFormat.Markdown,
                scopes[scope.SelectedIndex].Scope, redact.IsChecked == true)
            {
                ViewKind = viewKind,
                ChartFormat = format.SelectedIndex < 3 ? null : (AnalysisChartFormat)(format.SelectedIndex - 3),
                ChartWidth = size.SelectedIndex == 0 ? 960 : size.SelectedIndex == 1 ? 1280 : 1600,
                ChartHeight = size.SelectedIndex == 0 ? 720 : size.SelectedIndex == 1 ? 960 : 1200
            };

        void Update()
        {
            size.IsVisible = format.SelectedIndex >= 3;
            string scopeDetail = scopes[scope.SelectedIndex].Scope switch
            {
                AnalysisReportScope.CurrentFilteredView => "Only the filtered rows presently in this view. Names, hierarchy context, involved files and selected groups are written literally; representative insets are labelled as evidence.",
                AnalysisReportScope.Manifest => $"Only the {marked:N0} marked rows for the present analysis. Rows with more than one file include their counts and exact literal paths.",
                _ => "Every group, aggregate and limitation in the complete current result, independent of filtering and marking. Paths are included as recorded; use redaction when sharing a report.",
            };
            string redactDetail = redact.IsChecked == true
                ? "Redaction omits names, original locations, physical/source catalog identifiers, file identifiers and literal evidence text. Useful structure and aggregates remain."
                : "This report will contain exact names and locations from the recorded metadata. Chart images remain generic but are labelled as reflecting the original data.";
            detail.Text = scopeDetail + " " + redactDetail;
        }
    }

    /// <summary>
    /// Shows a message with a single OK button. The token closes the dialog through the closer if
    /// cancellation happens while it is open.
    /// </summary>
    private async Task ShowResultAsync(string title, string detail, CancellationToken cancellation)
    {
        var closer = new DialogCloser();
        using CancellationTokenRegistration registration = cancellation.Register(closer.Cancel);
        await _dialogs.ShowCustomAsync(
            title,
            new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap },
            new[] { new DialogButton("OK", true, IsDefault: true, IsCancel: true) },
            null,
            closeSignal: closer);
    }

    /// <summary>
    /// Every item in the plan starts included. The user can exclude paths one at a time before
    /// consenting, and contents are read only after the dialog closes with that consent.
    /// </summary>
    private async Task CaptureReviewedPrimaryReadsAsync(
        AnalysisDuplicateReadPlan plan,
        int unknownBytePaths,
        CancellationToken lifetime)
    {
        // Holds the included path ids. Each toggle replaces the set with a new immutable one, so
        // the set captured as consent cannot change afterwards.
        var selected = plan.Items
            .Select(item => item.Target.PathId)
            .ToImmutableHashSet();
        // Recomputed from the plan after every toggle. Its CanRead value decides whether the read
        // button is enabled and whether a read click takes effect.
        AnalysisDuplicateReadScope reviewScope = plan.Select(selected);
        var summary = DuplicateText(string.Empty);
        AutomationProperties.SetAutomationId(summary, "Approved primary-content read scope");
        AutomationProperties.SetLiveSetting(summary, AutomationLiveSetting.Polite);
        var list = DuplicateList("Eligible primary-content reads");
        var details = DuplicateDetails("Exact reviewed content path");
        var toggle = new Button { Content = "Exclude selected file", IsEnabled = false };
        var read = new Button { Content = "Read selected contents", IsEnabled = false };
        ToolTip.SetTip(read, new RichTip(
            "Read primary file contents",
            body: "Read exactly the listed same-size peers within the displayed byte limit. Close review keeps the scan and selections."));

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(DuplicateText("LanteZo will read the primary contents of the included same-size files. It compares those bytes using SHA-256."));
        content.Children.Add(DuplicateText($"Captured revision {plan.Identity.Revision:N0} · {unknownBytePaths:N0} paths with unknown size · {plan.WithoutBinding:N0} candidates without a qualified binding."));
        content.Children.Add(summary);
        content.Children.Add(list);
        content.Children.Add(details);
        content.Children.Add(new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { toggle, read } });
        // Index 3 places this notice after the two explanatory lines and the summary, just above
        // the empty list.
        if (plan.Items.IsEmpty)
            content.Children.Insert(3, DuplicateText("No marked candidates have a qualified local NTFS file binding."));

        // Stays null unless the read button is used. A non-null value after the dialog returns is
        // the only trigger for reading.
        ImmutableHashSet<ulong>? consent = null;
        var closer = new DialogCloser();
        // Stops a second close, such as a lifetime cancellation arriving after the read click has
        // already started closing.
        bool closing = false;
        list.ItemsSource = plan.Items;
        list.SelectionChanged += (_, _) => Update(list.SelectedIndex);
        toggle.Click += (_, _) =>
        {
            // The toggle is enabled only when Update has seen a selected index, which is what lets
            // SelectedItem be treated as non-null here.
            ulong id = ((AnalysisPrimaryReadItem)list.SelectedItem!).Target.PathId;
            selected = selected.Contains(id) ? selected.Remove(id) : selected.Add(id);
            reviewScope = plan.Select(selected);
            Update(list.SelectedIndex);
        };
        read.Click += (_, _) =>
        {
            // Checks the current scope rather than relying only on the button's enabled state
            // before recording consent.
            if (!reviewScope.CanRead) return;
            consent = selected;
            closing = true;
            Dispatcher.UIThread.Post(() => closer.Close(false));
        };
        void Update(int index)
        {
            // The excluded count is the plan size minus the included set. For example, four
            // candidates with none included show "0 included · 4 excluded".
            summary.Text = reviewScope.Items.IsEmpty
                ? "0 included · " + (plan.Items.Length - selected.Count).ToString("N0") + " excluded. Close review to return to the scan and filters without reading file contents."
                : $"Ready to read the reviewed contents of {reviewScope.Items.Length:N0} included content {(reviewScope.Items.Length == 1 ? "path" : "paths")}.";
            read.IsEnabled = reviewScope.CanRead;
            // An index of -1 means nothing is selected, so the toggle is disabled and reset to its
            // default label.
            if (index < 0)
            {
                toggle.IsEnabled = false;
                toggle.Content = "Exclude selected file";
                details.Text = "Select a path to see how to exclude it before reading its contents.";
                return;
            }
            AnalysisPrimaryReadItem candidate = plan.Items[index];
            toggle.IsEnabled = true;
            // The label names the action a click would take: exclude when the path is currently
            // included, include otherwise.
            toggle.Content = selected.Contains(candidate.Target.PathId) ? "Exclude selected file" : "Include selected file";
            // The root label and file identity are shortened to 120 characters and the relative
            // path to 800 for display.
            details.Text = $"{AnalysisNames.Display(candidate.Root.Label, 120, false)} · {AnalysisNames.Display(candidate.RelativePath, 800, true)}\nFile identity: {AnalysisNames.Display(candidate.Target.Identity, 120, false)}";
        }
        void Close()
        {
            // While _busy is set, the close is refused and the dialog stays open with a waiting
            // message in the summary.
            if (closing) return;
            if (_busy)
            {
                summary.Text = "Wait for the current analysis operation to finish before closing this review.";
                return;
            }
            closing = true;
            closer.Close(false);
        }
        // Lifetime cancellation can fire off the UI thread, so Close is posted to the UI
        // dispatcher at background priority.
        void LifetimeCancelled() => Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);

        Update(-1);
        using CancellationTokenRegistration residentCancellation = lifetime.Register(LifetimeCancelled);
        // If the lifetime is already cancelled, the method throws here instead of showing the
        // dialog.
        lifetime.ThrowIfCancellationRequested();
        await _dialogs.ShowCustomAsync(
            "Review primary-content reads",
            content,
            new[] { new DialogButton("Close read review", false, IsDefault: true, IsCancel: true) },
            closeSignal: closer,
            dismissOnBackgroundClick: true,
            size: new DialogBehavior { SizeKey = "analysis.duplicate-read-review" });
        // A cancellation during review stops the method here, so recorded consent never starts a
        // read.
        lifetime.ThrowIfCancellationRequested();
        if (consent is not null)
        {
            // Hashing runs off the UI thread through the single-use plan, within its read limit,
            // and stops through the progress token.
            AnalysisDuplicateReadResult? result = await IndexedComparisonProgressAsync(
                "Reading approved primary contents",
                token => plan.ReadAsync(consent, token),
                lifetime,
                "Reading the approved primary contents on their source devices. Cancel requests a stop and waits for the active read to finish.");
            // Results are shown only when the progress wrapper returns a value.
            if (result is not null) await ShowDuplicateReadResultsAsync(result, lifetime);
        }
    }
}

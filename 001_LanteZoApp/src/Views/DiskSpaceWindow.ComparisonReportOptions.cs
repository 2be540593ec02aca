using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.ViewModels;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    /// <summary>
    /// Asks how to export the comparison: a report format (Markdown, HTML, spreadsheet-safe CSV)
    /// or a chart image (SVG, PNG, which need an available comparison chart), its scope and size,
    /// and whether names and paths are omitted. Null when the user cancels or the token ends it.
    /// </summary>
    private static async Task<ReportOptions?> ReviewComparisonReportOptionsAsync(IDialogService dialogs,
        CancellationToken cancellation, bool canChart)
    {
        // The item orders are those ComparisonReportDialog reads: formats 0–2 are reports and 3–4
        // charts; scope 1 is the changed entries only; size 0, 1 and 2 are the three chart sizes.
        var dialog = new ComparisonReportDialog
        {
            format = new ComboBox { ItemsSource = new[] { "Markdown (.md)", "HTML (.html)", "Spreadsheet-safe CSV (.csv)", "Comparison chart · SVG (.svg)", "Comparison chart · PNG (.png)" }, SelectedIndex = 0 },
            scope = new ComboBox { ItemsSource = new[] { "Compared folders", "Changed entries only" }, SelectedIndex = 0 },
            size = new ComboBox { ItemsSource = new[] { "960 × 720", "1280 × 960", "1600 × 1200" }, SelectedIndex = 1 },
            redact = new CheckBox { Content = "Omit names, paths and source identifiers", IsChecked = true },
            detail = new TextBlock { TextWrapping = TextWrapping.Wrap },
            chartAvailable = canChart,
            closer = new DialogCloser(),
        };
        AutomationProperties.SetName(dialog.format, "Report format");
        AutomationProperties.SetName(dialog.scope, "Report scope");
        AutomationProperties.SetName(dialog.size, "Chart size");
        AutomationProperties.SetLiveSetting(dialog.detail, AutomationLiveSetting.Polite);
        dialog.format.SelectionChanged += dialog.OnFormatChanged;
        dialog.scope.SelectionChanged += dialog.OnScopeChanged;
        dialog.size.SelectionChanged += dialog.OnSizeChanged;
        dialog.redact.IsCheckedChanged += dialog.OnRedactChanged;
        dialog.Refresh();
        using var registration = cancellation.Register(dialog.RequestClose);
        var body = new StackPanel { Spacing = 8, Children = { dialog.format, dialog.scope, dialog.size, dialog.redact, dialog.detail } };
        return await dialogs.ShowCustomAsync("Export comparison report", body,
            [new DialogButton("Cancel", false, false, true), new DialogButton("Choose destination…", true, true) { IsAvailable = dialog.CanConfirm }],
            dialog.format, closer: dialog.closer) is true ? dialog.BuildOptions() : null;
    }
}

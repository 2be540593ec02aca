/*
 * Confirmation dialogs for the disk-space window. Each method builds an Avalonia body, shows it
 * through IDialogService.ShowCustomAsync, and registers the caller's CancellationToken so that
 * cancelling closes the dialog through its DialogCloser with a false result. The reviewed-copy
 * dialog keeps a set of included path ids. Checkbox handlers change that set and then refresh the
 * summary text, the name-clash warning and the confirm button. The export-name dialog checks the
 * typed name with ExportNameProblem on every edit and enables export only while that check passes.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System.Collections.Immutable;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    /// <summary>
    /// Returns the chosen PathIds only when the user confirms and at least one file is still
    /// included, and returns null otherwise. Rows with a Refusal are shown as plain text, have no
    /// checkbox and can never be included.
    /// </summary>
    private static async Task<ImmutableHashSet<ulong>?> ChooseReviewedCopyFilesAsync(
        IDialogService dialogs,
        ImmutableArray<AnalysisReviewedCopyRow> rows,
        string destination,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The starting set holds every row without a Refusal, which matches each checkbox starting
        // checked.
        var included = rows.Where(row => row.Refusal is null).Select(row => row.PathId).ToHashSet();
        // The count and conflict blocks start empty and are filled by the first
        // UpdateReviewedCopySelection call. The Polite live setting lets assistive tools announce
        // later changes to their text.
        var count = CopyReviewText("");
        AutomationProperties.SetLiveSetting(count, AutomationLiveSetting.Polite);
        var conflict = CopyReviewText("");
        AutomationProperties.SetLiveSetting(conflict, AutomationLiveSetting.Polite);
        // The presentation is created before the checkboxes so that UpdateReviewedCopySelection
        // can relabel the confirm button and give it a hint.
        var confirm = new DialogButtonPresentation(new DialogButtonSnapshot("Queue reviewed copy", null, null));
        var files = new StackPanel { Spacing = 7 };
        foreach (var row in rows)
            if (row.Refusal is { } refused) files.Children.Add(CopyReviewText(row.DisplayPath + "\nSkipped · " + refused));
            else
            {
                // For example, a row with 1 stream reads "1 data stream", and 1234567 bytes
                // displays as 1,234,567 with N0 formatting.
                var detail = CopyReviewText(row.DisplayPath + "\n" + row.Bytes.ToString("N0")
                    + " bytes · " + row.Streams.ToString("N0") + " " + (row.Streams == 1 ? "data stream" : "data streams"));
                var include = new CheckBox { IsChecked = true, Content = detail };
                AutomationProperties.SetName(include, "Include copy of " + row.DisplayPath);
                AutomationProperties.SetHelpText(include, "Clear to skip this file.");
                // Each handler captures its own row and checkbox, updates the shared set, and then
                // recomputes all summary text.
                include.IsCheckedChanged += (_, _) =>
                {
                    if (include.IsChecked == true) included.Add(row.PathId);
                    else included.Remove(row.PathId);
                    UpdateReviewedCopySelection();
                };
                files.Children.Add(include);
            }
        // This call runs before the dialog is shown so that the count, the warning and the button
        // label match the starting set.
        UpdateReviewedCopySelection();
        DialogCloser closer = new();
        // Disposing the registration when the method returns stops a later cancellation from
        // reaching this closer.
        using var cancellationRegistration = cancellation.Register(() => closer.Close(false));
        var body = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                CopyReviewText("Destination folder · "
                    + AnalysisNames.Display(destination, 4096)),
                CopyReviewText("LanteZo will check each included file again and create its copy under the same filename. "
                    + "Existing destination files and all originals are kept."),
                CopyReviewText("Copies keep file attributes and data streams and use private permissions for your account."),
                count,
                conflict,
                new ScrollViewer { Content = files, MaxHeight = 330, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
            }
        };
        // The confirm button stays unavailable while HasIncludedFiles is false, and the count is
        // checked again after the dialog closes. The result is an immutable snapshot, so later
        // checkbox events cannot change what the caller received.
        return await dialogs.ShowCustomAsync("Confirm reviewed copy",
            body,
            [new DialogButton("Cancel / Keep files", false, true, true), new DialogButton("Queue reviewed copy", true) { Presentation = confirm, IsAvailable = HasIncludedFiles }],
            null, null, closer, true,
            behavior: new DialogBehavior { SizeKey = "analysis.reviewed-copy" }) is true && HasIncludedFiles()
            ? included.ToImmutableHashSet() : null;

        bool HasIncludedFiles() => included.Count > 0;

        // Counts the included files and bytes, warns when included files share a name (their
        // copies would meet in the one destination folder), and names the count on the button.
        void UpdateReviewedCopySelection()
        {
            var chosen = rows.Where(row => included.Contains(row.PathId)).ToArray();
            count.Text = $"{chosen.Length:N0} of {rows.Length:N0} files included · {chosen.Sum(row => row.Bytes):N0} bytes";
            // Names are grouped ignoring case, so "a.txt" and "A.TXT" count as shared. With seven
            // shared names, the first five are listed, followed by " …".
            var shared = chosen.GroupBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1).Select(group => group.Key).ToArray();
            conflict.Text = shared.Length == 0 ? "" : "Included files share a name, and only one copy of each name can be created: "
                + string.Join(", ", shared.Take(5).Select(name => AnalysisNames.Display(name, 120, false))) + (shared.Length > 5 ? " …" : "");
            conflict.IsVisible = shared.Length != 0;
            // With 0 files chosen, the label reads "Queue reviewed copy of 0 files" and carries
            // the hint "Include at least one file."; with exactly 1 file, the singular wording is
            // used.
            confirm.Update(new DialogButtonSnapshot(chosen.Length == 1 ? "Queue reviewed copy of 1 file" : $"Queue reviewed copy of {chosen.Length:N0} files",
                null, chosen.Length == 0 ? "Include at least one file." : null));
        }
    }

    /// <summary>
    /// Returns true only when the user picks the analyze button and the token was not cancelled by
    /// the time the dialog returned.
    /// </summary>
    private static async Task<bool> ConfirmRecordedSourceAsync(IDialogService dialogs, string current, string? resolved, string recorded, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Display rules follow the running OS, so paths are rendered with Windows rules on Windows
        // and with POSIX rules everywhere else.
        var rules = OperatingSystem.IsWindows() ? AnalysisNameRules.Windows : AnalysisNameRules.Posix;
        var currentText = AnalysisNames.DisplayPath(current, rules);
        // The resolved path is added only when it is non-null and differs from the current path by
        // ordinal string comparison.
        var resolvedText = resolved is null || resolved == current ? "" : "\n\nResolved local path\n" + AnalysisNames.DisplayPath(resolved, rules);
        DialogCloser closer = new();
        using var registration = cancellation.Register(() => closer.Close(false));
        return await dialogs.ShowCustomAsync("Review current source",
            new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Text = "Recorded entry\n" + AnalysisNames.Display(recorded, 200) + "\n\nCurrent item you chose\n" + currentText + resolvedText + "\n\nRead current metadata in a new Standard analysis. The recorded analysis stays offline. Review the new observations before using live actions." },
            [new DialogButton("Cancel", false, true, true), new DialogButton("Analyze current selection", true)], closer: closer) is true && !cancellation.IsCancellationRequested;
    }

    /// <summary>
    /// The existing file is never replaced here. A true result only means the user asked to choose
    /// another name.
    /// </summary>
    private static async Task<bool> ConfirmReplaceExportAsync(IDialogService dialogs, string name, CancellationToken cancellation)
    {
        DialogCloser closer = new();
        using var registration = cancellation.Register(() => closer.Close(false));
        return await dialogs.ShowCustomAsync("Keep existing output", new TextBlock { Text = "The destination already contains " + AnalysisNames.Display(name, 240) + ". It was kept. Replacing an existing export is unavailable here. Choose a new name to export another copy.", TextWrapping = Avalonia.Media.TextWrapping.Wrap }, [new DialogButton("Keep existing", false, true, true), new DialogButton("Choose new name", true)], closer: closer) is true;
    }

    /// <summary>
    /// Returns the typed filename when the user confirms, or null when the dialog is cancelled or
    /// closed through the token.
    /// </summary>
    private static async Task<string?> ShowExportFileNameDialogAsync(IDialogService dialogs, ReportOptions? report, string initialName, string folder, string observed, CancellationToken cancellation)
    {
        // MaxLength caps the name at 120 characters as it is typed.
        var name = new TextBox { Text = initialName, MaxLength = 120 };
        AutomationProperties.SetName(name, report is null ? "External inventory filename" : "Report filename");
        var error = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // ExportNameProblem returns null for an acceptable name, which clears the error text.
        name.TextChanged += (_, _) => error.Text = ExportNameProblem(name.Text) ?? "";

        // A null report means an entire-inventory export, so the fixed inventory description
        // stands in for report.Description.
        var body = new StackPanel { Spacing = 8, Children = {
            new TextBlock { Text = report?.Description ?? "Export the entire captured inventory, including exact paths, raw names, identities and observed metadata. Display filters, selected rows and the current chart do not limit this export. File contents and operation approvals are excluded.", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            new TextBlock { Text = "Destination folder: " + AnalysisNames.Display(folder, 4096) + "\n" + observed, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            new TextBlock { Text = "This sensitive file can be copied or shared outside LanteZo. Imported claims are not authenticated. Existing files are kept. Replacing an existing export is unavailable here; choose a new filename.", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            name, error
        } };
        DialogCloser closer = new();
        using var registration = cancellation.Register(() => closer.Close(false));
        // The title and button text depend on the export kind: no report gives an inventory
        // export, ComparisonBundle gives a bundle, and anything else gives a captured report. The
        // export button is available only while ExportNameProblem finds no problem with the
        // current text.
        return await dialogs.ShowCustomAsync(report is null ? "Export entire inventory" : report.ComparisonBundle ? "Export comparison bundle" : "Export captured report", body, [new DialogButton("Cancel", false, true, true), new DialogButton(report is null ? "Export new inventory" : report.ComparisonBundle ? "Export new comparison bundle" : "Export new report", true) { IsAvailable = () => ExportNameProblem(name.Text) is null }], name, closer: closer) is true ? name.Text : null;
    }
}

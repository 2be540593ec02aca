/*
 * Runs a preview request behind the window's progress dialog, then shows the result in a custom
 * dialog. The dialog holds a monospace read-only text box and two description lines. The same
 * closer is given to the request and to the dialog, so a lifetime cancellation can dismiss the
 * dialog through the request.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    /// <summary>
    /// Reads the first bytes of one captured file from its live source and shows them read-only.
    /// The read runs behind the progress dialog, which Cancel stops; the shown preview closes when
    /// the view's lifetime ends.
    /// </summary>
    internal async Task ShowPrimaryPreviewAsync(AnalysisIndexedAcquisition? runtime, SessionIdentity identity, ulong path,
        CancellationToken lifetime)
    {
        // A null runtime throws before any dialog opens.
        if (runtime is null) throw new InvalidOperationException("Preview requires a finished live local NTFS analysis.");
        var closer = new DialogCloser();
        var request = new PrimaryPreviewRequest(runtime, identity, path, closer);
        AnalysisPrimaryPreview? preview = await IndexedComparisonProgressAsync("Reading the file preview", request.ReadAsync, lifetime);
        // Nothing is shown when the read returned no preview, the window closed, or the lifetime
        // ended during the read.
        if (preview is null || _closed || lifetime.IsCancellationRequested) return;
        // The registration is disposed when the method returns, so Dismiss is hooked only while
        // the preview dialog is up.
        using var dismiss = lifetime.Register(request.Dismiss);
        var content = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 420,
            FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace"),
            Text = preview.Content,
        };
        AutomationProperties.SetName(content, "Preview content");
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(ReviewText(AnalysisNames.Display(preview.Item.RelativePath, 800, true) + " · " +
            AnalysisNames.Display(preview.Item.Root.Label, 120, false)));
        body.Children.Add(ReviewText($"{preview.Format} · first {preview.BytesShown:N0} bytes, read now from the live source. Nothing was changed."));
        body.Children.Add(content);
        await _dialogs.ShowCustomAsync("File preview", body, [new DialogButton("Close", true, true, true, false)], closer: closer);
    }
}

/*
 * Shows a bounded read of one live file in a resizable dialog. A cancellable read runs under a
 * progress step, a size summary is built, and the content goes into a read-only monospace box. If
 * the caller's lifetime is cancelled, the dialog is force-closed, and the box is emptied once it
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    internal delegate Task<AnalysisIndexedComparison> IndexedComparisonBuilder(
        AnalysisDatasetLease previous,
        AnalysisDatasetLease current,
        AnalysisMetric metric,
        IReadOnlyDictionary<string, string> structuralRoots,
        CancellationToken cancellation);

    private async Task ShowFilePreviewAsync(
        AnalysisIndexedAcquisition runtime,
        SessionIdentity identity,
        ulong path,
        CancellationToken lifetime)
    {
        // The linked source carries cancellation from the caller's lifetime into the read and the
        // open dialog, and is disposed when the method ends.
        using var previewCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        var preview = await IndexedComparisonProgressAsync(
            "Reading the selected file",
            token => runtime.PreviewPrimaryAsync(identity, path, token),
            previewCancellation.Token,
            "Reading a bounded preview from the reviewed live file. Cancel waits for the active read to finish.");
        // Checking after the read returns keeps a dialog from opening for a read that was
        // cancelled meanwhile.
        previewCancellation.Token.ThrowIfCancellationRequested();
        // A null result ends the method without opening a dialog.
        if (preview is null) return;
        // Example: for a 10,000-byte file with 4,096 bytes shown, this gives "First 4,096 of
        // 10,000 bytes · " plus the format. A whole-file read drops the "First … of" wording.
        var summary = preview.Item.Target.Bytes == 0
            ? "The reviewed file is empty."
            : preview.BytesShown == preview.Item.Target.Bytes
                ? $"{preview.BytesShown:N0} bytes shown · {preview.Format}"
                : $"First {preview.BytesShown:N0} of {preview.Item.Target.Bytes:N0} bytes · {preview.Format}";
        var text = new TextBox
        {
            Text = preview.Content,
            IsReadOnly = true,
            AcceptsReturn = true,
            MinHeight = 140,
            MaxHeight = 460,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = FontFamily.Parse("monospace"),
            IsVisible = preview.BytesShown != 0
        };
        AutomationProperties.SetName(text, "Live primary file preview");
        ScrollViewer.SetVerticalScrollBarVisibility(text, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = ExactDuplicatePath(preview.Item), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = summary, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(text);
        var closer = new DialogCloser();
        // If the token is already cancelled, Register runs ForceCancel at once, so the check below
        // still stops the dialog from opening.
        using var cancellationRegistration = previewCancellation.Token.Register(closer.ForceCancel);
        previewCancellation.Token.ThrowIfCancellationRequested();
        try
        {
            await _dialogs.ShowCustomAsync(
                "File preview",
                body,
                [new DialogButton("Close preview", false, true, true, false)],
                closer: closer,
                resizable: true,
                behavior: new DialogBehavior { SizeKey = "analysis.file-preview" });
        }
        finally
        {
            // This runs however the dialog ends, including by exception, so the preview text never
            // stays in the control.
            text.Text = string.Empty;
        }
    }
}

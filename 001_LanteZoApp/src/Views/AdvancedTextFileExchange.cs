/*
 * Adds a pair of import and export buttons to a panel, bound to a multi-line TextBox, plus a
 * hidden status line that appears with each outcome. Import opens a file picker and reads the
 * chosen local file as strict UTF-8 within an 8 MiB limit, stripping a leading byte-order mark. It
 * then replaces the draft text. Export opens a save picker and writes the box's text through a
 * platform-specific writer on Windows and Linux, or a temp-file-then-rename sequence elsewhere.
 * When a JobManager is supplied, an ownership handle is checked around each write step.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LanteZo.App.Services;
using LanteZo.Core.Jobs;

namespace LanteZo.App.Views;

internal static class AdvancedTextFileExchange
{
    /// <summary>
    /// No BOM is emitted, and invalid input throws instead of being replaced; the resulting encoder
    /// and decoder fallback exceptions derive from ArgumentException, which both click handlers
    /// catch.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes, applied both to the file read and to the encoded text
    /// written.
    /// </summary>
    internal const int MaxBytes = 8 * 1024 * 1024;

    internal static void AddTo(StackPanel panel, TextBox raw, string subject, JobManager? jobs = null)
    {
        var import = new Button { Content = $"Import {subject} text…" };
        var export = new Button { Content = $"Export {subject} text…" };
        var statusText = new TextBlock { Classes = { "small", "muted" }, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        // The status line stays invisible until the first message is shown, and each call
        // overwrites the previous message.
        void status(string message) { statusText.Text = message; statusText.IsVisible = true; }
        AutomationProperties.SetAutomationId(statusText, $"{subject} text file status");
        // The Polite live setting lets screen readers announce status changes without
        // interrupting.
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);
        import.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(import); if (top is null) return;
            try
            {
                var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = $"Import {subject} definitions from UTF-8 text",
                    AllowMultiple = false,
                    FileTypeFilter = [new FilePickerFileType("Text") { Patterns = ["*.txt"] }]
                });
                // This stops quietly when the picker was dismissed or when the button no longer
                // belongs to the same top-level window it started in.
                if (files.Count == 0 || TopLevel.GetTopLevel(import) != top) return;
                var path = files[0].TryGetLocalPath();
                // Only items backed by a local file path can be read; other storage items yield
                // null here.
                if (path is null) { status(Formatters.SafeName("Choose a local UTF-8 text file.")); return; }
                var text = await ReadUtf8Async(path);
                // The window is checked again after the asynchronous read, before the draft is
                // touched.
                if (TopLevel.GetTopLevel(import) != top) return;
                // The whole draft is replaced; nothing is applied until the user does so
                // separately.
                raw.Text = text;
                status(Formatters.SafeName($"Imported {subject} text into this draft. Review it before applying Settings.")); raw.Focus();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidDataException) { status($"Could not import the text: {Formatters.SafeName(exception.Message)}"); }
        };
        export.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(export); if (top is null) return;
            try
            {
                var result = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = $"Export {subject} definitions as UTF-8 text",
                    DefaultExtension = "txt",
                    SuggestedFileName = $"LanteZo-{subject}-rules.txt",
                    FileTypeChoices = [new FilePickerFileType("Text") { Patterns = ["*.txt"] }]
                });
                var path = result?.TryGetLocalPath();
                // A null result means the user cancelled and is left silent; a non-null result
                // without a local path gets a message.
                if (path is null) { if (result is not null) status("Choose a local text-file path."); return; }
                await WriteUtf8AtomicAsync(path, raw.Text ?? string.Empty, jobs: jobs); status(Formatters.SafeName($"Exported {subject} text."));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidDataException) { status(Formatters.SafeName($"Could not export the text: {exception.Message}")); }
        };
        panel.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { import, export } });
        panel.Children.Add(statusText);
    }

    internal static async Task<string> ReadUtf8Async(string path, CancellationToken cancellation = default)
    {
        // The reported length is checked first so that oversized files are rejected before any
        // reading.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (stream.Length > MaxBytes) throw new InvalidDataException("The file exceeds the 8 MiB file-exchange limit.");
        // The buffer is one byte larger than the limit, so a file that grew after the length check
        // fills it past MaxBytes and is rejected below.
        var bytes = new byte[MaxBytes + 1];
        var count = 0;
        while (count < bytes.Length)
        {
            var read = await stream.ReadAsync(bytes.AsMemory(count), cancellation);
            if (read == 0) break;
            count += read;
        }
        if (count > MaxBytes) throw new InvalidDataException("The file exceeds the 8 MiB file-exchange limit.");
        // This skips the three-byte UTF-8 BOM (EF BB BF) when present, so a BOM-prefixed file
        // decodes without a leading U+FEFF.
        var offset = count >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf ? 3 : 0;
        return Utf8.GetString(bytes, offset, count - offset);
    }

    internal static async Task WriteUtf8AtomicAsync(string path, string text, CancellationToken cancellation = default, JobManager? jobs = null)
    {
        // Encoding happens before anything else, so oversized text or text containing lone
        // surrogates fails without creating any file.
        var bytes = Utf8.GetBytes(text);
        if (bytes.Length > MaxBytes) throw new InvalidDataException("The text exceeds the 8 MiB file-exchange limit.");
        cancellation.ThrowIfCancellationRequested();
        // When a manager is given, the handle is held for the whole write, and Verify is called
        // before and after each step that touches the file.
        using var owner = jobs?.BeginDirectMutation();
        owner?.Verify();
        var target = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            // Windows receives the string itself, whereas Linux below receives the already encoded
            // bytes plus a Verify callback.
            await Task.Run(() => LanteZo.Platform.Windows.WindowsMetadataReportOutput.Save(target, text, () => { }, cancellation, null, null, false, true, true), cancellation);
            owner?.Verify();
            return;
        }
        if (OperatingSystem.IsLinux())
        {
            await Task.Run(() => LanteZo.Core.FileSystem.LinuxReviewedTextOutput.SaveNewBytes(
                target, bytes, () => owner?.Verify(), () => { }, cancellation, null), cancellation);
            owner?.Verify();
            return;
        }
        var parent = Path.GetDirectoryName(target)!;
        // The temp file sits in the target's own directory so the move stays on one volume; for
        // example, "rules.txt" becomes ".rules.txt.<32 hex digits>.tmp".
        var temp = Path.Combine(parent, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllBytesAsync(temp, bytes, cancellation);
            cancellation.ThrowIfCancellationRequested();
            owner?.Verify();
            // Overwrite is enabled, so an existing target is replaced; the finally block removes
            // the temp file if the write or move failed.
            File.Move(temp, target, true);
            owner?.Verify();
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

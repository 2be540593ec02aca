using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.Core.Content;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.App.Views;

/// <summary>
/// A read-only viewer of one content source, a page of the paged reader at a time, as text or as
/// a hex dump. It owns the reader (and through it the source) and disposes it when it closes.
/// With a picture browse context, it steps to the previous or next picture of the panel. A picture
/// file is decoded by the sandboxed picture helper and shown as a picture until Hex is checked.
/// </summary>
public sealed class ViewerWindow : Window
{
    private const int PageBytes = PagedReader.PageSize;
    private readonly AppServices _services;
    private readonly PagedReader _reader;
    private readonly string _deviceKey;
    private readonly Func<CancellationToken, Task<IContentSource>> _reopen;
    private readonly TextBox _page = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace"),
    };
    private readonly Image _picture = new() { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, IsVisible = false };
    private DecodedPicture? _decoded;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4) };
    private readonly Button _previousPage = new() { Content = "Previous page" };
    private readonly Button _nextPage = new() { Content = "Next page" };
    private readonly CheckBox _hex = new() { Content = "Hex" };
    private readonly Button _previousPicture = new() { Content = "Previous picture", IsVisible = false };
    private readonly Button _nextPicture = new() { Content = "Next picture", IsVisible = false };
    private readonly CancellationTokenSource _lifetime = new();
    private long _offset;
    private int _shown;
    private bool _firstShown;
    private PictureBrowseContext? _browse;
    // The encoding the first page suggests (a signature, UTF-16 by its zero bytes, UTF-8 or else Latin-1); every page is decoded with it.
    private EncodingGuess? _guess;
    // What Reload found, told with the next page shown (which may first have to be read again).
    private string _notice = "";

    internal ViewerWindow(AppServices services, IContentSource source, string name, bool hex, string deviceKey,
        PagedReader reader, Func<CancellationToken, Task<IContentSource>> reopen)
    {
        _services = services;
        _reader = reader;
        _reopen = reopen;
        _deviceKey = deviceKey;
        Title = name + " — Viewer";
        Width = 900;
        Height = 700;
        _hex.IsChecked = hex;
        _page.FontSize = ReadabilityPolicy.ContentSize(services.Settings.ContentFontSize);
        AutomationProperties.SetName(_page, "Content of " + name);
        AutomationProperties.SetName(_picture, "Picture " + name);
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        var reload = new Button { Content = "Reload" };
        var bar = new WrapPanel { ItemSpacing = 8, LineSpacing = 6, Margin = new Thickness(8) };
        foreach (var control in new Control[] { _previousPage, _nextPage, _hex, reload, _previousPicture, _nextPicture })
            bar.Children.Add(control);
        var layout = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        layout.Children.Add(bar);
        layout.Children.Add(_status);
        layout.Children.Add(new Panel { Children = { _page, _picture } });
        Content = layout;

        _previousPage.Click += (_, _) => Show(Math.Max(0, _offset - PageBytes));
        _nextPage.Click += (_, _) => Show(_offset + PageBytes);
        _hex.IsCheckedChanged += (_, _) => Show(_offset);
        reload.Click += async (_, _) => await ReloadAsync();
        _previousPicture.Click += (_, _) => _ = StepPictureAsync(-1);
        _nextPicture.Click += (_, _) => _ = StepPictureAsync(1);
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.PageDown: Show(_offset + PageBytes); break;
                case Key.PageUp: Show(Math.Max(0, _offset - PageBytes)); break;
                case Key.F3: _hex.IsChecked = !(_hex.IsChecked ?? false); break;
                default: return;
            }
            e.Handled = true;
        };
        // A page finished loading in the background: show it when it is the one waited for.
        _reader.PageLoaded += () => Dispatcher.UIThread.Post(() => { if (!_lifetime.IsCancellationRequested) Show(_offset); });
        Opened += (_, _) =>
        {
            Show(0);
            if (!hex && PictureBrowseContext.IsPictureName(name)) _ = ShowPictureAsync();
        };
        Closed += (_, _) =>
        {
            _lifetime.Cancel();
            _reader.Dispose();
            _lifetime.Dispose();
            _decoded?.Bitmap.Dispose();
        };
    }

    /// <summary>When the user asked for the viewer (Environment.TickCount64), so the first page can say how long it took.</summary>
    internal long AskedAt { get; init; }

    /// <summary>The panel's pictures, for stepping to the previous or next one; null for other files.</summary>
    internal PictureBrowseContext? BrowseContext
    {
        get => _browse;
        set
        {
            _browse = value;
            _previousPicture.IsVisible = _nextPicture.IsVisible = value is not null;
        }
    }

    /// <summary>
    /// Shows the page at an offset from the reader's cache; a page not loaded yet is loaded in the
    /// background and shown when PageLoaded reports it.
    /// </summary>
    private void Show(long offset)
    {
        long length = _reader.Length;
        if (length > 0 && offset >= length) offset = (length - 1) / PageBytes * PageBytes;
        _offset = offset;
        var buffer = new byte[(int)Math.Min(PageBytes, Math.Max(0, length - offset))];
        if (!_reader.TryRead(offset, buffer, out int read))
        {
            _status.Text = "Reading…";
            return;
        }
        _shown = read;
        // A decoded picture stands in for the text; Hex shows its bytes.
        _picture.IsVisible = _decoded is not null && _hex.IsChecked != true;
        _page.IsVisible = !_picture.IsVisible;
        var guess = _guess ??= TextDecoding.Detect(buffer.AsSpan(0, Math.Min(read, 4096)), length <= 4096);
        int skip = offset == 0 ? Math.Min(guess.PreambleLength, read) : 0, end = read;
        if (guess.Encoding.CodePage == 65001 && _hex.IsChecked != true && read > 0)
        {
            // A UTF-8 character cut by the page's end is shown whole by this page (reading on into the next), not by the next.
            if (offset > 0) while (skip < Math.Min(3, read) && (buffer[skip] & 0xC0) == 0x80) skip++;
            int lead = read - 1;
            while (lead > read - 4 && lead > skip && (buffer[lead] & 0xC0) == 0x80) lead--;
            int need = buffer[lead] >= 0xF0 ? 4 : buffer[lead] >= 0xE0 ? 3 : buffer[lead] >= 0xC0 ? 2 : 1;
            if (lead + need > read)
            {
                Array.Resize(ref buffer, lead + need);
                _reader.TryRead(offset + read, buffer.AsSpan(read), out int more);
                end = read + more;
            }
        }
        _page.Text = _hex.IsChecked == true ? HexDump(buffer.AsSpan(0, read), offset) : guess.Encoding.GetString(buffer, skip, end - skip);
        _previousPage.IsEnabled = offset > 0;
        _nextPage.IsEnabled = offset + read < length;
        string position = length == 0 ? "Empty file." : $"Bytes {offset + 1:N0}–{offset + read:N0} of {length:N0}.";
        if (_picture.IsVisible && _decoded is { } shown)
            position = $"{shown.Format} picture, {shown.Width:N0}×{shown.Height:N0} pixels"
                + (shown.Frames > 1 ? $", the first of {shown.Frames:N0} frames" : "")
                + (shown.Incomplete ? ", incomplete" : "") + $", {length:N0} bytes.";
        if (_reader.ReadError is { } error) position += " " + error;
        if (!_firstShown)
        {
            _firstShown = true;
            position += $" Opened in {Math.Max(0, Environment.TickCount64 - AskedAt):N0} ms.";
        }
        _status.Text = _notice + position;
        _notice = "";
    }

    /// <summary>
    /// Reads the whole file on its I/O pool, has the picture helper decode it and shows it; a
    /// picture that cannot be decoded keeps its bytes shown and says why.
    /// </summary>
    private async Task ShowPictureAsync()
    {
        try
        {
            var bytes = await _services.Io.Run(_deviceKey, IoPriority.UserActive, ct =>
            {
                byte[]? all = null;
                _reader.WithSource(source =>
                {
                    if (source.Length > PictureDecoder.InputLimit)
                        throw new IOException($"The file is too large to decode as a picture ({source.Length:N0} bytes).");
                    all = new byte[source.Length];
                    int done = 0, read;
                    while (done < all.Length && (read = source.Read(done, all.AsSpan(done))) > 0)
                        done += read;
                    if (done < all.Length) Array.Resize(ref all, done);
                });
                return all!;
            }, _lifetime.Token);
            var picture = await PictureDecoder.DecodeAsync(bytes, _lifetime.Token);
            if (_lifetime.IsCancellationRequested)
            {
                picture.Bitmap.Dispose();
                return;
            }
            _decoded = picture;
            _picture.Source = picture.Bitmap;
            Show(_offset);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException
            or InvalidOperationException or PlatformNotSupportedException or System.ComponentModel.Win32Exception)
        {
            if (!_lifetime.IsCancellationRequested)
                _status.Text = "The picture could not be decoded: " + error.Message + " Its bytes are shown.";
        }
    }

    /// <summary>Sixteen bytes a line: the offset, the bytes in hex and their printable ASCII.</summary>
    private static string HexDump(ReadOnlySpan<byte> bytes, long start)
    {
        var text = new StringBuilder(bytes.Length * 5);
        for (int line = 0; line < bytes.Length; line += 16)
        {
            var row = bytes.Slice(line, Math.Min(16, bytes.Length - line));
            text.Append((start + line).ToString("X10")).Append("  ");
            for (int index = 0; index < 16; index++)
                text.Append(index < row.Length ? row[index].ToString("X2") + " " : "   ");
            text.Append(' ');
            foreach (byte value in row) text.Append(value is >= 0x20 and < 0x7F ? (char)value : '.');
            text.Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// Drops the cached pages when the source changed and shows the page again. A source that can
    /// no longer be read is opened anew only to tell whether it is still there.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            bool changed = await Task.Run(_reader.Refresh, _lifetime.Token);
            if (!changed && _reader.ReadError is not null)
            {
                using var reopened = await _reopen(_lifetime.Token);
                _status.Text = $"The item can be read again ({reopened.Length:N0} bytes). Close and open it to view its current content.";
                return;
            }
            _notice = changed ? "The content changed and was read again. " : "The content is unchanged. ";
            Show(_offset);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            _status.Text = "The content could not be read again: " + error.Message;
        }
    }

    /// <summary>Opens the previous or next picture of the panel in a new viewer and closes this one.</summary>
    private async Task StepPictureAsync(int direction)
    {
        if (_browse is null) return;
        if (_browse.Step(direction, out string reason) is not { } next)
        {
            _status.Text = reason;
            return;
        }
        if (next.FileSystemPath is not { } path)
        {
            _status.Text = "Only pictures in local folders can be stepped through.";
            return;
        }
        if (await ViewerLauncher.TryOpenPath(_services, path, browse: _browse)) Close();
        else _status.Text = "The next picture could not be opened.";
    }
}

using System.Buffers;
using System.IO;
using Avalonia.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Content;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using ResourceProvider = LanteZo.Core.Resources.ResourceProvider;

namespace LanteZo.App.Views;

/// <summary>
/// Opens a content source in a read-only viewer window. Owns the source for the viewer's lifetime:
/// creates the <see cref="PagedReader"/> the viewer reads pages through (reads on the source's I/O pool).
/// </summary>
public static class ViewerLauncher
{
    public static Task Open(AppServices services, ItemRef item, IContentSource source, bool hex) =>
        OpenCore(services, item, source, hex, null, Environment.TickCount64);

    /// <summary>
    /// Like <see cref="Open"/> with directory browsing: when <paramref name="tab"/> is given and the
    /// item is a picture file, the viewer gets a <see cref="PictureBrowseContext"/> for it.
    /// </summary>
    public static Task OpenWithBrowsing(
        AppServices services, ItemRef item, IContentSource source, bool hex, TabViewModel? tab, long? askedAt = null) =>
        OpenCore(services, item, source, hex, tab, askedAt ?? Environment.TickCount64);
    /// <summary>
    /// Until Show succeeds, this method owns the window, the reader (or the source, before the
    /// reader exists) and the read lease, and the finally releases whichever exist. After Show,
    /// closing the window releases them.
    /// </summary>
    private static async Task OpenCore(
        AppServices services, ItemRef item, IContentSource source, bool hex, TabViewModel? tab, long askedAt, PictureBrowseContext? browse = null)
    {
        ProviderReadLease? readLease = null;
        PagedReader? reader = null;
        ViewerWindow? window = null;
        var transferred = false;
        try
        {
        // Held on the item's parent for the viewer's lifetime and released when the window closes.
        readLease = ProviderReadLease.Capture(services.Providers, [item.Parent]);
        // Without a file-system path, the name is the parent's display text with trailing
        // separators dropped, plus the item name: "arc.zip/" and "a.txt" give "arc.zip/a.txt".
        var name = item.FileSystemPath ?? services.Providers.Display(item.Parent).TrimEnd('\\', '/') + "/" + item.Name;
        // The reader's reads serialize on the source's I/O device pool (a provider can declare its read pool).
        var deviceKey = services.Providers.For(item.Parent).GetDeviceKey(item.Parent);
        reader = await services.Io.Run(deviceKey, IoPriority.UserActive,
            _ => new PagedReader(source, services.Io, deviceKey));
        // `reader` now owns the source; every pre-Show failure must close it (independent paths below do —
        // the window close covers the post-Show tail).
        if (services.Io.IsStopped)
            throw new OperationCanceledException("Viewer admission stopped.");
        var provider = services.Providers.For(item.Parent);
        window = new ViewerWindow(services, source, name, hex, deviceKey, reader,
            ct => ReopenProviderAsync(services, provider, item, deviceKey, ct))
        {
            AskedAt = askedAt,
        };
        // This copy is needed because readLease is cleared after Show. The handler captures the
        // variable, so without the copy it would see null and never release the lease.
        var keptReadLease = readLease;
        window.Closed += (_, _) => keptReadLease?.Dispose();
        if (browse is not null)
            window.BrowseContext = browse;
        else if (tab is not null && item.Kind == EntryKind.File && PictureBrowseContext.IsPictureName(item.Name))
            window.BrowseContext = new PictureBrowseContext(tab, item);
        window.Show();
        // From here the window owns the reader, source and lease. Clearing readLease keeps the
        // finally from releasing a lease the window still uses.
        transferred = true;
        readLease = null;
        }
        finally
        {
            try
            {
                if (!transferred)
                {
                    // The reader owns the source, so only one of the two is disposed.
                    window?.Close();
                    if (reader is not null)
                        reader.Dispose();
                    else
                        source.Dispose();
                }
            }
            finally
            {
                // The inner finally releases the lease even when closing the window or disposing
                // throws.
                readLease?.Dispose();
            }
        }
    }

    private static Task<IContentSource> ReopenProviderAsync(
        AppServices services, ResourceProvider provider, ItemRef item, string deviceKey,
        CancellationToken ct) => ReopenSourceAsync(
        services, deviceKey, () => ArchiveReadOperation.OpenContent(
            provider, item, new ArchiveReadOperation(ct, 1048576), null, out _), ct);

    /// <summary>
    /// Runs open on the device's I/O pool and returns the source. A cancel ends the wait at once,
    /// and a source that arrives when nobody can take it is disposed.
    /// </summary>
    internal static async Task<IContentSource> ReopenSourceAsync(
        AppServices services, string deviceKey, Func<IContentSource> open, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Continuations run off the I/O worker that completes the result, so the awaiting code
        // never runs on the pool's thread.
        var result = new TaskCompletionSource<IContentSource>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = ct.Register(() => result.TrySetCanceled(ct));
        try
        {
            _ = services.Io.Run(deviceKey, IoPriority.UserActive, token =>
            {
                IContentSource? source = null;
                try
                {
                    source = open();
                    // This fails when the wait was already canceled. The source then has no owner
                    // and is disposed here.
                    if (!result.TrySetResult(source))
                        try { source?.Dispose(); } catch (Exception) { }
                }
                catch (Exception e)
                {
                    if (!result.TrySetException(e))
                        try { source?.Dispose(); } catch (Exception) { }
                }
            }).ContinueWith(task =>
            {
                // Covers the queued job being canceled or faulting without running the delegate,
                // which catches its own exceptions. Without this, only the token could end the
                // await.
                if (task.IsCanceled)
                    result.TrySetCanceled();
                else if (task.IsFaulted)
                    result.TrySetException(task.Exception!.InnerException ?? task.Exception);
            }, TaskScheduler.Default);

            var opened = await result.Task;
            // The token can fire after the result was set. The opened source is then disposed
            // rather than returned.
            if (ct.IsCancellationRequested)
            {
                try { opened?.Dispose(); }
                catch (Exception) { }
                ct.ThrowIfCancellationRequested();
            }
            return opened;
        }
        finally
        {
            registration.Dispose();
        }
    }

    /// <summary>Opens a file on disk read-only in the viewer.</summary>
    public static async Task OpenPath(AppServices services, string path) =>
        await TryOpenPath(services, path);

    /// <summary>
    /// Opens a file on disk read-only in the viewer, reporting an unreadable path.
    /// </summary>
    /// <param name="path">The path to open.</param>
    /// <returns>True when the viewer opened; otherwise false.</returns>
    /// <param name="browse">The picture browsing the viewer that steps here hands on, if any.</param>
    internal static async Task<bool> TryOpenPath(AppServices services, string path, long? askedAt = null, PictureBrowseContext? browse = null)
    {
        var asked = askedAt ?? Environment.TickCount64;
        try
        {
            var item = ItemRef.ForFileSystemPath(path, EntryKind.File);
            // Open on the file's I/O pool — avoids the open-time stat hitch on a slow/network share.
            var deviceKey = services.Providers.For(item.Parent).GetDeviceKey(item.Parent);
            var source = await services.Io.Run(deviceKey, IoPriority.UserActive, _ => new FileContentSource(path));
            // On failure OpenCore has already disposed the source, so nothing is released here.
            await OpenCore(services, item, source, false, null, asked, browse);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Only these failures return false; any other exception propagates.
            return false;
        }
    }
}

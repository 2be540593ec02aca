using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

/// <summary>
/// Exports a panel selection as a drag: a native shell file drag on Windows, Avalonia storage
/// items elsewhere. Items that are not already local files or folders are staged into a private
/// temp directory first, and the staging is discarded when the prepared drag is disposed.
/// </summary>
internal static class DragExport
{
    // Upper bound on the number of items one drag exports.
    internal const int MaxItems = 5000;

    /// <summary>Marks a drag as started by this application.</summary>
    internal static readonly DataFormat<byte[]> OwnedDragFormat = OperatingSystem.IsWindows()
        ? DataFormat.CreateBytesPlatformFormat("lantezo-owned-drag-v1")
        : DataFormat.CreateBytesApplicationFormat("lantezo-owned-drag-v1");

    /// <summary>
    /// Starts the drag: the native shell drag when the window has a Win32 handle, otherwise an
    /// Avalonia drag of the storage items.
    /// </summary>
    internal static Task<DragDropEffects> StartAsync(Window window, PointerPressedEventArgs press,
        IReadOnlyList<IStorageItem> items, byte[]? token = null)
    {
        const DragDropEffects allowed = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;
        // The native drag is used only on Windows with a non-zero HWND and at least one item. An
        // empty list always goes through Avalonia.
        if (OperatingSystem.IsWindows() && items.Count > 0
            && window.TryGetPlatformHandle() is { HandleDescriptor: "HWND" } handle && handle.Handle != 0)
        {
            // The shell drag needs real paths. One item without a path aborts the whole drag
            // rather than being dropped from it.
            string[] paths = items
                .Select(item => item.TryGetLocalPath()
                    ?? throw new InvalidOperationException("A dragged item has no local file path."))
                .ToArray();
            return Task.FromResult(WindowsFileDrag.Start(press, paths, token, allowed));
        }

        var transfer = new DataTransfer();
        if (token != null)
            transfer.Add(DataTransferItem.Create(OwnedDragFormat, token));
        foreach (IStorageItem item in items)
            transfer.Add(DataTransferItem.CreateFile(item));
        return DragDrop.DoDragDropAsync(press, transfer, allowed);
    }

    /// <summary>
    /// Converts the selection into storage items, staging non-local items first. Returns either
    /// the prepared drag or the reason nothing can be dragged.
    /// </summary>
    internal static async Task<(Prepared? Prepared, string? Refusal)> PrepareAsync(
        IReadOnlyList<ItemRef> selection, ProviderRegistry providers,
        IFileSystemOperations fileOperations, string? tempRoot,
        Func<string, bool, Task<IStorageItem?>> convert,
        CancellationToken cancellationToken, JobManager? jobs = null)
    {
        int count = selection.Count;
        // An empty selection yields neither a drag nor a refusal, so there is nothing to report.
        if (count == 0) return (null, null);

        // The selection is refused outright rather than truncated, so part of it is never dragged
        // silently.
        if (count > MaxItems)
        {
            return (null, Refuse(count,
                $"At most {MaxItems:N0} items can be dragged at once. Copy or move the complete selection with F5 or F6."));
        }

        // A mixed selection cannot be dragged: local paths cannot stand in for virtual items.
        int local = selection.Count(item => item.FileSystemPath != null);
        if (local > 0 && local < count)
        {
            return (null, Refuse(count,
                $"The selection has {local:N0} local and {count - local:N0} non-file-system items. " +
                "Copy or extract the complete selection to a folder with F5 first."));
        }

        IReadOnlyList<string>? staged = null;
        bool stagingRetained = false;

        // This reads stagingRetained when called. The leftover-staging sentence is added only
        // after a discard has failed.
        string Note(string reason) => stagingRetained
            ? reason + " Private staging remains for the next owned stale-temp sweep."
            : reason;

        IReadOnlyList<string> paths;
        if (local == 0)
        {
            (IReadOnlyList<string>? Paths, string? DeclineReason) staging;
            try
            {
                // Staging runs off the UI thread. The lease is verified before and after staging,
                // and an exception from either check becomes a refusal below.
                staging = await Task.Run(() =>
                {
                    using AccountMutationCoordinator.Lease? lease = jobs?.BeginDirectMutation();
                    lease?.Verify();
                    var result = DragStaging.Stage(selection, providers, fileOperations, tempRoot,
                        cancellationToken);
                    lease?.Verify();
                    return result;
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates unchanged instead of being reported as a staging
                // failure.
                throw;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                return (null, Refuse(count,
                    "The selected items could not be staged: " +
                    Formatters.SafeName(ErrorText.Describe(error)) + " Copy them with F5 first."));
            }

            // Staging may finish despite cancellation. Its copies are discarded, and if they
            // cannot be removed the cancellation surfaces as an IOException that mentions the
            // leftover staging.
            if (cancellationToken.IsCancellationRequested)
            {
                if (staging.Paths != null)
                    stagingRetained = !DiscardStaged(staging.Paths, tempRoot, jobs);
                if (stagingRetained)
                    throw new IOException(Note("Drag preparation was canceled."));
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (staging.Paths == null)
            {
                return (null, Refuse(count,
                    staging.DeclineReason ?? "The selected items cannot be staged. Copy them with F5 first."));
            }

            // Paths are matched to the selection by index, so a partial result is discarded and
            // refused rather than misaligning items.
            if (staging.Paths.Count != count)
            {
                stagingRetained = !DiscardStaged(staging.Paths, tempRoot, jobs);
                return (null, Refuse(count,
                    Note("Staging returned an incomplete selection. Copy all items with F5 first.")));
            }

            staged = staging.Paths;
            paths = staged;
        }
        else
        {
            paths = selection.Select(item => item.FileSystemPath!).ToArray();
        }

        var items = new List<IStorageItem>(count);
        IStorageItem? currentStorage = null;

        // Disposes every converted item and discards the staging.
        void ReleaseAll()
        {
            if (currentStorage != null) DisposeStorage(currentStorage);
            foreach (IStorageItem item in items) DisposeStorage(item);
            if (staged != null) stagingRetained = !DiscardStaged(staged, tempRoot, jobs);
        }

        try
        {
            for (int index = 0; index < paths.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Staged copies are always converted as files. Only a local selection uses the
                // item's container flag.
                bool folder = staged == null && selection[index].IsContainer;
                currentStorage = await convert(paths[index], folder);
                // Each converted item must be of the requested kind and resolve to the same
                // normalized path, so the drop receives exactly what was selected.
                if (currentStorage == null
                    || folder && currentStorage is not IStorageFolder
                    || !folder && currentStorage is not IStorageFile
                    || currentStorage.TryGetLocalPath() is not { } exported
                    || !string.Equals(PathUtil.NormalizeForCompare(exported),
                        PathUtil.NormalizeForCompare(paths[index]),
                        PathUtil.SafetyComparison))
                {
                    ReleaseAll();
                    return (null, Refuse(count, Note(
                        $"The storage provider could not expose “{Formatters.SafeName(paths[index])}” " +
                        "at its requested path. Copy or extract the complete selection with F5 first.")));
                }

                items.Add(currentStorage);
                // Cleared after adding so that ReleaseAll cannot dispose this item both as the
                // current item and from the list.
                currentStorage = null;
            }

            // From here on, Prepared owns the items and the staging, and its Dispose or Handoff
            // decides the cleanup.
            return (new Prepared(paths, items, staged, tempRoot, jobs), null);
        }
        catch (OperationCanceledException)
        {
            ReleaseAll();
            if (stagingRetained)
                throw new IOException(Note("Drag preparation was canceled."));
            throw;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any other failure releases everything and becomes a refusal. OutOfMemoryException
            // propagates without cleanup.
            ReleaseAll();
            return (null, Refuse(count, Note(
                "The storage provider could not prepare every item: " +
                Formatters.SafeName(ErrorText.Describe(error)) + " Copy or extract them with F5 first.")));
        }
    }

    /// <summary>The wording that tells the user what to do instead of silently dragging less.</summary>
    private static string Refuse(int count, string reason) =>
        $"No items were dragged from the {count:N0} selected. {reason}";

    /// <summary>
    /// Deletes staged copies; returns whether they are gone.
    /// </summary>
    private static bool DiscardStaged(IReadOnlyList<string> paths, string? tempRoot, JobManager? jobs)
    {
        try
        {
            using AccountMutationCoordinator.Lease? lease = jobs?.BeginDirectMutation();
            lease?.Verify();
            DragStaging.Discard(paths, tempRoot);
            lease?.Verify();
            // Success is judged only by whether the parent folder of the first path is gone. An
            // empty list counts as discarded.
            return paths.Count == 0 || !Directory.Exists(Path.GetDirectoryName(paths[0]));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or ObjectDisposedException)
        {
            return false;
        }
    }

    private static void DisposeStorage(IStorageItem? item)
    {
        try
        {
            item?.Dispose();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// A prepared drag: the exported paths and their storage items. Disposing it releases the
    /// items and discards any staging unless ownership was handed off.
    /// </summary>
    internal sealed class Prepared(IReadOnlyList<string> paths, IReadOnlyList<IStorageItem> items,
        IReadOnlyList<string>? staged, string? tempRoot, JobManager? jobs) : IDisposable
    {
        private bool _handedOff;
        private bool _disposed;

        internal IReadOnlyList<string> Paths { get; } = paths;

        internal IReadOnlyList<IStorageItem> Items { get; } = items;

        internal bool IsStaged => staged != null;

        /// <summary>Whether the staging could not be removed on dispose.</summary>
        internal bool CleanupDeferred { get; private set; }

        internal void Handoff() => _handedOff = true;

        public void Dispose()
        {
            // Dispose acts at most once, so items are never disposed twice.
            if (_disposed) return;
            _disposed = true;
            // After Handoff, whoever received the drag owns the items and the staging, so nothing
            // is released here.
            if (_handedOff) return;

            foreach (IStorageItem item in Items)
                DisposeStorage(item);
            if (staged != null)
                CleanupDeferred = !DiscardStaged(staged, tempRoot, jobs);
        }
    }
}

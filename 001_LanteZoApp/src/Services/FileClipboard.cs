/*
 * Publishes file selections to the clipboard and reads them back as item references for Paste,
 * rejecting reads that overlap a change. Copy or Cut calls BeginWrite, then PublishAsync with the
 * returned revision, then EndWrite. A write revision counter makes superseded publishes give up,
 * and a pending flag blocks reads during a write. ReadAsync collects files through Avalonia, or
 * else through the native file-drop list or staged copies of virtual items, and returns a Snapshot
 * that IsCurrentAsync can recheck later against revision, in-process owner and Windows sequence.
 * For cut publications owned by this instance, TryBeginMove, SubmissionFailed and CompleteMove
 * move MoveState along so that only one move runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using System.Linq;

namespace LanteZo.App.Services;

/// <summary>
/// Coordinates file clipboard publication and reading. When Avalonia cannot
/// resolve every advertised file, the native CF_HDROP list is used instead.
/// </summary>
internal sealed class FileClipboard
{
    /// <summary>
    /// Only Available lets a cut be pasted; in the other three states ReadAsync refuses the
    /// publication with the message from MoveUnavailableReason.
    /// </summary>
    internal enum MoveState
    {
        Available,
        Running,
        Completed,
        ReviewRequired
    }

    /// <summary>
    /// Holds what this instance last put on the clipboard, so that ReadAsync can recognise its own
    /// content and compare the paths it reads back.
    /// </summary>
    internal sealed class Publication(
        IAsyncDataTransfer transfer, IReadOnlyList<string> paths, bool cut)
    {
        public IAsyncDataTransfer Transfer { get; } = transfer;
        /// <summary>
        /// Paths are made absolute and lose any trailing separator, so "C:\a\dir\" and "C:\a\dir"
        /// count as one entry; duplicates collapse, so Count can be smaller than the input list.
        /// </summary>
        public HashSet<string> Paths { get; } = paths.Select(NormalizePath).ToHashSet(StringComparer.Ordinal);
        public bool Cut { get; } = cut;
        public MoveState State { get; set; }
        /// <summary>
        /// Set by CompleteMove and shown in the ReviewRequired message.
        /// </summary>
        public int CompletedRoots { get; set; }
    }

    /// <summary>
    /// WindowsSequence is null when no native sequence check applies. Staging holds temporary
    /// copies; ReadAsync disposes them if it fails, and otherwise the snapshot carries them to the
    /// caller.
    /// </summary>
    internal sealed record Snapshot(
        IReadOnlyList<ItemRef> Files,
        string? Text,
        IAsyncDataTransfer Owner,
        Publication? Publication,
        long WriteRevision,
        uint? WindowsSequence,
        ClipboardVirtualStaging.Prepared? Staging = null);

    /// <summary>
    /// Thrown when the clipboard no longer matches what was read, so the user is told to paste
    /// again.
    /// </summary>
    internal sealed class ChangedException()
        : InvalidOperationException(
            "The clipboard changed while Paste was reading it. Paste again to use its current contents.");

    /// <summary>
    /// The three readers can be injected; otherwise they come from WindowsClipboardFileDrop.
    /// </summary>
    readonly Func<int, IReadOnlyList<string>?> _readWindowsFileDrop;
    readonly Func<IReadOnlyList<WindowsClipboardFileDrop.VirtualDescriptor>?> _readVirtualDescriptors;
    readonly Func<uint> _clipboardSequence;
    /// <summary>
    /// Rises once per BeginWrite; any publish or snapshot that carries an older value is stale.
    /// </summary>
    long _writeRevision;
    bool _writePending;
    Publication? _publication;
    /// <summary>
    /// Lets only one PublishAsync run its SetDataAsync and ownership check at a time.
    /// </summary>
    readonly SemaphoreSlim _writes = new(1, 1);

    internal FileClipboard(
        Func<int, IReadOnlyList<string>?>? readWindowsFileDrop = null,
        Func<uint>? clipboardSequence = null,
        Func<IReadOnlyList<WindowsClipboardFileDrop.VirtualDescriptor>?>? readVirtualDescriptors = null)
    {
        _readWindowsFileDrop = readWindowsFileDrop ?? WindowsClipboardFileDrop.TryRead;
        _clipboardSequence = clipboardSequence ?? WindowsClipboardFileDrop.Sequence;
        // The real descriptor reader is used only when both other readers are defaults; if either
        // is injected, descriptors come back null.
        _readVirtualDescriptors = readVirtualDescriptors
            ?? (readWindowsFileDrop is null && clipboardSequence is null
                ? WindowsClipboardFileDrop.TryReadVirtualDescriptors
                : () => null);
    }

    /// <summary>
    /// Marks a write as pending before the data is ready, so ReadAsync refuses until EndWrite; e.g.
    /// a revision of 4 becomes 5.
    /// </summary>
    public long BeginWrite()
    {
        _writePending = true;
        return ++_writeRevision;
    }

    public bool IsLatestWrite(long revision) => revision == _writeRevision;

    /// <summary>
    /// Only the newest revision clears the flag: if revisions 5 and 6 have begun, EndWrite(5)
    /// leaves it set until EndWrite(6).
    /// </summary>
    public void EndWrite(long revision)
    {
        if (IsLatestWrite(revision)) _writePending = false;
    }

    /// <summary>
    /// Returns null when a newer write has superseded this one, and false when a cut could not be
    /// confirmed as owned; in that case the publication is still recorded, but with Cut off.
    /// </summary>
    public async Task<bool?> PublishAsync(
        IClipboard clipboard, long revision,
        IReadOnlyList<IStorageItem> files, IReadOnlyList<string> paths, bool cut)
    {
        await _writes.WaitAsync();
        try
        {
            // The revision is checked again after each await, because BeginWrite can run while
            // this method waits.
            if (!IsLatestWrite(revision)) return null;
            DataTransfer transfer = new();
            foreach (IStorageItem file in files)
                transfer.Add(DataTransferItem.CreateFile(file));
            await clipboard.SetDataAsync(transfer);
            if (!IsLatestWrite(revision)) return null;
            // The owner is null on platforms without in-process data, so a cut there is never
            // owned.
            bool owned = await CurrentOwnerAsync(clipboard) == transfer;
            if (!IsLatestWrite(revision)) return null;
            _publication = new Publication(transfer, paths, cut && owned);
            // A copy reports success whether or not ownership was confirmed.
            return !cut || owned;
        }
        finally { _writes.Release(); }
    }

    public async Task<Snapshot> ReadAsync(
        IClipboard clipboard, string? tempRoot = null, JobManager? jobs = null)
    {
        if (_writePending)
            throw new InvalidOperationException(
                "Copy or Cut is still preparing the clipboard. Paste again when it finishes.");

        // Revision and sequence are taken before any reading so that the final IsCurrentAsync
        // catches changes made during the read; a sequence of 0 means no native sequence is
        // available.
        long revision = _writeRevision;
        uint windowsSequence = _clipboardSequence();
        Publication? publication = _publication;
        IAsyncDataTransfer? owner = await CurrentOwnerAsync(clipboard);
        // Another owner means someone else replaced the clipboard; the field is cleared only if it
        // still holds this same publication.
        if (publication is not null && owner != publication.Transfer)
        {
            if (_publication == publication) _publication = null;
            publication = null;
        }
        // The clipboard is still checked first, so a stale read reports ChangedException rather
        // than the move message.
        if (publication is { Cut: true, State: not MoveState.Available })
        {
            Snapshot transient = new([], null, owner!, publication, revision,
                windowsSequence == 0 ? null : windowsSequence);
            if (!await IsCurrentAsync(clipboard, transient)) throw new ChangedException();
            throw new InvalidOperationException(MoveUnavailableReason(publication));
        }
        List<ItemRef> items = [];
        List<string> resolvedPaths = [];
        ClipboardVirtualStaging.Prepared? staging = null;
        // Virtual descriptors are read only for foreign content when a native sequence exists.
        IReadOnlyList<WindowsClipboardFileDrop.VirtualDescriptor>? virtualDescriptors = publication is null && windowsSequence != 0
            ? _readVirtualDescriptors()
            : null;
        string? text = null;
        try
        {
            int advertisedFiles;
            int resolvedFiles;
            bool useWindowsDrop;
            using (IAsyncDataTransfer? data = await clipboard.TryGetDataAsync())
            {
                IStorageItem[]? files = data is null ? null : await data.TryGetFilesAsync();
                advertisedFiles = data?.GetItems(DataFormat.File).Count() ?? 0;
                resolvedFiles = files?.Length ?? 0;
                // A count mismatch, e.g. 3 advertised and 2 resolved, switches to the native
                // file-drop list.
                useWindowsDrop = data is not null && advertisedFiles != resolvedFiles;
                if (files is { Length: > 0 })
                {
                    // True if any file lacks a fully qualified local path.
                    if (files.Any(file => file.TryGetLocalPath() is not { } path
                        || !Path.IsPathFullyQualified(path)))
                    {
                        try
                        {
                            // Staging happens only when every file is pathless, the counts match,
                            // the content is foreign and a temp root and descriptors exist; mixed
                            // selections are rejected.
                            if (publication is not null
                                || files.Any(file => file.TryGetLocalPath() is { } path
                                    && Path.IsPathFullyQualified(path))
                                || advertisedFiles != files.Length
                                || tempRoot is null
                                || virtualDescriptors is null)
                                throw new InvalidOperationException(
                                    "The clipboard includes an item without a local file-system path. " +
                                    "No items were pasted; copy the complete selection to a folder first.");
                            staging = await ClipboardVirtualStaging.StageAsync(
                                files, virtualDescriptors!, tempRoot!, jobs);
                            foreach (string path in staging.Paths)
                                items.Add(ItemRef.ForFileSystemPath(path,
                                    Directory.Exists(path) ? EntryKind.Directory : EntryKind.File));
                            // The staged copies replace the native file drop.
                            useWindowsDrop = false;
                        }
                        finally
                        {
                            // Files are disposed only in this staging branch.
                            foreach (IStorageItem file in files) file.Dispose();
                        }
                    }
                    else foreach (IStorageItem file in files)
                    {
                        // Not null, because the check above found a fully qualified path for every
                        // file.
                        string filePath = file.TryGetLocalPath()!;
                        resolvedPaths.Add(filePath);
                        // When the native list is used, these paths are kept only to cross-check
                        // it.
                        if (!useWindowsDrop)
                            items.Add(ItemRef.ForFileSystemPath(
                                filePath, file is IStorageFolder ? EntryKind.Directory : EntryKind.File));
                    }
                }
                // Text is only a final fallback when the clipboard has no paths.
                if (!useWindowsDrop && items.Count == 0 && data is not null)
                    text = await data.TryGetTextAsync();
            }
            // Virtual contents without filesystem paths are rebuilt only
            // when every advertised item is a folder.
            if (!useWindowsDrop && items.Count == 0 && publication is null
                && windowsSequence != 0 && virtualDescriptors is { Count: > 0 }
                && virtualDescriptors.All(descriptor => descriptor.IsDirectory))
            {
                // Staging all-folder virtual content needs a temp root, so without one the read
                // fails.
                if (tempRoot is null)
                    throw new InvalidOperationException(
                        "The clipboard's virtual-folder selection could not be prepared. Nothing was pasted.");
                staging = await ClipboardVirtualStaging.StageAsync(
                    [], virtualDescriptors, tempRoot, jobs);
                foreach (string path in staging.Paths)
                    items.Add(ItemRef.ForFileSystemPath(path, EntryKind.Directory));
                // Clears any text fallback so the snapshot carries the staged folders instead.
                text = null;
            }
            IReadOnlyList<string>? windowsPaths = null;
            if (useWindowsDrop)
            {
                // The native list is read only for foreign content with a sequence and at least
                // one advertised file.
                if (publication is null && windowsSequence != 0 && advertisedFiles > 0)
                    windowsPaths = _readWindowsFileDrop(advertisedFiles);
                // The native list is accepted if its count equals the advertised count, or is one
                // short while matching the resolved count (advertised 3, resolved 2, native 2
                // passes; native 1 fails), and it must contain every path Avalonia resolved.
                if (windowsPaths is not { Count: > 0 }
                    || (windowsPaths.Count != advertisedFiles
                        && (windowsPaths.Count + 1 != advertisedFiles || resolvedFiles != windowsPaths.Count))
                    || !resolvedPaths.All(path => windowsPaths.Contains(
                        path, StringComparer.Ordinal)))
                {
                    AppLog.Warn($"Clipboard file conversion incomplete: advertised={advertisedFiles}, " +
                        $"resolved={resolvedFiles}, native={windowsPaths?.Count ?? -1}, " +
                        $"owned={publication is not null}, nativeSequenceAvailable={windowsSequence != 0}.");
                    throw new InvalidOperationException(
                        "Some clipboard files could not be read. Nothing was pasted; copy the complete selection again.");
                }
                // A native sequence that moved during the read means the list may belong to newer
                // content.
                if (_clipboardSequence() != windowsSequence) throw new ChangedException();
            }
            if (windowsPaths is not null)
            {
                foreach (string path in windowsPaths)
                {
                    // Each native path must be fully qualified, or nothing is pasted.
                    if (!Path.IsPathFullyQualified(path))
                        throw new InvalidOperationException(
                            "The clipboard includes an item without a local file-system path. " +
                            "No items were pasted; copy the complete selection to a folder first.");
                    items.Add(ItemRef.ForFileSystemPath(path,
                        Directory.Exists(path) ? EntryKind.Directory : EntryKind.File));
                }
            }
            // The sequence is recorded only for foreign content that produced items, so later
            // checks skip it otherwise.
            Snapshot snapshot = new([.. items], text, owner!, publication,
                revision, windowsSequence != 0 && items.Count > 0 && publication is null
                    ? windowsSequence : null, staging);
            if (!await IsCurrentAsync(clipboard, snapshot)) throw new ChangedException();
            // An own publication must yield exactly the published paths.
            if (publication is not null && (items.Count != publication.Paths.Count
                || !publication.Paths.SetEquals(items.Select(i => NormalizePath(i.FileSystemPath!)))))
                throw new ChangedException();
            return snapshot;
        }
        catch { staging?.Dispose(); throw; }
    }

    /// <summary>
    /// The revision is checked before and after the owner await, because a write can begin while it
    /// waits.
    /// </summary>
    public async Task<bool> IsCurrentAsync(IClipboard clipboard, Snapshot snapshot)
    {
        if (_writePending || snapshot.WriteRevision != _writeRevision) return false;
        IAsyncDataTransfer? owner = await CurrentOwnerAsync(clipboard);
        return !_writePending && snapshot.WriteRevision == _writeRevision && owner == snapshot.Owner
            && (!snapshot.WindowsSequence.HasValue
                || _clipboardSequence() == snapshot.WindowsSequence.Value)
            && (snapshot.Publication is null
                || snapshot.Publication == _publication);
    }

    /// <summary>
    /// reason is null when the state is Available; only then does the state become Running, so a
    /// second call fails.
    /// </summary>
    public bool TryBeginMove(Publication publication, out string reason)
    {
        reason = MoveUnavailableReason(publication)!;
        if (reason is not null) return false;
        publication.State = MoveState.Running;
        return true;
    }

    static string? MoveUnavailableReason(Publication publication) =>
        publication.State switch
        {
            MoveState.Running => "These cut items are already being moved. " +
                "Open Operations (Ctrl+J) to follow that move.",
            MoveState.Completed => "These cut items have already been moved. " +
                "Select and Cut or Copy the items again for another transfer.",
            MoveState.ReviewRequired => $"The previous move fully completed {publication.CompletedRoots} " +
                $"of {publication.Paths.Count} items. Open Operations (Ctrl+J) to review or retry it, " +
                "or select the remaining originals and Cut again.",
            _ => null
        };

    /// <summary>
    /// Puts the publication back to Available so that the same Cut can be pasted again.
    /// </summary>
    public void SubmissionFailed(Publication publication) =>
        publication.State = MoveState.Available;

    /// <summary>
    /// Completed requires a completed job and every root done; e.g. 3 of 4 roots gives
    /// ReviewRequired.
    /// </summary>
    public void CompleteMove(Publication publication, Job job)
    {
        publication.CompletedRoots = job.CompletedRootCount;
        publication.State = job.State == JobState.Completed
            && job.CompletedRootCount == publication.Paths.Count
            ? MoveState.Completed : MoveState.ReviewRequired;
    }

    static string NormalizePath(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// A null result never equals a publication's transfer, so ReadAsync then drops the
    /// publication.
    /// </summary>
    static async Task<IAsyncDataTransfer?> CurrentOwnerAsync(IClipboard clipboard)
    {
        // Platforms that do not expose the in-process clipboard owner
        // report unknown ownership instead of failing the read.
        try { return await clipboard.TryGetInProcessDataAsync(); }
        catch (NotSupportedException) { return null; }
    }
}

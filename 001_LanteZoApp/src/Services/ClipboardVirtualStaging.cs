/*
 * Copies the clipboard's virtual files into a fresh temporary folder before anything else in the
 * app sees them. StageAsync first checks every descriptor on the caller's thread: names,
 * duplicates, parent order, pairing with storage items, and declared sizes. It then runs the copy
 * on a background STA thread with OLE initialized and reports the result through a
 * TaskCompletionSource. StageOnSta writes each file under a per-paste GUID folder and returns a
 * Prepared that owns that folder. Prepared deletes the folder on Dispose unless it has been handed
 * off, and both copying and deletion run inside the JobManager's direct-mutation scope when one is
 * supplied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using LanteZo.Core.Jobs;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

/// <summary>
/// Stages clipboard virtual files on a dedicated STA thread that calls
/// OleInitialize, so the platform data object can supply each file's stream.
/// The staged files are copied and zone-marked before their temporary paths
/// ever enter the application's drop/clipboard pipeline.
/// </summary>
internal static partial class ClipboardVirtualStaging
{
    internal const int MaximumFiles = 1000;
    /// <summary>
    /// 4 GiB, counted across all files in one paste.
    /// </summary>
    internal const long MaximumBytes = 4L * 1024 * 1024 * 1024;
    private const string Folder = "clipboard";

    [LibraryImport("ole32.dll")]
    private static partial int OleInitialize(nint reserved);

    [LibraryImport("ole32.dll")]
    private static partial void OleUninitialize();

    internal static Task<Prepared> StageAsync(
        IReadOnlyList<IStorageItem> files,
        IReadOnlyList<WindowsClipboardFileDrop.VirtualDescriptor> descriptors,
        string tempRoot,
        JobManager? jobs = null)
    {
        // An elevated process is refused outright.
        if (WindowsTokenAuthority.IsHighIntegrity)
        {
            throw new InvalidOperationException("Virtual clipboard files cannot be pasted by an elevated LanteZo session. Run LanteZo normally and paste again.");
        }
        // There may be fewer storage items than descriptors, because a directory descriptor need
        // not have a matching item, but every file descriptor must.
        if (descriptors.Count is 0 or > MaximumFiles || files.Count > descriptors.Count)
        {
            throw new InvalidOperationException("The clipboard's virtual-file selection is incomplete or too large. Nothing was pasted.");
        }
        // seen rejects repeated names regardless of case. directories records folders so that a
        // nested path is accepted only after its parent, e.g. "a\b.txt" passes only if "a"
        // appeared earlier.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<Entry>(descriptors.Count);
        long total = 0;
        var fileIndex = 0;
        foreach (var descriptor in descriptors)
        {
            var segments = descriptor.Name.Split('\\');
            // Names are backslash-separated; a forward slash, or any segment that
            // SafeNames.Validate returns a message for, aborts the whole paste.
            if (descriptor.Name.Contains('/') || segments.Any(segment => SafeNames.Validate(segment) is not null)
                || !seen.Add(descriptor.Name)
                || (segments.Length > 1 && !directories.Contains(string.Join('\\', segments[..^1]))))
            {
                throw new InvalidOperationException("The clipboard includes an unsafe or incomplete virtual-file path. Nothing was pasted; extract the complete selection in Explorer first.");
            }
            IStorageFile? stream = null;
            if (descriptor.IsDirectory)
            {
                directories.Add(descriptor.Name);
                // A directory consumes the next storage item only when the names match exactly;
                // otherwise that item stays for the following descriptor.
                if (fileIndex < files.Count && string.Equals(files[fileIndex].Name, descriptor.Name, StringComparison.Ordinal))
                {
                    fileIndex++;
                }
            }
            else
            {
                // A file descriptor must pair with the very next item, which has to be an
                // IStorageFile with the identical name.
                if (fileIndex >= files.Count || files[fileIndex] is not IStorageFile file
                    || !string.Equals(file.Name, descriptor.Name, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The clipboard's virtual-file selection is incomplete or out of order. Nothing was pasted.");
                }
                stream = file;
                fileIndex++;
                if (descriptor.Size is { } declared)
                {
                    // The check uses subtraction so that total + declared cannot overflow. For
                    // example, with 3 GiB already counted, a declared 2 GiB exceeds the remaining
                    // 1 GiB and throws. Files without a declared size skip this check and are
                    // capped while copying.
                    if (declared > MaximumBytes - total)
                    {
                        throw new InvalidOperationException("Virtual clipboard files exceed the 4 GiB paste limit. Nothing was pasted; extract them in Explorer first.");
                    }
                    total += declared;
                }
            }
            entries.Add(new Entry(descriptor, Path.Combine(segments), stream));
        }
        // Any storage item left unconsumed means the items and descriptors did not line up.
        if (fileIndex != files.Count)
        {
            throw new InvalidOperationException("The clipboard's virtual-file selection is incomplete or out of order. Nothing was pasted.");
        }
        // RunContinuationsAsynchronously keeps awaiting code from running on the STA thread when
        // the result is set.
        var completion = new TaskCompletionSource<Prepared>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // A negative HRESULT is thrown and reaches TrySetException. OleUninitialize runs only
            // when initialization returned a non-negative value.
            var initialized = OleInitialize(0);
            try
            {
                if (initialized < 0)
                {
                    Marshal.ThrowExceptionForHR(initialized);
                }
                completion.TrySetResult(StageOnSta(entries, tempRoot, jobs));
            }
            catch (Exception error)
            {
                completion.TrySetException(error);
            }
            finally
            {
                if (initialized >= 0)
                {
                    OleUninitialize();
                }
            }
        })
        { IsBackground = true, Name = "LanteZo virtual clipboard copy" };
        // The apartment state has to be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static Prepared StageOnSta(IReadOnlyList<Entry> entries, string tempRoot, JobManager? jobs)
    {
        // The mutation scope is held for the whole copy and verified both before the first write
        // and after the last.
        using var direct = jobs?.BeginDirectMutation();
        direct?.Verify();
        var parent = Path.Combine(tempRoot, Folder);
        Directory.CreateDirectory(parent);
        // The GUID folder is new for each paste, so FileMode.CreateNew below fails only if a name
        // repeats within the same staging.
        var directory = Path.Combine(parent, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var paths = new List<string>();
        // Prepared exists before any copying so the catch can delete a partly written folder.
        var prepared = new Prepared(directory, paths, jobs);
        try
        {
            long copied = 0;
            foreach (var entry in entries)
            {
                var destination = Path.Combine(directory, entry.RelativePath);
                if (entry.Descriptor.IsDirectory)
                {
                    Directory.CreateDirectory(destination);
                    // Only top-level entries go into Paths; nested entries are reached through
                    // their parent folder.
                    if (!entry.Descriptor.Name.Contains('\\'))
                    {
                        paths.Add(destination);
                    }
                    continue;
                }
                // The stream is opened by blocking on this STA thread instead of awaiting.
                using var stream = entry.File!.OpenReadAsync().GetAwaiter().GetResult();
                long fileCopied;
                using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan))
                {
                    var buffer = new byte[128 * 1024];
                    int read;
                    fileCopied = 0;
                    while ((read = stream.Read(buffer)) != 0)
                    {
                        // copied is the running total across all files, so the 4 GiB cap also
                        // covers files whose size was undeclared.
                        if (read > MaximumBytes - copied)
                        {
                            throw new InvalidOperationException("Virtual clipboard files exceed the 4 GiB paste limit. Nothing was pasted; extract them in Explorer first.");
                        }
                        target.Write(buffer, 0, read);
                        copied += read;
                        fileCopied += read;
                    }
                }
                // A declared size that differs from the bytes actually read discards the whole
                // staging.
                if (entry.Descriptor.Size is { } declared && fileCopied != declared)
                {
                    throw new IOException("A virtual clipboard file did not match its declared size. Nothing was pasted.");
                }
                // The zone marker goes into the file's Zone.Identifier alternate data stream once
                // the content is complete.
                File.WriteAllText(
                    destination + ":Zone.Identifier",
                    "[ZoneTransfer]\r\nZoneId=3\r\n");
                if (entry.Descriptor.ModifiedUtc is { } modified)
                {
                    File.SetLastWriteTimeUtc(destination, modified);
                }
                if (!entry.Descriptor.Name.Contains('\\'))
                {
                    paths.Add(destination);
                }
            }
            direct?.Verify();
            return prepared;
        }
        catch
        {
            // Dispose removes the folder, then the error is rethrown and reaches TrySetException.
            prepared.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Removes folders under the clipboard subfolder of tempRoot that are older than age.
    /// </summary>
    internal static void Sweep(string tempRoot, TimeSpan age)
        => TemporarySweep.RemoveStaleFolders(tempRoot, Folder, age);

    private sealed record Entry(
        WindowsClipboardFileDrop.VirtualDescriptor Descriptor,
        string RelativePath,
        IStorageFile? File);

    internal sealed class Prepared(string directory, IReadOnlyList<string> paths, JobManager? jobs) : IDisposable
    {
        /// <summary>
        /// While _handedOff is set, Dispose leaves the folder alone; Complete clears the flag and
        /// deletes it.
        /// </summary>
        private bool _handedOff;
        private bool _disposed;
        internal IReadOnlyList<string> Paths { get; } = paths;
        internal bool CleanupDeferred { get; private set; }

        internal void HandOff() => _handedOff = true;
        internal void Complete()
        {
            _handedOff = false;
            Dispose();
        }

        /// <summary>
        /// Repeated calls do nothing. _disposed is set before deletion, so a failed delete is not
        /// retried. IO, access and disposed-object errors set CleanupDeferred and leave the folder
        /// in place instead of throwing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed || _handedOff)
            {
                return;
            }
            _disposed = true;
            try
            {
                using var direct = jobs?.BeginDirectMutation();
                direct?.Verify();
                TemporarySweep.RemoveTree(directory);
                direct?.Verify();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                CleanupDeferred = true;
            }
        }
    }
}

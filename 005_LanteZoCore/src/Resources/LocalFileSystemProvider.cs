/*
 * Serves local folders. EnumerateAsync lists a folder's direct entries synchronously, converts
 * each one with ToEntry and hands them to the sink in batches, reporting any entry that fails to
 * convert as an issue. The other overrides map locations to plain paths for parents, children,
 * display and device keys, state the location's capabilities, and open file content. Recycling is
 * offered unless a subclass's CanRecycle says otherwise.
 */
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Resources;

/// <summary>
/// Lists and opens local folders ("fs" locations). Entries are read in batches; an entry that
/// cannot be read is reported as an issue and the rest are still listed.
/// </summary>
public class LocalFileSystemProvider : ResourceProvider
{
    /// <summary>
    /// One list is reused for every batch and passed to the sink as a span over its contents, so a
    /// span kept after AddBatch would see later entries.
    /// </summary>
    private const int BatchSize = 256;

    public override string Scheme => "fs";

    public override Compare.IFolderNameFacts? NameFacts => Jobs.LocalFolderNameFacts.Instance;

    public override Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ct.ThrowIfCancellationRequested();
        var folder = new DirectoryInfo(location.Path);
        var batch = new List<EntryData>(BatchSize);
        // Inaccessible entries are not skipped silently and no attribute filter applies, so hidden
        // and system items are listed. The "." and ".." entries are left out.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = false,
            AttributesToSkip = 0,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
        };
        using var entries = folder.EnumerateFileSystemInfos("*", options).GetEnumerator();
        // MoveNext and Current sit in their own try, so an enumeration failure can be told apart
        // from a conversion failure.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            FileSystemInfo info;
            try
            {
                if (!entries.MoveNext()) break;
                info = entries.Current;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException && batch.Count == 0 && !folder.Exists)
            {
                // An access or IO failure is reported as the folder having vanished only when the
                // current batch is empty and the folder no longer exists. Any other enumeration
                // failure propagates unchanged.
                throw new DirectoryNotFoundException($"{location.Path} is no longer there.", e);
            }
            // A failing conversion drops only that entry, and the issue still names it from the
            // listed info.
            try { batch.Add(ToEntry(info)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                sink.ReportIssue($"{info.Name}: {e.Message}");
            }
            // A full batch is flushed and the list cleared, so 600 entries go out as 256, 256 and
            // 88.
            if (batch.Count == BatchSize)
            {
                sink.AddBatch(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(batch));
                batch.Clear();
            }
        }
        // An empty folder leads to no AddBatch call at all.
        if (batch.Count > 0) sink.AddBatch(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(batch));
        // All the work is done synchronously, and the returned task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>One listed item as an entry: kind, size, times and the flags its attributes show.</summary>
    internal static EntryData ToEntry(FileSystemInfo info)
    {
        var attributes = info.Attributes;
        var directory = (attributes & FileAttributes.Directory) != 0;
        var flags = EntryFlags.None;
        // Outside Windows a leading dot also marks an entry hidden; on Windows only the attribute
        // counts.
        if ((attributes & FileAttributes.Hidden) != 0 || !OperatingSystem.IsWindows() && info.Name.StartsWith('.')) flags |= EntryFlags.Hidden;
        if ((attributes & FileAttributes.ReadOnly) != 0) flags |= EntryFlags.ReadOnly;
        if ((attributes & FileAttributes.System) != 0) flags |= EntryFlags.System;
        if ((attributes & FileAttributes.Offline) != 0) flags |= EntryFlags.Offline;
        if ((attributes & FileAttributes.Encrypted) != 0) flags |= EntryFlags.Encrypted;
        if ((attributes & FileAttributes.Compressed) != 0) flags |= EntryFlags.Compressed;
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            flags |= EntryFlags.ReparsePoint;
            // Only a link has a LinkTarget; other reparse points keep just the ReparsePoint flag.
            if (info.LinkTarget is { } target)
            {
                flags |= EntryFlags.Link;
                // A relative target is resolved against the link's own folder: a link at /a/b/l
                // pointing to ../c is checked as /a/b/../c.
                var resolved = Path.IsPathRooted(target) ? target : Path.Join(Path.GetDirectoryName(info.FullName), target);
                // The link is marked Broken when neither a file nor a folder exists at the
                // resolved target.
                if (!File.Exists(resolved) && !Directory.Exists(resolved)) flags |= EntryFlags.Broken;
            }
        }
        // A folder gets size -1, while a file's length is read from its FileInfo. All times are
        // stored as UTC ticks.
        return new EntryData(info.Name, directory ? EntryKind.Directory : EntryKind.File,
            directory ? -1 : ((FileInfo)info).Length, info.LastWriteTimeUtc.Ticks)
        {
            Created = info.CreationTimeUtc.Ticks,
            Accessed = info.LastAccessTimeUtc.Ticks,
            Flags = flags,
            Attributes = (uint)attributes,
        };
    }

    public override string GetDisplayPath(Location location) => location.Path;

    public override Location? GetParent(Location location)
    {
        // Trimming a trailing separator first makes /a/b/ yield /a rather than /a/b. A root has no
        // directory name, so it has no parent.
        var trimmed = Path.TrimEndingDirectorySeparator(location.Path);
        var parent = Path.GetDirectoryName(trimmed);
        return string.IsNullOrEmpty(parent) ? null : Location.FileSystem(parent);
    }

    /// <summary>
    /// Only container entries get a child location.
    /// </summary>
    public override Location? GetChildLocation(Location parent, in EntryData entry) =>
        entry.IsContainer ? Location.FileSystem(Path.Join(parent.Path, entry.Name)) : null;

    public override LocationCapabilities GetCapabilities(Location location)
    {
        var capabilities = LocationCapabilities.List | LocationCapabilities.Read | LocationCapabilities.Write
            | LocationCapabilities.WriteChild | LocationCapabilities.CreateFolder | LocationCapabilities.CreateEntry
            | LocationCapabilities.Delete | LocationCapabilities.Rename | LocationCapabilities.NamingSafe;
        // Recycle is the only capability that depends on the location.
        return CanRecycle(location) ? capabilities | LocationCapabilities.Recycle : capabilities;
    }

    public override string ExplainUnavailable(Location location, LocationCapabilities capability) =>
        capability == LocationCapabilities.Recycle
            ? $"{location.Path} has no recycle bin; items there can only be deleted permanently."
            : base.ExplainUnavailable(location, capability);

    /// <summary>
    /// Only a file with a file-system path can be opened for content; anything else gets null.
    /// </summary>
    public override IContentSource? OpenContent(ItemRef item) =>
        item.FileSystemPath is { } path && item.Kind == EntryKind.File ? new FileContentSource(path) : null;

    public override string GetDeviceKey(Location location) => PathUtil.GetDeviceKey(location.Path);

    /// <summary>Whether items at the location can go to the system's recycle bin.</summary>
    protected virtual bool CanRecycle(Location location) => true;
}

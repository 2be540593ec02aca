using LanteZo.Core.Resources;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// The "computer" location: the drives of this computer (the mounted volumes off Windows), each
/// listed as a drive that opens its root folder.
/// </summary>
public sealed class ComputerProvider : ResourceProvider
{
    public override string Scheme => "computer";

    public override Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ct.ThrowIfCancellationRequested();
        var entries = new List<EntryData>();
        foreach (var drive in Drives())
        {
            ct.ThrowIfCancellationRequested();
            var tag = Describe(drive);
            entries.Add(new EntryData(tag.RootPath, EntryKind.Drive, tag.Ready ? tag.TotalBytes : -1) { Tag = tag });
        }
        sink.AddBatch(entries.ToArray());
        return Task.CompletedTask;
    }

    public override Location? GetChildLocation(Location parent, in EntryData entry)
        => entry.Kind == EntryKind.Drive ? Location.FileSystem(entry.Name) : base.GetChildLocation(parent, entry);

    public override string GetDisplayPath(Location location) => location.Path.Length == 0 ? "Computer" : location.Path;

    /// <summary>
    /// The drives with their facts, each read on its own worker. A drive that does not answer
    /// within the budget is reported as not ready rather than waited for.
    /// </summary>
    public async Task<IReadOnlyList<DriveTag>> QueryDrivesAsync(TimeSpan budget, CancellationToken ct)
    {
        var drives = Drives();
        var reads = drives.Select(drive => Task.Run(() => Describe(drive), ct)).ToArray();
        try { await Task.WhenAll(reads).WaitAsync(budget, ct).ConfigureAwait(false); }
        catch (TimeoutException) { }
        return [.. drives.Select((drive, index) => reads[index].IsCompletedSuccessfully ? reads[index].Result
            : new DriveTag(drive.Name, string.Empty, drive.DriveType.ToString(), string.Empty, -1, -1, false))];
    }

    private static DriveInfo[] Drives()
    {
        var drives = DriveInfo.GetDrives();
        // Off Windows every mount is a drive; pseudo and memory file systems hold no user data.
        return OperatingSystem.IsWindows() ? drives
            : [.. drives.Where(drive => drive.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network or DriveType.CDRom)];
    }

    private static DriveTag Describe(DriveInfo drive)
    {
        try
        {
            if (!drive.IsReady)
                return new DriveTag(drive.Name, string.Empty, drive.DriveType.ToString(), string.Empty, -1, -1, false);
            return new DriveTag(drive.Name, OperatingSystem.IsWindows() ? drive.VolumeLabel : string.Empty,
                drive.DriveType.ToString(), drive.DriveFormat, drive.AvailableFreeSpace, drive.TotalSize, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new DriveTag(drive.Name, string.Empty, drive.DriveType.ToString(), string.Empty, -1, -1, false);
        }
    }
}

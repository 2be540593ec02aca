using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Recovery;

/// <summary>
/// Lists what a raw disk image or a held whole disk holds, read-only: its volumes at the disk's
/// root (scheme "recovery", empty path, no session, the image or device as container), and in
/// each volume (session = its number) the live and deleted items of its NTFS, FAT or exFAT file
/// system, each with its recoverability and evidence. Files with surviving content open through
/// <see cref="OpenContent"/>, which is what recovering them to a folder reads.
/// </summary>
public sealed class RecoveryProvider : ResourceProvider, ISelectedSourceReview
{
    private const string DeviceScheme = "device";
    private readonly object _gate = new();
    private readonly Dictionary<Location, Disk> _disks = [];
    private readonly Dictionary<string, HeldDevice> _devices = new(StringComparer.Ordinal);

    public override string Scheme => "recovery";

    /// <summary>Opens a whole disk for a scan, held exclusively: (device, what it is for, cancellation).</summary>
    public Func<string, string, CancellationToken, IBlockSource>? OpenDevice { get; set; }

    /// <summary>Whether a folder lies on the same disk as a device: (device, folder), null when unknown.</summary>
    public Func<string, string, bool?>? SharesDisk { get; set; }

    /// <summary>A recovery location whose source is a held disk rather than an image file.</summary>
    public static bool IsDevice(Location? location) =>
        location is { Scheme: "recovery", Container.Scheme: DeviceScheme };

    /// <summary>The root of an image's scan, or straight into volume <paramref name="volume"/> when it has only that one.</summary>
    public static Location ForImage(string path, int? volume) =>
        new("recovery", "", Location.FileSystem(path), volume?.ToString(CultureInfo.InvariantCulture));

    private sealed record HeldDevice(string Name, Func<Location, bool>? Admitted, IBlockSource? Held, long Length, string? Identity);

    /// <summary>One scanned device: its source, its volumes by number and the disk search.</summary>
    private sealed class Disk(IBlockSource source, bool owned)
    {
        public IBlockSource Source { get; } = source;
        public bool Owned { get; } = owned;
        /// <summary>What the image or disk was when the scan began; null when it could not be told.</summary>
        public string? Identity { get; init; }
        public List<string> Warnings { get; } = [];
        public List<Scanned> Volumes { get; } = [];
        public object SearchGate { get; } = new();
        public bool DiskSearched, DiskSearchPending;
        public long Unpartitioned;
    }

    private sealed class Scanned(string number, VolumeSlot slot, VolumeReader? reader, RecoveryVolume? volume, string? problem)
    {
        public string Number { get; } = number;
        public VolumeSlot Slot { get; } = slot;
        public VolumeReader? Reader { get; } = reader;
        public RecoveryVolume? Volume { get; } = volume;
        public string? Problem { get; } = problem;
        public bool SearchPending;
        public string EntryName => "Volume " + Number + (string.IsNullOrWhiteSpace(Volume?.Label) ? "" : " " + Volume.Label.Trim());
    }

    /// <summary>Registers a held disk for scans and returns its root; only locations <paramref name="admitted"/> accepts are listed.</summary>
    public Location BeginDevice(string device, string name, Func<Location, bool> admitted, IBlockSource held) =>
        ForDevice(device, name, admitted, held.Length, null, held);

    /// <summary>The root of a disk's scan; the disk is read through <paramref name="held"/>, or opened by <see cref="OpenDevice"/> when none is given.</summary>
    public Location ForDevice(string device, string name, Func<Location, bool>? admitted, long length, string? identity, IBlockSource? held)
    {
        ArgumentException.ThrowIfNullOrEmpty(device);
        var root = new Location("recovery", "", new Location(DeviceScheme, device));
        IBlockSource? replaced = null;
        lock (_gate)
        {
            if (_devices.TryGetValue(device, out var earlier) && !ReferenceEquals(earlier.Held, held)) replaced = earlier.Held;
            _devices[device] = new HeldDevice(name, admitted, held, length, identity);
            ForgetLocked(root.Container!);
        }
        replaced?.Dispose();
        return root;
    }

    /// <summary>Lets a disk go: its scan is dropped and its hold closed. A null <paramref name="held"/> releases whatever holds the disk.</summary>
    public void ReleaseDevice(string device, IBlockSource? held)
    {
        IBlockSource? release = held;
        lock (_gate)
        {
            if (_devices.TryGetValue(device, out var entry) && (held is null || ReferenceEquals(entry.Held, held)))
            {
                _devices.Remove(device);
                release = entry.Held;
                ForgetLocked(new Location(DeviceScheme, device));
            }
        }
        release?.Dispose();
    }

    /// <summary>Drops the scan of the image or disk <paramref name="location"/> is in, so it is read again.</summary>
    public void Forget(Location location)
    {
        if (location.Container is not { } container) return;
        lock (_gate) ForgetLocked(container);
    }

    private void ForgetLocked(Location container)
    {
        if (_disks.Remove(container, out var disk) && disk.Owned) disk.Source.Dispose();
    }

    /// <summary>Closes every image and lets every held disk go.</summary>
    public void CloseAll()
    {
        List<IDisposable> close;
        lock (_gate)
        {
            close = [.. _disks.Values.Where(d => d.Owned).Select(d => d.Source), .. _devices.Values.Select(d => d.Held).OfType<IBlockSource>()];
            _disks.Clear();
            _devices.Clear();
        }
        foreach (var item in close) item.Dispose();
    }

    public override LocationCapabilities GetCapabilities(Location location) => LocationCapabilities.List | LocationCapabilities.Read;

    public override Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct) =>
        Task.Run(() => Enumerate(location, sink, ct), ct);

    private void Enumerate(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        var disk = Scan(location, ct);
        if (location.Session is null)
        {
            ListDisk(location, disk, sink, ct);
            return;
        }
        Scanned scanned;
        lock (disk) scanned = VolumeOf(disk, location);
        if (scanned.Volume is not { } volume) throw new IOException(scanned.Problem ?? "This volume's file system could not be read.");
        // The search runs outside the disk's lock, so the window can still ask about the disk while it reads.
        lock (scanned)
        {
            if (scanned.SearchPending && scanned.Reader is { } reader)
            {
                var found = reader.SearchFreeSpace(volume, (done, total) => sink.ReportProgress(
                    $"Searching free space: {RecoveryItem.Bytes(done)} of {RecoveryItem.Bytes(total)} read"), ct);
                lock (disk)
                {
                    scanned.SearchPending = false;
                    if (found is { Children.Count: > 0 })
                    {
                        volume.Root.Children.Add(found);
                        volume.Orphans ??= found;
                    }
                    volume.OpenListings = VolumeReader.OpenListings(volume.Root);
                    volume.FreeSpaceSearched = true;
                }
            }
        }
        var entries = new List<EntryData>();
        lock (disk)
        {
            var folder = Resolve(volume.Root, location.Path) ?? throw new DirectoryNotFoundException("This folder is not in the volume's scan any more.");
            foreach (var warning in volume.Warnings) sink.ReportNote(warning);
            var token = location.Container + "|" + location.Session + "|";
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in folder.Children)
            {
                var ordinal = seen[item.Name] = seen.TryGetValue(item.Name, out var count) ? count + 1 : 0;
                entries.Add(Entry(item, ordinal, token + item.Record, disk.Identity));
            }
        }
        sink.AddBatch(entries.ToArray());
    }

    private void ListDisk(Location location, Disk disk, IEnumerationSink sink, CancellationToken ct)
    {
        lock (disk.SearchGate)
        {
            bool pending;
            List<VolumeSlot> slots;
            lock (disk)
            {
                pending = disk.DiskSearchPending;
                slots = disk.Volumes.Select(v => v.Slot).ToList();
            }
            if (pending)
            {
                var found = PartitionSearch.Full(disk.Source, slots, (done, total) => sink.ReportProgress(
                    $"Searching for lost partitions: {done:N0} of {total:N0} places checked"), ct);
                var read = found.Select(slot => (slot, Read(disk.Source, slot, ct))).ToList();
                lock (disk)
                {
                    foreach (var (slot, volume) in read) Add(disk, slot, volume);
                    disk.DiskSearchPending = false;
                    disk.DiskSearched = true;
                }
            }
        }
        EntryData[] entries;
        lock (disk)
        {
            foreach (var warning in disk.Warnings) sink.ReportNote(warning);
            var token = location.Container + "|";
            entries = disk.Volumes.Select(scanned => new EntryData(scanned.EntryName, EntryKind.Directory, scanned.Slot.Length)
            {
                Tag = VolumeTag(scanned, token + scanned.Number, disk.Identity),
                Flags = scanned.Volume is null ? EntryFlags.Unavailable : EntryFlags.None,
            }).ToArray();
        }
        sink.AddBatch(entries);
    }

    private static RecoveryVolumeTag VolumeTag(Scanned scanned, string token, string? source)
    {
        var identity = source is null ? null : string.Create(CultureInfo.InvariantCulture,
            $"{source}|volume {scanned.Number} at {scanned.Slot.Offset}+{scanned.Slot.Length} {scanned.Volume?.FileSystem}");
        if (scanned.Volume is not { } volume)
            return new RecoveryVolumeTag("Unknown", scanned.Problem ?? "No FAT, exFAT or NTFS file system was recognised here.") { SourceToken = token, SourceIdentity = identity };
        var count = volume.WholeFileSystem ? volume.Root.CountBelow : volume.Root.DeletedBelow;
        var facts = new RecoveryVolumeFacts(volume.Origin, volume.Offset, volume.DamagedStart, volume.Label, volume.Length, count, volume.WholeFileSystem);
        return new RecoveryVolumeTag(volume.FileSystem, facts.Describe(CultureInfo.CurrentCulture, " · ", label => "label " + label))
        {
            SourceToken = token,
            SourceIdentity = identity,
            Facts = facts,
            Inside = Inside(volume.Root),
        };
    }

    private static EntryData Entry(RecoveryItem item, int ordinal, string token, string? source)
    {
        var runs = item.Extents.Take(64).Select(e => new RecoveryRun(
            e.State is ExtentState.Hole or ExtentState.Lost || e.Offset < 0 ? null : e.Offset, e.Length, e.State)).ToArray();
        var tag = new RecoveryEntryTag(item.IsFolder ? null : item.State, item.Reasons, ordinal, item.NameUncertain,
            DeletedFolder: item.IsFolder && item.Deleted, Live: !item.Deleted && !item.Pseudo, DeletedInside: item.IsFolder ? item.DeletedBelow : 0)
        {
            SourceToken = token,
            SourceIdentity = source is null ? null : source + "|" + Evidence(item),
            ZeroFilled = item.ZeroFilled,
            Inside = item.IsFolder ? Inside(item) : default,
            Runs = runs,
            RunCount = item.Extents.Count,
            Resident = item.Resident is not null,
            Loss = item.Loss,
            Notes = item.Notes,
            RunGuessed = item.RunGuessed,
        };
        var flags = EntryFlags.None;
        if (item.Pseudo) flags |= EntryFlags.LanteZoPseudoEntry;
        if (!item.IsFolder && !item.HasContent) flags |= EntryFlags.Unavailable;
        if (item.Compressed is not null) flags |= EntryFlags.Compressed;
        return new EntryData(item.Name, item.IsFolder ? EntryKind.Directory : EntryKind.File, item.IsFolder ? -1 : item.Size, item.Modified)
        {
            Created = item.Created,
            Flags = flags,
            Tag = tag,
        };
    }

    /// <summary>What a folder holds by its items' own evidence: partly lost files, files whose place is a guess, lists that may go on.</summary>
    private static RecoveryInside Inside(RecoveryItem folder)
    {
        int partial = 0, uncertain = 0, incomplete = 0;
        void Walk(RecoveryItem item)
        {
            foreach (var child in item.Children)
            {
                if (child.State == RecoveryState.Partial) partial++;
                else if (child.State == RecoveryState.Uncertain) uncertain++;
                if (child.OpenListing) incomplete++;
                Walk(child);
            }
        }
        Walk(folder);
        return new RecoveryInside(partial, uncertain, incomplete);
    }

    /// <summary>The scan of the device <paramref name="location"/> is on, reading it the first time.</summary>
    private Disk Scan(Location location, CancellationToken ct)
    {
        if (location.Scheme != Scheme || location.Container is not { } container)
            throw new ArgumentException("This is no recovery location.", nameof(location));
        HeldDevice? device = null;
        lock (_gate)
        {
            if (container.Scheme == DeviceScheme)
            {
                if (!_devices.TryGetValue(container.Path, out device))
                    throw new UnauthorizedAccessException("This disk is no longer held for a scan. Press R on it again.");
                if (device.Admitted is { } admitted && !admitted(location))
                    throw new UnauthorizedAccessException("This session did not admit a scan of this disk.");
            }
            if (_disks.TryGetValue(container, out var known)) return known;
        }
        IBlockSource source;
        var owned = device is null;
        // Told before the image opens: a file replaced or written meanwhile tells otherwise at review.
        var identity = device is null ? ImageIdentity(container.Path) : DeviceIdentity(container.Path, device);
        if (device is null) source = new ImageFileSource(container.Path);
        else if (device.Held is { } held) source = held;
        else
        {
            source = (OpenDevice ?? throw new NotSupportedException("This session cannot read disks."))(container.Path, device.Name, ct);
            owned = true;
        }
        var disk = new Disk(source, owned) { Identity = identity };
        try
        {
            var slots = PartitionTable.Find(source, disk.Warnings);
            foreach (var slot in slots.Concat(PartitionSearch.Quick(source, slots, ct))) Add(disk, slot, Read(source, slot, ct));
            var all = disk.Volumes.Select(v => v.Slot).ToList();
            disk.Unpartitioned = slots.Count == 1 && slots[0].Offset == 0 && slots[0].Length >= source.Length - 512 ? 0
                : PartitionSearch.Gaps(source.Length, all).Sum(g => g.Length);
        }
        catch
        {
            if (owned) source.Dispose();
            throw;
        }
        lock (_gate)
        {
            if (_disks.TryGetValue(container, out var raced))
            {
                if (owned) source.Dispose();
                return raced;
            }
            _disks[container] = disk;
        }
        return disk;
    }

    /// <summary>Reads the file system at <paramref name="slot"/>: its reader and volume, or why there is none.</summary>
    private static (VolumeReader? Reader, RecoveryVolume? Volume, string? Problem) Read(IBlockSource source, VolumeSlot slot, CancellationToken ct)
    {
        VolumeReader? reader = null;
        try
        {
            reader = VolumeReader.Open(source, slot);
            return reader is null
                ? (null, null, "No FAT, exFAT or NTFS file system was recognised at " + PartitionSearch.Place(slot.Offset, CultureInfo.CurrentCulture) + ".")
                : (reader, reader.Read(ct), null);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return (null, null, (reader?.FileSystem ?? "The file system") + " could not be read: " + error.Message);
        }
    }

    private static void Add(Disk disk, VolumeSlot slot, (VolumeReader? Reader, RecoveryVolume? Volume, string? Problem) read) =>
        disk.Volumes.Add(new Scanned((disk.Volumes.Count + 1).ToString(CultureInfo.InvariantCulture), slot, read.Reader, read.Volume, read.Problem));

    private static Scanned VolumeOf(Disk disk, Location location) =>
        disk.Volumes.FirstOrDefault(v => v.Number == location.Session)
        ?? throw new DirectoryNotFoundException("This image has no volume " + location.Session + ".");

    /// <summary>The folder a volume path names; each segment is a name, with "\0" and an ordinal when names repeat.</summary>
    private static RecoveryItem? Resolve(RecoveryItem root, string path)
    {
        var folder = root;
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var cut = segment.IndexOf('\0');
            var name = cut < 0 ? segment : segment[..cut];
            var ordinal = cut < 0 ? 0 : int.Parse(segment[(cut + 1)..], CultureInfo.InvariantCulture);
            folder = folder.Children.Where(c => c.Name == name).ElementAtOrDefault(ordinal);
            if (folder is null || !folder.IsFolder) return null;
        }
        return folder;
    }

    private static string Segment(string name, int ordinal) =>
        ordinal > 0 ? name + "\0" + ordinal.ToString(CultureInfo.InvariantCulture) : name;

    private Disk? Known(Location location)
    {
        if (location.Scheme != Scheme || location.Container is not { } container) return null;
        lock (_gate) return _disks.GetValueOrDefault(container);
    }

    public override Location? GetChildLocation(Location parent, in EntryData entry)
    {
        if (parent.Scheme != Scheme) return base.GetChildLocation(parent, entry);
        if (!entry.IsContainer) return null;
        if (parent.Session is null)
        {
            var name = entry.Name;
            var scanned = Known(parent)?.Volumes.FirstOrDefault(v => v.EntryName == name);
            return scanned is null ? null : new Location(Scheme, "", parent.Container, scanned.Number);
        }
        var ordinal = (entry.Tag as RecoveryEntryTag)?.Ordinal ?? 0;
        return parent.WithPath(parent.Path.Length == 0 ? Segment(entry.Name, ordinal) : parent.Path + "/" + Segment(entry.Name, ordinal));
    }

    public override Location? GetChildLocation(ItemRef item)
    {
        if (item.Parent.Scheme != Scheme) return base.GetChildLocation(item);
        if (!item.IsContainer) return null;
        var entry = new EntryData(item.Name, item.Kind, item.Size, item.Modified) { Tag = item.RecoveryDetails };
        return GetChildLocation(item.Parent, entry);
    }

    public override Location? GetParent(Location location)
    {
        if (location.Scheme != Scheme || location.Container is not { } container) return base.GetParent(location);
        if (location.Path.Length > 0)
        {
            var slash = location.Path.LastIndexOf('/');
            return location.WithPath(slash < 0 ? "" : location.Path[..slash]);
        }
        if (location.Session is not null) return new Location(Scheme, "", container);
        return Location.FileSystem(Path.GetDirectoryName(container.Path) ?? "/");
    }

    public override ItemRef GetItemRef(Location listing, in EntryData entry)
    {
        if (listing.Scheme != Scheme) return base.GetItemRef(listing, entry);
        var tag = entry.Tag as RecoveryEntryTag;
        return new ItemRef(listing, entry.Name, entry.Kind, entry.Size, entry.Modified)
        {
            Flags = entry.Flags,
            Ordinal = tag?.Ordinal ?? 0,
            RecoverySourceToken = tag?.SourceToken ?? (entry.Tag as RecoveryVolumeTag)?.SourceToken,
            RecoverySourceIdentity = tag?.SourceIdentity ?? (entry.Tag as RecoveryVolumeTag)?.SourceIdentity,
            RecoveryEvidence = tag?.Reasons ?? (entry.Tag as RecoveryVolumeTag)?.Details,
            RecoveryDetails = entry.Tag as IDisplayDetails,
        };
    }

    /// <summary>
    /// Every item is still what its listing showed: its image is the file, length and time the scan read (a held
    /// disk is still held as it was), and the scan still lists it with the same evidence.
    /// </summary>
    public bool MatchesSelectedSources(IReadOnlyList<ItemRef> items, CancellationToken ct)
    {
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            if (item.Parent.Scheme != Scheme || item.RecoverySourceIdentity is not { } identity
                || Known(item.Parent) is not { Identity: { } scanned } || !identity.StartsWith(scanned + "|", StringComparison.Ordinal)
                || CurrentIdentity(item.Parent.Container!) != scanned)
                return false;
        }
        return SelectedSourceReview.Matches(this, items, ct);
    }

    /// <summary>What the image or held disk of a scan is now; null when it is gone or cannot be told.</summary>
    private string? CurrentIdentity(Location container)
    {
        if (container.Scheme != DeviceScheme) return ImageIdentity(container.Path);
        lock (_gate) return _devices.TryGetValue(container.Path, out var device) ? DeviceIdentity(container.Path, device) : null;
    }

    /// <summary>An image file as it stands: its file identity, length and times, so any write or replacement tells.</summary>
    private static string? ImageIdentity(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return null;
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            return string.Create(CultureInfo.InvariantCulture, $"image {info.Length} {info.LastWriteTimeUtc.Ticks}");
        return UnixFiles.Stat(path) is { } stat
            ? string.Create(CultureInfo.InvariantCulture,
                $"image {stat.Identity.VolumeSerial}:{stat.Identity.FileId} {stat.Size} {info.LastWriteTimeUtc.Ticks} {stat.ChangeSeconds}.{stat.ChangeNanoseconds}")
            : null;
    }

    private static string DeviceIdentity(string path, HeldDevice device) =>
        string.Create(CultureInfo.InvariantCulture, $"device {device.Identity ?? path} {device.Length}");

    /// <summary>A digest of what a scan says of an item: its record, state, size, times and where its content lies.</summary>
    private static string Evidence(RecoveryItem item)
    {
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"{item.Record}|{item.State}|{item.Deleted}|{item.Size}|{item.ValidLength}|{item.Modified}|{item.RunGuessed}");
        foreach (var extent in item.Extents) text.Append(CultureInfo.InvariantCulture, $"|{extent.Offset}+{extent.Length}:{extent.State}");
        foreach (var unit in item.Compressed?.Units ?? [])
            text.Append(CultureInfo.InvariantCulture, $"|{unit.Kind}:{unit.Lost}:{string.Join(",", unit.Pieces.Select(p => p.Offset + "+" + p.Length))}");
        return Convert.ToHexString(SHA256.HashData([.. Encoding.UTF8.GetBytes(text.ToString()), .. item.Resident ?? []]));
    }

    /// <summary>The bytes of a listed file with surviving content; null for folders, name-only and overwritten items.</summary>
    public override IContentSource? OpenContent(ItemRef item)
    {
        var location = item.Parent;
        if (location.Scheme != Scheme || location.Session is null || Known(location) is not { } disk) return null;
        RecoveryItem? found;
        lock (disk)
        {
            var folder = disk.Volumes.FirstOrDefault(v => v.Number == location.Session)?.Volume is { } volume ? Resolve(volume.Root, location.Path) : null;
            found = folder?.Children.Where(c => c.Name == item.Name).ElementAtOrDefault(item.Ordinal);
        }
        if (found is null || found.IsFolder || !found.HasContent) return null;
        // An image is opened again for each reader, so forgetting the scan never cuts a read short.
        if (!IsDevice(location))
        {
            var own = new ImageFileSource(location.Container!.Path);
            return new RecoveryContent(own, found, own.Dispose);
        }
        return new RecoveryContent(disk.Source, found, null);
    }

    public override string GetDisplayPath(Location location)
    {
        if (location.Scheme != Scheme) return base.GetDisplayPath(location);
        var (source, volume, folders) = GetDisplayParts(location);
        return source + (volume is null ? "" : " › " + volume) + (folders.Count == 0 ? "" : " › " + string.Join("/", folders));
    }

    public override string GetDisplayName(Location location)
    {
        if (location.Scheme != Scheme) return base.GetDisplayName(location);
        var (source, volume, folders) = GetDisplayParts(location);
        return folders.Count > 0 ? folders[^1] : volume ?? Path.GetFileName(source);
    }

    /// <summary>What a recovery location is, in parts: the image or disk, the volume (null at the disk's root) and the folders below it.</summary>
    public (string Source, string? Volume, IReadOnlyList<string> Folders) GetDisplayParts(Location location)
    {
        var source = location.Container?.Path ?? "";
        string? volume = null;
        if (location.Session is { } session)
            volume = Known(location)?.Volumes.FirstOrDefault(v => v.Number == session) is { } scanned ? scanned.EntryName : "Volume " + session;
        var folders = location.Path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(segment => segment.IndexOf('\0') is var cut and >= 0 ? segment[..cut] : segment).ToArray();
        return (source, volume, folders);
    }

    /// <summary>How many volumes a disk's root lists, or how many deleted items a volume holds; null before the scan.</summary>
    public int? ItemCount(Location location)
    {
        if (Known(location) is not { } disk) return null;
        lock (disk)
        {
            if (location.Session is null) return disk.Volumes.Count;
            return disk.Volumes.FirstOrDefault(v => v.Number == location.Session)?.Volume?.Root.DeletedBelow;
        }
    }

    /// <summary>The file system of the volume <paramref name="location"/> is in ("NTFS", "FAT32", "exFAT"), or null.</summary>
    public string? FileSystemOf(Location location)
    {
        if (location.Session is null || Known(location) is not { } disk) return null;
        lock (disk) return disk.Volumes.FirstOrDefault(v => v.Number == location.Session)?.Volume?.FileSystem;
    }

    /// <summary>The free-space search of a FAT volume, or null where none is offered.</summary>
    public RecoverySearchState? DescribeFreeSpaceSearch(Location location)
    {
        if (location.Session is null || Known(location) is not { } disk) return null;
        lock (disk)
        {
            var scanned = disk.Volumes.FirstOrDefault(v => v.Number == location.Session);
            if (scanned is not { Reader.FreeSpaceSearchBytes: { } bytes, Volume: { } volume }) return null;
            return new RecoverySearchState(RecoverySearchKind.FreeSpace, bytes, volume.FreeSpaceSearched, volume.OpenListings);
        }
    }

    /// <summary>The search of the disk's space in no partition, or null where there is none.</summary>
    public RecoverySearchState? DescribeDiskSearch(Location location)
    {
        if (Known(location) is not { } disk) return null;
        lock (disk) return disk.Unpartitioned > 0 ? new RecoverySearchState(RecoverySearchKind.DiskGaps, disk.Unpartitioned, disk.DiskSearched) : null;
    }

    /// <summary>Has the next listing of the volume search its free space.</summary>
    public void SearchFreeSpace(Location location)
    {
        if (location.Session is null || Known(location) is not { } disk) return;
        lock (disk)
            if (disk.Volumes.FirstOrDefault(v => v.Number == location.Session) is { Volume.FreeSpaceSearched: false } scanned)
                scanned.SearchPending = true;
    }

    /// <summary>Has the next listing of the disk's root search its space in no partition.</summary>
    public void SearchDisk(Location location)
    {
        if (Known(location) is not { } disk) return;
        lock (disk)
            if (!disk.DiskSearched) disk.DiskSearchPending = true;
    }
}

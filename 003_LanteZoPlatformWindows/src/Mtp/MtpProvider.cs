using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Platform.Windows.Mtp;

/// <summary>
/// The Windows device route: phones and cameras (MTP and other portable devices) as "mtp"
/// locations, through the Windows Portable Devices API. <see cref="Devices"/> (no session,
/// empty path) lists the connected devices; a device's location has its Plug and Play id as the
/// session, its path empty for the device's storages and otherwise the names of the storage and
/// folders joined with "/". Each row carries its device object id as its source identity. A device
/// is opened for reading on first use, and for writing on the first reviewed change, and stays open
/// until <see cref="CloseAll"/>.
/// </summary>
public sealed partial class MtpProvider : ResourceProvider, ISelectedSourceReview, IMtpMutationDestination
{
    private const int BatchSize = 256;
    private readonly object _gate = new();
    private readonly Dictionary<string, IPortableDevice> _open = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IPortableDevice> _writable = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Device, string Path), string> _objects = [];
    private IPortableDeviceManager? _manager;

    /// <summary>Portable devices are reached on Windows only.</summary>
    [SupportedOSPlatformGuard("windows")]
    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>The list of connected devices.</summary>
    public static Location Devices { get; } = new("mtp", "");

    public override string Scheme => "mtp";

    public override string GetDisplayPath(Location location) =>
        location.Session is not { } device ? "mtp:"
            : location.Path.Length == 0 ? DeviceName(device) : DeviceName(device) + "\\" + location.Path.Replace('/', '\\');

    public override string? GetNameInParent(Location location) =>
        location.Session is { } device && location.Path.Length == 0 ? DeviceName(device) : base.GetNameInParent(location);

    public override Location? GetParent(Location location) =>
        location.Session is not null && location.Path.Length == 0 ? Devices : base.GetParent(location);

    public override Location? GetChildLocation(Location parent, in EntryData entry)
    {
        if (!entry.IsContainer || parent.Session is not null) return base.GetChildLocation(parent, entry);
        return new Location(Scheme, "", null, (entry.Tag as MtpObjectTag)?.SourceIdentity ?? DeviceIdByName(entry.Name));
    }

    public override Location? GetChildLocation(ItemRef item)
    {
        if (!item.IsContainer || item.Parent.Session is not null) return base.GetChildLocation(item);
        return new Location(Scheme, "", null, item.ProviderSourceIdentity ?? DeviceIdByName(item.Name));
    }

    public override Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ct.ThrowIfCancellationRequested();
        if (!IsSupported) throw new PlatformNotSupportedException("Phones and cameras require Windows.");
        try { List(location, sink, ct); }
        catch (COMException e)
        {
            if (location.Session is { } device) Forget(device);
            throw new IOException(e.Message, e);
        }
        return Task.CompletedTask;
    }

    [SupportedOSPlatform("windows")]
    private void List(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        if (location.Session is not { } device)
        {
            var rows = new List<EntryData>();
            foreach (var id in DeviceIds())
            {
                ct.ThrowIfCancellationRequested();
                rows.Add(new EntryData(DeviceName(id), EntryKind.Drive) { Tag = new MtpObjectTag(id) });
            }
            sink.AddBatch(CollectionsMarshal.AsSpan(rows));
            return;
        }
        var content = Content(device);
        content.Properties(out var properties);
        var keys = Keys();
        var parent = Resolve(device, content, properties, location.Path, ct);
        var batch = new List<EntryData>(BatchSize);
        var named = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in Children(content, parent, ct))
        {
            try
            {
                var entry = Describe(properties, keys, id);
                batch.Add(entry);
                // The first object of a name is the one its path leads to, as when the path is walked.
                if (named.Add(entry.Name)) lock (_gate) _objects[(device, Join(location.Path, entry.Name))] = id;
            }
            catch (COMException e)
            {
                sink.ReportIssue($"{id}: {e.Message}");
            }
            if (batch.Count == BatchSize)
            {
                sink.AddBatch(CollectionsMarshal.AsSpan(batch));
                batch.Clear();
            }
        }
        if (batch.Count > 0) sink.AddBatch(CollectionsMarshal.AsSpan(batch));
    }

    public override IContentSource? OpenContent(ItemRef item)
    {
        if (!IsSupported || item.Kind != EntryKind.File || item.Parent.Scheme != Scheme || item.Parent.Session is not { } device) return null;
        try { return Open(item, device); }
        catch (COMException e)
        {
            Forget(device);
            throw new IOException($"{item.Name}: {e.Message}", e);
        }
    }

    [SupportedOSPlatform("windows")]
    private MtpContentSource Open(ItemRef item, string device)
    {
        var content = Content(device);
        content.Properties(out var properties);
        var keys = Keys();
        var id = item.ProviderSourceIdentity
            ?? Resolve(device, content, properties, Join(item.Parent.Path, item.Name), CancellationToken.None);
        var entry = Describe(properties, keys, id);
        if (entry.IsContainer) throw new IOException($"{item.Name} is a folder on the device.");
        content.Transfer(out var resources);
        return new MtpContentSource(resources, id, item.Name, entry.Size, entry.Modified);
    }

    /// <summary>Each item is still listed in its device folder with the object id it had.</summary>
    public bool MatchesSelectedSources(IReadOnlyList<ItemRef> items, CancellationToken ct) =>
        SelectedSourceReview.Matches(this, items, ct);

    /// <summary>Closes every device opened here; a later call opens it again.</summary>
    public void CloseAll()
    {
        if (!IsSupported) return;
        lock (_gate)
            foreach (var device in _open.Keys.Union(_writable.Keys).ToArray())
                Forget(device);
    }

    /// <summary>
    /// Closes one device and drops the object ids read from it, after it failed a call (it may have
    /// been unplugged), so the next call opens it afresh.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void Forget(string device)
    {
        lock (_gate)
        {
            foreach (var opened in new[] { _open, _writable })
                if (opened.Remove(device, out var open))
                {
                    // A device that was unplugged is already closed; its object is released all the same.
                    try { open.Close(); }
                    catch (COMException) { }
                    Marshal.ReleaseComObject(open);
                }
            foreach (var key in _objects.Keys.Where(key => key.Device == device).ToArray())
                _objects.Remove(key);
        }
    }

    private static string Join(string path, string name) => path.Length == 0 ? name : path + "/" + name;

    private IPortableDeviceManager Manager()
    {
        lock (_gate) return _manager ??= (IPortableDeviceManager)new PortableDeviceManagerClass();
    }

    /// <summary>The Plug and Play ids of the devices connected now.</summary>
    private List<string> DeviceIds()
    {
        var manager = Manager();
        manager.RefreshDeviceList();
        uint count = 0;
        Marshal.ThrowExceptionForHR(manager.GetDevices(null, ref count));
        if (count == 0) return [];
        var ids = new nint[count];
        Marshal.ThrowExceptionForHR(manager.GetDevices(ids, ref count));
        var result = new List<string>((int)count);
        for (int i = 0; i < count; i++)
        {
            result.Add(Marshal.PtrToStringUni(ids[i]) ?? "");
            Marshal.FreeCoTaskMem(ids[i]);
        }
        return result;
    }

    /// <summary>The name the device gives itself, or its id when it gives none.</summary>
    private string DeviceName(string device)
    {
        lock (_gate) if (_names.TryGetValue(device, out var known)) return known;
        var manager = Manager();
        uint length = 0;
        string name = device;
        if (manager.GetDeviceFriendlyName(device, 0, ref length) >= 0 && length > 0)
        {
            var buffer = Marshal.AllocCoTaskMem((int)length * 2);
            try
            {
                if (manager.GetDeviceFriendlyName(device, buffer, ref length) >= 0)
                    name = Marshal.PtrToStringUni(buffer) is { Length: > 0 } friendly ? friendly : device;
            }
            finally { Marshal.FreeCoTaskMem(buffer); }
        }
        lock (_gate) _names[device] = name;
        return name;
    }

    private string DeviceIdByName(string name)
    {
        foreach (var id in DeviceIds())
            if (DeviceName(id) == name) return id;
        throw new DirectoryNotFoundException($"{name} is no longer connected.");
    }

    /// <summary>The content of a device, opened for reading (or for reading and writing) the first time it is asked for.</summary>
    [SupportedOSPlatform("windows")]
    private IPortableDeviceContent Content(string device, bool writable = false)
    {
        var opened = writable ? _writable : _open;
        IPortableDevice? open;
        lock (_gate) opened.TryGetValue(device, out open);
        if (open is null)
        {
            var client = (IPortableDeviceValues)new PortableDeviceValuesClass();
            client.SetStringValue(PortableDeviceApi.ClientName, "LanteZo");
            var version = typeof(MtpProvider).Assembly.GetName().Version ?? new Version(1, 0);
            client.SetUnsignedIntegerValue(PortableDeviceApi.ClientMajorVersion, (uint)Math.Max(0, version.Major));
            client.SetUnsignedIntegerValue(PortableDeviceApi.ClientMinorVersion, (uint)Math.Max(0, version.Minor));
            client.SetUnsignedIntegerValue(PortableDeviceApi.ClientRevision, (uint)Math.Max(0, version.Build));
            client.SetUnsignedIntegerValue(PortableDeviceApi.ClientDesiredAccess,
                writable ? PortableDeviceApi.GenericRead | PortableDeviceApi.GenericWrite : PortableDeviceApi.GenericRead);
            var created = (IPortableDevice)new PortableDeviceFtmClass();
            try { created.Open(device, client); }
            catch (COMException e)
            {
                Marshal.ReleaseComObject(created);
                throw new IOException($"{DeviceName(device)} could not be opened: {e.Message}", e);
            }
            lock (_gate)
            {
                if (opened.TryGetValue(device, out open)) { created.Close(); Marshal.ReleaseComObject(created); }
                else opened[device] = open = created;
            }
        }
        open.Content(out var content);
        return content;
    }

    /// <summary>The object id of a path on a device: "" is the device object, then one name per level.</summary>
    private string Resolve(string device, IPortableDeviceContent content, IPortableDeviceProperties properties, string path, CancellationToken ct,
        bool fresh = false)
    {
        var id = PortableDeviceApi.DeviceObjectId;
        var walked = "";
        IPortableDeviceKeyCollection? keys = null;
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            walked = Join(walked, name);
            string? found = null;
            // A fresh walk asks the device at every level, as a reviewed change does.
            if (!fresh) lock (_gate) _objects.TryGetValue((device, walked), out found);
            if (found is null)
            {
                foreach (var child in Children(content, id, ct))
                {
                    if (Describe(properties, keys ??= Keys(), child).Name != name) continue;
                    found = child;
                    break;
                }
                if (found is null) throw new DirectoryNotFoundException($"{DeviceName(device)}\\{walked.Replace('/', '\\')} is no longer on the device.");
                lock (_gate) _objects[(device, walked)] = found;
            }
            id = found;
        }
        return id;
    }

    private static IEnumerable<string> Children(IPortableDeviceContent content, string parent, CancellationToken ct)
    {
        content.EnumObjects(0, parent, null, out var objects);
        var ids = new nint[64];
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var status = objects.Next((uint)ids.Length, ids, out var fetched);
            Marshal.ThrowExceptionForHR(status);
            var names = new string[fetched];
            for (int i = 0; i < fetched; i++)
            {
                names[i] = Marshal.PtrToStringUni(ids[i]) ?? "";
                Marshal.FreeCoTaskMem(ids[i]);
            }
            foreach (var id in names) yield return id;
            if (status == PortableDeviceApi.SFalse || fetched == 0) yield break;
        }
    }

    /// <summary>The properties <see cref="Describe"/> reads, asked for together.</summary>
    private static IPortableDeviceKeyCollection Keys()
    {
        var keys = (IPortableDeviceKeyCollection)new PortableDeviceKeyCollectionClass();
        keys.Add(PortableDeviceApi.ObjectName);
        keys.Add(PortableDeviceApi.ObjectOriginalFileName);
        keys.Add(PortableDeviceApi.ObjectContentType);
        keys.Add(PortableDeviceApi.ObjectSize);
        keys.Add(PortableDeviceApi.ObjectIsHidden);
        keys.Add(PortableDeviceApi.ObjectIsSystem);
        keys.Add(PortableDeviceApi.ObjectDateCreated);
        keys.Add(PortableDeviceApi.ObjectDateModified);
        return keys;
    }

    /// <summary>One device object as a row: its file name (or its own name), kind, size, times and flags.</summary>
    private static EntryData Describe(IPortableDeviceProperties properties, IPortableDeviceKeyCollection keys, string id)
    {
        properties.GetValues(id, keys, out var values);
        var name = values.GetStringValue(PortableDeviceApi.ObjectOriginalFileName, out var fileName) >= 0 && fileName.Length > 0 ? fileName
            : values.GetStringValue(PortableDeviceApi.ObjectName, out var objectName) >= 0 && objectName.Length > 0 ? objectName : id;
        var folder = values.GetGuidValue(PortableDeviceApi.ObjectContentType, out var type) >= 0
            && (type == PortableDeviceApi.ContentTypeFolder || type == PortableDeviceApi.ContentTypeFunctionalObject);
        var size = !folder && values.GetUnsignedLargeIntegerValue(PortableDeviceApi.ObjectSize, out var bytes) >= 0 && bytes <= long.MaxValue
            ? (long)bytes : -1;
        var flags = EntryFlags.None;
        if (values.GetBoolValue(PortableDeviceApi.ObjectIsHidden, out var hidden) >= 0 && hidden != 0) flags |= EntryFlags.Hidden;
        if (values.GetBoolValue(PortableDeviceApi.ObjectIsSystem, out var system) >= 0 && system != 0) flags |= EntryFlags.System;
        return new EntryData(name, folder ? EntryKind.Directory : EntryKind.File, size, Ticks(values, PortableDeviceApi.ObjectDateModified))
        {
            Created = Ticks(values, PortableDeviceApi.ObjectDateCreated),
            Flags = flags,
            Tag = new MtpObjectTag(id),
        };
    }

    /// <summary>A device date (local time, as devices keep it) in UTC ticks; 0 when the device gives none.</summary>
    private static long Ticks(IPortableDeviceValues values, in PropertyKey key)
    {
        if (values.GetValue(key, out var value) < 0) return 0;
        try
        {
            if (value.Type != PortableDeviceApi.VtDate || double.IsNaN(value.Date)
                || value.Date is < -657434 or > 2958465) return 0;
            return DateTime.SpecifyKind(DateTime.FromOADate(value.Date), DateTimeKind.Local).ToUniversalTime().Ticks;
        }
        finally { PortableDeviceApi.PropVariantClear(ref value); }
    }
}

/// <summary>The device object (or, in the device list, the device) a row stands for.</summary>
internal sealed record MtpObjectTag(string SourceIdentity) : IProviderSourceIdentity;

/// <summary>
/// A device file's bytes, read front to back through the device's stream; a read that goes back
/// opens the stream again, and one that skips ahead reads past the gap.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class MtpContentSource(IPortableDeviceResources resources, string objectId, string name, long length, long modified)
    : IContentSource
{
    private readonly object _gate = new();
    private System.Runtime.InteropServices.ComTypes.IStream? _stream;
    private byte[] _buffer = [];
    private long _position;

    public string DisplayName => name;

    public long Length => length;

    public bool CanSeek => false;

    public string? LocalPath => null;

    public int Read(long offset, Span<byte> buffer)
    {
        try { return ReadAt(offset, buffer); }
        catch (COMException e) { throw new IOException($"{name}: {e.Message}", e); }
    }

    private int ReadAt(long offset, Span<byte> buffer)
    {
        lock (_gate)
        {
            if (_stream is null || offset < _position)
            {
                Close();
                uint optimal = 0;
                resources.GetStream(objectId, PortableDeviceApi.ResourceDefault, PortableDeviceApi.StgmRead, ref optimal, out var stream);
                _stream = stream;
                _position = 0;
            }
            while (_position < offset)
            {
                var skipped = ReadStream((int)Math.Min(offset - _position, 1 << 20));
                if (skipped == 0) return 0;
                _position += skipped;
            }
            var total = 0;
            while (total < buffer.Length)
            {
                var read = ReadStream(buffer.Length - total);
                if (read == 0) break;
                _buffer.AsSpan(0, read).CopyTo(buffer[total..]);
                total += read;
            }
            _position += total;
            return total;
        }
    }

    /// <summary>Reads up to <paramref name="count"/> bytes into the private buffer; 0 at the end.</summary>
    private unsafe int ReadStream(int count)
    {
        if (_buffer.Length < count) _buffer = new byte[Math.Max(count, 64 * 1024)];
        int read = 0;
        _stream!.Read(_buffer, count, (nint)(&read));
        return read;
    }

    public ContentRevision? GetRevision() => new ContentRevision(length, modified, objectId);

    private void Close()
    {
        if (_stream is not null) Marshal.ReleaseComObject(_stream);
        _stream = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            Close();
            Marshal.ReleaseComObject(resources);
        }
    }
}

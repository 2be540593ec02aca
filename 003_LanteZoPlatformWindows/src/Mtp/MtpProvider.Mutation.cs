using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using LanteZo.Core.Resources;

namespace LanteZo.Platform.Windows.Mtp;

/// <summary>
/// The reviewed changes a device folder takes: one new folder, one deleted file, one renamed item,
/// and files and folders copied onto it. Each change first walks the device again to the reviewed
/// folder and checks that it is still the object captured at review (its object id and persistent
/// unique id) and that its storage still allows the change.
/// </summary>
public sealed partial class MtpProvider
{
    private const LocationCapabilities FolderChanges = LocationCapabilities.Write | LocationCapabilities.WriteChild
        | LocationCapabilities.CreateFolder | LocationCapabilities.Delete | LocationCapabilities.Rename | LocationCapabilities.NamingSafe;

    /// <summary>A change refused before anything was written to the device.</summary>
    public sealed class RefusedException(string message) : IOException(message);

    /// <summary>A storage or a folder in it takes changes; the device list and a device's list of storages do not.</summary>
    public override LocationCapabilities GetCapabilities(Location location) =>
        location.Scheme == Scheme && location.Session is not null && location.Path.Length > 0
            ? base.GetCapabilities(location) | FolderChanges
            : base.GetCapabilities(location);

    public override string ExplainUnavailable(Location location, LocationCapabilities capability) =>
        location.Session is null ? "The list of devices cannot be changed; open a device and one of its storages."
        : location.Path.Length == 0 ? "A device's list of storages cannot be changed; open a storage first."
        : base.ExplainUnavailable(location, capability);

    public string CaptureDestinationIdentity(Location folder, LocationCapabilities capability, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);
        if (!IsSupported) throw new PlatformNotSupportedException("Phones and cameras require Windows.");
        var device = DeviceOf(folder, capability);
        try { return Identity(device, Content(device), folder.Path, capability, ct).Identity; }
        catch (COMException e)
        {
            Forget(device);
            throw new IOException(e.Message, e);
        }
    }

    /// <summary>Creates one folder named <paramref name="name"/> in the reviewed folder; an occupied name is refused.</summary>
    internal string CreateFolder(Location folder, string name, string expectedIdentity, CancellationToken ct) =>
        Change(folder, LocationCapabilities.WriteChild, expectedIdentity, ct, (content, parent) =>
        {
            if (Names(content, parent, ct).ContainsKey(name))
                throw new RefusedException($"{name} already exists in this device folder; nothing was created.");
            return CreateFolderIn(folder.Session!, content, parent, Join(folder.Path, name), name);
        });

    /// <summary>Deletes one file of the reviewed folder, while it is still the object reviewed.</summary>
    internal void DeleteFile(ItemRef item, string expectedIdentity, CancellationToken ct) =>
        Change(item.Parent, LocationCapabilities.Delete, expectedIdentity, ct, (content, parent) =>
        {
            var id = RequireListed(item, content, parent, ct);
            content.Properties(out var properties);
            var keys = (IPortableDeviceKeyCollection)new PortableDeviceKeyCollectionClass();
            keys.Add(PortableDeviceApi.ObjectContentType);
            keys.Add(PortableDeviceApi.ObjectCanDelete);
            properties.GetValues(id, keys, out var values);
            if (values.GetGuidValue(PortableDeviceApi.ObjectContentType, out var type) >= 0
                && (type == PortableDeviceApi.ContentTypeFolder || type == PortableDeviceApi.ContentTypeFunctionalObject))
                throw new RefusedException($"{item.Name} is a folder on the device now; nothing was deleted.");
            if (values.GetBoolValue(PortableDeviceApi.ObjectCanDelete, out var deletable) >= 0 && deletable == 0)
                throw new RefusedException($"The device does not allow {item.Name} to be deleted.");
            var ids = (IPortableDevicePropVariantCollection)new PortableDevicePropVariantCollectionClass();
            var value = new PropVariant { Type = PortableDeviceApi.VtLpwstr, Pointer = Marshal.StringToCoTaskMemUni(id) };
            try { ids.Add(in value); }
            finally { PortableDeviceApi.PropVariantClear(ref value); }
            content.Delete(0 /* PORTABLE_DEVICE_DELETE_NO_RECURSION */, ids, 0);
            lock (_gate) _objects.Remove((item.Parent.Session!, Join(item.Parent.Path, item.Name)));
            return id;
        });

    /// <summary>Gives one item of the reviewed folder a new file name; a name in use there is refused.</summary>
    internal void Rename(ItemRef item, string newName, string expectedIdentity, CancellationToken ct) =>
        Change(item.Parent, LocationCapabilities.Rename, expectedIdentity, ct, (content, parent) =>
        {
            var id = RequireListed(item, content, parent, ct);
            if (Names(content, parent, ct).TryGetValue(newName, out var other) && other != id)
                throw new RefusedException($"{newName} already exists in this device folder; nothing was renamed.");
            content.Properties(out var properties);
            var values = (IPortableDeviceValues)new PortableDeviceValuesClass();
            values.SetStringValue(PortableDeviceApi.ObjectOriginalFileName, newName);
            var status = properties.SetValues(id, values, out var results);
            if (status < 0) Marshal.ThrowExceptionForHR(status);
            if (results.GetErrorValue(PortableDeviceApi.ObjectOriginalFileName, out var error) >= 0 && error < 0)
                Marshal.ThrowExceptionForHR(error);
            var device = item.Parent.Session!;
            var old = Join(item.Parent.Path, item.Name);
            lock (_gate)
            {
                // What was read below the old name is read again under the new one.
                foreach (var key in _objects.Keys.Where(key => key.Device == device
                    && (key.Path == old || key.Path.StartsWith(old + "/", StringComparison.Ordinal))).ToArray())
                    _objects.Remove(key);
                _objects[(device, Join(item.Parent.Path, newName))] = id;
            }
            return id;
        });

    /// <summary>
    /// Opens the reviewed folder for a copy onto the device: checked as
    /// <see cref="Change{T}"/> checks it, and with the names it holds now.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal MtpUpload BeginUpload(Location folder, bool folders, string expectedIdentity, CancellationToken ct) =>
        Change(folder, LocationCapabilities.WriteChild | (folders ? LocationCapabilities.CreateFolder : 0), expectedIdentity, ct,
            (content, parent) => new MtpUpload(this, folder, content, parent, Names(content, parent, ct)));

    /// <summary>Runs one change in a reviewed folder, opened for writing; a failing device call closes the device.</summary>
    private T Change<T>(Location folder, LocationCapabilities capability, string expectedIdentity, CancellationToken ct,
        Func<IPortableDeviceContent, string, T> change)
    {
        ArgumentNullException.ThrowIfNull(folder);
        if (!IsSupported) throw new PlatformNotSupportedException("Phones and cameras require Windows.");
        var device = DeviceOf(folder, capability);
        try
        {
            var content = Content(device, writable: true);
            var (parent, identity) = Identity(device, content, folder.Path, capability, ct);
            if (identity != expectedIdentity)
                throw new RefusedException("The device folder is no longer the one reviewed; nothing was changed. Refresh and review again.");
            ct.ThrowIfCancellationRequested();
            return change(content, parent);
        }
        catch (COMException e)
        {
            Forget(device);
            throw new IOException(e.Message, e);
        }
    }

    private string DeviceOf(Location folder, LocationCapabilities capability) =>
        folder.Scheme == Scheme && folder.Session is { } device && folder.Path.Length > 0
            ? device
            : throw new IOException(ExplainUnavailable(folder, capability));

    /// <summary>
    /// Walks the device to the folder, asking it at every level, and answers its object id with its
    /// identity (object id and persistent unique id); throws when it is no folder or its storage
    /// no longer allows <paramref name="capability"/>.
    /// </summary>
    private (string Id, string Identity) Identity(string device, IPortableDeviceContent content, string path,
        LocationCapabilities capability, CancellationToken ct)
    {
        content.Properties(out var properties);
        var id = Resolve(device, content, properties, path, ct, fresh: true);
        var keys = (IPortableDeviceKeyCollection)new PortableDeviceKeyCollectionClass();
        keys.Add(PortableDeviceApi.ObjectContentType);
        keys.Add(PortableDeviceApi.ObjectPersistentUniqueId);
        properties.GetValues(id, keys, out var values);
        if (values.GetGuidValue(PortableDeviceApi.ObjectContentType, out var type) < 0
            || type != PortableDeviceApi.ContentTypeFolder && type != PortableDeviceApi.ContentTypeFunctionalObject)
            throw new IOException($"{GetDisplayPath(new Location(Scheme, path, null, device))} is no folder on the device now.");
        var unique = values.GetStringValue(PortableDeviceApi.ObjectPersistentUniqueId, out var persistent) >= 0 ? persistent : "";
        // The storage is the first level below the device; it states what it allows.
        var storage = Resolve(device, content, properties, path.Split('/')[0], ct);
        var storageKeys = (IPortableDeviceKeyCollection)new PortableDeviceKeyCollectionClass();
        storageKeys.Add(PortableDeviceApi.StorageAccessCapability);
        properties.GetValues(storage, storageKeys, out var storageValues);
        if (storageValues.GetUnsignedIntegerValue(PortableDeviceApi.StorageAccessCapability, out var access) >= 0
            && access != PortableDeviceApi.StorageReadWrite
            && !(capability == LocationCapabilities.Delete && access == PortableDeviceApi.StorageReadOnlyWithDeletion))
            throw new IOException($"{GetDisplayPath(new Location(Scheme, path, null, device))} is on read-only device storage.");
        return (id, id + "\n" + unique);
    }

    /// <summary>The object the item names, while the folder still lists it with the object id it had.</summary>
    private string RequireListed(ItemRef item, IPortableDeviceContent content, string parent, CancellationToken ct)
    {
        if (item.ProviderSourceIdentity is not { } id || !Names(content, parent, ct).TryGetValue(item.Name, out var now) || now != id)
            throw new RefusedException($"{item.Name} changed on the device since it was reviewed; nothing was changed. Refresh and review again.");
        return id;
    }

    /// <summary>The names a folder holds now, each with the first object of that name; names compare without case.</summary>
    private static Dictionary<string, string> Names(IPortableDeviceContent content, string parent, CancellationToken ct)
    {
        content.Properties(out var properties);
        var keys = Keys();
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in Children(content, parent, ct))
            names.TryAdd(Describe(properties, keys, id).Name, id);
        return names;
    }

    private string CreateFolderIn(string device, IPortableDeviceContent content, string parent, string path, string name)
    {
        var values = (IPortableDeviceValues)new PortableDeviceValuesClass();
        values.SetStringValue(PortableDeviceApi.ObjectParentId, parent);
        values.SetStringValue(PortableDeviceApi.ObjectName, name);
        values.SetStringValue(PortableDeviceApi.ObjectOriginalFileName, name);
        values.SetGuidValue(PortableDeviceApi.ObjectContentType, PortableDeviceApi.ContentTypeFolder);
        values.SetGuidValue(PortableDeviceApi.ObjectFormat, PortableDeviceApi.FormatPropertiesOnly);
        nint created = 0;
        content.CreateObjectWithPropertiesOnly(values, ref created);
        try
        {
            var id = Marshal.PtrToStringUni(created) ?? throw new IOException("The device created the folder without naming it.");
            lock (_gate) _objects[(device, path)] = id;
            return id;
        }
        finally { Marshal.FreeCoTaskMem(created); }
    }

    /// <summary>
    /// Writes one new file from <paramref name="source"/>: exactly <paramref name="length"/> bytes,
    /// whose SHA-256 must be <paramref name="sha256"/> when one was reviewed. Bytes that differ are
    /// never committed, so the device keeps no part of them.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private string CreateFileIn(string device, IPortableDeviceContent content, string parent, string path, string name,
        Stream source, long length, string? sha256, Action<long> progress, CancellationToken ct)
    {
        var values = (IPortableDeviceValues)new PortableDeviceValuesClass();
        values.SetStringValue(PortableDeviceApi.ObjectParentId, parent);
        values.SetStringValue(PortableDeviceApi.ObjectName, Path.GetFileNameWithoutExtension(name) is { Length: > 0 } title ? title : name);
        values.SetStringValue(PortableDeviceApi.ObjectOriginalFileName, name);
        values.SetUnsignedLargeIntegerValue(PortableDeviceApi.ObjectSize, (ulong)length);
        values.SetGuidValue(PortableDeviceApi.ObjectContentType, PortableDeviceApi.ContentTypeGenericFile);
        values.SetGuidValue(PortableDeviceApi.ObjectFormat, PortableDeviceApi.FormatUnspecified);
        uint optimal = 0;
        nint cookie = 0;
        content.CreateObjectWithPropertiesAndData(values, out var stream, ref optimal, ref cookie);
        if (cookie != 0) Marshal.FreeCoTaskMem(cookie);
        var data = (IPortableDeviceDataStream)stream;
        var committed = false;
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[Math.Clamp((int)optimal, 64 * 1024, 1 << 20)];
            long total = 0;
            int read;
            while ((read = source.Read(buffer)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                total += read;
                if (total > length) throw new RefusedException($"{name} grew after it was reviewed; it was not copied.");
                hash.AppendData(buffer, 0, read);
                stream.Write(buffer, read, 0);
                progress(read);
            }
            if (total != length) throw new RefusedException($"{name} shrank after it was reviewed; it was not copied.");
            if (sha256 is not null && !Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new RefusedException($"{name} changed after it was reviewed; it was not copied.");
            stream.Commit(0 /* STGC_DEFAULT */);
            committed = true;
            data.GetObjectID(out var id);
            lock (_gate) _objects[(device, path)] = id;
            return id;
        }
        finally
        {
            if (!committed)
                try { data.Cancel(); }
                catch (COMException) { }
            Marshal.ReleaseComObject(stream);
        }
    }

    /// <summary>One copy onto a reviewed device folder: folders and files created below it, by relative path.</summary>
    [SupportedOSPlatform("windows")]
    internal sealed class MtpUpload(MtpProvider provider, Location folder, IPortableDeviceContent content, string root,
        Dictionary<string, string> names)
    {
        private readonly Dictionary<string, string> _folders = new(StringComparer.Ordinal) { [""] = root };

        /// <summary>Whether the reviewed folder held this name when the copy began (names compare without case).</summary>
        internal bool Occupied(string name) => names.ContainsKey(name);

        /// <summary>Creates the folder at <paramref name="relative"/> ("a/b"); its parent was created first.</summary>
        internal void CreateFolder(string relative) => Call(() =>
        {
            var (parent, name) = Split(relative);
            _folders[relative] = provider.CreateFolderIn(folder.Session!, content, _folders[parent], Join(folder.Path, relative), name);
        });

        /// <summary>Writes the file at <paramref name="relative"/> from <paramref name="source"/>.</summary>
        internal void CreateFile(string relative, Stream source, long length, string? sha256, Action<long> progress, CancellationToken ct) => Call(() =>
        {
            var (parent, name) = Split(relative);
            provider.CreateFileIn(folder.Session!, content, _folders[parent], Join(folder.Path, relative), name, source, length, sha256, progress, ct);
        });

        private void Call(Action call)
        {
            try { call(); }
            catch (COMException e)
            {
                provider.Forget(folder.Session!);
                throw new IOException(e.Message, e);
            }
        }

        private static (string Parent, string Name) Split(string relative) =>
            relative.LastIndexOf('/') is var slash and >= 0 ? (relative[..slash], relative[(slash + 1)..]) : ("", relative);
    }
}

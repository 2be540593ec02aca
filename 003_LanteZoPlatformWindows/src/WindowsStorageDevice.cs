using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>How the disk under a volume is attached: storage changes are qualified on fixed internal disks only.</summary>
internal static partial class WindowsStorageDevice
{
    internal enum Attachment { Unknown, Fixed, HotPlug }

    /// <param name="BusType">STORAGE_BUS_TYPE of the disk; -1 when Windows did not say.</param>
    internal sealed record Description(Attachment Attachment, int BusType);

    private const uint QueryProperty = 0x002D1400, GetHotplugInfo = 0x002D0C14;

    /// <summary>
    /// Reads the storage device descriptor (IOCTL_STORAGE_QUERY_PROPERTY) and the hot-plug information
    /// (IOCTL_STORAGE_GET_HOTPLUG_INFO) of the volume with this GUID. USB, FireWire, SD and MMC buses,
    /// removable media and hot-pluggable devices count as hot-plug.
    /// </summary>
    internal static unsafe Description Describe(string volumeGuid)
    {
        if (!Guid.TryParse(volumeGuid, out var guid)) return new(Attachment.Unknown, -1);
        using var volume = CreateFileW(@"\\.\Volume{" + guid.ToString("D") + "}", 0, 3 /* share read, write */, 0,
            3 /* OPEN_EXISTING */, 0, 0);
        if (volume.IsInvalid) return new(Attachment.Unknown, -1);
        Span<byte> query = stackalloc byte[12]; // StorageDeviceProperty, PropertyStandardQuery
        query.Clear();
        Span<byte> descriptor = stackalloc byte[1024];
        descriptor.Clear();
        uint returned;
        bool ok;
        fixed (byte* input = query)
        fixed (byte* output = descriptor)
            ok = DeviceIoControl(volume, QueryProperty, input, (uint)query.Length, output, (uint)descriptor.Length, out returned, 0);
        if (!ok || returned < 32) return new(Attachment.Unknown, -1);
        bool removable = descriptor[10] != 0;
        int bus = (int)BinaryPrimitives.ReadUInt32LittleEndian(descriptor[28..]);
        Span<byte> hotplug = stackalloc byte[8];
        hotplug.Clear();
        fixed (byte* output = hotplug)
            ok = DeviceIoControl(volume, GetHotplugInfo, null, 0, output, (uint)hotplug.Length, out returned, 0);
        if (!ok || returned < 8) return new(Attachment.Unknown, bus);
        bool hotPlugged = hotplug[4] != 0 || hotplug[5] != 0 || hotplug[6] != 0;
        return new(removable || hotPlugged || bus is 4 /* 1394 */ or 7 /* USB */ or 0xC /* SD */ or 0xD /* MMC */
            ? Attachment.HotPlug : Attachment.Fixed, bus);
    }

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition,
        uint flags, nint template);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool DeviceIoControl(SafeFileHandle device, uint code, void* input, uint inputLength,
        void* output, uint outputLength, out uint returned, nint overlapped);
}

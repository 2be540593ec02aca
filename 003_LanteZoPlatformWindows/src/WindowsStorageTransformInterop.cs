using System.Runtime.InteropServices;

namespace LanteZo.Platform.Windows;

/// <summary>The native EFS status call and attribute bits the storage adapter's EFS bindings use.</summary>
internal static partial class WindowsStorageTransformInterop
{
    internal const uint FileAttributeReparsePoint = 0x400;

    /// <summary>
    /// FileEncryptionStatusW: 0 encryptable, 1 encrypted, 2 system file, 3 root folder, 4 system folder,
    /// 5 unknown, 6 file system without EFS, 7 user disallowed, 8 read-only, 9 folder disallowed.
    /// </summary>
    internal static bool EncryptionStatus(string path, out uint status) => FileEncryptionStatusW(path, out status);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FileEncryptionStatusW(string path, out uint status);
}

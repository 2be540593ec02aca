using System.Runtime.InteropServices;

namespace LanteZo.Platform.Windows.Native;

/// <summary>Volume and drive queries of kernel32 that the file operations use.</summary>
internal static unsafe class NativeMethods
{
    internal const uint DRIVE_FIXED = 3;

    /// <summary>Writes the mount point that holds <paramref name="path"/> (such as "C:\") into
    /// <paramref name="root"/>, NUL-terminated.</summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetVolumePathNameW")]
    internal static extern bool GetVolumePathName(string path, char* root, int length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetDriveTypeW")]
    internal static extern uint GetDriveType(string root);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetDiskFreeSpaceExW")]
    internal static extern bool GetDiskFreeSpaceEx(string directory, out ulong freeBytesAvailableToCaller,
        out ulong totalBytes, out ulong totalFreeBytes);
}

/// <summary>WIN32_FIND_STREAM_DATA: one data stream's size and its ":name:$DATA" (MAX_PATH + 36 characters).</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal unsafe struct WIN32_FIND_STREAM_DATA
{
    public long StreamSize;
    public fixed char cStreamName[296];
}

/// <summary>COPYFILE2_EXTENDED_PARAMETERS: the flags, cancel flag and progress callback of CopyFile2.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct COPYFILE2_EXTENDED_PARAMETERS
{
    public uint dwSize;
    public uint dwCopyFlags;
    public int* pfCancel;
    public nint pProgressRoutine;
    public nint pvCallbackContext;
}

/// <summary>BY_HANDLE_FILE_INFORMATION as read for an edit copy: attributes, times, volume serial,
/// size, links and the 64-bit file index.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct EditCopyFileInformation
{
    public uint FileAttributes;
    public uint CreationTimeLow, CreationTimeHigh;
    public uint LastAccessTimeLow, LastAccessTimeHigh;
    public uint LastWriteTimeLow, LastWriteTimeHigh;
    public uint VolumeSerialNumber;
    public uint FileSizeHigh, FileSizeLow;
    public uint NumberOfLinks;
    public uint FileIndexHigh, FileIndexLow;
}

/// <summary>BY_HANDLE_FILE_INFORMATION as read for an EFS copy check.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct EfsCopyFileInformation
{
    public uint FileAttributes;
    public uint CreationTimeLow, CreationTimeHigh;
    public uint LastAccessTimeLow, LastAccessTimeHigh;
    public uint LastWriteTimeLow, LastWriteTimeHigh;
    public uint VolumeSerialNumber;
    public uint FileSizeHigh, FileSizeLow;
    public uint NumberOfLinks;
    public uint FileIndexHigh, FileIndexLow;
}

using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>NTFS compression of one held file or folder: FSCTL_SET_COMPRESSION on the handle itself.</summary>
internal static partial class WindowsCompression
{
    private const uint SetCompression = 0x0009C040;
    private const ushort FormatNone = 0, FormatDefault = 1;

    /// <summary>What the native call returned: success, or the Win32 error it set.</summary>
    internal sealed record Call(bool Succeeded, int Error);

    /// <summary>
    /// Sets (Compress) or clears (Decompress) the NTFS compression of the held object. The call is made once,
    /// as admitted; the qualification hooks see it start, answer pending and return.
    /// </summary>
    internal static unsafe Call InvokeAdmitted(SafeFileHandle file, StorageAction action,
        Action<StorageAction, bool>? returned, Action<int>? pending, Action? starting)
    {
        ushort format = action switch
        {
            StorageAction.Compress => FormatDefault,
            StorageAction.Decompress => FormatNone,
            _ => throw new ArgumentOutOfRangeException(nameof(action), "Choose a compression action."),
        };
        starting?.Invoke();
        bool ok = DeviceIoControl(file, SetCompression, &format, sizeof(ushort), null, 0, out _, 0);
        int error = ok ? 0 : Marshal.GetLastPInvokeError();
        if (error == 997 /* ERROR_IO_PENDING */) pending?.Invoke(error);
        returned?.Invoke(action, ok);
        return new Call(ok, error);
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool DeviceIoControl(SafeFileHandle device, uint code, void* input, uint inputLength,
        void* output, uint outputLength, out uint returned, nint overlapped);
}

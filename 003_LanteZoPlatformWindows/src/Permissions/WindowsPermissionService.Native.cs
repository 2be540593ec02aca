using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>The native plumbing of the permission reads: SMB protocol facts and NT status mapping.</summary>
internal sealed partial class WindowsPermissionService : IPermissionService
{
    /// <summary>The prefix GetFinalPathNameByHandle gives an SMB path opened by its UNC name.</summary>
    private const string UncPrefix = @"\\?\UNC\";

    /// <summary>Reparse point, offline, recall-on-open and recall-on-data-access: entries a permission walk never enters.</summary>
    private const uint UnsafeAttributes = 0x400u | 0x1000u | 0x40000u | 0x400000u;

    /// <summary>FILE_INFO_BY_HANDLE_CLASS FileRemoteProtocolInfo.</summary>
    private const int FileRemoteProtocolInfo = 13;
    /// <summary>The SMB (LAN Manager) network provider.</summary>
    private const uint WNNC_NET_LANMAN = 0x00020000;
    private const uint REMOTE_PROTOCOL_INFO_FLAG_OFFLINE = 0x00000002;
    private const uint SHI1005_FLAGS_DFS = 0x00000001, SHI1005_FLAGS_DFS_ROOT = 0x00000002;

    /// <summary>FILE_REMOTE_PROTOCOL_INFO with its SMB2 protocol-specific part.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct RemoteProtocolInfo
    {
        public ushort Version;
        public ushort Size;
        public uint Provider;
        public ushort Major;
        public ushort Minor;
        public ushort Revision;
        public ushort Reserved;
        public uint Flags;
        public fixed uint GenericReserved[8];
        public uint ServerCapabilities;
        public uint ShareCapabilities;
        public uint ShareFlags;
        public fixed uint ProtocolReserved[13];
    }

    [LibraryImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetInformation(SafeFileHandle file, int kind, void* information, uint size);

    [LibraryImport("ntdll.dll")]
    private static partial uint RtlNtStatusToDosError(int status);

    /// <summary>The Win32 error an NT status maps to.</summary>
    private static int StatusToDosError(int status) => (int)RtlNtStatusToDosError(status);

    /// <summary>The failure of one native step, naming the step and the Win32 error.</summary>
    private static Win32Exception NativeFailure(string operation, int error) =>
        new(error, operation + " failed: " + new Win32Exception(error).Message);
}

using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// Runs one security read or write with the privileges it needs enabled on a private copy of the
/// process token, impersonated by the calling thread alone and dropped again afterwards: a read
/// needs backup (and security for the SACL), a write backup and restore (and security for the
/// SACL), and the owner route take-ownership.
/// </summary>
internal static partial class WindowsFileSecurityPrivilege
{
    private const string Backup = "SeBackupPrivilege", Restore = "SeRestorePrivilege", Security = "SeSecurityPrivilege",
        TakeOwnership = "SeTakeOwnershipPrivilege";

    internal static T Read<T>(bool system, Func<T> read) =>
        (Run(system ? [Backup, Security] : [Backup], read) ?? throw PrivilegeNotHeld()).Result;

    internal static T Write<T>(bool audit, Func<T> write) =>
        (Run(audit ? [Backup, Restore, Security] : [Backup, Restore], write) ?? throw PrivilegeNotHeld()).Result;

    /// <summary>The WriteOwner route; null when the token cannot take ownership, so the caller writes the whole descriptor instead.</summary>
    internal static T? WithOwnerAccess<T>(Func<T?> write) where T : class =>
        Run([Backup, TakeOwnership], write)?.Result;

    private static Win32Exception PrivilegeNotHeld() =>
        new(1314, "The security change needs a privilege this account does not hold.");

    /// <summary>Null when a privilege could not be enabled; otherwise the action's result.</summary>
    private static Box<T>? Run<T>(string[] privileges, Func<T> action)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (!ImpersonateSelf(2 /* SecurityImpersonation */))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The thread could not take a private copy of the process token.");
        try
        {
            // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, opened as the process so the thread's own
            // impersonation does not decide the open.
            if (!OpenThreadToken(GetCurrentThread(), 0x0020 | 0x0008, true, out var token))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "The thread token could not be opened.");
            using (token)
            {
                foreach (var name in privileges)
                {
                    if (!LookupPrivilegeValue(null, name, out var luid))
                        throw new Win32Exception(Marshal.GetLastPInvokeError(), "The privilege " + name + " is unknown.");
                    var state = new TokenPrivilege { Count = 1, Luid = luid, Attributes = 0x2 /* SE_PRIVILEGE_ENABLED */ };
                    if (!AdjustTokenPrivileges(token, false, ref state, 0, 0, 0))
                        throw new Win32Exception(Marshal.GetLastPInvokeError(), "The privilege " + name + " could not be enabled.");
                    // ERROR_NOT_ALL_ASSIGNED: the token does not hold this privilege.
                    if (Marshal.GetLastPInvokeError() == 1300) return null;
                }
            }
            return new Box<T>(action());
        }
        finally
        {
            if (!RevertToSelf()) Environment.FailFast("The thread could not drop its privileged token.");
        }
    }

    private sealed record Box<T>(T Result);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ImpersonateSelf(int level);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool RevertToSelf();

    [LibraryImport("kernel32.dll")]
    private static partial nint GetCurrentThread();

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenThreadToken(nint thread, uint access, [MarshalAs(UnmanagedType.Bool)] bool openAsSelf, out SafeFileHandle token);

    [LibraryImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool LookupPrivilegeValue(string? system, string name, out long luid);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AdjustTokenPrivileges(SafeFileHandle token, [MarshalAs(UnmanagedType.Bool)] bool disableAll,
        ref TokenPrivilege state, uint length, nint previous, nint returnLength);
}

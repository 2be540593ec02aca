/*
 * Thin P/Invoke layer behind IWindowsOwnershipNative that reports Win32 failures as integer error
 * codes instead of throwing. Open wraps CreateFileW, Owner reads the owner SID from a handle's
 * security descriptor as an S-1-… string, and Volume reads the file-system name and flags. LookUp
 * turns a principal's hex-encoded binary SID into an account name and domain. Unmanaged memory
 * allocated or returned here is released in finally blocks, and a failed lookup reports the buffer
 * sizes Windows asked for so the caller can retry.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// Seam that lets WindowsOwnership run against a replacement implementation. Open is expected to
/// set error to a nonzero code whenever the returned handle is invalid.
/// </summary>
internal interface IWindowsOwnershipNative
{
    SafeFileHandle Open(string extendedPath, uint access, uint share, uint creation, uint attributes, out int error);
    int Owner(SafeFileHandle handle, out string? sid);
    OwnershipVolume Volume(SafeFileHandle handle);
    WindowsPrincipalLookup LookUp(Principal principal, int nameCapacity, int domainCapacity);
}

/// <summary>
/// On success, Name, Domain and Use are filled and the Required fields hold the lengths Windows
/// returned. On failure, only Error and the Required sizes are set.
/// </summary>
internal readonly record struct WindowsPrincipalLookup(int Error, string? Name = null, string? Domain = null, uint Use = 0,
    uint RequiredName = 0, uint RequiredDomain = 0);

internal sealed class WindowsOwnershipNative : IWindowsOwnershipNative
{
    /// <summary>
    /// Win32 error codes compared by WindowsOwnership against native return values.
    /// </summary>
    public const int ErrorInsufficientBuffer = 122;
    public const int ErrorNoneMapped = 1332;
    public const int ErrorInvalidFunction = 1;
    public const int ErrorAccessDenied = 5;
    public const int ErrorFileNotFound = 2;
    public const int ErrorPathNotFound = 3;
    public const int ErrorSharingViolation = 32;
    public const int ErrorLockViolation = 33;
    public const int ErrorInvalidParameter = 87;
    public const int ErrorNotSupported = 50;
    /// <summary>
    /// Access, share, creation, flag and information values passed straight to the Win32 calls.
    /// </summary>
    public const uint OwnerSecurityInformation = 0x00000001;
    public const uint PersistentAcls = 0x00000008;
    public const int OpenExisting = 3;
    public const uint ReadControl = 0x00020000;
    public const uint ShareReadWrite = 0x00000003;
    public const uint ShareDelete = 0x00000004;
    public const uint BackupSemantics = 0x02000000;
    public const uint OpenReparsePoint = 0x00200000;
    /// <summary>
    /// SID use values that WindowsOwnership.LookUp turns into labels.
    /// </summary>
    public const int SidNameUser = 1;
    public const int SidNameGroup = 2;
    public const int SidNameAlias = 4;
    public const int SidNameWellKnownGroup = 5;
    public const int SidNameDeletedAccount = 6;
    public const int SidNameComputer = 9;

    public SafeFileHandle Open(string path, uint access, uint share, uint creation, uint flags, out int error)
    {
        var handle = CreateFileW(path, access, share, IntPtr.Zero, creation, flags, IntPtr.Zero);
        // The last error is read immediately after the call and only on failure; success reports
        // 0. The caller owns and disposes the handle.
        error = handle.IsInvalid ? Marshal.GetLastPInvokeError() : 0;
        return handle;
    }

    public int Owner(SafeFileHandle handle, out string? sid)
    {
        sid = null;
        IntPtr descriptor = IntPtr.Zero;
        try
        {
            // Only the owner pointer is requested, and the group, DACL and SACL arguments are
            // zero. GetSecurityInfo returns its error code directly rather than through the last
            // error.
            var error = GetSecurityInfo(handle, 1, OwnerSecurityInformation, out var owner, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out descriptor);
            if (error != 0)
            {
                return error;
            }
            // A null or invalid owner pointer is reported as ErrorInvalidParameter, the same code
            // used for caught exceptions.
            if (owner == IntPtr.Zero || !IsValidSid(owner))
            {
                return ErrorInvalidParameter;
            }
            // The owner SID lives inside the descriptor, so it is copied into a managed array
            // before the finally block frees the descriptor.
            var length = SidLength(owner);
            var copy = new byte[length];
            Marshal.Copy(owner, copy, 0, length);
            sid = new SecurityIdentifier(copy, 0).Value;
            return 0;
        }
        catch (Exception exception) when (exception is ArgumentException or Win32Exception or SecurityException or UnauthorizedAccessException)
        {
            return ErrorInvalidParameter;
        }
        finally
        {
            // The descriptor owns the queried owner SID, so it must be released rather than freed separately.
            if (descriptor != IntPtr.Zero)
            {
                _ = LocalFree(descriptor);
            }
        }
    }

    public OwnershipVolume Volume(SafeFileHandle handle)
    {
        // Buffers of 260 characters each for the volume name and the file-system name.
        var name = new char[260];
        var file = new char[260];
        var volume = GetVolumeInformationByHandleW(handle, name, (uint)name.Length, out _, out _, out var flags, file, (uint)file.Length);
        var error = volume ? 0 : Marshal.GetLastPInvokeError();
        // The file-system name is cut at the first NUL, or taken as the whole buffer if there is
        // none. On failure it is empty, and the flags value is passed through unchecked.
        return new(error, volume ? new string(file, 0, Array.IndexOf(file, '\0') is >= 0 and var index ? index : file.Length) : "", flags);
    }

    public WindowsPrincipalLookup LookUp(Principal principal, int nameCapacity, int domainCapacity)
    {
        IntPtr sid = IntPtr.Zero;
        try
        {
            // Authority is read as hex pairs, two characters per byte, so "0102" gives {0x01,
            // 0x02}; an odd trailing character is dropped by the integer division.
            var binary = new byte[principal.Authority.Length / 2];
            for (var index = 0; index < binary.Length; index++)
            {
                binary[index] = byte.Parse(principal.Authority.AsSpan(index * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            // Building a SecurityIdentifier checks the bytes and yields its binary form. That form
            // is copied into unmanaged memory because LookupAccountSidW takes a pointer.
            var security = new SecurityIdentifier(binary, 0);
            var bytes = new byte[security.BinaryLength];
            security.GetBinaryForm(bytes, 0);
            sid = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, sid, bytes.Length);
            return LookUp(sid, nameCapacity, domainCapacity);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or Win32Exception or SecurityException or UnauthorizedAccessException)
        {
            // Parse and SID-construction failures collapse into the fixed code 6, which
            // WindowsOwnership.LookUp renders through its Message helper.
            return new WindowsPrincipalLookup(6);
        }
        finally
        {
            if (sid != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(sid);
            }
        }
    }

    /// <summary>
    /// Capacities are character counts; passing null as the system name makes Windows resolve the
    /// SID on the local computer.
    /// </summary>
    private static WindowsPrincipalLookup LookUp(IntPtr sid, int nameCapacity, int domainCapacity)
    {
        var name = new char[nameCapacity];
        var domain = new char[domainCapacity];
        uint nameLength = (uint)nameCapacity;
        uint domainLength = (uint)domainCapacity;
        var ok = LookupAccountSidW(null, sid, name, ref nameLength, domain, ref domainLength, out var use);
        var error = ok ? 0 : Marshal.GetLastPInvokeError();
        // On failure Windows has rewritten nameLength and domainLength to the sizes it needs, and
        // the caller retries with them. On success both strings are cut at their first NUL.
        return ok
            ? new(error, new string(name, 0, Array.IndexOf(name, '\0') is >= 0 and var value ? value : name.Length),
                new string(domain, 0, Array.IndexOf(domain, '\0') is >= 0 and var index ? index : domain.Length), use, nameLength, domainLength)
            : new(error, RequiredName: nameLength, RequiredDomain: domainLength);
    }

    /// <summary>
    /// Group, DACL and SACL are plain IntPtr parameters, so callers pass zero to skip them.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "GetSecurityInfo", SetLastError = true)]
    private static extern int GetSecurityInfo(SafeFileHandle handle, int objectType, uint securityInfo, out IntPtr owner, IntPtr group,
        IntPtr dacl, IntPtr sacl, out IntPtr descriptor);
    [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// The handle is returned as a SafeFileHandle, so disposing it closes the native handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool IsValidSid(IntPtr sid);
    [DllImport("advapi32.dll", EntryPoint = "GetLengthSid", SetLastError = true)]
    private static extern int SidLength(IntPtr sid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false)]
    private static extern bool GetVolumeInformationByHandleW(SafeFileHandle file, [Out] char[] name, uint nameLength,
        out uint serial, out uint maxPath, out uint flags, [Out] char[] fileSystem, uint fileSystemLength);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupAccountSidW(string? system, IntPtr sid,
        [Out] char[] name, ref uint nameLength, [Out] char[] domain, ref uint domainLength, out uint use);
}

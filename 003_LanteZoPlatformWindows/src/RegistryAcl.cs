/*
 * Fetches the owner, group and DACL of an open key by calling RegGetKeySecurity twice: once to
 * size the buffer and once to fill it. It then parses the bytes into a RawSecurityDescriptor.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>Reads the security descriptor of an open Registry key through its handle.</summary>
internal static class RegistryAcl
{
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>The owner, group and DACL of the key.</summary>
    internal static RawSecurityDescriptor ReadDescriptor(SafeRegistryHandle key)
    {
        const uint information = 0x1 | 0x2 | 0x4;
        var length = 0u;
        // With no buffer the call is expected to fail with ErrorInsufficientBuffer and set length;
        // success, or any size of zero, is still thrown, as ErrorInsufficientBuffer when status is
        // 0.
        var status = RegGetKeySecurity(key, information, null, ref length);
        if (status != ErrorInsufficientBuffer || length == 0)
            throw new Win32Exception(status == 0 ? ErrorInsufficientBuffer : status);
        var buffer = new byte[length];
        status = RegGetKeySecurity(key, information, buffer, ref length);
        if (status != 0) throw new Win32Exception(status);
        return new RawSecurityDescriptor(buffer, 0);
    }

    [DllImport("advapi32.dll")]
    private static extern int RegGetKeySecurity(SafeRegistryHandle key, uint information, byte[]? descriptor, ref uint length);
}

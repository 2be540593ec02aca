/*
 * Throws an IOException when the identify callback's result for an opened handle differs from the
 * expected identity, including when the callback returns null.
 */
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

public static class OpenedSourceIdentity
{
    public static void RequireMatch(SafeFileHandle handle, string? expected,
        Func<SafeFileHandle, string?> identify)
    {
        // A null or empty expected value skips the check, and identify is never called.
        if (string.IsNullOrEmpty(expected)) return;
        var actual = identify(handle);
        if (!string.Equals(expected, actual, StringComparison.Ordinal))
            throw new IOException("The source changed or its open-file identity could not be checked. Open it again.");
    }
}

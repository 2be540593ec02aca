/*
 * Declares libc openat and mkdirat, which take a directory descriptor and a UTF-8 leaf name and
 * set the last error for the caller to read on failure.
 */
using System.Runtime.InteropServices;

namespace LanteZo.Core.Jobs;

internal static partial class LinuxReviewedCreateLeaf
{
    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(int directory, string leaf, int flags, uint mode);

    [LibraryImport("libc", EntryPoint = "mkdirat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int MkdirAt(int directory, string leaf, uint mode);
}

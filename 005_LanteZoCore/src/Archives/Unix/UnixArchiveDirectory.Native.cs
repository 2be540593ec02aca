using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives.Unix;

internal sealed partial class UnixArchiveDirectory
{
    [LibraryImport("libc", EntryPoint = "unlinkat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int RemoveAt(int directory, string path, int flags);

    /// <summary>openat with the caller's flags, which include no-follow, so a link name is never resolved.</summary>
    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAtNoFollow(int directory, string path, int flags, uint mode);
}

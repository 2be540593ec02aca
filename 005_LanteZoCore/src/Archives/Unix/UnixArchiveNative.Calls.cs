using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives.Unix;

/// <summary>The libc entry points the Unix archive storage opens, creates and renames through.</summary>
internal static partial class UnixArchiveNative
{
    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Open(string path, int flags);

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(int directory, string path, int flags);

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(int directory, string path, int flags, uint mode);

    /// <summary>
    /// openat on macOS ARM64, where the variadic mode is passed on the stack: the five unused
    /// register arguments push it there.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int EditOpenAtMacArm64(int directory, string path, int flags,
        int unused1, int unused2, int unused3, int unused4, int unused5, uint mode);

    /// <summary>macOS openx_np, which creates the file with the given file security (mode and ACL).</summary>
    [LibraryImport("libc", EntryPoint = "openx_np", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenX(string path, int flags, nint security);

    [LibraryImport("libc", EntryPoint = "mkdirat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int EditMkdirAt(int directory, string path, uint mode);

    /// <summary>macOS renameatx_np; flag 4 (RENAME_EXCL) refuses an existing target.</summary>
    [LibraryImport("libc", EntryPoint = "renameatx_np", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int EditRenameMac(int fromDirectory, string from, int toDirectory, string to, uint flags);

    /// <summary>Linux renameat2; flag 1 (RENAME_NOREPLACE) refuses an existing target.</summary>
    [LibraryImport("libc", EntryPoint = "renameat2", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int EditRenameLinux(int fromDirectory, string from, int toDirectory, string to, uint flags);
}

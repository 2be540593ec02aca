/*
 * Opens one existing entry directly under Root as a read-only private file and declares the libc
 * calls used to work on entries relative to an open directory handle. OpenRead checks the name
 * first and then calls Verify before touching the file system. It opens the entry, runs Private on
 * the handle and takes the shared inventory lock unless the entry is a capacity token. Only then
 * does the handle pass to a PrivateFile. A missing entry is reported as FileNotFoundException and
 * any other open failure propagates unchanged.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Analysis;

public sealed partial class UnixAnalysisPrivateDirectory
{
    /// <summary>
    /// Opens one existing private entry for reading under a shared lock. The entry must have
    /// exactly one name; a missing entry throws FileNotFoundException. A capacity token is opened
    /// unlocked: its only lock is TryLockCapacity's, which another owner's hold of the slot refuses.
    /// </summary>
    internal override AnalysisPrivateFile OpenRead(string name)
    {
        // Keeps the name to a single entry under Root: "a/b", "." and ".." are refused, and an
        // embedded NUL would end the UTF-8 string early once it reaches native code.
        if (string.IsNullOrEmpty(name) || name is "." or ".." || name.Contains('/') || name.Contains('\0'))
            throw new ArgumentException("A private entry name is required.", nameof(name));
        Verify();
        OwnedHandle owned;
        // Native error 2 is ENOENT, so only a missing entry becomes FileNotFoundException; other
        // IOExceptions, including permission errors, pass through as they are.
        try { owned = OpenOwned(Root, name, FileFlags, 0); }
        catch (IOException error) when (error.InnerException is Win32Exception { NativeErrorCode: 2 })
        { throw new FileNotFoundException("The private analysis entry does not exist.", name, error); }
        // From here until PrivateFile takes it, the handle belongs to this method, so if Private
        // or the lock throws, the catch disposes it and no descriptor is left open.
        try { Private(owned.Handle, false, 1); if (!AnalysisPrivateNames.IsCapacityToken(name)) LockInventoryRead(owned.Handle); return new PrivateFile(this, owned, false); }
        catch { owned.Dispose(); throw; }
    }

    /// <summary>
    /// Every import sets SetLastError so errno can be read after a -1 return, and every import
    /// marshals entry names as UTF-8.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "mkdirat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int MkdirAt(SafeHandle directory, string name, uint mode);

    [LibraryImport("libc", EntryPoint = "unlinkat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int UnlinkAt(SafeHandle directory, string name, int flags);

    /// <summary>
    /// Takes the directory as a raw int rather than a SafeHandle, so the caller must keep that
    /// descriptor open for the whole call.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "openat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int OpenAt(int directory, string name, int flags, uint mode);

    /// <summary>openat for Darwin Arm64, whose variadic mode is read from the stack after five register fillers.</summary>
    [LibraryImport("libc", EntryPoint = "openat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int OpenAtDarwinArm64(int directory, string name, int flags, int filler1, int filler2, int filler3, int filler4, int filler5, uint mode);

    /// <summary>
    /// fclonefileat is a macOS call that clones the file open on source as a new name in the target
    /// directory.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fclonefileat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int CloneFileAt(SafeHandle source, SafeHandle directory, string name, uint flags);

    [LibraryImport("libc", EntryPoint = "linkat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int LinkAt(SafeHandle oldDirectory, string oldName, SafeHandle newDirectory, string newName, int flags);

    /// <summary>
    /// renameat atomically replaces an existing target name, so the target never appears to be
    /// missing.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "renameat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int RenameReplacementAt(SafeHandle oldDirectory, string oldName, SafeHandle newDirectory, string newName);

    /// <summary>
    /// The macOS and Linux rename variants both take a flags word that is passed through as given.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "renameatx_np", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int RenameMaintenanceMac(SafeHandle oldDirectory, string oldName, SafeHandle newDirectory, string newName, uint flags);

    [LibraryImport("libc", EntryPoint = "renameat2", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int RenameMaintenanceLinux(SafeHandle oldDirectory, string oldName, SafeHandle newDirectory, string newName, uint flags);
}

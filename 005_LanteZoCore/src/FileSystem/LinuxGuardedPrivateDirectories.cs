/*
 * Creates or verifies a Linux directory path so it ends as a private folder owned by the current
 * user on local ext4 storage. It walks down from the root one component at a time, opening each
 * step relative to the previous directory handle instead of resolving the full path again. At the
 * end the final folder's mode is set, rechecked, and compared with a fresh open of the full path.
 */
using System.Runtime.InteropServices;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.Jobs;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

internal static partial class LinuxGuardedPrivateDirectories
{
    [LibraryImport("libc", EntryPoint = "fchmod", SetLastError = true)]
    private static partial int FChmod(int descriptor, uint mode);

    internal static void Ensure(string path, Action<string>? beforeCreate = null)
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException();
        // The path must be absolute and already equal its normalized form, so segments such as ..
        // are rejected instead of resolved.
        if (!Path.IsPathFullyQualified(path) ||
            path != Path.GetFullPath(path))
            throw new IOException("A normalized absolute Linux state folder is required.");
        PathUtil.RefuseAmbiguousUnixName(path);

        using var cursor = UnixArchiveNative.PinDirectory("/");
        var current = cursor;
        var currentPath = "/";
        try
        {
            foreach (var component in path.Split(
                         '/', StringSplitOptions.RemoveEmptyEntries))
            {
                UnixArchiveNative.Leaf(component);
                var candidatePath = Path.Join(currentPath, component);
                var before = UnixFiles.StatChild(current, component);
                // An existing component must be a real directory, and a link or any other kind of
                // entry stops the walk; null means the entry does not exist yet.
                if (before is { IsLink: true } or
                    not (null or { IsDirectory: true }))
                    throw new IOException(
                        "A Linux state folder path contains a link or non-directory.");
                if (before is null) beforeCreate?.Invoke(candidatePath);
                SafeFileHandle next;
                if (before is null)
                {
                    try
                    {
                        next = UnixArchiveNative.CreateEditDirectory(
                            current, component, UnixPermissions.CurrentUserId,
                            CancellationToken.None, null);
                    }
                    catch (ArchiveWriteException exception) when (
                        exception.InnerException is IOException { HResult: 17 })
                    {
                        // HResult 17 on creation is treated as a competitor creating the same
                        // component first. That directory is kept only if it has mode exactly 448
                        // and belongs to the current user; otherwise its handle is released before
                        // throwing.
                        next = UnixArchiveNative.ChildDirectory(current, component);
                        if (UnixFiles.Stat(next) is not { IsDirectory: true } competitor ||
                            competitor.Mode != 448u ||
                            competitor.Owner != UnixPermissions.CurrentUserId)
                        {
                            next.Dispose();
                            throw new IOException(
                                "A competing Linux state folder is not private.");
                        }
                    }
                }
                else
                {
                    next = UnixArchiveNative.ChildDirectory(current, component);
                }
                // The using declaration owns the root cursor, so only intermediate handles are
                // disposed as the walk advances.
                if (!ReferenceEquals(current, cursor)) current.Dispose();
                current = next;
                currentPath = candidatePath;
            }

            var observed = UnixFiles.Stat(current);
            if (observed is not
                    { IsDirectory: true, IsLink: false } info ||
                info.Owner != UnixPermissions.CurrentUserId)
                throw new IOException(
                    "The Linux state folder is not owned by this account.");
            // The mode is set through the open handle, so it reaches the verified directory even
            // if the path is renamed meanwhile; it is re-read afterwards to confirm it held.
            if (FChmod(checked((int)current.DangerousGetHandle()),
                    448u) != 0)
                throw new IOException(
                    "The Linux state folder could not be made private.",
                    Marshal.GetLastPInvokeError());
            observed = UnixFiles.Stat(current);
            if (observed?.Mode != 448u)
                throw new IOException(
                    "The Linux state folder did not retain private permissions.");
            if (!JournalRecovery.IsLocalExt4(path, current))
                throw new IOException(
                    "The guarded Linux state folder must be on local ext4 storage.");

            // Reopening by full path and matching Identity against the handle checked above
            // detects the folder being moved or replaced during the walk.
            var final = UnixArchiveNative.PinDirectory(path);
            using (final)
            {
                observed = UnixFiles.Stat(final);
                if (observed?.Identity != info.Identity)
                    throw new IOException(
                        "The Linux state folder moved during startup.");
            }
        }
        finally
        {
            if (!ReferenceEquals(current, cursor)) current.Dispose();
        }
    }
}

using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Archives.Cab;

/// <summary>
/// The directory of a named cabinet, held open so its neighbours are looked up and opened inside
/// that very directory, never through a path that may have been swapped meanwhile. On Linux and
/// macOS a directory descriptor is held; elsewhere the directory is addressed by its full path.
/// With volume fallbacks an item whose native identity cannot be read is identified by its path,
/// length and change time instead.
/// </summary>
internal sealed partial class CabDirectory : IDisposable
{
    private const int MacDirectory = 0x00100000, MacNoFollow = 0x00000100, MacCloseOnExec = 0x01000000;
    private const int NonBlock = 0x800, MacNonBlock = 0x4;

    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenPath(string path, int flags);

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(SafeFileHandle directory, string name, int flags);

    private readonly SafeFileHandle? _handle;
    private readonly bool _volumeFallbacks;

    internal CabDirectory(string path, bool volumeFallbacks)
    {
        Path = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
        _volumeFallbacks = volumeFallbacks;
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            int flags = OperatingSystem.IsMacOS()
                ? MacDirectory | MacCloseOnExec
                : LinuxOpenFlags.Current.Directory | LinuxOpenFlags.CloseOnExec;
            int fd = OpenPath(Path, flags);
            if (fd < 0) throw Failure(Marshal.GetLastPInvokeError(), "The cabinet's folder could not be opened.");
            _handle = new SafeFileHandle(fd, true);
            Identity = UnixFiles.StatHandle(_handle) is { IsDirectory: true } stat
                ? stat.Identity.ToString()
                : throw new IOException("The cabinet's folder could not be identified.");
        }
        else
        {
            var info = new DirectoryInfo(Path);
            if (!info.Exists) throw new DirectoryNotFoundException("The cabinet's folder is not available.");
            Identity = Path + "|" + info.CreationTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    internal string Path { get; }

    /// <summary>The directory's own identity, compared when the directory is opened again.</summary>
    internal string Identity { get; }

    /// <summary>Lists the directory and observes every name in it.</summary>
    internal Dictionary<string, CabLeafState> ReadNames(CancellationToken ct)
    {
        var names = new Dictionary<string, CabLeafState>(StringComparer.Ordinal);
        foreach (string entry in Directory.EnumerateFileSystemEntries(Path))
        {
            ct.ThrowIfCancellationRequested();
            string leaf = System.IO.Path.GetFileName(entry);
            names[leaf] = _handle is null ? ObservePath(leaf) : ObserveUnixLeaf(leaf);
        }
        return names;
    }

    /// <summary>Observes one name inside the held directory without following a final link.</summary>
    internal CabLeafState ObserveUnixLeaf(string leaf)
    {
        if (_handle is null) return ObservePath(leaf);
        return UnixFiles.StatChild(_handle, leaf) is { } stat
            ? State(leaf, stat)
            : new CabLeafState(leaf, false, null, 0, null);
    }

    /// <summary>
    /// Opens a regular file of this directory for reading. Without followFinalLink a final link
    /// is refused; anything but a regular file is refused after the open.
    /// </summary>
    internal SafeFileHandle OpenRegular(string leaf, bool followFinalLink)
    {
        if (leaf.Length == 0 || leaf.Contains('/') || leaf.Contains('\\') || leaf is "." or "..")
            throw new IOException("The cabinet name does not name a file in its folder.");
        SafeFileHandle opened;
        if (_handle is null)
        {
            string full = System.IO.Path.Combine(Path, leaf);
            if (!followFinalLink && new FileInfo(full).LinkTarget is not null)
                throw new IOException("The cabinet neighbour is a link.");
            opened = File.OpenHandle(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        else
        {
            int flags = OperatingSystem.IsMacOS()
                ? MacCloseOnExec | MacNonBlock | (followFinalLink ? 0 : MacNoFollow)
                : LinuxOpenFlags.CloseOnExec | NonBlock | (followFinalLink ? 0 : LinuxOpenFlags.Current.NoFollow);
            int fd = OpenAt(_handle, leaf, flags);
            if (fd < 0) throw Failure(Marshal.GetLastPInvokeError(), "The cabinet neighbour could not be opened.");
            opened = new SafeFileHandle(fd, true);
            if (UnixFiles.StatHandle(opened) is not { IsRegular: true })
            {
                opened.Dispose();
                throw new IOException("The cabinet neighbour is not an ordinary file.");
            }
        }
        return opened;
    }

    /// <summary>Observes an opened file: whether it is regular, its identity, length and change token.</summary>
    internal static CabLeafState ObserveOpened(string leaf, SafeFileHandle handle, bool volumeFallbacks)
    {
        if (!OperatingSystem.IsWindows())
        {
            return UnixFiles.StatHandle(handle) is { } stat
                ? State(leaf, stat)
                : new CabLeafState(leaf, false, null, 0, null);
        }
        long length = RandomAccess.GetLength(handle);
        string? identity = volumeFallbacks ? leaf + "|" + length.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        return new CabLeafState(leaf, true, identity, length, length.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private CabLeafState ObservePath(string leaf)
    {
        var info = new FileInfo(System.IO.Path.Combine(Path, leaf));
        if (!info.Exists || info.LinkTarget is not null) return new CabLeafState(leaf, false, null, 0, null);
        string token = info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
            info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new CabLeafState(leaf, true, _volumeFallbacks ? info.FullName + "|" + token : null, info.Length, token);
    }

    private static CabLeafState State(string leaf, UnixStat stat) => new(
        leaf, stat.IsRegular && !stat.IsLink, stat.Identity.ToString(), stat.Size,
        stat.HasChangeTime ? $"{stat.Size}:{stat.ChangeSeconds}.{stat.ChangeNanoseconds:D9}" : null);

    private static IOException Failure(int error, string message) =>
        error is 2 or 20 ? new FileNotFoundException(message) : new IOException($"{message} (errno {error})", error);

    public void Dispose() => _handle?.Dispose();
}

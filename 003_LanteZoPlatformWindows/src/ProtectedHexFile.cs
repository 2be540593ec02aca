using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// The file a hex editor works on, held open by its handle for the whole session. On Windows the
/// handle shares reading only, so no other program can write the file while it is held; elsewhere
/// sharing is advisory and writers are not excluded.
/// </summary>
public sealed class ProtectedHexFile : IContentSource
{
    private readonly SafeFileHandle _file;
    private ContentRevision _revision;

    public ProtectedHexFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        LocalPath = Path.GetFullPath(path);
        // A file the account may write is held writable, so a save writes through this same handle.
        try { _file = File.OpenHandle(LocalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read); CanWrite = true; }
        catch (UnauthorizedAccessException) { _file = File.OpenHandle(LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read); }
        try
        {
            if (File.GetAttributes(_file).HasFlag(FileAttributes.Directory))
                throw new IOException("Only a file can be edited as bytes.");
            _revision = new ContentRevision(RandomAccess.GetLength(_file), File.GetLastWriteTimeUtc(_file).Ticks,
                OperatingSystem.IsWindows() ? Identity(_file).ToString() : null);
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    /// <summary>True where the held handle keeps every other writer out.</summary>
    public static bool ExcludesWriters => OperatingSystem.IsWindows();

    public string DisplayName => LocalPath;

    public string LocalPath { get; }

    public long Length => RandomAccess.GetLength(_file);

    public bool CanSeek => true;

    /// <summary>True when the held handle may write, so the file can be saved in place.</summary>
    public bool CanWrite { get; }

    internal SafeFileHandle Handle => _file;

    public int Read(long offset, Span<byte> buffer)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        return RandomAccess.Read(_file, buffer, offset);
    }

    /// <summary>Writes saved bytes through the held handle and flushes them to disk; the revision then follows the write.</summary>
    internal void WriteDurably(long offset, ReadOnlySpan<byte> bytes)
    {
        if (!CanWrite) throw new IOException("The file is held for reading only; it cannot be saved in place.");
        RandomAccess.Write(_file, bytes, offset);
        RandomAccess.FlushToDisk(_file);
        _revision = _revision with { Length = RandomAccess.GetLength(_file), ModifiedTicks = File.GetLastWriteTimeUtc(_file).Ticks };
    }

    /// <summary>The revision as opened or last saved; null once the held file's length or time has changed.</summary>
    public ContentRevision? GetRevision() =>
        RandomAccess.GetLength(_file) == _revision.Length && File.GetLastWriteTimeUtc(_file).Ticks == _revision.ModifiedTicks
            ? _revision : null;

    /// <summary>
    /// The identity of the object a handle holds: its volume serial and 128-bit file id, read
    /// from the handle itself, never from a path.
    /// </summary>
    public static FileIdentity Identity(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // FILE_ID_INFO: a 64-bit volume serial, then the 128-bit file id.
        var info = new byte[24];
        if (!GetFileInformationByHandleEx(handle, 18 /* FileIdInfo */, info, info.Length))
            throw new IOException("The identity of the held object could not be read.",
                new Win32Exception(Marshal.GetLastPInvokeError()));
        return new FileIdentity(BitConverter.ToUInt64(info, 0), Convert.ToHexString(info, 8, 16));
    }

    public void Dispose() => _file.Dispose();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, byte[] info, int length);
}

using System.Globalization;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// A text stamp of one file's revision: its identity, length and change times. A source still
/// holds while a fresh stamp equals the one taken when it was read.
/// </summary>
public static class SourceChangeToken
{
    /// <summary>The stamp of a held file, or null when it cannot be read.</summary>
    public static string? FromHandle(SafeFileHandle file)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return UnixFiles.Stat(file) is { } stat && stat.HasChangeTime
                    ? Format(stat.Identity.ToString(), stat.Size, stat.ChangeSeconds, stat.ChangeNanoseconds,
                        File.GetLastWriteTimeUtc(file).Ticks)
                    : null;
            return Format("windows", RandomAccess.GetLength(file), 0, 0, File.GetLastWriteTimeUtc(file).Ticks);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>The stamp of the file a path names (a final link is not followed), or null.</summary>
    public static string? FromPath(string path)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return UnixFiles.Stat(path, followLinks: false) is { IsRegular: true, HasChangeTime: true } stat
                    ? Format(stat.Identity.ToString(), stat.Size, stat.ChangeSeconds, stat.ChangeNanoseconds,
                        File.GetLastWriteTimeUtc(path).Ticks)
                    : null;
            using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return FromHandle(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether a current stamp still equals the expected one; an unknown stamp never holds.</summary>
    public static bool Holds(string? current, string? expected)
        => current is not null && expected is not null && string.Equals(current, expected, StringComparison.Ordinal);

    private static string Format(string identity, long length, long changeSeconds, long changeNanoseconds, long modifiedTicks)
        => string.Create(CultureInfo.InvariantCulture, $"{identity}|{length}|{changeSeconds}.{changeNanoseconds}|{modifiedTicks}");
}

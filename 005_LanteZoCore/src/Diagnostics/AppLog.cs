using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace LanteZo.Core.Diagnostics;

/// <summary>
/// LanteZo's log. Entries go to the trace listeners with their level and UTC time; every path in
/// an entry is replaced by its hash first (<see cref="LogRedaction"/>), so a log can be shared
/// without naming the user's files. The last entries are kept for the diagnostics view.
/// </summary>
public static class AppLog
{
    private const int Kept = 256;
    private static readonly Queue<string> Recent = new();

    public static void Info(string message) => Write("info", message);

    public static void Warn(string message) => Write("warn", message);

    public static void Warn(string message, Exception error) => Write("warn", message + ": " + error.GetType().Name + ": " + error.Message);

    /// <summary>The entries logged last, oldest first.</summary>
    public static IReadOnlyList<string> RecentEntries
    {
        get { lock (Recent) return [.. Recent]; }
    }

    /// <summary>The form a path takes in the log: its hash (a bare root stays as it is).</summary>
    public static string P(string? path) => path is null ? "(none)" : LogRedaction.HashPaths(path);

    /// <summary>A short stable hash of <paramref name="text"/>: the same text always logs the same token.</summary>
    public static string Hash(string text)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return "<path:" + Convert.ToHexString(digest, 0, 6).ToLowerInvariant() + ">";
    }

    private static void Write(string level, string message)
    {
        var entry = $"{DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss.fff'Z'} {level} {LogRedaction.HashPaths(message)}";
        lock (Recent)
        {
            Recent.Enqueue(entry);
            while (Recent.Count > Kept) Recent.Dequeue();
        }
        Trace.WriteLine(entry, "LanteZo");
    }
}

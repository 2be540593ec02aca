/*
 * Limits how many explorer requests may run at once across the app and defines the export side.
 * That side is an abstract destination that only this assembly can subclass, checks on output
 * folders and file names, the report format implied by a name, and the receipt and exceptions of
 * publishing. The admission count is one static value shared by every caller, and each successful
 * Acquire is balanced by disposing the returned owner.
 */
using System.IO;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>App-wide admission that caps concurrent explorer requests at eight.</summary>
internal static class AnalysisExplorerAdmission
{
    private static int s_active;
    internal static int Active => Volatile.Read(ref s_active);

    internal static IDisposable Acquire()
    {
        while (true)
        {
            // Compare-and-swap loop: the count is raised only if no other thread changed it since
            // it was read, so the cap of eight holds under concurrency; a lost race retries.
            var observed = Volatile.Read(ref s_active);
            if (observed >= 8)
                throw new InvalidOperationException(
                    "Eight explorer requests are still completing across open analyses. Wait before starting more explorer work.");
            if (Interlocked.CompareExchange(ref s_active, observed + 1, observed) == observed) return new Owner();
        }
    }

    private sealed class Owner : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            // Exchange makes Dispose idempotent, so a repeated dispose releases the slot only
            // once.
            if (Interlocked.Exchange(ref _released, 1) == 0) Interlocked.Decrement(ref s_active);
        }
    }
}

/// <summary>Opaque, App-unforgeable publication target.</summary>
public abstract class AnalysisExportDestination : IAnalysisScratchOwned, IDisposable
{
    internal abstract Stream Stream { get; }
    internal abstract void Verify();
    internal abstract (UInt128 Capacity, UInt128 Available) Space();
    internal abstract void FlushDurable();
    internal abstract void PublishNew(string name);
    public abstract void Dispose();

    /// <summary>
    /// The internal constructor keeps code outside this assembly from deriving a destination.
    /// </summary>
    internal AnalysisExportDestination()
    {
    }

    /// <summary>Exact absolute local folder with no dot-dot spelling.</summary>
    public static void ValidateFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // A path is rejected if it is relative, contains NUL, is ill-formed text, exceeds 262144
        // UTF-8 bytes, or has a '.' or '..' component between separators.
        if (!Path.IsPathFullyQualified(folder) || folder.Contains('\0') || !AnalysisPrivateInventoryStore.WellFormedText(folder) ||
            Encoding.UTF8.GetByteCount(folder) > 262144 ||
            folder.Split(Path.DirectorySeparatorChar).Any(static component => component is "." or ".."))
            throw new ArgumentException("Choose an absolute local output folder whose spelling can be preserved exactly.");
    }

    public static void ValidateName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Report extensions match case-insensitively through ReportFormatOf, but the other five
        // match only with exact case: 'Summary.HTML' passes, while 'data.JSONL' does not.
        if (name.Length > 120 ||
            !AnalysisNames.IsOrdinaryChild(name, true, null) || !AnalysisPrivateInventoryStore.WellFormedText(name) ||
            Encoding.UTF8.GetByteCount(name) > 240 ||
            name.StartsWith(".", StringComparison.Ordinal) ||
            (ReportFormatOf(name) is null &&
             !new[] { ".fcdsa", ".fcdsc", ".jsonl", ".svg", ".png" }.Any(
                 extension => name.EndsWith(extension, StringComparison.Ordinal))))
            throw new ArgumentException("Choose a portable output filename with the selected supported extension.");
    }

    /// <summary>
    /// Returns null for any extension other than .md, .html, .htm or .csv, which ValidateName then
    /// checks against its own list.
    /// </summary>
    public static AnalysisReportFormat? ReportFormatOf(string name) =>
        name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            ? AnalysisReportFormat.Markdown
            : name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
              name.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)
                ? AnalysisReportFormat.Html
                : name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                    ? AnalysisReportFormat.Csv
                    : null;
}

/// <summary>Content-free publication evidence safe to return across App.</summary>
public sealed record AnalysisExportReceipt(string Name, long Bytes);

/// <summary>
/// Both exceptions derive from IOException and expose the rejected name as OutputName for the
/// caller.
/// </summary>
public sealed class AnalysisExportTargetExistsException(string name, Exception inner)
    : IOException("The output name already exists. Keep it and choose another filename; guarded external replacement is unavailable.", inner)
{
    public string OutputName { get; } = name;
}

public sealed class AnalysisExportUncertainException(string name, Exception inner)
    : IOException("Output publication is uncertain. Keep any existing file and inspect the destination before choosing a new name.", inner)
{
    public string OutputName { get; } = name;
}

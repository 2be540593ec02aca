namespace LanteZo.Core.Jobs;

/// <summary>
/// One retained issue. <see cref="AccessibleSummary"/> starts with the severity so the reason is the
/// first words a screen reader announces, not a trailing colour or glyph.
/// </summary>
public sealed record JobIssue(IssueSeverity Severity, string Path, string Message, StepOutcome Outcome)
{
    /// <summary>Archive member path for archives panel display; never included in the file-system summary.</summary>
    internal string? ArchiveMemberPath { get; init; }

    /// <summary>When the issue was recorded.</summary>
    public DateTime TimeUtc { get; } = DateTime.UtcNow;

    /// <summary>
    /// The path is appended only when it is not blank.
    /// </summary>
    public string AccessibleSummary
        => string.IsNullOrWhiteSpace(Path) ? $"{Severity}: {Message}" : $"{Severity}: {Message} Path: {Path}";

    /// <summary>A reason this type alone cannot classify (for example the exception a shell reported).</summary>
    public string? Cause { get; init; }

    /// <summary>Extra context an initiator supplied with the problem.</summary>
    public string? Details { get; init; }

    /// <summary>The source side of the operation, when there was one.</summary>
    public string? SourcePath { get; init; }

    /// <summary>The target side of the operation, when there was one.</summary>
    public string? TargetPath { get; init; }

    /// <summary>Whether the source lives in this computer's own file system, never a remote or container one.</summary>
    public bool? SourceIsLocal { get; init; }

    /// <summary>Whether the target does.</summary>
    public bool? TargetIsLocal { get; init; }

    /// <summary>What was asked for, in plain words.</summary>
    public string? RequestedAction { get; init; }

    /// <summary>What the system actually did, which after an undo can differ from what was asked.</summary>
    public string? CommittedEffect { get; init; }

    /// <summary>What happened to the source.</summary>
    public string? SourceDisposition { get; init; }

    /// <summary>What happened to the target.</summary>
    public string? TargetDisposition { get; init; }

    /// <summary>How sure the underlying component is that the reported problem is real.</summary>
    public string? Certainty { get; init; }

    /// <summary>One short line summing up the warnings and errors. Null when nothing is reportable.</summary>
    /// <remarks>
    /// Rather than one endless line, it collapses to the worst message with the count of matching items
    /// after it and the count of other issues.
    /// </remarks>
    public static string? Summarize(IReadOnlyList<JobIssue> issues)
    {
        var reported = issues.Where(i => i.Severity >= IssueSeverity.Warning).ToList();
        if (reported.Count == 0) return null;

        // The worst issue is the first Error. With no errors it is the first reported warning, so
        // list order decides.
        var worst = reported.FirstOrDefault(i => i.Severity is IssueSeverity.Error) ?? reported[0];
        // Counts exact ordinal message matches, including the worst one itself. For example, 3
        // "Access denied." errors plus 2 warnings give "Access denied (3 items); 2 other issues."
        var countOfIt = reported.Count(i => i.Message == worst.Message);
        var other = reported.Count - countOfIt;

        // Trailing periods are trimmed so the suffixes sit before the single final period.
        var said = worst.Message.TrimEnd('.');
        if (countOfIt > 1)
        {
            said += $" ({countOfIt:N0} items)";
        }
        else if (worst.Path.Length > 0 && !worst.Message.Contains(worst.Path, StringComparison.Ordinal))
        {
            // The leaf name is added only for a lone issue whose message does not already contain
            // its path.
            said += " (" + Leaf(worst.Path) + ")";
        }

        if (other > 0)
        {
            said += $"; {other:N0} other {(other == 1 ? "issue" : "issues")}";
        }

        return said + ".";
    }

    private static string Leaf(string path)
    {
        var trimmed = path.TrimEnd('/', '\\');
        var cut = trimmed.LastIndexOfAny(['/', '\\']);
        // Trailing separators are trimmed first, so "C:\dir\" gives "dir". With no separator left,
        // the whole original path is returned.
        return cut < 0 || cut >= trimmed.Length - 1 ? path : trimmed[(cut + 1)..];
    }
}

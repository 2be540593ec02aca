/*
 * Builds a plain-text report of a job from a point-in-time snapshot, returning it as a clipboard
 * string or saving it to a file. Capture reads the job's state and counters once into a Snapshot,
 * and Write picks a format by job kind. Storage transforms go to WriteStorage, permission writes
 * go to PermissionOperationReport, and other kinds get a generic summary, command results for
 * RunCommand, and issue details. Retained command results and issues are read back from the job in
 * pages of ReadBatch. Within Write, every line passes through one local writer that checks
 * cancellation and a character cap, and file saves stage the text before publishing it.
 */
using System.Text;
using System.Text.Json;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;

namespace LanteZo.App.Services;

internal static class OperationReport
{
    /// <summary>
    /// Counters are read from the job once in Capture, so every section of one report describes the
    /// same moment even if the job keeps running; the init-only properties are filled by Capture.
    /// </summary>
    internal sealed record Snapshot(
        Job Job,
        DateTime CapturedUtc,
        JobState State,
        JobIssueTotals Issues,
        JobCommandResultTotals CommandResults,
        long ItemsDone,
        long ItemsSkipped,
        long ItemsFailed,
        long ItemsTotal,
        bool TotalsFinal,
        long DataBytesProcessed,
        TimeSpan ElapsedSinceStart)
    {
        internal StorageResultSnapshot? Storage { get; init; }
        internal IReadOnlyList<PermissionResult> Permissions { get; init; } = Array.Empty<PermissionResult>();
        internal string[] StorageRootPaths { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Root paths are built only for storage transforms by joining the parent path (trailing
    /// backslashes trimmed) and the source name, so parent "C:\" and name "a" give "C:\a" rather
    /// than "C:\\a".
    /// </summary>
    internal static Snapshot Capture(Job job) => new(job, DateTime.UtcNow, job.State, job.IssueTotals, job.CommandResultTotals,
        job.ItemsDone, job.ItemsSkipped, job.ItemsFailed, job.ItemsTotal, job.TotalsFinal,
        job.DataBytesProcessed, job.ElapsedSinceStart)
    {
        Storage = job.StorageResult,
        Permissions = job.PermissionResults,
        StorageRootPaths = job.Kind == JobKind.StorageTransform
            ? job.Request.Sources.Select(s => s.Parent.Path.TrimEnd('\\') + "\\" + s.Name).ToArray()
            : Array.Empty<string>()
    };

    /// <summary>
    /// Default cap for clipboard text, 4 × 1024 × 1024 characters.
    /// </summary>
    internal const int ClipboardCharacterLimit = 4_194_304;

    internal static string? ForClipboard(Snapshot snapshot, int maximumCharacters = ClipboardCharacterLimit)
    {
        // A zero or negative cap throws before anything is written.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumCharacters);
        var text = new StringBuilder();
        using var writer = new StringWriter(text);
        try
        {
            // No cancellation here, so the character cap is the only bound; an oversized report
            // yields null instead of truncated text.
            Write(writer, snapshot, CancellationToken.None, maximumCharacters);
            return text.ToString();
        }
        catch (ReportTooLargeException) { return null; }
    }

    /// <summary>
    /// Used only as a signal from Line to ForClipboard; it never escapes ForClipboard.
    /// </summary>
    private sealed class ReportTooLargeException : Exception;

    internal static void Write(TextWriter writer, Snapshot snapshot, CancellationToken cancellationToken,
        int maximumCharacters = int.MaxValue)
    {
        // Cancellation is checked before each line and the length after it, so the builder can
        // pass the cap by at most one line before the throw; only StringWriter targets are
        // measured, so file output is not capped.
        void Line(string value = "")
        {
            cancellationToken.ThrowIfCancellationRequested();
            writer.WriteLine(value);
            if (writer is StringWriter text && text.GetStringBuilder().Length > maximumCharacters)
                throw new ReportTooLargeException();
        }

        // Storage and permission jobs have their own formats and return early without the generic
        // header below.
        if (snapshot.Job.Kind == JobKind.StorageTransform)
        {
            WriteStorage(snapshot, Line, cancellationToken);
            return;
        }
        if (snapshot.Job.Kind == JobKind.PermissionsWrite)
        {
            // Line is passed in so the delegated report gets the same cancellation and size
            // checks.
            PermissionOperationReport.Write(snapshot.State, snapshot.Job.PermissionReviewScope,
                snapshot.Job.Request.Sources.Count, snapshot.Permissions, Line,
                tree: snapshot.Job.ReviewedTreeSummary,
                treeTemplate: snapshot.Job.PermissionTreeTemplate,
                serverPath: snapshot.Job.PermissionUsesServerPath);
            return;
        }
        Line("LanteZo operation report");
        Line("Title: " + Quoted(snapshot.Job.Title));
        Line("Captured (UTC): " + snapshot.CapturedUtc.ToString("O"));
        Line("State: " + snapshot.State.Describe());
        Line($"Requested action: {snapshot.Job.Kind}");
        Line("Destination: " + (snapshot.Job.Request.Destination is { } destination ? Quoted(destination.ToString()) : "none"));
        // When totals are not final the planned count is left out, since it could still grow.
        Line($"Items: {Count(snapshot.ItemsDone)} done; {Count(snapshot.ItemsSkipped)} skipped; {Count(snapshot.ItemsFailed)} failed; {(snapshot.TotalsFinal ? Count(snapshot.ItemsTotal) + " planned" : "total scope was still being counted")}");
        Line("Actual data processed: " + Count(snapshot.DataBytesProcessed)
            + " bytes (copy/write and verification reads; excludes skipped bytes and same-volume rename credit)");
        // A null rate is explained by whether any bytes were processed: zero bytes means not
        // applicable, otherwise there was no elapsed time to divide by.
        var average = Formatters.AverageDataRate(snapshot.DataBytesProcessed, snapshot.ElapsedSinceStart);
        Line("Average transfer speed" + (snapshot.State.IsFinished() ? "" : " so far") + ": " + (average
            ?? (snapshot.DataBytesProcessed == 0
                ? "not applicable (no actual data processed)"
                : "unavailable (no elapsed run time)"))
            + " (actual data processed over elapsed run time, including pauses, decisions and verification)");
        WriteIssueTotals(snapshot, Line);
        Line("Quoted paths and reasons use JSON escaping; decoding the quoted value recovers the exact text.");

        if (snapshot.Job.Kind == JobKind.RunCommand)
        {
            // The 64 is a literal in the text only; this method does not enforce it.
            Line($"Command results: first {Count(snapshot.CommandResults.Retained)} retained; {Count(snapshot.CommandResults.Omitted)} omitted after the {64}-result limit");
            Line("Text output is a bounded tail of at most " + Count(2000)
                + " characters per stream and item; it is not a complete log.");
            // Serves both as the read offset for the next page and as the 1-based number shown for
            // each result.
            var fetchedResults = 0;
            while (fetchedResults < snapshot.CommandResults.Retained)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each page asks for at most ReadBatch items; with 600 retained results the
                // requests are 256, 256 and 88.
                var batch = snapshot.Job.ReadCommandResults(
                    fetchedResults, Math.Min(ReadBatch, snapshot.CommandResults.Retained - fetchedResults));
                // An empty page ends the loop so a job that returns fewer results than it counted
                // cannot cause an endless loop; the shortfall is reported below.
                if (batch.Count == 0) break;
                foreach (var result in batch)
                {
                    Line();
                    Line($"Command [{Count(fetchedResults + 1)}]: {(result.ExitCode is { } code ? $"exit code {code}" : "not started or no exit code")}");
                    Line("Path: " + Quoted(result.Path));
                    Line("Standard output" + (result.StandardOutputTruncated ? " (earlier text omitted)" : "") + ": " + (result.StandardOutputTail.Length == 0 ? "none" : Quoted(result.StandardOutputTail)));
                    Line("Standard error" + (result.StandardErrorTruncated ? " (earlier text omitted)" : "") + ": " + (result.StandardErrorTail.Length == 0 ? "none" : Quoted(result.StandardErrorTail)));
                    if (result.OutputIncomplete) Line("Output collection: incomplete after the process exited; a descendant kept a pipe open.");
                    ++fetchedResults;
                }
            }
            if (fetchedResults != snapshot.CommandResults.Retained)
                Line($"Report warning: only {Count(fetchedResults)} of {Count(snapshot.CommandResults.Retained)} retained command results were readable at export time.");
        }

        // The job kind is the fallback action for issues that do not name their own requested
        // action.
        WriteIssueDetails(snapshot, Line, snapshot.Job.Kind.ToString(), cancellationToken);
    }

    /// <summary>
    /// Takes an Action&lt;string&gt; so both Write's Line and WriteStorage's line parameter can use
    /// it.
    /// </summary>
    private static void WriteIssueTotals(Snapshot snapshot, Action<string> line)
    {
        line($"Issues: {Count(snapshot.Issues.Total)} total; {Count(snapshot.Issues.Info)} info; {Count(snapshot.Issues.Warning)} warnings; {Count(snapshot.Issues.Error)} errors");
        line($"Details: first {Count(snapshot.Issues.Retained)} retained; {Count(snapshot.Issues.Omitted)} omitted after the retention limit");
    }

    /// <summary>
    /// Pages through retained issues like the command-result loop, using fetchedIssues as offset
    /// and display number, and stops on an empty page.
    /// </summary>
    private static void WriteIssueDetails(Snapshot snapshot, Action<string> line, string requestedAction, CancellationToken cancellationToken)
    {
        var fetchedIssues = 0;
        while (fetchedIssues < snapshot.Issues.Retained)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var batch = snapshot.Job.ReadIssues(fetchedIssues,
                Math.Min(ReadBatch, snapshot.Issues.Retained - fetchedIssues));
            if (batch.Count == 0) break;
            foreach (var issue in batch)
            {
                line("");
                line($"[{Count(fetchedIssues + 1)}] {issue.Severity} · {issue.Outcome}");
                line("Path: " + Quoted(issue.Path));
                line("Source: " + (issue.SourcePath is { } source ? Quoted(source) : "not established by this issue"));
                // The location line appears only when a source path exists; a null locality prints
                // as not established.
                if (issue.SourcePath != null) line("Source location: " + LocationKind(issue.SourceIsLocal));
                line("Target: " + (issue.TargetPath is { } target ? Quoted(target) : "not established by this issue"));
                if (issue.TargetPath != null) line("Target location: " + LocationKind(issue.TargetIsLocal));
                line("Requested action: " + (issue.RequestedAction ?? requestedAction));
                line("Committed effect: " + (issue.CommittedEffect ?? "not established by this issue"));
                line("Source disposition: " + (issue.SourceDisposition ?? "not established by this issue"));
                line("Target disposition: " + (issue.TargetDisposition ?? "not established by this issue"));
                line("Certainty: " + (issue.Certainty ?? "see outcome and reason; no further claim"));
                line("Reason: " + Quoted(issue.Message));
                if (issue.Cause is { } cause) line("Cause: " + Quoted(cause));
                ++fetchedIssues;
            }
        }
        if (fetchedIssues != snapshot.Issues.Retained)
            line($"Report warning: only {Count(fetchedIssues)} of {Count(snapshot.Issues.Retained)} retained details were readable at export time.");
    }

    /// <summary>Writes through a randomly named file in the destination directory, then replaces the destination.
    /// The temporary file is always removed afterwards.</summary>
    internal static string? SaveAtomic(string destination, Snapshot snapshot, CancellationToken cancellationToken)
        => SaveAtomicCore(destination, snapshot, cancellationToken, () => { });

    /// <summary>
    /// The checkpoint is passed only to the Linux helper; the other branches never invoke it.
    /// </summary>
    private static string? SaveAtomicCore(string destination, Snapshot snapshot, CancellationToken cancellationToken, Action checkpoint)
    {
        // Relative paths are rejected before any file is created.
        if (!Path.IsPathFullyQualified(destination))
            throw new ArgumentException("A local absolute report path is required.", nameof(destination));
        if (OperatingSystem.IsLinux())
            Core.FileSystem.LinuxReviewedTextOutput.SaveNewLines(destination, writer => Write(writer, snapshot, cancellationToken), checkpoint, () => { }, cancellationToken);
        else
        {
            // The temporary file sits in the destination's own directory so the final move or
            // replace stays within one directory; the GUID name makes a collision unlikely.
            var temporary = Path.Combine(Path.GetDirectoryName(destination)!,
                ".lantezo-report-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew throws if the name already exists, so an existing file is never
                // overwritten while staging.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 64 * 1024, FileOptions.SequentialScan))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true))
                {
                    Write(writer, snapshot, cancellationToken);
                    writer.Flush();
                    // Flush(true) asks the OS to write the data to disk before the file is
                    // published under the destination name.
                    stream.Flush(true);
                }
                // Cancelling here leaves the destination untouched, and the finally block removes
                // the staged file.
                cancellationToken.ThrowIfCancellationRequested();
                // On Windows the platform helper publishes the file and its result is returned;
                // other non-Linux systems use an overwriting move.
                if (OperatingSystem.IsWindows()) return Platform.Windows.WindowsMetadataReportOutput.PublishStaged(destination, temporary, cancellationToken);
                File.Move(temporary, destination, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary name no longer exists and File.Delete does
                // nothing; IO and access errors are swallowed so cleanup cannot replace an earlier
                // exception.
                try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        // A null return from these branches means no issue to report.
        return null;
    }

    /// <summary>
    /// Saves under a direct-mutation scope from the job manager; when BeginDirectMutation returns
    /// null the Verify calls are skipped, otherwise ownership is checked before the save, at each
    /// checkpoint and after it.
    /// </summary>
    internal static string? SaveAtomic(string destination, Snapshot snapshot, CancellationToken cancellationToken, JobManager jobs)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        using var owner = jobs.BeginDirectMutation();
        owner?.Verify();
        var issue = SaveAtomicCore(destination, snapshot, cancellationToken, () => owner?.Verify());
        owner?.Verify();
        return issue;
    }

    /// <summary>
    /// JSON string serialization adds quotes and escapes control characters, quotes and
    /// backslashes, so a\b is shown as "a\\b".
    /// </summary>
    private static string Quoted(string value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Invariant grouping keeps numbers the same on every machine: 1234567 becomes 1,234,567.
    /// </summary>
    private static string Count(long value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    private static string LocationKind(bool? local) => local switch
    {
        true => "local filesystem",
        false => "non-local provider",
        _ => "not established by this issue"
    };

    /// <summary>
    /// Page size for reading both command results and issues from the job.
    /// </summary>
    internal const int ReadBatch = 256;

    /// <summary>
    /// Writes a header, summary, per-root status, reason totals, recorded issues, call details and
    /// bounded examples, in that order.
    /// </summary>
    private static void WriteStorage(Snapshot snapshot, Action<string> line, CancellationToken cancellationToken)
    {
        line("LanteZo storage operation report");
        line("Title: " + Quoted(snapshot.Job.Title));
        line("Captured (UTC): " + snapshot.CapturedUtc.ToString("O"));
        line("State: " + snapshot.State.Describe());
        line("Quoted paths and reasons use JSON escaping; decoding the quoted value recovers the exact text.");
        line("");
        line("Summary");
        var result = snapshot.Storage;
        var request = snapshot.Job.Request.StorageTransform;
        // Without a storage request, the action, scope and revision lines are left out.
        if (request != null)
        {
            line("Requested action: " + StorageOperationText.Action(request.Action));
            line("Scope: " + StorageOperationText.Scope(request.Scope));
            line("Reviewed revision: " + request.ReviewRevision.ToString("D"));
        }
        if (result == null)
        {
            line("Storage observations are not yet available. Coverage and effects are not established.");
        }
        else
        {
            // Falls back to the capture time when the result has no observation timestamp.
            line("Live observations at (UTC): " + (result.ObservedUtc ?? snapshot.CapturedUtc).ToString("O"));
            line(StorageOperationText.Details(result, snapshot.State.IsFinished()));
            line("Counter basis: " + (result.ObservationCounts ? "observations; repeated identities may be counted more than once"
                : "disjoint observed-object outcomes"));
            line("Ambiguous repeated identities: " + Count(result.AmbiguousDuplicates));
        }
        // Roots are matched to results by SourceIndex; if there is no result root, the identity
        // comes from the request's own observation, and an index past the request's roots gives
        // unavailable.
        for (var i = 0; i < snapshot.StorageRootPaths.Length; ++i)
        {
            line($"Selected root [{Count(i + 1)}]: " + Quoted(snapshot.StorageRootPaths[i]));
            var root = result?.Roots.FirstOrDefault(r => r.SourceIndex == i);
            var identity = root?.Identity ?? (request is null || i >= request.Roots.Length ? null : request.Roots[i].Observation.Identity);
            line("  Identity: " + (identity is { } known
                ? $"volume {known.Volume:X16}; binding {Quoted(known.VolumeBinding ?? "unavailable")}; object {Quoted(known.ObjectId)}"
                : "unavailable"));
            line("  Status: " + (root is null ? "not yet established" : root.Completeness.ToString()) + (root?.Changed == true ? "; contains an observed change" : ""));
        }
        // Root statuses are per selection, so overlapping roots can describe the same objects
        // twice.
        line("Selected roots may overlap; their statuses must not be added to global counts.");
        if (result != null)
            foreach (var reason in result.Reasons)
                line($"Reason total: {Count(reason.Count)} · {reason.Problem.Kind} · {(reason.Problem.IsError ? "error" : "warning")} · " + Quoted(reason.Problem.Code) + " · " + Quoted(reason.Problem.Message));
        // The issue section is written only when at least one issue was recorded; the fallback
        // action uses the storage action text when a request exists.
        if (snapshot.Issues.Total > 0)
        {
            line("");
            line("Recorded issues");
            WriteIssueTotals(snapshot, line);
            WriteIssueDetails(snapshot, line, request is null ? snapshot.Job.Kind.ToString() : StorageOperationText.Action(request.Action), cancellationToken);
        }
        line("");
        line("Call details");
        // The sequence, byte length and hash describe a stored call-record prefix; the records
        // themselves are not copied into this text.
        if (result?.DurablePrefix is { } durablePrefix)
        {
            line("Recorded through sequence: " + Count(durablePrefix.Sequence));
            line("Durable byte endpoint: " + Count(durablePrefix.ByteLength));
            line("Durable snapshot SHA-256: " + durablePrefix.Sha256);
            line("Exact native intent/result records remain in the retained storage evidence. Choose View recorded calls in the operation report to browse this prefix. This summary does not contain those records.");
        }
        else
        {
            line("No durable call-record snapshot is available in this summary.");
        }
        // Only for unfinished jobs, where a trailing intent without a result may still be in
        // progress.
        if (!snapshot.State.IsFinished())
            line("If this active prefix ends with an intent without a result, that call is pending; it does not establish an uncertain completed effect.");
        line("");
        line("Examples");
        line("Bounded no-call examples; these are not a complete per-item log. Reason totals above cover all recorded observations.");
        if (result != null)
        {
            // Examples are printed as given by the result; the count of omitted ones follows so
            // readers know the list is partial.
            foreach (var example in result.Examples)
            {
                line($"{example.Effect}: {Quoted(example.Path)}");
                if (example.Problem is { } problem) line($"  Reason: {Quoted(problem.Code)} · {Quoted(problem.Message)}");
            }
            line("Additional examples omitted: " + Count(result.OmittedExamples));
        }
    }
}

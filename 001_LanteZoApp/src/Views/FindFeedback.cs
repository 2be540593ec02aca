/*
 * Turns a file search's counters, flags and log into the text a view shows: a headline, a
 * qualifications line, an activity line, and a headline and explanation for an empty result list.
 * Create counts log entries by kind, picks the headlines from the finished, complete and
 * stoppedEarly flags, and joins the non-empty pieces with middle dots.
 */
using LanteZo.Core.Search;

namespace LanteZo.App.Views;

internal sealed record FindFeedback(
    string Headline,
    string Qualifications,
    string Activity,
    string EmptyHeadline,
    string EmptyExplanation,
    bool HasLog)
{
    internal static FindFeedback Create(
        bool finished,
        bool complete,
        int resultCount,
        long folders,
        long files,
        long matches,
        string currentFolder,
        IReadOnlyList<SearchLogEntry> log,
        bool regexTimedOut,
        string scope,
        long predicatesUnexamined = 0,
        bool stoppedEarly = false)
    {
        var inaccessible = log.Count(e => e.Kind == SearchLogKind.Inaccessible);
        var excluded = log.Count(e => e.Kind == SearchLogKind.Excluded);
        var skipped = log.Count(e => e.Kind == SearchLogKind.Skipped);
        var vanished = log.Count(e => e.Kind == SearchLogKind.Vanished);
        var warnings = log.Count(e => e.Kind == SearchLogKind.ArchiveIssue);
        // Excluded items count as not searched but are left out of coverageLimited, so exclusions
        // alone only lead to the exclusion headlines. Archive warnings or a regex timeout limit
        // coverage without counting as not searched.
        var notSearched = inaccessible + excluded + skipped + vanished;
        var coverageLimited = inaccessible + skipped + vanished + warnings > 0 || regexTimedOut;

        // The checks run in order: still running, incomplete without an early stop, stopped early,
        // then complete. In a complete search with zero results, matches above zero means the list
        // is empty even though matches were found, and that wording wins over the coverage and
        // exclusion wording.
        var headline = !finished
            ? resultCount == 0 ? "Searching · no matches yet" : "Searching · results are appearing"
            : !complete && !stoppedEarly
                ? resultCount == 0 ? "No matches in examined portion · coverage limited" : "Finished · coverage limited"
                : !complete
                    ? resultCount == 0
                        ? "Stopped · no results yet · Only part of the scope was searched"
                        : "Stopped · partial results · Only part of the scope was searched"
                    : resultCount == 0
                        ? matches > 0 ? "No results in the list"
                          : coverageLimited ? "No matches in searched portion"
                          : excluded > 0 ? "No matches outside exclusions"
                          : "No matches"
                        : coverageLimited ? "Finished · coverage limited"
                          : excluded > 0 ? "Finished · exclusions applied"
                          : "Finished";

        // Only nonzero kinds are listed, and the list goes inside the not-searched qualifier. For
        // example, 3 inaccessible and 2 excluded give "5 not searched (3 inaccessible, 2
        // ignored)".
        var parts = new List<string>();
        if (inaccessible > 0) parts.Add($"{inaccessible:N0} inaccessible");
        if (excluded > 0) parts.Add($"{excluded:N0} ignored");
        if (skipped > 0) parts.Add($"{skipped:N0} skipped");
        if (vanished > 0) parts.Add($"{vanished:N0} missing");
        var quals = new List<string>();
        if (predicatesUnexamined > 0)
            quals.Add($"{predicatesUnexamined:N0} candidates unexamined for the requested predicates");
        if (notSearched > 0)
            quals.Add($"{notSearched:N0} not searched ({string.Join(", ", parts)})");
        if (warnings > 0) quals.Add($"{warnings:N0} {Plural(warnings, "warning", "warnings")}");
        if (regexTimedOut) quals.Add("regular expression timed out for some files");

        // Only the folder count gets singular or plural wording. The current folder is shown only
        // while the search is running.
        var activity = $"{folders:N0} {Plural(folders, "folder", "folders")} · {files:N0} files read · {matches:N0} matched";
        if (!finished && !string.IsNullOrWhiteSpace(currentFolder))
            activity += " · " + currentFolder;

        // The empty headline reuses the headline only for a finished, complete search. In every
        // other state it has its own wording.
        var emptyHeadline = !finished
            ? "Searching… no matches yet"
            : !complete && !stoppedEarly
                ? "No matches in examined portion"
                : !complete
                    ? "Search stopped with no results"
                    : headline;
        var explanation = "Criteria and scope: " + scope;
        // Each sentence starts with a space and is appended in a fixed order. While the search
        // runs, only the scope text is shown.
        if (finished && complete && resultCount == 0 && matches > 0)
            explanation += " Matches were found, but the current list is empty after refinement or hiding.";
        if (finished && log.Count > 0)
            explanation += " Review the search log for exclusions and items that could not be checked.";
        if (finished && regexTimedOut)
            explanation += " Some content checks timed out.";
        if (finished && !complete)
            explanation += stoppedEarly
                ? " Only part of the scope was searched."
                : " Some candidates could not be checked.";

        // Qualifications is an empty string when nothing is noted. HasLog is true for any log
        // entry, whatever its kind.
        return new FindFeedback(
            headline,
            string.Join(" · ", quals),
            activity,
            emptyHeadline,
            explanation,
            log.Count > 0);
    }

    /// <summary>
    /// Only a count of exactly 1 takes the singular, so 0 gives the plural.
    /// </summary>
    private static string Plural(long count, string one, string many) => count == 1 ? one : many;
}

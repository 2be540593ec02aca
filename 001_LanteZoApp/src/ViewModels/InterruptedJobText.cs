/*
 * Builds the English text shown when the user reviews and approves continuing or restarting an
 * interrupted copy or move job. TransferReview produces one detailed block, ApprovalHighlights and
 * ApprovalWarnings produce separate short lines, and CopyNotes reports copied files that differ
 * from their sources. Every displayed path or name goes through Formatters.SafeName, and Bullets
 * is the shared helper that turns name lists into capped bullet lines. The methods are static and
 * keep no state, so they can be called in any order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using LanteZo.App.Services;

using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.App.ViewModels;

internal static class InterruptedJobText
{
    /// <summary>Up to <paramref name="max"/> names, one per line, with a count note.</summary>
    public static string Bullets(IReadOnlyList<string> items, int max = 10) =>
        string.Join("\n", items.Take(max).Select(i => "• " + Formatters.SafeName(i))) +
        (items.Count > max ? $"\n• … and {items.Count - max:N0} more" : string.Empty);

    public static string TransferReview(JobKind kind, Location destination, IReadOnlyList<ItemRef> sources,
        string? newName, TransferOptions options, QueueMode mode, bool continuing)
    {
        // The exact source-to-destination mapping for every available root.
        var roots = Bullets(sources.Select(item => item.FileSystemPath + " → " + Path.Combine(
            options.Flatten || string.IsNullOrEmpty(item.RelativeFolder)
                ? destination.Path : RelativeFolders.Resolve(destination.Path, item.RelativeFolder),
            sources.Count == 1 && newName is { Length: > 0 } ? newName : item.Name)).ToArray(), 1000);
        // Any policy value not named here, including the ask policy, falls to the last arm. The
        // recovery note is added only for Skip when continuing.
        var conflicts = options.Conflicts switch
        {
            ConflictPolicy.Skip => "Skip existing files" + (continuing ? " (recovery policy)" : ""),
            ConflictPolicy.Replace => "Replace existing files",
            ConflictPolicy.ReplaceIfNewer => "Replace only if newer",
            ConflictPolicy.KeepBothRenameNew => "Keep both; rename the incoming item",
            ConflictPolicy.KeepBothRenameExisting => "Keep both; rename the existing item",
            _ => "Ask about each conflict",
        };
        // The text starts with two line breaks, so it reads as a section appended after text built
        // by the caller. A rate limit of 0 shows as unlimited, and the FindOnly queue mode shows
        // as queued rather than started now.
        return $"\n\nDestination: {Formatters.SafeName(destination.Path)}" +
            $"\nFiles matching: {(options.Filter is null ? "All files" : Formatters.SafeName(options.Filter.Text))}" +
            (options.Filter is null ? "" : $"\nResolved matching rules: {Formatters.SafeName(options.Filter.ResolvedDescription)}") +
            $"\nFolder layout: {(options.Flatten ? "Put selected roots directly into the destination" : "Keep recorded relative folders")}" +
            $"\nVerification: {(options.Verify == VerifyMode.ContentHash ? "Read back and compare copied content" : "Size and metadata")}" +
            $"\nTimestamps: {(options.PreserveTimestamps ? "Preserve" : "Do not preserve")} · Attributes: {(options.PreserveAttributes ? "Preserve" : "Do not preserve")}" +
            $"\nSpeed limit: {(options.RateLimit == 0 ? "Unlimited" : options.RateLimit.ToString("N0") + " bytes/s")} · Start: {(mode == QueueMode.FindOnly ? "Queue" : "Now")}" +
            $"\nExisting items: {conflicts}." +
            (options.Conflicts == ConflictPolicy.Skip ? " Existing files are kept; skipping does not verify their contents. Existing folders can receive missing descendants. Same-item aliases and incompatible file/folder types still use the existing safe decisions." : " Existing folders can receive missing descendants; conflicts are resolved using the policy just selected.") +
            (kind == JobKind.Move ? " A skipped destination does not authorize deleting a remaining source." : "") +
            $"\n\nSource → destination mapping for every available root:\n{roots}";
    }

    /// <summary>Short summary lines for approving continued work: the action and source coverage,
    /// the destination, file matching, conflict and verification settings, the target name of a
    /// single source, and whether the work starts now or is queued.</summary>
    public static IReadOnlyList<string> ApprovalHighlights(
        JobKind kind, Location destination, IReadOnlyList<ItemRef> sources, int recordedSources,
        string? newName, TransferOptions options, QueueMode mode, bool newTransfer)
    {
        // Start-a-new wording is used for a new transfer; otherwise the recorded job is continued.
        // Any kind other than Move is labelled a copy.
        var action = (newTransfer ? "Start a new " : "Continue the recorded ") + (kind == JobKind.Move ? "move" : "copy");
        var conflicts = options.Conflicts switch
        {
            ConflictPolicy.Skip => "Skip existing files",
            ConflictPolicy.Replace => "Replace existing files",
            ConflictPolicy.ReplaceIfNewer => "Replace only if newer",
            ConflictPolicy.KeepBothRenameNew => "Keep both; rename incoming",
            ConflictPolicy.KeepBothRenameExisting => "Keep both; rename existing",
            _ => "Ask about each conflict",
        };
        // The source count is compared with the recorded count, so for example 3 of 5 means two
        // recorded roots are missing.
        var lines = new List<string>
        {
            $"Action: {action} · {sources.Count:N0} of {recordedSources:N0} recorded source roots available",
            $"Destination: {Formatters.SafeName(destination.Path)}",
            $"Files matching: {(options.Filter is null ? "All files" : Formatters.SafeName(options.Filter.Text))}",
            $"Existing items: {conflicts} · Verification: {(options.Verify == VerifyMode.ContentHash ? "Read back copied content" : "Size and metadata")}",
            $"Start: {(mode == QueueMode.FindOnly ? "Queue" : "Now")}",
        };
        if (sources.Count == 1)
        {
            var source = sources[0];
            var target = newName is { Length: > 0 } ? newName : source.Name;
            // The shown target is relative: the recorded relative folder joined with the target
            // name, or only the name when flattening or when there is no folder. The destination
            // is not part of it, since it already has its own line.
            var targetPath = options.Flatten || string.IsNullOrEmpty(source.RelativeFolder)
                ? target
                : System.IO.Path.Combine(source.RelativeFolder, target);
            // Inserting at index 2 puts this line directly after the destination line and before
            // the file-matching line.
            lines.Insert(2, $"Source → target name: {Formatters.SafeName(source.Name)} → {Formatters.SafeName(targetPath)}");
        }
        return lines;
    }

    /// <summary>Separate prominent warnings for resume-specific or lossy transfer behavior.</summary>
    public static IReadOnlyList<string> ApprovalWarnings(
        JobKind kind, int availableSources, int recordedSources, TransferOptions options,
        bool newTransfer, int partialFiles, int unreviewedStaged, int differingCopies,
        bool reviewLimited)
    {
        // Warnings are added in a fixed order: new transfer, missing roots, partial files,
        // conflict policy, move effects, then manual-review items.
        var warnings = new List<string>();
        if (newTransfer) warnings.Add("Original mapping and options are incomplete; this starts a newly reviewed transfer");
        if (availableSources < recordedSources)
            warnings.Add(Formatters.Plural(recordedSources - availableSources, "unavailable recorded source root", "unavailable recorded source roots") + " will be omitted");
        if (partialFiles > 0) warnings.Add("First delete " + Formatters.Plural(partialFiles, "interrupted partial file", "interrupted partial files"));
        // Only policies that keep unverified files, or that replace or rename existing items,
        // produce a warning. KeepBothRenameNew and any other value add nothing here.
        switch (options.Conflicts)
        {
            case ConflictPolicy.Skip:
                warnings.Add("Skipped existing files are kept, and their contents are not verified");
                break;
            case ConflictPolicy.Replace:
                warnings.Add("Existing destination files may be replaced");
                break;
            case ConflictPolicy.ReplaceIfNewer:
                warnings.Add("Existing destination files may be replaced when the source is newer");
                break;
            case ConflictPolicy.KeepBothRenameExisting:
                warnings.Add("Existing destination items may be renamed to keep both copies");
                break;
        }
        if (kind == JobKind.Move)
        {
            warnings.Add("Successfully moved source items are removed from their original location");
            // For a move with Skip, this second warning follows the removal warning.
            if (options.Conflicts == ConflictPolicy.Skip)
                warnings.Add("A skipped destination does not authorize deleting its remaining source");
        }
        if (unreviewedStaged > 0) warnings.Add("Manual review: " + Formatters.Plural(unreviewedStaged, "staged file", "staged files") + " could not be fully checked");
        if (differingCopies > 0) warnings.Add("Manual review: " + Formatters.Plural(differingCopies, "copied file differs", "copied files differ") + " from the source");
        if (reviewLimited) warnings.Add("Review limit reached; other affected files may be unknown");
        return warnings;
    }

    public static string CopyNotes(CopyReview review)
    {
        // Starts empty, so a review with no differing files and no reached limit returns an empty
        // string. Each part begins with two line breaks so it can be appended to other text.
        var note = string.Empty;
        if (review.Differing.Count > 0)
        {
            note += "\n\n" + Formatters.Plural(review.Differing.Count, "file this operation may have copied differs", "files this operation may have copied differ") +
                " from the source but not as a copy cut short does (changed since, or its source changed since). LanteZo leaves them as they are; compare them with their sources yourself:\n" +
                Bullets(review.Differing);
        }

        if (review.LimitReached)
            note += "\n\nNot every file this operation copied could be checked or listed here; after this, compare the destination with the source.";

        return note;
    }
}

/*
 * Formats entry sizes and times for the panel columns and footer, follows a local link on a
 * background check before jumping to its target, and opens a byte-and-text comparison of two
 * files. For links, FollowLink reads the link, FollowHop walks each linked ancestor through
 * ResolveHop until nothing redirects, and the answer is dropped if the panel changed meanwhile.
 * For comparison, OpenFileDiff picks the pair from marks, focus or a namesake in the other panel,
 * has local paths allowed first and then re-enters with pathsChecked set. It then creates the
 * FileDiffScreen whose work runs in CompareOpenedFiles on a worker thread. CompareOpenedFiles
 * checks listings, archive identity and revisions before reading, diffs every byte, aligns text
 * when both sides qualify, samples changed bytes, and checks everything again afterwards.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Archives;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Compare;
using LanteZo.Core.Content;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

/// <summary>A two-column, keyboard-only session over this machine.</summary>
internal sealed partial class LocalTerminalSession : IDisposable
{
    private static string ShortSize(in EntryData entry)
    {
        // The Up row has no size of its own, so it shows a fixed marker instead of a number.
        if (entry.Kind == EntryKind.Up)
            return "<UP>";
        // A recovered volume shows the length its facts give, not the
        // entry's own size.
        if (entry.Tag is RecoveryVolumeTag { Facts: { } volume })
            return ShortBytes(volume.Length);
        // A folder says <DIR> until its size is counted (Ctrl+Space); a
        // virtual container falls through to the size it reports.
        if (entry.Kind == EntryKind.Directory && !entry.Has(EntryFlags.Virtual) && entry.Size < 0)
            return "<DIR>";
        // A negative size that reaches here, such as an unread file size, has no known value.
        if (entry.Size < 0)
            return "?";
        return ShortBytes(entry.Size);
    }

    /// <summary>
    /// Shrinks a byte count to at most about three digits plus a unit letter, with one decimal
    /// below 10.
    /// </summary>
    private static string ShortBytes(long size)
    {
        double value = size;
        // Counts under 1000 print exactly, without a unit; 999 stays "999".
        if (value < 1000)
            return size.ToString(CultureInfo.InvariantCulture);
        // Each letter is one step of 1024, and the loop never goes past the last letter.
        const string units = "KMGTPE";
        int unit = -1;
        // The loop stops at 1000 but divides by 1024. That way a result never needs four digits:
        // 1,000,000 becomes 976.6, which rounds to "977K".
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1024;
            ++unit;
        }
        // For example, 1500 divides once to 1.46, is under 10 and prints "1.5K"; 20480 becomes 20
        // and prints "20K".
        return (value < 10 ? value.ToString("0.0", CultureInfo.InvariantCulture)
            : Math.Round(value).ToString(CultureInfo.InvariantCulture)) + units[unit];
    }

    // Recent stamps read as the clock — what a terminal's ls -l does for a
    // fresh file — and anything older as the date with its year.
    private static string ShortTime(in EntryData entry)
    {
        // An entry without a modification time shows an empty column rather than a made-up date.
        if (entry.ModifiedUtc is not { } modifiedUtc) return "";
        var local = modifiedUtc.ToLocalTime();
        // About six months, by ls's own rule.
        var age = DateTime.Now - local;
        // A stamp in the future has a negative age, so it shows the year form, like any stamp
        // older than 182 days.
        return age >= TimeSpan.Zero && age < TimeSpan.FromDays(182)
            ? local.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>The focused file's own facts, one line, for the panel footer.</summary>
    private string FocusedSummary(in EntryData entry)
    {
        // For the Up row, the footer explains where Enter leads. Inside a recovery location, the
        // answer depends on whether this is the volume list of an image file, whose tab may be
        // closable, or a folder within a volume.
        if (entry.Kind == EntryKind.Up)
            return Active.Location is { Scheme: "recovery" } location
                // At the volume list of an image file, Up goes back to the
                // image's folder.
                ? location.Path.Length == 0 && _recovery.GetParent(location) is { IsFileSystem: true }
                    ? ImageTabClosable()
                        ? FitKeys(_width,
                            "Enter Up closes this tab, back to the image's folder",
                            "Enter Up closes this tab")
                        : "Enter Up to the image's folder"
                    : location.Path.Length != 0
                        ? "Enter Up to the parent folder"
                        : "Enter Up to the disk's volumes"
                : "Enter Parent folder";
        // Recovered items get a footer built from their recovery details instead of local file
        // facts.
        if (Active.Location is { Scheme: "recovery" }
            && entry.Tag is IDisplayDetails details)
        {
            // The zero-byte count of the recovered item; zero or less means no loss is reported
            // and the plain size is shown.
            var zeroes = RecoveryZeroBytes(entry.Tag);
            string size;
            // For a file with a known size, the footer shows how many of its bytes were lost. A
            // guessed loss is worded as "not found".
            if (entry.Kind == EntryKind.File && entry.Size >= 0)
                // The file's zero bytes say how much of it was lost.
                size = zeroes <= 0
                    ? TerminalText.Bytes(entry.Size)
                    : TerminalText.Bytes(zeroes)
                      + " of " + TerminalText.Bytes(entry.Size) + " "
                      + (entry.Tag is RecoveryEntryTag { Loss: { Guessed: true } }
                          ? "not found"
                          : "lost");
            else if (entry.Tag is RecoveryEntryTag tag)
            {
                // A directory: the deleted items it holds, and what its
                // walk found inside.
                const string and = "; ";
                // Each missing fact is null here and is removed at the join, so a folder with
                // neither fact leaves the size empty and the badge gets no tail.
                var parts = new[]
                {
                    tag.DeletedInside > 0 ? "holds " + Many(tag.DeletedInside, "deleted item") : null,
                    RecoveryInsideText(tag.Inside) is { Length: > 0 } inside ? inside : null,
                };
                // The parts are joined with "; " so the two facts read as one clause in the
                // footer.
                size = string.Join(and, parts.Where(part => part != null));
            }
            else
                size = entry.IsContainer ? RecoveryDetailsText(details) : "";
            // The state name is shown as evidence because it comes from recovered data.
            var state = TerminalText.Evidence(RecoveryStateName(details));
            // Lowering happens only for a word shaped like "Deleted" (capital, then lowercase), so
            // an all-caps name such as an acronym keeps its case.
            if (details is RecoveryEntryTag && state.Length > 1
                && char.IsUpper(state[0]) && char.IsLower(state[1]))
                // A capitalized state name reads as a stray header inside
                // the footer's sentence — lower it.
                state = char.ToLowerInvariant(state[0]) + state[1..];
            // The badge always survives, so its width is taken from the room first and the name
            // and date share what is left.
            var badge = "  [" + state + "]" + (size.Length > 0 ? "  " + size : "");
            var date = entry.ModifiedUtc is { } intactWhen
                ? "  " + intactWhen.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                : "";
            // A volume label is shown as plain evidence; any other name as
            // name evidence.
            var intactName = entry.Tag is RecoveryVolumeTag
                ? TerminalText.Evidence(entry.Name)
                : TerminalText.NameEvidence(entry.Name, false, false);
            // Room left for the name and date after the badge.
            var intactRoom = _width - TerminalText.Width(badge);
            // When both fit, the line is name, badge, date. Otherwise the date is dropped and the
            // name is cut to the remaining room, but never to fewer than 12 cells.
            return TerminalText.Width(intactName) + TerminalText.Width(date) <= intactRoom
                ? intactName + badge + date
                : TerminalText.NameCell(intactName, Math.Max(12, intactRoom)) + badge;
        }
        // FactsFor may return null, in which case the mode and owner part stays empty.
        var facts = FactsFor(Active, entry);
        // A name that has a normalization twin in the listing is marked, and the name of its
        // Unicode normalization form is appended so the two can be told apart.
        var normalizationTwin = IsNormalizationTwin(Active, entry.Name);
        var raw = TerminalText.NameEvidence(entry.Name, normalizationTwin, true);
        if (normalizationTwin)
            raw += " " + TerminalText.NormalizationFormName(entry.Name);
        // Local time in a sortable format, unlike the short column form of ShortTime.
        var modified = entry.ModifiedUtc is { } when ? "  " + when.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "";
        var mode = facts == null
            ? ""
            : "  " + facts.ModeText + (facts.Owner.Length > 0 ? " " + TerminalText.Evidence(facts.Owner) : "");
        // A link shows its target path as evidence, and the footer names Enter as the key that
        // follows it.
        if (facts?.LinkTarget is { } linkTarget)
            return raw + " -> " + TerminalText.PathEvidence(linkTarget) + modified + mode
                   + "   Enter follows the link";
        // Folders, containers and archives show no size; their footer leads with the Enter action
        // instead.
        if (entry.IsContainer || entry.Has(EntryFlags.Archive))
            return "Enter Open " + raw + modified + mode;
        // Below 1000 bytes only the exact count appears. Larger files show the short form followed
        // by the exact count, so 1500 bytes shows "1.5K" and then "1,500" bytes in the UI's number
        // format.
        var sizeText = entry.Size < 0
            ? "size unknown"
            : entry.Size < 1000
                ? UiCount(entry.Size) + " B"
                : ShortSize(entry) + " (" + UiCount(entry.Size) + " B)";
        // A disk image in a local folder: the footer names the key that
        // scans it.
        if (Active.Location is { IsFileSystem: true } && ImageExtensions.Contains(Path.GetExtension(entry.Name)))
            return raw + "  " + sizeText + modified + mode + "   R scans it for deleted items";
        return raw + "  " + sizeText + modified + mode;
    }

    /// <summary>Recheck a local link's target before crossing it.</summary>
    private void FollowLink(
        Location here,
        EntryData entry
    )
    {
        // The link's full path is built from the panel folder, because only the entry's name is
        // listed.
        var path = Path.Join(here.Path, entry.Name);
        // Capture the panel and its generation first: a navigation may
        // replace the panel while the link probe waits.
        var origin = Active;
        var generation = origin.Generation;
        var asNow = PanelAsNow();
        var name = entry.Name;
        // The name is shown as evidence: a legal name may still hold
        // control bytes.
        StatusEvidence(FollowingLink(name));
        // Copied into locals so the background lambda keeps using these exact instances.
        var paths = _paths;
        var hold = HoldFollowForTests;
        // The first lambda runs as the background check and returns the resolved hop. The second
        // receives that hop, or a problem if the check itself failed.
        RunLaneCheck(
            path,
            () => { hold?.Invoke(path); return FollowHop(ReadLinkHop(path), paths); }, (hop, problem) =>
            {
                // A reply is dropped if the panel was swapped, navigated (its generation changed)
                // or the screen has no width yet.
                if (!SamePanel(origin) || origin.Generation != generation || _width == 0)
                    return;
                if (problem is not null)
                {
                    StatusEvidence(problem.Shown);
                    return;
                }
                // A refusal by the path rules wins over an ordinary problem, and either one stops
                // the jump with a message.
                if ((hop.Refusal ?? hop.Problem) is { } refusal)
                {
                    _status = "The link is unavailable: " + refusal;
                    return;
                }
                // A folder target opens that folder. A file target opens its parent folder and
                // focuses the file's name.
                JumpTo(hop.Folder, hop.Directory ? null : Path.GetFileName(hop.Real));
            },
            null
        );
    }

    /// <summary>
    /// When set, the check calls this with the link path before reading it, which lets a test hold
    /// the probe open.
    /// </summary>
    internal Action<string> HoldFollowForTests { get; set; }

    /// <summary>Walk a read link through every linked ancestor to its final request.</summary>
    private static LinkHop FollowHop(LinkHop hop, ITerminalSessionPaths paths)
    {
        // Every requested path is remembered, so a chain such as a to b to a is caught on the
        // second visit instead of looping forever.
        var seen = new HashSet<string>();
        // A refusal ends the walk at once. A hop with no Next is final, whether it resolved or
        // carries a problem.
        while (hop.Refusal == null)
        {
            // A hop with no further request is the answer, either the resolved target or a problem
            // from reading it.
            if (hop.Next == null)
                return hop;
            if (!seen.Add(hop.Next))
                return new LinkHop(null, "", false, "", null, "The link loops back to itself.");
            // Each round resolves the next request, which may itself be redirected by a linked
            // ancestor.
            hop = ResolveHop(hop.Next, paths);
        }
        return hop;
    }

    /// <summary>
    /// The status line shown while the background check runs.
    /// </summary>
    private static string FollowingLink(string name) =>
        "Following the link " + TerminalText.NameEvidence(name, false, false) + "…";

    /// <summary>The argument-free link meaning Enter would use today.</summary>
    private static LinkHop ReadLinkHop(string path)
    {
        try
        {
            // A relative target is read against the link's own folder.
            var target = new FileInfo(path).LinkTarget;
            // The entry was a link when listed but is not one now, so there is nothing to follow.
            if (target is null)
                return new LinkHop(
                    null,
                    "",
                    false,
                    "",
                    null,
                    "The item is no longer a link."
                );
            // A relative target is joined to the link's folder and normalized, so a link in /a/b
            // pointing to ../c yields /a/c.
            return new LinkHop(
                Path.GetFullPath(
                    Path.IsPathRooted(target)
                        ? target
                        : Path.Join(Path.GetDirectoryName(path), target)
                ),
                "",
                false,
                "",
                null,
                null
            );
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
        {
            // Only these failure kinds become message text; anything else propagates to the
            // caller.
            return new LinkHop(null, "", false, "", null, error.Message);
        }
    }

    /// <summary>
    /// Resolves one requested path. If an ancestor is a link, it returns the redirected path as the
    /// next request; otherwise it returns the final target with its folder and any refusal for that
    /// folder.
    /// </summary>
    private static LinkHop ResolveHop(string target, ITerminalSessionPaths paths)
    {
        try
        {
            // Walk every ancestor from the root: a linked parent redirects
            // the rest of the path, and a missing one ends the walk.
            foreach (var prefix in TerminalLocalFacts.AncestorsFromRoot(target))
                if (new FileInfo(prefix).LinkTarget is { } hopTarget)
                {
                    // A relative link target is read against the folder of the linked ancestor,
                    // not against the original target.
                    var through = Path.IsPathRooted(hopTarget)
                        ? hopTarget
                        : Path.Join(Path.GetDirectoryName(prefix), hopTarget);
                    // The part of the target below the linked ancestor, which is carried over to
                    // the redirected path.
                    var rest = Path.GetRelativePath(prefix, target);
                    // Example: for /x/y where /x links to /z, the next request is /z/y. When the
                    // linked prefix is the target itself, rest is "." and the request is the
                    // link's own target.
                    return new LinkHop(
                        Path.GetFullPath(
                            rest == "." ? through : Path.Join(through, rest)
                        ),
                        "",
                        false,
                        "",
                        null,
                        null
                    );
                }
                else if (!Directory.Exists(prefix) && !File.Exists(prefix))
                    return new LinkHop(
                        null,
                        "",
                        false,
                        "",
                        null,
                        "The link points to nothing that exists (" + target + ")."
                    );
            // Reached only when no ancestor was a link and all exist.
            var isDirectory = Directory.Exists(target);
            // For a file, the folder to open is its parent, and that parent is what the path rules
            // judge.
            var requested = isDirectory ? target : Path.GetDirectoryName(target) ?? target;
            return new LinkHop(null, target, isDirectory, requested, paths.RefusalShown(requested), null);
        }
        // A denial answers as text; nothing else is touched.
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
        {
            // Same narrow filter as ReadLinkHop: a denied or malformed path turns into text and
            // ends the walk.
            return new LinkHop(null, "", false, "", null, error.Message);
        }
    }

    /// <summary>Marked files for diff, at most three; other marks are skipped.</summary>
    private static List<ItemRef> MarkedCompareFiles(ListingModel listing)
    {
        // With nothing marked, the selection is never fetched or released.
        if (listing.MarkedCount == 0)
            return [];
        // The selection is always released in the finally block, even if filtering throws.
        var selection = listing.GetSelection();
        try
        {
            // Only files count. Taking three is enough for callers to tell "more than two" without
            // copying every mark.
            return selection.Where(item => item.Kind == EntryKind.File).Take(3).ToList();
        }
        finally
        {
            ItemSources.Release(selection);
        }
    }

    private static ItemRef FocusedCompareFile(ListingModel listing)
    {
        // Up rows, folders and other non-files give null so the caller can try another source.
        if (!listing.TryGetFocused(out var entry) || entry.Kind != EntryKind.File)
            return null;
        return listing.GetItemRef(listing.FocusedStoreIndex);
    }

    private static ItemRef NamesakeCompareFile(ListingModel listing, string name)
    {
        // An exact name match is preferred; a case-insensitive match is the fallback.
        var index = listing.FindStoreIndex(name);
        if (index < 0)
            index = listing.FindStoreIndexIgnoringCase(name);
        // A namesake that is not a file, such as a folder, does not count.
        return index >= 0 && listing.Store[index].Kind == EntryKind.File
            ? listing.GetItemRef(index)
            : null;
    }

    /// <summary>Choose the selected panel-to-panel file pair, then let the checked path own it.</summary>
    private void OpenFileDiff() => OpenFileDiff(false);

    private void OpenFileDiff(bool pathsChecked)
    {
        // Nothing is opened while the session has lost the foreground or is exiting.
        if (_foregroundLost || ExitPending())
            return;
        // Marks and namesakes are only trusted from a finished, issue-free listing.
        if (Active.State != ListingState.Ready || Active.IsRefreshing || Active.Issues.Count != 0)
        {
            _status = "Wait for a complete source listing before comparing files.";
            return;
        }

        var selected = MarkedCompareFiles(Active);
        // At most three marks are returned, so a count over two means too many for a pair.
        if (selected.Count > 2)
        {
            _status = "Mark exactly two files, or one here and one in the other panel.";
            return;
        }

        ItemRef left;
        ItemRef right;
        // Two marked files in the active panel are compared with each other, and the other panel
        // is ignored.
        if (selected.Count == 2)
        {
            left = selected[0];
            right = selected[1];
        }
        else
        {
            // Otherwise the left side is the single mark, or the focused file if nothing is
            // marked.
            left = selected.Count == 1 ? selected[0] : FocusedCompareFile(Active);
            if (left == null)
            {
                _status = "Focus a file or mark two files. Ctrl+F10 compares folders.";
                return;
            }

            if (Target.State != ListingState.Ready || Target.IsRefreshing || Target.Issues.Count != 0)
            {
                _status = "Wait for the other panel's complete listing before comparing files.";
                return;
            }

            // The other panel's listing is checked only on this path, because only here does it
            // supply a file.
            var otherMarked = MarkedCompareFiles(Target);
            if (otherMarked.Count > 1)
            {
                _status = "Mark one file in the other panel, or unmark it to compare namesakes.";
                return;
            }

            // The right side is tried in order: the other panel's mark, then a namesake of the
            // left file, then the other panel's focused file. Each candidate is skipped if it is
            // the left file itself, as when both panels show the same folder.
            right = otherMarked.Count == 1 ? otherMarked[0] : NamesakeCompareFile(Target, left.Name);
            if (right == null || right.Equals(left))
                right = FocusedCompareFile(Target);
            if (right == null || right.Equals(left))
            {
                _status = "No distinct file is selected in the other panel. Mark two files or focus a namesake there.";
                return;
            }
            // The right panel's file is shown on the right, whichever panel is active
            if (_active == 1) (left, right) = (right, left);
        }

        // A final guard that also covers two marks in the active panel.
        if (left.Equals(right))
        {
            _status = "Choose two distinct files to compare.";
            return;
        }

        // Links and special entries are refused before any path or provider is consulted.
        if (left.Flags.HasFlag(EntryFlags.IsLink) || right.Flags.HasFlag(EntryFlags.IsLink))
        {
            _status = "File comparison does not follow links. Open their targets explicitly first.";
            return;
        }

        if (left.Flags.HasFlag(EntryFlags.Virtual) || right.Flags.HasFlag(EntryFlags.Virtual)
                                                  || left.Flags.HasFlag(EntryFlags.Package) || right.Flags.HasFlag(EntryFlags.Package)
                                                  || left.Flags.HasFlag(EntryFlags.Unavailable) || right.Flags.HasFlag(EntryFlags.Unavailable))
        {
            _status = "One selected file is unavailable or protected; choose two readable ordinary files.";
            return;
        }

        // Only local items have a file-system path for the path rules to judge.
        var leftPath = left.Parent.IsFileSystem ? left.FileSystemPath : null;
        var rightPath = right.Parent.IsFileSystem ? right.FileSystemPath : null;
        // The first pass asks the path rules about the local path, chaining the right path when
        // both are local, and then runs the whole method again with pathsChecked set. That second
        // pass picks the pair from the panels as they are then.
        if (!pathsChecked && (leftPath ?? rightPath) is { } changePath)
        {
            void RunDiff() => OpenFileDiff(true);
            WhenPanelPathAllowed(changePath, leftPath != null && rightPath != null
                ? () => WhenPanelPathAllowed(rightPath, RunDiff)
                : RunDiff);
            return;
        }

        // A local path already allowed on the second pass is not checked again. Remote and archive
        // items are always checked here.
        var leftRefusal = pathsChecked && leftPath != null ? null : FileDiffRefusal(left);
        var rightRefusal = pathsChecked && rightPath != null ? null : FileDiffRefusal(right);
        if (leftRefusal != null || rightRefusal != null)
        {
            _status = leftRefusal ?? rightRefusal;
            return;
        }

        // Any earlier comparison screen is closed before the new one takes _fileDiff.
        CloseFileDiff();
        var screen = _fileDiff = new FileDiffScreen(left, right,
            FileDiffPath(left), FileDiffPath(right));
        _page = Page.FileDiff;
        _status = "";
        // Completion is posted to the owner, and the change event fires only if the session is
        // alive and this screen is still the current one. A replaced screen settling late is
        // ignored.
        screen.Settled = () => _owner.TryPost(() => { if (!_disposed && ReferenceEquals(_fileDiff, screen)) Changed?.Invoke(); });
        // Not awaited: PrepareFileDiffAsync handles its own exceptions and reports them through
        // the screen.
        _ = PrepareFileDiffAsync(screen);
    }

    private string FileDiffRefusal(ItemRef item)
    {
        // A local item is judged by the path rules on its full path; without one it is refused.
        if (item.Parent.IsFileSystem)
            return item.FileSystemPath is { } path
                ? _paths.Refusal(path)
                : "This local file has no complete path.";

        if (_remote?.Owns(item.Parent) == true)
            return LocationRefusal(item.Parent);

        // Archive members need a source token and identity from listing time, and a known size of
        // at most 64 MiB. A size of -1 is refused too.
        if (IsDirectArchiveMember(item))
        {
            if (item.ArchiveSourceToken is null || item.ArchiveSourceIdentity is null)
                return "This archive listing has no stable source evidence; extract the member locally to compare it.";
            if (item.Size is < 0 or > 64L * 1024 * 1024)
                return "Archive comparison reads members up to 64 MiB. Extract this member locally for a larger comparison.";
            return null;
        }

        // Any other provider has no comparison reader in OpenComparedSource, so it is refused up
        // front.
        return "Open an ordinary file from a local folder, connected server, or outer archive to compare it.";
    }

    private static bool IsDirectArchiveMember(ItemRef item)
    {
        // Only zip or arc listings whose container is a local file qualify, so a member of a
        // nested archive is not direct.
        var scheme = item.Parent.Scheme;
        return (scheme == "zip" || scheme == "arc")
               && item.Parent.Container?.IsFileSystem == true;
    }

    /// <summary>The outer file is the only identity a directly listed member can honestly prove.</summary>
    private void VerifyComparedArchive(ItemRef item, CancellationToken ct)
    {
        if (!IsDirectArchiveMember(item))
            return;
        var archivePath = item.Parent.Container.Path;
        var provider = _providers.For(item.Parent);
        // The identity comes from the provider's own reader; any other provider gives null, which
        // fails the check below.
        var identity = provider switch
        {
            ZipProvider zip => zip.GetSourceIdentity.Invoke(archivePath),
            ArchiveProvider archive => archive.GetSourceIdentity.Invoke(archivePath),
            _ => null
        };
        // Identity, change token and the provider's own review must all agree. Any one failing,
        // including a missing identity, throws.
        if (identity != null
            && identity == item.ArchiveSourceIdentity
            && SourceChangeToken.Holds(SourceChangeToken.FromPath(archivePath), item.ArchiveSourceToken)
            && provider is ISelectedSourceReview review
            && review.MatchesSelectedSources([item], ct))
            return;
        // Missing evidence is not a match; refuse rather than diff inferred data.
        throw new IOException("The archive or selected member changed since its panel was listed. Refresh the panel and compare again.");
    }

    /// <summary>
    /// Non-local items use the provider's display path with trailing slashes trimmed, so a folder
    /// path ending in '/' gets exactly one separator before the name.
    /// </summary>
    private string FileDiffPath(ItemRef item) => item.FileSystemPath
        ?? _providers.For(item.Parent).GetDisplayPath(item.Parent).TrimEnd('/') + '/' + item.Name;

    private async Task PrepareFileDiffAsync(FileDiffScreen screen)
    {
        try
        {
            // The comparison runs on the thread pool, so reading large files does not block the
            // session.
            var data = await Task.Run(() => CompareOpenedFiles(screen));
            screen.Finish(data);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, I/O, archive and recovery failures are reported with the flag false.
            // Only unexpected exception types set it to true.
            screen.Fail("Comparison cancelled.", false);
        }
        catch (IOException error)
        {
            // Archive entries, bad bytes, and a racing writer are ordinary
            // per-comparison answers, not terminal restart conditions.
            screen.Fail(error.Message, false);
        }
        catch (RecoveryDataException error)
        {
            screen.Fail(error.Message, false);
        }
        catch (Exception error)
        {
            screen.Fail(error.Message, true);
        }
    }

    private FileDiffData CompareOpenedFiles(FileDiffScreen screen)
    {
        // Files above this size get a byte diff only; this is the same 64 MiB limit used for
        // archive members.
        const long textLimit = 64L * 1024 * 1024;
        // The screen's token cancels the whole comparison, including every sample read.
        var ct = screen.Stop.Token;
        // A comparison cancelled before it started throws here before any file is opened.
        ct.ThrowIfCancellationRequested();
        // A local file must still match its listing before its bytes are read.
        if ((screen.Left.Parent.IsFileSystem
                && !SourcePathReview.MatchesSelectionMetadata(screen.Left, _jobs.FileOperations))
            || (screen.Right.Parent.IsFileSystem
                && !SourcePathReview.MatchesSelectionMetadata(screen.Right, _jobs.FileOperations)))
            // The source changed between listing and this read. Pairing
            // listing metadata with disk bytes is the corruption, not the diff.
            throw new IOException("A selected file changed since its panel was listed. Refresh the panels and compare again.");
        // Archive identity is checked before opening and again after reading, at the end of the
        // method.
        VerifyComparedArchive(screen.Left, ct);
        VerifyComparedArchive(screen.Right, ct);

        // Both sources are disposed when the method returns or throws.
        using var left = OpenComparedSource(screen.Left);
        using var right = OpenComparedSource(screen.Right);
        // Revisions are taken before any read, so the check after reading can detect a change
        // during the comparison.
        var expected = CheckedCompareRevision(left, screen.Left);
        var expectedRight = CheckedCompareRevision(right, screen.Right);
        screen.Stage = "Comparing every byte…";
        // Written with Volatile so the UI thread, which reads Scanned, sees a fresh count.
        Action<long> progress = scanned => Volatile.Write(ref screen.Scanned, scanned);
        // The byte comparison covers the complete files whatever the text step decides.
        var diff = BinaryDiff.Compare(left, right, ct, progress);

        // These defaults mean "no text view" and are what the screen gets when the text step is
        // skipped.
        TextSide leftText = null;
        TextSide rightText = null;
        IReadOnlyList<TextHunk> hunks = [];
        var approximate = false;
        var heuristic = false;
        string textSkip = null;
        // Text structure repeats the byte result when (and only when) both
        // files are at most 64 MiB and neither looks like binary content.
        if (left.Length <= textLimit && right.Length <= textLimit
                                     && !LooksBinary(left) && !LooksBinary(right))
        {
            try
            {
                screen.Stage = "Aligning text lines…";
                // Both sides must load; if either throws, both text sides are discarded together.
                leftText = TextSide.Load(left, ct);
                rightText = TextSide.Load(right, ct);
                var text = TextDiff.Compare(leftText.Lines, rightText.Lines, null, ct);
                hunks = TextHunks(leftText, rightText, text);
                approximate = text.Approximate;
                heuristic = text.Heuristic;
            }
            catch (InvalidDataException error)
            {
                rightText = null;
                leftText = null;
                textSkip = TerminalText.Evidence(error.Message);
            }
        }
        else
            textSkip = left.Length > textLimit || right.Length > textLimit
                ? "Text diff is limited to 64 MiB per file; hex diff covers the complete files."
                : "At least one file looks binary; hex diff covers the complete files.";

        // Only changed areas need bytes: the first HexSampleRuns ranges read
        // up to 4096 bytes each, later ones 32, with eight bytes of context.
        screen.Stage = "Preparing hex samples…";
        // Example: a range at offset 100 with length 10 starts 8 bytes earlier at 92. Among the
        // first HexSampleRuns it reads min(4104, 26) = 26 bytes, covering 92 to 117. A later
        // 10000-byte range reads only 40 bytes. The sample is at most 4104 bytes, so the int cast
        // cannot overflow.
        var samples = diff.Ranges.Select((range, index) =>
            {
                ct.ThrowIfCancellationRequested();
                // Near the start of a file the context is shorter: a range at offset 3 starts at
                // 0.
                var offset = Math.Max(0, range.Offset - 8);
                var wanted = (int)Math.Min((index < HexSampleRuns ? 4096 : 32) + range.Offset - offset,
                    range.Offset - offset + range.Length + 8);
                return new ByteSample(offset, ReadSample(left, offset, wanted), ReadSample(right, offset, wanted));
            })
            .ToArray();

        // A cancel during sampling is honored before the post-read checks.
        ct.ThrowIfCancellationRequested();
        // Both sides must still agree AFTER the read — revision, an archive
        // member's length, a held file's name — or the numbers above may
        // describe two different states of a file.
        if (left.GetRevision() != expected
            || right.GetRevision() != expectedRight
            || (IsDirectArchiveMember(screen.Left) && left.Length != screen.Left.Size)
            || (IsDirectArchiveMember(screen.Right) && right.Length != screen.Right.Size)
            || (left is IHeldContentSource heldLeft && !heldLeft.IsStillNamed())
            || (right is IHeldContentSource heldRight && !heldRight.IsStillNamed()))
            throw new IOException("A compared file changed or moved while it was read. Refresh the panels and compare again.");
        VerifyComparedArchive(screen.Left, ct);
        VerifyComparedArchive(screen.Right, ct);
        return new FileDiffData(diff, samples, leftText, rightText, hunks, approximate, heuristic, textSkip);
    }

    /// <summary>
    /// Local files use a held source that can later confirm its name. Server and archive members
    /// come from their provider. Any other provider throws.
    /// </summary>
    private IContentSource OpenComparedSource(ItemRef item) => item.Parent.IsFileSystem
        ? HeldContentSource.Open(item.FileSystemPath)
        : _remote?.Owns(item.Parent) == true
            ? _providers.For(item.Parent).OpenContent(item)
                ?? throw new IOException("The server did not open the selected file.")
            : IsDirectArchiveMember(item)
            ? _providers.For(item.Parent).OpenContent(item)
                ?? throw new IOException("The archive did not open the selected member.")
            : throw new IOException("This provider has no qualified file comparison reader.");

    private static ContentRevision? CheckedCompareRevision(IContentSource source, ItemRef item)
    {
        // An archive member is checked by its length; any other source must
        // have a revision, and a server file must still match its listing.
        if (IsDirectArchiveMember(item))
        {
            // A member's length must still match its listing. Its revision may be null and is
            // returned as is, for the check after reading.
            if (source.Length != item.Size)
                throw new IOException("An archive member's length changed since it was listed. Refresh the panel and compare again.");
            return source.GetRevision();
        }
        // Any non-member source without a revision cannot be checked after reading, so it is
        // refused.
        var revision = source.GetRevision()
                       ?? throw new IOException("A compared file's revision is unavailable.");
        // Server files are also checked against their listed size and time, but only where the
        // listing knew them: a size of -1 or a time of 0 skips that part.
        if ((!item.Parent.IsFileSystem
                && ((item.Size >= 0 && revision.Length != item.Size)
                    || (item.Modified > 0 && revision.ModifiedTicks != item.Modified))))
            throw new IOException("A server file changed since it was listed. Refresh the panel and compare again.");
        return revision;
    }

    private static bool LooksBinary(IContentSource source)
    {
        // Short files fill only part of the buffer; only the bytes actually read are examined, and
        // an empty file examines none.
        Span<byte> bytes = stackalloc byte[4096];
        var count = source.Read(0, bytes);
        return TextDecoding.Detect(bytes[..count]).LooksBinary;
    }

    private static byte[] ReadSample(IContentSource source, long offset, int wanted)
    {
        // The read is clamped to the bytes left in the source, so a sample near the end is shorter
        // and one past the end is empty.
        var length = (int)Math.Min(wanted, Math.Max(0, source.Length - offset));
        var bytes = new byte[length];
        var copied = 0;
        // Reads are repeated because a source may return fewer bytes than asked.
        while (copied < length)
        {
            var count = source.Read(offset + copied, bytes.AsSpan(copied));
            // Zero bytes before the clamped length means the file shrank after its length was
            // taken.
            if (count <= 0) throw new IOException("A compared file ended while its hex sample was read.");
            copied += count;
        }
        return bytes;
    }

    /// <summary>Changed blocks, plus equal lines whose terminators differ.</summary>
    private static IReadOnlyList<TextHunk> TextHunks(TextSide left, TextSide right, TextDiffResult result)
    {
        var hunks = new List<TextHunk>();
        foreach (var block in result.Blocks)
            if (block.Kind != DiffKind.Equal)
                hunks.Add(new TextHunk(block.Kind, block.LeftStart, block.LeftCount,
                    block.RightStart, block.RightCount, false));
            else
                for (var offset = 0; offset < block.LeftCount; ++offset)
                    if (TextDiff.TerminatorDiffers(left, block.LeftStart + offset, right, block.RightStart + offset))
                        hunks.Add(new TextHunk(DiffKind.Change, block.LeftStart + offset, 1,
                            block.RightStart + offset, 1, true));
        return hunks;
    }
}

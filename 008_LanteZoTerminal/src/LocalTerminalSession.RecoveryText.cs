/*
 * Builds the text a local terminal session shows for recovery listings, and runs the small form
 * for creating a Registry key. The recovery helpers turn volume and entry tags into bracket tags,
 * root states, detail sentences and one-line summaries, and several of them reuse each other, so
 * changing one word changes it in several places. Path helpers ask _recovery.GetDisplayParts for a
 * source, an optional volume and a list of folders, and join them with " › ". Creating a key runs
 * in order: OpenRegistryCreateKey checks the listing and records a draft, then
 * RegistryCreateFormKey validates the name and the target on Enter and moves to the review page.
 * RegistryCreateCurrent checks that the draft still matches the active listing. Closing an image
 * tab returns to the tab it was opened from and disposes the closed listing.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// The message for a finished recovery search: what it found, counted from how
    /// many items the listing gained since it started. Clears the run it read.
    private string RecoverySearchDone(ListingModel listing)
    {
        // With no recorded run or no location there is nothing to count, so the plain message is
        // returned and _recoverySearchRun is left as it was.
        if (_recoverySearchRun is not { } run || listing.Location is not { } location)
        {
            return "Search done.";
        }
        // The run is cleared before the text is built, so a second call for the same finished
        // search falls back to "Search done.".
        _recoverySearchRun = null;

        // The provider may not know the count, and a null here leads to the plain message below.
        int? total = _recovery.ItemCount(location);
        // run.Limit serves as the item count from before the search, so found is the gain, floored
        // at 0. For example, 40 before and 47 now gives 7, and 40 before with 35 now gives 0. If
        // either count is unknown the result is -1, which selects the wording without a number.
        int found = total is { } all && run.Limit is { } before ? Math.Max(0, all - before) : -1;
        // run.Offset is formatted as a byte size and printed as the amount the search covered.
        string from = TerminalText.Bytes(run.Offset);
        // Each FitKeys call passes variants ordered from longest to shortest for _width to choose
        // from. Positive, zero and unknown counts each get their own wording.
        return run.Kind == RecoverySearchKind.LostPartitions
            ? found > 0
                ? FitKeys(_width,
                    $"Partition search done: {Many(found, "lost partition")} found in {from} and listed.",
                    $"Partition search: {Many(found, "partition")} found.")
                : found == 0
                    ? FitKeys(_width,
                        $"Partition search done: no FAT, exFAT or NTFS partition start found in {from}.",
                        $"Partition search: no FAT/exFAT/NTFS start found in {from}.",
                        $"Partition search: none found in {from}.")
                    : "Partition search done."
            : found > 0
                ? FitKeys(_width,
                    $"Free-space search done: {from} read, {Many(found, "more deleted item")} found.",
                    $"Free-space search: {Many(found, "item")} found.")
                : found == 0
                    ? FitKeys(_width,
                        $"Free-space search done: {from} read, no more deleted items found.",
                        $"Free-space search: {from} read, nothing new.")
                    : "Free-space search done.";
    }

    /// The path a panel shows for its listing: recovery listings in their own words.
    private string ShownPath(ListingModel listing)
    {
        // Recovery locations use the deleted-items wording. Other locations go through
        // ShownLocationPath with the listing's provider, and a listing with no location shows an
        // empty path.
        if (listing.Location is { Scheme: "recovery" } recovery)
        {
            return RecoveryShownPath(recovery);
        }
        return listing.Location is { } location ? ShownLocationPath(location, listing.Provider) : "";
    }

    private string RecoveryShownPath(Location location)
    {
        (string source, string? volume, IReadOnlyList<string> folders) = _recovery.GetDisplayParts(location);
        // The source is escaped as bare path evidence and followed by the suffix. For example,
        // volume "C" and folders ["a", "b"] give "<source> › deleted items › C › a/b".
        return TerminalText.BarePathEvidence(source) + RecoveryPathSuffix(volume, folders);
    }

    /// <summary>
    /// The suffix always begins with " › deleted items". The volume and the folders are added only
    /// when present, and each folder name is escaped on its own so the "/" between them stays
    /// literal.
    /// </summary>
    private static string RecoveryPathSuffix(string? volume, IReadOnlyList<string> folders) =>
        " › deleted items"
        + (volume is null ? "" : " › " + volume)
        + (folders.Count == 0 ? "" : " › " + string.Join("/", folders.Select(TerminalText.Evidence)));

    /// <summary>
    /// A conflict's incoming path as the recovery provider shows it, "image › volume › a/b/name" or
    /// "image › volume/name": the image path, the volume and the names escaped, the " › " and "/" between them kept.
    /// </summary>
    private string IncomingEvidence(Location? root, string shown)
    {
        // Roots that are not recovery locations escape the whole shown string as one path.
        if (root is not { Scheme: "recovery" }) return TerminalText.PathEvidence(shown);
        (string source, string? volume, _) = _recovery.GetDisplayParts(root);
        // head is the unescaped prefix the provider prints: the source, plus " › volume" when
        // there is a volume.
        string head = source + (volume is null ? "" : " › " + volume);
        // If shown does not begin with that prefix, the split below would cut in the wrong place,
        // so the whole string is escaped instead.
        if (!shown.StartsWith(head, StringComparison.Ordinal)) return TerminalText.PathEvidence(shown);
        // The rest after head is either " › a/b/name" or "/name". For " › a/b/name", lead is " › "
        // and "a/b/name" is split and rejoined. For "/name", lead is empty and the split yields
        // ["", "name"], so the rejoined text keeps its leading slash.
        string lead = shown[head.Length..].StartsWith(" › ", StringComparison.Ordinal) ? " › " : "";
        return TerminalText.PathEvidence(source) + (volume is null ? "" : " › " + TerminalText.Evidence(volume)) + lead
            + string.Join("/", shown[(head.Length + lead.Length)..].Split('/').Select(TerminalText.Evidence));
    }

    /// Where a recovered item came from, fitted to a width: the source's tail and as
    /// much of the recovery path as leaves the source some room.
    private string RecoveryFrom(Location origin, int cells)
    {
        (string source, string? volume, IReadOnlyList<string> folders) = _recovery.GetDisplayParts(origin);
        // The suffix is computed first because it decides how many cells are left for the source.
        string suffix = RecoveryPathSuffix(volume, folders);
        // The source is promised at most 24 cells and at most half the width. For example, 60
        // cells give 24, and 6 cells give 3.
        int sourceRoom = Math.Min(24, cells / 2);
        if (TerminalText.Width(suffix) > cells - sourceRoom)
        {
            // A suffix too wide for the remaining cells keeps only its tail, and never less than 4
            // cells. With 6 cells it is cut to 4, even though that leaves the source only 2.
            suffix = TerminalText.TailCell(suffix, Math.Max(4, cells - sourceRoom));
        }
        // The quoted tail of the source fills whatever width the final suffix leaves over.
        return QuotedTail(source, cells - TerminalText.Width(suffix)) + suffix;
    }

    /// <summary>
    /// The folder path is split on '/', empty segments are dropped, and each segment is cut at its
    /// first '\0'. The name is appended and a leading "/" added. For example, folder "/vol\0x/docs"
    /// with name "a.txt" gives "/vol/docs/a.txt".
    /// </summary>
    private static string RecoveryItemPath(Location folder, string name) =>
        "/" + string.Join("/", folder.Path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(segment => segment.Split('\0')[0])
            .Append(name));

    /// <summary>
    /// The tab can go only if it records the tab it was opened from, that tab is still in this
    /// panel, the panel has another tab, and no value in _origins has this listing as its Panel.
    /// </summary>
    private bool ImageTabClosable()
    {
        List<PanelTab> tabs = _tabs[_active];
        PanelTab active = tabs[_tabIndex[_active]];
        return active.OpenedFrom is { } from && tabs.Count > 1 && tabs.Contains(from)
            && !_origins.Values.Any(owner => owner.Panel == active.Listing);
    }

    /// <summary>
    /// Returns false and changes nothing when ImageTabClosable says no.
    /// </summary>
    private bool CloseImageTab(string? imageName)
    {
        if (!ImageTabClosable())
        {
            return false;
        }
        List<PanelTab> tabs = _tabs[_active];
        PanelTab closing = tabs[_tabIndex[_active]];
        PanelTab from = closing.OpenedFrom!;
        // The source tab is activated while the closing tab is still in the list.
        ActivateTab(tabs.IndexOf(from));
        tabs.Remove(closing);
        // Removing the closing tab can shift the source tab's position, so its index is looked up
        // again after the removal.
        _tabIndex[_active] = tabs.IndexOf(from);
        // A recovery search bound to the closed listing is forgotten, so _recoverySearchListing
        // never refers to the listing disposed below.
        if (_recoverySearchListing == closing.Listing)
        {
            _recoverySearchListing = null;
        }
        // The tab's archive views are closed before its listing is disposed.
        closing.CloseArchiveViews();
        closing.Listing.Dispose();
        if (imageName is not null)
        {
            // After the switch, Active is the source folder, where the image's name gets focus.
            Active.FocusName(imageName);
        }
        _status = "Closed the image's tab; back in its folder.";
        return true;
    }

    /// One block's state in a few lowercase words.
    private static string RunState(ExtentState state) => state switch
    {
        ExtentState.Free => "unallocated now",
        ExtentState.Claimed => "in use by other data now",
        ExtentState.Unreadable => "not readable",
        ExtentState.Hole => "sparse, zeros by design",
        ExtentState.Live => "still allocated to it",
        _ => state.ToString()
    };

    /// Whether a recovered row is a file the viewer may open: not one of LanteZo's own
    /// pseudo entries.
    private static bool CanViewRecovered(in EntryData entry) =>
        entry.Kind == EntryKind.File
        && !entry.Has(EntryFlags.LanteZoPseudoEntry);

    /// <summary>
    /// Converts the UTC time to local time and prints it to the second in the invariant culture.
    /// Milliseconds are added only when non-zero.
    /// </summary>
    private static string RecordedTime(DateTime utc)
    {
        DateTime local = utc.ToLocalTime();
        string text = local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // % and / bind left to right, so this gives the ticks within the second divided by ticks
        // per millisecond, a value from 0 to 999. For example, 0.250 s gives 250, which prints as
        // "250" with "D3" and is trimmed to ".25".
        long fraction = local.Ticks % TimeSpan.TicksPerSecond
            / TimeSpan.TicksPerMillisecond;
        return fraction == 0 ? text
            : text + "." + fraction.ToString("D3", CultureInfo.InvariantCulture).TrimEnd('0');
    }

    /// The little label the common listing puts after a row's name, so deleted items
    /// read at a glance: a volume's file system, or a finding's state word; whole files
    /// print none because they are the default.
    private static string RecoveryRowTag(in EntryData entry) =>
        RecoveryStateTag(entry.Tag);

    /// <summary>
    /// The cases are tried in order, so earlier patterns win. A Partial entry that is also
    /// Uncertain prints " [partly lost, name?]" or " [incomplete, name?]". A deleted folder prints
    /// nothing whatever its state. The Live case is reached only when no state case matched.
    /// </summary>
    private static string RecoveryStateTag(object? tag) => tag switch
    {
        RecoveryVolumeTag { Facts: null } => " [unknown fs]",
        RecoveryVolumeTag volume => " [" + TerminalText.Evidence(volume.FileSystem) + "]",
        RecoveryEntryTag { DeletedFolder: true } => "",
        RecoveryEntryTag { State: RecoveryState.Partial } entry =>
            (RecoveryIncomplete(entry) ? " [incomplete" : " [partly lost")
                + (entry.Uncertain ? ", name?]" : "]"),
        RecoveryEntryTag { State: RecoveryState.Uncertain, Uncertain: true } => " [uncertain, name?]",
        RecoveryEntryTag { State: RecoveryState.Uncertain } => " [uncertain]",
        RecoveryEntryTag { State: RecoveryState.Whole, Uncertain: true } => " [name?]",
        RecoveryEntryTag { State: RecoveryState.Overwritten } => " [overwritten]",
        RecoveryEntryTag { State: RecoveryState.NameOnly } => " [name only]",
        RecoveryEntryTag { Live: true } => " [not deleted]",
        _ => ""
    };

    /// A root row's state in brackets: the kind word, the bytes lost or not found, and
    /// what kinds of findings are inside.
    private static string RecoveryRootState(object? details)
    {
        // The parts are joined in the order they are added, inside one pair of brackets.
        List<string> parts = [];
        // default holds no counts, so details that are neither tag kind add nothing about their
        // contents.
        RecoveryInside inside = default;
        switch (details)
        {
            case RecoveryVolumeTag volume:
                inside = volume.Inside;
                break;
            // For entries there are three branches: a deleted folder reports only its contents, a
            // null State means not deleted, and any other state reports the finding's losses.
            case RecoveryEntryTag entry:
                if (entry.DeletedFolder)
                {
                    inside = entry.Inside;
                }
                else if (entry.State is null)
                {
                    parts.Add("not deleted");
                    inside = entry.Inside;
                }
                else
                {
                    // This is the total length of the zero-filled ranges.
                    long zeroed = entry.ZeroFilled.Sum(range => range.Length);
                    if (entry.State == RecoveryState.Uncertain)
                    {
                        parts.Add("uncertain");
                    }
                    // When bytes were zero-filled, their size replaces the partial wording, with
                    // "not found" for a guessed loss and "lost" otherwise. For example, an
                    // Uncertain entry with zeroed bytes and an uncertain name gives "uncertain,
                    // <size> lost, name?".
                    if (zeroed > 0)
                    {
                        parts.Add(TerminalText.Bytes(zeroed)
                            + (entry.Loss is { Guessed: true } ? " not found" : " lost"));
                    }
                    else if (entry.State == RecoveryState.Partial)
                    {
                        // Without zeroed bytes, a partial entry still shows a word, "incomplete"
                        // when RecoveryIncomplete holds.
                        parts.Add(RecoveryIncomplete(entry) ? "incomplete" : "partly lost");
                    }
                    if (entry.Uncertain)
                    {
                        parts.Add("name?");
                    }
                }
                break;
        }
        string stuff = RecoveryInsideText(inside);
        if (stuff is { Length: > 0 })
        {
            parts.Add(stuff);
        }
        // With no parts at all, nothing is shown, not even empty brackets.
        return parts.Count == 0 ? "" : " [" + string.Join(", ", parts) + "]";
    }

    /// A folder's findings: what kinds are inside, and when it holds none: nothing.
    private static string RecoveryInsideText(RecoveryInside inside) =>
        inside.Partial is 0 && inside.Uncertain is 0 && inside.Incomplete is 0
            ? ""
            : string.Join(", ",
                new[]
                {
                    inside.Partial is 0 ? null : UiCount(inside.Partial) + " partly lost",
                    inside.Incomplete is 0 ? null : UiCount(inside.Incomplete) + " incomplete",
                    inside.Uncertain is 0 ? null : UiCount(inside.Uncertain) + " uncertain"
                }.Where(part => part is not null))
            + " inside";

    /// Whether a recovery item is partly lost with a loss that was guessed rather than
    /// read.
    private static bool RecoveryIncomplete(object? tag) =>
        tag is RecoveryEntryTag entry && entry.State is RecoveryState.Partial && entry.Loss is { Guessed: true };

    /// The kind word a recovery item shows: "Incomplete" for a guessed partial loss,
    /// otherwise the details' own kind.
    private static string RecoveryStateName(IDisplayDetails details) =>
        RecoveryIncomplete(details) ? "Incomplete" : details.KindText;

    /// The bytes written as zeros across a recovery item's ranges; 0 for anything that
    /// is not a recovery item.
    private static long RecoveryZeroBytes(object? tag) =>
        tag is RecoveryEntryTag entry
            ? entry.ZeroFilled.Sum(range => range.Length)
            : 0;

    /// The recovery panel's footer: the focused row's own keys, R and F10 always, and
    /// the search key while one can run; narrower widths drop the search and F12.
    private string RecoveryPanelFooter()
    {
        // The search hint uses ":" in vi-keys mode and "G" otherwise. It is empty when
        // RecoverySearchOpen says no search can run for the location.
        string liveSearch = Active.Location is { } location && RecoverySearchOpen(location)
            ? _viKeys ? " : Search" : " G Search"
            : "";
        // With no focused row, or with the parent row focused, the keys cover the panel as a
        // whole, and F5 appears only while rows are marked.
        if (!Active.TryGetFocused(out EntryData focused) || focused.Kind == EntryKind.Parent)
        {
            return Active.MarkedCount > 0
                ? FitKeys(_width,
                    "F1 Help Enter Up F5 Recover marked R Rescan" + liveSearch + " F12 Ops F10 Quit",
                    "F1 Help Enter Up F5 Recover marked R Rescan" + liveSearch + " F10 Quit",
                    "F1 Help Enter Up F5 Recover marked R Rescan F10 Quit")
                : FitKeys(_width,
                    "F1 Help Enter Up R Rescan" + liveSearch + " F12 Ops F10 Quit",
                    "F1 Help Enter Up R Rescan" + liveSearch + " F10 Quit",
                    "F1 Help Enter Up R Rescan F10 Quit");
        }
        // Pseudo entries offer evidence, not recovery: Enter for directories and F3 for files.
        // Real files view on F3, other rows open on Enter, and both take Enter or F3 for evidence.
        // Shorter variants drop the search hint first.
        return focused.Has(EntryFlags.LanteZoPseudoEntry)
            ? focused.Kind == EntryKind.Directory
                ? FitKeys(_width,
                    "F1 Help Enter Evidence R Rescan" + liveSearch + " F12 Ops F10 Quit",
                    "F1 Help Enter Evidence R Rescan F12 Ops F10 Quit",
                    "F1 Help Enter Evidence R Rescan F10 Quit")
                : FitKeys(_width,
                    "F1 Help F3 Evidence R Rescan" + liveSearch + " F12 Ops F10 Quit",
                    "F1 Help F3 Evidence R Rescan F12 Ops F10 Quit",
                    "F1 Help F3 Evidence R Rescan F10 Quit")
            : focused.Kind == EntryKind.File
        ? FitKeys(_width,
            "F1 Help Enter Evidence F3 View F5 Recover R Rescan" + liveSearch + " F12 Ops F10 Quit",
            "F1 Help Enter Evidence F3 View F5 Recover R Rescan F12 Ops F10 Quit",
            "F1 Help Enter Evidence F3 View F5 Recover R Rescan F10 Quit")
        : FitKeys(_width,
            "F1 Help Enter Open F3 Evidence F5 Recover R Rescan" + liveSearch + " F12 Ops F10 Quit",
            "F1 Help Enter Open F3 Evidence F5 Recover R Rescan F12 Ops F10 Quit",
            "F1 Help Enter Open F3 Evidence F5 Recover R Rescan F10 Quit");
    }

    /// The item's detail screen, worded like the panel: a recovery item's own words
    /// (its kind and what that kind means) rather than the provider's internals.
    private static string RecoveryDetailsText(IDisplayDetails details)
    {
        // Entry tags reuse the notes text, with the "Holds …" sentence allowed.
        if (details is RecoveryEntryTag entry)
        {
            return RecoveryNotesText(entry, holds: true);
        }
        // A volume with facts becomes a list of phrases. Null phrases, such as an ordinary origin
        // without a damaged first sector or a missing label, are dropped before the join.
        if (details is RecoveryVolumeTag { Facts: { } facts } )
        {
            string?[] parts =
            [
                facts.Origin switch
                {
                    VolumeOrigin.Backup => "only in the backup table",
                    VolumeOrigin.Unverified => "lost partition",
                    _ => facts.DamagedStart ? "first sector damaged" : null
                },
                facts.Label is null ? null : "label " + TerminalText.NameEvidence(facts.Label, false, false),
                TerminalText.Bytes(facts.Length),
                Many(facts.Count, facts.WholeFileSystem ? "file" : "deleted item")
            ];
            // When TerminalText.AsciiOnly is set, the separator stays within ASCII.
            string bullet = TerminalText.AsciiOnly ? ", " : " · ";
            return string.Join(bullet, parts.Where(part => part is not null));
        }
        // Any other details fall back to their own text, escaped.
        string text = details.DetailsText;
        return TerminalText.Evidence(text);
    }

    /// <summary>
    /// Builds sentences that are joined with spaces. Empty ones are dropped, so the result can be
    /// "".
    /// </summary>
    private static string RecoveryNotesText(RecoveryEntryTag tag, bool holds)
    {
        var sentences = new List<string>();
        // The count sentence appears only when holds is true, the count is positive, and the tag
        // is a deleted folder or a live item with no state. RecoveryMemberEvidence passes false to
        // leave it out.
        if (holds && tag.DeletedInside > 0 && (tag.DeletedFolder || (tag.Live && tag.State is null)))
        {
            sentences.Add("Holds " + Many(tag.DeletedInside, "deleted item") + ".");
        }
        // Notes is used when a loss is recorded, and Reasons otherwise.
        string reasons = tag.Loss is not null ? tag.Notes : tag.Reasons;
        // The loss sentence states Lost of Total. Its wording depends on Guessed and on the InUse
        // and Unreadable flags: for a guessed loss, a run that is not in use is described as
        // running past the end of the volume.
        string? losses = tag.Loss is { } loss
            ? TerminalText.Bytes(loss.Lost) + " of " + TerminalText.Bytes(loss.Total) + " " + (loss.Guessed
                ? "were not found: the one run LanteZo reads " + (loss.InUse && loss.Unreadable
                    ? "continues into space other data uses now and past the end of the volume"
                    : loss.InUse
                        ? "continues into space other data uses now"
                        : "runs past the end of the volume")
                : loss.InUse && loss.Unreadable
                    ? "are in use by other data now or cannot be read"
                    : loss.InUse ? "are in use by other data now" : "cannot be read") + "; those bytes are zero-filled."
            : null;
        // For a guessed loss the reasons come first, then the loss, then the note on what the
        // free-space search covers. losses is non-null here because Loss is set. For a loss that
        // was read, the loss sentence leads.
        if (tag.Loss is { Guessed: true })
        {
            if (reasons.Length > 0)
            {
                sentences.Add(TerminalText.Evidence(reasons));
            }
            sentences.Add(losses!);
            sentences.Add("LanteZo does not search free space for a file's other pieces; its free-space search finds only lists of folders' contents.");
        }
        else
        {
            if (losses is not null)
            {
                sentences.Add(losses);
            }
            if (reasons.Length > 0)
            {
                sentences.Add(TerminalText.Evidence(reasons));
            }
        }
        // With nothing else to say, a whole item gets the state of the space it lies in.
        if (sentences.Count == 0 && tag is { State: RecoveryState.Whole, Runs: { Count: > 0 } runs })
        {
            // A mix of free and live runs, or runs in any other state, yields "". The final filter
            // drops it, so the result is empty.
            sentences.Add(runs.All(run => run.State == ExtentState.Free)
                ? "Its space is unallocated now: these should be its own bytes, unless something wrote and freed that space since."
                : runs.All(run => run.State == ExtentState.Live)
                    ? "Its space is still allocated to it."
                    : "");
        }
        return string.Join(" ", sentences.Where(part => part.Length > 0));
    }

    /// One root row's whole answer, for a find result: the kind named and what was lost
    /// or is uncertain, so a found item reads as its finding rather than its path.
    private static string RecoveryRootSummary(object? details)
    {
        // A volume's summary is its kind, followed by its detail text after a colon when that text
        // is not empty.
        if (details is RecoveryVolumeTag volume)
        {
            string head = TerminalText.Evidence(volume.KindText);
            string body = RecoveryDetailsText(volume);
            return head + (body is { Length: > 0 } ? ": " + body : "");
        }
        // Details that are neither tag kind summarize to nothing.
        if (details is not RecoveryEntryTag tag)
        {
            return "";
        }
        string kind = TerminalText.Evidence(RecoveryStateName(tag));
        // Deleted folders and items that were not deleted name only their kind and, when positive,
        // how many deleted items they hold.
        if (tag.DeletedFolder || tag.State is null)
        {
            return kind + (tag.DeletedInside > 0 ? ": holds " + Many(tag.DeletedInside, "deleted item") : "");
        }
        var parts = new List<string>();
        // zeroed is the total length of the zero-filled ranges.
        long zeroed = tag.ZeroFilled.Sum(range => range.Length);
        if (zeroed > 0)
        {
            // The first range is shown as an inclusive hex span, and the other ranges only as a
            // count. For example, offset 0x1000 with length 0x200 prints "0x1000-0x11FF", and
            // three ranges add a count of 2 more.
            parts.Add(TerminalText.Bytes(zeroed) + " " + (tag.Loss is { Guessed: true } ? "not found" : "lost")
                + ", zero-filled at file offsets "
                + "0x" + tag.ZeroFilled[0].Offset.ToString("X") + "-0x" + (tag.ZeroFilled[0].Offset + tag.ZeroFilled[0].Length - 1).ToString("X")
                + (tag.ZeroFilled.Count > 1 ? " and " + Many(tag.ZeroFilled.Count - 1, "more range") : ""));
        }
        else if (tag.State == RecoveryState.Uncertain)
        {
            // A guessed start is mentioned only when no bytes were zero-filled.
            parts.Add("its start is a guess");
        }
        if (tag.Uncertain)
        {
            parts.Add("name uncertain");
        }
        // With no parts, the summary is the kind word alone.
        return parts.Count == 0 ? kind : kind + ": " + string.Join("; ", parts);
    }

    /// A search row's one-line note, or null when the row carries none.
    private static string? RecoveryMemberEvidence(ItemRef member)
        => member.RecoveryDetails switch
        {
            RecoveryEntryTag tag => RecoveryNotesText(tag, holds: false),
            null => member.RecoveryEvidence is { Length: > 0 } evidence ? TerminalText.Evidence(evidence) : null,
            _ => null
        };

    /// Whether a Location is an HKEY_CURRENT_USER key this terminal may offer a new key
    /// in: HKCU and below on Windows, but not an alias path.
    private static bool RegistryHkcuWritable(Location? location)
        => OperatingSystem.IsWindows() && location is { Scheme: "reg" } key
        && (key.Path.Equals("HKCU", StringComparison.OrdinalIgnoreCase)
        || key.Path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
        && !RegistryAliases.IsAliasPath(key.Path);

    /// Whether the draft still names the unchanged current listing: a settled, complete
    /// Registry listing at the same generation, with the session still in the foreground
    /// and not closing.
    private bool RegistryCreateCurrent(RegistryCreateDraft draft)
        => !_disposed && !_exitWhenIdle && !_foregroundLost
        && ReferenceEquals(Active, draft.Listing) && Active.Location == draft.Parent
        && Active.Generation == draft.Generation && Active.State == ListingState.Loaded
        && !Active.IsRefreshing && Active.Issues.Count == 0
        && RegistryHkcuWritable(draft.Parent);

    private void OpenRegistryCreateKey()
    {
        // New keys are offered only on Windows, at HKCU or below, and not under an alias path.
        if (!RegistryHkcuWritable(Active.Location))
        {
            _status = "New Registry keys are available under HKCU only; choose an ordinary HKCU key.";
            return;
        }
        // The listing must be loaded, not refreshing and free of issues, so the draft records a
        // settled generation.
        if (Active.State != ListingState.Loaded || Active.IsRefreshing || Active.Issues.Count != 0)
        {
            _status = "Wait for a complete Registry listing before creating a key; R reads it again.";
            return;
        }
        // The draft captures the listing, its location, its generation and an empty name.
        // RegistryCreateCurrent later compares these with the active listing.
        _registryCreate = new RegistryCreateDraft(Active, Active.Location!, Active.Generation, "");
        _registryCreateProblem = null;
        // The field's 255 limit matches the length rule in RegistryCreateNameProblem.
        _field.Set("", 255, 0, 0);
        _page = Page.RegistryCreateForm;
    }

    /// <summary>
    /// The checks run in order and return the first problem found. A null result means the name
    /// passes, with control characters left to TerminalText.ControlNameProblem.
    /// </summary>
    private static string? RegistryCreateNameProblem(string name)
    {
        if (name.Length == 0)
        {
            return "Enter one new Registry key name.";
        }
        if (name.Length > 255)
        {
            return "This terminal review accepts at most 255 characters in a key name.";
        }
        // The name must be a single component: not "." or "..", with no backslash and no NUL.
        if (name is "." or ".." || name.Contains('\\') || name.Contains('\0'))
        {
            return "Enter one key name without a path separator or dot-only component.";
        }
        return TerminalText.ControlNameProblem(name);
    }

    /// <summary>
    /// Opens the parent key read-only and asks whether the subkey already exists. A null result
    /// means the name is free.
    /// </summary>
    private static string? RegistryCreateTargetProblem(Location parent, string name)
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = WindowsRegistryProvider.Open(parent, writable: false);
            return RegistryRaw.SubKeyExists(key, name)
                ? "This key already exists. Choose another name."
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
            or InvalidOperationException or ArgumentException or System.Security.SecurityException)
        {
            // The listed exception kinds become a message that keeps the form from moving on. Any
            // other exception propagates.
            return "The parent key or target could not be checked: " + error.Message;
        }
    }

    /// <summary>
    /// Escape closes the form, Enter validates and moves on, and any other key edits the field.
    /// </summary>
    private void RegistryCreateFormKey(KeyChord key, string text)
    {
        if (key == new KeyChord("Escape"))
        {
            CloseRegistryCreate();
            return;
        }
        if (key == new KeyChord("Enter"))
        {
            if (_registryCreate is not { } draft)
            {
                return;
            }
            // The draft is checked against the current listing again, because the listing may have
            // been refreshed or replaced since the form opened.
            if (!RegistryCreateCurrent(draft))
            {
                _registryCreateProblem = "The Registry listing changed. Esc, read it again and start a fresh review.";
                return;
            }
            string name = FieldText;
            // The name is checked first, and the Registry is queried only for a name that passes.
            _registryCreateProblem = RegistryCreateNameProblem(name)
                ?? RegistryCreateTargetProblem(draft.Parent, name);
            if (_registryCreateProblem is not null)
            {
                return;
            }
            // The accepted name is stored in a copy of the draft, and _detailOffset is reset so
            // the review page starts at its top.
            _registryCreate = draft with { Name = name };
            _detailOffset = 0;
            _page = Page.RegistryCreateReview;
            return;
        }
        // Any other key edits the name; an edit clears the last problem.
        if (Edit(key, text))
        {
            _registryCreateProblem = null;
        }
    }
}

/*
 * Draws the review screen for a Unix mode change, inspects what a retained permission source's
 * path names now, runs prompt history recall and Tab completion, and opens the properties page for
 * one local item. Reading the current object and listing a folder for completion run off the
 * calling path, and their results come back through _owner.TryPost. Each posted callback checks a
 * generation counter or the identity of the pending Completion before it applies state, so a
 * result that arrives after the user has moved on is dropped. Recall state (_recall) and
 * completion state (_completion) are kept apart: an edit made by one clears the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows.Permissions;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Rows 4 to 10 hold the before/after summary. Row 11 holds the macOS route note, so a set-ID
    /// warning goes on row 11 elsewhere and on row 12 on macOS. If that warning wraps onto two
    /// rows, the details block moves down from row 13 to row + 2.
    /// </summary>
    private void DrawPermissionModeReview(TerminalFrame frame)
    {
        IUnixModeChangeReview? review = _permissionReview;
        frame.Put(0, 0, "=^.^=  REVIEW MODE CHANGE", true, null, FrameTone.Accent);
        frame.Put(1, 0, "ORIGINAL  " + TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath ?? ""), Math.Max(10, _width - 11)), false, null, FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        int detailsTop = 13;
        // The before/after block and the set-ID warning appear only when both the current mode and
        // the expected mode are known. Without them, only the header, the details and the footer
        // are drawn.
        if (review?.CurrentMode is ushort before && review.ExpectedMode is ushort after)
        {
            frame.Put(4, 0, "Before   " + ModeOctal(before) + "   " + ModeRights(before));
            frame.Put(5, 0, "After    " + ModeOctal(after) + "   " + ModeRights(after), false, null, FrameTone.Target);
            frame.Put(7, 0, "Scope    Exactly one bound local file or folder", false, null, FrameTone.Muted);
            frame.Put(8, 0, "Call     " + review.NativeCall, false, null, FrameTone.Muted);
            frame.Put(9, 0, "Check    Original mount, inode, ACL, security revision", false, null, FrameTone.Muted);
            frame.Put(10, 0, "Receipt  Private journal; read-back or uncertainty", false, null, FrameTone.Muted);
            if (OperatingSystem.IsMacOS())
            {
                // The route is judged only by whether the native call text begins with "fchmodat".
                bool parentRoute = review.NativeCall.StartsWith("fchmodat", StringComparison.Ordinal);
                frame.Put(11, 0,
                    parentRoute ? "Parent route: name replacement can make outcome uncertain." : "Descriptor route: the original object stays open.",
                    false, null, parentRoute ? FrameTone.Warning : FrameTone.Muted);
            }
            // 0xC00 covers set-user-ID (0x800) and set-group-ID (0x400). The test is true when a
            // set-ID bit that is set before is absent after. Example: before 04755 (0x9ED), after
            // 0755 (0x1ED): 0x9ED & 0xC00 = 0x800, and 0x800 & ~0x1ED = 0x800, so the warning
            // names the set-user-ID bit.
            if ((before & 0xC00 & ~after) != 0)
            {
                string cleared = SetIdBits(before & ~after) + " will be cleared.";
                int row = OperatingSystem.IsMacOS() ? 12 : 11;
                // The acceptance sentence stays on the same row when the whole line fits the
                // terminal width. Otherwise it moves to the next row.
                if (TerminalText.Width(cleared + " Y explicitly accepts this effect.") <= _width)
                {
                    frame.Put(row, 0, cleared + " Y explicitly accepts this effect.", false, null, FrameTone.Warning);
                }
                else
                {
                    frame.Put(row, 0, cleared, false, null, FrameTone.Warning);
                    frame.Put(row + 1, 0, "Y explicitly accepts this effect.", false, null, FrameTone.Warning);
                    detailsTop = Math.Max(13, row + 2);
                }
            }
        }
        // The scrollable details stop at _height - 3, the row that the problem text or the submit
        // hint takes below.
        DrawDetails(frame,
        [
            "Exact original path  " + TerminalText.PathEvidence(_propertiesPath ?? ""),
            "Native call  " + TerminalText.Evidence(review?.NativeCall ?? "unavailable"),
            "Binding note  " + TerminalText.Evidence(review?.BindingNotice ?? "unavailable"),
        ], detailsTop, _height - 3);
        string? problem = _permissionProblem;
        if (problem != null)
            frame.Put(_height - 3, 0, TerminalText.Evidence(problem), false, _width, FrameTone.Warning);
        else
            frame.Put(_height - 3, 0, "Y submits this reviewed call; Esc writes nothing.", false, null, FrameTone.Warning);
        frame.Put(_height - 2, 0, "Up/Down and PgUp/PgDn scroll path and binding details.", false, null, FrameTone.Muted);
        frame.Put(_height - 1, 0, "Y Apply   Up/Down Path   Esc Back", false, null, FrameTone.Accent);
    }

    /// <summary>
    /// Gives four octal digits, for example 493 (0x1ED) becomes "755" and is padded to "0755",
    /// while 04755 stays "4755".
    /// </summary>
    private static string ModeOctal(ushort bits) => Convert.ToString(bits, 8).PadLeft(4, '0');

    /// <summary>
    /// Masks out everything but the two set-ID bits. The default arm covers 0x400 alone; the caller
    /// only reaches here when at least one set-ID bit is being cleared.
    /// </summary>
    private static string SetIdBits(int cleared)
    {
        return (cleared & 0xC00) switch
        {
            0x800 => "The set-user-ID bit",
            0xC00 => "The set-user-ID and set-group-ID bits",
            _ => "The set-group-ID bit",
        };
    }

    /// <summary>
    /// Example: 0x9ED (04755) gives "u=rwx g=r-x o=r-x setuid". Each triplet reads the owner, group
    /// and other bits in that order.
    /// </summary>
    private static string ModeRights(ushort bits)
    {
        static string Triplet(int value) =>
            $"{((value & 4) != 0 ? 'r' : '-')}{((value & 2) != 0 ? 'w' : '-')}{((value & 1) != 0 ? 'x' : '-')}";

        return "u=" + Triplet(bits >> 6 & 7) + " g=" + Triplet(bits >> 3 & 7) + " o=" + Triplet(bits & 7)
            + ((bits & 0x800) != 0 ? " setuid" : "")
            + ((bits & 0x400) != 0 ? " setgid" : "")
            + ((bits & 0x200) != 0 ? " sticky" : "");
    }

    /// <summary>
    /// Bumping the generation makes any read still in flight fail the generation check in its
    /// posted callback. The token is cancelled and the shown result, problem and busy flag are
    /// reset.
    /// </summary>
    private void CancelPermissionCurrent()
    {
        _permissionCurrentGeneration++;
        CancelWork(_permissionCurrentStop);
        _permissionCurrentStop = null;
        _permissionCurrent = null;
        _permissionCurrentProblem = null;
        _permissionCurrentBusy = false;
        _interruptedMessage = "";
    }

    private void ReadPermissionCurrent() => ReadPermissionCurrent(false);

    /// <summary>
    /// Runs in two phases. With pathChecked false, it asks WhenPathAllowed about the path and
    /// re-enters with true only if the page and the selected job and source have not changed since.
    /// </summary>
    private void ReadPermissionCurrent(bool pathChecked)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            _interruptedMessage = "Bound current-object inspection requires Linux, macOS or Windows.";
            return;
        }
        // A path is taken only from a permissions job whose review is not a server path, using the
        // selected source index.
        InterruptedJob? job = _interrupted.ElementAtOrDefault(_interruptedIndex);
        string? path = job is { IsPermissions: true, PermissionReview: { ServerPath: false } }
            ? job.Sources.ElementAtOrDefault(_artifactIndex)
            : null;
        if (job == null || path == null)
        {
            _interruptedMessage = "Select a retained local permission source to inspect.";
            return;
        }
        if (!pathChecked)
        {
            // The indices and the page state are captured now, so the allowed-path callback can
            // tell whether the selection moved while the check ran.
            int index = _interruptedIndex;
            int artifact = _artifactIndex;
            Func<bool> asNow = PageAsNow();
            WhenPathAllowed(path,
                () => asNow() && _interruptedIndex == index && _artifactIndex == artifact,
                () => ReadPermissionCurrent(true),
                null, null,
                new ProblemLine(() => _interruptedMessage, value => _interruptedMessage = value ?? ""),
                null, null);
            return;
        }
        // Any earlier read is cancelled first, so the generation passed below is the one taken
        // after that bump.
        CancelPermissionCurrent();
        _permissionCurrentBusy = true;
        _interruptedMessage = "Reading the current path. It may now name a different object.";
        CancellationTokenSource stop = _permissionCurrentStop = new CancellationTokenSource();
        // The task is not awaited. ReadPermissionCurrentAsync catches its own failures and reports
        // them through the posted callback.
        ReadPermissionCurrentAsync(job, _artifactIndex, path, _permissionCurrentGeneration, _interruptedGeneration, stop);
    }

    /// <summary>
    /// Runs the inspection through _io.RunOwned, keyed by the path's device, at interactive
    /// priority. It uses the Windows inspector on Windows and the Unix one elsewhere. A
    /// cancellation this token caused is swallowed and leaves both observation and problem null.
    /// </summary>
    private async Task ReadPermissionCurrentAsync(InterruptedJob job, int source, string path, int generation, int interrupted, CancellationTokenSource stop)
    {
        PermissionCurrentObservation? observation = null;
        string? problem = null;
        try
        {
            observation = await _io.RunOwned(PathUtil.GetDeviceKey(path), IoPriority.Interactive,
                ct => OperatingSystem.IsWindows()
                    ? WindowsPermissionJournalRecovery.InspectCurrent(job, source, ct)
                    : PermissionJournalRecovery.InspectCurrentUnix(job, source, ct),
                stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            problem = ex.Message;
        }
        // If the callback cannot be posted, the token source is disposed here instead.
        if (!_owner.TryPost(() =>
        {
            // The result is stale if the session is disposed, the Interrupted page is not live,
            // another read or cancel changed the generation, the interrupted list was rebuilt, or
            // a different source is selected. In that case it is dropped and only the token source
            // is released.
            if (_disposed || !IsLive(Page.Interrupted) || generation != _permissionCurrentGeneration || interrupted != _interruptedGeneration || source != _artifactIndex)
            {
                stop.Dispose();
                return;
            }
            _permissionCurrent = observation;
            _permissionCurrentProblem = problem;
            _permissionCurrentBusy = false;
            // SameReviewedObject decides the message. When it is null, the text falls back to the
            // thrown message, then to the observation's own problem, then to a generic line.
            _interruptedMessage = observation?.SameReviewedObject switch
            {
                true => "The current path still names the recorded object; inspect its live security below.",
                false => "A different object now occupies this path. No recovery action was taken.",
                null => problem ?? observation?.Problem ?? "Current identity could not be matched to the retained intent.",
            };
            // The field is cleared only if it still holds this token, since a newer read may
            // already have replaced it.
            if (_permissionCurrentStop == stop)
                _permissionCurrentStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, stop.Dispose))
        {
            stop.Dispose();
        }
    }

    /// <summary>
    /// Up and Down without modifiers step through history. Tab and Shift+Tab complete only when the
    /// prompt allows completion. The result is Changed only when completion altered the field at
    /// once; a folder listing that finishes later reports through Changed instead.
    /// </summary>
    private PromptOutcome PromptKey(string prompt, KeyChord key, Completes completes = Completes.Nothing, Action? changed = null)
    {
        if (key == new KeyChord("Up", KeyMods.None) || key == new KeyChord("Down", KeyMods.None))
            return RecallEntry(prompt, _field, key.Key == "Up");
        if (completes != Completes.Nothing && (key == new KeyChord("Tab", KeyMods.None) || key == new KeyChord("Tab", KeyMods.Shift)))
            return Complete(_field, completes, key.Mods == KeyMods.Shift, changed) ? PromptOutcome.Changed : PromptOutcome.Handled;
        return PromptOutcome.Unhandled;
    }

    /// <summary>
    /// Index 0 is the newest history entry, and larger values are older. Index -1 is the draft the
    /// user had typed. A new recall session starts whenever the field, the prompt or the text
    /// differs from what recall last showed, so a manual edit becomes the new draft.
    /// </summary>
    private PromptOutcome RecallEntry(string prompt, TerminalTextField field, bool older)
    {
        IReadOnlyList<string> entries = _history.Entries(prompt);
        Recall? recall = _recall;
        if (recall == null || !ReferenceEquals(recall.Field, field) || recall.Prompt != prompt || recall.Shown != field.Text)
            recall = _recall = new Recall(field, prompt, field.Text);
        int step = older ? 1 : -1;
        // Entries equal to the current text are skipped, so a step never looks like a no-op.
        // Example with entries [a, b, c]: from index 0 ("c"), Up gives index 1 "b", and Down from
        // 0 gives the draft at -1. At either end nothing changes and Handled is returned.
        for (int index = recall.Index + step; index >= -1 && index < entries.Count; index += step)
        {
            string text = index < 0 ? recall.Draft : entries[entries.Count - 1 - index];
            // The draft is always accepted, even when it matches the field, so Down can always
            // return to it.
            if (index < 0 || text != field.Text)
            {
                recall.Index = index;
                field.Set(text, field.Limit, 0, 0);
                recall.Shown = field.Text;
                _completion = null;
                return PromptOutcome.Changed;
            }
        }
        return PromptOutcome.Handled;
    }

    /// <summary>
    /// Handles three cases in order: cycling through candidates already listed for this exact text,
    /// waiting while a listing for this text is still pending, or starting a new completion for a
    /// URL-like or local path.
    /// </summary>
    private bool Complete(TerminalTextField field, Completes completes, bool backward, Action? changed)
    {
        Completion? cycling = _completion;
        if (cycling != null && !cycling.Listing && cycling.Candidates is { Count: > 1 } && ReferenceEquals(cycling.Field, field) && cycling.Shown == field.Text)
        {
            int count = cycling.Candidates.Count;
            // The first Tab after a listing picks the first candidate, or the last one for
            // Shift+Tab; later presses wrap. Example with 3 candidates: forward from 2 gives (2 +
            // 1) % 3 = 0, and backward from 0 gives (0 + 2) % 3 = 2.
            cycling.Index = cycling.Index < 0 ? (backward ? count - 1 : 0) : (cycling.Index + (backward ? count - 1 : 1)) % count;
            field.Set(cycling.Candidates[cycling.Index], field.Limit, 0, 0);
            cycling.Shown = field.Text;
            _recall = null;
            return true;
        }
        if (_completion is { Listing: true } pending && ReferenceEquals(pending.Field, field) && pending.Typed == field.Text)
            return false;

        string text = field.Text;
        // Text containing "://" is completed at once from the non-file-system locations open in
        // tabs and from location history. Matches are ordinal prefix matches, with no duplicates,
        // in ordinal order.
        if (text.Contains("://", StringComparison.Ordinal))
        {
            IEnumerable<string> known = _tabs
                .SelectMany(tabs => tabs)
                .Select(tab => tab.Listing)
                .Where(listing => listing.Location is { IsFileSystem: false })
                .Select(listing => DisplayPath(listing))
                .Concat(_history.Entries("location").Where(entry => entry.Contains("://", StringComparison.Ordinal)));
            Completion remote = _completion = new Completion(_entries[^1], field, text, "", changed);
            FinishCompletion(remote,
                known.Where(entry => entry.StartsWith(text, StringComparison.Ordinal))
                    .Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal)
                    .ToList(),
                false, null);
            // True only when FinishCompletion extended the field during this call.
            return field.Text != text;
        }

        // Splits at the last separator; on Windows a backslash counts too. Example: "src/Te" gives
        // cut 3, head "src/" and prefix "Te". With no separator, cut is -1, the head is empty and
        // the whole text is the prefix.
        int cut = text.LastIndexOfAny(OperatingSystem.IsWindows() ? new[] { '/', '\\' } : new[] { '/' });
        string head = text[..(cut + 1)];
        string prefix = text[(cut + 1)..];
        Completion completion = _completion = new Completion(_entries[^1], field, text, head, changed);
        string? folder = CompletionFolder(head);
        // When the head cannot be resolved to a local folder, a note is left in place of a listing
        // and nothing is read.
        if (folder == null)
        {
            completion.Listing = false;
            completion.Note = "Tab completes an absolute path, or a name in the active panel's local folder.";
            return false;
        }
        // Folder candidates end with the separator the user typed, or the platform separator when
        // none was typed.
        char mark = cut >= 0 ? text[cut] : Path.DirectorySeparatorChar;
        bool foldersOnly = completes == Completes.Folders;
        // The folder is listed on a long-running task and the result is posted back.
        // FinishCompletion ignores it if another completion has replaced this one by then. False
        // is returned because the field changes later, if at all.
        Task.Factory.StartNew(() =>
        {
            List<string> candidates = new();
            bool truncated = false;
            string? problem = null;
            try
            {
                (List<string> names, truncated) = CompletionNames(folder, prefix, foldersOnly, mark);
                candidates = names.ConvertAll(name => head + name);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                problem = ex.Message;
            }
            _owner.TryPost(() => FinishCompletion(completion, candidates, truncated, problem), () => { });
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        return false;
    }

    /// <summary>
    /// Expands a leading "~/" (and "~\" on Windows) to the user profile. A fully qualified result
    /// is returned as it is. Anything else resolves against the active panel's folder, and null is
    /// returned when that panel is not on the file system. Example: an empty head with the active
    /// folder /work/src resolves "." to /work/src.
    /// </summary>
    private string? CompletionFolder(string head)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string folder = head;
        // A bare "~/" becomes home plus a separator, so the folder keeps its trailing separator.
        if (home.Length > 0 && (folder == "~/" || OperatingSystem.IsWindows() && folder == "~\\"))
            folder = home + Path.DirectorySeparatorChar;
        else if (home.Length > 0 && (folder.StartsWith("~/", StringComparison.Ordinal) || OperatingSystem.IsWindows() && folder.StartsWith("~\\", StringComparison.Ordinal)))
            folder = Path.Join(home, folder[2..]);
        if (folder.Length > 0 && Path.IsPathFullyQualified(folder))
            return folder;
        Location? location = Active.Location;
        if (location == null || !location.IsFileSystem)
            return null;
        return Path.GetFullPath(folder.Length == 0 ? "." : folder, location.Path);
    }

    private static (List<string> Names, bool Truncated) CompletionNames(string folder, string prefix, bool foldersOnly, char mark)
    {
        // Matching is case-sensitive only on Linux, and CommonStart and the sort below follow the
        // same rule.
        StringComparison comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Unreadable entries are skipped. AttributesToSkip is None so hidden and system entries
        // are still enumerated, and "." and ".." are left out.
        EnumerationOptions options = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None, ReturnSpecialDirectories = false };
        List<string> names = new();
        bool truncated = false;
        int seen = 0;
        foreach (FileSystemInfo info in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options))
        {
            // The listing stops after 100,000 entries have been examined or 1,000 names collected.
            // The truncated flag is then shown in the list header.
            if (++seen > 100000 || names.Count >= 1000)
            {
                truncated = true;
                break;
            }
            string name = info.Name;
            if (!name.StartsWith(prefix, comparison))
                continue;
            // Names starting with a dot are offered only when the typed prefix also starts with
            // one.
            if (name.StartsWith('.') && !prefix.StartsWith('.'))
                continue;
            // Reparse points such as symbolic links are treated as non-folders: they get no
            // separator and are left out when only folders are wanted.
            bool link = info.Attributes.HasFlag(FileAttributes.ReparsePoint);
            bool isFolder = info is DirectoryInfo && !link;
            if (!foldersOnly || isFolder)
                names.Add(isFolder ? name + mark : name);
        }
        names.Sort(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        return (names, truncated);
    }

    /// <summary>
    /// The result is discarded if the session is disposed or a newer completion exists. It is also
    /// cleared if its entry is gone, the page changed, the field was replaced or the text was
    /// edited since Tab. Otherwise it reports an error or no matches, or extends the field to the
    /// common start. A single candidate ends completion; several stay for cycling and listing.
    /// </summary>
    private void FinishCompletion(Completion completion, List<string> candidates, bool truncated, string? problem)
    {
        if (_disposed || _completion != completion)
            return;
        if (!_entries.Contains(completion.Entry) || completion.Entry.Page != completion.Page || !ReferenceEquals(completion.Entry.Field, completion.Field) || completion.Field.Text != completion.Typed)
        {
            _completion = null;
            return;
        }
        completion.Listing = false;
        completion.Truncated = truncated;
        if (problem != null)
        {
            completion.Note = "Cannot complete: " + TerminalText.Evidence(problem);
            Changed?.Invoke();
            return;
        }
        completion.Candidates = candidates;
        if (candidates.Count == 0)
        {
            completion.Note = "Nothing here starts with that.";
            Changed?.Invoke();
            return;
        }
        // Example: "src/Test/" and "src/Temp.txt" typed as "src/Te" share "src/Te", so the field
        // is unchanged and the list is shown. Where matching ignores case, the casing of the first
        // candidate is used.
        string common = candidates.Count == 1 ? candidates[0] : CommonStart(candidates);
        if (common.Length > completion.Typed.Length)
        {
            completion.Field.Set(common, completion.Field.Limit, 0, 0);
            completion.Shown = completion.Field.Text;
            _recall = null;
            completion.Changed?.Invoke();
        }
        if (candidates.Count == 1)
            _completion = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// The common length shrinks against each text until both prefixes compare equal. Example:
    /// "abcd" and "abxy" end at 2, giving "ab". A final high surrogate is dropped so a surrogate
    /// pair is never split.
    /// </summary>
    private static string CommonStart(List<string> texts)
    {
        StringComparison comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        string first = texts[0];
        int length = first.Length;
        foreach (string text in texts.Skip(1))
        {
            length = Math.Min(length, text.Length);
            while (length > 0 && !string.Equals(first[..length], text[..length], comparison))
                length--;
        }
        if (length > 0 && char.IsHighSurrogate(first[length - 1]))
            length--;
        return first[..length];
    }

    /// <summary>
    /// Draws only for the current field, and only while it shows the typed text or the last
    /// candidate shown. A pending listing or a note takes just the bottom row. Otherwise a header
    /// row sits above a window of candidates.
    /// </summary>
    private void DrawCompletion(TerminalFrame frame, int top, int bottom)
    {
        Completion? completion = _completion;
        if (completion == null || !ReferenceEquals(completion.Field, _field) || (_field.Text != completion.Shown && _field.Text != completion.Typed) || bottom < top)
            return;
        if (completion.Listing || completion.Note != null)
        {
            frame.Put(bottom, 0, TerminalText.PadCell(TerminalText.Cell(completion.Listing ? "Completing…" : completion.Note, _width), _width), false, null, FrameTone.Muted);
            return;
        }
        int count = completion.Candidates.Count;
        if (count < 2)
            return;
        int shown = Math.Min(count, bottom - top);
        if (shown < 1)
            return;
        // The window is centred on the selection and clamped to the list. Example: 10 candidates,
        // 4 rows, index 7 gives first = clamp(5, 0, 6) = 5, so 5 to 8 are shown. Index -1 clamps
        // to 0.
        int first = Math.Clamp(completion.Index - shown / 2, 0, count - shown);
        int row = bottom - shown;
        string position = completion.Index < 0
            ? UiCount(count) + " matches"
            : UiCount(completion.Index + 1) + " of " + UiCount(count);
        frame.Put(row++, 0, TerminalText.PadCell(TerminalText.Cell(position + (completion.Truncated ? " (the first ones)" : "") + "   Tab next   Shift+Tab previous", _width), _width), false, null, FrameTone.Accent);
        for (int index = first; index < first + shown; index++)
        {
            // Candidates are listed without the shared head, which the field already shows.
            string rest = completion.Candidates[index][completion.Head.Length..];
            string evidence = completion.Head.Length == 0 ? TerminalText.FieldEvidence(rest) : CandidateEvidence(rest);
            frame.Put(row++, 0, TerminalText.PadCell(TerminalText.Cell("  " + evidence, _width), _width), index == completion.Index, null, FrameTone.Target);
        }
    }

    /// <summary>
    /// A trailing separator is kept outside the formatted name. The length check stops a lone "/"
    /// from being reduced to an empty name.
    /// </summary>
    private static string CandidateEvidence(string name)
    {
        bool folder = name.Length > 1 && (name[^1] == '/' || OperatingSystem.IsWindows() && name[^1] == '\\');
        if (!folder)
            return TerminalText.BareNameEvidence(name, TerminalText.LocalPathStyle, false);
        return TerminalText.BareNameEvidence(name[..^1], TerminalText.LocalPathStyle, false) + name[^1];
    }

    /// <summary>
    /// In a recovery location, a focused entry that carries display details opens as recovery
    /// evidence instead. Otherwise only local, non-archive folders are accepted, and exactly one
    /// visible item must be chosen.
    /// </summary>
    private void OpenProperties()
    {
        Location? here = Active.Location;
        if (here != null && here.Scheme == "recovery" && Active.TryGetFocused(out EntryData evidence) && evidence.Tag is IDisplayDetails)
        {
            OpenRecoveryEvidence(evidence);
            return;
        }
        Location? location = Active.Location;
        if (location == null || !location.IsFileSystem || InArchive(Active))
        {
            _status = "Properties currently read local files and folders. This location is not local.";
            return;
        }
        // Marks hidden by the active filter are not counted, so one visible mark plus hidden ones
        // still counts as a single item.
        int hidden = Active.Filter == null || Active.MarkedCount == 0 ? 0 : Active.GetMarkStats().HiddenByFilter;
        int marked = Active.MarkedCount - hidden;
        if (marked > 1)
        {
            _status = "Properties shows one item. Keep one mark, or clear marks with U and focus an item.";
            return;
        }
        IReadOnlyList<ItemRef> items;
        if (marked == 1)
            items = Active.GetSelection();
        else if (!Active.TryGetFocused(out EntryData focused) || focused.Kind == EntryKind.Parent || Active.FocusedStoreIndex < 0)
            items = Array.Empty<ItemRef>();
        else
            items = [Active.GetItemRef(Active.FocusedStoreIndex)];
        if (items.Count != 1 || items[0].Kind == EntryKind.Parent)
        {
            _status = marked == 1 ? "Marked item is no longer available. Refresh this folder." : "Focus a file or folder to read its properties.";
            return;
        }
        _propertiesSource = items[0];
        string name = items[0].Name;
        _propertiesName = name;
        _propertiesPath = Path.Join(location.Path, name);
        _status = "";
        _detailOffset = 0;
        _page = Page.Properties;
        RefreshProperties();
    }

    /// <summary>
    /// Clears the earlier results and passes a new revision with the path. _propertiesRevision
    /// increases on each refresh, so each read can be matched to its own request.
    /// </summary>
    private void RefreshProperties()
    {
        string? path = _propertiesPath;
        if (path == null)
            return;
        _properties = null;
        _windowsProperties = null;
        _propertiesProblem = null;
        int revision = ++_propertiesRevision;
        ReadPropertiesAsync(path, revision);
    }
}

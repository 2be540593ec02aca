/*
 * Works out which listing columns fit a panel and prints their header and cells, renders entry
 * times and byte totals, and keeps each panel's free-space figure fresh. Slow device work runs on
 * the I/O queue, which covers both the free-space read and the folder-size counts. Results come
 * back through `_owner.TryPost`, so `_panelSpace`, `_sizing` and `_status` only change on the
 * session loop. It also runs the theme picker: opening it records the theme in force, each cursor
 * move previews a theme, and Enter saves while Esc restores. `NameStyle` picks a name's role and
 * its `ls` color slot from the entry's flags and mode bits.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// The columns one panel's listing shows, as character counts: the size, the
    /// time, the mode and the owner. Columns are given up in turn, the owner
    /// first, until at least twelve cells are left for the name.
    /// </summary>
    private static PanelColumns ColumnsFor(int width, ListingMode mode)
    {
        // Brief shows names only, so every column is zero.
        if (mode == ListingMode.Brief)
        {
            return default;
        }

        // Below 52 cells the size column is cut from 8 to 6; below 66 the full time gives way to
        // the 7-cell compact time.
        int size = width >= 52 ? 8 : 6;
        int time = width >= 66 ? FullTime : 7;
        int modeCells = mode == ListingMode.Long ? ModeCells : 0;
        int owner = mode == ListingMode.Long ? 9 : 0;
        // The 3 cells are left for the row's other marks. Example in Full mode at width 26: size
        // 6, time 7 gives 26-3-6-7=10, under 12. Owner and mode are already 0, and time and size
        // are already short, so only dropping time helps: 26-3-6=17, giving (6,0,0,0).
        bool Fits() => width - 3 - size - time - modeCells - owner >= 12;
        if (!Fits())
        {
            owner = 0;
        }

        if (!Fits())
        {
            modeCells = 0;
        }

        // Each column is first shortened, then dropped, so the row keeps as much as it can.
        if (!Fits() && time == FullTime)
        {
            time = 7;
        }

        if (!Fits() && size == 8)
        {
            size = 6;
        }

        if (!Fits())
        {
            time = 0;
        }

        if (!Fits())
        {
            size = 0;
        }

        return new PanelColumns(size, time, modeCells, owner);
    }

    /// <summary>
    /// The panel header over the columns ColumnsText prints, with the same
    /// widths, so the names stay one above the other.
    /// </summary>
    private static string ColumnsHeader(PanelColumns columns) =>
        (columns.Size == 8 ? "    Size" : columns.Size == 6 ? "  Size" : "")
        + (columns.Time == FullTime ? " Modified    " : columns.Time == 7 ? " Time  " : "")
        + (columns.Mode > 0 ? " Mode      " : "")
        + (columns.Owner > 0 ? " Owner   " : "");

    /// <summary>
    /// One row's size, time, mode and owner cells.
    /// </summary>
    private string ColumnsText(ListingModel listing, in EntryData entry, PanelColumns columns)
    {
        // A panel with no columns, as in Brief, needs no row text.
        if (columns.Total == 0)
        {
            return "";
        }

        var text = new StringBuilder(columns.Total);
        if (columns.Size > 0)
        {
            // Each cell is a space plus its text. Padding the size to Size-1 makes the cell
            // exactly Size cells wide, matching the header's "    Size" or "  Size".
            text.Append(' ').Append(ShortSize(in entry).PadLeft(columns.Size - 1));
        }

        if (columns.Time == FullTime)
        {
            text.Append(' ').Append(ShortTime(in entry).PadRight(12));
        }
        else if (columns.Time == 7)
        {
            // One space plus six characters fills the 7-cell compact time column, the width of "
            // Time  " in the header.
            text.Append(' ').Append(CompactTimeText(entry.ModifiedUtc, DateTime.Now).PadRight(6));
        }

        if (columns.Mode > 0 || columns.Owner > 0)
        {
            // Mode and owner share one lookup. The lookup can give null, and the cells then stay
            // blank but keep their width.
            var facts = FactsFor(listing, in entry);
            if (columns.Mode > 0)
            {
                text.Append(' ').Append(TerminalText.PadCell(TerminalText.Cell(facts?.ModeText ?? "", 10), 10));
            }

            if (columns.Owner > 0)
            {
                // Space plus 8 cells makes 9, the owner width ColumnsFor reserves and the width of
                // " Owner   ".
                text.Append(' ').Append(TerminalText.PadCell(TerminalText.Cell(TerminalText.Evidence(facts?.Owner ?? ""), 8), 8));
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// The time of an entry in six characters at most: "HH:mm" for today,
    /// "MMM dd" within half a year, the year otherwise or when it lies ahead;
    /// "" for an entry that reports no time.
    /// </summary>
    internal static string CompactTimeText(DateTime? utc, DateTime now)
    {
        // An entry with no time leaves the cell blank.
        if (utc is not DateTime when)
            return "";
        var local = when.ToLocalTime();
        // Anything more than an hour ahead shows its year, so a clock-skewed file does not pass as
        // today. A time up to an hour ahead still counts as today when the date matches.
        if (local > now.AddHours(1))
            return local.ToString("yyyy", CultureInfo.InvariantCulture);
        if (local.Date == now.Date)
            return local.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Example: a file 10 days old shows "MMM dd"; one 200 days old shows its year. Both depend
        // only on the distance from now.
        return now - local < TimeSpan.FromDays(182)
            ? local.ToString("MMM dd", CultureInfo.InvariantCulture)
            : local.ToString("yyyy", CultureInfo.InvariantCulture);
    }

    private void CycleListingMode()
    {
        // Full goes to Long, Long to Brief, Brief to Full; any other stored value restarts at
        // Full. Only the active panel changes.
        ListingMode mode = _listingMode[_active] = _listingMode[_active] switch
        {
            ListingMode.Full => ListingMode.Long,
            ListingMode.Long => ListingMode.Brief,
            _ => ListingMode.Full,
        };
        // The status names the mode just set and the one Alt+T leads to next.
        _status = mode == ListingMode.Long
            ? "Listing: long, with mode and owner. Alt+T makes it brief."
            : mode == ListingMode.Brief
                ? "Listing: brief, names only. Alt+T makes it full."
                : "Listing: full, with size and time. Alt+T makes it long.";
    }

    /// <summary>
    /// The space left on the volume the panel shows. Cached per panel and
    /// refreshed off the loop, since the read goes to the device; null until a
    /// read for the current path has answered.
    /// </summary>
    private FileSystemVolumeSpace? PanelSpace(int side)
    {
        var listing = _panels[side];
        var location = listing.Location;
        // Archives and non-file-system locations have no volume to ask, so no read is started for
        // them.
        if (location is null || !location.IsFileSystem || InArchive(listing))
        {
            return null;
        }

        string path = location.Path;
        var known = _panelSpace[side];
        // A refresh starts when nothing is known, the path changed, or the figure is older than
        // PanelSpaceKeepMilliseconds. A failed read is cached as a null figure too, so it is not
        // retried on every draw.
        if (known is null || known.Value.Path != path || Environment.TickCount64 - known.Value.At > PanelSpaceKeepMilliseconds)
        {
            // The per-side flag keeps one read in flight per panel. It is cleared only when the
            // result is posted back.
            if (!_panelSpaceReading[side])
            {
                _panelSpaceReading[side] = true;
                _ = ReadPanelSpaceAsync(side, path);
            }
        }

        // A stale figure for the same path is still shown while its refresh runs. A figure cached
        // for another path is never shown.
        return known is not null && known.Value.Path == path ? known.Value.Space : null;
    }

    private async Task ReadPanelSpaceAsync(int side, string path)
    {
        FileSystemVolumeSpace? space = null;
        try
        {
            // The read goes through the device's queue, keyed by the path's device, so it waits
            // behind other work on the same device rather than racing it.
            space = await _io.RunOwned(
                    PathUtil.GetDeviceKey(path),
                    IoPriority.Queued,
                    _ => FileSystemCapacity.QuerySpace(path),
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // No figure to show is exactly what a volume without the read looks like.
        }

        // The continuation runs off the loop after ConfigureAwait(false), so all state changes are
        // posted to the owner. The reading flag is cleared even after dispose so the side is not
        // left locked.
        _owner.TryPost(() =>
        {
            _panelSpaceReading[side] = false;
            if (_disposed)
            {
                return;
            }

            // The timestamp taken here is what PanelSpace compares against the keep interval.
            _panelSpace[side] = (path, space, Environment.TickCount64);
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// The free space of both panels: one figure when both show the same volume,
    /// the left and the right one when they do not. "" when neither shows a
    /// volume the session can ask about.
    /// </summary>
    private string PanelSpaceText(bool withTotal)
    {
        // Available space, with " of " and the total only when asked for and the total is known to
        // be above zero.
        string Part(FileSystemVolumeSpace space) => ShortBytes(space.AvailableBytes)
            + (withTotal && space.TotalBytes > 0 ? " of " + ShortBytes(space.TotalBytes) : "");
        FileSystemVolumeSpace? left = PanelSpace(0);
        FileSystemVolumeSpace? right = PanelSpace(1);
        // Both panels on one volume print once, for example "   Free 12G". Without that, each
        // known side gets its own L or R part, and a side with no figure is left out.
        if (left is not null && right is not null && left.VolumeIdentity == right.VolumeIdentity)
        {
            return "   Free " + Part(left);
        }

        return left is null && right is null
            ? ""
            : "   Free" + (left is not null ? " L " + Part(left) : "") + (right is not null ? " R " + Part(right) : "");
    }

    /// <summary>
    /// The bytes of the marked set: short for a narrow line, in full otherwise,
    /// with a plus where a marked folder has no size yet. "" with nothing
    /// marked.
    /// </summary>
    private static string MarkedTotal(ListingModel listing, bool compact)
    {
        // With nothing marked, no statistics are gathered.
        if (listing.MarkedCount == 0)
        {
            return "";
        }

        var stats = listing.GetMarkStats();
        if (compact)
        {
            // The compact form is "/" plus the short byte figure, with a bare "+" when some marked
            // folder is unsized.
            return "/" + ShortBytes(stats.Bytes) + (stats.UnsizedDirectories > 0 ? "+" : "");
        }

        // Below 1048576 bytes (1 MiB) the exact count is shown with " B"; larger totals use the
        // terminal's byte formatting.
        string bytes = stats.Bytes < 1048576 ? UiCount(stats.Bytes) + " B" : TerminalText.Bytes(stats.Bytes);
        // "at least" marks totals that include folders whose size is a lower bound. The trailing
        // count names folders not yet sized at all.
        return ", " + (stats.LowerBoundDirectories > 0 ? "at least " : "") + bytes
               + (stats.UnsizedDirectories > 0 ? " +" + Many(stats.UnsizedDirectories, "folder") : "");
    }

    // ---- folder sizes ------

    /// <summary>
    /// Counts the sizes of the marked folders that have none, or of the focused
    /// folder when nothing is marked.
    /// </summary>
    private void CountFolderSizes() => CountFolderSizes(pathChecked: false);

    /// <summary>
    /// The first call only checks that the panel's path is allowed. WhenPanelPathAllowed then calls
    /// back with pathChecked true, which is when the counting starts.
    /// </summary>
    private void CountFolderSizes(bool pathChecked)
    {
        var listing = Active;
        var location = listing.Location;
        if (location is null || !location.IsFileSystem || InArchive(listing))
        {
            _status = "Folder sizes are counted in local folders.";
            return;
        }

        if (!pathChecked)
        {
            WhenPanelPathAllowed(location.Path, () => CountFolderSizes(pathChecked: true),
                "Folder sizes are counted in local folders.");
            return;
        }

        // With marks, only marked folders that still lack a size are counted.
        var wanted = listing.MarkedCount > 0
            ? listing.MarkedUnsizedFolders()
            : new List<int>();
        EntryData focused = default;
        // With no marks, the focused entry is counted only if it is a real directory. A symbolic
        // link is skipped so the count does not follow it.
        if (listing.MarkedCount == 0
            && listing.TryGetFocused(out focused)
            && focused.Kind == EntryKind.Directory && !focused.Has(EntryFlags.SymbolicLink))
        {
            wanted.Add(listing.FocusedStoreIndex);
        }

        if (wanted.Count == 0)
        {
            _status = listing.MarkedCount > 0
                ? "The marked folders' sizes are counted already."
                : "Mark folders, or put the cursor on one, to count their sizes.";
            return;
        }

        // A previous run is cancelled without touching the status. Its late results are then
        // ignored because _sizing no longer points at it.
        StopFolderSizes(null);
        var sizing = _sizing = new FolderSizing(listing, location);
        var files = _jobs.FileOperations;
        foreach (int index in wanted)
        {
            string name = listing.Store[index].Name;
            string path = System.IO.Path.Join(location.Path, name);
            // Pending is raised before the task starts, and FinishFolderSize lowers it once per
            // folder. Reaching zero ends the run and frees the token source.
            sizing.Pending++;
            // One task per folder, so one folder's unreadable entries do not
            // keep the others waiting.
            _ = _io.Run(
                    PathUtil.GetDeviceKey(path),
                    IoPriority.Queued,
                    ct => files.SumProgress(path, (_, _) => { }, ct, includeFolderSize: true),
                    sizing.Stop.Token)
                .ContinueWith(
                    task => _owner.TryPost(() => FinishFolderSize(sizing, name, task)),
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);
        }

        _status = "Counting " + Many(wanted.Count, "folder") + TerminalGlyphs.Ellipsis + " Esc stops.";
    }

    private void FinishFolderSize(FolderSizing sizing, string name,
        Task<(SizeProgress Result, long? FolderSize, bool Cancelled)> task)
    {
        // Every finished task lowers Pending, including tasks of a run that was replaced.
        sizing.Pending--;
        // A replaced run, or one finishing after dispose, only disposes its token source once its
        // last task reports, since the others still hold that token.
        if (_disposed || !ReferenceEquals(_sizing, sizing))
        {
            if (sizing.Pending == 0)
            {
                sizing.Stop.Dispose();
            }

            return;
        }

        var listing = sizing.Listing;
        // Results are applied only while the listing is alive and still shows the folder the run
        // started in.
        if (!listing.IsDisposed && listing.Location == sizing.Location)
        {
            if (task.IsCompletedSuccessfully && !task.Result.Cancelled)
            {
                var (result, folderSize, _) = task.Result;
                // Unreadable entries still give a size, flagged as incomplete, and are counted in
                // Partial for the summary.
                listing.SetComputedSize(name, result.Bytes, complete: true,
                    includes: folderSize is not null, foldersIncomplete: result.Inaccessible > 0);
                sizing.Counted++;
                if (result.Inaccessible > 0)
                {
                    sizing.Partial++;
                }
            }
            else
            {
                // A failed or cancelled count leaves the folder without a size.
                listing.SetComputedSize(name, -1, complete: false);
                // A task that completed but reports Cancelled means the folder changed under the
                // count. A faulted or cancelled task clears the size without a message.
                if (task.IsCompletedSuccessfully)
                {
                    StatusEvidence(TerminalText.NameEvidence(name)
                        + " was replaced while it was counted; count it again.");
                }
            }
        }

        if (sizing.Pending > 0)
        {
            return;
        }

        // The last folder of the current run clears _sizing and frees the token. The summary is
        // only written if at least one folder was sized.
        _sizing = null;
        sizing.Stop.Dispose();
        if (sizing.Counted > 0)
        {
            _status = "Counted " + Many(sizing.Counted, "folder") + "."
                + (sizing.Partial > 0
                    ? " " + Many(sizing.Partial, "folder") + " had unreadable parts: the size is at least what was read."
                    : "");
        }

        Changed?.Invoke();
    }

    private void StopFolderSizes(string? message)
    {
        var sizing = _sizing;
        if (sizing is null)
        {
            return;
        }

        // _sizing is cleared before cancelling. Tasks that finish afterwards are treated as stale
        // in FinishFolderSize, which disposes Stop when the last of them reports.
        _sizing = null;
        CancelWork(sizing.Stop);
        // A null message leaves the current status as it is.
        if (message is not null)
        {
            _status = message;
        }
    }

    /// <summary>
    /// When set, NameStyle uses this color table in place of the current look's.
    /// </summary>
    internal LsColors? LsColorsForTests { get; set; }

    private IEnumerable<string> LookLines()
    {
        var look = TerminalLook.Current;
        // The first line describes the color depth; the second names the theme, its source and how
        // it is drawn.
        yield return look.Inputs.Depth.Describe();
        var kind = look.Kind == LookKind.Painted
            ? "painted"
            : look.Kind == LookKind.Monochrome
                ? "monochrome"
                : look.Light ? "ANSI light table" : "ANSI dark table";
        // Notes starting with "ANSI " are dropped, since the kind text already names the ANSI
        // table. A theme-file problem is put first.
        var details = look.Notes.Where(note => !note.StartsWith("ANSI ", StringComparison.Ordinal));
        string? file = TerminalLookHost.ThemeFileProblem;
        if (file is not null) details = details.Prepend(file);
        yield return $"Theme: {look.ThemeName} ({look.Inputs.Theme.Source}), {kind}. "
                   + string.Join(" ", details);
    }

    /// <summary>
    /// Opens the theme picker on the theme in force, which Esc puts back.
    /// </summary>
    private void OpenThemePicker()
    {
        string current = TerminalLookHost.Inputs.Theme.Id;
        // The theme in force is kept so Esc can restore it and the list can mark it "(current)".
        _themeBefore = TerminalLookHost.Inputs.Theme;
        // The match ignores case. An id missing from the list gives -1, which Max turns into the
        // first row.
        _themeIndex = Math.Max(0, TerminalThemes.PickerIds(TerminalLookHost.ThemeFile).ToList()
            .FindIndex(id => id.Equals(current, StringComparison.OrdinalIgnoreCase)));
        _themeMessage = null;
        PushOverlay(Page.ThemePicker);
    }

    private void ThemePickerKey(KeyChord key)
    {
        // Keys with modifiers are ignored so they cannot move or confirm the picker.
        if (key.Mods != KeyMods.None)
        {
            return;
        }

        var ids = TerminalThemes.PickerIds(TerminalLookHost.ThemeFile);
        int count = ids.Count;
        int before = _themeIndex;
        switch (key.Key)
        {
            case "Escape":
                // Esc undoes any preview by restoring the theme recorded when the picker opened.
                if (_themeBefore is not null)
                {
                    TerminalLookHost.Restore(_themeBefore);
                }

                PopEntry(false);
                return;
            case "Up":
                _themeIndex = Math.Max(0, _themeIndex - 1);
                break;
            case "Down":
                _themeIndex = Math.Min(count - 1, _themeIndex + 1);
                break;
            case "Home":
                _themeIndex = 0;
                break;
            case "End":
                _themeIndex = count - 1;
                break;
            case "Enter":
            {
                string id = ids[_themeIndex];
                string? choiceProblem = TerminalLookHost.Choose(id);
                // Built-in ids take their display name directly; other ids are named from the
                // theme file.
                string name = TerminalThemes.Ids.Contains(id) ? TerminalThemes.DisplayName(id) : TerminalThemes.Named(id, TerminalLookHost.ThemeFile, "terminal-theme.json").DisplayName;
                // Choose returns null when the choice was saved. Otherwise its text explains why
                // the theme only lasts until exit.
                _status = choiceProblem is null
                    ? $"Theme {name} saved to terminal-theme.json."
                      + (TerminalLookHost.Override is not null ? $" {TerminalLookHost.Override} decides the theme now; the saved choice applies once neither is set." : "")
                    : $"Theme {name} applies until LanteZo exits: {choiceProblem}.";
                // While an override decides the theme, the saved choice must not show now, so the
                // theme in force is put back.
                if (TerminalLookHost.Override is not null && _themeBefore is not null)
                {
                    TerminalLookHost.Restore(_themeBefore);
                }

                PopEntry(false);
                return;
            }

            default:
                return;
        }

        // Previewing only on a real move means Up on the first row or Home at the top does not
        // redraw the whole screen.
        if (_themeIndex != before)
        {
            TerminalLookHost.Preview(ids[_themeIndex]);
        }
    }

    private void DrawThemePicker(TerminalFrame frame)
    {
        var look = TerminalLook.Current;
        frame.Put(0, 0, "=^.^=  THEME", true, tone: FrameTone.Dim);
        string? over = TerminalLookHost.Override;
        // The hint depends on the situation, checked in order: an override, a color depth under 3
        // that is not monochrome, NO_COLOR, and otherwise the normal keys.
        string status = over is not null
            ? $"{over} decides the theme now; a theme chosen here is saved and applies once neither is set."
            : (int)look.Depth < 3 && look.Kind != LookKind.Monochrome
                ? $"At {ColorDepthDetection.Name(look.Depth)} colors every theme uses the ANSI table; the preview shows that look."
                : look.Kind == LookKind.Monochrome
                    ? "NO_COLOR is set: every theme shows attributes only."
                    : "Up/Down previews a theme on the whole screen; Enter keeps it and saves it.";
        int row = 1;
        // At most two wrapped lines are shown, so the list always starts at a known row.
        foreach (string line in TerminalText.WordWrap(status, Math.Max(1, _width - 1)).Take(2))
        {
            frame.Put(row++, 0, line, tone: FrameTone.Accent);
        }

        var ids = TerminalThemes.PickerIds(TerminalLookHost.ThemeFile);
        // The index is clamped here as well, in case the theme file's list changed while the
        // picker was open.
        _themeIndex = Math.Clamp(_themeIndex, 0, ids.Count - 1);
        int top = row + 1;
        // Nine rows are kept for the description, the sample table and the bottom lines. Example:
        // height 30 with two hint lines gives top 4 and 30-4-9=17 rows, capped at the number of
        // ids.
        int showCount = Math.Clamp(_height - top - 9, 3, ids.Count);
        // The window centers the selection. With 40 ids, 17 rows and index 20: first = 20-8 = 12,
        // within 0..23, so rows 12 to 28 are shown.
        int first = Math.Clamp(_themeIndex - showCount / 2, 0, Math.Max(0, ids.Count - showCount));
        for (int index = first; index < Math.Min(ids.Count, first + showCount); index++)
        {
            bool current = index == _themeIndex;
            string id = ids[index];
            string name = (current ? "> " : "  ") + TerminalThemes.PickerName(id, TerminalLookHost.ThemeFile)
                          + (id == _themeBefore?.Id ? "  (current)" : "");
            // Only the selected row is padded to full width, so its highlight spans the screen.
            frame.Put(top + index - first, 0,
                current ? TerminalText.PadCell(TerminalText.Cell(name, _width), _width) : name,
                current, _width);
        }

        int note = top + showCount;
        frame.Put(note, 0, TerminalText.Cell(TerminalThemes.PickerDescription(ids[_themeIndex], TerminalLookHost.ThemeFile), _width), limit: _width, tone: FrameTone.Accent);
        int table = note + 2;
        // The sample table is drawn only if its six rows fit above the last two lines.
        if (table + 6 <= _height - 2)
        {
            // The sample rows use fixed text in each role and tone, so a preview shows how a real
            // panel would look.
            frame.Put(table++, 0, "   Name                              Size  Modified", tone: FrameTone.Muted, role: TerminalRole.ColumnHeader);
            frame.Put(table, 0, "   docs/", role: TerminalRole.Body);
            // The name is written again at column 3 in its own role, so only the name takes the
            // folder color.
            frame.Put(table++, 3, "docs", role: TerminalRole.Folder);
            frame.Put(table++, 0, " * notes.md                          4.2K  Dec 07", tone: FrameTone.Marked);
            frame.Put(table, 0, "   run.sh*                             88  12:30");
            frame.Put(table++, 3, "run.sh*", role: TerminalRole.Program);
            frame.Put(table++, 0, "   old.log [changed]                   12K  2025", tone: FrameTone.Warning);
            frame.Put(table, 0, "To  /home/cat/archive", role: TerminalRole.Path);
            // A sample progress bar at 62% is drawn next to the path row to show the bar colors.
            frame.PutBar(table, 30, 12, 0.62);
            frame.Put(table++, 44, "62%", tone: FrameTone.Accent);
        }

        if (_themeMessage is not null)
        {
            frame.Put(_height - 2, 0, _themeMessage, limit: _width, tone: FrameTone.Warning);
        }

        frame.Put(_height - 1, 0, FitKeys(_width, "Up/Down Preview  Enter Keep and save  Esc Cancel", "Up/Down Preview  Enter Save  Esc"), tone: FrameTone.Dim);
    }

    internal (TerminalRole Role, int Slot) NameStyleForTests(string name)
    {
        // Searches the active panel's visible entries by exact name.
        for (int index = 0; index < Active.VisibleCount; index++)
        {
            var entry = Active.GetVisible(index);
            if (entry.Name == name) return NameStyle(Active, in entry);
        }
        throw new InvalidOperationException(name + " is not listed.");
    }

    private (TerminalRole Role, int Slot) NameStyle(ListingModel listing, in EntryData entry)
    {
        var facts = FactsFor(listing, in entry);
        TerminalRole role;
        LsTypeKey type;
        // Mode bits follow the POSIX layout: 0x800 set-user-ID, 0x400 set-group-ID, 0x200 sticky,
        // 0x049 the three execute bits, 2 others-write. With no facts the mode is 0, so none
        // apply.
        uint executableMode = facts?.Mode ?? 0;
        bool setUid = (executableMode & 0x800) != 0;
        bool setGid = (executableMode & 0x400) != 0;
        // Cases are tried in order: links, then folders and drives, then special files, then
        // executables, then the rest. An executable symbolic link is therefore styled as a link.
        if (entry.Has(EntryFlags.SymbolicLink) || facts?.Type == 'l')
        {
            role = TerminalRole.Link;
            type = facts?.TargetMissing == true
                ? LsTypeKey.OrphanLink
                : LsTypeKey.Link;
        }
        else if (entry.IsContainer && !entry.Has(EntryFlags.Package) || entry.Kind == EntryKind.Drive)
        {
            role = TerminalRole.Folder;
            bool sticky = (executableMode & 0x200) != 0;
            bool otherWritable = (executableMode & 2) != 0;
            type = sticky && otherWritable
                ? LsTypeKey.StickyOtherWritable
                : otherWritable
                    ? LsTypeKey.OtherWritable
                    : sticky
                        ? LsTypeKey.Sticky
                        : LsTypeKey.Directory;
        }
        else if (facts?.Type is 'b' or 'c' or 'p' or 's')
        {
            role = TerminalRole.Body;
            type = facts.Type switch
            {
                'p' => LsTypeKey.Fifo,
                's' => LsTypeKey.Socket,
                'b' => LsTypeKey.BlockDevice,
                _ => LsTypeKey.CharDevice,
            };
        }
        else if ((executableMode & 0x049) != 0)
        {
            role = TerminalRole.Program;
            var colors = LsColorsForTests ?? TerminalLook.Current.LsColors;
            // Set-user-ID wins only when the color table defines a color for it. Otherwise a file
            // with both bits takes the set-group-ID color.
            type = setUid && colors?.Has(LsTypeKey.SetUid) == true
                ? LsTypeKey.SetUid
                : setGid
                    ? LsTypeKey.SetGid
                    : setUid
                        ? LsTypeKey.SetUid
                        : LsTypeKey.Executable;
        }
        else
        {
            // Cloud means a cloud entry that is not offline. An offline entry gets BodyCapable
            // whether or not it is also cloud.
            role = entry.Has(EntryFlags.Package) ? TerminalRole.Archive :
                   entry.Has(EntryFlags.Cloud) && !entry.Has(EntryFlags.Offline) ? TerminalRole.Cloud :
                   entry.Has(EntryFlags.Offline) ? TerminalRole.BodyCapable : TerminalRole.Regular;
            type = LsTypeKey.File;
        }

        var colorTable = LsColorsForTests ?? TerminalLook.Current.LsColors;
        // When the table asks links to be colored as their target, a link to a directory is
        // colored as a directory.
        if (colorTable?.LinkAsTarget == true
            && type == LsTypeKey.Link && facts?.TargetIsDirectory == true)
        {
            type = LsTypeKey.Directory;
        }
        var color = colorTable?.Match(type, entry.Name);
        // Slot 0 means no table entry matched. Otherwise the slot is the entry's index in the
        // table plus one.
        int colorSlot = color is null ? 0 : colorTable!.IndexOf(color) + 1;
        return (role, colorSlot);
    }

    internal void RegisterMtpForTests(LanteZo.Core.Resources.ResourceProvider provider)
    {
        // Injection is allowed only on a prototype path set, for an "mtp" provider, and only once.
        if (_paths is not PrototypePaths || provider.Scheme != "mtp"
            || _providers.IsRegistered("mtp"))
        {
            throw new InvalidOperationException("MTP test injection requires a fresh private fixture.");
        }

        _providers.Register(provider);
    }
}

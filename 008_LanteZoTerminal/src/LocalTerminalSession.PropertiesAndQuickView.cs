/*
 * Builds and draws the PROPERTIES page and the quick view panel for a local terminal session.
 * ReadPropertiesAsync reads an item's metadata through the owned I/O queue and posts the result to
 * the owner thread. There, a revision counter and the path decide whether the result still
 * applies. PropertiesKey and the two Draw methods then work from the stored _properties,
 * _windowsProperties and _propertiesProblem fields. The quick view follows the same pattern:
 * DrawQuickView derives a key for the focused entry on each draw, StartQuickView cancels any
 * earlier read and queues a new one, and the posted result is kept only while its key, the open
 * view and the session all still match.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Commands;
using LanteZo.Core.Threading;
using Task = System.Threading.Tasks.Task;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Reads metadata for path and posts it to the owner thread. revision is the value of
    /// _propertiesRevision when the read was started, and any later change to that counter makes
    /// the result be dropped. The read is given CancellationToken.None, so it runs to the end;
    /// staleness is handled only by the checks in the posted callback.
    /// </summary>
    private async Task ReadPropertiesAsync(string path, int revision)
    {
        // At most one of snapshot and windows is set, depending on the platform branch; problem
        // holds a message when the read throws.
        PropertySnapshot? snapshot = null;
        LanteZo.Core.Records.FileDetailsReport? windows = null;
        string? problem = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // On Windows the whole report comes from WindowsFileRecords, queued on the device
                // key of the path at user-navigation priority.
                windows = await _io.RunOwned(
                    PathUtil.GetDeviceKey(path), IoPriority.UserNavigation,
                    ct => new WindowsFileRecords().ReadMetadata(path, ct),
                    CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                snapshot = await _io.RunOwned(
                    PathUtil.GetDeviceKey(path), IoPriority.UserNavigation,
                    _ =>
                    {
                        // The entry is stat'ed without following links both before and after the
                        // other reads; a missing or unreadable item fails with an IOException
                        // whose message is later shown on the page.
                        var before = UnixFiles.Stat(path, followLinks: false)
                                     ?? throw new System.IO.IOException("Item missing or unreadable.");
                        var facts = TerminalEntryFacts.Read(path)
                                    ?? throw new System.IO.IOException("Item missing or unreadable.");
                        // The timestamps come from a FileSystemInfo of the kind the first stat
                        // reported.
                        System.IO.FileSystemInfo entry = before.IsDirectory
                            ? new System.IO.DirectoryInfo(path)
                            : new System.IO.FileInfo(path);
                        DateTime modified = entry.LastWriteTimeUtc;
                        DateTime accessed = entry.LastAccessTimeUtc;
                        // The Unix API exposes birth time on Darwin; Linux has no
                        // UTC birth value through this helper.
                        DateTime? created = OperatingSystem.IsMacOS() ? entry.CreationTimeUtc : null;
                        // Comparing the two stats means a snapshot never mixes values from before
                        // and after a change: any difference throws, and the message asks the user
                        // to press R.
                        var after = UnixFiles.Stat(path, followLinks: false)
                                    ?? throw new System.IO.IOException("Item disappeared while reading.");
                        if (before != after)
                        {
                            throw new System.IO.IOException(
                                "Item changed while reading. Press R to read it again.");
                        }

                        return new PropertySnapshot(after, facts, modified, accessed, created);
                    }, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            problem = ex is System.IO.IOException or UnauthorizedAccessException
                ? ex.Message
                : "Could not read item properties.";
        }

        _owner.TryPost(() =>
        {
            // The result is dropped if the session is disposed, the PROPERTIES page is no longer
            // live, a newer read or Escape has bumped the revision, or a different path is now
            // shown.
            if (_disposed || !IsLive(Page.Properties) || revision != _propertiesRevision ||
                _propertiesPath != path)
            {
                return;
            }

            _properties = snapshot;
            _windowsProperties = windows;
            // If the read returned no report without throwing, the generic message is used so the
            // page does not stay on its reading text.
            _propertiesProblem = problem
                ?? (snapshot is null && windows is null ? "Could not read item properties." : null);
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Handles keys on the PROPERTIES page; any chord with a modifier is ignored, and keys with no
    /// matching case, such as L on Windows, do nothing.
    /// </summary>
    private void PropertiesKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None)
        {
            return;
        }

        switch (key.Key)
        {
            case "Escape":
                _propertiesRevision++;   // Invalidate an outstanding read.
                _page = Page.Panels;
                break;
            case "R":
                RefreshProperties();
                break;
            case "H":
                OpenHiddenData();
                break;
            // M opens the Windows permission inspection on Windows and the mode editor on other
            // systems.
            case "M":
                if (OperatingSystem.IsWindows())
                {
                    OpenWindowsPermissionInspection();
                }
                else
                {
                    OpenPermissionMode();
                }
                break;
            case "L" when OperatingSystem.IsLinux():
                OpenLinuxAcl();
                break;
            case "L" when OperatingSystem.IsMacOS():
                OpenDarwinAcl();
                break;
            // Scrolling stays inside the PROPERTIES page: Up/Down are exact,
            // and PageDown/PageUp move a whole body at a time.
            case "PageDown":
                // One page is the screen height less six rows, at least one: with _height 30 the
                // offset moves by 24.
                _detailOffset += Math.Max(1, _height - 6);
                break;
            case "PageUp":
                _detailOffset = Math.Max(0, _detailOffset - Math.Max(1, _height - 6));
                break;
            case "Down":
                _detailOffset++;
                break;
            case "Up":
                _detailOffset = Math.Max(0, _detailOffset - 1);
                break;
        }
    }

    /// <summary>
    /// Draws the Unix PROPERTIES page, or hands Windows off to DrawWindowsProperties. Rows 0 to 2
    /// hold the header and a rule, rows 3 up to _height - 2 hold the scrollable lines passed to
    /// DrawDetails, and the last two rows hold the status or a hint and the key list.
    /// </summary>
    private void DrawProperties(TerminalFrame frame)
    {
        if (OperatingSystem.IsWindows())
        {
            DrawWindowsProperties(frame);
            return;
        }

        frame.Put(0, 0, "=^.^=  PROPERTIES / LOCAL ENTRY", true, null, FrameTone.Accent);
        frame.Put(1, 0, "  /\\_/\\   " + TerminalText.NameEvidence(_propertiesName ?? ""), false, null,
            FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        var lines = new System.Collections.Generic.List<(string Text, FrameTone Tone)>
        {
            ("Path  " + TerminalText.PathEvidence(_propertiesPath ?? ""), FrameTone.Default),
        };
        if (_properties is { } p)
        {
            var stat = p.Stat;
            // The one-letter type code from the facts maps to a label; any code not listed is
            // shown as a regular file.
            lines.Add(("Type  " + p.Facts.Type switch
            {
                'd' => "directory",
                'l' => "symbolic link",
                'p' => "FIFO (named pipe)",
                's' => "socket",
                'c' => "character device",
                'b' => "block device",
                _ => "regular file"
            }, FrameTone.Target));

            if (p.Facts.LinkTarget is { } target)
            {
                lines.Add(("Link target  " + TerminalText.PathEvidence(target) +
                           "  (not followed)", FrameTone.Warning));
            }

            lines.Add(("Size  " + stat.Size.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " bytes",
                FrameTone.Default));
            // The mode shows the text form from the facts followed by the octal form of the raw
            // stat mode.
            lines.Add(("Mode  " + p.Facts.ModeText + "  (" +
                       Core.FileSystem.UnixPermissions.Octal((System.IO.UnixFileMode)stat.Mode) + ")", FrameTone.Default));
            lines.Add(("Owner  " + TerminalText.Evidence(p.Facts.Owner) +
                       $"  (uid {stat.Owner}, gid {stat.Group})", FrameTone.Default));
            lines.Add(("Identity  device " + UnixDevice(stat.Device) + "  inode " +
                       stat.Inode.ToString(System.Globalization.CultureInfo.InvariantCulture), FrameTone.Muted));
            lines.Add(("Hard links  " + stat.LinkCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), FrameTone.Default));
            lines.Add(("Modified  " + PropertyTime(p.ModifiedUtc), FrameTone.Default));
            lines.Add(("Accessed  " + PropertyTime(p.AccessedUtc), FrameTone.Default));
            // Metadata change time is shown only when PropertyChangeTime can build a valid value,
            // and creation time only when the read filled it in, which is on macOS.
            if (PropertyChangeTime(stat) is { } changed)
            {
                lines.Add(("Metadata changed  " + PropertyTime(changed), FrameTone.Default));
            }

            if (p.CreatedUtc is { } created)
            {
                lines.Add(("Created  " + PropertyTime(created), FrameTone.Default));
            }

            // The closing hint switches to a shorter wording below 70 columns.
            lines.Add((_width < 70
                    ? "Observed facts. R rechecks this path for changes."
                    : "These are observed facts. R reads the path again if another program changes it.",
                FrameTone.Muted));
        }
        else
        {
            // With no snapshot, the line shows either the recorded problem in the danger tone or
            // the reading text in the warning tone.
            lines.Add((_propertiesProblem is { } problem
                    ? TerminalText.Evidence(problem)
                    : "Reading item metadata…",
                _propertiesProblem is null ? FrameTone.Warning : FrameTone.Danger));
        }

        DrawDetails(frame, lines, start: 3, end: _height - 2);
        // A non-empty status replaces the hint line and switches it to the danger tone.
        frame.Put(_height - 2, 0, _status.Length > 0
            ? StatusShown
            : OperatingSystem.IsMacOS()
                ? FitKeys(_width, "Mode writes on macOS await release qualification  ·  Links show their own entry.",
                    "macOS mode writes await qualification; links show own entry.")
                : _width < 70
                    ? "Links show their own entry; target is never opened."
                    : "Observed entry  ·  A link's own entry is shown, never its target.",
            false, _width,
            _status.Length > 0 ? FrameTone.Danger : FrameTone.Warning);
        frame.Put(_height - 1, 0, OperatingSystem.IsLinux()
            ? FitKeys(_width, "H Extra data   M Mode   L ACLs   R Read again   Up/Down Scroll   Esc Panels", "H Extra  M Mode  L ACL  R Again  Up/Dn Scroll  Esc Panels")
            : FitKeys(_width, "H Extra data   M Mode   L ACLs   R Read again   Up/Down Scroll   Esc Panels", "H Extra  M Mode  L ACL  R Again  Up/Dn Scroll  Esc Panels"),
            false, null, FrameTone.Accent);
    }

    /// <summary>
    /// Draws the same layout from a Windows FileDetailsReport, whose fields carry their own known
    /// or unknown state and describe themselves.
    /// </summary>
    private void DrawWindowsProperties(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  PROPERTIES / LOCAL ENTRY", true, null, FrameTone.Accent);
        frame.Put(1, 0, "  /\\_/\\   " + TerminalText.NameEvidence(_propertiesName ?? ""), false, null,
            FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        var lines = new System.Collections.Generic.List<(string Text, FrameTone Tone)>
        {
            ("Path  " + TerminalText.PathEvidence(_propertiesPath ?? ""), FrameTone.Default),
        };
        if (_windowsProperties is { } report)
        {
            var facts = report.Summary;
            string typeLabel(LanteZo.Core.Records.FileObjectKind kind) => kind switch
            {
                LanteZo.Core.Records.FileObjectKind.Directory => "directory",
                LanteZo.Core.Records.FileObjectKind.SymbolicLink => "symbolic link",
                LanteZo.Core.Records.FileObjectKind.File => "regular file",
                _ => kind.ToString().ToLowerInvariant(),
            };
            // A known reparse tag supplies the type label; otherwise the object kind is mapped,
            // with unlisted kinds shown as their lower-case enum name.
            var type = facts.ReparseTag.State == LanteZo.Core.Records.FactState.Known
                ? LanteZo.Core.FileSystem.ReparsePresentation.Describe(facts.ReparseTag.Value).Label
                : typeLabel(facts.Kind);
            lines.Add(("Type  " + TerminalText.Evidence(type), FrameTone.Target));
            lines.Add(("Size  " + facts.LogicalSize.Describe(PropertyBytes), FrameTone.Default));
            lines.Add(("Allocated  " + facts.Allocated.Describe(PropertyBytes), FrameTone.Default));
            lines.Add(("File system  " + TerminalText.Evidence(facts.FileSystem.Describe()), FrameTone.Default));
            lines.Add(("Identity  " + TerminalText.Evidence(facts.Identity.Describe(id =>
                "volume " + id.Device + "  file ID " + id.Object)), FrameTone.Muted));
            lines.Add(("Hard links  " + facts.LinkCount.Describe(), FrameTone.Default));
            lines.Add(("Attributes  " + TerminalText.Evidence(facts.Restrictions.Describe()), FrameTone.Default));
            if (facts.ReparseTag.State == LanteZo.Core.Records.FactState.Known)
            {
                lines.Add(($"Reparse tag  0x{facts.ReparseTag.Value:X8}", FrameTone.Warning));
            }

            // The stored substitute name is shown only when the target fact is known and carries a
            // value.
            if (facts.Target is { State: LanteZo.Core.Records.FactState.Known } target &&
                target.Value is { } linkTarget)
            {
                lines.Add(("Stored link target  " + TerminalText.PathEvidence(linkTarget.SubstituteName) +
                           "  (not followed)", FrameTone.Warning));
            }

            // Timestamps are taken from the technical sections by field name, in section order;
            // fields with any other name are not shown here.
            foreach (var (name, value) in report.Technical.Sections.SelectMany(section => section.Fields))
            {
                if (name is "Created" or "Accessed" or "Modified" or "Changed")
                {
                    lines.Add((name + "  " + TerminalText.Evidence(value), FrameTone.Default));
                }
            }

            lines.Add(("Observed  " + PropertyTime(facts.ObservedAt.UtcDateTime), FrameTone.Muted));
            lines.Add(("Observed through one metadata-only handle. R reads the path again if its name changes.",
                FrameTone.Muted));
        }
        else
        {
            lines.Add((_propertiesProblem is { } problem
                    ? TerminalText.Evidence(problem)
                    : "Reading item metadata…",
                _propertiesProblem is null ? FrameTone.Warning : FrameTone.Danger));
        }

        DrawDetails(frame, lines, start: 3, end: _height - 2);
        frame.Put(_height - 2, 0, _status.Length > 0
            ? StatusShown
            : _width < 70
                ? "Links show their own entry; target is never opened."
                : "Observed entry  ·  A link's own entry is shown, never its target.",
            false, _width, _status.Length > 0 ? FrameTone.Danger : FrameTone.Warning);
        frame.Put(_height - 1, 0,
            FitKeys(_width, "H Extra data   M Access rules   R Read again   Up/Down Scroll   Esc Panels",
                "H Extra  M ACL  R Again  Up/Dn Scroll  Esc Panels"),
            false, null, FrameTone.Accent);
    }

    /// <summary>
    /// Formats a device number. On macOS, 0x01000002 gives "1,2 (16777218)"; elsewhere the high and
    /// low 32 bits are split, so 0x0000000800000001 gives "8:1".
    /// </summary>
    private static string UnixDevice(ulong device)
    {
        // Darwin's dev_t keeps an 8-bit major above a 24-bit minor; the comma-separated pair is the
        // classic ls spelling, with the raw value kept after it.
        return OperatingSystem.IsMacOS()
            ? $"{device >> 24 & 0xFF},{device & 0xFFFFFF} ({device})"
            : $"{device >> 32}:{device & 0xFFFFFFFF}";
    }

    /// <summary>
    /// Shows a UTC time in the machine's local zone with its offset, using the invariant culture so
    /// digits and separators do not vary with locale.
    /// </summary>
    private static string PropertyTime(DateTime utc) =>
        utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Sizes below 1024 are plain, so 512 gives "512 bytes"; from 1024 up, the short form from
    /// TerminalText.Bytes is appended in parentheses after the grouped count.
    /// </summary>
    private static string PropertyBytes(long size) =>
        size.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
        " bytes" + (size >= 1024 ? " (" + TerminalText.Bytes(size) + ")" : "");

    /// <summary>
    /// Builds the metadata change time from seconds and nanoseconds since the Unix epoch. It
    /// returns null when no change time is recorded, when the nanoseconds lie outside 0 to
    /// 999,999,999, or when the result falls outside DateTime's range.
    /// </summary>
    private static DateTime? PropertyChangeTime(Core.FileSystem.UnixStat stat)
    {
        // st_ctim is metadata-change time where inode status records one;
        // it is deliberately never called "created", which Unix does not
        // expose here as a trustworthy UTC value.
        if (!stat.HasChangeTime ||
            stat.ChangeNanoseconds is < 0 or >= 1_000_000_000)
        {
            return null;
        }

        try
        {
            // Nanoseconds become 100 ns ticks by integer division, so 1,550 ns adds 15 ticks and
            // the remaining 50 ns are dropped.
            return DateTime.UnixEpoch
                .AddSeconds(stat.ChangeSeconds)
                .AddTicks(stat.ChangeNanoseconds / 100);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    internal bool QuickViewForTests => _quickView;

    /// <summary>
    /// Toggles the quick view and always sets a status message; opening is refused below 80 columns
    /// or 24 rows, and in that case only the message changes.
    /// </summary>
    private void ToggleQuickView()
    {
        if (_quickView)
        {
            CloseQuickView();
            _status = "Quick view closed; the TARGET panel shows its folder again.";
        }
        else if (_width < 80 ||
                 _height < 24)
        {
            _status = "Quick view takes the TARGET panel's place, which shows from 80 x 24.";
        }
        else
        {
            _quickView = true;
            _status = "Quick view shows the focused item; F5 and F6 still go to the TARGET folder. Q or Esc closes it.";
        }
    }

    /// <summary>
    /// Cancels any read in progress and clears its key and content, so reopening the view always
    /// starts a fresh read.
    /// </summary>
    private void CloseQuickView()
    {
        _quickView = false;
        CancelWork(_quickStop);
        _quickStop = null;
        _quickKey = null;
        _quickContent = null;
    }

    /// <summary>
    /// Joins the panel location and the entry's name, kind, size and modified time with NUL
    /// separators, so the fields cannot run together; a change to any of them yields a new key and
    /// therefore a new read.
    /// </summary>
    private static string QuickViewKey(ListingModel listing, in EntryData entry) =>
        string.Join('\0',
        [
            listing.Location?.ToString() ?? "", entry.Name, entry.Kind.ToString(),
            entry.Size.ToString(System.Globalization.CultureInfo.InvariantCulture),
            entry.Modified.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ]);

    /// <summary>
    /// Runs on every draw of the panel. A new read starts only when the focused entry's key differs
    /// from _quickKey, and until matching content arrives the title and a reading line are shown.
    /// </summary>
    private void DrawQuickView(TerminalFrame frame, int x, int width, int bottom)
    {
        var active = Active;
        string title, facts;
        System.Collections.Generic.IReadOnlyList<(string Text, FrameTone Tone)> lines =
            Array.Empty<(string Text, FrameTone Tone)>();
        if (!active.TryGetFocused(out var entry) || entry.Kind == EntryKind.ParentDirectory)
        {
            // Clearing the key here means that focusing the same item again starts a new read.
            _quickKey = null;
            title = "QUICK VIEW";
            facts = "Focus an item in the ACTIVE panel.";
        }
        else
        {
            var key = QuickViewKey(active, entry);
            if (key != _quickKey)
            {
                StartQuickView(active, entry, key);
            }

            if (_quickContent?.Key == key)
            {
                title = _quickContent.Title;
                facts = _quickContent.Facts;
                lines = _quickContent.Lines;
            }
            else
            {
                title = QuickViewTitle(entry.Name);
                facts = "Reading" + TerminalGlyphs.Ellipsis;
            }
        }

        frame.Put(0, x, TerminalText.Cell(title, width), false, width, FrameTone.Target);
        frame.Put(1, x, TerminalText.Cell(facts, width), false, width, FrameTone.Muted);
        frame.PutRule(2, x, width);
        // Content lines start at row 3 and stop before bottom, however many were read.
        for (int i = 0; i < lines.Count && 3 + i < bottom; i++)
        {
            frame.Put(3 + i, x, TerminalText.Cell(lines[i].Text, width), false, width, lines[i].Tone);
        }
    }

    private static string QuickViewTitle(string name) =>
        "QUICK VIEW  " + TerminalText.NameEvidence(name);

    /// <summary>
    /// Replaces any earlier quick view read with one for entry. Items outside the file system or
    /// inside an archive, links, and entries matching the flag check get a fixed message at once.
    /// Other items are read on the I/O queue, and the result comes back through the owner thread.
    /// </summary>
    private void StartQuickView(ListingModel listing, in EntryData entry, string key)
    {
        CancelWork(_quickStop);
        _quickStop = null;
        _quickKey = key;
        _quickContent = null;
        var title = QuickViewTitle(entry.Name);
        if (listing.Location is not { IsFileSystem: true } || InArchive(listing))
        {
            _quickContent = new QuickViewContent(key, title,
                "Quick view reads local files and folders; F3 views this item.",
                Array.Empty<(string, FrameTone)>());
            return;
        }

        // Links are never followed; the message uses the link target only if FactsFor already
        // holds one.
        if (entry.Has(EntryFlags.Link))
        {
            var target = FactsFor(listing, entry)?.LinkTarget is { } shown
                ? TerminalText.PathEvidence(shown)
                : "a target not read yet";
            _quickContent = new QuickViewContent(key, title, "Link to " + target + "; not followed.",
                Array.Empty<(string, FrameTone)>());
            return;
        }

        if (entry.Has(EntryFlags.Offline | EntryFlags.Hidden | EntryFlags.Protected))
        {
            _quickContent = new QuickViewContent(key, title,
                "Not read: the item is offline, unavailable or protected.", Array.Empty<(string, FrameTone)>());
            return;
        }

        var path = System.IO.Path.Join(listing.Location.Path, entry.Name);
        bool folder = entry.Kind == EntryKind.Directory;
        // Row and width budgets are fixed from the current screen size: a 100 x 30 screen keeps 21
        // rows of lines, each 49 columns wide.
        int rows = Math.Max(1, _height - 9), width = Math.Max(10, (_width - 2) / 2);
        var stop = _quickStop = new System.Threading.CancellationTokenSource();
        // _tabStop and _paths are captured into locals, so the background lambda works with these
        // values and does not read session fields.
        var tabStop = _tabStop;
        var paths = _paths;
        _io.RunOwned(Core.FileSystem.PathUtil.GetDeviceKey(path), IoPriority.UserNavigation, ct =>
            {
                // A refusal message from paths replaces the read entirely.
                if (paths.RefusalShown(path) is { } refused)
                {
                    return new QuickViewContent(key, title, refused, Array.Empty<(string, FrameTone)>());
                }

                return folder
                    ? QuickFolder(key, title, path, rows, ct)
                    : QuickFile(key, title, path, rows, width, tabStop, ct);
            }, stop.Token)
            .ContinueWith(task =>
            {
                // A successful task gives its content and a cancelled one gives null, so nothing
                // is shown; a failure turns into a "Not read" line with the base exception
                // message.
                var content = task.IsCompletedSuccessfully ? task.Result :
                    task.IsCanceled ? null :
                    new QuickViewContent(key, title, "Not read: " + TerminalText.Evidence(
                        task.Exception?.GetBaseException().Message ?? "unknown"),
                        Array.Empty<(string, FrameTone)>());
                if (!_owner.TryPost(() =>
                    {
                        // Only the current token source is cleared, because a newer read may
                        // already have replaced it; this source is disposed either way.
                        if (ReferenceEquals(_quickStop, stop))
                        {
                            _quickStop = null;
                        }
                        stop.Dispose();
                        if (_disposed || content is null || !_quickView || _quickKey != key)
                        {
                            return;   // stale: a newer item, closed view or disposed session won
                        }

                        _quickContent = content;
                        Changed?.Invoke();
                    }))
                {
                    // When TryPost returns false the callback is not posted, so the token source
                    // is disposed here instead.
                    stop.Dispose();
                }
            }, System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>
    /// Lists one folder level without recursing, including hidden and system entries and skipping
    /// inaccessible ones. It stops after 10,000 entries and marks the count as clipped.
    /// </summary>
    private static QuickViewContent QuickFolder(string key, string title, string path, int rows,
        System.Threading.CancellationToken ct)
    {
        int folders = 0, files = 0;
        bool clipped = false;
        var items = new System.Collections.Generic.List<(string Name, bool IsFolder)>();
        foreach (var entry in new System.IO.DirectoryInfo(path).EnumerateFileSystemInfos("*",
                     new System.IO.EnumerationOptions
                     {
                         RecurseSubdirectories = false,
                         AttributesToSkip = System.IO.FileAttributes.None,
                         IgnoreInaccessible = true,
                     }))
        {
            ct.ThrowIfCancellationRequested();
            if (folders + files >= 10000)
            {
                clipped = true;
                break;
            }

            // A directory that is a reparse point counts as an other item and is drawn without a
            // slash, so links and junctions are not shown as folders.
            bool isFolder = entry is System.IO.DirectoryInfo &&
                            (entry.Attributes & System.IO.FileAttributes.ReparsePoint) == 0;
            if (isFolder) folders++; else files++;
            items.Add((entry.Name, isFolder));
        }

        // Folders sort before other items, and names then compare ordinally, ignoring case; only
        // the first rows entries are kept for display.
        items.Sort((a, b) => a.IsFolder != b.IsFolder ? a.IsFolder ? -1 : 1 :
            System.StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        // An empty folder reads "Folder, empty"; otherwise the totals come from Many, prefixed
        // with "at least" when the 10,000 limit was hit.
        var total = folders + files == 0 ? "empty" :
            (clipped ? "at least " : "") + Many(folders + files, "item") + ": " +
            Many(folders, "folder") + ", " + Many(files, "other item");
        return new QuickViewContent(key, title, "Folder, " + total,
            items.Take(rows).Select(item => (TerminalText.NameEvidence(item.Name) + (item.IsFolder ? "/" : ""),
                    item.IsFolder ? FrameTone.Target : FrameTone.Default)).ToList());
    }
}

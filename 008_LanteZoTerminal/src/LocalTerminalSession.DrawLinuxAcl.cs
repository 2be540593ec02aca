/*
 * Draws the three POSIX ACL screens of the local terminal session: a read-only inspection of the
 * bound object's access entries (and default entries for directories), a form for picking a named
 * user or group with rights, and a review of the pending change before Y applies it. All three
 * read shared session state: _linuxAcl (the captured snapshot and planned change),
 * _propertiesPath, _linuxAclProblem, _linuxAclBusy and the form flags _linuxAclDefault,
 * _linuxAclRemoveNamed, _linuxAclGroup and _linuxAclRights. Each one paints into a TerminalFrame
 * laid out against _width and _height, with fixed header rows and footer rows counted back from
 * the bottom. Static helpers turn rights into rwx triplets, modes into four-digit octal and
 * entries into labels, and compute mask-limited effective rights.
 */
using LanteZo.Core;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using TuiKey = Terminal.Gui.Input.Key;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    // Read-only ACL view: mode, access mask and every access entry with its effective
    // rights; directories also list their default entries for future children.
    private void DrawLinuxAclInspect(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  POSIX ACLs / LINUX", emphasis: true, tone: FrameTone.Accent);
        // The path is cut from the front to the width minus ModeCells, but never below 10 cells,
        // so its tail stays visible; the full path is repeated as the first scrollable row.
        frame.Put(1, 0, "ORIGINAL  " + TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath ?? ""), Math.Max(10, _width - ModeCells)), tone: FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        // Rows are gathered first and handed to DrawDetails for rows 3 up to _height - 2, so long
        // ACLs scroll instead of running into the two footer lines.
        var rows = new List<(string Text, FrameTone Tone)>
        {
            ("Exact original path  " + TerminalText.PathEvidence(_propertiesPath ?? ""), FrameTone.Target)
        };
        if (_linuxAcl != null)
        {
            // A missing binding shows "unavailable" in both fields rather than failing the draw.
            rows.Add(($"Binding  {TerminalText.Evidence(_linuxAcl.Snapshot.Binding?.FileSystem ?? "unavailable")}  ·  {TerminalText.Evidence(_linuxAcl.Snapshot.Binding?.Identity.Object.ToString() ?? "unavailable")}", FrameTone.Muted));
            // Passing false makes ObservedAclMask read the mask from the access entries; it prints
            // "none" when there is no mask row.
            rows.Add(($"Mode  {AclOctal(_linuxAcl.BeforeMode)}  ·  access mask {ObservedAclMask(_linuxAcl, false)}", FrameTone.Default));
            rows.Add((_linuxAcl.Snapshot.Access.Status == PermissionReadStatus.NoExtendedAcl
                    ? "No extended access ACL; these base entries come from mode bits."
                    : "Current access entries · effective rights include the mask:", FrameTone.Muted));
            foreach (var row in _linuxAcl.BeforeRows)
            {
                // Access rows are limited by the access mask, and the "effective" suffix appears
                // only when masking removes bits: rights 7 with mask 5 renders "rwx → effective
                // r-x".
                var effective = PosixEffective(row, _linuxAcl.BeforeMask);
                var label = AclLabel(row);
                rows.Add(($"{label,-18} {AclRights(row.Rights)}" +
                          (effective != row.Rights ? $"  {TerminalText.Arrow} effective {AclRights(effective)}" : ""),
                         row.Tag == PosixAclTag.Mask ? FrameTone.Warning : FrameTone.Default));
            }
            // Default entries are listed only when the bound object is a directory.
            if (_linuxAcl.Snapshot.Binding?.Identity.Kind == PermissionObjectKind.Directory)
            {
                rows.Add(("DEFAULT ACL / FUTURE CHILDREN", FrameTone.Accent));
                // Branch order matters: a successful read with no rows is reported as an
                // unsupported format before the normal listing, so an empty default ACL is never
                // shown as if it were valid.
                if (_linuxAcl.DefaultStatus == PermissionReadStatus.NoExtendedAcl)
                    rows.Add(("No default ACL. New children use the creating process's mode and umask.", FrameTone.Muted));
                else if (_linuxAcl.DefaultStatus == PermissionReadStatus.Success &&
                         _linuxAcl.DefaultRows.IsEmpty)
                    rows.Add(("A default ACL exists in an unsupported format.", FrameTone.Warning));
                else if (_linuxAcl.DefaultStatus == PermissionReadStatus.Success)
                {
                    // Without a default mask entry nothing is masked.
                    var mask = _linuxAcl.DefaultRows.FirstOrDefault(row => row.Tag == PosixAclTag.Mask,
                        new PosixAclEntry(PosixAclTag.Mask, 7, null)).Rights;
                    // Default rows are masked by the default mask found above, not by the access
                    // mask used for the access rows.
                    foreach (var row in _linuxAcl.DefaultRows)
                    {
                        var effective = PosixEffective(row, mask);
                        rows.Add(($"default:{AclLabel(row),-18} {AclRights(row.Rights)}" +
                            (effective != row.Rights ? $"  {TerminalText.Arrow} effective {AclRights(effective)}" : ""),
                            row.Tag == PosixAclTag.Mask ? FrameTone.Warning : FrameTone.Default));
                    }
                    rows.Add(("Default rules affect new children; existing children are unchanged.", FrameTone.Muted));
                }
                else
                    rows.Add(($"Default ACL unavailable  {TerminalText.Evidence(_linuxAcl.Snapshot.Defaults.Reason ?? _linuxAcl.DefaultStatus.ToString())}", FrameTone.Warning));
            }
            // A refusal outranks an expired capture, and the action hint appears only when the
            // capture is still valid and nothing refused it; the U hint is added only when at
            // least one named user or group access entry exists.
            if (_linuxAcl.Refusal != null)
                rows.Add(($"Change unavailable  {TerminalText.Evidence(_linuxAcl.Refusal)}", FrameTone.Warning));
            else if (!_linuxAcl.IsCaptured)
                rows.Add(("The bound capture expired. R reads the original object again.", FrameTone.Warning));
            else
                rows.Add(($"{(_linuxAcl.Snapshot.Binding?.Identity.Kind == PermissionObjectKind.Directory ? "N adds access; D adds defaults; X removes default inheritance." : "N adds one named access rule on this bound ext4 object.")}{(_linuxAcl.BeforeRows.Any(row => row.Tag == PosixAclTag.NamedUser || row.Tag == PosixAclTag.NamedGroup) ? " U removes one named access rule." : "")}", FrameTone.Target));
            // A pending problem is appended after the status line so it does not hide the entry
            // listing.
            if (_linuxAclProblem != null) rows.Add((TerminalText.Evidence(_linuxAclProblem), FrameTone.Warning));
        }
        else
            rows.Add((TerminalText.Evidence(_linuxAclProblem ?? "Reading the bound access ACL" + TerminalGlyphs.Ellipsis), _linuxAclProblem == null ? FrameTone.Muted : FrameTone.Warning));
        // The flags below drive the key row; comparing with == true turns a missing snapshot into
        // false.
        DrawDetails(frame, rows, 3, _height - 2);
        bool folder = _linuxAcl?.Snapshot.Binding?.Identity.Kind == PermissionObjectKind.Directory;
        // X is offered only for a default ACL that was read successfully and has at least one
        // entry.
        bool removableDefaults = _linuxAcl?.DefaultStatus == PermissionReadStatus.Success &&
                                 !_linuxAcl.DefaultRows.IsEmpty;
        bool removableAccess = _linuxAcl?.BeforeRows.Any(row => row.Tag == PosixAclTag.NamedUser || row.Tag == PosixAclTag.NamedGroup) == true;
        // While a read is running, the busy message replaces the scope note, and the short wording
        // is used below 70 columns.
        frame.Put(_height - 2, 0, _linuxAclBusy ? "Reading without changing this object…"
            : _width < 70
                ? "Access: this inode. Defaults: future children."
                : "Access rules affect this inode; default rules affect future children.", false, _width, FrameTone.Muted);
        frame.Put(_height - 1, 0, LinuxAclKeyRow(_width,
            _linuxAcl?.IsCaptured == true && _linuxAcl.Refusal == null, folder,
            removableDefaults, removableAccess), tone: FrameTone.Accent);
    }

    /// <summary>
    /// Chooses the key hints from four flags: without a capture only scroll, reread and exit are
    /// shown, whatever the other flags say; files never get D or X; folders get D, plus X when
    /// defaults exist; U appears only when named access entries exist. Each call passes the width
    /// and candidate texts from longest to shortest, and the last case supplies three.
    /// </summary>
    internal static string LinuxAclKeyRow(int width, bool captured, bool folder,
        bool removableDefaults, bool removableAccess) =>
        !captured
            ? FitKeysAsWritten(width, "Up/Down & PgUp/PgDn Scroll   R Read again   Esc Properties",
                "Up/Down Scroll  R Again  Esc Properties")
            : !folder
                ? removableAccess
                    ? FitKeysAsWritten(width,
                        "N Add access   U Remove access   Up/Down Scroll   R Again   Esc Properties",
                        "N Add  U Remove access  Up/Down  R  Esc")
                    : FitKeysAsWritten(width,
                        "N Add access rule   Up/Down & PgUp/PgDn Scroll   R Read again   Esc Properties",
                        "N Add  Up/Down Scroll  R Again  Esc Properties")
            : !removableDefaults
                ? removableAccess
                    ? FitKeysAsWritten(width,
                        "N Add access   U Remove access   D Add default   Up/Down Scroll   R Again   Esc",
                        "N Add  U Remove access  D Default  Up/Down  R  Esc")
                    : FitKeysAsWritten(width,
                        "N Access rule   D Add default   Up/Down Scroll   R Again   Esc Properties",
                        "N Access  D Default  Up/Down  R Again  Esc")
                : !removableAccess
                    ? FitKeysAsWritten(width,
                        "N Add access   D Add default   X Remove default   Up/Down Scroll   R Again   Esc",
                        "N Add  D Default  X Remove default  Up/Down  R  Esc")
                    : FitKeysAsWritten(width,
                        "N Add access   U Remove access   D Add default   X Remove default   Up/Down Scroll   R Again   Esc",
                        "N Add access  U Remove access  D Add default  X Remove default  R  Esc",
                        "N Add  U Remove access  D Default  X Remove default  R  Esc");

    private void DrawLinuxAclGrantForm(TerminalFrame frame)
    {
        // The removal flag outranks the default flag when choosing the title.
        frame.Put(0, 0, "=^.^=  EXT4 / " + (_linuxAclRemoveNamed ? "REMOVE ACCESS RULE" : _linuxAclDefault ? "ADD DEFAULT RULE" : "ADD ACCESS RULE"), emphasis: true, tone: FrameTone.Accent);
        frame.Put(1, 0, "ORIGINAL  " + TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath ?? ""), Math.Max(10, _width - ModeCells)), tone: FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        if (_linuxAcl != null)
        {
            // The entry count and the mask on the next row both come from the default set when
            // _linuxAclDefault is set, and from the access set otherwise.
            int entries = _linuxAclDefault ? _linuxAcl.DefaultRows.Length : _linuxAcl.BeforeRows.Length;
            string kind = _linuxAclDefault ? "default" : "access";
            frame.Put(4, 0, $"Bound ext4 object  ·  {UiCount(entries)} current {kind} {(entries == 1 ? "entry" : "entries")}");
            frame.Put(5, 0, "Mode " + AclOctal(_linuxAcl.BeforeMode) + "  ·  current mask " + ObservedAclMask(_linuxAcl, _linuxAclDefault), tone: FrameTone.Muted);
        }
        frame.Put(7, 0, "IDENTITY  Tab switches named user / named group", tone: FrameTone.Accent);
        // The ">" marker shows the selected kind: named group when _linuxAclGroup is set, named
        // user otherwise.
        frame.Put(8, 0, (_linuxAclGroup ? "    Named user       > " : "  > Named user         ") + "Named group", tone: FrameTone.Target);
        // In removal mode the rights line is replaced, because a removal is chosen only by UID or
        // GID.
        frame.Put(10, 0, _linuxAclRemoveNamed
            ? "RULE  Enter the exact UID or GID shown in the access ACL."
            : $"RIGHTS  Up/Down cycles  {AclRights(_linuxAclRights)} ({_linuxAclRights})", tone: FrameTone.Accent);
        frame.Put(11, 0, _linuxAclRemoveNamed
            ? "One named access entry is removed; base entries remain."
            : "0=---  1=--x  2=-w-  3=-wx  4=r--  5=r-x  6=rw-  7=rwx", tone: FrameTone.Muted);
        // The drawing on rows 13 to 15 appears only when the height is at least 22; at exactly 22
        // the problem line sits on row 16, so the two never overlap.
        if (_height >= 22)
        {
            frame.Put(13, 0, "   /\\_/\\", tone: FrameTone.Accent);
            frame.Put(14, 0, _linuxAclDefault
                ? "  ( o.o )  Future children. One default rule."
                : _linuxAclRemoveNamed
                    ? "  ( o.o )  One inode. One named rule goes."
                    : "  ( o.o )  One inode. One access rule.", tone: FrameTone.Muted);
            frame.Put(15, 0, "   > ^ <   Review the mask before Y.", tone: FrameTone.Muted);
        }
        if (_linuxAclProblem != null)
            frame.Put(_height - 6, 0, TerminalText.Evidence(_linuxAclProblem), false, _width, FrameTone.Warning);
        // The ID field is editable only with a valid capture, no refusal and no read in progress;
        // otherwise the same row shows why input is unavailable.
        if (_linuxAcl?.IsCaptured == true && _linuxAcl.Refusal == null && !_linuxAclBusy)
            PutField(frame, _height - 5, _linuxAclGroup ? "Numeric GID > " : "Numeric UID > ", FrameTone.Target);
        else frame.Put(_height - 5, 0, _linuxAclBusy
            ? "Preparing the bound ACL…"
            : "Reopen L from Properties to read the original ACL again.", tone: FrameTone.Warning);
        frame.Put(_height - 3, 0, _width < 70
            ? "Use numeric ID (id/getent); names can change or vanish."
            : "Use a numeric ID from id/getent; names may change or be unavailable.", false, _width, FrameTone.Muted);
        // Below 70 columns removal mode falls through to the access-rule wording, since only the
        // wide layout has a removal-specific sentence.
        frame.Put(_height - 2, 0, _width < 70
            ? _linuxAclDefault ? "Default rule only; existing children unchanged." : "Access rule only; defaults and children unchanged."
            : _linuxAclDefault
                ? "One default rule; this directory and existing children stay unchanged."
                : _linuxAclRemoveNamed
                    ? "Only this inode's access ACL changes; defaults and children stay unchanged."
                    : "One access rule; directory defaults and descendants stay unchanged.", false, _width, FrameTone.Muted);
        frame.Put(_height - 1, 0, _linuxAclRemoveNamed
            ? "Tab Kind   Enter Review   Esc ACL"
            : "Tab Kind   Up/Down Rights   Enter Review   Esc ACL", tone: FrameTone.Accent);
    }

    private void DrawLinuxAclGrantReview(TerminalFrame frame)
    {
        // The review is the same _linuxAcl object the form used; every access goes through ?. so a
        // missing review still draws, showing "???" or "unavailable" values.
        var review = _linuxAcl;
        // Title precedence is default-ACL removal, then named-rule removal, then default rule,
        // then access rule.
        frame.Put(0, 0, review?.IsRemoval == true ? "=^.^=  REVIEW REMOVE DEFAULT ACL"
            : review?.IsNamedRemoval == true ? "=^.^=  REVIEW REMOVE ACCESS RULE"
            : review?.IsDefaultRule == true
                ? "=^.^=  REVIEW EXT4 DEFAULT RULE"
                : "=^.^=  REVIEW EXT4 ACCESS RULE", emphasis: true, tone: FrameTone.Accent);
        frame.Put(1, 0, "ORIGINAL  " + TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath ?? ""), Math.Max(10, _width - ModeCells)), tone: FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        var rows = new List<(string Text, FrameTone Tone)>
        {
            ("Exact original path  " + TerminalText.PathEvidence(_propertiesPath ?? ""), FrameTone.Target)
        };
        // Removing the default ACL has no principal or rights, so those two rows are replaced by a
        // single effect line.
        if (review?.IsRemoval == true)
            rows.Add(("Effect  New children stop inheriting this directory's default ACL.", FrameTone.Warning));
        else
        {
            rows.Add(("Named " + (review?.GrantedPrincipal?.Kind == PrincipalKind.Group
                ? "group GID"
                : "user UID") + "  " + TerminalText.Evidence(review?.GrantedPrincipal?.Id ?? "unavailable"), FrameTone.Target));
            // For a named removal the row shows the rights being removed and what they were worth
            // before masking; for a grant, the requested rights and their value after the new
            // mask.
            rows.Add(($"{(review?.IsNamedRemoval == true ? "Remove" : "Requested")}  {AclRights(review?.GrantedRights)}  ·  " +
                      $"effective {(review?.IsNamedRemoval == true ? "before" : "after")} mask {AclRights(review?.EffectiveRights)}", FrameTone.Default));
        }
        rows.Add(($"{(review?.IsDefaultRule == true ? "Default" : "Access")} entries  {review?.RuleBeforeRows.Length} before {TerminalText.Arrow} {review?.ExpectedRows.Length} after", FrameTone.Default));
        // Removing the default ACL leaves no mask, so the after value is "none" instead of
        // ExpectedMask.
        rows.Add(($"Mask  {ObservedAclMask(review, review?.IsDefaultRule == true)} before {TerminalText.Arrow} " +
                  $"{(review?.IsRemoval == true ? "none" : AclRights(review?.ExpectedMask))} after", FrameTone.Default));
        rows.Add(($"Mode  {AclOctal(review?.BeforeMode)} before {TerminalText.Arrow} {AclOctal(review?.ExpectedMode)} after", FrameTone.Default));
        rows.Add((review?.IsDefaultRule == true
            ? "Scope  Directory default ACL; future children only, no existing child"
            : "Scope  This inode's access ACL; no directory default or child ACL", FrameTone.Muted));
        rows.Add((review?.IsRemoval == true
            ? "Check  Mount, inode, owner, security revision before removexattr"
            : "Check  Mount, inode, owner, security revision before setxattr", FrameTone.Muted));
        rows.Add(("Receipt  Private journal + native read-back of this object", FrameTone.Muted));
        // The property pattern is false when LinkCount is null, so the hard-link warning needs a
        // known count of two or more.
        if (review?.Snapshot.Binding?.LinkCount is > 1)
            rows.Add(($"This inode has {UiCount(review.Snapshot.Binding.LinkCount!.Value)} hard links. " +
                      "All names share this ACL.", FrameTone.Warning));
        // The set-ID check runs only when both the current and the expected mode are known.
        if (review?.BeforeMode is { } beforeMode && review.ExpectedMode is { } expectedMode)
        {
            // The cleared value holds bits set before and absent after; the warning appears only
            // when it overlaps 0xC00, and SetIdBits then receives the whole cleared value.
            var cleared = beforeMode & ~expectedMode;
            if ((cleared & 0xC00) != 0)
                rows.Add((SetIdBits(cleared) + " will be cleared on this object.", FrameTone.Warning));
        }
        // Details stop one row higher than on the inspect screen because this screen uses three
        // footer lines.
        DrawDetails(frame, rows, 3, _height - 3);
        // A pending problem takes the place of the submit hint on the same row.
        frame.Put(_height - 3, 0,
            _linuxAclProblem is { } problem
                ? TerminalText.Evidence(problem)
                : "Y submits this bound rule; Esc writes nothing.",
            false, _width, FrameTone.Warning);
        frame.Put(_height - 2, 0, "Up/Down and PgUp/PgDn scroll the full ID and original path.", false, _width, FrameTone.Muted);
        frame.Put(_height - 1, 0, "Y Apply   Up/Down Evidence   Esc Back", tone: FrameTone.Accent);
    }

    // Named user, owning group and named group rows are limited by the mask. Owner, mask,
    // other and unknown rows retain their encoded bits.
    private static byte PosixEffective(PosixAclEntry row, byte mask) =>
        row.Tag is PosixAclTag.NamedUser or PosixAclTag.OwningGroup or PosixAclTag.NamedGroup
            ? (byte)(row.Rights & mask)
            : row.Rights;

    /// <summary>
    /// Named entries append the principal ID; a null principal leaves just "user:" or "group:",
    /// because concatenating a null string adds nothing.
    /// </summary>
    private static string AclLabel(PosixAclEntry row) => row.Tag switch
    {
        PosixAclTag.OwningUser => "owner::",
        PosixAclTag.NamedUser => "user:" + row.Principal?.Id,
        PosixAclTag.OwningGroup => "group::",
        PosixAclTag.NamedGroup => "group:" + row.Principal?.Id,
        PosixAclTag.Mask => "mask::",
        PosixAclTag.Other => "other::",
        _ => "unknown:"
    };

    /// <summary>
    /// Returns "???" without a review and "none" when the chosen set (default rows for default
    /// rules, access rows otherwise) has no mask row.
    /// </summary>
    private static string ObservedAclMask(LinuxAclGrantReview? review, bool isDefault)
    {
        if (review == null) return "???";
        var row = (isDefault ? review.DefaultRows : review.BeforeRows)
            .FirstOrDefault(r => r.Tag == PosixAclTag.Mask);
        return row.Tag == PosixAclTag.Mask ? AclRights(row.Rights) : "none";
    }

    /// <summary>
    /// Only the low three bits are read: 4 maps to r, 2 to w, 1 to x, so 6 gives "rw-" and null
    /// gives "???".
    /// </summary>
    private static string AclRights(byte? bits) => bits is { } b
        ? $"{((b & 4) != 0 ? 'r' : '-')}{((b & 2) != 0 ? 'w' : '-')}{((b & 1) != 0 ? 'x' : '-')}"
        : "???";

    /// <summary>
    /// Modes are written in octal and left-padded to four digits, so 493 gives "0755"; null gives
    /// "????".
    /// </summary>
    private static string AclOctal(ushort? bits) => bits is { } m
        ? Convert.ToString(m, 8).PadLeft(4, '0') : "????";
}

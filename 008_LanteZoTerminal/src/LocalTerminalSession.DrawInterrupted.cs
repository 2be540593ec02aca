/*
 * Draws the interrupted-jobs screen into a TerminalFrame from the session's fields. Row 0 is a
 * title. The body starts at row 2 and shows one of these: scan progress, a scan failure, an empty
 * state listing recently ended jobs, or the selected job's evidence. That evidence uses one of
 * three layouts: permission review, archive transactions (drawn by DrawInterruptedArchive), or
 * copy recovery. The last two rows hold a warning line (or a cleanup-outcome block) and key hints
 * chosen by job kind and operating system. The method assigns no fields itself, so selection
 * indexes, presence arrays and current-permission results must be updated before a redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanteZo.Core.Jobs;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    private void DrawInterrupted(TerminalFrame frame)
    {
        // ElementAtOrDefault yields null for an empty list or an out-of-range index, and the title
        // then falls back to the RECOVERY wording.
        var interrupted = _interrupted.ElementAtOrDefault(_interruptedIndex);
        frame.Put(0, 0, interrupted?.IsPermissions == true
            ? "=^.^=  INTERRUPTED JOBS / READ ONLY"
            : "=^.^=  INTERRUPTED JOBS / RECOVERY", emphasis: true, tone: FrameTone.Accent);
        // Default footer. The permission, archive and copy branches may replace it, and it is
        // drawn only when there is no cleanup outcome and no pending message.
        var footer = "Unproven artifacts are retained for review.";
        // The three empty-list cases are checked before the job branch, so while the scan is still
        // pending an empty list reads as "scanning" rather than "no jobs".
        if (_interrupted.Count == 0 && _interruptedScan == InterruptedScan.Pending)
        {
            frame.Put(2, 0, "Scanning the journals for interrupted jobs…", tone: FrameTone.Muted);
        }
        else if (_interrupted.Count == 0 && _interruptedScan == InterruptedScan.Failed)
        {
            // The failure text wraps to at least 20 columns even on narrower screens, and only the
            // first three wrapped lines are drawn, on rows 2 to 4.
            var row = 2;
            foreach (var line in TerminalText.WordWrap(
                "Scan failed: " + TerminalText.Evidence(_interruptedScanProblem), Math.Max(20, _width - 1)).Take(3))
            {
                frame.Put(row++, 0, line, tone: FrameTone.Warning);
            }
        }
        else if (_interrupted.Count == 0)
        {
            frame.Put(2, 0, "No interrupted jobs found.");
            // Only an empty list with a finished, non-failed scan reaches here. Recently ended
            // jobs are listed below a heading on row 4.
            if (_recentlyEnded.Count > 0)
            {
                // FitKeys receives the width plus a long and a short heading. The result is also
                // clipped to _width through the limit argument.
                frame.Put(4, 0, FitKeys(
                    _width,
                    "Jobs that ended in the last day (a lost terminal or a signal cancels running jobs cleanly):",
                    "Ended in the last day (a hangup or signal cancels cleanly):"),
                    tone: FrameTone.Muted, limit: _width);
                // Entries start at row 5 and stop before row _height - 3, keeping the bottom rows
                // free for the footer and hints. With _height 12, entries fill rows 5 to 8, so at
                // most four are shown.
                for (var i = 0; i < _recentlyEnded.Count && 5 + i < _height - 3; i++)
                {
                    frame.Put(5 + i, 2, TerminalText.Evidence(_recentlyEnded[i]), limit: _width - 2);
                }
            }
        }
        else
        {
            // The list is non-empty here, but this indexer, unlike the title lookup above, throws
            // if _interruptedIndex is out of range. The index must therefore be kept within
            // _interrupted.
            var job = _interrupted[_interruptedIndex];
            // A job carrying a permission review is shown read-only. No call is replayed; the view
            // only shows retained evidence and an optional live read of the path.
            if (job.PermissionReview is { } permissions)
            {
                footer = "Inspect the current object before a new permission review; no call is replayed here.";
                // Header lines: a 1-based position such as "2/5", the private journal path, counts
                // of originals and intents, and a note on whether the journal is intact.
                var lines = new List<string>
                {
                    UiCount(_interruptedIndex + 1) + "/" + UiCount(_interrupted.Count) +
                        "  Permissions and ownership",
                    "Private journal " + TerminalText.PathEvidence(job.JournalPath),
                    Many(job.SourceCount, "original object") + "; " +
                        Many(permissions.Calls.Count, "native intent"),
                    permissions.Damaged
                        ? "Journal is damaged or incomplete; outcomes are uncertain."
                        : "Retained call outcomes are historical evidence, not current permissions.",
                };
                // The permission view uses _artifactIndex as the selected original. The window
                // shows up to six originals, starting two before the selection. With
                // _artifactIndex 5 it starts at 3, showing originals 4 to 9 with the marker on 6.
                var firstSource = Math.Max(0, _artifactIndex - 2);
                lines.AddRange(job.Sources
                    .Skip(firstSource).Take(6)
                    .Select((path, offset) => (firstSource + offset == _artifactIndex ? "> " : "  ") +
                        "Original " + UiCount(firstSource + offset + 1) + " " +
                        TerminalText.PathEvidence(path)));
                // The current-object section has four states: a read in progress, a completed
                // read, a refused read, or a prompt to press R.
                if (_permissionCurrentBusy)
                {
                    lines.Add("Reading the current path and native identity…");
                }
                else if (_permissionCurrent is { } current)
                {
                    // The completed read is formatted per platform: Windows shows owner SID and
                    // DACL, macOS shows mode, UID and extended ACL, and any other system shows
                    // POSIX mode with access and default ACLs.
                    if (OperatingSystem.IsWindows())
                    {
                        lines.Add("Current owner SID  " + TerminalText.Evidence(current.OwnerId ?? "unavailable"));
                        // NULL, absent and present DACL forms get their own wording. Any other
                        // form falls back to the AccessStatus text, or "unavailable" when that is
                        // null too.
                        lines.Add("Current DACL  " + current.WindowsAclForm switch
                        {
                            LanteZo.Core.Permissions.WindowsDaclForm.NullDacl =>
                                "NULL · unrestricted discretionary access",
                            LanteZo.Core.Permissions.WindowsDaclForm.Absent => "absent",
                            LanteZo.Core.Permissions.WindowsDaclForm.Present =>
                                UiCount(current.WindowsAccessEntries.Length) + " access rules",
                            _ => current.AccessStatus?.ToString() ?? "unavailable",
                        });
                        // At most eight access entries are listed. A null principal prints as
                        // "uninterpreted", the mask as eight hex digits (or "unavailable"), and
                        // flags as two hex digits.
                        lines.AddRange(current.WindowsAccessEntries.Take(8).Select(entry =>
                            $"  {entry.Kind}  {TerminalText.Evidence(entry.Principal?.Id ?? "uninterpreted")}" +
                            (entry.Mask is {} mask ? $"  mask 0x{mask:X8}" : "  mask unavailable") +
                            $"  flags 0x{entry.Flags:X2}"));
                        // Overflow is summarised as a count. With 11 entries, eight are listed and
                        // the note reports 3 more.
                        if (current.WindowsAccessEntries.Length > 8)
                        {
                            lines.Add(UiCount(current.WindowsAccessEntries.Length - 8) +
                                " additional DACL rules are not shown here.");
                        }
                    }
                    else if (OperatingSystem.IsMacOS())
                    {
                        lines.Add("Current mode " + (current.Mode is { } macMode
                            ? ModeOctal(macMode) + " " + ModeRights(macMode) : "unavailable"));
                        lines.Add("Current owner UID  " + TerminalText.Evidence(current.OwnerId ?? "unavailable"));
                        // Present and Absent get specific wording. Any other status prints its
                        // enum name, or "unavailable" when null.
                        lines.Add("Current extended ACL  " + current.AccessStatus switch
                        {
                            LanteZo.Core.Permissions.PermissionReadStatus.Present =>
                                UiCount(current.DarwinAccessEntries.Length) + " access rules",
                            LanteZo.Core.Permissions.PermissionReadStatus.Absent =>
                                "absent; mode bits govern access",
                            _ => current.AccessStatus?.ToString() ?? "unavailable",
                        });
                        // Only the first eight Darwin entries are listed, with rights and flags
                        // each as eight hex digits. Principal.Id is read without a null check
                        // here.
                        lines.AddRange(current.DarwinAccessEntries.Take(8).Select(entry =>
                            $"  {entry.Kind}  {TerminalText.Evidence(entry.Principal.Id)}" +
                            $"  rights 0x{entry.Rights:X8}  flags 0x{entry.Flags:X8}"));
                        if (current.DarwinAccessEntries.Length > 8)
                        {
                            lines.Add(UiCount(current.DarwinAccessEntries.Length - 8) +
                                " additional ACL rules are not shown here.");
                        }
                    }
                    else
                    {
                        lines.Add("Current mode " + (current.Mode is { } mode
                            ? ModeOctal(mode) + " " + ModeRights(mode) : "unavailable"));
                        // An access ACL marked Present but with no parsed entries is reported as
                        // unsupported rather than as empty.
                        if (current.AccessStatus == LanteZo.Core.Permissions.PermissionReadStatus.Absent)
                        {
                            lines.Add("Current access ACL  no extended entries; mode bits govern access");
                        }
                        else if (current.AccessStatus == LanteZo.Core.Permissions.PermissionReadStatus.Present
                                 && current.AccessEntries.IsEmpty)
                        {
                            lines.Add("Current access ACL  present, but its entries use an unsupported format");
                        }
                        else if (current.AccessStatus == LanteZo.Core.Permissions.PermissionReadStatus.Present)
                        {
                            // The result's Tag is tested against Mask to tell a real mask entry
                            // from the default returned when none exists. Without a mask, no
                            // "effective" column is shown.
                            var mask = current.AccessEntries.FirstOrDefault(
                                row => row.Tag == LanteZo.Core.Permissions.PosixAclTag.Mask);
                            lines.Add("Current access ACL  " + UiCount(current.AccessEntries.Length) + " entries" +
                                (mask.Tag == LanteZo.Core.Permissions.PosixAclTag.Mask
                                    ? " · mask " + AclRights(mask.Rights) : ""));
                            // Only named user and group entries are listed. Other tags count
                            // toward the total on the summary line but get no line of their own.
                            var named = current.AccessEntries
                                .Where(row => row.Tag is
                                    LanteZo.Core.Permissions.PosixAclTag.User or
                                    LanteZo.Core.Permissions.PosixAclTag.Group)
                                .ToArray();
                            // An "effective" column is appended only when a mask exists and
                            // PosixEffective under that mask differs from the entry's own rights.
                            lines.AddRange(named.Take(8).Select(row =>
                                "  " + AclLabel(row) + "  " + AclRights(row.Rights) +
                                (mask.Tag == LanteZo.Core.Permissions.PosixAclTag.Mask &&
                                 PosixEffective(row, mask.Rights) != row.Rights
                                    ? "  effective " +
                                      AclRights(PosixEffective(row, mask.Rights))
                                    : "")));
                            if (named.Length > 8)
                            {
                                lines.Add(UiCount(named.Length - 8) +
                                    " additional named ACL entries are not shown here.");
                            }
                        }
                        else
                        {
                            lines.Add("Current access ACL  " +
                                (current.AccessStatus?.ToString() ?? "unavailable"));
                        }
                        // Default ACLs are only reported when the observed identity is a
                        // directory. Other objects, or a missing identity, skip this block.
                        if (current.Identity is
                                { Kind: LanteZo.Core.Permissions.PermissionObjectKind.Directory })
                        {
                            if (current.DefaultStatus == LanteZo.Core.Permissions.PermissionReadStatus.Absent)
                            {
                                lines.Add("Current default ACL  absent; new children use mode and umask");
                            }
                            else if (current.DefaultStatus == LanteZo.Core.Permissions.PermissionReadStatus.Present
                                     && current.DefaultEntries.IsEmpty)
                            {
                                lines.Add("Current default ACL  present in an unsupported format");
                            }
                            else if (current.DefaultStatus == LanteZo.Core.Permissions.PermissionReadStatus.Present)
                            {
                                // Unlike the access ACL, a missing default mask is replaced by a
                                // Mask entry with rights 7, so every named default entry is always
                                // compared through PosixEffective.
                                var mask = current.DefaultEntries.FirstOrDefault(
                                    row => row.Tag == LanteZo.Core.Permissions.PosixAclTag.Mask,
                                    new LanteZo.Core.Permissions.PosixAclEntry(
                                        LanteZo.Core.Permissions.PosixAclTag.Mask, 7, null));
                                // The entry count here includes every tag, while the lines below
                                // list only named user and group entries, with the "default:"
                                // prefix.
                                lines.Add("Current default ACL  " + UiCount(current.DefaultEntries.Length) +
                                    " entries · future children only");
                                var named = current.DefaultEntries
                                    .Where(row => row.Tag is
                                        LanteZo.Core.Permissions.PosixAclTag.User or
                                        LanteZo.Core.Permissions.PosixAclTag.Group)
                                    .ToArray();
                                lines.AddRange(named.Take(8).Select(row =>
                                    "  default:" + AclLabel(row) + "  " + AclRights(row.Rights) +
                                    (PosixEffective(row, mask.Rights) != row.Rights
                                        ? "  effective " + AclRights(PosixEffective(row, mask.Rights))
                                        : "")));
                                if (named.Length > 8)
                                {
                                    lines.Add(UiCount(named.Length - 8) +
                                        " additional named default ACL entries are not shown here.");
                                }
                            }
                            else
                            {
                                lines.Add("Current default ACL  " +
                                    (current.DefaultStatus?.ToString() ?? "unavailable"));
                            }
                        }
                    }
                    // SameReviewedObject is a nullable bool. True and false compare the live
                    // object with the recorded native identity, and null means no comparison could
                    // be made.
                    lines.Add("Current object " + (current.SameReviewedObject switch
                    {
                        true => "matches the recorded native identity",
                        false => "DIFFERS from the recorded native identity",
                        null => "cannot be matched to a recorded native identity",
                    }));
                    // Identity, revision relation and read note are optional. Each line appears
                    // only when its value is present.
                    if (current.Identity is { } identity)
                    {
                        lines.Add("Observed identity " + TerminalText.Evidence(identity.Object.ToString()));
                    }
                    if (current.SecurityRevisionRelation is { } relation)
                    {
                        lines.Add("Security revision  " + relation);
                    }
                    if (current.Problem is { } currentProblem)
                    {
                        lines.Add("Read note " + TerminalText.Evidence(currentProblem));
                    }
                }
                else if (_permissionCurrentProblem is { } readProblem)
                {
                    // A refused read keeps its reason here instead of a result, and the R prompt
                    // is not repeated.
                    lines.Add("Current read refused " + TerminalText.Evidence(readProblem));
                }
                else
                {
                    lines.Add("R reads the current path and compares its identity with the retained intent.");
                }
                // At most twelve retained calls are listed. The target index is shown 1-based, a
                // missing outcome is stated explicitly, and a native error code is appended when
                // recorded.
                lines.AddRange(permissions.Calls.Take(12).Select(call =>
                    $"Call {UiCount(call.Step)} target {UiCount(call.Target + 1)} {LanteZo.Core.Permissions.PermissionWords.Sections(call.Section)}: " +
                    (call.Outcome is { } verdict
                        ? LanteZo.Core.Permissions.PermissionWords.Verdict(verdict)
                        : "no outcome recorded") +
                    (call.NativeError is { } native ? $" (native error {native})" : "")));
                // The overflow note counts only the calls beyond the twelve shown. For example, 15
                // calls gives "3 more retained calls".
                if (permissions.Calls.Count > 12)
                {
                    lines.Add("Not shown here: " +
                        Many(permissions.Calls.Count - 12, "more retained call") + ".");
                }
                // Object verdicts are keyed by a 0-based object index and shown 1-based. They are
                // listed in the collection's own order, capped at twelve.
                lines.AddRange(permissions.ObjectVerdicts.Take(12).Select(pair =>
                    "Object " + UiCount(pair.Key + 1) + ": " +
                    LanteZo.Core.Permissions.PermissionWords.Verdict(pair.Value)));
                if (permissions.ObjectVerdicts.Count > 12)
                {
                    lines.Add("Not shown here: " +
                        Many(permissions.ObjectVerdicts.Count - 12, "more object verdict") + ".");
                }
                // The whole list goes to DrawDetails with 2 and _height - 3. The copy branch
                // passes the same bounds.
                DrawDetails(frame, lines, 2, _height - 3);
            }
            else if (job.ArchiveTransactions.HasRecords)
            {
                // Archive jobs are drawn entirely by DrawInterruptedArchive, which also returns
                // the footer text to use.
                footer = DrawInterruptedArchive(frame, job);
            }
            else
            {
                // Footer precedence: Windows with named artifacts gets the native-cleanup wording,
                // other non-Linux systems with artifacts get the inspect-only wording, and Linux
                // keeps the default.
                if (OperatingSystem.IsWindows() && job.CopyArtifacts.Count > 0)
                {
                    footer = "Incomplete NTFS artifacts can be reviewed for exact native cleanup.";
                }
                else if (!OperatingSystem.IsLinux() && job.CopyArtifacts.Count > 0)
                {
                    footer = "Copy artifacts are inspectable here; native cleanup is unavailable.";
                }
                // When unnamed copies are the only recorded outputs, this footer overrides both
                // platform footers above.
                if (job.AnonymousCopies.Count > 0 &&
                    job.CopyArtifacts.Count == 0 &&
                    job.StagingDirectories.Count == 0 &&
                    job.CopyDirectories.Count == 0)
                {
                    footer = "Unnamed copies closed on exit. Check the target before retrying.";
                }
                // Header lines for a copy job: position, title, journal, counts, and either the
                // recorded transfer-intent problem or the advice to open a fresh review.
                var lines = new List<string>
                {
                    $"{UiCount(_interruptedIndex + 1)}/{UiCount(_interrupted.Count)}  {TerminalText.Evidence(job.Title)}",
                    "Journal " + TerminalText.PathEvidence(job.JournalPath),
                    $"{Many(job.SourceCount, "source root")}; {Many(job.CompletedSteps, "completed step")}",
                    TerminalText.Evidence(job.TransferIntentProblem ?? "Open a fresh copy review to continue."),
                };
                // Source roots are capped at the first six and are not windowed by the selection,
                // unlike the originals in the permission view.
                lines.AddRange(job.Sources.Take(6).Select(path => "Source " + TerminalText.PathEvidence(path)));
                if (job.Sources.Count > 6)
                {
                    lines.Add("Not shown here: " + Many(job.Sources.Count - 6, "more source root") + ".");
                }
                // Only a destination that LocalDestination resolves to a non-null value is shown.
                var destination = RecoverableTransferIntent.LocalDestination(job.Destination);
                if (destination is not null)
                {
                    lines.Add("Destination " + TerminalText.PathEvidence(destination.Path));
                }
                // Up to six direct-copy folder candidates are shown as source-to-destination
                // pairs. FillDirectoriesCut adds a note that more are recorded.
                lines.AddRange(job.FillDirectories.Take(6).Select(fill =>
                    "Candidate direct-copy folder " +
                    TerminalText.PathEvidence(fill.Source) + " -> " +
                    TerminalText.PathEvidence(fill.Destination)));
                if (job.FillDirectoriesCut)
                {
                    lines.Add("More direct-copy folders are recorded; candidates were not all inspected.");
                }
                // Staging directories are capped at six with no overflow note.
                lines.AddRange(job.StagingDirectories.Take(6).Select(path =>
                    "Stage directory " + TerminalText.PathEvidence(path)));
                if (job.CopyArtifacts.Count > 0)
                {
                    lines.Add($"Named artifacts {UiCount(job.CopyArtifacts.Count)}; selected {UiCount(_artifactIndex + 1)}");
                }
                // Artifacts use the same six-item window as the originals, starting two before
                // _artifactIndex. Each artifact expands to four lines: path, identity, receipt and
                // presence.
                var firstArtifact = Math.Max(0, _artifactIndex - 2);
                lines.AddRange(job.CopyArtifacts.Skip(firstArtifact).Take(6).SelectMany((artifact, index) => new[]
                {
                    (index + firstArtifact == _artifactIndex ? "> " : "  ") +
                        "Created " + TerminalText.PathEvidence(artifact.Artifact),
                    "Identity " + TerminalText.Evidence(artifact.Identity),
                    (artifact.ExpectedLength is { } expectedLength
                        ? $"Expected {UiCount(expectedLength)} B; {(OperatingSystem.IsWindows() ? "creation time" : "birth")} {artifact.BirthStamp}"
                        : "Legacy receipt: cleanup unavailable"),
                    "At inspection " + (_artifactPresence.Length > _interruptedIndex &&
                        _artifactPresence[_interruptedIndex].Length > index + firstArtifact
                        ? _artifactPresence[_interruptedIndex][index + firstArtifact] switch
                        {
                            CopyArtifactPresence.RecordedObject => OperatingSystem.IsWindows()
                                ? "file ID and creation match; bytes unverified"
                                : "recorded object observed (read-only)",
                            CopyArtifactPresence.Occupied => "a different object occupies that path",
                            _ => "path missing or identity unavailable",
                        }
                        : "inspection pending"),
                }));
                if (job.CopyArtifactsCut)
                {
                    lines.Add("More named copy artifacts are recorded in the journal.");
                }
                lines.AddRange(job.AnonymousCopies.Take(6).SelectMany(copy => new[]
                {
                    "Unnamed copy for " + TerminalText.PathEvidence(copy.Destination),
                    "Identity " + TerminalText.Evidence(copy.Identity),
                }));
                // Unnamed copies show only destination and identity. They have no selection marker
                // and no presence check.
                if (job.AnonymousCopiesCut)
                {
                    lines.Add("More unnamed copies are recorded in the journal.");
                }
                // Created folders are not windowed, so the zero-based position inside the first
                // six is also the index into _directoryPresence.
                lines.AddRange(job.CopyDirectories.Take(6).SelectMany((directory, index) => new[]
                {
                    "Created folder " + TerminalText.PathEvidence(directory.Path),
                    "Identity " + TerminalText.Evidence(directory.Identity),
                    "At inspection " + (_directoryPresence.Length > _interruptedIndex &&
                        _directoryPresence[_interruptedIndex].Length > index
                        ? _directoryPresence[_interruptedIndex][index] switch
                        {
                            CopyDirectoryPresence.RecordedObject => "recorded folder observed (read-only)",
                            CopyDirectoryPresence.Occupied => "a different folder occupies that path",
                            _ => "path missing, linked, or identity unavailable",
                        }
                        : "inspection pending"),
                }));
                if (job.CopyDirectoriesCut)
                {
                    lines.Add("More created folders are recorded in the journal.");
                }
                // Damaged or unsupported receipts add a warning inside the details, not on the
                // footer row.
                if (job.CopyReceiptsInvalid)
                {
                    lines.Add(
                        "A journal record is damaged or has an unsupported copy receipt. " +
                        "Inspect the journal before any cleanup.");
                }
                // Each pending cleanup shows its retained quarantine path, capped at six, with a
                // note when more are recorded.
                lines.AddRange(job.CopyCleanupPending.Take(6).Select(pending =>
                    "Cleanup interrupted; inspect retained path " + TerminalText.PathEvidence(pending.Quarantine)));
                if (job.CopyCleanupPendingCut)
                {
                    lines.Add("More cleanup retention paths are recorded in the journal.");
                }
                // Each open intent prints its operation and path. When a recovery path is
                // recorded, a second line names the retained destination to inspect.
                lines.AddRange(job.OpenIntents.Take(6).SelectMany(step =>
                    step.RecoveryPath is { } recovery
                        ? new[]
                        {
                            TerminalText.Evidence(step.Operation) + " " + TerminalText.PathEvidence(step.Path),
                            "Retained destination (inspect) " + TerminalText.PathEvidence(recovery),
                        }
                        : new[] { TerminalText.Evidence(step.Operation) + " " + TerminalText.PathEvidence(step.Path) }));
                DrawDetails(frame, lines, 2, _height - 3);
            }
        }
        // A cleanup outcome takes the place of the footer and message. It is drawn after the body,
        // so its rows overwrite the bottom of the details area.
        if (_cleanupOutcome is not null)
        {
            var note = TerminalText.Evidence(_cleanupOutcome);
            var retained = _cleanupRetained is null
                ? ""
                : " Retained: " + TerminalText.PathEvidence(_cleanupRetained);
            // The text wraps to _width - 1 (at least one column) and always ends with the F3 hint.
            var lines = TerminalText.Wrap(note + retained + " F3 shows it in full.", Math.Max(1, _width - 1)).ToList();
            // At most _height - 6 rows are used, with a minimum of one. With _height 20 and 16
            // wrapped lines, 13 lines are kept plus a cut line, on rows 5 to 18.
            var rows = Math.Min(lines.Count, Math.Max(1, _height - 6));
            if (lines.Count > rows)
            {
                var clipped = new List<string>();
                // When clipped, the last kept row is swapped for CutMark and the F3 hint, so the
                // hint still shows.
                clipped.AddRange(lines.Take(rows - 1));
                clipped.Add(TerminalText.CutMark + " F3 shows it in full.");
                lines = clipped;
            }
            for (var i = 0; i < lines.Count; i++)
            {
                // Rows are placed so the block ends on row _height - 2, just above the hints. Each
                // row is padded to the full width so earlier text does not show through.
                frame.Put(_height - 1 - lines.Count + i, 0,
                    TerminalText.PadCell(lines[i], _width), limit: _width, tone: FrameTone.Warning);
            }
        }
        else
        {
            // A non-empty _interruptedMessage takes precedence over the footer chosen above, on
            // the same row.
            frame.Put(_height - 2, 0,
                _interruptedMessage.Length == 0
                    ? footer
                    : TerminalText.Evidence(_interruptedMessage),
                limit: _width, tone: FrameTone.Warning);
        }
        // The selection is looked up again with ElementAtOrDefault. With an empty list it is null,
        // every job-kind test below is false, and the artifact hints are shown.
        var selected = _interrupted.ElementAtOrDefault(_interruptedIndex);
        // The C cleanup key is offered for archive jobs only when records exist and
        // ArchiveCleanupQualifies accepts the job.
        var archiveCleanup = selected?.ArchiveTransactions is { HasRecords: true } &&
            ArchiveCleanupQualifies(selected);
        // Hint order: archive jobs first, then permission jobs with R on Linux, Windows or macOS,
        // permission jobs without R elsewhere, and finally copy jobs, whose C key appears only on
        // Linux and Windows.
        var lastHint = selected?.ArchiveTransactions.HasRecords == true
            ? (archiveCleanup
                ? FitKeys(_width,
                    "Left/Right Job  C Review exact archive cleanup  PgUp/PgDn Evidence  Esc Back",
                    "Left/Right Job  C Cleanup review  PgUp/PgDn Evidence  Esc Back",
                    "Left/Right Job  C Cleanup  PgUp/PgDn Evidence  Esc Back")
                : FitKeys(_width,
                    "Left/Right Job  PgUp/PgDn Evidence  Esc Back",
                    "Left/Right Job  PgUp/PgDn  Esc Back"))
            : selected?.IsPermissions == true && (OperatingSystem.IsLinux() ||
                OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
                ? FitKeys(_width,
                    "Left/Right Job  Up/Down Source  R Inspect current  PgUp/PgDn Details  Esc Back",
                    "Left/Right Job  Up/Down Source  R Inspect  PgUp/PgDn Details  Esc Back",
                    "Left/Right Job  Up/Down Source  R Inspect  Esc Back")
                : selected?.IsPermissions == true
                ? FitKeys(_width,
                    "Left/Right Job  Up/Down Source  PgUp/PgDn Details  Esc Back",
                    "Left/Right Job  Up/Down Source  Esc Back")
                : OperatingSystem.IsLinux() || OperatingSystem.IsWindows()
                    ? FitKeys(_width,
                        "Left/Right Job  Up/Down Artifact  C Cleanup review  PgUp/PgDn Details  Esc Back",
                        "Left/Right Job  Up/Down Artifact  C Cleanup  PgUp/PgDn  Esc Back",
                        "Left/Right Job  Up/Down Artifact  C Cleanup  Esc Back")
                    : FitKeys(_width,
                        "Left/Right Job  Up/Down Artifact  PgUp/PgDn Details  Esc Back",
                        "Left/Right Job  Up/Down Artifact  PgUp/PgDn  Esc Back");
        // Key hints always occupy the last row, below the footer or cleanup block.
        frame.Put(_height - 1, 0, lastHint, tone: FrameTone.Accent);
    }
}

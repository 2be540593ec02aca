/*
 * Draws the screen for the session's current page. RenderPage switches on the Page value and hands
 * most pages to their own Draw routine. A few prompt pages first draw the panels or the viewer and
 * then write an input field on row `_height - 2` and a key line on row `_height - 1`. The
 * Capturing and Quit pages are drawn here in full. Key lines are built from candidate strings,
 * listed fullest first and passed to FitKeys with `_width`. Every row position comes from the
 * session's `_width` and `_height`, so these must be set before a frame is rendered.
 */
using System.Buffers.Binary;
using LanteZo.Archives;
using LanteZo.Core;
using LanteZo.Core.Jobs;
using LanteZo.Core.Platform;
using LanteZo.Platform.Windows;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Each case draws and then returns at once, so each page is drawn by exactly one branch.
    /// Prompt pages draw their base view first so the prompt rows are written after it.
    /// </summary>
    private void RenderPage(TerminalFrame frame, Page page)
    {
        switch (page)
        {
            case Page.Panels:
                DrawPanels(frame);
                return;
            case Page.Properties:
                DrawProperties(frame);
                return;
            case Page.HiddenData:
                DrawHiddenData(frame);
                return;
            case Page.PermissionInspect:
                DrawWindowsPermissionInspection(frame);
                return;
            case Page.PermissionGrantForm:
                DrawWindowsGrantForm(frame);
                return;
            case Page.PermissionGrantReview:
                DrawWindowsGrantReview(frame);
                return;
            case Page.PosixAclInspect:
                DrawLinuxAclInspect(frame);
                return;
            case Page.DarwinAclInspect:
                DrawDarwinAclInspect(frame);
                return;
            case Page.PosixAclGrantForm:
                DrawLinuxAclGrantForm(frame);
                return;
            case Page.PosixAclGrantReview:
                DrawLinuxAclGrantReview(frame);
                return;
            case Page.PermissionModeEdit:
                DrawPermissionModeEdit(frame);
                return;
            case Page.PermissionModeReview:
                DrawPermissionModeReview(frame);
                return;
            case Page.RegistryEvidence:
                DrawRegistryEvidence(frame);
                return;
            case Page.RegistryCreateForm:
                DrawRegistryCreateForm(frame);
                return;
            case Page.RegistryCreateReview:
                DrawRegistryCreateReview(frame);
                return;
            case Page.RegistryDeleteValueReview:
                DrawRegistryDeleteValue(frame);
                return;
            case Page.RegistryDeleteKeyReview:
                DrawRegistryDeleteKey(frame);
                return;
            case Page.RegistryNewValueName:
                DrawRegistryNewValueName(frame);
                return;
            case Page.RegistryNewValueData:
                DrawRegistryNewValueData(frame);
                return;
            case Page.RegistryNewValueReview:
                DrawRegistryNewValueReview(frame);
                return;
            case Page.RegistryEditValueData:
                DrawRegistryEditValueData(frame);
                return;
            case Page.RegistryEditValueReview:
                DrawRegistryEditValueReview(frame);
                return;
            case Page.RegistryRenameValueName:
                DrawRegistryRenameValueName(frame);
                return;
            case Page.RegistryRenameValueReview:
                DrawRegistryRenameValueReview(frame);
                return;
            case Page.RegistryRenameKeyName:
                DrawRegistryRenameKeyName(frame);
                return;
            case Page.RegistryRenameKeyReview:
                DrawRegistryRenameKeyReview(frame);
                return;
            case Page.RegistryCopyValueReview:
                DrawRegistryCopyValueReview(frame);
                return;
            case Page.RegistryCopyKeyReview:
                DrawRegistryCopyKeyReview(frame);
                return;
            case Page.Actions:
                DrawActions(frame);
                return;
            case Page.Hotlist:
                DrawHotlist(frame);
                return;
            // The filter prompt keeps the panels visible and writes its field over the
            // second-to-last row. PutMaskPromptKeys puts the hints on the last row, or shows a
            // status message in their place.
            case Page.Filter:
                DrawPanels(frame);
                PutField(frame, _height - 2, "Filter > ", FrameTone.Target, null);
                PutMaskPromptKeys(frame, new[]
                {
                    "Enter Apply filter   Up/Down History   Ctrl+U Clear text   Esc Cancel",
                    "Enter Apply  Up/Down History  Ctrl+U Clear  Esc Cancel",
                }, FrameTone.Default);
                return;
            // The braces give `action` its own scope inside this case. `_markMaskSelect` picks
            // both the field label and the verb in every hint, so the mark and unmark prompts
            // share one layout.
            case Page.MarkMask:
            {
                DrawPanels(frame);
                PutField(frame, _height - 2, _markMaskSelect ? "Mark files > " : "Unmark files > ", FrameTone.Target, null);
                var action = _markMaskSelect ? "Mark" : "Unmark";
                // There are three candidates from longest to shortest. The third drops the history
                // hint so the line can still fit a narrow terminal.
                PutMaskPromptKeys(frame, new[]
                {
                    "Enter " + action + " the files this mask matches (*.txt;*.md, /regex/)   Up/Down History   Esc Cancel",
                    "Enter " + action + " matches (*.txt;*.md, /regex/)   Up/Down History   Esc Cancel",
                    "Enter " + action + " matches (*.txt;*.md, /regex/)   Esc Cancel",
                }, FrameTone.Accent);
                return;
            }
            // While `_panelFindProblem` is set, its text replaces the normal hints. "No match
            // Esc Back" is the shorter fallback, and the key line's tone switches from Accent to
            // Warning.
            case Page.PanelFind:
            {
                DrawPanels(frame);
                PutField(frame, _height - 2, "Find name > ", FrameTone.Target, null);
                var problem = _panelFindProblem;
                var keys = problem is not null
                    ? FitKeys(_width, new[] { problem + "   Esc Back", "No match   Esc Back" })
                    : FitKeys(_width, new[]
                    {
                        "Enter Stay here   Ctrl+U Clear   Esc Back to where it was",
                        "Enter Stay  Ctrl+U Clear  Esc Back",
                    });
                // PadCell pads the key text to the full width so the last row is covered end to
                // end.
                frame.Put(_height - 1, 0, TerminalText.PadCell(keys, _width), false, null,
                    _panelFindProblem is null ? FrameTone.Accent : FrameTone.Warning);
                return;
            }
            case Page.Location:
                DrawPanels(frame);
                PutField(frame, _height - 2, "Location > ", FrameTone.Target, null);
                // The completion list takes the rows from `max(3, _height - 12)` to `_height - 3`,
                // just above the field. With a height of 40 that is rows 28 to 37. With a height
                // of 10 it is rows 3 to 7, because the Max keeps it from starting above row 3.
                DrawCompletion(frame, Math.Max(3, _height - 12), _height - 3);
                // The list of accepted location forms is added only to the first candidate, and
                // only when the terminal is at least 140 columns wide. Narrower terminals get the
                // plain hints.
                frame.Put(_height - 1, 0, TerminalText.PadCell(FitKeys(_width, new[]
                {
                    "Enter Open   Tab Complete   Up/Down History   Ctrl+U Clear   Esc Back"
                        + (_width >= 140 ? "   Local path, reg: or sftp://, sftp+agent://, ftpes://, ftps://, ftp://" : ""),
                    "Enter Open  Tab Complete  Up/Down History  Ctrl+U Clear  Esc Back",
                    "Enter Open  Tab Complete  Up/Down History  Esc Back",
                }), _width), false, null, FrameTone.Accent);
                return;
            case Page.Sort:
                DrawSort(frame);
                return;
            case Page.CreateItem:
                DrawCreateItem(frame);
                return;
            case Page.MtpCreateReview:
                DrawMtpCreateReview(frame);
                return;
            case Page.MtpUploadReview:
                DrawMtpUploadReview(frame);
                return;
            case Page.MtpRenameReview:
                DrawMtpRenameReview(frame);
                return;
            case Page.MtpDeleteReview:
                DrawMtpDeleteReview(frame);
                return;
            // This page is drawn in place while the marked selection is captured. It shows the
            // frozen mark count through UiCount, and `_deleteCapture` decides whether the text
            // names a deletion or a copy review. The key line offers only Esc, because Start and
            // Queue cannot be used until the capture is done.
            case Page.Capturing:
                frame.Put(0, 0, "=^.^=  Preparing marked selection", true, null, FrameTone.Accent);
                frame.Put(2, 0, "Frozen marks " + UiCount(_captureCount) + "; ordering roots off the terminal loop.",
                    false, null, FrameTone.Default);
                frame.Put(4, 0, (_deleteCapture ? "Deletion" : "Copy") + " review opens when the captured listing revision is ready.",
                    false, null, FrameTone.Target);
                frame.Put(_height - 1, 0, "Start and Queue unavailable   Esc Cancel", false, null, FrameTone.Warning);
                return;
            case Page.Review:
                DrawReview(frame);
                return;
            case Page.DeleteReview:
                DrawDeleteReview(frame);
                return;
            case Page.UndoReview:
                DrawUndoReview(frame);
                return;
            case Page.KeyCapture:
                DrawKeyCapture(frame);
                return;
            case Page.ThemePicker:
                DrawThemePicker(frame);
                return;
            case Page.Operations:
                DrawOperations(frame);
                return;
            case Page.OperationDetail:
                DrawOperationDetail(frame);
                return;
            case Page.Decision:
                DrawDecision(frame);
                return;
            case Page.Interrupted:
                DrawInterrupted(frame);
                return;
            case Page.CleanupConfirm:
                DrawCleanupConfirm(frame);
                return;
            case Page.ArchiveRecovery:
                DrawArchiveRecovery(frame);
                return;
            case Page.Viewer:
                DrawViewer(frame);
                return;
            case Page.RecoveryEvidence:
                DrawRecoveryEvidence(frame);
                return;
            case Page.RecoverySearch:
                DrawRecoverySearch(frame);
                return;
            case Page.DeviceScanReview:
                DrawDeviceScanReview(frame);
                return;
            // The prompt uses hex wording only when a viewer exists and its Hex flag is true. A
            // null `_viewer` falls back to text search.
            case Page.ViewerSearch:
            {
                DrawViewer(frame);
                PutField(frame, _height - 2,
                    ((_viewer?.Hex ?? false) ? "Find hex" : "Find text") + (_viewerPromptBackward ? " backward > " : " > "),
                    FrameTone.Target, null);
                // `_viewerPromptBackward` flips both the search direction and the meaning of n and
                // N. In a backward search, n moves to the previous hit and N to the next, so n
                // always continues in the chosen direction.
                var direction = _viewerPromptBackward ? "backward" : "forward";
                var hitKeys = _viewerPromptBackward ? "n previous  N next" : "n next  N previous";
                frame.Put(_height - 1, 0, TerminalText.PadCell(FitKeys(_width, new[]
                {
                    $"Enter Find {direction} from the top line, then {hitKeys}   Ctrl+U Clear   Esc Back",
                    $"Enter Find {direction}, then {hitKeys}   Esc Back",
                    "Enter Find  n/N Hits  Esc",
                }), _width), false, null, FrameTone.Accent);
                return;
            }
            // In hex mode the prompt asks only for a byte offset. In text mode it also names a
            // line number, `@byte` and `0xhex` as accepted forms.
            case Page.ViewerGoTo:
                DrawViewer(frame);
                PutField(frame, _height - 2,
                    (_viewer?.Hex ?? false) ? "Go to byte > " : "Go to line / @byte / 0xhex > ",
                    FrameTone.Target, null);
                frame.Put(_height - 1, 0, TerminalText.PadCell("Enter Go   Ctrl+U Clear   Esc Back", _width),
                    false, null, FrameTone.Accent);
                return;
            // All of these hex editor pages are drawn by one routine, DrawHexEditor, which
            // receives only the frame and not the page.
            case Page.HexEdit:
            case Page.HexValue:
            case Page.HexValueReview:
            case Page.HexGoTo:
            case Page.HexSaveReview:
            case Page.HexSaveAs:
            case Page.HexSaveAsReview:
            case Page.HexSaving:
            case Page.HexInterrupted:
            case Page.HexExitReview:
                DrawHexEditor(frame);
                return;
            // The list, detail and applying states of hex recovery share one drawing routine.
            case Page.HexRecoveryList:
            case Page.HexRecoveryDetail:
            case Page.HexRecoveryApplying:
                DrawHexRecovery(frame);
                return;
            case Page.Help:
                DrawHelp(frame);
                return;
            case Page.SearchForm:
                DrawSearchForm(frame);
                return;
            case Page.SearchResults:
                DrawSearchResults(frame);
                return;
            case Page.WorkingSets:
                DrawWorkingSets(frame);
                return;
            case Page.ArchiveOpening:
                DrawArchiveOpening(frame);
                return;
            case Page.ArchivePassword:
                DrawArchivePassword(frame);
                return;
            case Page.ArchiveEdit:
                DrawArchiveEdit(frame);
                return;
            case Page.ArchiveFolder:
                DrawArchiveFolder(frame);
                return;
            case Page.ArchiveDelete:
                DrawArchiveDelete(frame);
                return;
            case Page.ArchiveAdd:
                DrawArchiveAdd(frame);
                return;
            case Page.RemotePrompt:
                DrawRemotePrompt(frame);
                return;
            case Page.RemoteMutationReview:
                DrawRemoteMutation(frame);
                return;
            case Page.RemoteTransferReview:
                DrawRemoteTransfer(frame);
                return;
            case Page.RemoteEdit:
                DrawRemoteEdit(frame);
                return;
            case Page.RetainedEdits:
                DrawRetainedEdits(frame);
                return;
            case Page.FullNames:
                DrawFullNames(frame);
                return;
            case Page.Checksums:
                DrawChecksums(frame);
                return;
            case Page.CompareForm:
                DrawCompareForm(frame);
                return;
            case Page.Comparing:
                DrawComparing(frame);
                return;
            case Page.FileDiff:
                DrawFileDiff(frame);
                return;
            case Page.BulkRename:
                DrawBulkRename(frame);
                return;
            case Page.ExtractReview:
                DrawExtractReview(frame);
                return;
            case Page.PackReview:
                DrawPackReview(frame);
                return;
            case Page.LinkReview:
                DrawLinkReview(frame);
                return;
            case Page.SyncReview:
                DrawSyncReview(frame);
                return;
            case Page.DiskUsage:
                DrawDiskUsage(frame);
                return;
            // The path entry, review and running states of the disk usage export all share
            // DrawDiskUsageExport.
            case Page.DiskUsageExportPath:
            case Page.DiskUsageExportReview:
            case Page.DiskUsageExporting:
                DrawDiskUsageExport(frame);
                return;
            // The title is on row 0 and the reasons start at row 2. Row 1 is used only for the
            // exit-when-idle notice, and is left blank otherwise.
            case Page.Quit:
            {
                frame.Put(0, 0, "Quit LanteZo", true, null, FrameTone.Accent);
                var row = 2;
                if (_exitWhenIdle)
                {
                    frame.Put(1, 0, FitKeys(_width, new[]
                    {
                        "LanteZo quits once this work is done. Enter keeps it open.",
                        "Quits once this work is done; Enter keeps it open.",
                    }), false, _width, FrameTone.Warning);
                }
                // Each reason from QuitReasons is word-wrapped to `_width - 1`. Reasons flagged as
                // a problem are drawn with the Warning tone. Lines that would reach row `_height -
                // 2` or below are dropped without a mark, so the last two rows stay free.
                foreach (var (reason, problem) in QuitReasons(CurrentWork()))
                {
                    foreach (var line in TerminalText.WordWrap(reason, _width - 1))
                    {
                        if (row < _height - 2)
                        {
                            frame.Put(row++, 0, line, false, _width, problem ? FrameTone.Warning : FrameTone.Default);
                        }
                    }
                }
                // Unfinished jobs fill the rows left after the reasons, one job per row, indented
                // two columns. Take is given `max(0, _height - 2 - row)`, so with a height of 24
                // and reasons ending at row 6, at most 16 jobs are shown, on rows 6 to 21.
                foreach (var job in _jobs.Jobs.Where(job => !job.State.IsFinished()).Take(Math.Max(0, _height - 2 - row)))
                {
                    frame.Put(row++, 2, $"{job.ShortId}  {job.State.Describe()}  {TerminalText.Evidence(job.Title)}",
                        false, _width - 2, FrameTone.Default);
                }
                // The W key is offered only while exit-when-idle is off. Once it is on, Enter is
                // described as the way to keep the program open.
                frame.Put(_height - 1, 0, _exitWhenIdle
                    ? FitKeys(_width, new[]
                    {
                        "Enter Stay open    C Cancel jobs and drain    F12 Operations    Esc Back",
                        "Enter Stay open  C Cancel/drain  F12 Ops  Esc Back",
                    })
                    : FitKeys(_width, new[]
                    {
                        "Enter Stay    W Exit when idle    C Cancel jobs and drain    F12 Operations    Esc Stay",
                        "Enter Stay  W Exit idle  C Cancel/drain  F12 Ops  Esc Stay",
                    }), false, null, FrameTone.Default);
                return;
            }
            // A page not listed here leaves the frame as it is.
            default:
                return;
        }
    }

    /// <summary>The key line of a prompt that takes a mask. Its field covers the status row, so why a mask was refused replaces the hints.</summary>
    private void PutMaskPromptKeys(TerminalFrame frame, string[] hints, FrameTone tone)
    {
        // A non-empty `_status` means a mask was refused, and StatusShown is what gets shown.
        // Because the field covers the status row, that text goes on the key line in the Warning
        // tone, with and without the Esc hint as the two candidates. Otherwise the caller's hints
        // are shown in the caller's tone.
        var refused = _status.Length > 0 ? StatusShown : null;
        frame.Put(_height - 1, 0, TerminalText.PadCell(FitKeys(_width, refused is not null ? new[] { refused + "   Esc Cancel", refused } : hints), _width),
            false, null, refused is null ? tone : FrameTone.Warning);
    }
}

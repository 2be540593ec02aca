/*
 * Routes keyboard, paste and mouse input to the session page that is in front, which is
 * VisiblePage for keys and _page for most of the paste path. OnKeyCore tries a fixed series of
 * checks, and the first one that handles a key returns: overlays that own the keyboard, vi-style
 * keys, the window-size limit, remote prompts, then global chords, and finally DispatchPageKey,
 * which maps each Page to its own handler. OnPaste and OnMouse raise _keyDepth around their core
 * calls and always call FlushDeferredRefreshes in finally, even when the core throws. Most paths
 * finish by raising Changed so listeners can redraw.
 */
using System.Collections.Immutable;
using LanteZo.Core.Commands;
using LanteZo.Core.Resources;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Earlier checks hide later ones, so the order is part of the behaviour. For example, Ctrl+Q
    /// on a remote prompt is handled in the prompt branch and never reaches the general Ctrl+Q
    /// branch below it.
    /// </summary>
    private void OnKeyCore(KeyChord key, string text)
    {
        if (_disposed) return;   // the end-time safety net runs before the UI window or terminal state is gone.
        // A pending open-when-listed request does not outlive the next key.
        _openWhenListed = null;
        // Stays 1 unless TakeViKey sets a count. The count is only used by the dispatch loop at
        // the end, so global chords never repeat.
        var repeats = 1;
        if (VisiblePage is Page.KeyCapture or Page.ThemePicker)
        {
            // A letter there is a trigger, a theme choice, Escape a cancel: nothing else reaches anything while an overlay has the keyboard.
            if (CanAccept || key == new KeyChord("Escape") || key == new KeyChord("F10") || key == new KeyChord("Q", KeyMods.Ctrl))
            {
                // When the window cannot accept input, only Escape, F10 and Ctrl+Q reach these
                // handlers. The theme picker's handler is not given the typed text.
                if (VisiblePage == Page.KeyCapture) KeyCaptureKey(key, text);
                else ThemePickerKey(key);
            }

            // Raised even when the key was ignored, and the method returns, so no key reaches the
            // later checks while either overlay is in front.
            Changed?.Invoke();
            return;
        }
        // Runs while vi keys are on, or while _moves still holds something. That holds even when
        // vi keys are off.
        if (_viKeys || _moves.Any)
        {
            // TakeViKey can rewrite key and text by reference and set the count. It returns true
            // only when it used the key itself, and then nothing else sees the key.
            if (TakeViKey(ref key, ref text, out repeats)) { Changed?.Invoke(); return; }
        }
        // An unmodified capital letter on a selection page is read as its lowercase key.
        if (key.Mods == KeyMods.Shift && key.Key.Length == 1 && char.IsAsciiLetterUpper(key.Key[0]) && LettersIgnoreCase(VisiblePage))
            key = new KeyChord(key.Key, KeyMods.None);
        // Compact, the panels are one page, so the arrow keys keep working there.
        var compactPanels = Compact && CompactPage(VisiblePage) && (VisiblePage != Page.Panels || CompactPanelKey(key, text));
        // A window too small to accept input lets only Escape, F10 and Ctrl+Q through (see CanAccept).
        if (!CanAccept && !compactPanels && key != new KeyChord("Escape") && key != new KeyChord("F10") && key != new KeyChord("Q", KeyMods.Ctrl))
        {
            // Reached only for keys the small window blocks. On the compact panels, keys that
            // CompactPanelKey accepts never get here, because compactPanels exempts them.
            if (Compact && VisiblePage == Page.Panels)
                _status = HostText("That key needs at least 60 x 18; here the arrows, Enter, Backspace, Tab and F3 act, and F1 or ? opens Help.");
            else
            {
                // Remembered for the retry press.
                if (!IsOverlay(VisiblePage) && IsSubmittingKey(VisiblePage, key)) _entries[^1].SubmitDuringWait = true;
                // Set for every blocked key off the compact panels, overlays included.
                // SubmitDuringWait is set only on the top entry, and only when the page is not an
                // overlay and the key would submit it.
                _sizeBlockedApproval = true;
            }

            Changed?.Invoke();
            return;
        }
        // Remote prompts take their own keys. F10 quits from here, and so does a confirmed Ctrl+Q; plain Q goes to
        // the prompt's text field, so q in a reply is a character.
        if (VisiblePage == Page.RemotePrompt)
        {
            // && binds tighter than ||, so F10 quits at once and Ctrl+Q quits only when
            // CtrlQConfirmed returns true. An unconfirmed Ctrl+Q fails both tests and is swallowed
            // rather than typed. The prompt is finished with null before the quit page opens.
            if (key == new KeyChord("F10") || key == new KeyChord("Q", KeyMods.Ctrl) && CtrlQConfirmed()) { FinishRemoteQuestion(null); OpenQuit(); }
            else if (key != new KeyChord("Q", KeyMods.Ctrl)) RemotePromptKey(key, text);
            Changed?.Invoke();
            return;
        }
        // Ctrl+Q is the everyday quit at whatever layer is open, with the panels included: it asks first (a second press is the
        // answer). F10 is immediate. Z on the panels or the operations overlay suspends, where the shell supports it.
        if (VisiblePage is Page.Panels or Page.Operations && key == new KeyChord("Z", KeyMods.None))
        {
            // Raises SuspendRequested only when job control allows it. Otherwise the status
            // explains why, and which message is shown depends only on whether the system is
            // Windows.
            if (UnixTerminalJobControl.CanSuspend()) SuspendRequested?.Invoke();
            else _status = OperatingSystem.IsWindows()
                ? "Suspend is a Unix job-control feature; it is not available on Windows."
                : "Suspend needs a shell with job control; Ctrl+O opens a shell instead.";
            Changed?.Invoke();
            return;
        }
        if (key == new KeyChord("Q", KeyMods.Ctrl))
        {
            // An unconfirmed press only raises Changed. Nothing else happens here, and the key
            // goes no further.
            if (CtrlQConfirmed()) OpenQuit();
            else Changed?.Invoke();
            return;
        }
        // Returns without raising Changed here.
        if (key == new KeyChord("F10")) { OpenQuit(); return; }
        if (key == new KeyChord("R", KeyMods.Ctrl))
        {
            // The repaint arrives whatever page holds the keyboard; on the panels the active folder is re-read too.
            RepaintRequested?.Invoke();
            if (VisiblePage == Page.Panels)
            {
                // The location is read before Active.Refresh, and AwaitServer is called with it
                // first. A panel without a location skips that call but is still re-read.
                if (Active.Location is { } observed) AwaitServer(observed, ListingRuns(Active));
                Active.Refresh();
                _status = "Repainted the screen and reread the active folder.";
            }
            Changed?.Invoke();
            return;
        }
        // Help opens from its binding, or from ? where the page does not take it as text.
        if (_keymap.Resolve(key, CommandContext.Global) == "app.help" || text == "?" && key.Mods is KeyMods.None or KeyMods.Shift && QuestionMarkOpensHelp(VisiblePage))
        {
            // The archive pages keep the keyboard until they are finished or left.
            if (VisiblePage is Page.ArchiveRecovery or Page.ArchivePassword or Page.ArchiveOpening || _archiveRecoveryBusy)
            {
                // Each refusal goes to the message line its own page shows: the password problem,
                // the recovery message, or the general status for the opening page.
                if (VisiblePage == Page.ArchivePassword) _archiveSecretProblem = "Enter to unlock, or Esc to leave this archive.";
                else if (VisiblePage == Page.ArchiveRecovery || _archiveRecoveryBusy) _archiveRecoveryMessage = "Finish or leave the archive recovery review before opening Help.";
                else _status = "Finish or cancel opening this archive before opening Help.";
                Changed?.Invoke();
                return;
            }
            // Help toggles, so the help key pressed on Help closes it.
            if (VisiblePage == Page.Help) CloseHelp();
            else ShowHelpOverlay();
            Changed?.Invoke();
            return;
        }
        // The operations overlay: F12, Ctrl+J or Ctrl+Enter.
        if ((key == new KeyChord("F12") || key == new KeyChord("J", KeyMods.Ctrl) || key == new KeyChord("Enter", KeyMods.Ctrl)) && OperationsOverlayAllowed())
        {
            // When OperationsOverlayAllowed refuses, the chord falls through to the checks below.
            // So Ctrl+J on the editors reaches the next branch, and F12 reaches the page's own
            // dispatch.
            OpenOperations();
            Changed?.Invoke();
            return;
        }
        // In the archive and remote editors, Ctrl+J and Ctrl+Enter are the page's own F12.
        if ((key == new KeyChord("J", KeyMods.Ctrl) || key == new KeyChord("Enter", KeyMods.Ctrl))
            && VisiblePage is Page.ArchiveEdit or Page.RemoteEdit)
        {
            // Reached because OperationsOverlayAllowed returns false for these two pages. The
            // chord is turned into F12 with no text.
            var f12 = new KeyChord("F12");
            NoteReadiness();
            // Same guard order as the final dispatch: NoteReadiness first, then dispatch only when
            // GuardSubmittingKey returns false.
            if (!GuardSubmittingKey(f12)) DispatchPageKey(f12, null);
            Changed?.Invoke();
            return;
        }
        // Ctrl+G opens the page's own actions list.
        if (key == new KeyChord("G", KeyMods.Ctrl) && !IsOverlay(VisiblePage) && PageActions(VisiblePage) is { } pageActions)
        {
            // Overlays are excluded, and so are pages whose PageActions is null. On those pages
            // Ctrl+G falls through to the page's own handler.
            OpenPageActions(pageActions);
            Changed?.Invoke();
            return;
        }
        NoteReadiness();
        if (!GuardSubmittingKey(key))
        {
            // A count repeats the key only while the same page entry stays in front.
            var entry = _entries[^1];
            var entryPage = entry.Page;
            DispatchPageKey(key, text);
            // Example with a count of 3: the first dispatch runs above, then done = 1 and done = 2
            // dispatch twice more. This happens only while the top entry is the same object with
            // the same Page. If the first key opens or closes a page, the rest of the count is
            // dropped.
            for (var done = 1; done < repeats && ReferenceEquals(_entries[^1], entry) && entry.Page == entryPage; done++)
                DispatchPageKey(key, text);
        }
        Changed?.Invoke();
    }

    // Whether a page's letter choice ignores Shift: selection pages where every bare key is one of LanteZo's
    // and none is text (the filters and dialogs, whose letters are always text, keep meaning lowercase only).
    private bool LettersIgnoreCase(Page page) => page switch
    {
        // The panels, the inspection pages, the overlays, and Decision once it no longer asks.
        Page.Panels or Page.Properties or Page.PermissionInspect or Page.PosixAclInspect or Page.DarwinAclInspect or Page.Operations or Page.OperationDetail
            or Page.Interrupted or Page.Quit or Page.DiskUsage or Page.Hotlist
            or Page.Help or Page.Sort or Page.WorkingSets or Page.HiddenData or Page.SyncReview or Page.SearchResults => true,
        Page.Decision => !_decisionAsking,
        Page.HexRecoveryList or Page.DiskUsageExportReview => true,
        Page.HexRecoveryDetail => _hexRecovery is { Word: null },
        Page.HexInterrupted => _hex is { RecoveryWord: null },
        _ => SubmitsWithLetter(page),
    };

    /// <summary>
    /// Pages with no case, and the three overlay pages, do nothing. Handlers that take text get it
    /// as passed, and that text is null for the F12 redirect.
    /// </summary>
    private void DispatchPageKey(KeyChord key, string? text = null)
    {
        switch (VisiblePage)
        {
            case Page.Panels: PanelKey(key, text); break;
            case Page.Properties: PropertiesKey(key); break;
            case Page.HiddenData: HiddenDataKey(key); break;
            case Page.PermissionInspect: WindowsPermissionInspectKey(key); break;
            case Page.PermissionGrantForm: WindowsGrantFormKey(key, text); break;
            case Page.PermissionGrantReview: WindowsGrantReviewKey(key); break;
            case Page.PosixAclInspect: LinuxAclInspectKey(key); break;
            case Page.DarwinAclInspect: DarwinAclInspectKey(key); break;
            case Page.PosixAclGrantForm: LinuxAclGrantFormKey(key, text); break;
            case Page.PosixAclGrantReview: LinuxAclGrantReviewKey(key); break;
            case Page.PermissionModeEdit: PermissionModeEditKey(key, text); break;
            case Page.PermissionModeReview: PermissionModeReviewKey(key); break;
            case Page.RegistryEvidence: RegistryEvidenceKey(key); break;
            case Page.RegistryCreateForm: RegistryCreateFormKey(key, text); break;
            case Page.RegistryCreateReview: RegistryCreateReviewKey(key); break;
            case Page.RegistryDeleteValueReview: RegistryDeleteValueKey(key, text); break;
            case Page.RegistryDeleteKeyReview: RegistryDeleteKeyKey(key, text); break;
            case Page.RegistryNewValueName: RegistryNewValueNameKey(key, text); break;
            case Page.RegistryNewValueData: RegistryNewValueDataKey(key, text); break;
            case Page.RegistryNewValueReview: RegistryNewValueReviewKey(key); break;
            case Page.RegistryEditValueData: RegistryEditValueDataKey(key, text); break;
            case Page.RegistryEditValueReview: RegistryEditValueReviewKey(key); break;
            case Page.RegistryRenameValueName: RegistryRenameValueNameKey(key, text); break;
            case Page.RegistryRenameValueReview: RegistryRenameValueReviewKey(key); break;
            case Page.RegistryRenameKeyName: RegistryRenameKeyNameKey(key, text); break;
            case Page.RegistryRenameKeyReview: RegistryRenameKeyReviewKey(key); break;
            case Page.RegistryCopyValueReview: RegistryCopyValueReviewKey(key); break;
            case Page.RegistryCopyKeyReview: RegistryCopyKeyReviewKey(key); break;
            case Page.Actions: ActionsKey(key, text); break;
            case Page.Hotlist: HotlistKey(key); break;
            case Page.Filter: FilterKey(key, text); break;
            case Page.MarkMask: MarkMaskKey(key, text); break;
            case Page.PanelFind: PanelFindKey(key, text); break;
            case Page.Location: LocationKey(key, text); break;
            case Page.Sort: SortKey(key); break;
            case Page.CreateItem: CreateItemKey(key, text); break;
            case Page.MtpCreateReview: MtpCreateReviewKey(key, text); break;
            case Page.MtpUploadReview: MtpUploadReviewKey(key); break;
            case Page.MtpRenameReview: MtpRenameReviewKey(key, text); break;
            case Page.MtpDeleteReview: MtpDeleteReviewKey(key, text); break;
            // Escape is the only key the capturing page answers. Every other key is dropped.
            case Page.Capturing:
                if (key == new KeyChord("Escape")) CancelCapture();
                break;
            case Page.Review: ReviewKey(key, text); break;
            case Page.Operations: OperationsKey(key); break;
            case Page.OperationDetail: OperationDetailKey(key); break;
            case Page.Decision: DecisionKey(key, text); break;
            case Page.Interrupted: InterruptedKey(key); break;
            case Page.CleanupConfirm: CleanupConfirmKey(key, text); break;
            case Page.ArchiveRecovery: ArchiveRecoveryKey(key, text); break;
            case Page.Viewer: ViewerKey(key, text); break;
            case Page.ViewerSearch: ViewerSearchKey(key, text); break;
            case Page.ViewerGoTo: ViewerGoToKey(key, text); break;
            case Page.RecoveryEvidence: RecoveryEvidenceKey(key); break;
            case Page.RecoverySearch: RecoverySearchKey(key); break;
            case Page.DeviceScanReview: DeviceScanReviewKey(key); break;
            // Ten hex pages share one handler.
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
                HexKey(key, text); break;
            // The three recovery pages share one handler, as the three export pages below do.
            case Page.HexRecoveryList:
            case Page.HexRecoveryDetail:
            case Page.HexRecoveryApplying:
                HexRecoveryKey(key, text); break;
            case Page.Help: HelpKey(key, text); break;
            case Page.Quit: QuitKey(key); break;
            case Page.DeleteReview: DeleteReviewKey(key, text); break;
            case Page.UndoReview: UndoReviewKey(key); break;
            case Page.SearchForm: SearchFormKey(key, text); break;
            case Page.SearchResults: SearchResultsKey(key); break;
            case Page.WorkingSets: WorkingSetsKey(key, text); break;
            case Page.Checksums: ChecksumsKey(key, text); break;
            case Page.CompareForm: CompareFormKey(key, text); break;
            case Page.Comparing: ComparingKey(key); break;
            case Page.FileDiff: FileDiffKey(key); break;
            case Page.BulkRename: BulkRenameKey(key, text); break;
            case Page.ExtractReview: ExtractReviewKey(key); break;
            case Page.PackReview: PackReviewKey(key, text); break;
            case Page.LinkReview: LinkReviewKey(key, text); break;
            case Page.SyncReview: SyncReviewKey(key, text); break;
            case Page.DiskUsage: DiskUsageKey(key); break;
            case Page.DiskUsageExportPath:
            case Page.DiskUsageExportReview:
            case Page.DiskUsageExporting:
                DiskUsageExportKey(key, text); break;
            case Page.ArchiveOpening: ArchiveOpeningKey(key); break;
            case Page.ArchivePassword: ArchivePasswordKey(key, text); break;
            case Page.ArchiveEdit: ArchiveEditKey(key, text); break;
            case Page.ArchiveFolder: ArchiveFolderKey(key, text); break;
            case Page.ArchiveDelete: ArchiveDeleteKey(key, text); break;
            case Page.ArchiveAdd: ArchiveAddKey(key, text); break;
            case Page.RemoteMutationReview: RemoteMutationKey(key, text); break;
            case Page.RemoteTransferReview: RemoteTransferKey(key, text); break;
            case Page.RemoteEdit: RemoteEditKey(key, text); break;
            case Page.RetainedEdits: RetainedEditsKey(key); break;
            case Page.FullNames: FullNamesKey(key); break;
            // These pages take their keys before the page dispatch.
            case Page.KeyCapture:
            case Page.RemotePrompt:
            case Page.ThemePicker:
                break;
        }
    }

    // Whether the operations overlay may open over the page in front; the archive pages say why not.
    private bool OperationsOverlayAllowed()
    {
        // Refuses Operations itself, the two editors, an archive add that is already submitting,
        // and hex saving or recovery applying, all without a message. Only the three archive pages
        // set a status.
        switch (VisiblePage)
        {
            case Page.Operations: case Page.ArchiveEdit: case Page.RemoteEdit: return false;
            // The when clause limits this refusal to the submitting stage. ArchiveAdd at any other
            // stage reaches the final check.
            case Page.ArchiveAdd when _archiveAdd is { Stage: ArchiveAddStage.Submitting }: return false;
            case Page.HexSaving or Page.HexRecoveryApplying: return false;
            case Page.ArchiveRecovery or Page.ArchiveOpening or Page.ArchivePassword:
                _status = "Finish or leave this archive page before opening Operations.";
                return false;
        }

        // A busy archive recovery refuses the overlay from any page, without a message.
        return !_archiveRecoveryBusy;
    }

    // Clears a "checking" status once its check is done, unless something else has replaced it since.
    private void DroppedFromStatus(int generation, string checking)
    {
        // Does nothing unless this check is the one that set the status and the status still shows
        // that same text. A status replaced in the meantime is left alone.
        if (_checkingShownBy != generation || _status != checking) return;
        // When this generation is the current path check, the status is replaced with evidence
        // from DroppedWords instead of being cleared.
        if (generation == _pathCheck)
        {
            StatusEvidence(TerminalText.Evidence(DroppedWords()));
            return;
        }
        _status = "";
    }

    /// <summary>
    /// Reads the location of one of the _panels by index, and may be null.
    /// </summary>
    internal Location? PanelLocationForTests(int side) => _panels[side].Location;

    /// <summary>
    /// Like the mouse path, this counts input in _inputSerial except while a remote prompt is in
    /// front. It also drops _movePending before the paste is handled.
    /// </summary>
    internal void OnPaste(string value)
    {
        NoteReadiness();
        if (VisiblePage != Page.RemotePrompt) _inputSerial++;
        _movePending = null;
        _keyDepth++;
        try { OnPasteCore(value); }
        finally
        {
            _keyDepth--;
            FlushDeferredRefreshes();
        }
    }

    private void OnPasteCore(string value)
    {
        // A window that is too small still lets key capture record a paste. Every other page
        // ignores it, without raising Changed.
        if (!CanAccept && VisiblePage != Page.KeyCapture) return;
        if (VisiblePage == Page.KeyCapture)
        {
            RecordCapturedPaste(value);
            Changed?.Invoke();
            return;
        }
        if (VisiblePage == Page.RemotePrompt)
        {
            PasteRemotePrompt(value);
            return;
        }
        // A covered page ignores the paste silently, with no Changed.
        if (Covered) return;
        // From here the checks use _page, not VisiblePage. On these hex fields a refused paste
        // sets _hex.Message only when _hex exists; otherwise the problem is dropped.
        if (_page is Page.HexValue or Page.HexGoTo or Page.HexSaveAs)
        {
            var hexProblem = _field.PasteLine(value);
            if (hexProblem is not null && _hex is not null) _hex.Message = hexProblem;
            Changed?.Invoke();
            return;
        }
        // These pages handle the paste themselves. RemoteEdit returns without raising Changed
        // here.
        switch (_page)
        {
            case Page.BulkRename: BulkRenamePaste(value); Changed?.Invoke(); return;
            case Page.Checksums: ChecksumsPaste(value); Changed?.Invoke(); return;
            case Page.SearchForm: SearchPaste(value); Changed?.Invoke(); return;
            case Page.WorkingSets: WorkingSetsPaste(value); Changed?.Invoke(); return;
            case Page.ArchivePassword: PasteArchivePassword(value); Changed?.Invoke(); return;
            case Page.ArchiveEdit: PasteArchiveEdit(value); Changed?.Invoke(); return;
            case Page.ArchiveFolder: PasteArchiveFolder(value); Changed?.Invoke(); return;
            case Page.ArchiveDelete: PasteArchiveDelete(value); Changed?.Invoke(); return;
            case Page.ArchiveAdd: PasteArchiveAdd(value); Changed?.Invoke(); return;
            case Page.RemoteEdit: PasteRemoteEdit(value); return;
        }
        // Pages whose field is not open for input right now ignore the paste.
        if (_page == Page.PackReview && _pack?.Details == true) return;
        // Each of these returns without Changed while the page's field is not open for input,
        // which means busy or missing the snapshot it edits.
        if (_page == Page.PermissionModeEdit && (_permissionBusy || _permissionReview is not { Refusal: null })) return;
        if (_page == Page.PermissionGrantForm && _windowsGrantBusy) return;
        if (_page == Page.PosixAclGrantForm && _linuxAclBusy) return;
        if (_page == Page.RegistryDeleteValueReview && _registryDeleteBusy) return;
        if (_page == Page.RegistryDeleteKeyReview && (_registryDeleteKeyBusy || _registryDeleteKeyEvidence is null)) return;
        if (_page == Page.RegistryEditValueData && (_registryEditBusy || _registryEditPrevious is null)) return;
        if (_page == Page.RegistryRenameValueName && (_registryRenameBusy || _registryRenameSnapshot is null)) return;
        if (_page == Page.RegistryRenameKeyName && (_registryKeyRenameBusy || _registryKeyRenameEvidence is null)) return;
        // Reached only after every page-specific handler above has declined the paste.
        if (_page == Page.Panels)
        {
            // Pasted text is not typed on the panels; the status points to the two ways LanteZo
            // takes pasted content there.
            _status = "Pasted text does nothing on the panels: B pastes LanteZo's file buffer; Ctrl+L takes a path.";
            Changed?.Invoke();
            return;
        }
        // Pages that are not editing drop the paste silently.
        if (!IsEditing) return;
        // Kept so that a paste that leaves the text unchanged triggers no refresh.
        var before = _field.Text;
        // PasteLine returns a problem string or null. A problem is routed to the message the page
        // shows, and any page not listed falls back to _status.
        var problem = _field.PasteLine(value);
        if (problem is not null)
        {
            // The paste was refused: the page's own problem line says why.
            if (_page == Page.CreateItem) _createProblem = problem;
            else if (_page == Page.MtpCreateReview) _mtpCreateProblem = problem;
            else if (_page == Page.MtpRenameReview && _mtpRename is not null) _mtpRename.Problem = problem;
            else if (_page == Page.MtpDeleteReview && _mtpDelete is not null) _mtpDelete.Problem = problem;
            else if (_page == Page.PermissionModeEdit) _permissionProblem = problem;
            else if (_page == Page.SyncReview && _sync is not null) _sync.Problem = problem;
            else if (_page == Page.PermissionGrantForm) _windowsGrantProblem = problem;
            else if (_page == Page.PosixAclGrantForm) _linuxAclProblem = problem;
            else if (_page == Page.RegistryCreateForm) _registryCreateProblem = problem;
            else if (_page == Page.RegistryDeleteValueReview) _registryDeleteProblem = problem;
            else if (_page == Page.RegistryDeleteKeyReview) _registryDeleteKeyProblem = problem;
            else if (_page is Page.RegistryNewValueName or Page.RegistryNewValueData) _registryNewProblem = problem;
            else if (_page == Page.RegistryEditValueData) _registryEditProblem = problem;
            else if (_page == Page.RegistryRenameValueName) _registryRenameProblem = problem;
            else if (_page == Page.RegistryRenameKeyName) _registryKeyRenameProblem = problem;
            else _status = problem;
        }
        else if (_field.Text != before)
        {
            // The text changed: refresh what depends on it and clear the stale problem line.
            if (_page == Page.Review) { _suggested = false; Prepare(); }
            // After a change the page's dependent state is updated. For example, Review stops
            // suggesting and calls Prepare again, PanelFind jumps to the typed text, and every
            // listed page clears its problem line.
            if (_page == Page.PanelFind) JumpToTyped();
            if (_page == Page.RemoteMutationReview) _remoteMutationProblem = null;
            if (_page == Page.PackReview) ProbePack();
            if (_page == Page.LinkReview && _link is { } link) RecomputeLinkPreview(link, true);
            if (_page == Page.CreateItem) _createProblem = null;
            if (_page == Page.MtpCreateReview) _mtpCreateProblem = null;
            if (_page == Page.MtpRenameReview && _mtpRename is not null) _mtpRename.Problem = null;
            if (_page == Page.MtpDeleteReview && _mtpDelete is not null) _mtpDelete.Problem = null;
            if (_page == Page.PermissionModeEdit) _permissionProblem = null;
            if (_page == Page.SyncReview && _sync is not null) _sync.Problem = null;
            if (_page == Page.PermissionGrantForm) _windowsGrantProblem = null;
            if (_page == Page.PosixAclGrantForm) _linuxAclProblem = null;
            if (_page == Page.RegistryCreateForm) _registryCreateProblem = null;
            if (_page == Page.RegistryDeleteValueReview) _registryDeleteProblem = null;
            if (_page == Page.RegistryDeleteKeyReview) _registryDeleteKeyProblem = null;
            if (_page is Page.RegistryNewValueName or Page.RegistryNewValueData) _registryNewProblem = null;
            if (_page == Page.RegistryEditValueData) _registryEditProblem = null;
            if (_page == Page.RegistryRenameValueName) _registryRenameProblem = null;
            if (_page == Page.RegistryRenameKeyName) _registryKeyRenameProblem = null;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns whatever OnMouseCore returns. _pendingRemoteWait is cleared before the core runs,
    /// and in finally BindRemoteWait runs before FlushDeferredRefreshes.
    /// </summary>
    internal bool OnMouse(int x, int y, TerminalMouseAction action)
    {
        if (VisiblePage != Page.RemotePrompt) _inputSerial++;
        _pendingRemoteWait = null;
        _movePending = null;
        _keyDepth++;
        try { return OnMouseCore(x, y, action); }
        finally
        {
            _keyDepth--;
            BindRemoteWait();
            FlushDeferredRefreshes();
        }
    }
}

/*
 * Drives the review screen that adds marked local roots into an archive, or replaces the payload
 * of a standalone compressed file, and opens the screen that removes archive members. Keys move
 * the add screen through its Password, Ready and Submitting stages. Drawing and key handling read
 * the same shared `_archiveAdd` screen. ArchiveAddWord decides whether a confirmation word must be
 * typed, and the review text, the key hints, the drawing and submission all derive from it.
 * Closing cancels the screen's work but releases its roots only after every tracked task ends.
 * Opening the delete screen runs twice: once to check the location, then again to capture roots
 * and start preparation.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Commands; using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Jobs;

namespace LanteZo.Terminal;

// ===== Archive-addition review =====
// A standalone compressed target takes exactly one local file and replaces its
// payload; a member add follows the chosen conflict decision.
sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Gives the word the user must type before submitting, or null when Enter alone is enough.
    /// Standalone targets always need "replace". A move with the Replace policy needs "move and
    /// replace", a move with Ask or Keep needs "move", and a plain add needs "replace" only under
    /// the Replace policy.
    /// </summary>
    static string ArchiveAddWord(ArchiveAddScreen screen) =>
        screen.Standalone ? "replace"
        : screen.MoveSources && screen.Conflicts == ArchiveAddConflictPolicy.Replace
            ? "move and replace"
        : screen.MoveSources ? "move"
        : screen.Conflicts == ArchiveAddConflictPolicy.Replace ? "replace"
        : null;

    /// <summary>
    /// Builds the review notice from the screen and its plan; `replanned` marks a review that was
    /// redone after F2 or F4.
    /// </summary>
    static string ArchiveAddReviewMessage(ArchiveAddScreen screen, ArchivePlan plan,
        bool replanned)
    {
        if (screen.Standalone)
        {
            if (plan != null) return "One local file and the complete compressed stream are reviewed. " +
                TypeWordRule("replace");
            // Without a plan, a zero count means nothing visible is marked, and any other count is
            // reported as too many files for one compressed stream.
            return screen.EffectiveCount == 0
                ? "No visible marked file. F4 can include hidden marks."
                : "A compressed stream holds exactly one file. Narrow the marks or choose TAR with Alt+F5.";
        }
        if (plan == null)
            return "No visible marked roots. F4 can include hidden marks.";
        string word = ArchiveAddWord(screen);
        // After a replan, the notice names the required word when there is one; without a word,
        // Enter alone starts the job.
        return replanned
            ? (word == null ? "Source roots reviewed again. Enter starts; F9 queues this exact selection."
                : $"Source roots reviewed again. Type {word}, then Enter starts or F9 queues this exact selection.")
            : "Local roots and the complete archive are reviewed. F2 chooses the conflict decision.";
    }

    /// <summary>
    /// The order of checks matters: Submitting-stage Operations keys, then F3 for a problem, then
    /// Escape, then the Password stage, then list scrolling, and finally the keys that need Ready.
    /// </summary>
    void ArchiveAddKey(KeyChord key, string text)
    {
        ArchiveAddScreen screen = _archiveAdd;
        if (screen == null) return;
        // While submitting, F12 or Ctrl+J only sets a flag so Operations opens once the job
        // registers, and the screen stays open.
        if (screen.Stage == ArchiveAddStage.Submitting
            && (key == new KeyChord("F12") || key == new KeyChord("J", KeyMods.Control)))
        {
            screen.OpenOperationsOnAccepted = true;
            screen.Problem = "Finishing admission; Operations opens when this job is registered.";
            return;
        }
        // F3 shows the full problem text only when there is a problem and the screen is not a
        // usable Ready screen; otherwise F3 falls through and toggles the paths view below.
        if (key == new KeyChord("F3") && !string.IsNullOrEmpty(screen.Problem) &&
            (screen.Stage != ArchiveAddStage.Ready || screen.EffectiveCount == 0))
        {
            OpenFullMessage(screen.Standalone ? "REPLACE COMPRESSED PAYLOAD"
                : screen.MoveSources ? "MOVE INTO ARCHIVE" : "ADD TO ARCHIVE",
                TerminalText.Evidence(screen.Problem));
            return;
        }
        // In the Ready stage, the first Escape leaves the paths view and a second Escape closes
        // the screen.
        if (key == new KeyChord("Escape") && screen.Details && screen.Stage == ArchiveAddStage.Ready)
        { screen.Details = false; return; }
        if (key == new KeyChord("Escape"))
        { bool submitting = screen.Stage == ArchiveAddStage.Submitting; CloseArchiveAdd();
            _status = submitting ? "Submission closed; check F12 for a registered archive job."
                : "Archive and local sources unchanged."; return; }
        // In the Password stage, every key is consumed here: Enter accepts, and all other keys
        // edit the masked secret.
        if (screen.Stage == ArchiveAddStage.Password)
        {
            if (key == new KeyChord("Enter")) { AcceptArchiveAddPassword(screen); return; }
            var outcome = _archiveAddSecret.Key(key, text);
            if (outcome == TerminalSecretField.Outcome.Changed) screen.Problem = null;
            else if (outcome == TerminalSecretField.Outcome.Refused)
                screen.Problem = "Password input must be one line of at most 1,024 characters.";
            return;
        }
        if (!screen.Details)
        {
            // Only the lower bound is enforced here; Offset is passed by reference to PutRootList
            // when the list is drawn.
            if (key == new KeyChord("Up")) { screen.Offset = Math.Max(0, screen.Offset - 1); return; }
            if (key == new KeyChord("Down")) { screen.Offset++; return; }
            if (key == new KeyChord("PageUp")) { screen.Offset = Math.Max(0, screen.Offset - screen.PageRows); return; }
            if (key == new KeyChord("PageDown")) { screen.Offset += screen.PageRows; return; }
        }
        // Every key below acts only on a Ready screen.
        if (screen.Stage != ArchiveAddStage.Ready) return;
        if (key == new KeyChord("F3"))
        { screen.Details = !screen.Details && screen.EffectiveCount > 0; screen.InspectIndex = Math.Clamp(screen.Offset, 0, Math.Max(0, screen.EffectiveCount - 1)); screen.DetailOffset = 0; return; }
        if (screen.Details)
        {
            // Uses the same page height as DrawArchiveAddPaths. For example, a height of 24 gives
            // 19 rows per page.
            int page = Math.Max(1, _height - 5);
            if (key == new KeyChord("Left")) { screen.InspectIndex = Math.Max(0, screen.InspectIndex - 1); screen.DetailOffset = 0; return; }
            if (key == new KeyChord("Right")) { screen.InspectIndex = Math.Min(screen.EffectiveCount - 1, screen.InspectIndex + 1); screen.DetailOffset = 0; return; }
            // The trailing return is unconditional, so in the paths view no key reaches F4, F2 or
            // submission.
            if (key == new KeyChord("Up")) screen.DetailOffset = Math.Max(0, screen.DetailOffset - 1);
            else if (key == new KeyChord("Down")) screen.DetailOffset++;
            else if (key == new KeyChord("PageUp")) screen.DetailOffset = Math.Max(0, screen.DetailOffset - page);
            else if (key == new KeyChord("PageDown")) screen.DetailOffset += page;
            else if (key == new KeyChord("Enter")) screen.Details = false; return;
        }
        if (key == new KeyChord("F4"))
        {
            // Toggling hidden marks means something only when some roots are hidden. The list
            // offset resets and the plan is rebuilt for the new root set.
            if (screen.Roots.Count > screen.VisibleRoots)
            { screen.IncludeHidden = !screen.IncludeHidden; screen.Offset = 0; ReplanArchiveAdd(screen); }
            return;
        }
        if (!screen.Standalone && key == new KeyChord("F2"))
        {
            // Cycles the policy Ask → Keep → Replace → Ask.
            screen.Conflicts = screen.Conflicts switch
            {
                ArchiveAddConflictPolicy.Ask => ArchiveAddConflictPolicy.Keep,
                ArchiveAddConflictPolicy.Keep => ArchiveAddConflictPolicy.Replace,
                _ => ArchiveAddConflictPolicy.Ask
            };
            // Clears the typed word because the required word can change with the policy, for
            // example from "replace" under Replace to none under Ask.
            _field.Set("", _field.Limit, 0, 0);
            ReplanArchiveAdd(screen);
            return;
        }
        if (key == new KeyChord("Enter") || key == new KeyChord("F9"))
        {
            // When CanAccept is false, only _sizeBlockedApproval is set and nothing is submitted.
            if (!CanAccept) { _sizeBlockedApproval = true; return; }
            if (screen.Plan == null) { screen.Problem = ArchiveAddReviewMessage(screen, null, false); return; }
            string required = ArchiveAddWord(screen);
            // The refusal names the effect the word confirms, following the same branches as
            // ArchiveAddWord.
            if (required != null && !Typed(FieldText, required))
            {
                screen.Problem = TypeWordRefusal(required, screen.Standalone
                    ? "change this compressed payload"
                    : screen.MoveSources && screen.Conflicts == ArchiveAddConflictPolicy.Replace
                    ? "remove the local originals and replace the archive members of the same names"
                    : screen.MoveSources ? "remove the local originals after they are added"
                    : "replace the archive members of the same names without being asked again");
                return;
            }
            // Setting Submitting before the task starts makes a repeated Enter or F9 stop at the
            // Ready check above. F9 queues the job and Enter runs it.
            screen.Stage = ArchiveAddStage.Submitting; screen.Problem = null;
            TrackArchiveAdd(screen, SubmitArchiveAddAsync(screen,
                key.Key == "F9" ? QueueMode.Enqueue : QueueMode.Run));
        }
        else if (ArchiveAddWord(screen) != null)
        {
            // Other keys edit the word field only when a word is required, and an old problem
            // clears only if the text actually changed.
            string before = FieldText; Edit(key, text);
            if (FieldText != before) screen.Problem = null;
        }
    }

    /// <summary>
    /// A paste goes into the secret with trailing CR and LF removed during the Password stage, or
    /// into the word field on a Ready screen that needs one; in any other state it is ignored.
    /// </summary>
    void PasteArchiveAdd(string value)
    {
        ArchiveAddScreen screen = _archiveAdd;
        if (screen?.Stage == ArchiveAddStage.Password)
            AppendArchiveAddSecret(screen, value.TrimEnd('\r', '\n'));
        else if (screen?.Stage == ArchiveAddStage.Ready && ArchiveAddWord(screen) != null)
            screen.Problem = _field.PasteLine(value);
    }

    void CloseArchiveAdd()
    {
        // Closing runs under the _admission lock, so it is serialized with any other code that
        // locks the same object.
        lock (_admission)
        {
            ArchiveAddScreen screen = _archiveAdd;
            if (screen != null)
            {
                // Marks the screen closed, cancels its work and drops the review, so background
                // tasks can see the screen is no longer current.
                screen.Closed = true; screen.Stop.Cancel(); screen.Review?.Dispose();
                screen.Review = null;
                // Dispose checkout material only after every background
                // operation owning it stops.
                if (screen.Tasks.Count != 0)
                    Task.WhenAll(screen.Tasks).ContinueWith(_ =>
                    {
                        // The continuation runs once all tasks finish, whatever their outcome, and
                        // only then releases the roots and disposes the token source.
                        screen.Roots.Release(); screen.Stop.Dispose();
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                else { screen.Roots.Release(); screen.Stop.Dispose(); }
            }
            // Wipes the secret, detaches the screen, returns to the panels and restores the field
            // to a 4096-character limit.
            ClearArchiveAddSecret(); _archiveAdd = null;
            ClosePage(Page.ArchiveAdd, Page.Panels);
            _field.Set("", 4096, 0, 0);
        }
    }

    /// <summary>
    /// Blocks until every tracked add task completes; the keys are copied to an array first, and
    /// GetResult rethrows if any task faulted.
    /// </summary>
    private void DrainArchiveAddTasks() =>
        Task.WhenAll(_archiveAddTasks.Keys.ToArray()).GetAwaiter().GetResult();

    // ---- Drawing and private keys ----

    void DrawArchiveAdd(TerminalFrame frame) { ArchiveAddScreen screen = _archiveAdd; if (screen == null) return;
        // The paths view replaces the whole review drawing.
        if (screen.Details) { DrawArchiveAddPaths(frame, screen); return; }
        // The title turns to the warning tone whenever a confirmation word is required.
        frame.Put(0, 0, screen.Standalone ? "=^.^=  REPLACE COMPRESSED PAYLOAD"
            : screen.MoveSources ? "=^.^=  MOVE INTO ARCHIVE" : "=^.^=  ADD TO ARCHIVE", true,
            null, ArchiveAddWord(screen) != null ? FrameTone.Warning : FrameTone.Accent);
        // Values are fitted after the nine-character label. For example, a width of 80 leaves 70
        // columns.
        int valueWidth = Math.Max(1, _width - 1 - "ARCHIVE  ".Length);
        frame.Put(2, 0, "FROM     " + TerminalText.ReviewCell(
            TerminalText.PathEvidence(screen.Source.Path), valueWidth), false);
        frame.Put(3, 0, "ARCHIVE  " + TerminalText.ReviewCell(
            TerminalText.PathEvidence(screen.Destination.Container?.Path ?? ""), valueWidth), false,
            null, FrameTone.Target);
        // An empty destination path is shown as the archive root "/".
        frame.Put(4, 0, screen.Standalone
            ? "PAYLOAD  one file; existing contents will be replaced"
            : "INSIDE   " + TerminalText.ReviewCell(TerminalText.PathEvidence(
            screen.Destination.Path.Length == 0 ? "/" : screen.Destination.Path + "/"), valueWidth),
            false, null, FrameTone.Target);
        frame.Put(6, 0, $"ROOTS {UiCount(screen.EffectiveCount)} of {UiCount(screen.Roots.Count)}   HIDDEN {(screen.IncludeHidden ? "INCLUDED" : "EXCLUDED")}   F4 toggles hidden marks", false, _width,
            screen.IncludeHidden ? FrameTone.Warning : FrameTone.Muted);
        if (screen.Standalone)
            frame.Put(7, 0, "POLICY  full payload replacement after native verification", false, _width, FrameTone.Warning);
        else frame.Put(7, 0, "CONFLICTS  " + screen.Conflicts.ToString().ToUpperInvariant() +
            (screen.Conflicts == ArchiveAddConflictPolicy.Ask ? " (decide in Operations)" : screen.Conflicts == ArchiveAddConflictPolicy.Keep ? " (keep existing)" : " (replace existing, no question)") +
            "   F2 cycles", false, _width, screen.Conflicts == ArchiveAddConflictPolicy.Replace ? FrameTone.Warning : FrameTone.Accent);
        // The list ends one row above the footer, or two rows above it in the Password stage to
        // leave room for the password hint. For example, a height of 24 gives footer 18 and 17 or
        // 16 entry rows.
        int footer = _height - 6, entryRows = footer - (screen.Stage == ArchiveAddStage.Password ? 2 : 1);
        // PutRootList returns the rows it showed, and that value becomes the PageUp/PageDown step;
        // containers get a trailing slash and the mark tone.
        screen.PageRows = PutRootList(frame, 9, entryRows, screen.EffectiveCount, ref screen.Offset,
            index => { ItemRef item = screen.Roots[index]; return (
                $" {UiCount(index + 1),4}  " + TerminalText.Evidence(item.Name +
                (item.IsContainer ? "/" : "")), item.IsContainer ? FrameTone.Mark : FrameTone.Default); });
        if (screen.Stage == ArchiveAddStage.Password)
        {
            frame.Put(footer - 1, 0, screen.PasswordRetry
                ? "Wrong password or archive changed. Try again or Esc."
                : FitKeys(_width, new[] { "Existing archive password; held only for this reviewed command.",
                    "Archive password; held only for this reviewed command." }), false, _width, FrameTone.Warning);
            frame.Put(_height - 2, 0, TerminalText.PadCell("Password > ", _width), true, null, FrameTone.Target);
            // The bullet count is capped to the room after the label. For example, a width of 40
            // shows at most 27 bullets, and the cursor stays within the last column.
            int shown = Math.Min(_archiveAddSecret.Length, Math.Max(0, _width - "Password > ".Length - 2));
            frame.Put(_height - 2, "Password > ".Length, new string('•', shown), true, null, FrameTone.Target);
            frame.Cursor = (Math.Min(_width - 1, "Password > ".Length + shown), _height - 2);
        }
        else if (ArchiveAddWord(screen) is { } word)
        {
            // The word field is editable only when the screen is Ready; in other stages it is
            // drawn idle.
            if (screen.Stage == ArchiveAddStage.Ready) PutField(frame, _height - 2, TypeWordLabel(word), FrameTone.Target);
            else PutIdleField(frame, _height - 2, TypeWordLabel(word), FrameTone.Target);
        }
        // Any stage not listed, such as Failed, gets the refusal text.
        frame.Put(footer, 0, screen.Stage switch
        {
            ArchiveAddStage.Preparing => FitKeys(_width, new[] { "Checking local root identities and the complete native archive…", "Checking local roots and the whole native archive…" }),
            ArchiveAddStage.Password => FitKeys(_width, new[] { "Password is masked and never stored in the workspace or journal.", "The password is masked; no workspace or journal keeps it." }),
            ArchiveAddStage.Ready => screen.Standalone ? FitKeys(_width, new[] { "The old payload stays until a verified replacement is published. Local input stays.", "Old payload stays until a verified swap; local input stays." }) :
                screen.MoveSources ? FitKeys(_width, new[] { "Only verified archived roots are removed locally; skipped or failed roots stay. No Trash.", "Removes only verified local roots; the rest stay. No Trash." }) :
                FitKeys(_width, new[] { "Local roots stay. The job checks them again, then stages and verifies the archive.", "Local roots stay; the job rechecks, stages and verifies." }),
            ArchiveAddStage.Submitting => FitKeys(_width, new[] { "Checking the native worker and submitting this exact selection…", "Checking the worker; submitting this exact selection…" }),
            _ => FitKeys(_width, new[] { "This archive addition was refused; the archive and local roots stay available.", "This addition was refused; archive and local roots stay." })
        }, false, _width, screen.Stage == ArchiveAddStage.Failed ? FrameTone.Warning : FrameTone.Muted);
        if (!string.IsNullOrEmpty(screen.Problem)) PutMessage(frame, _height - 5, 3,
            TerminalText.Evidence(screen.Problem), screen.Stage == ArchiveAddStage.Failed ? FrameTone.Warning : FrameTone.Muted);
        // The bottom row shows the key hints for the current stage; the Ready stage builds them in
        // ArchiveAddKeys.
        frame.Put(_height - 1, 0, screen.Stage switch
        {
            ArchiveAddStage.Password => "Enter Unlock   Backspace Erase   Ctrl+U Clear   Esc Cancel",
            ArchiveAddStage.Preparing => "Checking reviewed roots and archive…   Esc Cancel",
            ArchiveAddStage.Submitting => FitKeys(_width, new[] { "Submitting…   F12 opens Operations after admission   Esc Close", "Submitting…  F12 Operations  Esc Close" }),
            ArchiveAddStage.Failed => "Archive addition refused   Esc Back",
            _ => ArchiveAddKeys(screen)
        }, false, null, FrameTone.Accent);
    }

    /// <summary>
    /// Offers FitKeys variants from longest to shortest; standalone targets leave out the F2
    /// conflict key.
    /// </summary>
    string ArchiveAddKeys(ArchiveAddScreen screen)
    {
        string action = screen.Standalone ? "Replace" : screen.MoveSources ? "Move" : "Add";
        string word = ArchiveAddWord(screen);
        string type = word == null ? $"Enter {action}" : $"Type {word}, then Enter";
        string shortType = word == null ? $"Enter {action}" : $"Type {word}, Enter";
        string rule = screen.Standalone ? "" : "   F2 Conflicts";
        string shortRule = screen.Standalone ? "" : "  F2 Rule";
        return FitKeys(_width, new[]
        {
            $"{type}   F9 Queue{rule}   F3 Paths   F4 Hidden   Esc Keep",
            $"{shortType}  F9 Queue{shortRule}  F3 Paths  F4 Hidden  Esc Keep",
            $"{shortType}  F9 Queue{shortRule}  F3 Paths  Esc Keep", $"{shortType}  F9 Queue  F3 Paths  Esc Keep", $"{shortType}  Esc Keep"
        });
    }

    void DrawArchiveAddPaths(TerminalFrame frame, ArchiveAddScreen screen)
    {
        // Clamps InspectIndex again because Right can push it past a count that shrank after a
        // hidden-mark toggle.
        int total = screen.EffectiveCount; if (total < 1) return;
        screen.InspectIndex = Math.Clamp(screen.InspectIndex, 0, total - 1);
        ItemRef item = screen.Roots[screen.InspectIndex];
        string targetRoot = screen.Destination.Container?.Path ?? "";
        // Joins the destination folder and the root name. For example, "docs/" and "a.txt" give
        // "docs/a.txt", and a folder gets a trailing "/".
        string archiveWay = screen.Destination.Path.Length == 0
            ? item.Name : screen.Destination.Path.TrimEnd('/') + "/" + item.Name;
        if (item.IsContainer) archiveWay += "/";
        string verb = screen.Standalone ? "REPLACE PAYLOAD"
            : screen.MoveSources ? "MOVE INTO ARCHIVE" : "ADD TO ARCHIVE";
        frame.Put(0, 0, $"=^.^=  {verb} / ROOT {UiCount(screen.InspectIndex + 1)}/{UiCount(total)}", true, null, FrameTone.Accent);
        frame.Put(1, 0, FitKeys(_width, new[] { "Exact selected source and archive destination; Enter/Esc returns to review.",
            "Exact source and archive target. Enter/F3/Esc returns." }), false, null, FrameTone.Muted);
        List<(string Text, FrameTone Tone)> rows = new();
        // Any current problem is listed first, wrapped to the width and shown in the warning tone.
        if (!string.IsNullOrEmpty(screen.Problem))
        {
            rows.Add(("NOTICE", FrameTone.Accent));
            rows.AddRange(TerminalText.WordWrap(TerminalText.Evidence(screen.Problem),
                Math.Max(1, _width - 2)).Select(line => (line, FrameTone.Warning)));
        }
        rows.Add(($"{(item.IsContainer ? "Folder" : "File")} {UiCount(screen.InspectIndex + 1)}/{UiCount(total)}", FrameTone.Mark));
        rows.Add(("SOURCE · selected original", FrameTone.Muted));
        rows.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(
            item.FileSystemPath ?? "(unavailable)"), _width - 2).Select(line => (line, FrameTone.Default)));
        rows.Add(("ARCHIVE · reviewed file in TARGET", FrameTone.Muted));
        rows.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(targetRoot), _width - 2)
            .Select(line => (line, FrameTone.Target)));
        if (!screen.Standalone)
        {
            rows.Add(("MEMBER · exact name inside archive", FrameTone.Muted));
            rows.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(archiveWay), _width - 2)
                .Select(line => (line, FrameTone.Target)));
        }
        // MoveSources is tested before Standalone, so a move always shows the removal note.
        rows.Add((screen.MoveSources ? "Local original is removed only after verified publication."
            : screen.Standalone ? "The existing payload is replaced only after native verification."
            : "Local original remains after verified publication.", FrameTone.Muted));
        int page = Math.Max(1, _height - 5);
        // The offset is clamped so the last page is full. For example, 30 rows on a 19-row page
        // allow offsets 0 to 11.
        screen.DetailOffset = Math.Clamp(screen.DetailOffset, 0, Math.Max(0, rows.Count - page));
        for (int i = 0; i < page && i + screen.DetailOffset < rows.Count; i++)
        {
            var row = rows[i + screen.DetailOffset];
            frame.Put(2 + i, 2, row.Text, false, _width - 2, row.Tone);
        }
        // Shows which root is open and which wrapped lines are in view, counting from one.
        frame.Put(_height - 2, 0, $"Root {UiCount(screen.InspectIndex + 1)}/{UiCount(total)}   Lines {UiCount(screen.DetailOffset + 1)}-{UiCount(Math.Min(rows.Count, screen.DetailOffset + page))}/{UiCount(rows.Count)}", false, null, FrameTone.Muted);
        frame.Put(_height - 1, 0, FitKeys(_width, new[] { "Left/Right Root  Up/Down/PgUp/PgDn Scroll  Enter/F3/Esc Review", "Arrows Root/Scroll  F3/Esc Review" }), false, null, FrameTone.Accent);
    }

    // ===== Archive-member deletion (F8) =====

    bool ArchiveDeleteWorkActive => !_archiveDeleteTasks.IsEmpty;

    /// <summary>
    /// Each delete task is tracked both on its screen and in the session-wide set. When an exit is
    /// waiting for idle, an Update is posted after each task finishes.
    /// </summary>
    void TrackArchiveDelete(ArchiveDeleteScreen screen, Task task)
    {
        screen.Tasks.Add(task); _archiveDeleteTasks.TryAdd(task, 0);
        task.ContinueWith(finished =>
        { _archiveDeleteTasks.TryRemove(finished, out _);
            if (Volatile.Read(ref _exitWhenIdle))
                _owner.TryPost(Update); }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Async delete work checks this to learn whether its screen is still the live, open one in a
    /// session that is not disposed.
    /// </summary>
    bool ArchiveDeleteCurrent(ArchiveDeleteScreen screen)
        => !_disposed && !screen.Closed && ReferenceEquals(_archiveDelete, screen);

    void OpenArchiveDelete() => OpenArchiveDelete(false);

    void OpenArchiveDelete(bool pathChecked)
    {
        // Nothing opens while the foreground is lost or an exit is pending.
        if (_foregroundLost || ExitPending()) return;
        // When WaitForListing returns true this call stops; this method is handed to it as the
        // callback.
        if (WaitForListing(OpenArchiveDelete)) return;
        Location location = Active.Location;
        // Removal needs a finished archive listing with a provider, no refresh in progress and no
        // issues.
        if (location == null || !InArchiveLocation(location) || Active.Provider == null
            || Active.State != ListingState.Complete || Active.IsRefreshing || Active.Issues.Count != 0)
        { _status = "Wait for a complete archive listing before removing members."; return; }
        if (!pathChecked)
        {
            // On the first pass, WhenLocationAllowed gets a callback that re-enters with
            // pathChecked set to true.
            WhenLocationAllowed(location, PanelAsNow(), () => OpenArchiveDelete(true), null);
            return;
        }
        var capture = Active.CaptureTransferRoots();
        // An empty capture still releases its roots before the status explains why nothing opened.
        if (capture == null || capture.Value.Roots.Count == 0)
        { capture?.Roots.Release(); _status = "Focus or mark ordinary archive members for F8."; return; }
        // Any previous delete screen is closed before the new one replaces it.
        CloseArchiveDelete();
        var screen = _archiveDelete = new ArchiveDeleteScreen(Active, location,
            capture.Value.Roots, capture.Value.VisibleRoots);
        // The word field is reset to a 16-character limit for this screen.
        _field.Set("", 16, 0, 0);
        _page = Page.ArchiveDelete;
        // Preparation starts at once and is tracked so closing and exit can wait for it.
        TrackArchiveDelete(screen, PrepareArchiveDeleteAsync(screen, null));
    }
}

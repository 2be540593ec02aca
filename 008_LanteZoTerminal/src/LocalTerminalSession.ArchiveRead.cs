/*
 * Opens a read view of an "arc" location for the active tab and keeps the tab's views in step with
 * navigation and archive jobs. BeginArchiveRead records an ArchiveReadAttempt in _archiveRead,
 * shows the ArchiveOpening page and starts PrepareArchiveReadAsync without awaiting it. When a
 * password is needed, ShowArchivePassword parks a TaskCompletionSource on the attempt and
 * ArchivePasswordKey resolves it. CompleteArchiveRead stores the prepared view under the archive
 * root key (the location with path ""), and FinishArchiveRead ends an attempt that stopped. Each
 * of these checks CurrentArchiveRead, so results for a superseded attempt are disposed rather than
 * applied.
 */
using LanteZo.Archives;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Interactions;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

/// <summary>One local terminal session: its tabs, the open page, the jobs above it, and what the
/// selection, the other tab and the interrupted section are. Only the owner calls it — it is either
/// the lone session of a plain run or one of the many a manager hosts. A remote tab's orchestration
/// lives in <see cref="TerminalRemoteHost"/>.</summary>
internal sealed partial class LocalTerminalSession : IDisposable
{

    /// <summary>
    /// Walks outward through Container links and collects the root key of each "arc" level; every
    /// view of the active tab whose key is not among them is removed and disposed. For example,
    /// leaving a nested archive for a plain folder leaves the set empty, so all views of that tab
    /// go.
    /// </summary>
    private void PruneArchiveViews(Location location)
    {
        var tab = _tabs[_active][_tabIndex[_active]];
        var live = new HashSet<Location>();
        for (var current = location; current != null; current = current.Container)
        {
            if (current.Scheme == "arc")
            {
                live.Add(current.WithPath(""));
            }
        }
        // Iterates over a snapshot, because removing entries from the dictionary while enumerating
        // it would throw.
        foreach (var (archive, view) in tab.ArchiveViews.ToArray())
        {
            if (live.Contains(archive))
            {
                continue;
            }
            tab.ArchiveViews.Remove(archive);
            view.Dispose();
        }
    }

    /// <summary>
    /// A read view lists the archive as it was opened, so after an archive job of this session the
    /// shown panels inside that archive drop their view and are refreshed; the active panel's view
    /// is opened anew with the password the dropped view held, asking only when that opens nothing.
    /// </summary>
    private void ReopenArchiveViews(ArchivePlan? plan)
    {
        // Putting the null test in the loop condition makes a null plan a no-op.
        for (var side = 0; side < _tabs.Length && plan is not null; side++)
        {
            var tab = _tabs[side][_tabIndex[side]];
            // A tab qualifies only if its listing is an "arc" location whose container is a file
            // path equal to the plan's archive path after GetFullPath, and if it holds a view for
            // that root; Remove both tests for the view and detaches it.
            if (tab.Listing.Location is not { Scheme: "arc", Container: { IsFileSystem: true } container } location
                || Path.GetFullPath(container.Path) != plan.ArchivePath
                || !tab.ArchiveViews.Remove(location.WithPath(""), out var view))
                continue;
            // Only the active side, while the panels page shows, reopens its view; other tabs are
            // just refreshed.
            var reopen = side == _active && _page == Page.Panels;
            // The password copy is taken while the dropped view still exists, before Dispose on
            // the next line.
            var password = reopen ? _archives?.CopyViewPassword(location) : null;
            view.Dispose();
            // BeginArchiveRead takes ownership of the password and disposes it if no attempt
            // starts.
            if (reopen) BeginArchiveRead(location, password);
            RefreshWhenShown(tab.Listing);
        }
    }

    /// <summary><paramref name="reused"/>, a password a dropped view of the archive held, is tried first; it is disposed here when no attempt starts.</summary>
    private void BeginArchiveRead(Location location, ArchiveJobPassword? reused = null)
    {
        // Nothing is opened without the archive service, for a non-"arc" scheme, without password
        // preparation, or while the session is winding down or has lost the foreground; a reused
        // password is disposed on each early return.
        if (_archives is null || location.Scheme != "arc" || !_archives.HasPasswordPreparation(location) ||
            _exitWhenIdle || _foregroundLost)
        {
            reused?.Dispose();
            return;
        }
        var tab = _tabs[_active][_tabIndex[_active]];
        // The tab already has a view for this archive root, so there is nothing to open.
        if (tab.ArchiveViews.ContainsKey(location.WithPath("")))
        {
            reused?.Dispose();
            return;
        }
        if (_archiveRead is not null)
        {
            // The visible status is about the navigation just requested. Cancellation is administrative
            // cleanup for the previous, now-superseded attempt and therefore must not erase it.
            CancelArchiveRead(goBack: false);
        }
        // The new attempt's identity is what CurrentArchiveRead compares against, so late results
        // for the cancelled one are rejected.
        var attempt = new ArchiveReadAttempt(location, tab);
        _archiveRead = attempt;
        _page = Page.ArchiveOpening;
        // Set after CancelArchiveRead, which writes its own cancel text, so the opening text is
        // what shows.
        _status = OpeningArchiveReader;
        _ = PrepareArchiveReadAsync(attempt, reused);
    }

    /// <summary>
    /// An attempt stays current only while the session is not disposed and holds the foreground,
    /// the attempt is still the recorded one, its tab is still the active side's selected tab, and
    /// the active panel still shows its location. Switching tabs or navigating elsewhere therefore
    /// turns later results stale.
    /// </summary>
    private bool CurrentArchiveRead(ArchiveReadAttempt attempt) =>
        !_disposed && !_foregroundLost && ReferenceEquals(_archiveRead, attempt) &&
        ReferenceEquals(_tabs[_active][_tabIndex[_active]], attempt.Tab) &&
        Active.Location == attempt.Location;

    /// <summary>
    /// A stale result is disposed. Otherwise any older view under the same root key is disposed and
    /// replaced, and the attempt and typed secret are cleared. The panels page then returns, and
    /// the active listing is refreshed so it reads through the new view.
    /// </summary>
    private void CompleteArchiveRead(ArchiveReadAttempt attempt, PreparedLocation ready)
    {
        if (!CurrentArchiveRead(attempt))
        {
            ready.Dispose();
            return;
        }
        var key = attempt.Location.WithPath("");
        if (attempt.Tab.ArchiveViews.Remove(key, out var old))
        {
            old.Dispose();
        }
        attempt.Tab.ArchiveViews.Add(key, ready);
        _archiveRead = null;
        ClearArchiveSecret();
        _page = Page.Panels;
        _status = "Archive reader ready. Its password stays only in this tab while you browse it.";
        Active.Refresh();
        Changed?.Invoke();
    }

    /// <summary>
    /// A current attempt returns to the panels page; a status other than the opening text (such as
    /// a cancel message) is kept. The attempt's Stop is disposed whether or not the attempt was
    /// current.
    /// </summary>
    private void FinishArchiveRead(ArchiveReadAttempt attempt)
    {
        if (CurrentArchiveRead(attempt))
        {
            _archiveRead = null;
            ClearArchiveSecret();
            _page = Page.Panels;
            if (_status == OpeningArchiveReader)
            {
                _status = "Archive opening stopped; the current folder was kept.";
            }
            Changed?.Invoke();
        }
        attempt.Stop.Dispose();
    }

    /// <summary>
    /// A stale attempt's question is answered with null so its waiter does not hang; otherwise the
    /// answer is parked on the attempt, and the field and its problem text are emptied before the
    /// page shows.
    /// </summary>
    private void ShowArchivePassword(ArchiveReadAttempt attempt, TaskCompletionSource<ArchiveJobPassword?> answer)
    {
        if (!CurrentArchiveRead(attempt))
        {
            answer.TrySetResult(null);
            return;
        }
        attempt.Answer = answer;
        ClearArchiveSecret();
        _archiveSecretProblem = null;
        _page = Page.ArchivePassword;
        Changed?.Invoke();
    }

    /// <summary>
    /// Clearing _archiveRead first makes CurrentArchiveRead fail for any later callback. The work
    /// is then cancelled, and a pending password question is answered with null. With goBack, one
    /// step of history is taken back to leave the archive location, unless the session is disposed.
    /// </summary>
    private void CancelArchiveRead(bool goBack)
    {
        var attempt = _archiveRead;
        if (attempt is null)
        {
            return;
        }
        _archiveRead = null;
        CancelWork(attempt.Stop);
        attempt.Answer?.TrySetResult(null);
        attempt.Answer = null;
        ClearArchiveSecret();
        _page = Page.Panels;
        _status = "Archive unlock canceled. The source archive was not changed.";
        if (goBack && !_disposed)
        {
            StepHistory(forward: false);
        }
    }

    /// <summary>
    /// Escape is the only key handled while opening; all others are ignored.
    /// </summary>
    private void ArchiveOpeningKey(KeyChord key)
    {
        // Esc is this administrative surface's own cancel gesture.
        if (key == new KeyChord("Escape"))
        {
            CancelArchiveRead(goBack: true);
        }
    }

    private void ArchivePasswordKey(KeyChord key, string text)
    {
        // With no attempt left, the password page is simply left for the panels.
        var attempt = _archiveRead;
        if (attempt is null)
        {
            _page = Page.Panels;
            return;
        }
        if (key == new KeyChord("Escape"))
        {
            CancelArchiveRead(goBack: true);
            return;
        }
        if (key == new KeyChord("Enter"))
        {
            // An empty field is refused with a hint instead of being submitted.
            if (_archiveSecret.Length == 0)
            {
                _archiveSecretProblem = "Enter a password, or Esc to leave this archive.";
                return;
            }
            var answer = attempt.Answer;
            // No pending question means the answer was already given, so Enter does nothing.
            if (answer is null)
            {
                return;
            }
            ArchiveJobPassword? value = null;
            try
            {
                // The gate receives the still-current check and a factory that builds the password
                // from the field's characters; the waiting side gets that value only when the
                // decision was presented, and null otherwise.
                var decision = ProviderPromptGate.Ask<ArchiveJobPassword>(
                    new ProviderSecretRequest(ProviderSecretKind.ArchiveJob, _archives!.GetDisplayName(attempt.Location),
                        attempt.Retry),
                    userInitiated: true,
                    synchronousOwnerThread: false,
                    () => CurrentArchiveRead(attempt),
                    () => new ArchiveJobPassword(_archiveSecret.Span),
                    null);
                value = decision.Presented ? decision.Value : null;
                // The answer is detached and the opening page restored before resolving, so a
                // second Enter cannot answer again.
                attempt.Answer = null;
                _page = Page.ArchiveOpening;
                // If the question was already resolved elsewhere, nobody owns the new password, so
                // it is disposed here.
                if (!answer.TrySetResult(value))
                {
                    value?.Dispose();
                }
            }
            catch (Exception error) when (error is ArgumentException or InvalidDataException or ArchiveWriteException)
            {
                // A secret that cannot be represented for the target does not leave the gate. Keep the
                // exact provider-owned reason visible so the user can change the command or the secret.
                _archiveSecretProblem = "That password cannot be used: " + error.Message;
            }
            finally
            {
                // The typed secret is cleared after every Enter that reaches the gate: accepted,
                // refused or thrown.
                ClearArchiveSecret();
            }
            return;
        }
        // Other keys edit the field. A change clears the problem text, and a refused edit explains
        // the limit.
        var outcome = _archiveSecret.Key(key, text);
        if (outcome == TerminalSecretField.Outcome.Changed)
        {
            _archiveSecretProblem = null;
        }
        else if (outcome == TerminalSecretField.Outcome.Refused)
        {
            _archiveSecretProblem = "Password input must be one line of at most 1,024 characters.";
        }
    }

    private void AppendArchiveSecret(string value)
    {
        if (!_archiveSecret.Append(value))
        {
            _archiveSecretProblem = "Password input must be one line of at most 1,024 characters.";
            return;
        }
        _archiveSecretProblem = null;
    }

    private void PasteArchivePassword(string value)
    {
        // Terminals may add a newline after the pasted bytes. Never turn an internal line break into
        // Enter.
        var trimmed = value.TrimEnd('\r', '\n');
        if (trimmed.Contains('\r') || trimmed.Contains('\n'))
        {
            _archiveSecretProblem = "Only one password line can be pasted.";
            return;
        }
        AppendArchiveSecret(trimmed);
    }

    private void ClearArchiveSecret() => _archiveSecret.Clear();

    private static string OpeningArchiveReader => "Opening the archive reader" + TerminalGlyphs.Ellipsis;

    private void DrawArchiveOpening(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  OPENING ARCHIVE", emphasis: true, tone: FrameTone.Accent);
        var attempt = _archiveRead;
        if (attempt is not null)
        {
            frame.Put(2, 0, TerminalText.TailCell("\"" + ShownLocationPath(attempt.Location, _archives) + "\"", _width),
                tone: FrameTone.Target);
        }
        frame.Put(4, 0, "Checking the archive and its private read view…", tone: FrameTone.Muted);
        // A status line shows only when something replaced the opening text.
        if (_status != OpeningArchiveReader)
        {
            frame.Put(_height - 2, 0, StatusShown, tone: FrameTone.Warning);
        }
        frame.Put(_height - 1, 0, "Esc Cancel opening", tone: FrameTone.Accent);
    }

    private void DrawArchivePassword(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  UNLOCK ARCHIVE", emphasis: true, tone: FrameTone.Accent);
        var attempt = _archiveRead;
        if (attempt is not null)
        {
            frame.Put(2, 0, TerminalText.TailCell("\"" + ShownLocationPath(attempt.Location, _archives) + "\"", _width),
                tone: FrameTone.Target);
            frame.Put(4, 0, attempt.Retry
                ? FitKeys(_width, ["That password did not open the archive. Try again or Esc to leave.",
                   "That password did not open the archive. Try again or Esc."])
                : "This archive needs a password to read its members.",
                tone: attempt.Retry ? FrameTone.Warning : FrameTone.Default);
        }

        const string prefix = "Password > ";
        frame.Put(6, 0, TerminalText.PadCell(prefix, _width), emphasis: true, tone: FrameTone.Target);
        // Bullets are capped to the width minus the prefix minus two columns, so a 40-column frame
        // shows at most 27; the cursor follows them and is clamped to the last column.
        var visible = Math.Min(_archiveSecret.Length, Math.Max(0, _width - prefix.Length - 2));
        frame.Put(6, prefix.Length, new string('•', visible), emphasis: true, tone: FrameTone.Target);
        frame.Cursor = (Math.Min(_width - 1, prefix.Length + visible), 6);

        frame.Put(8, 0, FitKeys(_width, [
            "The password is hidden, held only for this archive view and forgotten when you leave it.",
            "Hidden; held for this view only, forgotten when you leave."]),
            tone: FrameTone.Muted);
        // A field problem wins; otherwise the status is shown only when it starts with "Press
        // Ctrl+Q".
        var problem = _archiveSecretProblem ?? (_status.StartsWith("Press Ctrl+Q", StringComparison.Ordinal) ? _status : null);
        if (problem != null)
        {
            frame.Put(_height - 2, 0, TerminalText.Evidence(problem), tone: FrameTone.Warning);
        }
        frame.Put(_height - 1, 0, FitKeys(_width, ["Enter Unlock   Backspace Erase   Ctrl+U Clear   Esc Cancel",
            "Enter Unlock  Bksp Erase  Ctrl+U Clear  Esc Cancel"]),
            tone: FrameTone.Accent);
    }

}

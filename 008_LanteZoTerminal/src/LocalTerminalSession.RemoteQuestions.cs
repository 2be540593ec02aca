/*
 * Lets the terminal session work with remote servers, and draws the registry value rename review.
 * Remote locations are served by a remote host whose provider is registered with the session. A
 * connection's bridge sends questions: host key, certificate, plain FTP consent, a secret, or
 * keyboard-interactive prompts. The session shows one question at a time as a modal overlay and
 * queues the others. AwaitServer names the operation that owns a question, BindRemoteWait ties it
 * to the page on top, and ShowsAtOnce uses that tie to decide whether a new question may
 * interrupt. Keystrokes and pastes fill the prompt, FinishRemoteQuestion removes the overlay and
 * hands the answer back, and background edit tasks are tracked so an exit that waits for idle can
 * resume.
 */
using System.Security.Cryptography;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// True while any tracked edit task is unfinished or any acknowledgment task has not completed.
    /// </summary>
    private bool RemoteEditWorkActive
    {
        get
        {
            // The lock-free set is checked first, so the lock is only taken when it is empty.
            if (!_remoteEditTasks.IsEmpty) return true;
            // The acknowledgment list is read only under _remoteCommitGate.
            lock (_remoteCommitGate)
                return _remoteAcknowledgments.Any(task => !task.IsCompleted);
        }
    }
    /// <summary>
    /// Uses the concurrent dictionary as a set, with a value of 0 that is never read. The
    /// continuation removes the task however it ends, because it takes no cancellation token and no
    /// condition.
    /// </summary>
    private void TrackBackgroundEditTask(Task task)
    {
        // The task is added before the continuation is attached, so even a task that has already
        // completed is removed after it was added, never before.
        _remoteEditTasks.TryAdd(task, 0);
        _ = task.ContinueWith(finished =>
        {
            _remoteEditTasks.TryRemove(finished, out _);
            // The continuation may run on whatever thread completed the task, so the flag is read
            // with Volatile and Update is posted to the owner rather than called here. This lets
            // an exit that waits for idle re-check once the edit work has drained.
            if (Volatile.Read(ref _exitWhenIdle)) _owner.TryPost(Update);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
    /// <summary>
    /// Marks the task as the screen's pending work, keeps it in the screen's own list, and also
    /// counts it toward RemoteEditWorkActive.
    /// </summary>
    private void TrackRemoteEditTask(RemoteEditScreen screen, Task task)
    {
        screen.Pending = task;
        screen.Tasks.Add(task);
        TrackBackgroundEditTask(task);
    }
    internal IReadOnlyList<TerminalRemoteQuestion> WaitingQuestionsForTests => _waitingQuestions;
    /// <summary>
    /// Gives the session profile only when the remote host owns the active location; otherwise
    /// null.
    /// </summary>
    internal string? ActiveServerProfileForTests
        => Active.Location is { } location && _remote?.Owns(location) == true ? location.Session : null;
    /// <summary>
    /// Builds a predicate in the shape AwaitServer takes: the listing counts as running while it
    /// loads or refreshes.
    /// </summary>
    private static Func<bool> ListingRuns(LanteZo.Core.Listing.ListingModel listing)
        => () => listing.State == ListingState.Loading || listing.IsRefreshing;

    private void RegisterRemote()
    {
        // Only installed or Mac path layouts get the real remote host. Other layouts, such as
        // prototype fixtures, register through RegisterRemoteForTests instead.
        if (_paths is not (InstalledTerminalPaths or MacTerminalPaths)) return;
        RegisterRemoteCore();
    }

    /// <summary>Test registration with an injected protocol client. Only a fresh prototype-paths fixture
    /// without a registered bridge may use it.</summary>
    internal void RegisterRemoteForTests(LanteZo.Remote.Sftp.ISftpConnector connector)
    {
        // Refuses unless the fixture uses prototype paths and has no host yet, so an injected
        // connector never replaces a host that is already registered.
        if (_paths is not PrototypePaths || _remote is not null)
            throw new InvalidOperationException("Remote test injection requires a fresh private fixture.");
        RegisterRemoteCore(connector);
    }

    private void RegisterRemoteCore(LanteZo.Remote.Sftp.ISftpConnector? connector = null)
    {
        // The gate lets remote work and questions go ahead only while the session is live, still
        // in the foreground, and not exiting. The status callback stores the message and raises
        // Changed. A null connector is passed straight to the host.
        _remote = new TerminalRemoteHost(_paths, _owner, () => !_disposed && !_foregroundLost && !_exitWhenIdle,
            ShowRemoteQuestion, message => { _status = message; Changed?.Invoke(); }, connector, Update);
        // Remote locations resolve through this provider once it is registered.
        _providers.Register(_remote.Provider);
    }

    /// <summary>Read-only remote viewer from the exact focused location. A connection passphrase is awaited on
    /// the bridge, and the size/chunk/cancel budget remains owned by the remote provider and shared viewer.</summary>
    private void OpenRemoteViewer(bool hex)
    {
        // Requires a focused regular file that is flagged neither as an unsupported name nor as
        // non-content.
        if (Active.Location is not { } location || Active.Provider is not { } provider
            || !Active.TryGetFocused(out var item) || item.Kind != EntryKind.File
            || item.Has(EntryFlags.UnsupportedName | EntryFlags.NotContent))
        { _status = "Choose an available ordinary remote file for the read-only viewer."; return; }
        // A refusal for the location is reported as status evidence, and nothing is opened.
        if (LocationRefusalShown(location) is { } refused) { StatusEvidence(refused); return; }
        // Declared before opening, so a passphrase question asked while _viewerOpening holds can
        // show at once.
        AwaitServer(location, () => _viewerOpening);
        // The item reference is taken now, so the content factory opens this exact item even if
        // focus moves before it runs.
        var itemRef = provider.GetItemRef(location, item);
        OpenViewerWith(
            () => new ArchiveMemberContent(provider.OpenContent(itemRef) ?? throw new IOException("The server did not open this file.")),
            hex, Page.Panels, "Opening remote file through its verified connection…",
            "Read-only remote file");
    }

    /// <summary>Displays or brokers one bridge question. There is one foreground question at a time; later
    /// profiles wait and remain visible in Operations (F12).
    /// If an unrelated Esc page is open, it remains unchanged. The blocked worker stays awaited.</summary>
    internal void ShowRemoteQuestion(TerminalRemoteQuestion question)
    {
        // A session that can no longer show UI cancels the question straight away, so the waiting
        // bridge worker is released.
        if (_disposed || _foregroundLost || _exitWhenIdle) { question.Cancel(); return; }
        // However the answer completes (answered, cancelled or expired), its removal from the
        // waiting list is posted to the owner thread. Remove returns false for a question that was
        // already presented, so Changed fires only when the list really shrank.
        _ = question.Answer.ContinueWith(_ => _owner.TryPost(() =>
        {
            if (_waitingQuestions.Remove(question)) Changed?.Invoke();
        }), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // Presents at once only when no question is open and the owning operation still holds
        // focus; otherwise the question waits for F12 or BindRemoteWait.
        if (_remoteQuestion is null && ShowsAtOnce(question)) PresentRemoteQuestion(question);
        else _waitingQuestions.Add(question);
        Changed?.Invoke();
    }
    internal void PresentRemoteQuestionForTests(TerminalRemoteQuestion question)
    {
        // Test hook that refuses to stack a second question.
        if (_remoteQuestion is not null) throw new InvalidOperationException("A server question is already open.");
        PresentRemoteQuestion(question);
        Changed?.Invoke();
    }
    /// <summary>Only the still-pending owning operation's modal may interrupt an unrelated Esc page or
    /// another server's interaction.</summary>
    private bool ShowsAtOnce(TerminalRemoteQuestion question) => _remoteWait is { } wait && wait.InputSerial == _inputSerial
        && ReferenceEquals(_entries[^1], wait.Entry) && wait.Entry.Page == wait.Page && wait.Running()
        && string.Equals(wait.ProfileId, question.Profile.Id, StringComparison.Ordinal);

    /// <summary>Declares the exact owning operation before its bridge can ask a question. There is intentionally
    /// no general “current remote” fallback.</summary>
    private void AwaitServer(LanteZo.Core.Resources.Location location, Func<bool> running)
    {
        // Records a pending wait only for a location owned by the remote host that has a session
        // profile; otherwise it leaves _pendingRemoteWait as it was.
        if (_remote?.Owns(location) == true && location.Session is { } profile)
            _pendingRemoteWait = (profile, running);
    }

    private void BindRemoteWait()
    {
        // Consumes the pending wait once. It snapshots the top entry, its page and the current
        // input serial, which ShowsAtOnce later compares: a question interrupts only while that
        // same entry and page are on top, no further input has arrived, the operation still runs,
        // and the profile matches.
        if (_pendingRemoteWait is not { } pending) return;
        _pendingRemoteWait = null;
        _remoteWait = new RemoteWait(pending.Id, _entries[^1], _entries[^1].Page, _inputSerial, pending.Running);
        // A question for the same profile that arrived before the wait was bound is promoted from
        // the queue, taking the first one queued.
        if (_remoteQuestion is null && _waitingQuestions.FirstOrDefault(
                question => string.Equals(question.Profile.Id, pending.Id, StringComparison.Ordinal)) is { } ready)
        {
            _ = _waitingQuestions.Remove(ready);
            PresentRemoteQuestion(ready);
            Changed?.Invoke();
        }
    }

    private void CancelWaitingQuestions()
    {
        // Iterates a snapshot and then clears the list. The removals that each cancellation posts
        // then find nothing to remove.
        foreach (var question in _waitingQuestions.ToArray()) question.Cancel();
        _waitingQuestions.Clear();
    }

    private void OpenWaitingQuestion(TerminalRemoteQuestion question)
    {
        // Only one foreground question may be open, so the queued one stays where it is and the
        // status explains why.
        if (_remoteQuestion is not null)
        {
            _status = "Another server question is open. Answer it, or press Esc, then choose this one.";
            return;
        }
        _waitingQuestions.Remove(question);
        PresentRemoteQuestion(question);
    }

    /// <summary>
    /// Null when nothing waits, so no note is shown.
    /// </summary>
    private string? WaitingQuestionsNote()
        => _waitingQuestions.Count is 0 ? null : $"{Many(_waitingQuestions.Count, "server question")} waiting: F12 opens Operations.";

    /// <summary>
    /// Short label for a question kind. Host keys are split into changed and new, and secrets into
    /// passphrase and password. Keyboard-interactive questions, and any other kind, fall to the
    /// last arm.
    /// </summary>
    private static string QuestionKindText(TerminalRemoteQuestion question) => question.Kind switch
    {
        TerminalRemoteQuestionKind.HostKey => question.HostKey?.Status == Remote.Sftp.HostKeyStatus.Changed
            ? "changed host key" : "new host key",
        TerminalRemoteQuestionKind.Certificate => "certificate",
        TerminalRemoteQuestionKind.PlainFtp => "unencrypted FTP",
        TerminalRemoteQuestionKind.Secret => question.Secret?.Passphrase == true ? "key passphrase" : "password",
        _ => "sign-in questions"
    };

    /// <summary>
    /// Resets all per-question state before pushing the overlay, so nothing typed for an earlier
    /// question carries over. The 1024 limit matches the secret limit, and _remoteShownAt starts
    /// the key guard in RemotePromptKey.
    /// </summary>
    private void PresentRemoteQuestion(TerminalRemoteQuestion question)
    {
        _remoteQuestion = question;
        _remotePromptStep = 0;
        _remoteOffset = 0;
        _remoteReplies.Clear();
        _remoteProblem = null;
        ClearRemoteSecret();
        PushOverlay(Page.RemotePrompt);
        _field.Set("", 1024, 0, 0);
        _remoteShownAt = Clock();
    }

    /// <summary>
    /// Clears the prompt state, then removes the last RemotePrompt entry even if another page was
    /// pushed above it. It calls ReturnedTo only when that entry was the visible top. A null answer
    /// rejects the question. TryAnswer returning false means the question had already completed, so
    /// the user is told to reconnect.
    /// </summary>
    private void FinishRemoteQuestion(TerminalRemoteAnswer? answer)
    {
        var question = _remoteQuestion;
        _remoteQuestion = null;
        _remoteReplies.Clear();
        ClearRemoteSecret();
        _remoteProblem = null;
        var index = _entries.FindLastIndex(entry => entry.Page == Page.RemotePrompt);
        if (index >= 0)
        {
            // The field of the removed entry is emptied first, so typed text does not stay in it.
            _entries[index].Field.Set("", 4096, 0, 0);
            var visible = index == _entries.Count - 1;
            _entries.RemoveAt(index);
            if (visible) ReturnedTo(false);
        }
        if (question is not null && !question.TryAnswer(answer))
            _status = "The connection question expired. Reopen this location to connect.";
    }

    /// <summary>Keys for the open server question. Secret answers are kept apart from the ordinary text field.</summary>
    private void RemotePromptKey(KeyChord key, string text)
    {
        var question = _remoteQuestion;
        // With no open question, any leftover prompt is closed.
        if (question is null) { FinishRemoteQuestion(null); return; }
        // Esc is handled before the timing guard, so cancelling always works at once.
        if (key == new KeyChord("Escape")) { FinishRemoteQuestion(null); return; }
        // Other keys arriving less than 250 Clock() units after the prompt appeared are dropped,
        // so keystrokes meant for the previous page cannot answer it.
        if (Clock() - _remoteShownAt < 250) return;
        // Scrolls in steps of 5. PageDown is not bounded here; DrawRemotePrompt clamps the offset.
        if (key == new KeyChord("PageUp")) { _remoteOffset = Math.Max(0, _remoteOffset - 5); return; }
        if (key == new KeyChord("PageDown")) { _remoteOffset += 5; return; }
        switch (question.Kind)
        {
            case TerminalRemoteQuestionKind.HostKey or TerminalRemoteQuestionKind.Certificate:
                var changed = question.HostKey?.Status == Remote.Sftp.HostKeyStatus.Changed
                            || question.Certificate?.Status == Remote.Ftp.CertificateStatus.Changed;
                // A changed identity needs the stronger word CHANGE; a new one needs trust.
                var typed = changed ? "CHANGE" : "trust";
                // O or R (plain or shifted) decides only once the confirmation word is in the
                // field. With field "trust", O accepts once and R remembers. With a partly typed
                // field, the letter is typed instead, which is how the r in "trust" gets entered.
                if (key.Mods is KeyMods.None or KeyMods.Shift && key.Key is "O" or "R")
                {
                    if (Typed(FieldText, typed))
                        FinishRemoteQuestion(new TerminalRemoteAnswer(key.Key == "O"
                            ? Remote.Sftp.HostKeyDecision.AcceptOnce : Remote.Sftp.HostKeyDecision.Remember));
                    else if (FieldText.Length == 0)
                        _remoteProblem = changed ? "Type CHANGE first, then O to trust this changed identity until LanteZo exits, or R to remember it."
                            : "Type trust first, then O to trust this identity until LanteZo exits, or R to remember it.";
                    else EditRemoteField(key, text);
                    return;
                }
                EditRemoteField(key, text);
                return;
            case TerminalRemoteQuestionKind.PlainFtp:
                // Plain FTP needs PLAIN in the field, then Enter.
                if (key == new KeyChord("Enter"))
                {
                    if (!Typed(FieldText, "PLAIN")) _remoteProblem = "Type PLAIN to consent to an unencrypted connection.";
                    else FinishRemoteQuestion(new TerminalRemoteAnswer(AllowPlain: true));
                    return;
                }
                EditRemoteField(key, text);
                return;
            case TerminalRemoteQuestionKind.Secret or TerminalRemoteQuestionKind.KeyboardInteractive:
                // A keyboard-interactive prompt marked Visible uses the ordinary field. Secrets
                // and hidden prompts go to _remoteSecret.
                var visiblePrompt = question.Kind == TerminalRemoteQuestionKind.KeyboardInteractive
                                    && _remotePromptStep < question.Prompts.Count && question.Prompts[_remotePromptStep].Visible;
                if (key == new KeyChord("Enter"))
                {
                    var answerText = visiblePrompt ? FieldText : new string(_remoteSecret.Span);
                    if (question.Kind == TerminalRemoteQuestionKind.Secret)
                    {
                        // An empty secret is refused with a hint rather than sent.
                        if (answerText.Length == 0) _remoteProblem = "Enter a secret, or Esc to cancel.";
                        else FinishRemoteQuestion(new TerminalRemoteAnswer(Secret: answerText));
                        return;
                    }
                    // Each keyboard-interactive reply is stored and the inputs are reset before
                    // the step advances. With 2 prompts, the first Enter moves the step to 1 and
                    // the second to 2, which equals the count, so both replies are sent together.
                    // Empty replies are accepted here.
                    _remoteReplies.Add(answerText);
                    ClearRemoteSecret();
                    _field.Set("", 1024, 0, 0);
                    _remoteProblem = null;
                    if (++_remotePromptStep == question.Prompts.Count)
                        FinishRemoteQuestion(new TerminalRemoteAnswer(Replies: _remoteReplies.ToArray()));
                    return;
                }
                if (visiblePrompt) EditRemoteField(key, text);
                else EditRemoteSecret(key, text);
                return;
        }
    }
    private void EditRemoteField(KeyChord key, string text)
    { Edit(key, text); _remoteProblem = null; }
    /// <summary>
    /// The problem is cleared first, so only a refusal from this keystroke is shown.
    /// </summary>
    private void EditRemoteSecret(KeyChord key, string text)
    {
        _remoteProblem = null;
        if (_remoteSecret.Key(key, text) == TerminalSecretField.Outcome.Refused)
            _remoteProblem = "Secret input must be one line of at most 1,024 characters.";
    }
    private void AppendRemoteSecret(string value)
    {
        if (!_remoteSecret.Append(value)) _remoteProblem = "Secret input must be one line of at most 1,024 characters.";
    }
    private void PasteRemotePrompt(string value)
    {
        // Trailing CR/LF is trimmed, so a copied line that ends with a newline still pastes; a
        // line break in the middle is refused.
        var line = value.TrimEnd('\r', '\n');
        if (line.Contains('\r') || line.Contains('\n'))
        { _remoteProblem = "Only one line can be pasted into this question."; return; }
        // Uses the same test as visiblePrompt in RemotePromptKey, so a paste into a hidden prompt
        // lands in the secret buffer and never in the visible field.
        if (_remoteQuestion?.Kind == TerminalRemoteQuestionKind.Secret
                 || (_remoteQuestion?.Kind == TerminalRemoteQuestionKind.KeyboardInteractive
                     && _remotePromptStep < _remoteQuestion.Prompts.Count && !_remoteQuestion.Prompts[_remotePromptStep].Visible))
            AppendRemoteSecret(line);
        else if (_field.PasteLine(line) is { } refusal) _remoteProblem = refusal;
        Changed?.Invoke();
    }
    private void ClearRemoteSecret() => _remoteSecret.Clear();

    /// <summary>
    /// Layout: title on row 0, a scrolling body from row 2 over _height - 6 rows, a scroll note at
    /// _height - 4, input at _height - 3, the problem at _height - 2, and keys on the last row.
    /// </summary>
    private void DrawRemotePrompt(TerminalFrame frame)
    {
        if (_remoteQuestion is not { } question) return;
        var lines = new List<(string Text, FrameTone Tone)>();
        frame.Put(0, 0, "=^.^=  REMOTE / VERIFY BEFORE CONNECTING", true, tone: FrameTone.Accent);
        void detail(string text, FrameTone tone = FrameTone.Default)
        {
            // Each detail is wrapped to the width less the 2-column margin, at least 1 column.
            foreach (var segment in TerminalText.Wrap(TerminalText.Evidence(text), Math.Max(1, _width - 2)))
                lines.Add((segment, tone));
        }
        detail(LanteZo.Core.State.RemoteProtocols.Describe(question.Profile.Protocol) + "  " + question.Profile.Display, FrameTone.Target);
        switch (question.Kind)
        {
            case TerminalRemoteQuestionKind.HostKey:
                var host = question.HostKey!;
                detail($"SSH host key: {host.KeyType} / {host.Status}", FrameTone.Warning);
                detail("Presented  " + host.Fingerprint, FrameTone.Target);
                if (host.KnownFingerprint is { } known) detail("Remembered " + known, FrameTone.Warning);
                if (host.Source is { } hostSource) detail("Earlier trust: " + hostSource, FrameTone.Muted);
                if (host.OtherTypesKnown) detail("Other key types are known for this server.", FrameTone.Warning);
                detail(host.Status == Remote.Sftp.HostKeyStatus.Changed ? "The host key changed. Verify its fingerprint with the server administrator. Type CHANGE before accepting."
                    : "Verify the fingerprint through a separate trusted channel. Type trust before accepting.", FrameTone.Warning);
                break;
            case TerminalRemoteQuestionKind.Certificate:
                var trust = question.Certificate!;
                detail($"TLS certificate: {trust.Status}", FrameTone.Warning);
                detail("Presented SHA256 " + trust.Certificate.Sha256, FrameTone.Target);
                if (trust.PinnedSha256 is { } pin) detail("Earlier pin " + pin, FrameTone.Warning);
                detail("Subject " + trust.Certificate.Subject);
                detail("Issuer " + trust.Certificate.Issuer);
                foreach (var issue in trust.Certificate.Problems) detail("OS validation: " + issue, FrameTone.Warning);
                detail(trust.Status == Remote.Ftp.CertificateStatus.Changed
                    ? "The pinned certificate changed. Verify it independently. Type CHANGE before accepting."
                    : "The OS did not validate this certificate. Verify its SHA256 independently. Type trust before accepting.", FrameTone.Warning);
                break;
            case TerminalRemoteQuestionKind.PlainFtp:
                detail("FTP sends passwords and file data without encryption. Type PLAIN and press Enter to connect.", FrameTone.Warning);
                break;
            case TerminalRemoteQuestionKind.Secret:
                detail(question.Secret?.Passphrase == true ? "SSH key passphrase" : "Remote password", FrameTone.Target);
                if (question.Secret?.Retry == true) detail("The previous secret was rejected. Try again or cancel.", FrameTone.Warning);
                detail("Held in memory for this session. No GUI keychain or saved password is used.", FrameTone.Muted);
                if (question.Profile.Protocol == "sftp" && question.Secret?.Passphrase != true)
                    detail("For SSH agent sign-in, Esc and open the address as sftp+agent://user@host/path.", FrameTone.Muted);
                break;
            case TerminalRemoteQuestionKind.KeyboardInteractive:
                detail(question.Instruction, FrameTone.Muted);
                detail($"Question {_remotePromptStep + 1}/{question.Prompts.Count}: {question.Prompts[_remotePromptStep].Display}", FrameTone.Target);
                break;
        }
        var bodyHeight = Math.Max(1, _height - 6);
        // Clamps the offset PageDown left unbounded. With 30 lines and _height 20, bodyHeight is
        // 14 and the offset may be at most 16.
        _remoteOffset = Math.Clamp(_remoteOffset, 0, Math.Max(0, lines.Count - bodyHeight));
        for (var index = 0; index < bodyHeight && _remoteOffset + index < lines.Count; index++)
            frame.Put(2 + index, 1, lines[_remoteOffset + index].Text, false, _width - 2, lines[_remoteOffset + index].Tone);
        // The scroll note appears only when the details overflow, for example "Details 17-30/30
        // PgUp/PgDn".
        if (lines.Count > bodyHeight)
            frame.Put(_height - 4, 0, $"Details {_remoteOffset + 1}-{Math.Min(lines.Count, _remoteOffset + bodyHeight)}/{lines.Count}  PgUp/PgDn", false, tone: FrameTone.Muted);
        var typeRequired = question.Kind is TerminalRemoteQuestionKind.HostKey or TerminalRemoteQuestionKind.Certificate
                         or TerminalRemoteQuestionKind.PlainFtp;
        var secretInput = question.Kind == TerminalRemoteQuestionKind.Secret
                         || (question.Kind == TerminalRemoteQuestionKind.KeyboardInteractive && !question.Prompts[_remotePromptStep].Visible);
        var changed = question.HostKey?.Status == Remote.Sftp.HostKeyStatus.Changed
                     || question.Certificate?.Status == Remote.Ftp.CertificateStatus.Changed;
        // The plain field is shown for kinds that need a typed word, labelled with that word, and
        // for visible keyboard-interactive prompts.
        if (typeRequired || (question.Kind == TerminalRemoteQuestionKind.KeyboardInteractive && secretInput is false))
            PutField(frame, _height - 3, typeRequired ? TypeWordLabel(question.Kind == TerminalRemoteQuestionKind.PlainFtp ? "PLAIN" : changed ? "CHANGE" : "trust") : "Answer > ", FrameTone.Target);
        else if (secretInput is true)
        {
            frame.Put(_height - 3, 0, "Secret > ", false, tone: FrameTone.Target);
            // Shows one dot per secret character, capped to the space left on the row, and places
            // the cursor after the last dot.
            var width = Math.Min(_remoteSecret.Length, _width - "Secret > ".Length - 2);
            frame.Put(_height - 3, "Secret > ".Length, new string('•', width), false, tone: FrameTone.Target);
            frame.Cursor = ("Secret > ".Length + width, _height - 3);
        }
        if (_remoteProblem is { } problem) frame.Put(_height - 2, 0, TerminalText.Evidence(problem), false, tone: FrameTone.Warning);
        // The key hint follows the kind. Host key and certificate questions pass a long and a
        // short wording to FitKeys.
        frame.Put(_height - 1, 0, question.Kind switch
        {
            TerminalRemoteQuestionKind.HostKey or TerminalRemoteQuestionKind.Certificate
                => FitKeys(_width, "O Trust until LanteZo exits   R Remember verified fingerprint   Esc Reject",
                              "O Trust until exit   R Remember fingerprint   Esc Reject"),
            TerminalRemoteQuestionKind.PlainFtp => "Enter Connect unencrypted   Esc Reject",
            _ => "Enter Continue   Backspace Erase   Ctrl+U Clear   Esc Cancel"
        }, false, tone: FrameTone.Accent);
    }

    /// <summary>
    /// Draws the review page for a registry value rename only when both the pending rename and its
    /// value snapshot exist. An empty value name is shown as (Default).
    /// </summary>
    private void DrawRegistryRenameValueReview(TerminalFrame frame)
    {
        if (_registryRenameValue is not { } rename || _registryRenameSnapshot is not { } snapshot) return;
        frame.Put(0, 0, "=^.^=  REGISTRY / REVIEW VALUE RENAME", true, tone: FrameTone.Accent);
        frame.Put(1, 0, "VIEW  " + TerminalText.Evidence(WindowsRegistryProvider.ViewLabel(rename.Parent.Session)), false, tone: FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        var sourceName = rename.SourceName.Length == 0 ? "(Default)" : rename.SourceName;
        var targetName = rename.TargetName.Length == 0 ? "(Default)" : rename.TargetName;
        var lines = new List<(string Text, FrameTone Tone)>
        {
            ("PARENT key  " + TerminalText.PathEvidence(rename.Parent.Path), FrameTone.Target),
            ("SOURCE value  " + TerminalText.PathEvidence(rename.Parent.Path, '\\', sourceName), FrameTone.Warning),
            ("TARGET value  " + TerminalText.PathEvidence(rename.Parent.Path, '\\', targetName), FrameTone.Target),
            ("NATIVE type  " + RegistryValueCodec.TypeName(snapshot.Type) + " (preserved)", FrameTone.Default),
            ("EXACT bytes  " + UiCount(snapshot.Data.Length) + "  ·  SHA-256 " + _registryRenameDigest, FrameTone.Default),
            ("", FrameTone.Default),
            ("SCOPE  Copy this value under the new name, then remove the old one.", FrameTone.Default),
            ("CONFLICT  Changed source or occupied target refuses before copying.", FrameTone.Warning),
            ("PARTIAL  If source removal fails, both names remain; inspect Operations.", FrameTone.Warning),
            ("OUTCOME  Job journal and guarded Undo after a complete rename.", FrameTone.Muted)
        };
        // Extra scalar lines are added only for names that TerminalText says need them.
        if (TerminalText.NeedsScalarEvidence(rename.SourceName))
            lines.Insert(2, ("Source scalars  " + TerminalText.ScalarEvidence(rename.SourceName), FrameTone.Muted));
        if (TerminalText.NeedsScalarEvidence(rename.TargetName))
            lines.Insert(3, ("Target scalars  " + TerminalText.ScalarEvidence(rename.TargetName), FrameTone.Muted));
        DrawDetails(frame, lines, 3, _height - 3);
        // Status row precedence: a recorded problem first, then a warning if
        // RegistryValueRenameCurrent finds the listing or focus changed, and only then the Y
        // prompt.
        if (_registryRenameProblem is { } problem)
            frame.Put(_height - 3, 0, TerminalText.Evidence(problem), false, _width, FrameTone.Warning);
        else if (!RegistryValueRenameCurrent(rename))
            frame.Put(_height - 3, 0, "Listing or focus changed; cancel and review again.", false, tone: FrameTone.Warning);
        else
            frame.Put(_height - 3, 0, FitKeys(_width, "Y submits this rename; the job rechecks bytes and target absence.",
                "Y submits; the job rechecks bytes and target absence."), false, tone: FrameTone.Success);
        frame.Put(_height - 2, 0, "Up/Down PgUp/PgDn scroll; approval is a separate keypress.", false, tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, "Y Rename value   Esc Edit name", false, tone: FrameTone.Accent);
    }
}

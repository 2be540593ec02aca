/*
 * Draws the private archive edit screen and its read-only evidence page, and runs the dialog that
 * creates a folder or renames a member inside an archive. The open methods check that the listing
 * is complete, then go through WhenLocationAllowed, which calls back with pathChecked set to true.
 * Only then is an ArchiveFolderScreen created, the input field set, the page switched and
 * preparation started. Key and paste handling move the screen through the Password,
 * Preparing/Ready and Submitting stages, and an accepted password restarts preparation with that
 * password. Every background task is recorded on the screen and in the session-wide dictionary, so
 * closing can defer disposal and shutdown can wait for all of them.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Edit;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Archives;
using LanteZo.Recovery;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
	/// <summary>
	/// Reads _archiveEdit once into a local, so one screen object is used for the whole draw even
	/// if the field is replaced meanwhile. When the paths page is open it takes over the frame and
	/// none of the review layout below is drawn.
	/// </summary>
	void DrawArchiveEdit(TerminalFrame frame)
	{
		ArchiveEditScreen? screen = _archiveEdit;
		if (screen is null)
			return;
		if (screen.PathsOpen)
		{
			DrawArchiveEditPaths(frame, screen);
			return;
		}
		frame.Put(0, 0, "=^.^=  PRIVATE ARCHIVE EDIT", emphasis: true, tone: FrameTone.Accent);
		frame.Put(2, 0, TerminalText.TailCell("ARCHIVE  " + TerminalText.PathEvidence(screen.Path), _width), tone: FrameTone.Target);
		PutArchiveEditNote(frame, 3, "Your editor changes a retained private copy. LanteZo writes the archive only after Commit.", FrameTone.Muted);
		EditSessionRecord? session = screen.Session;
		if (session is not null)
		{
			frame.Put(5, 0, TerminalText.TailCell("MEMBER   " + TerminalText.PathEvidence(session.MemberDisplay, TerminalText.PathStyle.Unix), _width), tone: FrameTone.Target);
			frame.Put(6, 0, TerminalText.TailCell("COPY     " + TerminalText.PathEvidence(session.WorkingPath), _width), tone: FrameTone.Mark);
			// At most 16 characters of the base hash are shown, and Math.Min guards shorter
			// strings: a 64-character hex digest becomes its first 16 characters plus an ellipsis.
			// A null working record reads "checking", and the success tone appears only for
			// Modified.
			frame.Put(7, 0, $"Working copy: {screen.Working?.State.ToString() ?? "checking"}    Base SHA-256 {session.BaseSha256[..Math.Min(16, session.BaseSha256.Length)]}…", tone: screen.Working?.State == EditState.Modified ? FrameTone.Success : FrameTone.Muted);
		}
		switch (screen.Stage)
		{
			case ArchiveEditStage.Password:
				PutArchiveEditNote(frame, 9, screen.PasswordRetry ? "Wrong password or archive changed. Try again or Esc to keep the edit." : "Existing archive password; held only for this review and the verified Commit.", screen.PasswordRetry ? FrameTone.Warning : FrameTone.Muted);
				frame.Put(ModeCells, 0, "Password > ", emphasis: true, tone: FrameTone.Target);
				// Caps the mask so it fits the row. At width 40 with the 11-character prompt, at
				// most 27 dots are shown, so a 30-character secret still shows 27. The cursor is
				// clamped to the last column. Only the length of the secret is revealed, never its
				// characters.
				int visible = Math.Min(_archiveEditSecret.Length, Math.Max(0, _width - "Password > ".Length - 2));
				frame.Put(ModeCells, "Password > ".Length, new string('•', visible), emphasis: true, tone: FrameTone.Target);
				frame.Cursor = (Math.Min(_width - 1, "Password > ".Length + visible), ModeCells);
				break;
			case ArchiveEditStage.ConfirmCommit:
				PutArchiveEditNote(frame, 9, screen.ArchiveCheck == CommitCheck.ArchiveChanged
					? "Archive changed; this member's bytes and metadata still match. Type rebase, then press Enter, to apply to the current archive."
					: "The complete archive and member match the baseline. Enter commits the sealed private copy.",
					screen.ArchiveCheck == CommitCheck.ArchiveChanged ? FrameTone.Warning : FrameTone.Success);
				// The typed-word field is drawn only when the archive changed, so an unchanged
				// archive commits on Enter without typing rebase.
				if (screen.ArchiveCheck == CommitCheck.ArchiveChanged)
					PutField(frame, ModeCells, TypeWordLabel("rebase"), FrameTone.Warning);
				break;
			case ArchiveEditStage.SaveCopy:
				PutArchiveEditNote(frame, 9, "Save an independent new local file; the archive and edit session stay as they are.", FrameTone.Muted);
				PutField(frame, ModeCells, "New local path > ", FrameTone.Target);
				break;
			case ArchiveEditStage.ConfirmDiscard:
				PutArchiveEditNote(frame, 9, "Discard deletes the reviewed private working file. It does not change the archive.", FrameTone.Warning);
				PutField(frame, ModeCells, TypeWordLabel("discard"), FrameTone.Warning);
				break;
			// Covers Ready and the progress stages, which have no input field of their own. Only
			// Failed is drawn in the warning tone.
			default:
				PutArchiveEditNote(frame, 9, screen.Stage switch
				{
					ArchiveEditStage.Preparing => "Checking the complete archive and making a private member copy…",
					ArchiveEditStage.ReadingWorking => "Checking the complete private working file…",
					ArchiveEditStage.ReadingArchive => "Reading the complete current archive and its member metadata…",
					ArchiveEditStage.Capturing => "Rechecking the archive and sealing a private commit snapshot…",
					ArchiveEditStage.Committing => "Commit job accepted. F12 shows its journal and archive outcome.",
					ArchiveEditStage.SavingCopy => "Writing a separate local copy…",
					ArchiveEditStage.Discarding => "Removing the reviewed private edit…",
					ArchiveEditStage.Failed => "This edit could not be opened; retained private files remain for recovery.",
					_ => "Enter opens the editor or reviews a modified copy for Commit.",
				}, screen.Stage == ArchiveEditStage.Failed ? FrameTone.Warning : FrameTone.Default);
				break;
		}
		// The test is on Problem, but the text drawn is screen.Message.Shown.
		if (!string.IsNullOrWhiteSpace(screen.Problem))
			PutMessage(frame, _height - 4, 2, screen.Message.Shown, screen.Stage == ArchiveEditStage.Failed ? FrameTone.Warning : FrameTone.Accent);
		// The F3 hint appears only when a session exists and the stage is Ready or ConfirmCommit.
		if (session is not null && screen.Stage is ArchiveEditStage.Ready or ArchiveEditStage.ConfirmCommit)
			frame.Put(_height - 2, 0, "F3 Paths: full archive, member, copy and SHA-256 evidence", tone: FrameTone.Target);
		// FitKeys is passed a long and a short key legend for the current width. Stages without a
		// listed legend share the fallback.
		frame.Put(_height - 1, 0, screen.Stage switch
		{
			ArchiveEditStage.Ready => FitKeys(_width,
				"Enter Edit/Review Commit   F4 Editor   F5 Save copy   F8 Discard   Esc Keep edit",
				"Enter Review  F4 Edit  F5 Copy  F8 Discard  Esc Keep"),
			ArchiveEditStage.Password => FitKeys(_width,
				"Enter Unlock   Backspace Erase   Ctrl+U Clear   Esc Keep edit",
				"Enter Unlock  Bksp Erase  Ctrl+U Clear  Esc Keep"),
			ArchiveEditStage.ConfirmCommit => "Enter Commit after review   Esc Keep edit",
			ArchiveEditStage.SaveCopy => "Enter Save new copy   Esc Back",
			ArchiveEditStage.ConfirmDiscard => "Enter Discard after typing   Esc Back",
			ArchiveEditStage.Committing => "F12 Operations   Esc Leave review (job continues)",
			_ => "F12 Operations   Esc Keep private edit",
		}, tone: FrameTone.Accent);
	}

	/// <summary>
	/// Wraps to one column less than the width, with a floor of 1 so a tiny terminal never gives a
	/// zero width. Only the first two wrapped lines are drawn, and the rest is dropped.
	/// </summary>
	void PutArchiveEditNote(TerminalFrame frame, int row, string text, FrameTone tone)
	{
		int shown = 0;
		foreach (string line in TerminalText.WordWrap(text, Math.Max(1, _width - 1)).Take(2))
			frame.Put(row + shown++, 0, line, tone: tone);
	}

	/// <summary>
	/// Builds the whole evidence text as (text, tone) pairs first, then draws only the window that
	/// fits the current scroll offset.
	/// </summary>
	void DrawArchiveEditPaths(TerminalFrame frame, ArchiveEditScreen screen)
	{
		frame.Put(0, 0, "=^.^=  PRIVATE ARCHIVE / PATHS", emphasis: true, tone: FrameTone.Accent);
		frame.Put(2, 0, "Read-only evidence. Enter cannot commit from this page.", tone: FrameTone.Muted);
		List<(string Text, FrameTone Tone)> lines = [];
		if (!string.IsNullOrEmpty(screen.Problem))
		{
			lines.Add(("NOTICE", FrameTone.Accent));
			lines.AddRange(TerminalText.WordWrap(screen.Message.Shown, Math.Max(1, _width - 2)).Select(line => (line, FrameTone.Warning)));
			lines.Add((string.Empty, FrameTone.Default));
		}
		// Each section is a heading, its wrapped path or hash value, and a blank separator line.
		// Because the ARCHIVE section is always added, the list is never empty.
		void Section(string heading, string value, FrameTone tone)
		{
			lines.Add((heading, FrameTone.Accent));
			lines.AddRange(TerminalText.WordWrap("- " + TerminalText.PathEvidence(value, TerminalText.LocalPathStyle), Math.Max(1, _width - 4)).Select(line => (line, tone)));
			lines.Add((string.Empty, FrameTone.Default));
		}
		void Hash(string heading, string hash, FrameTone tone)
		{
			lines.Add((heading, FrameTone.Accent));
			lines.AddRange(TerminalText.WordWrap("- SHA256 " + hash, Math.Max(1, _width - 4)).Select(line => (line, tone)));
			lines.Add((string.Empty, FrameTone.Default));
		}
		Section("ARCHIVE (Commit writes this file)", screen.Path, FrameTone.Target);
		if (screen.Session is { } session)
		{
			Section("MEMBER (inside archive)", session.MemberDisplay, FrameTone.Target);
			Section("PRIVATE COPY (Commit reads this file)", session.WorkingPath, FrameTone.Mark);
			Hash("BASE MEMBER SHA-256", session.BaseSha256, FrameTone.Muted);
		}
		if (screen.ReviewedSha256 is { } reviewedHash)
			Hash("REVIEWED ARCHIVE SHA-256", reviewedHash, FrameTone.Success);
		// Leaves six rows for the header and footer, with at least one evidence row. The offset is
		// clamped in place: with 20 lines and height 12, rows is 6 and the largest offset is 14,
		// so a stored 30 becomes 14.
		int rows = Math.Max(1, _height - 6);
		screen.PathsOffset = Math.Clamp(screen.PathsOffset, 0, Math.Max(0, lines.Count - rows));
		for (int row = screen.PathsOffset; row < Math.Min(lines.Count, screen.PathsOffset + rows); row++)
			frame.Put(3 + row - screen.PathsOffset, 0, lines[row].Text, tone: lines[row].Tone);
		// The footer range is 1-based. At offset 14 with 20 lines, it reads 15-20/20.
		frame.Put(_height - 2, 0, $"Evidence lines {UiCount(screen.PathsOffset + 1)}-{UiCount(Math.Min(lines.Count, screen.PathsOffset + rows))}/{UiCount(lines.Count)}", tone: FrameTone.Muted);
		frame.Put(_height - 1, 0, "Up/Down PgUp/PgDn Scroll  Home/End Jump  Esc/F3 Review", tone: FrameTone.Accent);
	}

	/// <summary>
	/// Stays true while any tracked folder or rename task has not yet completed.
	/// </summary>
	bool ArchiveFolderWorkActive => !_archiveFolderTasks.IsEmpty;

	/// <summary>
	/// Records the task on the screen, so closing can delay disposing its cancellation source. It
	/// also records the task in the session dictionary used by ArchiveFolderWorkActive and
	/// DrainArchiveFolderTasks.
	/// </summary>
	void TrackArchiveFolder(ArchiveFolderScreen screen, Task task)
	{
		screen.Tasks.Add(task);
		_archiveFolderTasks.TryAdd(task, 0);
		// The continuation is given CancellationToken.None so it always runs, and it removes the
		// finished task. When exit-when-idle is set, it posts Update to the owner so the exit
		// check runs again once work drains.
		_ = task.ContinueWith(finished =>
		{
			_archiveFolderTasks.TryRemove(finished, out _);
			if (Volatile.Read(ref _exitWhenIdle))
				_owner.TryPost(Update);
		}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
	}

	/// <summary>
	/// Async completions call this before touching state. A disposed session, a closed screen, or a
	/// screen that has since been replaced all make the result false, and such a result is ignored.
	/// </summary>
	bool ArchiveFolderCurrent(ArchiveFolderScreen screen)
		=> !_disposed && !screen.Closed && ReferenceEquals(_archiveFolder, screen);

	void OpenArchiveFolder() => OpenArchiveFolder(false);

	/// <summary>
	/// The guards run in order: foreground or exit, pending listing, then listing state.
	/// WaitForListing re-enters through the parameterless overload, so the path check runs again
	/// afterwards. The listing must be complete, not refreshing and free of issues.
	/// </summary>
	void OpenArchiveFolder(bool pathChecked)
	{
		if (_foregroundLost || ExitPending()) return;
		if (WaitForListing(() => OpenArchiveFolder())) return;
		Location? location = Active.Location;
		if (location is null || !InArchiveLocation(location) || Active.State != ListingState.Complete || Active.IsRefreshing || Active.Issues.Count != 0)
		{
			_status = "Wait for a complete archive listing before creating a folder.";
			return;
		}
		if (!pathChecked)
		{
			// Defers to the location check, which re-enters with pathChecked true. This method
			// therefore runs twice for one open.
			WhenLocationAllowed(location, PanelAsNow(), () => OpenArchiveFolder(true), null, null, null);
			return;
		}
		// Any earlier folder screen is closed first, which cancels its work before the new screen
		// replaces it.
		CloseArchiveFolder();
		// The third argument is null because folder creation has no existing member; the rename
		// path passes the focused member here instead.
		ArchiveFolderScreen screen = _archiveFolder = new(Active, location, null);
		_field.Set("", 255, 0, 0);
		_page = Page.ArchiveFolder;
		TrackArchiveFolder(screen, PrepareArchiveFolderAsync(screen, null));
	}

	void OpenArchiveRename() => OpenArchiveRename(false);

	/// <summary>
	/// Follows the same two-pass flow as folder creation, but it also needs a provider to resolve
	/// the focused entry.
	/// </summary>
	void OpenArchiveRename(bool pathChecked)
	{
		if (_foregroundLost || ExitPending()) return;
		if (WaitForListing(() => OpenArchiveRename())) return;
		Location? location = Active.Location;
		if (location is null || !InArchiveLocation(location) || Active.Provider is null
			|| Active.State != ListingState.Complete || Active.IsRefreshing || Active.Issues.Count != 0)
		{
			_status = "Wait for a complete archive listing before renaming a member.";
			return;
		}
		if (!pathChecked)
		{
			WhenLocationAllowed(location, PanelAsNow(), () => OpenArchiveRename(true), null, null, null);
			return;
		}
		// Marks must be cleared, and exactly the focused entry is used. It must be a file or
		// directory and carry neither the NotContent nor the Link flag.
		if (Active.MarkedCount != 0 || !Active.TryGetFocused(out EntryData source) ||
			source.Kind is not (EntryKind.File or EntryKind.Directory) || source.Has(EntryFlags.NotContent | EntryFlags.Link))
		{
			_status = "Focus one ordinary archive member and clear marks before renaming it.";
			return;
		}
		ItemRef item = Active.Provider.GetItemRef(location, source);
		// A member without an archive revision cannot be renamed. The provider's own mutation
		// problem is shown when it gives one, otherwise a refresh hint.
		if (item.ArchiveRevision is null)
		{
			_status = item.ArchiveMutationProblem ?? "Refresh this archive before renaming its member.";
			return;
		}
		CloseArchiveFolder();
		ArchiveFolderScreen screen = _archiveFolder = new(Active, location, item);
		SetRenameField(_field, source.Name, source.Kind == EntryKind.Directory);
		_page = Page.ArchiveFolder;
		TrackArchiveFolder(screen, PrepareArchiveFolderAsync(screen, null));
	}

	/// <summary>
	/// Ignored for stale screens. The secret is cleared first, so a retry starts from an empty
	/// field rather than the rejected text.
	/// </summary>
	void ShowArchiveFolderPassword(ArchiveFolderScreen screen, bool retry)
	{
		if (!ArchiveFolderCurrent(screen)) return;
		ClearArchiveFolderSecret();
		screen.PasswordRetry = retry;
		screen.Stage = ArchiveFolderStage.Password;
		screen.Problem = retry
			? "That password did not unlock a verifiable archive. Try again or Esc to leave it unchanged."
			: "Enter this archive's existing password to review its complete member set.";
		Changed?.Invoke();
	}

	/// <summary>
	/// Acts only on the current screen in the Password stage. An empty secret only sets a hint.
	/// </summary>
	void AcceptArchiveFolderPassword(ArchiveFolderScreen screen)
	{
		if (!ArchiveFolderCurrent(screen) || screen.Stage != ArchiveFolderStage.Password)
			return;
		if (_archiveFolderSecret.Length == 0)
		{
			screen.Problem = "Enter the existing archive password or Esc to leave it unchanged.";
			return;
		}
		ArchiveJobPassword password;
		try
		{
			// If building the job password throws ArgumentException, its message is shown and the
			// secret is kept, so the user can correct it.
			password = new(_archiveFolderSecret.Span);
		}
		catch (ArgumentException error)
		{
			screen.Problem = error.Message;
			return;
		}
		// The typed secret is cleared once it has been copied into the job password, before
		// preparation restarts with that password.
		ClearArchiveFolderSecret();
		screen.Stage = ArchiveFolderStage.Preparing;
		screen.Problem = null;
		TrackArchiveFolder(screen, PrepareArchiveFolderAsync(screen, password));
	}

	/// <summary>
	/// Append refuses input that breaks the one-line, 1,024-character limit. The field is then left
	/// as it was and only a problem is set.
	/// </summary>
	void AppendArchiveFolderSecret(ArchiveFolderScreen screen, string value)
	{
		if (!_archiveFolderSecret.Append(value))
		{
			screen.Problem = "Password input must be one line of at most 1,024 characters.";
			return;
		}
		screen.Problem = null;
	}

	void ClearArchiveFolderSecret() => _archiveFolderSecret.Clear();

	/// <summary>
	/// Escape is checked before anything else, so it always closes the dialog, even while a
	/// submission is running. In that case the status points to F12, because a job may already be
	/// registered.
	/// </summary>
	void ArchiveFolderKey(KeyChord key, string? text)
	{
		ArchiveFolderScreen? screen = _archiveFolder;
		if (screen is null)
			return;
		if (key == new KeyChord("Escape"))
		{
			bool submitting = screen.Stage == ArchiveFolderStage.Submitting;
			CloseArchiveFolder();
			if (submitting)
				_status = "Submission closed; check F12 for a registered archive job.";
			return;
		}
		if (key == new KeyChord("F3") && !string.IsNullOrEmpty(screen.Problem))
		{
			OpenFullMessage(screen.Rename ? "RENAME ARCHIVE MEMBER" : "NEW ARCHIVE FOLDER", TerminalText.Evidence(screen.Problem));
			return;
		}
		// In the Password stage every key is consumed. Enter accepts the password, and other keys
		// go to the secret field, whose Outcome decides whether the problem is cleared or set.
		if (screen.Stage == ArchiveFolderStage.Password)
		{
			if (key == new KeyChord("Enter"))
			{
				AcceptArchiveFolderPassword(screen);
				return;
			}
			switch (_archiveFolderSecret.Key(key, text))
			{
				case TerminalSecretField.Outcome.Changed:
					screen.Problem = null;
					break;
				case TerminalSecretField.Outcome.Refused:
					screen.Problem = "Password input must be one line of at most 1,024 characters.";
					break;
			}
			return;
		}
		// In Submitting and Failed only Escape and F3 above have any effect.
		if (screen.Stage is not (ArchiveFolderStage.Preparing or ArchiveFolderStage.Ready))
			return;
		if (key == new KeyChord("Enter"))
		{
			// When CanAccept is false, Enter only sets _sizeBlockedApproval and submits nothing.
			if (!CanAccept)
			{
				_sizeBlockedApproval = true;
				return;
			}
			if (screen.Stage == ArchiveFolderStage.Ready)
				SubmitArchiveFolder(screen);
			else
				screen.Problem = "The complete archive review is still running; wait before creating a folder.";
			return;
		}
		// The problem is cleared only when the key actually changed the field text, so cursor
		// moves keep the message.
		string before = FieldText;
		Edit(key, text);
		if (FieldText != before)
			screen.Problem = null;
	}

	/// <summary>
	/// For the password, trailing CR and LF from the paste are dropped before appending. For the
	/// name field, PasteLine's result replaces the problem text.
	/// </summary>
	void PasteArchiveFolder(string value)
	{
		ArchiveFolderScreen? screen = _archiveFolder;
		if (screen is null)
			return;
		if (screen.Stage == ArchiveFolderStage.Password)
			AppendArchiveFolderSecret(screen, value.TrimEnd('\r', '\n'));
		else if (screen.Stage is ArchiveFolderStage.Preparing or ArchiveFolderStage.Ready)
			screen.Problem = _field.PasteLine(value);
	}

	/// <summary>
	/// Needs a finished review. A name made only of slashes, such as "///", is refused, but an
	/// accepted name is submitted untrimmed.
	/// </summary>
	void SubmitArchiveFolder(ArchiveFolderScreen screen)
	{
		if (!ArchiveFolderCurrent(screen) || screen.Stage != ArchiveFolderStage.Ready || screen.Review is null)
			return;
		string leaf = FieldText;
		if (leaf.TrimEnd('/').Length == 0)
		{
			screen.Problem = screen.Rename ? "Enter a new member name." : "Enter a folder name.";
			return;
		}
		screen.Stage = ArchiveFolderStage.Submitting;
		screen.Problem = null;
		TrackArchiveFolder(screen, SubmitArchiveFolderAsync(screen, leaf));
	}

	/// <summary>
	/// Runs under the _admission lock. Closed is set first so ArchiveFolderCurrent rejects any late
	/// callback, then work is cancelled and the review disposed.
	/// </summary>
	void CloseArchiveFolder()
	{
		lock (_admission)
		{
			ArchiveFolderScreen? screen = _archiveFolder;
			if (screen is not null)
			{
				screen.Closed = true;
				screen.Stop.Cancel();
				screen.Review?.Dispose();
				screen.Review = null;
				// Disposing the cancellation source waits until every tracked task of this screen
				// has finished, so no running task sees it disposed. Without tasks it is disposed
				// at once.
				if (screen.Tasks.Count != 0)
					_ = Task.WhenAll(screen.Tasks).ContinueWith(_ => screen.Stop.Dispose(), TaskScheduler.Default);
				else
					screen.Stop.Dispose();
			}
			// The secret, the page and the field are reset even when no screen was open.
			ClearArchiveFolderSecret();
			_archiveFolder = null;
			ClosePage(Page.ArchiveFolder, Page.Panels);
			_field.Set(string.Empty, 4096, 0, 0);
		}
	}

	/// <summary>
	/// Blocks the caller until the tasks present at the time of the snapshot finish. Tasks added
	/// later are not waited for.
	/// </summary>
	void DrainArchiveFolderTasks()
	{
		Task[] snapshot = _archiveFolderTasks.Keys.ToArray();
		if (snapshot.Length != 0)
			Task.WhenAll(snapshot).GetAwaiter().GetResult();
	}

	void DrawArchiveFolder(TerminalFrame frame)
	{
		ArchiveFolderScreen? screen = _archiveFolder;
		if (screen is null)
			return;
		frame.Put(0, 0, screen.Rename ? "=^.^=  RENAME ARCHIVE MEMBER" : "=^.^=  NEW ARCHIVE FOLDER", emphasis: true, tone: FrameTone.Accent);
		frame.Put(2, 0, TerminalText.TailCell("ARCHIVE  " + TerminalText.PathEvidence(screen.Folder.Container?.Path ?? string.Empty), _width), tone: FrameTone.Target);
		// The root folder has an empty path and is shown as "/". Other folders get a trailing
		// slash, so "docs" shows as "docs/".
		frame.Put(3, 0, TerminalText.TailCell("INSIDE   " + TerminalText.PathEvidence(screen.Folder.Path.Length == 0 ? "/" : screen.Folder.Path + "/"), _width), tone: FrameTone.Target);
		frame.Put(5, 0, screen.Rename
			? FitKeys(_width,
				"Rename one exact member or folder tree. Siblings remain; an occupied name is refused.",
				"Rename one member or tree; an occupied name is refused.")
			: FitKeys(_width,
				"Create one stored folder entry. Use / for nested folders; existing files and folders stay.",
				"Create one folder entry (a/b nests); existing items stay."), limit: _width, tone: FrameTone.Muted);
		// The password row uses the same masking and cursor clamp as the edit screen, but on fixed
		// row 9.
		if (screen.Stage == ArchiveFolderStage.Password)
		{
			frame.Put(7, 0, screen.PasswordRetry
				? FitKeys(_width, "Wrong password or archive changed. Try again or Esc to leave it unchanged.", "Wrong password or archive changed. Try again or Esc.")
				: FitKeys(_width, "Existing archive password; held only for this reviewed command.", "Archive password; held only for this reviewed command."),
				limit: _width, tone: screen.PasswordRetry ? FrameTone.Warning : FrameTone.Muted);
			frame.Put(9, 0, TerminalText.PadCell("Password > ", _width), emphasis: true, tone: FrameTone.Target);
			int visible = Math.Min(_archiveFolderSecret.Length, Math.Max(0, _width - "Password > ".Length - 2));
			frame.Put(9, "Password > ".Length, new string('•', visible), emphasis: true, tone: FrameTone.Target);
			frame.Cursor = (Math.Min(_width - 1, "Password > ".Length + visible), 9);
		}
		else if (screen.Stage is ArchiveFolderStage.Preparing or ArchiveFolderStage.Ready)
			PutField(frame, 8, screen.Rename ? "New name > " : "Name > ", FrameTone.Target);
		else
			PutIdleField(frame, 8, screen.Rename ? "New name > " : "Name > ", FrameTone.Target);
		frame.Put(11, 0, screen.Stage switch
		{
			ArchiveFolderStage.Preparing => "Checking the complete archive and its confined writer…",
			ArchiveFolderStage.Password => FitKeys(_width,
				"The password is masked and never stored in the workspace or journal.",
				"The password is masked; no workspace or journal keeps it."),
			ArchiveFolderStage.Ready => screen.Rename
				? FitKeys(_width,
					"Ready to review this exact rename; Enter submits its native job.",
					"Ready: Enter submits this exact rename as a native job.")
				: FitKeys(_width,
					"Ready to review this exact new folder; Enter submits its native job.",
					"Ready: Enter submits this exact new folder as a native job."),
			ArchiveFolderStage.Submitting => "Checking the resulting member scope and submitting the job…",
			_ => FitKeys(_width,
				"This archive command was refused; the archive remains available for reading and extraction.",
				"This command was refused; the archive stays readable."),
		}, limit: _width, tone: screen.Stage == ArchiveFolderStage.Failed ? FrameTone.Warning : FrameTone.Muted);
		// The problem text goes six rows from the bottom, in the warning tone only when the stage
		// is Failed.
		if (!string.IsNullOrEmpty(screen.Problem))
			PutMessage(frame, _height - 6, 4, TerminalText.Evidence(screen.Problem), screen.Stage == ArchiveFolderStage.Failed ? FrameTone.Warning : FrameTone.Muted);
		frame.Put(_height - 1, 0, screen.Stage switch
		{
			ArchiveFolderStage.Password => "Enter Unlock   Backspace Erase   Ctrl+U Clear   Esc Cancel",
			ArchiveFolderStage.Preparing => FitKeys(_width,
				"Checking the archive…   Ctrl+U Clear   Esc Keep archive unchanged",
				"Checking…  Ctrl+U Clear  Esc Keep"),
			ArchiveFolderStage.Submitting => "Submitting…   Esc Close",
			ArchiveFolderStage.Failed => (screen.Rename ? "Rename refused" : "Folder refused") + "   Esc Back",
			_ => screen.Rename
				? FitKeys(_width,
					"Enter Rename reviewed member   Ctrl+U Clear   Esc Keep archive unchanged",
					"Enter Rename member  Ctrl+U Clear  Esc Keep")
				: FitKeys(_width,
					"Enter Create reviewed folder   Ctrl+U Clear   Esc Keep archive unchanged",
					"Enter Create folder  Ctrl+U Clear  Esc Keep"),
		}, tone: FrameTone.Accent);
	}

	/// <summary>
	/// Reports 0 when no archive service is present.
	/// </summary>
	internal int RetainedArchiveIndexes => _archives?.RetainedIndexes ?? 0;
}

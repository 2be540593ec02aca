/*
 * Opens a hex editor on a background thread and pairs it with the first pending journal matching
 * the file's path, length and identity. It then runs a modal dialog loop: Stage, Undo, Redo and
 * Save change the held editor, and a shared Render rebuilds the dump and the staged list. Save and
 * recovery run on the thread pool inside a direct-mutation scope from the job service. An
 * interrupted save fills the captured interrupted and inspection locals, which the button checks
 * read, so the dialog switches to recovery. A separate recovery list inspects the selected journal
 * under a generation counter that drops stale results, then reloops after each action.
 */
using System.Globalization;
using System.Text;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;
using LanteZo.Terminal;

namespace LanteZo.App.Views;

/// <summary>
/// Edit as hex and Hex recovery. The focused local file is edited through the terminal's hex editor:
/// bytes are staged over the held file at an offset, undone and redone, and saved in place behind
/// the hex save journal. A save that stopped after its journal was written is finished or rolled
/// back through that journal, in the editor or from the recovery list.
/// </summary>
internal static class HexEditDialog
{
    /// <summary>
    /// Sixteen rows of sixteen bytes, so the dump shows at most 256 bytes at a time.
    /// </summary>
    private const int Rows = 16, PerRow = 16;
    private static readonly FontFamily Mono = new("Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace");

    /// <summary>Opens the file with the journal of its interrupted save, if one is kept, and shows the editor.</summary>
    internal static async Task EditAsync(MainViewModel vm, ItemRef item, string path)
    {
        string journals = vm.Services.Paths.HexRecoveryDirectory;
        TerminalHexEditor editor;
        HexRecoveryRecord? interrupted;
        HexRecoveryInspection? inspection;
        try
        {
            (editor, interrupted, inspection) = await Task.Run(() =>
            {
                // Opening and the journal lookup run off the UI thread. If anything after the
                // constructor throws, the editor is disposed before the rethrow, so the file is
                // not left held.
                var opened = new TerminalHexEditor(path, item.Size, item.Modified);
                try
                {
                    var identity = opened.TargetIdentity;
                    // Every pending journal is read, and the first whose Matches accepts this
                    // path, the opened length and the target identity is kept. With no match,
                    // inspection stays null too.
                    var record = HexSaveJournal.Pending(journals).Select(HexSaveJournal.Read).FirstOrDefault(r => r.Matches(path, opened.Length, identity));
                    return (opened, record, record is null ? null : opened.Inspect(record));
                }
                catch { opened.Dispose(); throw; }
            });
        }
        catch (InvalidDataException error)
        {
            // An InvalidDataException lands here, whether it came from opening the file or from
            // reading any pending journal, and sends the user to Hex recovery.
            vm.Notify("An interrupted hex save needs Hex recovery first: " + Formatters.SafeName(error.Message), true);
            return;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            vm.Notify("Edit as hex: " + Formatters.SafeName(error.Message), true);
            return;
        }
        // The editor is disposed when the dialog ends. The listing refreshes only when bytes were
        // written, which includes a save that was interrupted.
        using (editor)
            if (await ShowAsync(vm, editor, interrupted, inspection)) vm.ActiveTab?.Listing.Refresh();
    }

    /// <summary>The editor; true when the file's bytes were written.</summary>
    private static async Task<bool> ShowAsync(MainViewModel vm, TerminalHexEditor editor, HexRecoveryRecord? interrupted, HexRecoveryInspection? inspection)
    {
        var jobs = vm.Services.Jobs;
        string journals = vm.Services.Paths.HexRecoveryDirectory;
        // The local functions capture both flags. Once closed is set, Render does nothing, because
        // posted PageLoaded renders can arrive after the dialog is gone.
        bool written = false, closed = false;
        var dump = new TextBlock { FontFamily = Mono };
        var offset = new TextBox { Text = "0", MinWidth = 160 };
        var value = new TextBox { MinWidth = 260, Watermark = "1 to 8 bytes, such as 4F 4B" };
        Avalonia.Automation.AutomationProperties.SetName(offset, "Offset (hex)");
        Avalonia.Automation.AutomationProperties.SetName(value, "New bytes (hex)");
        var staged = new TextBlock { FontFamily = Mono, TextWrapping = TextWrapping.Wrap, MaxWidth = 800 };
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 800 };
        var closer = new DialogCloser();

        state.Text = interrupted is not null ? Interrupted(interrupted, inspection)
            : editor.Length == 0 ? "This empty file stays fixed at zero bytes." : "Type an offset and the new bytes, then Stage; Save writes the staged bytes into the file.";

        // TryOffset accepts an optional 0x prefix and hex digits in any case, and the offset must
        // lie inside the file. For a 0x100-byte file, "0xFF" parses to 255 and passes, while "100"
        // parses to 256 and fails. For an empty file nothing passes.
        bool TryOffset(out long at)
        {
            string typed = (offset.Text ?? "").Trim();
            if (typed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) typed = typed[2..];
            return long.TryParse(typed, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out at) && at >= 0 && at < editor.Length;
        }

        void Render()
        {
            if (closed) return;
            // The offset's row stands near the middle, as in the terminal's editor.
            long first = TryOffset(out long at) ? Math.Max(0, at / PerRow - Rows / 2) * PerRow : 0;
            // The buffer is 256 bytes, or fewer near the end; for example, a 100-byte file viewed
            // from 0 gets 100.
            var bytes = new byte[(int)Math.Min(Rows * PerRow, Math.Max(0, editor.Length - first))];
            // TryRead can fill only part of the buffer. read counts the bytes filled, and an
            // incomplete read adds a line showing the error or a loading note.
            bool complete = editor.TryRead(first, bytes, out int read);
            var text = new StringBuilder();
            for (int line = 0; line < read; line += PerRow)
            {
                // Each line holds a ten-digit hex offset and sixteen byte columns, with * after a
                // modified byte and blanks padding a short last line. It ends with a text column
                // where 0x20–0x7E print as characters and other bytes as dots.
                text.Append((first + line).ToString("X10", CultureInfo.InvariantCulture)).Append("  ");
                for (int index = 0; index < PerRow; index++)
                    text.Append(line + index < read
                        ? bytes[line + index].ToString("X2", CultureInfo.InvariantCulture) + (editor.IsModified(first + line + index) ? "*" : " ")
                        : "   ");
                foreach (byte b in bytes.AsSpan(line, Math.Min(PerRow, read - line))) text.Append(b is >= 0x20 and < 0x7F ? (char)b : '.');
                text.Append('\n');
            }
            if (!complete) text.Append(editor.ReadError is { } error ? "Read error: " + error : "Loading the held file's bytes…");
            dump.Text = text.ToString().TrimEnd('\n');
            var ranges = editor.StagedRanges();
            // Only the first eight staged ranges are listed; the rest are summarised as a count.
            staged.Text = ranges.Count == 0 ? "Nothing is staged." :
                $"{editor.DirtyBytes:N0} byte(s) staged in {ranges.Count:N0} range(s); Save writes them into the file:\n"
                + string.Join("\n", ranges.Take(8).Select(r => $"0x{r.Offset:X}: {Convert.ToHexString(r.Original)} → {Convert.ToHexString(r.Replacement)}"))
                + (ranges.Count > 8 ? $"\n… and {ranges.Count - 8:N0} more." : "");
            // Requery re-evaluates button availability against the new undo, redo and dirty state.
            closer.Requery();
        }
        // The handler posts instead of rendering directly, so the dump is always rebuilt on the UI
        // thread, whatever thread raises PageLoaded.
        void Loaded() => Dispatcher.UIThread.Post(Render);
        editor.PageLoaded += Loaded;
        offset.TextChanged += (_, _) => Render();

        Task StageAsync()
        {
            // Whitespace is dropped, then 2 to 16 hex digits of even length are accepted, giving 1
            // to 8 bytes. "4F 4B" becomes 4F4B, which is two bytes; "4F4" has odd length and gives
            // an empty array.
            var compact = new string((value.Text ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            byte[] after;
            try { after = compact.Length is >= 2 and <= 16 && compact.Length % 2 == 0 ? Convert.FromHexString(compact) : []; }
            catch (FormatException) { after = []; }
            if (!TryOffset(out long at)) state.Text = $"Enter a hex offset below 0x{editor.Length:X}.";
            else if (after.Length == 0) state.Text = "Enter 1 to 8 bytes as two hex digits each, with optional spaces.";
            else if (after.Length > editor.Length - at) state.Text = "The edit extends past the original end; this editor never changes file length.";
            else
            {
                // The current bytes at the offset are read as the "before" side of the staged
                // change. A short read means the page is not loaded yet, and Stage can be pressed
                // again.
                var before = new byte[after.Length];
                if (!editor.TryRead(at, before, out int read) || read != before.Length)
                    state.Text = editor.ReadError is { } error ? "Cannot read the selected bytes: " + error : "Loading the selected bytes; press Stage again.";
                else
                    try
                    {
                        editor.Stage(at, before, after);
                        state.Text = $"Staged {after.Length:N0} byte(s) at 0x{at:X}: {Convert.ToHexString(before)} → {Convert.ToHexString(after)}, in memory; Save writes them.";
                    }
                    catch (Exception error) when (error is IOException or InvalidOperationException or ArgumentException) { state.Text = error.Message; }
            }
            Render();
            return Task.CompletedTask;
        }

        Task StepAsync(bool undo)
        {
            // Undo and Redo report whether a step existed, and that result chooses the message.
            state.Text = undo ? editor.Undo() ? "Undid the last staged change." : "Nothing to undo."
                : editor.Redo() ? "Redid the staged change." : "Nothing to redo.";
            Render();
            return Task.CompletedTask;
        }

        async Task SaveAsync()
        {
            // The text is set before the work starts, so it shows while the thread pool writes.
            state.Text = "Writing and checking; this step cannot be canceled midway…";
            try
            {
                state.Text = await Task.Run(() =>
                {
                    // The direct-mutation scope spans only the write itself.
                    using var owner = jobs.BeginDirectMutation();
                    return editor.SaveInPlace(journals);
                });
                written = true;
            }
            catch (HexSaveInterruptedException error)
            {
                // The journal stays: it is read and inspected at once, so Finish or Roll back can follow.
                written = true;
                // Filling interrupted makes Editing false, which disables Stage, Undo, Redo and
                // Save. Finish save and Roll back become available once the inspection reports no
                // Blocker.
                try
                {
                    (interrupted, inspection) = await Task.Run(() =>
                    {
                        var record = HexSaveJournal.Read(error.JournalPath);
                        return (record, editor.Inspect(record));
                    });
                    state.Text = error.Message + " " + Interrupted(interrupted, inspection);
                }
                catch (Exception inspectError) when (inspectError is IOException or UnauthorizedAccessException or InvalidDataException)
                { state.Text = error.Message + " The journal cannot be read yet: " + inspectError.Message; }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException
                or NotSupportedException or InvalidOperationException)
            { state.Text = error.Message; }
            Render();
        }

        async Task RecoverAsync(bool rollback)
        {
            // Recovery needs a kept record and a confirmation; declining changes nothing and
            // leaves the state text as it was.
            if (interrupted is not { } record || !await ConfirmRecoveryAsync(vm, record, rollback)) return;
            state.Text = (rollback ? "Restoring the journaled original bytes" : "Finishing the journaled replacement bytes") + "…";
            try
            {
                await Task.Run(() =>
                {
                    using var owner = jobs.BeginDirectMutation();
                    editor.Recover(record, rollback);
                });
                // Success clears both locals, so the buttons switch back to editing.
                written = true;
                interrupted = null;
                inspection = null;
                state.Text = rollback ? "The journaled original bytes are back; the journal was retired." : "The interrupted save is finished; the journal was retired.";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or NotSupportedException)
            {
                state.Text = error.Message;
                // After a failure the journal is inspected again, so Recoverable reflects the
                // journal's present blocker.
                try { inspection = await Task.Run(() => editor.Inspect(record)); }
                catch (Exception inspectError) when (inspectError is IOException or UnauthorizedAccessException or InvalidDataException)
                { state.Text += " The journal's current state could not be read: " + inspectError.Message; }
            }
            Render();
        }

        // The buttons are disabled while an action runs, which drops the focus of the one pressed: it goes
        // back to the bytes box, so Enter and Escape still reach the dialog.
        Task running = Task.CompletedTask;
        // Refocus stores the running task, so the close loop can wait for an action that is still
        // in flight.
        Func<Task> Refocus(Func<Task> action) => async () =>
        {
            await (running = action());
            Dispatcher.UIThread.Post(() => value.Focus());
        };
        bool Editing() => interrupted is null;
        // Recovery buttons need an inspection that found no Blocker; an interrupted save with a
        // blocker leaves only Close usable.
        bool Recoverable() => interrupted is not null && inspection is { Blocker: null };
        var form = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = Formatters.SafeName(editor.Path) + $" ({editor.Length:N0} bytes; the length never changes)", TextWrapping = TextWrapping.Wrap, MaxWidth = 800 },
                dump,
                new WrapPanel { Children = { new TextBlock { Text = "Offset (hex) ", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, offset,
                    new TextBlock { Text = "  New bytes (hex) ", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, value } },
                staged, state,
            },
        };
        // Stage is the default button, so Enter stages the typed bytes; Close is the cancel
        // button.
        var buttons = new DialogButtonList(
            new DialogButton("Stage", null, IsDefault: true) { InvokeAsync = Refocus(StageAsync), IsAvailable = Editing },
            new DialogButton("Undo", null) { InvokeAsync = Refocus(() => StepAsync(undo: true)), IsAvailable = () => Editing() && editor.CanUndo },
            new DialogButton("Redo", null) { InvokeAsync = Refocus(() => StepAsync(undo: false)), IsAvailable = () => Editing() && editor.CanRedo },
            new DialogButton("Save", null) { InvokeAsync = Refocus(SaveAsync), IsAvailable = () => Editing() && editor.DirtyBytes > 0 },
            new DialogButton("Finish save", null) { InvokeAsync = Refocus(() => RecoverAsync(rollback: false)), IsAvailable = Recoverable },
            new DialogButton("Roll back", null) { InvokeAsync = Refocus(() => RecoverAsync(rollback: true)), IsAvailable = Recoverable },
            new DialogButton("Close", null, IsCancel: true));
        // Rendering once before the dialog opens fills the dump and the staged text for the first
        // view.
        Render();
        try
        {
            while (true)
            {
                // A fresh holder each time, so the form can be shown again after a close that was not confirmed.
                var holder = new ContentControl { Content = form };
                await vm.Dialogs.ShowCustomAsync("Edit as hex", holder, buttons, initialFocus: value, closer: closer, resizable: true,
                    behavior: new() { DismissOnBackdrop = false });
                // Clearing the content detaches the form, because an Avalonia control can have
                // only one parent and the next holder needs it.
                holder.Content = null;
                // ✕ closes the dialog even while a save or recovery runs: it ends before the staged bytes are counted and the editor is left.
                await running;
                // With nothing staged, closing ends the loop. Otherwise the user must confirm the
                // discard, and "Keep editing" shows the dialog again with the staged bytes intact.
                if (editor.DirtyBytes == 0 || await vm.Dialogs.ConfirmAsync("Edit as hex",
                        $"Discard {editor.DirtyBytes:N0} unsaved staged byte(s)? The file stays as it is.", "Discard", destructive: true, cancelLabel: "Keep editing"))
                    break;
            }
        }
        finally
        {
            // These run even if the dialog throws, so a late PageLoaded neither renders nor keeps
            // the closed form referenced.
            closed = true;
            editor.PageLoaded -= Loaded;
        }
        // A journal still pending at close is reported, since only Hex recovery can then resolve
        // it.
        if (interrupted is not null) vm.Notify("The interrupted save's journal is kept; Hex recovery finishes it or rolls it back.", true);
        return written;
    }

    /// <summary>The interrupted save's state as the inspection found it.</summary>
    private static string Interrupted(HexRecoveryRecord record, HexRecoveryInspection? inspection) =>
        $"Interrupted in-place save: the journal recorded {record.WrittenRanges:N0} of {record.Ranges.Count:N0} range(s) written. "
        + (inspection is null ? "" : inspection.Blocker ?? $"The ranges now hold: {inspection.OriginalRanges:N0} original, {inspection.ReplacedRanges:N0} replaced, {inspection.MixedRanges:N0} mixed. Finish save writes the rest; Roll back restores the originals.");

    /// <summary>
    /// The title and button label follow rollback, and the text names the range count and the
    /// target path.
    /// </summary>
    private static Task<bool> ConfirmRecoveryAsync(MainViewModel vm, HexRecoveryRecord record, bool rollback) =>
        vm.Dialogs.ConfirmAsync(rollback ? "Roll back" : "Finish save",
            (rollback ? "Write the original bytes of " : "Write the replacement bytes of ") + $"{record.Ranges.Count:N0} journaled range(s) into “"
            + Formatters.SafeName(record.TargetPath) + "”? The journal and the file are checked again before any byte changes.",
            rollback ? "Roll back" : "Finish save", destructive: true);

    /// <summary>
    /// The journals of interrupted hex saves: each is read and inspected when chosen, then finished
    /// or rolled back after a confirmation; the list is read again after each recovery.
    /// </summary>
    internal static async Task RecoveryAsync(MainViewModel vm)
    {
        string folder = vm.Services.Paths.HexRecoveryDirectory;
        // outcome holds the last action's result. It heads the next list, and once set it
        // suppresses the "no interrupted save" dialog when a recovery has emptied the folder.
        string? outcome = null;
        while (true)
        {
            IReadOnlyList<string> paths;
            // If the folder cannot be read, a notice is shown and the method ends.
            try { paths = await Task.Run(() => HexSaveJournal.Pending(folder)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                vm.Notify("The hex recovery folder could not be read: " + Formatters.SafeName(error.Message), true);
                return;
            }
            if (paths.Count == 0)
            {
                if (outcome is null) await vm.Dialogs.ShowInformationAsync("Hex recovery", "No interrupted hex save is kept in " + Formatters.SafeName(folder) + ".");
                return;
            }
            // The list shows file names only; the selected index picks the full path from paths.
            var list = new ListBox { ItemsSource = paths.Select(Path.GetFileName).ToList(), SelectedIndex = 0, MinWidth = 520, MaxHeight = 200 };
            Avalonia.Automation.AutomationProperties.SetName(list, "Interrupted hex saves");
            var details = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
            var closer = new DialogCloser();
            HexRecoveryRecord? record = null;
            HexRecoveryInspection? inspection = null;
            // Each inspection takes a new generation, and a result is kept only if its number is
            // still current. Example: selecting A then B gives A 1 and B 2, so A finishing last
            // sees 1 ≠ 2 and is dropped.
            int generation = 0;

            async Task InspectAsync()
            {
                int mine = ++generation;
                (record, inspection) = (null, null);
                closer.Requery();
                if (list.SelectedIndex < 0) return;
                string path = paths[list.SelectedIndex];
                details.Text = "Reading and inspecting this journal…";
                // Read and inspect failures come back as a problem text instead of being thrown,
                // and are shown in the details.
                var (read, state, problem) = await Task.Run(() =>
                {
                    try
                    {
                        var journal = HexSaveJournal.Read(path);
                        return (journal, HexSaveJournal.Inspect(journal), (string?)null);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
                    { return ((HexRecoveryRecord?)null, (HexRecoveryInspection?)null, error.Message); }
                });
                if (mine != generation) return;
                (record, inspection) = (read, state);
                details.Text = "Journal: " + Formatters.SafeName(path) + "\n" + (read is null ? Formatters.SafeName(problem) :
                    "Target: " + Formatters.SafeName(read.TargetPath) + $"\nLength {read.Length:N0} bytes; {read.Ranges.Count:N0} changed range(s); "
                    + (read.OriginalsChecked ? "the save checked the original bytes" : "the save stopped before it checked the original bytes") + ".\n"
                    + Interrupted(read, state));
                closer.Requery();
            }
            // Inspections are started without awaiting; the generation check orders their results.
            list.SelectionChanged += (_, _) => _ = InspectAsync();
            _ = InspectAsync();
            var content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = (outcome is null ? "" : outcome + "\n") + $"{paths.Count:N0} interrupted hex save(s) kept for review. "
                        + "A missing or changed target stays for review; recovery never guesses its bytes.", TextWrapping = TextWrapping.Wrap, MaxWidth = 560 },
                    list, details,
                },
            };
            var buttons = new DialogButtonList(
                new DialogButton("Finish save", "finish") { IsAvailable = () => record is not null && inspection is { Blocker: null } },
                new DialogButton("Roll back", "rollback") { IsAvailable = () => record is not null && inspection is { Blocker: null } },
                new DialogButton("Inspect again", null) { InvokeAsync = InspectAsync },
                new DialogButton("Open the folder", "open"),
                new DialogButton("Close", null, IsCancel: true));
            var answer = await vm.Dialogs.ShowCustomAsync("Hex recovery", content, buttons, initialFocus: list, closer: closer);
            // Bumping the generation after the dialog returns makes any inspection still running
            // discard its result, so record stays as it was when the button was pressed.
            generation++;
            // After revealing the folder the method returns, since "open" is neither finish nor
            // roll back.
            if (answer is "open") await Task.Run(() => vm.Services.Shell.Reveal(folder));
            if (answer is not ("finish" or "rollback") || record is not { } chosen) return;
            bool rollback = answer is "rollback";
            // A declined confirmation keeps the journal, sets outcome and reads the list again.
            if (!await ConfirmRecoveryAsync(vm, chosen, rollback)) { outcome = "Nothing was applied; the journal is kept."; continue; }
            try
            {
                // Recovery runs inside a direct-mutation scope. On success the outcome is
                // announced, the listing refreshes and the loop rereads the folder.
                await Task.Run(() =>
                {
                    using var owner = vm.Services.Jobs.BeginDirectMutation();
                    HexSaveJournal.Recover(chosen, rollback);
                });
                outcome = rollback ? "Original bytes restored and verified; the journal was retired." : "Replacement bytes finished and verified; the journal was retired.";
                vm.Notify(outcome);
                vm.ActiveTab?.Listing.Refresh();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or NotSupportedException)
            {
                // A failure's message becomes the outcome, heading the list the loop shows again.
                outcome = Formatters.SafeName(error.Message);
                vm.Notify(outcome, true);
            }
        }
    }
}

/*
 * Registers the active panel's marking commands, each with a refusal function that returns the
 * reason it cannot run, or null when it can. Most commands act at once on the active tab's
 * ListingModel. Mask marking first asks for a mask, and folder sizing queues one background sum
 * per folder and posts each result back to the UI thread. Every finished job is also remembered by
 * the listings that show its sources' folder, which is what restore-marks draws on.
 */
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Selection;
using LanteZo.Core.Threading;

namespace LanteZo.App.Views;

// The marking commands of the active panel: toggle, by mask, all, invert, by name or extension,
// restore, and counting the sizes of folders.
public sealed partial class MainWindow
{
    /// <summary>
    /// The cancellation of the folder-sizing run in progress. A new run cancels it and replaces it,
    /// and the reference also tells each completion whether it still belongs to the latest run.
    /// </summary>
    private CancellationTokenSource? _sizing;

    private void RegisterMarkCommands()
    {
        var vm = Model;
        // Refuses when there is no active tab, its listing is disposed, or nothing is visible.
        // FocusedEntry adds the need for a focused entry, and FocusedFile also refuses folders and
        // other containers.
        string? Listed() => vm.ActiveTab is { Listing: { IsDisposed: false, VisibleCount: > 0 } } ? null : "The panel lists nothing to mark.";
        string? FocusedEntry() => Listed() ?? (Focused() is null ? "Focus a file or folder first." : null);
        string? FocusedFile() => Listed() ?? (Focused() is { IsContainer: false } ? null : "Focus a file first.");
        // Wraps a synchronous listing action as a completed task. The active tab is taken as
        // non-null because the refusal is expected to have been checked first.
        void Run(string id, Action<ListingModel> action, Func<string?> refusal) =>
            vm.Register(id, () => { action(vm.ActiveTab!.Listing); return Task.CompletedTask; }, refusal);

        Run("mark.toggle", listing => listing.ToggleMark(listing.FocusedIndex), FocusedEntry);
        // The registry's Insert and Space: it toggles the focused entry's mark and moves down, as both keys do in the list.
        Run("mark.toggleDown", listing =>
        {
            listing.ToggleMark(listing.FocusedIndex);
            // The clamp keeps focus on the last row: with 10 visible rows and focus on row 9,
            // Min(9, 10) leaves it at 9.
            listing.SetFocus(Math.Min(listing.VisibleCount - 1, listing.FocusedIndex + 1));
        }, FocusedEntry);
        vm.Register("mark.select", () => MarkByMaskAsync(true), Listed);
        // Unmarking by mask is refused when nothing in the panel is marked.
        vm.Register("mark.unselect", () => MarkByMaskAsync(false), () => Listed() ?? (vm.ActiveTab!.Listing.HasMarks ? null : "No item is marked in this panel."));
        Run("mark.all", listing => listing.MarkAll(true, false), Listed);
        Run("mark.allComplete", listing => listing.MarkAll(true, true), Listed);
        // Clearing marks only needs existing marks, not visible rows, so marks on hidden entries
        // can still be cleared.
        Run("mark.none", listing => listing.UnmarkEverything(), () => vm.ActiveTab?.Listing.HasMarks == true ? null : "No item is marked in this panel.");
        Run("mark.invert", listing => listing.InvertMarks(false), Listed);
        Run("mark.invertAll", listing => listing.InvertMarks(true), Listed);
        Run("mark.sameExt", listing => MarkLike(listing, true, true), FocusedFile);
        Run("mark.sameExtUnselect", listing => MarkLike(listing, true, false), FocusedFile);
        Run("mark.sameName", listing => MarkLike(listing, false, true), FocusedFile);
        Run("mark.sameNameUnselect", listing => MarkLike(listing, false, false), FocusedFile);
        Run("mark.restore", listing =>
        {
            int restored = listing.RestoreOperationMarks();
            vm.Notify(restored == 0 ? "No item of the last operation is listed here to mark again." : $"Marked {restored:N0} item(s) of the last operation again.");
        }, Listed);
        // Hidden marks are invisible by definition, so this refusal checks only for marks, not for
        // visible rows.
        Run("mark.unmarkHidden", UnmarkHidden, () => vm.ActiveTab?.Listing.HasMarks == true ? null : "No item is marked in this panel.");
        // Sizes are only counted for file-system locations; the command is refused elsewhere.
        vm.Register("mark.countFolderSizes", () => { CountFolderSizes(); return Task.CompletedTask; },
            () => vm.ActiveTab?.Location is { IsFileSystem: true } ? null : "Folder sizes are counted in local folders.");

        // Restore marks takes back the items of the last operation that left each folder.
        vm.Services.Jobs.JobFinished += job => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Runs on the UI thread through the post. Every live tab, in any panel, whose location
            // is the parent of one of the job's sources keeps the job's whole source list for
            // restoring marks.
            foreach (var panel in vm.Workspace.Panels)
                foreach (var tab in panel.Tabs)
                    if (!tab.Listing.IsDisposed && job.Request.Sources.Any(s => Equals(s.Parent, tab.Location)))
                        tab.Listing.RememberOperation(job.Request.Sources);
        });
    }

    /// <summary>Marks (or unmarks) the files whose names the typed mask matches.</summary>
    private async Task MarkByMaskAsync(bool select)
    {
        if (Model.ActiveTab is not { } tab) return;
        var filters = Model.Services.Settings.Filters;
        // The input starts as "*", which marks every file when accepted unchanged.
        string? typed = await Model.Dialogs.ShowInputAsync(select ? "Mark by mask" : "Unmark by mask",
            "Files to " + (select ? "mark" : "unmark") + " (for example *.txt;*.md, or >name for a saved filter):", "*");
        // Null means the input was cancelled.
        if (typed is null) return;
        // The resolver looks up a saved filter by its exact, case-sensitive name and gives null
        // when none matches. A parse failure's problem text is shown as an error.
        if (!Mask.TryParse(typed, name => filters.FirstOrDefault(f => f.Name == name)?.Mask, out var mask, out var problem))
        {
            Model.Notify(problem, true);
            return;
        }
        int changed = tab.Listing.MarkByMask(mask, select);
        Model.Notify($"{(select ? "Marked" : "Unmarked")} {changed:N0} file(s) matching {Formatters.SafeName(mask.ResolvedDescription)}.");
    }

    /// <summary>Marks (or unmarks) the files with the focused file's extension, or its name without the extension.</summary>
    private void MarkLike(ListingModel listing, bool extension, bool mark)
    {
        if (!listing.TryGetFocused(out var focused)) return;
        // The extension key keeps its dot: "report.TXT" gives ".TXT", which matches ".txt" because
        // the comparison ignores case. The name key gives "report".
        string Key(string name) => extension ? Path.GetExtension(name) : Path.GetFileNameWithoutExtension(name);
        string key = Key(focused.Name);
        var names = new List<string>();
        // Only visible rows are scanned and only files match, so folders are never marked by this
        // command.
        for (int row = 0; row < listing.VisibleCount; row++)
        {
            var entry = listing.GetVisible(row);
            if (entry.Kind == EntryKind.File && string.Equals(Key(entry.Name), key, StringComparison.OrdinalIgnoreCase)) names.Add(entry.Name);
        }
        int changed = listing.MarkNames(names, mark);
        Model.Notify($"{(mark ? "Marked" : "Unmarked")} {changed:N0} file(s) " + (extension
            ? (key.Length == 0 ? "without an extension." : "with the extension " + Formatters.SafeName(key) + ".")
            : "named " + Formatters.SafeName(key) + "."));
    }

    /// <summary>Unmarks the marked entries the panel does not show (hidden, or filtered out).</summary>
    private void UnmarkHidden(ListingModel listing)
    {
        int changed = 0;
        // Walks the whole store rather than the visible rows; a visible index below zero means the
        // entry is not shown. Only entries whose mark actually changed are counted.
        for (int index = 0; index < listing.Store.Count; index++)
            if (listing.IsMarked(index) && listing.GetVisibleIndex(index) < 0 && listing.SetStoreMark(index, false)) changed++;
        Model.Notify(changed == 0 ? "No hidden item is marked." : $"Unmarked {changed:N0} hidden item(s).");
    }

    /// <summary>Counts the sizes of the marked folders, else of the focused one, as the terminal does.</summary>
    private void CountFolderSizes()
    {
        // Binds the listing and location together and stops unless the location is on the file
        // system.
        if (Model.ActiveTab is not { Listing: var listing, Location: { IsFileSystem: true } location }) return;
        // With marks, only the marked folders still without a size are counted. With no marks, the
        // focused folder is used when it is a directory and not a symbolic link. If there are
        // marks but none are left to count, the notice says they are counted already.
        var wanted = listing.HasMarks ? listing.MarkedUnsizedFolders() : [];
        if (!listing.HasMarks && listing.TryGetFocused(out var focused) && focused.Kind == EntryKind.Directory && !focused.Has(EntryFlags.SymbolicLink))
            wanted.Add(listing.FocusedStoreIndex);
        if (wanted.Count == 0)
        {
            Model.Notify(listing.HasMarks ? "The marked folders' sizes are counted already." : "Mark folders, or focus one, to count their sizes.");
            return;
        }
        // Cancels any earlier run before replacing it, so two runs never keep writing sizes at
        // once.
        _sizing?.Cancel();
        var stop = _sizing = new CancellationTokenSource();
        var files = Model.Services.Jobs.FileOperations;
        // The counter is only decremented inside UI-thread posts, so it needs no locking.
        int pending = wanted.Count;
        Model.Notify($"Counting {wanted.Count:N0} folder(s)…");
        foreach (int index in wanted)
        {
            // The name is captured now because results are applied by name once the work
            // completes.
            string name = listing.Store[index].Name;
            string path = Path.Join(location.Path, name);
            // Each folder is queued under its path's device key at queued priority. The progress
            // callback is ignored; only the final sum is used.
            Model.Services.Io.Run(PathUtil.GetDeviceKey(path), IoPriority.Queued,
                    ct => files.SumProgress(path, (_, _) => { }, ct, includeFolderSize: true), stop.Token)
                .ContinueWith(task => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Drops the result if the listing was disposed or moved to another location in
                    // the meantime.
                    if (!listing.IsDisposed && Equals(listing.Location, location))
                    {
                        // A successful, uncancelled sum stores its bytes as complete. It also
                        // records whether a folder size was reported and whether any folder was
                        // inaccessible. A failure or cancellation stores -1 as incomplete.
                        if (task.IsCompletedSuccessfully && !task.Result.Cancelled)
                            listing.SetComputedSize(name, task.Result.Result.Bytes, complete: true,
                                includes: task.Result.FolderSize is not null, foldersIncomplete: task.Result.Result.Inaccessible > 0);
                        else listing.SetComputedSize(name, -1, complete: false);
                    }
                    // The counter still drops for discarded results. The final notice appears only
                    // when every folder has reported and this run is still the current one, so a
                    // superseded run counts down silently.
                    if (--pending == 0 && ReferenceEquals(_sizing, stop)) Model.Notify($"Counted the sizes of {wanted.Count:N0} folder(s).");
                }), TaskScheduler.Default);
        }
    }
}

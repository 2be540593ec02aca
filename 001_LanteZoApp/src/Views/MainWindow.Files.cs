/*
 * Two file commands that collect choices in a dialog, recheck the selected local items, and then
 * submit the work to the job service. Pack fills in the archive dialog while a background task
 * measures the selection, then turns the choices into an archive plan. Bulk rename rebuilds a
 * preview of every new name whenever a rule changes, and enables Rename only while that preview is
 * free of problems. After the dialog closes, both run ReviewSources off the UI thread, which
 * captures each source's state as confirmed. ReviewSources throws if an item changed or vanished
 * since it was listed, and the captured states travel with the job.
 */
using System.IO.Compression;
using Avalonia.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;

namespace LanteZo.App.Views;

// File commands that review their work in a dialog and then submit a job: pack and bulk rename.
public sealed partial class MainWindow
{
    /// <summary>
    /// Both commands share one availability check, LocalSelectionRefusal, which returns the reason
    /// a command is refused or null when it may run.
    /// </summary>
    private void RegisterFileCommands()
    {
        var vm = Model;
        vm.Register("file.pack", PackAsync, () => LocalSelectionRefusal());
        vm.Register("file.bulkRename", BulkRenameAsync, () => LocalSelectionRefusal());
    }

    /// <summary>The reviewed state of each local source, keyed by its full path without a trailing separator.</summary>
    private Dictionary<string, SourcePathReview> ReviewSources(IReadOnlyList<ItemRef> sources)
    {
        // Both callers run this on a worker thread. The first item that is not local, changed
        // since listing, or no longer present throws IOException, so no partial map is ever
        // returned.
        var files = Model.Services.Jobs.FileOperations;
        var reviewed = new Dictionary<string, SourcePathReview>(StringComparer.Ordinal);
        foreach (var item in sources)
        {
            string path = item.FileSystemPath ?? throw new IOException("Only local items can be used here.");
            if (!SourcePathReview.MatchesSelectionMetadata(item, files))
                throw new IOException($"“{item.Name}” changed since it was listed. Refresh the panel and try again.");
            // Keys use the full path with any trailing separator trimmed, so "C:\Data\Folder\" and
            // "C:\Data\Folder" give the same key. The comparer is ordinal, so paths that differ
            // only in case are different keys. Callers must build the same form to look an item
            // up.
            reviewed[Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))] = SourcePathReview.Capture(path, files)
                ?? throw new IOException($"“{item.Name}” no longer exists.");
        }
        return reviewed;
    }

    /// <summary>Packs the selected local items into a new archive, as the archive dialog chose.</summary>
    private async Task PackAsync()
    {
        var vm = Model;
        var jobs = vm.Services.Jobs;
        var sources = Selection();
        // Does nothing unless the active tab shows a local folder and at least one item is
        // selected.
        if (vm.ActiveTab?.Location is not { IsFileSystem: true } folder || sources.Count == 0) return;
        // With one item the stem is its name without extension, so "report.txt" gives "report".
        // With several it is the folder's name, so "C:\Work\" gives "Work". A drive root gives an
        // empty name, which becomes "archive".
        string stem = sources.Count == 1 ? Path.GetFileNameWithoutExtension(sources[0].Name) : Path.GetFileName(Path.TrimEndingDirectorySeparator(folder.Path));
        if (stem.Length == 0) stem = "archive";
        string summary = sources.Count == 1 ? Formatters.SafeName(sources[0].Name) : $"{sources.Count:N0} items";
        // Set only when exactly one item is selected and it is not a container; in every other
        // case the dialog receives null.
        string? single = sources is [{ IsContainer: false } one] ? one.Name : null;
        using var dialog = new ArchiveCreationDialog(Path.Join(folder.Path, stem + ".zip"), summary, ArchiveCreationFormat.All,
            jobs.ArchiveAvailability, single);
        // What will be packed is measured off the UI thread while the dialog is open.
        using var measuring = new CancellationTokenSource();
        var roots = sources.Select(item => (item.FileSystemPath!, item.IsContainer)).ToList();
        // The measurement runs on the thread pool, and its continuation runs on the UI context so
        // it can update the dialog. A measurement that fails shows a message. One cancelled
        // because the dialog closed shows nothing.
        _ = Task.Run(() => PackEstimate.Measure(roots, folder.Path, measuring.Token), measuring.Token).ContinueWith(done =>
        {
            if (done.IsCompletedSuccessfully) dialog.SetEstimate(done.Result);
            else if (!measuring.IsCancellationRequested) dialog.ShowEstimate("What will be packed could not be measured.");
        }, TaskScheduler.FromCurrentSynchronizationContext());
        var answer = await vm.Dialogs.ShowCustomAsync("Create archive", dialog.Content,
            new DialogButtonList(new DialogButton("Create", true, IsDefault: true), new DialogButton("Cancel", false, IsCancel: true)),
            initialFocus: dialog.InitialFocus, canPrimary: () => dialog.CanConfirm, behavior: new() { DismissOnBackdrop = false });
        // Stops the measurement once the dialog closes, whatever the answer was, before the token
        // source is disposed at the end of the method.
        measuring.Cancel();
        if (answer is not true || dialog.Selection is not { } selection) return;
        // Sources are reviewed only after Create is confirmed. An item that changed meanwhile
        // throws IOException out of the command, and no job is submitted.
        var reviewed = await Task.Run(() => ReviewSources(sources));
        // The destination is checked after the dialog closes, so a file created under that name
        // while the dialog was open is still refused.
        if (jobs.FileOperations.TryGetInfo(selection.Path) is not null)
        {
            vm.Notify("That archive name already exists. Choose a new name.", true);
            return;
        }
        bool standalone = ArchiveStandalone.IsStandalone(selection.Format.Format);
        var changes = sources.Select(item =>
        {
            // Standalone formats compress a single file, so a folder anywhere in the selection
            // throws; ToArray runs this check for every item before any plan is made.
            if (item.IsContainer && standalone) throw new IOException(selection.Format.Name + " compresses one file, not a folder.");
            return new ArchiveChange(item.IsContainer ? ArchiveChangeKind.AddDirectory : ArchiveChangeKind.AddFile, item.Name, item.FileSystemPath);
        }).ToArray();
        // The plan carries the reviewed source states. The record's with expression overrides only
        // its compression level, using the dialog's LegacyLevel.
        var plan = ArchiveMutationHost.PlanNew(selection.Path, changes, selection.Profile, reviewed) with { CompressionLevel = selection.LegacyLevel };
        var (enabled, reason) = ArchiveMutationHost.Availability(jobs, plan, true);
        if (!enabled)
        {
            vm.Notify(reason ?? "This archive writer is not available here.", true);
            return;
        }
        // The password is taken from the dialog only after every check has passed, just before the
        // job that uses it is submitted.
        var password = dialog.TakePassword();
        var job = jobs.SubmitArchive(plan, password, QueueMode.Background, "Create " + selection.Format.Name + " archive " + Path.GetFileName(selection.Path), null);
        dialog.CompleteTransfer();
        vm.Notify(job.Title + " started.");
    }

    /// <summary>Renames the selected local items by the typed rules, after a preview of every new name.</summary>
    private async Task BulkRenameAsync()
    {
        var vm = Model;
        var items = Selection();
        if (vm.ActiveTab is not { Location: { IsFileSystem: true } folder, Listing: var listing } || items.Count == 0) return;
        // In the panel's order, as the terminal's bulk rename, so the counter and the preview follow what is shown.
        items = items.OrderBy(item => (uint)listing.GetVisibleIndex(listing.FindStoreIndex(item.Name))).ToList();
        var nameMask = new TextBox { Text = "[N]", MinWidth = 200 };
        var extensionMask = new TextBox { Text = "[E]", MinWidth = 80 };
        var search = new TextBox { MinWidth = 160 };
        var replace = new TextBox { MinWidth = 160 };
        var regex = new CheckBox { Content = "Regular expression" };
        var matchCase = new CheckBox { Content = "Match case" };
        // Distinct drops enum members that share a value, so each case choice appears once; index
        // 0 selects the first value.
        var caseChoice = new ComboBox { ItemsSource = Enum.GetValues<RenameCase>().Distinct().ToArray(), SelectedIndex = 0 };
        var problem = new TextBlock { Classes = { "error" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var review = new BulkRenameReview();
        IReadOnlyList<RenamePreview> rows = [];
        // The rules are rebuilt from the current box contents on every call, and a null text
        // counts as empty.
        RenameRules Rules() => new(nameMask.Text ?? "", extensionMask.Text ?? "", search.Text ?? "", replace.Text ?? "",
            regex.IsChecked == true, matchCase.IsChecked == true, caseChoice.SelectedItem is RenameCase c ? c : RenameCase.Unchanged, 1, 1, 1);
        var files = vm.Services.Jobs.FileOperations;
        // Prepare throws ArgumentException for a rule it cannot use. The rows then become empty
        // and the message is shown, which also disables Rename because the button needs at least
        // one row. Each candidate's target path is probed, so WithExistingTargets can flag names
        // that already exist.
        void Preview()
        {
            try
            {
                var plan = BulkRenamePlanner.Prepare(items, Rules());
                var existing = plan.Candidates.Where(c => files.TryGetInfo(c.TargetPath) is not null).Select(c => c.Index).ToHashSet();
                rows = plan.WithExistingTargets(existing);
                problem.Text = "";
            }
            catch (ArgumentException error)
            {
                rows = [];
                problem.Text = error.Message;
            }
            review.SetRows(rows);
        }
        foreach (var box in new[] { nameMask, extensionMask, search, replace }) box.TextChanged += (_, _) => Preview();
        regex.IsCheckedChanged += (_, _) => Preview();
        matchCase.IsCheckedChanged += (_, _) => Preview();
        caseChoice.SelectionChanged += (_, _) => Preview();
        // Runs once before the dialog opens, so the preview first shows the default masks "[N]"
        // and "[E]".
        Preview();
        var form = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new WrapPanel { Children = { new TextBlock { Text = "Name mask " }, nameMask, new TextBlock { Text = " Extension " }, extensionMask } },
                new WrapPanel { Children = { new TextBlock { Text = "Find " }, search, new TextBlock { Text = " Replace with " }, replace } },
                new WrapPanel { Children = { regex, matchCase, caseChoice } },
                problem, review,
            },
        };
        // Rename is enabled only when there is at least one row, no row has a problem, and at
        // least one row actually changes a name.
        if (await vm.Dialogs.ShowCustomAsync("Rename " + Formatters.Plural(items.Count, "item", "items"), form,
                new DialogButtonList(new DialogButton("Rename", true, IsDefault: true), new DialogButton("Cancel", false, IsCancel: true)),
                initialFocus: nameMask, canPrimary: () => rows.Count > 0 && rows.All(r => r.Problem is null) && rows.Any(r => r.Changes),
                behavior: new() { DismissOnBackdrop = false }) is not true)
            return;
        // Only rows whose name changes are reviewed, since an unchanged item needs no expected
        // state.
        var changing = rows.Where(r => r.Changes).ToList();
        var reviews = await Task.Run(() => ReviewSources(changing.Select(r => r.Item).ToList()));
        // The lookup key is built in the same full-path, trimmed-separator form ReviewSources uses
        // for its keys.
        var expected = changing.ToDictionary(r => r.Item, r => reviews[Path.TrimEndingDirectorySeparator(Path.GetFullPath(r.Item.FileSystemPath!))]);
        // Sources and NewNames both hold every item, in the same panel order, with one new name
        // per row including unchanged ones. ExpectedSources covers only the items that change.
        var job = vm.Services.Jobs.Submit(new JobRequest
        {
            Kind = JobKind.BulkRename,
            Sources = items,
            NewNames = rows.Select(r => r.NewName).ToList(),
            ExpectedSources = expected,
            Description = $"Rename {changing.Count:N0} item(s) in {Path.GetFileName(Path.TrimEndingDirectorySeparator(folder.Path))}",
        });
        vm.Notify(job.Title + " started.");
    }
}

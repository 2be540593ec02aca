/*
 * Registers the commands for opening, editing and revealing files, opening a terminal, copying
 * names or paths, and running user tools, each with a refusal predicate. OpenFocusedAsync tries a
 * child location first, then an archive, then an "open" association, and falls back to the viewer.
 * Associations, user-menu entries and saved shortcuts all end in RunToolAsync, which gets
 * invocations from ToolLauncher.Preview, writes any list files into the scratch folder and starts
 * the processes off the window thread. ApplyCommandAsync builds a one-off tool from a typed line
 * and hands its invocations to the job service instead of starting them itself.
 */
using System.Diagnostics;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using LanteZo.Core.Tools;

namespace LanteZo.App.Views;

// Opening and editing files (with the saved associations and user commands), the system's own
// file manager and terminal, and the names and paths copied to the clipboard.
public sealed partial class MainWindow
{
    private void RegisterOpenCommands()
    {
        var vm = Model;
        vm.Register("file.open", OpenFocusedAsync, () => Focused() is null ? "Focus a file or folder first." : null);
        // EditAsync runs only when an item is still focused; otherwise nothing happens.
        vm.Register("file.edit", () => Focused() is { } item ? EditAsync(item) : Task.CompletedTask, () => EditRefusal());
        // The shell call runs on the thread pool; the ! holds because LocalFileRefusal only allows
        // a focused local file that is not a folder.
        vm.Register("file.openWithSystem", () => Task.Run(() => vm.Services.Shell.Open(Focused()!.FileSystemPath!)), () => LocalFileRefusal());
        vm.Register("file.reveal", () => Task.Run(() => vm.Services.Shell.Reveal(Focused()!.FileSystemPath!)),
            () => Focused() is { FileSystemPath: not null } ? null : "Focus a local file or folder first.");
        vm.Register("terminal.open", () => Task.Run(() => vm.Services.Shell.OpenTerminal(vm.ActiveTab!.Path!)), () => LocalFolderRefusal());
        vm.Register("clipboard.copyNames", () => CopySelectionText(item => item.Name), () => Selection().Count == 0 ? "Mark or focus the items first." : null);
        // An item with no local path is written as its parent's display path, then "/", then its
        // name.
        vm.Register("clipboard.copyPaths", () => CopySelectionText(item => item.FileSystemPath ?? vm.Services.Providers.Display(item.Parent) + "/" + item.Name),
            () => Selection().Count == 0 ? "Mark or focus the items first." : null);
        // On Windows the command is allowed only when every selected path starts with a double
        // backslash; elsewhere it is registered but always refused, so the id exists on every
        // platform.
        if (OperatingSystem.IsWindows())
            vm.Register("clipboard.copyUnc", () => CopySelectionText(item => item.FileSystemPath!),
                () => Selection() is { Count: > 0 } items && items.All(i => i.FileSystemPath is { } p && p.StartsWith(@"\\", StringComparison.Ordinal))
                    ? null : "Only items on a network share have a network path.");
        else
            vm.Register("clipboard.copyUnc", () => Task.CompletedTask, () => "Network (UNC) paths exist on Windows only.");
        vm.Register("file.applyCommand", ApplyCommandAsync, () => LocalSelectionRefusal());
        vm.Register("app.userMenu", UserMenuAsync);
    }

    /// <summary>
    /// The checks run in order: nothing focused, then folder, then not local.
    /// </summary>
    private string? LocalFileRefusal() => Focused() switch
    {
        null => "Focus a file first.",
        { IsContainer: true } => "The focused item is a folder.",
        { FileSystemPath: null } => "Only local files can be opened by another program.",
        _ => null,
    };

    private Task CopySelectionText(Func<ItemRef, string> text)
    {
        // Writes one line per item, in selection order.
        Model.CopyTextToClipboard(string.Join(Environment.NewLine, Selection().Select(text)));
        return Task.CompletedTask;
    }

    /// <summary>A folder or an archive opens in the panel; a file opens in the program its "open" association names, else in the viewer.</summary>
    private async Task OpenFocusedAsync()
    {
        if (Focused() is not { } item || Model.ActiveTab is not { } tab) return;
        // A provider that can enter the item, such as a folder, gives a child location to navigate
        // to.
        if (Model.Services.Providers.For(item.Parent).GetChildLocation(item) is { } child)
        {
            tab.Navigate(child);
            return;
        }
        if (ArchiveRoot(item) is { } root)
        {
            // A null result means the archive was not opened, so nothing changes; a returned view
            // is cached in the tab under the archive's container.
            if (await OpenArchiveViewAsync(root) is not (var at, var view)) return;
            if (view is not null) tab.ArchiveViews[root.Container!] = view;
            tab.Navigate(at);
            return;
        }
        // The viewer opens both for items with no local path and for local files that no "open"
        // association matches.
        if (item.FileSystemPath is not { } path || !await RunAssociationAsync("open", path)) Model.Execute("file.view");
    }

    /// <summary>Edits a local file in the program its "edit" association names, else in the system's editor; a server file through an edit session.</summary>
    private async Task EditAsync(ItemRef item)
    {
        if (item.FileSystemPath is not { } path)
        {
            // Server files can be edited only once the remote provider exists.
            if (item.Parent.Scheme == "sftp" && _remote is not null) await EditServerFileAsync(item);
            else Model.Notify("Only local and server files can be edited here.", true);
            return;
        }
        if (!await RunAssociationAsync("edit", path)) await Task.Run(() => Model.Services.Shell.Edit(path));
    }

    /// <summary>Starts the program of the first saved association of the action whose mask shows the file; false when none does.</summary>
    private async Task<bool> RunAssociationAsync(string intent, string path)
    {
        var associations = Model.Services.Tools.State.Associations;
        // Masks are matched against the file name alone. The working folder is the file's
        // directory, or the path itself when it has none.
        if (Associations.Find(associations, intent, Path.GetFileName(path), _ => null) is not { } tool) return false;
        await RunToolAsync(tool, [path], Path.GetDirectoryName(path) ?? path);
        return true;
    }

    /// <summary>Starts the program starts a user tool makes for the files, writing its list file where it asks for one.</summary>
    private async Task RunToolAsync(ToolDefinition tool, IReadOnlyList<string> files, string folder)
    {
        string scratch = Model.Services.Paths.ListingScratchDirectory;
        // A non-null noCommand is the reason nothing can run; it is shown and no process starts.
        var invocations = ToolLauncher.Preview(tool, new ToolContext(files, folder), scratch, out string? noCommand);
        if (noCommand is not null) { Model.Notify(Formatters.SafeName(tool.Name) + ": " + noCommand, true); return; }
        await Task.Run(() =>
        {
            foreach (var invocation in invocations)
            {
                // Arguments under the scratch folder starting with "lantezo-list-" are list files.
                // Each distinct one is written with every file on its own line before the program
                // starts.
                foreach (var list in invocation.Arguments.Where(a => a.StartsWith(Path.Join(scratch, "lantezo-list-"), StringComparison.Ordinal)).Distinct())
                {
                    Directory.CreateDirectory(scratch);
                    File.WriteAllLines(list, files);
                }
                // Without the shell, each ArgumentList entry reaches the program as one argument,
                // with no quoting to get wrong.
                var start = new ProcessStartInfo(invocation.Program) { UseShellExecute = false, WorkingDirectory = invocation.WorkingDirectory };
                foreach (var argument in invocation.Arguments) start.ArgumentList.Add(argument);
                // Only the process handle is disposed; the program keeps running. A start failure
                // becomes an IOException naming the program, and the invocations after it do not
                // run.
                try { using var process = Process.Start(start); }
                catch (System.ComponentModel.Win32Exception error)
                {
                    throw new IOException(Formatters.SafeName(invocation.Program) + " did not start: " + error.Message, error);
                }
            }
        });
        // Uses the tool's name, or its executable when the name is empty.
        Model.Notify("Started " + Formatters.SafeName(tool.Name.Length > 0 ? tool.Name : tool.Executable) + ".");
    }

    /// <summary>
    /// The user menu: the saved user commands to run on the selection, with the editor of them
    /// one choice away.
    /// </summary>
    private async Task UserMenuAsync()
    {
        var vm = Model;
        // Groups are flattened into their leaf commands; with none at all, the settings page for
        // them opens instead of the menu.
        var commands = Flatten(vm.Services.Tools.State.UserCommands).ToList();
        if (commands.Count == 0)
        {
            await SettingsDialog.ShowAsync(vm, SettingsDialog.UserCommandsPage);
            return;
        }
        const string edit = "Edit user commands…";
        // The choices are the commands, then edit, then Cancel: with 3 commands, 0 to 2 run one, 3
        // opens the editor and 4 cancels.
        var names = commands.Select(tool => tool.Name.Length > 0 ? tool.Name : tool.Executable).Append(edit).Append("Cancel").ToList();
        string? chosen = await vm.Dialogs.ChooseAsync("User menu", "Run a user command on the selection:", names);
        int index = chosen is null ? -1 : names.IndexOf(chosen);
        // A cancelled dialog gives -1, and the last entry is Cancel.
        if (index < 0 || index == names.Count - 1) return;
        if (index == commands.Count)
        {
            await SettingsDialog.ShowAsync(vm, SettingsDialog.UserCommandsPage);
            return;
        }
        await RunUserCommandAsync(commands[index]);
    }

    /// <summary>
    /// Items without a local path are dropped. The folder is the tab's path, or the user's home
    /// folder when the tab has none.
    /// </summary>
    private Task RunUserCommandAsync(ToolDefinition tool) => RunToolAsync(tool, Selection().Select(item => item.FileSystemPath).OfType<string>().ToList(),
        Model.ActiveTab?.Path ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>
    /// A group with children is replaced by its leaves at any depth; a group with no children
    /// counts as a tool.
    /// </summary>
    private static IEnumerable<ToolDefinition> Flatten(IEnumerable<ToolDefinition> tools) =>
        tools.SelectMany(tool => tool.Children is { Count: > 0 } children ? Flatten(children) : [tool]);

    /// <summary>
    /// Runs the user command whose saved shortcut is the key on the selection, as the user menu does, or else the
    /// association with that shortcut whose mask shows the focused local file on it, as Enter does; false when no
    /// saved shortcut is the key.
    /// </summary>
    private bool RunSavedShortcut(LanteZo.Core.Commands.KeyChord pressed)
    {
        var tools = Model.Services.Tools.State;
        // A hotkey that does not parse never matches.
        bool Bound(ToolDefinition tool) => LanteZo.Core.Commands.KeyChord.TryParse(tool.Hotkey, out var chord) && chord == pressed;
        // User commands come before associations, and both run through RunAsync under an existing
        // command id.
        if (Flatten(tools.UserCommands).FirstOrDefault(Bound) is { } command)
            _ = Model.RunAsync("app.userMenu", () => RunUserCommandAsync(command));
        else if (tools.Associations.Any(Bound))
            _ = Model.RunAsync("file.open", () =>
            {
                if (LocalFileRefusal() is { } refusal) { Model.Notify(refusal); return Task.CompletedTask; }
                string path = Focused()!.FileSystemPath!;
                // Among the associations bound to the key, the first whose own intent and mask
                // match the file is run; a null intent is searched as an empty one.
                if (tools.Associations.Where(Bound).FirstOrDefault(tool => Associations.Find([tool], tool.Intent ?? "", Path.GetFileName(path), _ => null) is not null) is { } association)
                    return RunToolAsync(association, [path], Path.GetDirectoryName(path) ?? path);
                Model.Notify($"No association of {pressed.ToDisplayString()} is for “{Formatters.SafeName(Path.GetFileName(path))}”.");
                return Task.CompletedTask;
            });
        else return false;
        // True whenever a saved shortcut matched, even if no association then applied to the
        // focused file.
        return true;
    }

    /// <summary>Runs a typed command line once for each selected local item, as a job that Operations lists.</summary>
    private async Task ApplyCommandAsync()
    {
        var vm = Model;
        var items = Selection();
        // A tab folder path and at least one selected item are both needed.
        if (vm.ActiveTab?.Path is not { } folder || items.Count == 0) return;
        string? line = (await vm.Dialogs.PromptAsync(new PromptOptions("Apply command",
            "Command to run for each of " + SelectionSummary(items) + " ({file} the item, {name} its name, {dir} the folder):")
            { Validate = typed => string.IsNullOrWhiteSpace(typed) ? "Enter a command." : null }))?.Text;
        if (line is null) return;
        // The first word is the program and the rest are its arguments.
        if (!ToolTextGrammar.TryParseArguments(line, out var words, out string? error) || words.Count == 0)
        {
            vm.Notify("The command could not be read: " + (error ?? "it is empty."), true);
            return;
        }
        var arguments = words.Skip(1).ToList();
        // With no placeholder, "{file}" is appended: "gzip -k" runs as gzip -k {file} for each
        // item.
        if (!arguments.Any(a => a.Contains("{file}") || a.Contains("{name}") || a.Contains("{files}"))) arguments.Add("{file}");
        var tool = new ToolDefinition { Name = line, Executable = words[0], Arguments = arguments };
        var invocations = new List<ApplyInvocation>();
        // Each item is previewed on its own to get its own invocations; the no-command reason is
        // dropped, so such an item adds none.
        foreach (var item in items)
            foreach (var start in ToolLauncher.Preview(tool, new ToolContext([item.FileSystemPath!], folder), vm.Services.Paths.ListingScratchDirectory, out _))
                invocations.Add(new ApplyInvocation(item, start.Program, start.Arguments, start.WorkingDirectory,
                    start.Program + " " + string.Join(' ', start.Arguments), ""));
        // The job service starts the processes, and Operations lists the job.
        var job = vm.Services.Jobs.Submit(new JobRequest
        {
            Kind = JobKind.ApplyCommand, Sources = items, Invocations = invocations,
            Description = "Apply " + words[0] + " to " + SelectionSummary(items),
        });
        vm.Notify(job.Title + " started.");
    }
}

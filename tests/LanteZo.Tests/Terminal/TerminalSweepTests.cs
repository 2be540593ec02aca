using LanteZo.Core.Commands;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>Jobs of the terminal found wrong by running it by hand, in TerminalKeyTests' fixture.</summary>
public sealed partial class TerminalKeyTests
{
    /// <summary>followDesktop, written as the help names it, paints the desktop's Light and Dark themes as Classic
    /// and Classic dark rather than falling back to ANSI.</summary>
    [Fact]
    public void FollowDesktopPaintsTheDesktopsLightAndDarkThemes()
    {
        var folder = Path.Join(_root, "settings");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Join(folder, TerminalThemes.FileName), "{ \"followDesktop\": true }");
        var file = JsonFileStore.Load(Path.Join(folder, TerminalThemes.FileName), TerminalThemeJsonContext.Default.TerminalThemeState,
            TerminalThemes.Schema, () => new TerminalThemeState(), out _);
        foreach (var (desktop, painted) in new[] { ("Light", "Classic"), ("Dark", "ClassicDark") })
        {
            File.WriteAllText(Path.Join(folder, "settings.json"), "{ \"Theme\": \"" + desktop + "\" }");
            var choice = TerminalThemes.Choose(null, _ => null, file, () => TerminalThemes.DesktopTheme(folder));
            Assert.Equal((painted, (string?)null), (choice.Id, choice.Warning));
        }
    }

    /// <summary>A user theme read back from terminal-theme.json is found by its name in any case.</summary>
    [Fact]
    public void ASavedUserThemeIsFoundByItsNameInAnyCase()
    {
        var path = Path.Join(_root, TerminalThemes.FileName);
        File.WriteAllText(path, "{ \"theme\": \"harbor\", \"themes\": { \"Harbor\": { \"base\": \"Classic\" } } }");
        var file = JsonFileStore.Load(path, TerminalThemeJsonContext.Default.TerminalThemeState, TerminalThemes.Schema,
            () => new TerminalThemeState(), out _);
        var choice = TerminalThemes.Choose(null, _ => null, file, () => null);
        Assert.Equal(("harbor", (string?)null), (choice.Id, choice.Warning));
    }

    /// <summary>A copy that failed and left its partial file (its end asks for recovery) is offered for cleanup,
    /// and once the partial file is removed it leaves the interrupted list, as a killed one does.</summary>
    [Fact]
    public void AFailedCopysPartialFileIsCleanedUpAndTheJobLeavesTheInterruptedList()
    {
        File.WriteAllBytes(Path.Join(Left, "big.bin"), new byte[4 << 20]);
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("big.bin"));
        Press("Down");
        Screen(text => text.Contains(">  big.bin"));
        Press("F5");
        Screen(text => text.Contains("Enter/F8 Start"));
        Press("F7");
        Screen(text => text.Contains("Enter/F8 Start"));
        Press("Enter");
        Screen(_ => Directory.GetFiles(_paths.Journals, "job-*.fcj") is [var open] && File.ReadAllText(open).Contains("copy-artifact"));
        var written = File.ReadAllLines(Directory.GetFiles(_paths.Journals, "job-*.fcj").Single());
        var staging = Directory.GetFiles(Right, ".lantezo-*.tmp").Single();
        var kept = Path.Join(_root, "kept");
        Tool("ln", staging, kept);
        Press("F12");
        Screen(text => text.Contains("Operations"));
        Press("C");
        JobsTakenIn();
        Press("Escape");
        // What a run that failed on this file writes after it: the artifact's recovery, the step, and an end asking for recovery.
        File.Move(kept, staging);
        File.WriteAllLines(Path.Join(_paths.Journals, "job-20000101000000-0badc0de.fcj"), written.Concat([
            "{\"t\":\"recovery\"}", "{\"t\":\"done\",\"n\":1,\"outcome\":\"Failed\"}",
            "{\"t\":\"end\",\"time\":\"2000-01-01T00:00:00Z\",\"state\":\"Failed\",\"recovery\":true}"]));
        Press("F12");
        Press("I");
        Assert.Contains(Path.GetFileName(staging), Screen(text => text.Contains(Path.GetFileName(staging))));
        Press("C");
        Screen(text => text.Contains("Delete incomplete copy artifact?"));
        Type("delete");
        Press("Enter");
        Screen(_ => !File.Exists(staging));
        Assert.Empty(Directory.GetFileSystemEntries(Right));
        Assert.Contains("No interrupted jobs found.", Screen(text => text.Contains("No interrupted jobs found.")));
        Assert.Empty(JournalRecovery.Scan(_paths.Journals));
    }

    /// <summary>F9 queues a reviewed copy, held until the user starts it: Operations offers P for it and P starts it.</summary>
    [Fact]
    public void F9QueuesACopyThatPInOperationsStarts()
    {
        Press("Down");
        Screen(text => text.Contains(">  notes.txt"));
        Press("F5");
        Screen(text => text.Contains("Enter/F8 Start"));
        Press("F9");
        Screen(_ => _session.Jobs.Count == 1);
        Thread.Sleep(300);
        Assert.Equal(JobState.Waiting, _session.Jobs.Single().State);
        Assert.False(File.Exists(Path.Join(Right, "notes.txt")));
        Press("F12");
        Screen(text => text.Contains("P Resume"));
        Press("P");
        JobsTakenIn();
        Assert.Equal("hello from the left panel\n", File.ReadAllText(Path.Join(Right, "notes.txt")));
    }

    /// <summary>Find results opened in the panel keep each item's folder under the searched root: the panel names it,
    /// and F5 in the copy review keeps it under TARGET.</summary>
    [Fact]
    public void FindResultsInThePanelKeepTheirRelativeFoldersForACopy()
    {
        FindTargetInAFolder();
        Press("P");
        Assert.Contains(">  d/target.md", Screen(text => text.Contains(">  d/target.md")));
        Press("F5");
        Screen(text => text.Contains("Enter/F8 Start"));
        Press("F5");
        Assert.Contains("Keep relative paths", Screen(text => text.Contains("Enter/F8 Start") && text.Contains("Keep relative paths")));
        Approve();
        Screen(_ => File.Exists(Path.Join(Right, "d", "target.md")));
        Assert.Equal("found words\n", File.ReadAllText(Path.Join(Right, "d", "target.md")));
    }

    /// <summary>Finds d/target.md ("found words") from the left panel and returns the results' screen.</summary>
    private string FindTargetInAFolder()
    {
        Directory.CreateDirectory(Path.Join(Left, "d"));
        File.WriteAllText(Path.Join(Left, "d", "target.md"), "found words\n");
        Screen(text => text.Contains("d/"));
        Press("F");
        Press("U", KeyMods.Ctrl);
        Type("target.md");
        Press("Enter");
        return Screen(text => text.Contains("P Panel") && text.Contains("/target.md"));
    }

    /// <summary>Discarding a retained server edit, as its review does, removes the private working copy and its
    /// session folder; the working copy's identity is recorded when it is made, so the copy is not kept.</summary>
    [Fact]
    public void DiscardingARetainedServerEditRemovesItsWorkingCopy()
    {
        var store = new EditSessionStore(Path.Join(_root, "edits"), new PortableFileOperations());
        var record = store.CreateRemoteFrom("profile", "server", "/srv/notes.txt", new LocalFileSystemProvider(),
            ItemRef.ForFileSystemPath(Path.Join(Left, "notes.txt"), EntryKind.File), null, CancellationToken.None);
        Assert.True(File.Exists(record.WorkingPath));
        Assert.True(store.Discard(record, () => { }, CancellationToken.None).Complete);
        Assert.False(Directory.Exists(Path.GetDirectoryName(Path.GetDirectoryName(record.WorkingPath))));
    }
}

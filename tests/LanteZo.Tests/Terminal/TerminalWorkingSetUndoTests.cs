using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>Jobs found by trying the terminal as a new user: a working set whose file changed or moved,
/// a case-only bulk rename's Undo, a root skipped at its conflict and the panels an Undo changed.</summary>
public sealed class TerminalWorkingSetUndoTests : TerminalSessionFixture
{
    public TerminalWorkingSetUndoTests() : base("lantezo-set-undo-") { }

    /// <summary>Starts the session, collects a.txt into a new working set (Alt+W, F7) and opens the set in the panel (P).</summary>
    private void OpenInANewWorkingSet()
    {
        Begin("a.txt");
        Press("Down");
        Press("W", KeyMods.Alt);
        Press("F7");
        Screen(text => text.Contains("Working set"));
        Press("Enter");
        Press("P");
        Screen(text => text.Contains("Working set opened") && text.Contains(">  a.txt"));
    }

    /// <summary>The right panel's half of each row of the screen.</summary>
    private static string RightPanel(string screen) =>
        string.Join("\n", screen.Split('\n').Select(row => row.Split('│').ElementAtOrDefault(1)));

    /// <summary>A working set's panel reads its file again on Ctrl+R: the new size shows, marked changed, and F5 copies it.</summary>
    [Fact]
    public void AWorkingSetPanelReadsItsChangedFileAgain()
    {
        var file = Path.Join(Left, "a.txt");
        File.WriteAllText(file, "hello\n");
        OpenInANewWorkingSet();
        File.AppendAllText(file, "more text here\n");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-5));
        Press("R", KeyMods.Ctrl);
        Assert.Contains("a.txt [changed]", Screen(text => text.Contains("[changed]") && text.Contains(" 21 ")));
        Press("F5");
        Screen(text => text.Contains("Enter/F8 Start"));
        Approve();
        Screen(_ => File.Exists(Path.Join(Right, "a.txt")));
        Assert.Equal("hello\nmore text here\n", File.ReadAllText(Path.Join(Right, "a.txt")));
    }

    /// <summary>A file moved (F6) out of a working set's panel stays in the set at its new place, not "[gone]".</summary>
    [Fact]
    public void AFileMovedOutOfAWorkingSetIsFollowedToItsNewPlace()
    {
        File.WriteAllText(Path.Join(Left, "a.txt"), "moved\n");
        OpenInANewWorkingSet();
        Press("F6");
        Screen(text => text.Contains("Enter/F8 Start"));
        Approve();
        JobsTakenIn();
        Assert.True(File.Exists(Path.Join(Right, "a.txt")));
        Press("Up");
        var moved = "Original: \"" + Path.Join(Right, "a.txt");
        Assert.Contains(moved, Screen(text => text.Contains(moved)));
    }

    /// <summary>Ctrl+R on Find's results panel reads both a.txt again and keeps the mark and the focus on the one that had them.</summary>
    [Fact]
    public void ReadingResultsAgainKeepsTheMarkOnTheOneOfTwoSameNamedRows()
    {
        foreach (var folder in new[] { "one", "two" })
        {
            Directory.CreateDirectory(Path.Join(Left, folder));
            File.WriteAllText(Path.Join(Left, folder, "a.txt"), folder + "\n");
        }
        Begin("one/");
        Type("f");
        Type("a.txt");
        Press("Enter");
        Screen(text => text.Contains("Done"));
        Type("p");
        Screen(text => text.Contains("two/a.txt"));
        Press("Down");
        Press("Insert");
        var marked = Screen(text => text.Contains("Left 1 marked")).Split('\n').Single(row => row.StartsWith(">*"));
        foreach (var folder in new[] { "one", "two" }) File.AppendAllText(Path.Join(Left, folder, "a.txt"), "more\n");
        Press("R", KeyMods.Ctrl);
        var again = Screen(text => text.Split("[changed]").Length == 3);
        Assert.Contains("Left 1 marked", again);
        Assert.Contains(marked[..12], again.Split('\n').Single(row => row.StartsWith('>')));
    }

    /// <summary>Undo of a bulk rename that changed only the case keeps DELTA.TXT, with its reason, once a new delta.txt stands.</summary>
    [Fact]
    public void UndoOfACaseOnlyBulkRenameKeepsTheItemWhenItsOldNameIsTaken()
    {
        File.WriteAllText(Path.Join(Left, "delta.txt"), "delta\n");
        Begin("delta.txt");
        Press("Down");
        Press("M");
        Screen(text => text.Contains("Name mask"));
        for (int field = 0; field < 6; field++) Press("Down");
        Press("Space");
        Screen(text => text.Contains("\"DELTA.TXT\""));
        Press("Enter");
        Screen(_ => Directory.GetFiles(Left).Contains(Path.Join(Left, "DELTA.TXT")));
        JobsTakenIn();
        File.WriteAllText(Path.Join(Left, "delta.txt"), "newer\n");
        Press("Z", KeyMods.Ctrl);
        Screen(text => text.Contains("Enter Undo"));
        Press("Enter");
        JobsTakenIn();
        var undo = _session.Jobs.Last();
        Assert.Contains(undo.Issues, issue => issue.Message.Contains("Something else now has its old name"));
        Assert.Equal(("delta\n", "newer\n"), (File.ReadAllText(Path.Join(Left, "DELTA.TXT")), File.ReadAllText(Path.Join(Left, "delta.txt"))));
    }

    /// <summary>A copied file skipped at its conflict question is a skipped root, not a committed one.</summary>
    [Fact]
    public void ACopiedFileSkippedAtTheQuestionIsNotCommitted()
    {
        File.WriteAllText(Path.Join(Left, "a.txt"), "new\n");
        File.WriteAllText(Path.Join(Right, "a.txt"), "kept\n");
        Begin("a.txt");
        Press("Down");
        Press("F5");
        Screen(text => text.Contains("Enter/F8 Start"));
        SkipAtTheQuestion();
        var job = _session.Jobs.Single();
        Assert.Equal((0, 1), (job.CompletedRootCount, job.FailedRootCount));
        Assert.Equal("kept\n", File.ReadAllText(Path.Join(Right, "a.txt")));
    }

    /// <summary>Undo of a copy removes the copy from the other panel, which shows its folder, without Ctrl+R.</summary>
    [Fact]
    public void UndoOfACopyReadsThePanelShowingItsFolderAgain()
    {
        File.WriteAllText(Path.Join(Left, "a.txt"), "copied\n");
        Begin("a.txt");
        Press("Down");
        Press("F5");
        Screen(text => text.Contains("Enter/F8 Start"));
        Approve();
        Screen(text => RightPanel(text).Contains("a.txt"));
        JobsTakenIn();
        Press("Z", KeyMods.Ctrl);
        Screen(text => text.Contains("Enter Undo"));
        Press("Enter");
        JobsTakenIn();
        Assert.False(File.Exists(Path.Join(Right, "a.txt")));
        Assert.DoesNotContain("a.txt", RightPanel(Screen(text => !RightPanel(text).Contains("a.txt"))));
    }

    /// <summary>Undo of a folder moved (F6) to another mount puts its files back: the move had removed the emptied
    /// source folders, and each move back failed ("Could not find a part of the path").</summary>
    [Fact]
    public void UndoOfAFolderMovedToAnotherMountPutsItBack()
    {
        var other = Directory.CreateDirectory(Path.Join("/dev/shm", "lantezo-set-undo-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Path.Join(Left, "d", "e"));
        File.WriteAllText(Path.Join(Left, "d", "e", "a.txt"), "moved\n");
        try
        {
            Begin("d/");
            Press("Tab");
            Press("L", KeyMods.Ctrl);
            Press("U", KeyMods.Ctrl);
            Type(other.FullName);
            Press("Enter");
            Press("Tab");
            Press("Down");
            Press("F6");
            Screen(text => text.Contains("Enter/F8 Start"));
            Approve();
            JobsTakenIn();
            Assert.False(Directory.Exists(Path.Join(Left, "d")));
            Press("Z", KeyMods.Ctrl);
            Screen(text => text.Contains("Enter Undo"));
            Press("Enter");
            JobsTakenIn();
            Assert.Equal("moved\n", File.ReadAllText(Path.Join(Left, "d", "e", "a.txt")));
        }
        finally { other.Delete(true); }
    }

    /// <summary>A file deleted in one panel leaves the other panel, on the same folder, without Ctrl+R.</summary>
    [Fact]
    public void ADeleteReadsTheOtherPanelOnTheSameFolderAgain()
    {
        File.WriteAllText(Path.Join(Left, "a.txt"), "deleted\n");
        Begin("a.txt");
        Press("Tab");
        Press("L", KeyMods.Ctrl);
        Press("U", KeyMods.Ctrl);
        Type(Left);
        Press("Enter");
        Screen(text => RightPanel(text).Contains("a.txt"));
        Press("Tab");
        Press("Down");
        Press("F8", KeyMods.Shift);
        Screen(text => text.Contains("Waiting for the typed confirmation."));
        Type("delete");
        Press("Enter");
        JobsTakenIn();
        Assert.False(File.Exists(Path.Join(Left, "a.txt")));
        Assert.DoesNotContain("a.txt", RightPanel(Screen(text => !RightPanel(text).Contains("a.txt"))));
    }
}

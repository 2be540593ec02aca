using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>Jobs found by trying the terminal as a new user: what a decision, a marked link,
/// a case-only rename's Undo and a skipped recovery leave behind.</summary>
public sealed class TerminalJobLeftoverTests : TerminalSessionFixture
{
    public TerminalJobLeftoverTests() : base("lantezo-job-leftover-") { }

    /// <summary>F7 onto a name that is taken asks in Operations; C there cancels the job, whose journal then
    /// ends closed, so no interrupted job is offered at the next start.</summary>
    [Fact]
    public void ACancelAtTheDecisionLeavesNoInterruptedJob()
    {
        Directory.CreateDirectory(Path.Join(Left, "exists"));
        Begin("exists/");
        Press("F7");
        Type("exists");
        Screen(text => text.Contains("Ready."));
        Press("Enter");
        Screen(_ => _session.Jobs.Any(job => job.Decision is not null));
        Press("F12");
        Press("Enter");
        Screen(text => text.Contains("C Cancel job"));
        Press("C");
        JobsTakenIn();
        Assert.Equal(JobState.Cancelled, _session.Jobs.Single().State);
        Assert.Empty(JournalRecovery.Scan(_paths.Journals));
    }

    /// <summary>Ctrl+Space over a marked folder, a marked link to it and a marked file counts the folder once:
    /// the link is not followed, nor left waiting for a count.</summary>
    [Fact]
    public void CtrlSpaceDoesNotCountAMarkedFolderAgainThroughAMarkedLink()
    {
        Directory.CreateDirectory(Path.Join(Left, "big"));
        File.WriteAllBytes(Path.Join(Left, "big", "a.bin"), new byte[1000]);
        File.CreateSymbolicLink(Path.Join(Left, "biglink"), "big");
        File.WriteAllBytes(Path.Join(Left, "small.bin"), new byte[10]);
        Begin("small.bin");
        Focus(">  big/");
        for (int i = 0; i < 3; i++) Press("Insert");
        Press("Space", KeyMods.Control);
        var screen = Screen(text => text.Contains("Counted 1 folder."));
        Assert.Contains("3 marked, 1,010 B ", screen);
    }

    /// <summary>Undo of delta.txt renamed to DELTA.TXT keeps it, with its reason, once a new delta.txt stands.</summary>
    [Fact]
    public void UndoOfACaseOnlyRenameKeepsTheItemWhenItsOldNameIsTaken()
    {
        File.WriteAllText(Path.Join(Left, "delta.txt"), "delta\n");
        Begin("delta.txt");
        Focus(">  delta.txt");
        Press("F2");
        Screen(text => text.Contains("Rename one item"));
        Press("U", KeyMods.Ctrl);
        foreach (var letter in Path.Join(Left, "DELTA.TXT")) Text(letter.ToString());
        Screen(text => text.Contains("Enter/F8 Start"));
        Approve();
        JobsTakenIn();
        File.WriteAllText(Path.Join(Left, "delta.txt"), "newer\n");
        Press("Z", KeyMods.Ctrl);
        Screen(text => text.Contains("Enter Undo"));
        Press("Enter");
        JobsTakenIn();
        var undo = _session.Jobs.Last();
        Assert.Equal(JobState.CompletedWithIssues, undo.State);
        Assert.Contains(undo.Issues, issue => issue.Message.Contains("Something else now has its old name"));
        Assert.Equal(("delta\n", "newer\n"), (File.ReadAllText(Path.Join(Left, "DELTA.TXT")), File.ReadAllText(Path.Join(Left, "delta.txt"))));
    }

    /// <summary>A recovered file skipped at the question counts as skipped, and the job names the target it asked for.</summary>
    [Fact]
    public void ARecoveredFileSkippedAtTheQuestionIsNotCommitted()
    {
        var original = Path.Join(_root, "gone-report.txt");
        File.WriteAllText(original, "recover these lines\n");
        var image = Path.Join(Left, "disk.img");
        TerminalKeyTests.Tool("mkfs.fat", "-C", "-F", "16", image, "16384");
        TerminalKeyTests.Tool("mcopy", "-i", image, original, "::/");
        TerminalKeyTests.Tool("mdel", "-i", image, "::/gone-report.txt");
        File.WriteAllText(Path.Join(Right, "gone-report.txt"), "kept\n");
        Begin("disk.img");
        Focus(">  disk.img");
        Press("R");
        // The name is listed twice once the scan is in: in the image and in the other panel.
        Screen(text => text.Contains("deleted items") && text.Split("gone-report.txt").Length > 2);
        Focus(">  gone-report.txt");
        Press("F5");
        Screen(text => text.Contains("Existing names: ASK") && text.Contains("Ready."));
        SkipAtTheQuestion();
        var job = _session.Jobs.Single();
        Assert.Equal((0, 1), (job.CompletedRootCount, job.FailedRootCount));
        Assert.Equal("kept\n", File.ReadAllText(Path.Join(Right, "gone-report.txt")));
        Press("D");
        Assert.Contains("Requested target \"" + Path.Join(Right, "gone-report.txt") + "\"", Screen(text => text.Contains("Requested target")));
    }

    /// <summary>Shift+F on the hex editor's interrupted-save page asks for the word, as f does.</summary>
    [Fact]
    public void ShiftFOnTheInterruptedHexSaveAsksToFinish()
    {
        var file = Path.Join(Left, "hexme.bin");
        File.WriteAllBytes(file, "AAAA"u8.ToArray());
        var stat = LanteZo.Core.FileSystem.UnixFiles.Stat(file)!.Value;
        Begin("hexme.bin");
        Directory.CreateDirectory(_paths.HexRecoveryDirectory);
        File.WriteAllText(Path.Join(_paths.HexRecoveryDirectory, "hex-1.journal"), $$"""
            {"version":1,"target":"{{file}}","volume":"{{stat.Device}}","object":"{{stat.Inode}}","length":4,"checked":true,"written":0,
             "ranges":[{"offset":0,"original":"41","replacement":"42"}]}
            """);
        Focus(">  hexme.bin");
        Press("X");
        Screen(text => text.Contains("F Finish"));
        Press("F", KeyMods.Shift);
        Assert.Contains("Type finish", Screen(text => text.Contains("Type finish")));
    }

    /// <summary>Down until the row <paramref name="row"/> is focused; a listing that reloads meanwhile puts the cursor back.</summary>
    private void Focus(string row)
    {
        for (int tries = 0; tries < 3; tries++)
        {
            Press("Down");
            if (Screen(text => text.Contains(row)).Contains(row)) return;
        }
    }
}

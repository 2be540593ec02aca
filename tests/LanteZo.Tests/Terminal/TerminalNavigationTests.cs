using LanteZo.Core.Commands;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// Going up (Enter on "..", Backspace in a disk-image tab), Find results (F3 reads one, Enter shows it in
/// its folder) and a second paste of the session buffer, driven through the keys as TerminalKeyTests does.
/// </summary>
public sealed partial class TerminalKeyTests
{
    [Fact]
    public void EnterOnTheParentRowGoesUpAndFocusesTheFolderLeft()
    {
        Directory.CreateDirectory(Path.Join(Left, "sub"));
        File.WriteAllText(Path.Join(Left, "sub", "inner.txt"), "inner\n");
        Screen(text => text.Contains("sub/"));
        Press("Down");
        Press("Enter");
        Screen(text => text.Contains("inner.txt"));
        Press("Home");
        Press("Enter");
        Assert.Contains(">  sub/", Screen(text => text.Contains("notes.txt") && text.Contains(">  sub/")));
    }

    /// <summary>Enter on a link to a link opens the real folder at the end of the chain; on a dangling link it says so.</summary>
    [Fact]
    public void EnterOnALinkChainOpensItsRealFolderAndOnADanglingLinkSaysSo()
    {
        Directory.CreateDirectory(Path.Join(Left, "real"));
        File.WriteAllText(Path.Join(Left, "real", "inner.txt"), "inner\n");
        Directory.CreateSymbolicLink(Path.Join(Left, "b-link"), "real");
        Directory.CreateSymbolicLink(Path.Join(Left, "a-link"), "b-link");
        File.CreateSymbolicLink(Path.Join(Left, "c-gone"), "missing");
        Screen(text => text.Contains("c-gone"));
        for (int i = 0; i < 4; i++) Press("Down");
        Screen(text => text.Contains(">  c-gone"));
        Press("Enter");
        Screen(text => text.Contains("points to nothing that exists"));
        Press("Home");
        Press("Down");
        Press("Enter");
        Assert.Contains(Path.Join(Left, "real"), Screen(text => text.Contains("inner.txt")));
    }

    /// <summary>A link check slower than the inline wait but inside its deadline holds the next question until it answers; one that outlasts its deadline says the folder did not answer, and while it still runs the next Enter is refused at once.</summary>
    [Fact]
    public void EnterOnALinkWhoseCheckIsSlowWaitsAndOneThatHangsKeepsItsLaneHung()
    {
        Directory.CreateDirectory(Path.Join(Left, "sub", "real"));
        File.WriteAllText(Path.Join(Left, "sub", "real", "inner.txt"), "inner\n");
        Directory.CreateSymbolicLink(Path.Join(Left, "sub", "a-link"), "real");
        var slow = new ManualResetEventSlim();
        _session.HoldFollowForTests = _ => slow.Wait();
        Screen(text => text.Contains("sub/"));
        Press("Down");
        Press("Enter");
        Screen(text => text.Contains("a-link@"));
        Press("Down");
        Press("Enter");
        Screen(_ => true);
        Press("Enter");
        Assert.DoesNotContain("not answering", Screen(_ => true));
        slow.Set();
        Assert.Contains("inner.txt", Screen(text => text.Contains("inner.txt")));
        Press("Back");
        Screen(text => text.Contains("a-link@"));
        Press("Home");
        Press("Down");
        using var hung = new ManualResetEventSlim();
        _session.PathCheckDeadline = TimeSpan.FromMilliseconds(300);
        _session.HoldFollowForTests = _ => hung.Wait();
        Press("Enter");
        Assert.Contains("did not answer", Screen(text => text.Contains("did not answer")));
        Press("Enter");
        Assert.Contains("still not answering", Screen(text => text.Contains("still not answering")));
        hung.Set();
    }

    [Fact]
    public void BackspaceInADiskImageReachesItsVolumeListAndEnterOnTheParentRowClosesItsTab()
    {
        ScanImageWithDeletedFile();
        Press("Back");
        var volumes = Screen(text => !text.Contains("gone-report.txt") && text.Contains("Volume"));
        Assert.DoesNotContain("Already at the top", volumes);
        Press("Home");
        Press("Enter");
        Assert.Contains(">  disk.img", Screen(text => text.Contains(">  disk.img") && text.Contains("notes.txt")));
    }

    [Fact]
    public void F3ReadsAFindResultAndEnterShowsItFocusedInItsFolder()
    {
        var results = FindTargetInAFolder();
        Assert.DoesNotContain("target.md/target.md", results);
        Assert.Contains("d/target.md", results);
        Press("F3");
        Assert.Contains("found words", Screen(text => text.Contains("found words")));
        Press("Escape");
        Screen(text => text.Contains("P Panel"));
        Press("Enter");
        Assert.Contains(">  target.md", Screen(text => text.Contains(">  target.md")));
    }

    [Fact]
    public void ACopiedBufferIsPastedAgainAfterItsFirstCopyFinished()
    {
        Directory.CreateDirectory(Path.Join(Right, "again"));
        Press("Down");
        Press("C", KeyMods.Ctrl);
        Press("Tab");
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("again/"));
        Press("B");
        Screen(text => text.Contains("Enter/F8 Start"));
        Approve();
        Screen(_ => File.Exists(Path.Join(Right, "notes.txt")));
        JobsTakenIn();
        Press("Home");
        Press("Down");
        Press("Enter");
        Screen(text => text.Contains("..") && !text.Contains("again/"));
        Press("B");
        Assert.Contains("Enter/F8 Start", Screen(text => text.Contains("Enter/F8 Start") || text.Contains("no longer listed")));
        Approve();
        Screen(_ => File.Exists(Path.Join(Right, "again", "notes.txt")));
        Assert.Equal("hello from the left panel\n", File.ReadAllText(Path.Join(Right, "again", "notes.txt")));
    }
}

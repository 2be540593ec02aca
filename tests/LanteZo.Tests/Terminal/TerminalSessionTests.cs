using LanteZo.Core.Commands;
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// Drives a session as the private test host builds it: over <see cref="PrototypePaths"/> on two
/// temp folders, keys through <c>OnKey</c>, reading the composed frame.
/// </summary>
public sealed class TerminalSessionTests : TerminalSessionFixture
{
    private bool _stopped;

    public TerminalSessionTests() : base("lantezo-tui-")
    {
        File.WriteAllText(Path.Join(Left, "notes.txt"), "hello from the left panel\n");
        (_paths, _session) = Start("fixture");
        _session.StopRequested += () => _stopped = true;
        Screen(text => text.Contains("notes.txt"));
    }

    [Fact]
    public void PanelsListTheTwoFolders()
    {
        var screen = Screen(_ => true);
        Assert.Contains(Left, screen);
        Assert.Contains(Right, screen);
        Assert.Contains("notes.txt", screen);
    }

    [Fact]
    public void F1OpensTheKeyAtlasEscapeClosesItAndF10Quits()
    {
        Press("F1");
        Assert.Contains("KEY ATLAS", Screen(_ => true));
        Press("Escape");
        Assert.Contains("notes.txt", Screen(_ => true));
        Assert.False(_stopped);
        Press("F10");
        Assert.True(_stopped);
    }

    [Fact]
    public void F5CopiesTheMarkedFileToTheOtherPanelThroughTheReview()
    {
        Press("Down");
        Press("Insert");
        Press("F5");
        Assert.Contains("> " + Right, Screen(text => text.Contains("To ")));
        Press("Enter");
        var panels = Screen(text => text.Split("notes.txt").Length == 3);
        Assert.Equal(3, panels.Split("notes.txt").Length);
        Assert.Equal("hello from the left panel\n", File.ReadAllText(Path.Join(Right, "notes.txt")));
    }

    [Fact]
    public void F7MakesTheTypedFolder()
    {
        Press("F7");
        foreach (var letter in "made") _session.OnKey(new KeyChord(char.ToUpperInvariant(letter).ToString()), letter.ToString());
        var form = Screen(text => text.Contains("Ready."));
        Press("Enter");
        Assert.Contains("made/", Screen(text => text.Contains("made/")));
        Assert.True(Directory.Exists(Path.Join(Left, "made")));
    }

    [Fact]
    public void F3ShowsTheFocusedFilesText()
    {
        Press("Down");
        Press("F3");
        Assert.Contains("hello from the left panel", Screen(text => text.Contains("hello")));
    }

    /// <summary>A viewer search hit and a byte go-to show the line they land on: the line number stayed "…" until
    /// the next scroll key.</summary>
    [Fact]
    public void AViewerSearchHitAndAByteGoToShowTheirLineNumbers()
    {
        File.WriteAllText(Path.Join(Left, "lines.txt"), "one\ntwo\nthree\nfour\n");
        Press("R", KeyMods.Ctrl);
        Screen(text => text.Contains("lines.txt"));
        Press("Down");
        Press("F3");
        Screen(text => text.Contains("three"));
        Text("/");
        Type("four");
        Press("Enter");
        Assert.Contains("line 4 at", Screen(text => text.Contains("line 4 at")));
        Text(":");
        Type("0x4");
        Press("Enter");
        Assert.Contains("line 2 at", Screen(text => text.Contains("line 2 at")));
    }

    [Fact]
    public void F7EnterWhileCheckingWaitsForReadyThenCreates()
    {
        Press("F7");
        // One posted step at a time, so the parent's evidence is still queued when Enter comes.
        while (!_session.Render(120, 40).AsMonospaceText().Contains("Enter a name.") && _posted.TryDequeue(out var work)) work();
        Type("made");
        // Enter is offered only once the parent's evidence is in; an earlier Enter is no submit.
        Assert.Contains("Checking", _session.Render(120, 40).AsMonospaceText());
        Press("Enter");
        Assert.False(Directory.Exists(Path.Join(Left, "made")));
        Screen(text => text.Contains("Ready."));
        Press("Enter");
        Screen(text => text.Contains("made/"));
        Assert.True(Directory.Exists(Path.Join(Left, "made")));
    }

    [Fact]
    public void PanelKeysReachTheirPages()
    {
        Directory.CreateDirectory(Path.Join(Left, "sub"));
        File.WriteAllText(Path.Join(Left, "sub", "inner.txt"), "inner bytes\n");
        Screen(text => text.Contains("sub/"));
        Press("Down");
        Press("Down");
        Assert.Contains("notes.txt", Screen(_ => true));
        Press("O");
        Assert.Contains("Order changes", Screen(text => text.Contains("Order changes")));
        Press("Escape");
        Press("H");
        Assert.Contains("SHA-256", Screen(text => text.Contains("SHA-256")));
        Press("Escape");
        Press("X");
        Assert.Contains("68 65 6C 6C 6F", Screen(text => text.Contains("68 65 6C 6C 6F")));
        Press("Escape");
        Screen(text => text.Contains("notes.txt"));
        Press("Up");
        Press("D");
        Assert.Contains("sub/", Screen(text => text.Contains("DISK USAGE") && text.Contains("sub/")));
        Press("Escape");
        _session.OnKey(new KeyChord("/"), "/");
        Type("zz");
        Press("Enter");
        Assert.DoesNotContain("notes.txt", Screen(text => !text.Contains("notes.txt")));
    }

    [Fact]
    public void ICompareTwoTextFiles()
    {
        File.WriteAllText(Path.Join(Right, "notes.txt"), "hello from the right panel\n");
        Press("Tab");
        _session.OnKey(new KeyChord("R", KeyMods.Ctrl), "");
        Screen(text => text.Split("notes.txt").Length == 3);
        Press("Tab");
        Press("Down");
        Press("I");
        // The reread may still be settling; the status then asks to wait and I is pressed again.
        Assert.Contains("right panel", Screen(text =>
        {
            if (text.Contains("Wait for the other")) Press("I");
            return text.Contains("right panel");
        }));
    }

    /// <summary>I on a text file and a binary namesake shows the hex runs and why there is no text view: it showed
    /// "Text lines match" in a text view the pair does not have.</summary>
    [Fact]
    public void ICompareWithABinaryFileOpensOnItsHexRuns()
    {
        File.WriteAllBytes(Path.Join(Right, "notes.txt"), [0, 1, 2, 0, 104, 105, 10]);
        Press("Tab");
        _session.OnKey(new KeyChord("R", KeyMods.Ctrl), "");
        Screen(text => text.Split("notes.txt").Length == 3);
        Press("Tab");
        Press("Down");
        Press("I");
        var shown = Screen(text =>
        {
            if (text.Contains("Wait for the other")) Press("I");
            return text.Contains("hex run");
        });
        Assert.Contains("looks binary", shown);
        Assert.DoesNotContain("Text lines match", shown);
    }

    [Fact]
    public void F2RenamesAndShiftF8DeletesForGood()
    {
        // Each key waits for what it needs on screen: the listing, the focus on notes.txt, the rename form.
        Screen(text => text.Contains("notes.txt"));
        Press("Down");
        Screen(text => text.Contains(">  notes.txt"));
        Press("F2");
        Screen(text => text.Contains("Rename one item"));
        _session.OnKey(new KeyChord("U", KeyMods.Ctrl), "");
        Type("kept.txt");
        Assert.Contains("kept.txt\"", Screen(text => text.Contains("Enter/F8 Start")));
        Press("Enter");
        Screen(text => text.Contains("kept.txt") && !text.Contains("notes.txt"));
        Assert.True(File.Exists(Path.Join(Left, "kept.txt")));
        _session.OnKey(new KeyChord("F8", KeyMods.Shift), "");
        // A word typed before the review is prepared is cleared, so the typing waits for it.
        Screen(text => text.Contains("Waiting for the typed confirmation."));
        Type("delete");
        Press("Enter");
        // The job runs after the review closes: the left panel is settled and empty when both show 0 items.
        Screen(text => !text.Contains("kept.txt") && text.Split("0 items").Length == 3);
        Assert.False(File.Exists(Path.Join(Left, "kept.txt")));
    }
}

using LanteZo.Core.Commands;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>Stopping Find, a damaged 7z in Find and /regex/ masks, as a new user met them.</summary>
public sealed class TerminalFindStopMaskTests : TerminalSessionFixture
{
    public TerminalFindStopMaskTests() : base("lantezo-find-mask-")
    {
        foreach (var name in new[] { "a.log", "b.log", "c.log", "ab.log", "a1.txt" }) File.WriteAllText(Path.Join(Left, name), name + "\n");
        Begin("a1.txt");
    }

    /// <summary>C on a running text Find ends it: the page says "Stopped by C" and the walk reads no more folders.</summary>
    [Fact]
    public void CStopsARunningFind()
    {
        var lines = string.Concat(Enumerable.Repeat("x\n", 60000));
        for (var folder = 0; folder < 100; folder++)
        {
            Directory.CreateDirectory(Path.Join(Left, "tree", $"d{folder}"));
            File.WriteAllText(Path.Join(Left, "tree", $"d{folder}", "lines.txt"), lines);
        }
        Type("f");
        Press("Down");
        Type("needle");
        Press("Enter");
        Screen(_ => _session.SearchRunningForTests);
        Press("C");
        var stopped = Screen(text => text.Contains("Stopped by C"));
        Assert.Contains("Stopped by C", stopped);
        Thread.Sleep(300);
        Assert.Equal(stopped, Screen(_ => true));
    }

    /// <summary>A running Find redraws on the owner's thread only: its row poll redrew on a timer thread, racing the
    /// owner's redraw, and an exception there ended the program.</summary>
    [Fact]
    public void FindRedrawsOnTheOwnersThreadOnly()
    {
        var owner = Environment.CurrentManagedThreadId;
        var elsewhere = 0;
        _session.Changed += () => { if (Environment.CurrentManagedThreadId != owner) Interlocked.Increment(ref elsewhere); };
        Type("f");
        Press("Enter");
        Thread.Sleep(400);
        Assert.Contains("Done", Screen(text => text.Contains("Done")));
        Assert.Equal(0, elsewhere);
    }

    /// <summary>A truncated 7z beside other files is named as not searched, and Find with Inside archives ends.</summary>
    [Fact]
    public void FindInsideArchivesEndsBesideATruncated7z()
    {
        TerminalKeyTests.Tool("7z", "a", "-ms=off", Path.Join(Left, "pack.7z"), Path.Join(Left, "a.log"), Path.Join(Left, "a1.txt"));
        var whole = File.ReadAllBytes(Path.Join(Left, "pack.7z"));
        File.WriteAllBytes(Path.Join(Left, "pack.7z"), whole[..^1]);
        Type("f");
        Press("Up");
        Text(" ");
        Press("Enter");
        var done = Screen(text => text.Contains("Done"));
        Assert.Contains("1 not searched", done);
        Assert.Contains("a1.txt", done);
    }

    /// <summary>F5 Copy one on a found 7z member opens its extract review: the archive's reader, opened for the
    /// jump, came ready after the review had opened, and closed it.</summary>
    [Fact]
    public void CopyOneOfAFound7zMemberOpensItsExtractReview()
    {
        File.WriteAllText(Path.Join(_root, "m7.txt"), "member\n");
        TerminalKeyTests.Tool("7z", "a", Path.Join(Left, "pack.7z"), Path.Join(_root, "m7.txt"));
        Type("f");
        Press("Up");
        Text(" ");
        Press("Down");
        Press("U", KeyMods.Control);
        Type("m7.txt");
        Press("Enter");
        Screen(text => text.Contains("pack.7z/m7.txt"));
        Press("F5");
        Assert.Contains("Enter Extract", Screen(text => text.Contains("Enter Extract") && text.Contains("Ready.")));
    }

    /// <summary>A /regex/ mask marks the files whose names it matches, and an invalid one is reported as a mask is, on the mark
    /// prompt and on the filter prompt, until the field is edited.</summary>
    [Fact]
    public void RegexMaskMarksMatchingNamesAndAnInvalidOneIsReported()
    {
        Text("+");
        Press("U", KeyMods.Control);
        Type("/^[ab].log$/");
        Press("Enter");
        Assert.Contains("Marked 2 files", Screen(text => text.Contains("Marked")));
        Text("+");
        Press("U", KeyMods.Control);
        Type("/[/");
        Press("Enter");
        Assert.Contains("The regular expression is not valid", Screen(text => text.Contains("regular expression")));
        Press("U", KeyMods.Control);
        Assert.DoesNotContain("regular expression", Screen(_ => true));
        Press("Escape");
        Text("/");
        Type("a|b|c");
        Press("Enter");
        Assert.Contains("at most one '|'", Screen(text => text.Contains("'|'")));
        Press("Back");
        Assert.DoesNotContain("'|'", Screen(_ => true));
    }
}

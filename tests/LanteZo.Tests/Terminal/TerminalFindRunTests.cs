using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>A running Find that finds nothing: its stats line and clock, and S (skip folder) as folders end.</summary>
public sealed class TerminalFindRunTests : TerminalSessionFixture
{
    public TerminalFindRunTests() : base("lantezo-find-run-")
    {
        // One line a slow pattern takes its whole second on, so a Find over it runs without a row coming.
        File.WriteAllText(Path.Join(Left, "a.txt"), new string('x', 40) + "\n");
        Begin("a.txt");
        Thread.Sleep(300);
        Screen(_ => true);
    }

    /// <summary>The running Find asks the host for a redraw as its timer ticks, not only when a row comes: with no
    /// match its stats line and clock stood still until it ended.</summary>
    [Fact]
    public void ARunningFindWithNoMatchRedrawsAsItsTimerTicks()
    {
        Type("f");
        Press("Down");
        Type("(x+x+)+y");
        for (var toggle = 0; toggle < 5; toggle++) Press("Down");
        Text(" ");
        Press("Enter");
        Screen(_ => _session.SearchRunningForTests);
        var changes = 0;
        _session.Changed += () => changes++;
        Assert.Contains("Nothing yet.", Screen(_ => changes >= 3 || !_session.SearchRunningForTests));
        Assert.True(_session.SearchRunningForTests);
    }

    /// <summary>S pressed over and over while Find goes from folder to folder throws nothing: a folder that ended
    /// between S's read of its skip and the cancel had disposed it (ObjectDisposedException restarted the screen).</summary>
    [Fact]
    public void SkipAsFoldersEndThrowsNothing()
    {
        Type("f");
        Press("Enter");
        for (var until = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < until; Press("F"), Press("Enter"))
        {
            while (_session.SearchRunningForTests) Press("S");
            Screen(text => text.Contains("Done"));
        }
    }
}

using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>A dead hotlist bookmark removed with D while Enter still checked it: the late answer offers D on no other row.</summary>
public sealed class TerminalHotlistDeadBookmarkTests : TerminalSessionFixture
{
    public TerminalHotlistDeadBookmarkTests() : base("lantezo-hotlist-dead-")
    {
        Directory.CreateDirectory(Path.Join(Left, "dead"));
        Directory.CreateDirectory(Path.Join(Left, "live"));
        (_paths, _session) = Start("fixture");
        Screen(text => text.Contains("live/"));
    }

    [Fact]
    public void DRemovingTheCheckedDeadBookmarkOffersNoOtherRowToD()
    {
        foreach (var name in new[] { "dead", "live" })
        {
            Press("Down");
            Press("Enter");
            Screen(text => text.Contains(Path.Join(Left, name)));
            Text("'");
            Press("A");
            Assert.Contains("Added", Screen(text => text.Contains("Added")));
            Press("Escape");
            Press("Back");
            Screen(text => text.Contains("live/"));
        }
        Directory.Delete(Path.Join(Left, "dead"));
        // The folder's check waits behind other work on its device, so it answers after the D pressed meanwhile.
        using var busy = new ManualResetEventSlim();
        for (int worker = 0; worker < 2; worker++)
            _session.IoForTests.Run(LocalTerminalSession.CheckLane(Left), LanteZo.Core.Threading.IoPriority.OperationProbe, _ => busy.Wait());
        Text("'");
        Press("Home");
        Press("Enter");
        Press("D");
        busy.Set();
        var settled = Screen(text => !text.Contains("Checking"));
        Assert.Contains("Removed", settled);
        Assert.DoesNotContain("D removes it", settled);
    }
}

/*
 * Checks that --version and --help return exit code 0 and print their text, with Console.Out
 * captured in a buffer and put back in finally, so later tests write to the real console.
 */
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Terminal;

public class TerminalStartTests
{
    [Fact]
    public void VersionAndHelpPrintWithoutStartingASession()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, TerminalEntry.RunPaired(["--version"]));
            Assert.Equal(0, TerminalEntry.RunPaired(["--help"]));
        }
        finally { Console.SetOut(previous); }

        Assert.StartsWith("lantezo-tui ", output.ToString());
        Assert.Contains("--left", output.ToString());
    }
}

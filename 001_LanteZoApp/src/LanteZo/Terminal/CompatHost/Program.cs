/*
 * Process entry point: passes the command-line arguments to TerminalEntry.RunPaired and returns
 * its integer result as the exit code.
 */
using LanteZo.Terminal;

namespace LanteZo.Terminal.CompatHost;

internal static class Program
{
    private static int Main(string[] args) => TerminalEntry.RunPaired(args);
}

/*
 * Maps each CommandContext value to a short readable label for display.
 */
namespace LanteZo.Core.Commands;

public static class CommandContextNames
{
    public static string Display(CommandContext context)
    {
        // Values without their own arm fall back to the enum member name via ToString, so any
        // context, including ones added later, still gets a label instead of throwing.
        return context switch
        {
            CommandContext.Find => "Find criteria and results",
            CommandContext.FindCriteria => "Find criteria",
            CommandContext.FindResults => "Find results",
            CommandContext.DiskSpace => "Disk usage",
            CommandContext.DiskSpaceReview => "Disk usage review",
            CommandContext.Panel => "file panels",
            CommandContext.Global => "everywhere",
            CommandContext.Viewer => "viewers",
            CommandContext.QuickSearch => "quick search",
            CommandContext.CommandLine => "command line",
            _ => context.ToString(),
        };
    }
}

namespace LanteZo.Core.State;

/// <summary>Whether this process runs with more authority than an ordinary user's.</summary>
public static class ProcessAuthority
{
    /// <summary>True for an elevated administrator on Windows and for root elsewhere.</summary>
    public static bool IsElevatedOrRoot => Environment.IsPrivilegedProcess;

    /// <summary>How the elevated authority reads in a sentence ("while LanteZo runs as root").</summary>
    public static string RunningAs => OperatingSystem.IsWindows() ? "as an administrator" : "as root";

    /// <summary>What to do instead, as a sentence without its final period.</summary>
    public static string UsualProcessAdvice => OperatingSystem.IsWindows()
        ? "Start LanteZo again without Run as administrator to use it"
        : "Start LanteZo again from your own account, without sudo, to use it";
}

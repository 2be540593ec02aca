// No namespace: the runtime looks for a startup hook by this global name.
/// <summary>Runs <see cref="LanteZo.Tests.Archives.ArchiveJobChild"/> when ArchiveWritingTests starts this assembly with its script; the runtime
/// calls a startup hook by this name before the (empty) entry point.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class StartupHook
{
    public static void Initialize()
    {
        if (Environment.GetEnvironmentVariable(LanteZo.Tests.Archives.ArchiveJobChild.ScriptVariable) is { Length: > 0 } script)
            Environment.Exit(LanteZo.Tests.Archives.ArchiveJobChild.Run(script));
    }
}

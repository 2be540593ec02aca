/*
 * Creation is handed to a settable delegate; while it is null, Create throws
 * PlatformNotSupportedException.
 */
namespace LanteZo.Core.Jobs;

public static class Junctions
{
    public static Action<string, string>? CreateHandler { get; set; }

    public static void Create(string junctionPath, string targetDirectory)
    {
        if (CreateHandler is null) throw new PlatformNotSupportedException("Junctions are not supported on this platform.");
        CreateHandler(junctionPath, targetDirectory);
    }
}

namespace LanteZo.Core.Archives;

/// <summary>What an archive job reports doing: rebuilding the stage, checking it, saving it over the archive, or finishing the recorded steps safely.</summary>
public enum ArchiveJobPhase
{
    Rebuilding,
    Checking,
    Saving,
    FinishingSafely,
}

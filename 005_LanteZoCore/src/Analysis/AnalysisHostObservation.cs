namespace LanteZo.Core.Analysis;

/// <summary>How a host profile was identified.</summary>
public enum AnalysisHostObservation
{
    LinuxApplicationMachineId,
    DarwinHostUuid,
    WindowsHardwareProfile
}

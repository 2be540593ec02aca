namespace LanteZo.Core.Jobs;

/// <summary>The operation one step of an elevation plan asks the elevated worker for.</summary>
public enum ElevatedVerb
{
    CopyItem,
    MoveItem,
    RenameItem,
    CreateDirectory,
    MoveFile,
    SetItemAttributes,
    ReadFileSecurity,
    ApplyFileSecurity,
    CaptureNtfsMetadata,
    RepairRegistryKey,
    RestoreRegistryKey,

    NtfsMetadata = CaptureNtfsMetadata,
}

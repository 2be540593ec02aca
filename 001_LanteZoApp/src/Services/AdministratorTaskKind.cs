namespace LanteZo.App.Services;

/// <summary>What an administrator window is asked to do on the normal window's behalf.</summary>
internal enum AdministratorTaskKind
{
    View,
    Checksums,
    Search,
    Rename,
    CreateFile,
    Attributes,
    Registry,
    RegistryExport,
    RecoveryVolume,
    RecoveryDisk,
    FileRetry,
}

namespace LanteZo.Core.State;

/// <summary>How a state file read went; the statuses after Missing leave the file read-only.</summary>
public enum StateLoadStatus
{
    /// <summary>The file was read and parsed.</summary>
    Loaded,
    /// <summary>No file: the defaults stand, and the first save writes them.</summary>
    Missing,
    /// <summary>The file was damaged or missing and its backup copy was read instead.</summary>
    RecoveredFromBackup,
    /// <summary>The file (and its backup) could not be parsed.</summary>
    Damaged,
    /// <summary>The file is damaged and its backup was written by another schema, so neither can be trusted.</summary>
    DamagedMigrationConflict,
    /// <summary>The file could not be read at all.</summary>
    Unreadable,
    /// <summary>The file is larger than a state file may be.</summary>
    TooLarge,
    /// <summary>The file was written by a newer LanteZo.</summary>
    FutureSchema,
    NewerSchema = FutureSchema,
    UnsupportedFutureVersion = FutureSchema,
}

namespace LanteZo.Core.Archives;

/// <summary>
/// Native rollback and cleanup for a legacy ZIP update that replaced the archive through a backup
/// name. Each cleanup returns null on success or the guidance explaining what was kept.
/// </summary>
internal interface ILegacyZipBackupRestorer
{
    /// <summary>Returns the backup to the archive name when the name still holds the exact published rebuild.</summary>
    LegacyZipRollbackResult RollbackLegacyZip(string archive, string backup, string stage,
        LegacyZipRollbackFile published, LegacyZipRollbackFile original);

    /// <summary>Moves a backup found after a failed replacement back to the archive name, if it is the expected original.</summary>
    bool TryRestoreLegacyZipBackup(string backup, string archive, string expectedIdentity);

    string? CleanupLegacyZipBackup(string archive, string backup, LegacyZipRollbackFile published,
        LegacyZipRollbackFile original);

    string? CleanupLegacyZipStage(string stage, string identity, ArchiveObjectVersion? verified, string origin);
}

namespace LanteZo.Core.Jobs;

/// <summary>What a transfer does where its destination already holds an item of the same name.</summary>
public enum ConflictPolicy
{
    Ask,
    Skip,
    Replace,
    ReplaceIfNewer,
    KeepBothRenameNew,
    KeepBothRenameExisting,

    Uncertain = Ask,
    Overwrite = Replace,
    Rename = KeepBothRenameNew,
    KeepBothDestinationFirst = KeepBothRenameNew,
    KeepBothIncomingFirst = KeepBothRenameExisting,
}

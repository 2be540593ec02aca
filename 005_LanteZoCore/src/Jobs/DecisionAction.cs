namespace LanteZo.Core.Jobs;

/// <summary>An answer to a job's question. Several names stand for one answer, as the screens that offer them call it.</summary>
public enum DecisionAction
{
    Skip,
    Replace,
    ReplaceIfOlder,
    KeepBoth,
    Rename,
    Retry,
    Cancel,
    Proceed,
    FollowLink,
    KeepLink,
    CreateJunction,
    RunStorage,
    VerifyEfsKeyAccess,
    DeclareEfsRecoveryArrangement,
    BackUpEfsCertificate,

    Overwrite = Replace,
    RenameExisting = Rename,
    CancelJob = Cancel,
    Create = Proceed,
    Force = FollowLink,
    Keep = KeepLink,
    Discard = CreateJunction,
}

using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>
/// One recipient certificate exported into the content-free candidate.
/// </summary>
/// <param name="CertificateSha1">The lowercase certificate thumbprint.</param>
/// <param name="Subject">The certificate subject text.</param>
/// <param name="RequiresProviderAccess">Whether evaluation can prompt for provider use.</param>
/// <param name="BackupProblem">Reviewed backup incapability, when backup is absent.</param>
internal sealed record StorageEfsRecoveryKeyOption(
    string CertificateSha1,
    string Subject,
    bool RequiresProviderAccess = false,
    StorageProblem? BackupProblem = null);

/// <summary>
/// The visible owner of the native EFS certificate-selection dialog.
/// </summary>
/// <param name="CertificateSha1">The currently highlighted lowercase thumbprint.</param>
/// <param name="OwnerWindow">The parent window handle; may be zero.</param>
internal sealed record StorageEfsRecoverySelection(string CertificateSha1, nint OwnerWindow);

/// <summary>
/// Reviewed recovery outcome for retained protected data.
/// </summary>
/// <param name="Invoker">The current invoker account.</param>
/// <param name="InvokerSid">The current invoker SID.</param>
/// <param name="Keys">The non-secret keys the workflow can use.</param>
/// <param name="PreviousResult">The immediately previous EFS problem.</param>
/// <param name="CleanupProblem">The source cleanup capability failure, when supported.</param>
/// <param name="RetainedSetupPath">The protected setup folder, when one is retained.</param>
/// <param name="SelectedCertificateSha1">The sole selected lowercase thumbprint.</param>
internal sealed record StorageEfsRecoveryDecision(
    string Invoker,
    string InvokerSid,
    ImmutableArray<StorageEfsRecoveryKeyOption> Keys,
    string PreviousResult,
    StorageProblem? CleanupProblem,
    string? RetainedSetupPath,
    string? SelectedCertificateSha1 = null) : DecisionRequest(
        "Choose EFS recovery",
        "Choose how you can recover the reviewed EFS key.")
{
    /// <inheritdoc />
    public override string ClassKey => "efs-recovery";
}

/// <summary>
/// Verified raw segments charged to one protected history candidate.
/// </summary>
/// <param name="EvidenceBytes">Bytes of the verified journal and required artifact segments.</param>
/// <param name="ReservedReviewBytes">The fixed exact-review reservation.</param>
/// <param name="Journals">The journal segment bytes.</param>
/// <param name="PendingHistories">Pending-history and history bytes.</param>
/// <param name="Artifacts">Required custody artifact bytes.</param>
/// <param name="Complete">Whether every segment verified completely.</param>
/// <param name="Problem">The exact history accounting failure; empty when complete.</param>
public sealed record StorageHistoryAccounting(
    long EvidenceBytes,
    long ReservedReviewBytes,
    long Journals,
    long PendingHistories,
    long Artifacts,
    bool Complete,
    string Problem)
{
    /// <summary>
    /// The exact bytes charged against the shared acceptance ceiling.
    /// </summary>
    public long ChargedBytes =>
        EvidenceBytes <= long.MaxValue - ReservedReviewBytes
            ? EvidenceBytes + ReservedReviewBytes
            : long.MaxValue;
}

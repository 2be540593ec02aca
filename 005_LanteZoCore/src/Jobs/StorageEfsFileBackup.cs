/*
 * Holds the data for reviewing EFS key backups and checks that any EFS recovery decision is tied
 * to one consent and one invoking user. A backup key reports whether it can be backed up. A review
 * bundles the adapter, the invoker, the items and the keys. A result reports the export, any
 * cancellation and which items were covered. A recovery session stores the first approval that
 * passes its checks, asks the supplied decide callback only while nothing is stored, and rechecks
 * the approval against the consent and invoker on every call. Approvals come only from two factory
 * methods, and both require an EncryptEfs setup that matched the invoker's certificate.
 */
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;


internal sealed record StorageEfsFileBackupKey(
    string CertificateSha1,
    string Subject,
    StorageEfsKeyState State,
    StorageProblem Problem,
    bool RequiresProviderAccess = false,
    StorageProblem? BackupProblem = null)
{
    /// <summary>
    /// Any BackupProblem blocks backup. A Healthy key qualifies, while an InteractionRequired key
    /// qualifies only when RequiresProviderAccess is set. Every other state is refused.
    /// </summary>
    internal bool CanBackUp => BackupProblem is null && (
        State == StorageEfsKeyState.Healthy
        || (State == StorageEfsKeyState.InteractionRequired
            && RequiresProviderAccess));
}

internal sealed record StorageEfsFileBackupReview(
    IStorageEfsFileBackup Adapter,
    string InvokerSid,
    ImmutableArray<StorageEfsFileBackupItem> Items,
    ImmutableArray<StorageEfsFileBackupKey> Keys);

internal sealed record StorageEfsFileBackupResult(
    bool WindowsReportedExport,
    bool Canceled,
    ImmutableArray<int> CoveredItems,
    StorageProblem? Problem);

internal sealed class StorageEfsRecoverySession(StorageEfsConsent consent)
{
    internal StorageEfsConsent Consent { get; } = consent;

    internal StorageEfsRecoveryApproval Resolve(
        Job job,
        string invokerSid,
        Func<Job, string, StorageEfsConsent, CancellationToken, StorageEfsRecoveryApproval?> decide,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A stored approval skips the callback. Because a rejected or null decision is never
        // stored, a later call asks decide again.
        var approval = _approval ?? decide(job, invokerSid, Consent, ct);
        // A null decision cancels the job before the token checks below run.
        if (approval is null)
            job.Cancel();
        job.Token.ThrowIfCancellationRequested();
        ct.ThrowIfCancellationRequested();
        // A stored approval is matched again against this call's invoker SID, so reusing the
        // session for another user throws IdentityChanged instead of returning the earlier
        // approval.
        if (approval is null || !approval.Matches(Consent, invokerSid))
            throw new StorageInspectionException(new StorageProblem(
                StorageReasonKind.IdentityChanged,
                "efs-recovery-scope",
                "The EFS recovery choice belongs to a different invoking user or review.",
                true), null);
        // The approval is stored only after it has passed the match.
        return _approval = approval;
    }

    private StorageEfsRecoveryApproval? _approval;
}

internal sealed record StorageEfsBackupCompletion(
    StorageObjectIdentity ObservedIdentity,
    string InvokerSid,
    string CertificateSha1);

internal sealed class StorageEfsRecoveryApproval
{
    private readonly StorageEfsConsent _consent;

    private StorageEfsRecoveryApproval(
        StorageEfsConsent consent,
        StorageEfsAssociationSnapshot association,
        string certificateSha1,
        StorageEfsRecoveryChoice choice)
    {
        _consent = consent;
        Evidence = new StorageEfsReviewedKey(
            association.Identity,
            association.InvokerSid,
            certificateSha1,
            choice);
    }

    internal StorageEfsReviewedKey Evidence { get; }

    internal string InvokerSid => Evidence.InvokerSid;

    internal string CertificateSha1 => Evidence.CertificateSha1;

    internal static StorageEfsRecoveryApproval DeclareArrangement(
        StorageEfsConsent consent,
        StorageEfsSetupResult setup,
        string certificateSha1,
        bool acknowledged)
    {
        // A missing acknowledgement throws before the setup is examined at all.
        if (!acknowledged)
            throw new ArgumentException(
                "Acknowledge the recovery arrangement for the reviewed EFS certificate explicitly.",
                nameof(acknowledged));
        var association = RequireSetup(consent, setup, certificateSha1);
        return new(consent, association, certificateSha1,
            StorageEfsRecoveryChoice.DeclaredArrangement);
    }

    internal static StorageEfsRecoveryApproval RecordWindowsExport(
        StorageEfsConsent consent,
        StorageEfsSetupResult setup,
        StorageEfsBackupCompletion completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        var association = RequireSetup(consent, setup, completion.CertificateSha1);
        // The completion must name the same observed identity and invoker as the setup's
        // association. A matching certificate hash alone is not enough.
        if (completion.InvokerSid != association.InvokerSid
            || completion.ObservedIdentity != association.Identity)
            throw new ArgumentException(
                "The reported export belongs to a different EFS observation or invoking user.",
                nameof(completion));
        return new(consent, association, completion.CertificateSha1,
            StorageEfsRecoveryChoice.WindowsReportedExport);
    }

    private static StorageEfsAssociationSnapshot RequireSetup(
        StorageEfsConsent consent,
        StorageEfsSetupResult setup,
        string certificateSha1)
    {
        StorageEfsConsent.Require(consent, consent.ReviewRevision,
            consent.Action, consent.Scope, consent.RootIdentities);
        // The setup is accepted only if the action is EncryptEfs, provisioning was attempted, and
        // it finished with no cancellation and no problem. The invoker must also be listed among
        // the association's users with this certificate hash and own a current-user key that
        // passes the private Matches. Anything else throws.
        if (consent.Action == StorageAction.EncryptEfs
            && setup is { ProvisioningAttempted: true, Canceled: false, Problem: null }
            && setup.Association is { HasMatchedCurrentUserKey: true } association
            && association.Users.Any(user => user.Sid == association.InvokerSid
                && user.CertificateSha1 == certificateSha1)
            && association.CurrentUserKeys.Any(key =>
                Matches(key, association.InvokerSid, certificateSha1)))
            return association;
        throw new ArgumentException(
            "The recovery choice requires a freshly matched certificate actually associated with this EFS setup.");
    }

    /// <summary>
    /// The passed consent is compared with the one captured at creation on revision, id, scope and
    /// root identities. SequenceEqual makes root order matter, so the same roots in a different
    /// order fail.
    /// </summary>
    internal bool Matches(StorageEfsConsent consent, string invokerSid) =>
        consent.Action == StorageAction.EncryptEfs
        && consent.ReviewRevision == _consent.ReviewRevision
        && consent.ConsentId == _consent.ConsentId
        && consent.Scope == _consent.Scope
        && consent.RootIdentities.SequenceEqual(_consent.RootIdentities)
        && invokerSid == InvokerSid;

    internal bool Matches(StorageEfsKeyEvidence key) =>
        Matches(key, InvokerSid, CertificateSha1);

    /// <summary>
    /// All five conditions must hold, so a Healthy key whose certificate or provider association is
    /// not reported as present does not match.
    /// </summary>
    private static bool Matches(StorageEfsKeyEvidence key, string sid, string hash) =>
        key.InvokerSid == sid
        && key.CertificateSha1 == hash
        && key.State == StorageEfsKeyState.Healthy
        && key.CertificatePresent == true
        && key.ProviderAssociationPresent == true;
}

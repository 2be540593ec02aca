using System.Collections.Immutable;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// Outcome of a deliberate EFS setup attempt.
/// </summary>
/// <param name="Association">Candidate evidence. No sanctioned setup includes certificate or key material.</param>
/// <param name="ProvisioningAttempted">Whether the helper was asked to create a candidate.</param>
/// <param name="Canceled">Whether UAC was declined before launch.</param>
/// <param name="Problem">Typed setup failure status; null can still describe post-commit inspection uncertainty.</param>
/// <param name="CleanupProblem">Typed orphan-cleanup status; it is not a user-data failure or backup path.</param>
/// <param name="RetainedSetupPath">Reviewed candidate left in place because cleanup could not be proven.</param>
/// <param name="RetainedSetupIdentity">Disk metadata bound to <see cref="RetainedSetupPath" />.</param>
public sealed record StorageEfsSetupResult(
    StorageEfsAssociationSnapshot Association,
    bool ProvisioningAttempted,
    bool Canceled,
    StorageProblem? Problem,
    StorageProblem? CleanupProblem,
    string? RetainedSetupPath,
    StorageObjectIdentity? RetainedSetupIdentity)
{
    /// <summary>
    /// Setup path requested by the caller. It is not physical evidence and must remain unverified.
    /// </summary>
    public string? AttemptedSetupPath { get; init; }
}

/// <summary>
/// Exact certificate hash and disk identity required to continue import or use Retire and Disable EFS.
/// </summary>
public sealed record StorageEfsReviewedKey(
    StorageObjectIdentity SetupIdentity,
    string InvokerSid,
    string CertificateSha1,
    StorageEfsRecoveryChoice Choice);

/// <summary>
/// Result evidence for one certificate hash freshly observed after a prompted provider call.
/// </summary>
public sealed record StorageEfsObservedKey(string CertificateSha1, StorageEfsKeyState State);

/// <summary>
/// Actual certificates and provider-key states returned by the disposable prompted child.
/// </summary>
public sealed record StorageEfsResultKeys(
    bool UserAssociationsEstablished,
    ImmutableArray<StorageEfsObservedKey> Keys)
{
    internal bool Matches(StorageEfsReviewedKey reviewed)
    {
        // A default array, zero keys or several keys all fail, even if one of them matches. The
        // hash comparison is ordinal, so it is case-sensitive.
        return UserAssociationsEstablished &&
               !Keys.IsDefault &&
               Keys.Length == 1 &&
               Keys[0].CertificateSha1 == reviewed.CertificateSha1 &&
               Keys[0].State == StorageEfsKeyState.MatchedAvailable;
    }

    internal static StorageEfsResultKeys FromAssociation(
        StorageEfsAssociationSnapshot association,
        string invokerSid)
    {
        // A MatchedAvailable entry is downgraded to Unknown unless both the certificate and the
        // provider association are present. Two key entries with the same hash for this SID make
        // ToDictionary throw.
        var states = association.CurrentUserKeys
            .Where(key => key.InvokerSid == invokerSid)
            .ToDictionary(
                key => key.CertificateSha1,
                key => key.State != StorageEfsKeyState.MatchedAvailable ||
                       key is { CertificatePresent: true, ProviderAssociationPresent: true }
                    ? key.State
                    : StorageEfsKeyState.Unknown,
                StringComparer.Ordinal);
        // Repeated user entries for one certificate collapse here, so they still count as a single
        // key.
        var hashes = association.Users
            .Where(user => user.Sid == invokerSid)
            .Select(user => user.CertificateSha1)
            .Distinct(StringComparer.Ordinal);
        // Associations count as established only when the snapshot is for this invoker and every
        // user entry has a SID. A listed hash without a key entry becomes Unknown.
        return new StorageEfsResultKeys(
            association.InvokerSid == invokerSid && association.Users.All(user => user.Sid is not null),
            hashes.Select(hash => new StorageEfsObservedKey(
                hash,
                states.GetValueOrDefault(hash, StorageEfsKeyState.Unknown))).ToImmutableArray());
    }
}

/// <summary>One user an EFS file is associated with: the user's SID (null when Windows gave none) and certificate hash.</summary>
public sealed record StorageEfsUser(string? Sid, string CertificateSha1);

/// <summary>
/// The EFS associations of one held encrypted item, read for one invoker: the users whose keys
/// can open it and the evidence about the invoker's own keys.
/// </summary>
public sealed record StorageEfsAssociationSnapshot(
    StorageObjectIdentity Identity,
    string InvokerSid,
    ImmutableArray<StorageEfsUser> Users,
    ImmutableArray<StorageEfsKeyEvidence> CurrentUserKeys)
{
    /// <summary>
    /// Whether one of the invoker's associated certificates has a present, provider-associated key
    /// that matched.
    /// </summary>
    public bool HasMatchedCurrentUserKey => CurrentUserKeys.Any(key =>
        key.InvokerSid == InvokerSid && key.State == StorageEfsKeyState.MatchedAvailable
        && key is { CertificatePresent: true, ProviderAssociationPresent: true }
        && Users.Any(user => user.Sid == InvokerSid && user.CertificateSha1 == key.CertificateSha1));
}

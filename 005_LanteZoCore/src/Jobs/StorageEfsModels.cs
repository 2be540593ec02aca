/*
 * Checks an EFS confirmation against the exact action, scope, review revision and root identities
 * about to run, and models per-file EFS backup results. Capture creates a consent with a fresh ID
 * and passes it straight through Require, the same check callers run later, so a consent returned
 * from Capture has already passed validation once. Compression actions must carry no consent at
 * all.
 */
#nullable enable
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>Independent consequences displayed separately from authorization.</summary>
public sealed record StorageEfsAcknowledgments(
    bool AcceptConcurrentLinkChange = false,
    bool AcceptAllStreamDecompression = false);

/// <summary>A mandatory, revision-, target- and scope-bound EFS confirmation.</summary>
public sealed record StorageEfsConsent(
    Guid ConsentId,
    Guid ReviewRevision,
    StorageAction Action,
    StorageScope Scope,
    ImmutableArray<StorageObjectIdentity> RootIdentities,
    StorageEfsAcknowledgments Acknowledgments)
{
    /// <summary>
    /// A capture that fails Require throws, so no unvalidated consent is ever returned.
    /// </summary>
    internal static StorageEfsConsent Capture(
        Guid revision, StorageAction action, StorageScope scope,
        ImmutableArray<StorageObjectIdentity> identities,
        StorageEfsAcknowledgments acknowledgments)
    {
        var result = new StorageEfsConsent(
            Guid.NewGuid(), revision, action, scope, identities, acknowledgments);
        Require(result, revision, action, scope, identities);
        return result;
    }

    internal static void Require(
        StorageEfsConsent? consent, Guid revision, StorageAction action,
        StorageScope scope, ImmutableArray<StorageObjectIdentity> identities)
    {
        // Compress and Decompress must arrive with a null consent; any consent supplied for them
        // is an error.
        if (action is StorageAction.Compress or StorageAction.Decompress)
        {
            if (consent is not null) throw new ArgumentException(
                "Compression cannot carry an EFS consent.");
            return;
        }
        bool efs = action is StorageAction.EncryptEfs or StorageAction.DecryptEfs;
        // Any other action must be EncryptEfs or DecryptEfs and must match the consent field by
        // field, with 1 to 64 roots in the same order. AcceptConcurrentLinkChange must be true,
        // and AcceptAllStreamDecompression must be true for EncryptEfs and false for DecryptEfs.
        if (!efs || revision == Guid.Empty
            || !Enum.IsDefined(scope) || consent is null
            || consent.ConsentId == Guid.Empty
            || consent.ReviewRevision != revision || consent.Action != action
            || consent.Scope != scope || identities.IsDefault
            || identities.Length is < 1 or > 64
            || consent.RootIdentities.IsDefault
            || !consent.RootIdentities.SequenceEqual(identities)
            || consent.Acknowledgments is not { } acknowledgments
            || !acknowledgments.AcceptConcurrentLinkChange
            || acknowledgments.AcceptAllStreamDecompression
                != (action == StorageAction.EncryptEfs))
            throw new ArgumentException(
                "EFS needs fresh, separate acknowledgments for the exact displayed " +
                "action, scope, revision and identities.");
        // Each identity needs an ObjectId of exactly 32 uppercase hex characters and a
        // VolumeBinding of at most 128 characters that parses as a Guid.
        foreach (var identity in identities)
            if (identity is null
                || identity.ObjectId is not { Length: 32 } objectId
                || objectId.Any(static c => !char.IsAsciiHexDigitUpper(c))
                || identity.VolumeBinding is not { Length: <= 128 } volume
                || !Guid.TryParse(volume, out _))
                throw new ArgumentException(
                    "EFS consent requires complete native object and volume bindings.");
    }
}

/// <summary>A worker-owned EFS snapshot for one concrete file instance.</summary>
internal sealed record StorageEfsFileBackupItem(
    StorageTarget Target,
    StorageObjectIdentity Identity,
    ImmutableArray<string> Certificates,
    StorageProblem? Problem);

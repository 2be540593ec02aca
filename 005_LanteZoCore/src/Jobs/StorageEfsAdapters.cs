using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>A storage adapter that also carries out EFS encryption and decryption.</summary>
internal interface IStorageEfsJobAdapter : IStorageTransforms
{
    /// <summary>Why an EFS change cannot take this scope; null when it can.</summary>
    StorageProblem? ScopeUnavailable(StorageScope scope);

    /// <summary>Opens the reviewed root for an EFS change of one job, under the consent its recovery session holds.</summary>
    IStorageTraversal OpenReviewedEfsRoot(IStorageReviewLease root, Job job, int sourceIndex,
        StorageEfsRecoverySession recovery, CancellationToken ct);
}

/// <summary>Reviews and backs up the EFS keys that encrypted files depend on.</summary>
internal interface IStorageEfsFileBackup
{
    StorageEfsFileBackupReview InspectFiles(ImmutableArray<StorageTarget> targets, CancellationToken ct);

    StorageEfsFileBackupResult BackUpFileKey(StorageEfsFileBackupReview review, string certificateSha1, nint ownerWindow,
        CancellationToken ct);
}

/// <summary>A storage adapter that can set up the invoking user's EFS key before an EFS change.</summary>
internal interface IStorageEfsSetup;

/// <summary>A held object of an EFS change, and the recovery approval its change runs under.</summary>
internal interface IStorageEfsObjectLease : IStorageObjectLease
{
    StorageEfsRecoveryApproval? RecoveryApproval { get; }
}

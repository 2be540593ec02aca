using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// Finds the transaction families whose recovery the production Deferred executors
/// may yet complete. Every durable enumeration must be empty: any unknown, duplicate,
/// ambiguous, manifested or directory-side record stays entirely fail-shut.
/// </summary>
public static class ArchiveRetainedRecoveryPolicy
{
    /// <summary>
    /// Returns None unless there is exactly one version-5 ArchiveUpdate transaction in a listed
    /// format, with no open intents, staging or fill directories, and no manifest. The checks run
    /// in order and the first match wins.
    /// </summary>
    public static ArchiveRetainedRecoveryKind Classify(InterruptedJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        var load = job.ArchiveTransactions;
        if (job.Kind != "ArchiveUpdate" || load.Problem is not null || load.Transactions.Count != 1
            || job.OpenIntents.Count != 0 || job.StagingDirectories.Count != 0 || job.FillDirectories.Count != 0 || job.FillDirectoriesCut
            || job.ManifestPath is not null || load.Transactions[0].RecordVersion != 5
            || load.Transactions[0].Profile.Format is not (ArchiveWriteFormat.SevenZip or ArchiveWriteFormat.Zip or ArchiveWriteFormat.Tar or ArchiveWriteFormat.Cab or ArchiveWriteFormat.ISO or ArchiveWriteFormat.UDF or ArchiveWriteFormat.FAT or ArchiveWriteFormat.Ext or ArchiveWriteFormat.Dmg))
            return ArchiveRetainedRecoveryKind.None;
        var transaction = load.Transactions[0];
        // A v5 record may have exactly one recovery projection; together with its nonce
        // this identifies the retained family without permitting a mixed or ambiguous archive.
        if (load.ContentUpdates.Count == 0 && load.ContentCleanups.Count == 0 && transaction.Original is null && load.CreationCleanups.Count == 1 && transaction.Nonce == load.CreationCleanups[0].Nonce)
            return ArchiveRetainedRecoveryKind.CreationCleanup;
        // An exchange still in NeedsReview is not cleaned up here.
        if (load.ExchangeUpdates.Count == 1 && load.ContentUpdates.Count == 0 && load.ContentCleanups.Count == 0 && load.CreationCleanups.Count == 0 && transaction.Nonce == load.ExchangeUpdates[0].Nonce && load.ExchangeUpdates[0].Phase != ArchiveExchangeUpdatePhase.NeedsReview) return ArchiveRetainedRecoveryKind.ExchangeCleanup;
        // Allows zero or one discard record, and it must carry the transaction's nonce.
        if (load.ContentUpdates.Count == 0 && load.ContentCleanups.Count == 0 && load.CreationCleanups.Count == 0 && load.ExchangeUpdates.Count == 0 && ArchiveDiscardFacts.IsDiscardable(transaction) && load.Discards.All(discard => discard.Nonce == transaction.Nonce) && load.Discards.Count <= 1) return ArchiveRetainedRecoveryKind.DiscardUnpublished;
        // Content cleanup needs exactly one update and one cleanup, both sharing the transaction
        // nonce.
        return load.ContentUpdates.Count == 1 && load.ContentCleanups.Count == 1 && load.CreationCleanups.Count == 0 && transaction.Nonce == load.ContentUpdates[0].Nonce && load.ContentUpdates[0].Nonce == load.ContentCleanups[0].Nonce ? ArchiveRetainedRecoveryKind.ContentCleanup : ArchiveRetainedRecoveryKind.None;
    }
}

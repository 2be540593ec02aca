namespace LanteZo.Core.Archives;

/// <summary>
/// Represents archive transaction recovery in the LanteZo Windows file operations domain.
/// </summary>
public sealed record ArchiveTransactionRecovery(IReadOnlyList<ArchiveTransactionFacts> Transactions,
    bool HasRecords, string? Problem)
{
    /// <summary>
    /// Gets or initializes contentupdates for archive transaction recovery.
    /// </summary>
    public IReadOnlyList<ArchiveContentUpdateFacts> ContentUpdates { get; init; } = Array.Empty<ArchiveContentUpdateFacts>();

    /// <summary>
    /// Gets or initializes contentcleanups for archive transaction recovery.
    /// </summary>
    public IReadOnlyList<ArchiveContentCleanupFacts> ContentCleanups { get; init; } = Array.Empty<ArchiveContentCleanupFacts>();

    /// <summary>
    /// Gets or initializes contentrecoveries for archive transaction recovery.
    /// </summary>
    public IReadOnlyList<ArchiveContentRecoveryFacts> ContentRecoveries { get; init; } = Array.Empty<ArchiveContentRecoveryFacts>();

    /// <summary>
    /// Gets or initializes contentrestorations for archive transaction recovery.
    /// </summary>
    public IReadOnlyList<ArchiveContentRestorationFacts> ContentRestorations { get; init; } = Array.Empty<ArchiveContentRestorationFacts>();

    /// <summary>
    /// Gets or initializes creationcleanups for archive transaction recovery.
    /// </summary>
    public IReadOnlyList<ArchiveCreationCleanupFacts> CreationCleanups { get; init; } = Array.Empty<ArchiveCreationCleanupFacts>();

    /// <summary>
    /// Gets or initializes exchangeupdates for archive transaction recovery.
    /// </summary>
    public IReadOnlyList<ArchiveExchangeUpdateFacts> ExchangeUpdates { get; init; } = Array.Empty<ArchiveExchangeUpdateFacts>();

    /// <summary>
    /// Gets or initializes discards for archive transaction recovery.
    /// </summary>
    public IReadOnlyList<ArchiveDiscardFacts> Discards { get; init; } = Array.Empty<ArchiveDiscardFacts>();
    /// <summary>
    /// Performs the isdiscardresolved operation for this type.
    /// </summary>
    public bool IsDiscardResolved(Guid nonce)
    {
        // One resolved record with the nonce is enough, even if others with the same nonce are
        // unresolved. An unknown nonce gives false.
        return Discards.Any(discard => discard.Nonce == nonce && discard.IsResolved);
    }

    /// <summary>
    /// Performs the iscreationresolved operation for this type.
    /// </summary>
    public bool IsCreationResolved(Guid nonce)
    {
        return CreationCleanups.Any(cleanup => cleanup.Nonce == nonce && cleanup.IsResolved);
    }

    /// <summary>
    /// Performs the isexchangeresolved operation for this type.
    /// </summary>
    public bool IsExchangeResolved(Guid nonce)
    {
        return ExchangeUpdates.Any(exchange => exchange.Nonce == nonce && exchange.IsResolved);
    }

    /// <summary>
    /// Performs the iscontentresolved operation for the nonce.
    /// </summary>
    public bool IsContentResolved(Guid nonce)
    {
        // Content counts as resolved by a resolved recovery for the nonce, or by an update that
        // committed with retained artifacts plus a resolved cleanup for it. A committed update
        // without such a cleanup stays unresolved.
        return ContentRecoveries.Any(recovery => recovery.Nonce == nonce && recovery.IsResolved) ||
               (ContentUpdates.Any(content => content.Nonce == nonce && content.Phase ==
                   ArchiveContentUpdatePhase.CommittedWithRetainedArtifacts)
                && ContentCleanups.Any(cleanup => cleanup.Nonce == nonce && cleanup.IsResolved));
    }

    /// <summary>
    /// Gets a value indicating whether requiresreview can be observed for this archive transaction recovery.
    /// </summary>
    public bool RequiresReview
    {
        get
        {
            // With no records nothing needs review, even when Problem is set, so this check must
            // stay first.
            if (!HasRecords)
                return false;
            if (Problem != null)
                return true;
            // Each content update needs its own resolution by nonce. Empty lists never force
            // review.
            if (ContentUpdates.Any(record => !IsContentResolved(record.Nonce)))
                return true;
            // Any single unresolved record forces review, whatever its transaction's state.
            if (CreationCleanups.Any(cleanup => !cleanup.IsResolved))
                return true;
            if (ExchangeUpdates.Any(exchange => !exchange.IsResolved))
                return true;
            if (Discards.Any(discard => !discard.IsResolved))
                return true;
            // A transaction is settled if it is resolved itself or if any one of the four
            // follow-up kinds resolved its nonce.
            return Transactions.Any(transaction => !transaction.IsResolved &&
                !IsContentResolved(transaction.Nonce) && !IsCreationResolved(transaction.Nonce) &&
                !IsExchangeResolved(transaction.Nonce) && !IsDiscardResolved(transaction.Nonce));
        }
    }
}

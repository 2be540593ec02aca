using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>The exact committed outcome of a migration or rolling-history operation.</summary>
/// <param name="State">Durable command state.</param>
/// <param name="IncomingName">Destination selected for the incoming inventory.</param>
/// <param name="Receipt">Sealed migration summary, if migration evidence existed.</param>
/// <param name="Cataloged">Whether a live proposal selected exactly the incoming inventory.</param>
/// <param name="Pruned">Private histories removed only after their proposals were no longer referenced.</param>
/// <param name="Detail">Operation-specific disposition.</param>
internal sealed record AnalysisRollingCaptureOutcome(
    AnalysisRollingCaptureState State,
    string IncomingName,
    AnalysisInventoryReceipt? Receipt,
    bool Cataloged,
    ImmutableArray<Guid> Pruned,
    string Detail);

/// <summary>A storage failure carrying the unambiguous outcome of its bounded command.</summary>
internal sealed class AnalysisRollingCaptureException : IOException
{
    /// <summary>
    /// Tells IOException handlers what the bounded command durably committed.
    /// </summary>
    internal AnalysisRollingCaptureOutcome Outcome { get; }
    internal AnalysisRollingCaptureException(AnalysisRollingCaptureOutcome outcome, Exception? inner = null) : base(outcome.Detail, inner) => Outcome = outcome;
}

/// <summary>Capability for deleting or replacing one exact private-history entry.</summary>
internal sealed class AnalysisRollingRecoveryReview
{
    internal readonly OwnedAnalysisStore Owner;
    internal readonly Guid? CatalogId;
    internal readonly string NativeIdentity;
    internal readonly AnalysisInventoryFormat.ContainerInspection Inspection;
    /// <summary>
    /// Zero until the first accepted Consume sets it to one. Nothing resets it, so each review
    /// authorizes at most one deletion or replacement.
    /// </summary>
    private int _used;

    internal string Name { get; }
    /// <summary>
    /// Identity, size and hash are read through the inspection, so they always match the container
    /// that was inspected.
    /// </summary>
    internal Guid InventoryId => Inspection.Id;
    internal long Bytes => Inspection.Bytes;
    internal string Sha256 => Inspection.Sha256;

    internal AnalysisRollingRecoveryReview(OwnedAnalysisStore owner, Guid? catalog, string name,
        string identity, AnalysisInventoryFormat.ContainerInspection inspection)
    {
        Owner = owner;
        CatalogId = catalog;
        Name = name;
        NativeIdentity = identity;
        Inspection = inspection;
    }

    internal void Consume(OwnedAnalysisStore owner)
    {
        // The owner check runs first, so presenting the review to another store throws without
        // spending it. The atomic exchange then lets exactly one caller through, even under
        // concurrent use.
        if (!ReferenceEquals(Owner, owner) || Interlocked.Exchange(ref _used, 1) != 0)
            throw new InvalidOperationException("Obtain a fresh review of this history copy.");
    }
}

/// <summary>Exact unreadable private-history object selected for deletion.</summary>
internal sealed class AnalysisRollingOpaqueDeleteReview
{
    private int _used;

    public AnalysisRollingOpaqueDeleteReview(OwnedAnalysisStore owner, Guid? catalog, string name, Guid id,
        string identity, long bytes, string sha256, OwnedAnalysisDeleteReview? indexed = null)
    {
        Owner = owner;
        CatalogId = catalog;
        Name = name;
        InventoryId = id;
        Identity = identity;
        Bytes = bytes;
        Sha256 = sha256;
        Indexed = indexed;
    }

    internal OwnedAnalysisStore Owner { get; }
    internal Guid? CatalogId { get; }
    internal string Name { get; }
    internal Guid InventoryId { get; }
    internal string Identity { get; }
    internal long Bytes { get; }
    internal string Sha256 { get; }
    internal OwnedAnalysisDeleteReview? Indexed { get; }

    internal void Consume(OwnedAnalysisStore actual)
    {
        // Same order as the recovery review: a store mismatch leaves the review unspent.
        if (!ReferenceEquals(actual, Owner) || Interlocked.Exchange(ref _used, 1) != 0)
            throw new InvalidOperationException("Obtain a fresh private history removal review.");
    }
}

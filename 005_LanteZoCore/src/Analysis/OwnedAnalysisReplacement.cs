/*
 * Holds the single-use review objects that a private analysis store hands out before it replaces,
 * recovers or deletes an inventory. The recovery review checks up to three remaining files
 * (original, incoming, previous) against a pending replacement record. From that it works out
 * whether the previous inventory can be restored or the incoming one finished, which file to copy
 * from, and why recovery may be blocked. The replacement review passes one decision through a
 * TaskCompletionSource and returns the shared completion task. Recovery and delete reviews are
 * spent by Consume, which checks the owning store by reference and then sets a flag atomically.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Core.Analysis;

public sealed record OwnedAnalysisPreparedInventory(
    Guid InventoryId,
    long Bytes,
    NamespaceCoverage Coverage,
    AnalysisTaint Taint,
    DateTimeOffset StartedUtc,
    DateTimeOffset ObservedUtc,
    string Sha256);

public sealed class OwnedAnalysisReplacementRecoveryReview
{
    internal readonly OwnedAnalysisStore Owner;
    internal readonly (string Identity, string Sha256) Marker;
    internal readonly (string Identity, string Sha256)? CurrentMetadata;
    internal readonly FileProof OriginalProof;
    internal readonly FileProof IncomingProof;
    internal readonly FileProof PreviousProof;
    /// <summary>
    /// Stays 0 until Consume runs; Interlocked.Exchange returns the old value, so a second call
    /// fails even when two calls race.
    /// </summary>
    private int _used;

    internal OwnedAnalysisReplacementRecoveryReview(
        OwnedAnalysisStore owner, Guid catalog, AnalysisPendingReplacement pending,
        (string Identity, string Sha256) marker, (string Identity, string Sha256)? currentMetadata,
        FileProof original, FileProof incoming, FileProof previous)
    {
        Owner = owner;
        CatalogId = catalog; Pending = pending; Marker = marker; CurrentMetadata = currentMetadata;
        OriginalProof = original; IncomingProof = incoming; PreviousProof = previous;
        var oldOriginal = IsOld(original, pending);
        var incomingOriginal = IsIncoming(original, pending);
        var oldPrevious = IsOld(previous, pending);
        var incomingReplacement = IsIncoming(incoming, pending);
        // A present file must fit its expected role, and an absent file never blocks. The original
        // may match either the old or the incoming inventory, so a swap stopped before or after
        // the move still counts.
        var safeProofs = (!original.Display.Present || oldOriginal || incomingOriginal) &&
                         (!incoming.Display.Present || incomingReplacement) &&
                         (!previous.Display.Present || oldPrevious);
        // When two files claim the same role, their hashes must be equal. The null-forgiving
        // operators hold because IsOld and IsIncoming are true only when Inspection is non-null.
        var sameOldWitness = (!oldOriginal || !oldPrevious || original.Inspection!.Sha256 == previous.Inspection!.Sha256) &&
                             (!incomingOriginal || !incomingReplacement ||
                              original.Inspection!.Sha256 == incoming.Inspection!.Sha256);
        // Both flags can be true together, for example when the original matches the old inventory
        // and the incoming file matches the incoming one; the caller then picks a direction.
        CanRestorePrevious = safeProofs && sameOldWitness && (oldOriginal || oldPrevious);
        CanFinishIncoming = safeProofs && sameOldWitness && (incomingOriginal || incomingReplacement);
        // Prefers the previous file over the original when both hold the old inventory; this is
        // null when neither does, even if CanFinishIncoming is true.
        CopySource = oldPrevious ? previous.Display : oldOriginal ? original.Display : null;
        // Checked in order, so the first failed condition gives the message; this is null whenever
        // at least one recovery action is allowed.
        BlockedReason = !safeProofs ? "A remaining file is damaged, unavailable, or belongs to a different inventory. It will be preserved." :
            !sameOldWitness ? "Remaining files with the same inventory identity contain different bytes. Keep them for inspection." :
            !CanRestorePrevious && !CanFinishIncoming ? "No complete previous or incoming inventory is available. Keep the pending record and remaining files." :
            null;
    }
    public Guid CatalogId { get; }
    public AnalysisPendingReplacement Pending { get; }
    public OwnedAnalysisRecoveryFile Original { get => Describe(OriginalProof, IsOld(OriginalProof, Pending) || IsIncoming(OriginalProof, Pending)); }
    public OwnedAnalysisRecoveryFile Incoming { get => Describe(IncomingProof, IsIncoming(IncomingProof, Pending)); }
    public OwnedAnalysisRecoveryFile Previous { get => Describe(PreviousProof, IsOld(PreviousProof, Pending)); }

    /// <summary>
    /// Uninspected files and files that fit their role come back unchanged; only an inspected file
    /// that fails its role gets the preservation problem text.
    /// </summary>
    private static OwnedAnalysisRecoveryFile Describe(FileProof file, bool matches)
        => file.Inspection is null || matches ? file.Display :
            file.Display with { Problem = "This inventory does not match the expected identity or recorded provenance. It will be preserved." };
    public bool CanRestorePrevious { get; }
    public bool CanFinishIncoming { get; }
    public OwnedAnalysisRecoveryFile? CopySource { get; }
    public string? BlockedReason { get; }

    internal void Consume(OwnedAnalysisStore owner)
    {
        // The owner is checked before the flag is set, so a call from the wrong store does not use
        // up the review.
        if (!ReferenceEquals(Owner, owner)) throw new ArgumentException("This recovery review belongs to another private store.");
        if (Interlocked.Exchange(ref _used, 1) != 0) throw new InvalidOperationException("This recovery review was already used. Inspect the remaining files again.");
    }
    internal static bool IsOld(FileProof file, AnalysisPendingReplacement pending)
    {
        var inspection = file.Inspection;
        // Every one of id, byte count, coverage and taint must equal the pending record's previous
        // entry; an id match alone is not enough.
        return inspection is not null && inspection.Id == pending.Previous.InventoryId &&
            inspection.Bytes == pending.Previous.Bytes && inspection.Coverage == pending.Previous.Coverage &&
            inspection.Taint == pending.Previous.Taint;
    }
    internal static bool IsIncoming(FileProof file, AnalysisPendingReplacement pending)
    {
        var inspection = file.Inspection;
        // The id must be the pending incoming id. Byte count, coverage and taint are compared only
        // when pending.Current is recorded, so with Current null any inspected file carrying that
        // id qualifies.
        return inspection is not null && inspection.Id == pending.IncomingId &&
            (pending.Current is not { } current ||
             (inspection.Bytes == current.Bytes && inspection.Coverage == current.Coverage && inspection.Taint == current.Taint));
    }

    /// <summary>
    /// A null Inspection makes the file match neither role, so it only fails safeProofs when its
    /// display reports it as present.
    /// </summary>
    internal sealed record FileProof(OwnedAnalysisRecoveryFile Display, string NativeIdentity, AnalysisInventoryFormat.ContainerInspection? Inspection);
}

public sealed record OwnedAnalysisReplacementOutcome(
    OwnedAnalysisReplacementState State,
    Guid PreviousId,
    Guid IncomingId,
    string Name,
    Guid? PendingOperationId,
    AnalysisInventoryReceipt? Receipt,
    string Detail);

/// <summary>
/// Wraps a replacement outcome as an IOException whose message is the outcome's Detail, so callers
/// catching IO errors can still read the state and ids.
/// </summary>
public sealed class OwnedAnalysisReplacementException : IOException
{
    public OwnedAnalysisReplacementOutcome Outcome { get; }
    public OwnedAnalysisReplacementException(OwnedAnalysisReplacementOutcome outcome, Exception? inner = null) : base(outcome.Detail, inner) => Outcome = outcome;
}

public sealed class OwnedAnalysisReplacementReview : IAsyncDisposable
{
    /// <summary>
    /// Completed at most once: Choose and DisposeAsync both try to set it, and whichever runs first
    /// decides.
    /// </summary>
    private readonly TaskCompletionSource<Decision> _decision;
    internal readonly OwnedAnalysisStore Owner;
    internal readonly Task<OwnedAnalysisReplacementOutcome> Completion;

    internal OwnedAnalysisReplacementReview(
        OwnedAnalysisStore owner,
        OwnedAnalysisInventoryDetails previous,
        OwnedAnalysisPreparedInventory incoming,
        TaskCompletionSource<Decision> decision,
        Task<OwnedAnalysisReplacementOutcome> completion)
    { Owner = owner; Previous = previous; Incoming = incoming; _decision = decision; Completion = completion; }

    public OwnedAnalysisInventoryDetails Previous { get; }
    public OwnedAnalysisPreparedInventory Incoming { get; }

    internal Task<OwnedAnalysisReplacementOutcome> Choose(
        OwnedAnalysisStore owner, bool replace, CancellationToken cancellation)
    {
        if (!ReferenceEquals(owner, Owner))
            throw new ArgumentException("This prepared review belongs to another private store.");
        // TrySetResult returns false once a decision exists, including a decline already set by
        // DisposeAsync.
        if (!_decision.TrySetResult(new Decision(replace, cancellation)))
            throw new InvalidOperationException("This prepared replacement was already decided.");
        return Completion;
    }
    public ValueTask DisposeAsync()
    {
        // Declines with no cancellation if nothing was chosen, and is ignored after Choose. It
        // then waits on Completion, so disposal does not finish until the outcome is settled.
        _decision.TrySetResult(new Decision(false, CancellationToken.None));
        return new ValueTask(Completion);
    }
    internal sealed record Decision(bool Replace, CancellationToken Cancellation);
}

public sealed class OwnedAnalysisDeleteReview
{
    internal readonly OwnedAnalysisStore Owner;
    internal readonly string MetadataIdentity;
    internal readonly string MetadataSha256;
    internal readonly string PayloadIdentity;
    internal readonly string PayloadSha256;
    internal readonly Guid ExistingOperation;
    internal readonly AnalysisInventoryFormat.ContainerInspection? Inspection;
    internal readonly long? OpaqueBytes;
    private int _used;
    internal OwnedAnalysisDeleteReview(
        OwnedAnalysisStore owner,
        Guid catalog,
        AnalysisSavedEntry entry,
        Guid operation,
        bool payloadPresent,
        string metadataIdentity,
        string metadataSha,
        string payloadIdentity,
        string payloadSha,
        AnalysisInventoryFormat.ContainerInspection? inspection = null,
        long? opaqueBytes = null)
    {
        Owner = owner;
        CatalogId = catalog;
        Entry = entry;
        ExistingOperation = operation;
        PayloadPresent = payloadPresent;
        MetadataIdentity = metadataIdentity;
        MetadataSha256 = metadataSha;
        PayloadIdentity = payloadIdentity;
        PayloadSha256 = payloadSha;
        Inspection = inspection;
        OpaqueBytes = opaqueBytes;
    }
    public AnalysisSavedEntry Entry { get; }
    public Guid CatalogId { get; }
    public bool PayloadPresent { get; }
    /// <summary>
    /// A non-empty existing operation id marks this as a recovery review; Guid.Empty means no
    /// earlier operation was recorded.
    /// </summary>
    public bool IsRecovery => ExistingOperation != Guid.Empty;
    internal void Consume(OwnedAnalysisStore owner)
    {
        // The owner is checked first, so a mismatched store leaves the review unused; the exchange
        // then lets only the first caller through.
        if (!ReferenceEquals(owner, Owner))
            throw new ArgumentException("This review belongs to another private-store capability.");
        if (Interlocked.Exchange(ref _used, 1) != 0)
            throw new InvalidOperationException("This review was already used. Inspect and review the current analysis again.");
    }
}

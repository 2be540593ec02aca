/*
 * Defines a single-use review of a validated comparison journal, plus the outcome record and
 * exceptions for deleting one. A review copies the name, identity, hash and metadata from an
 * inspection, and Consume lets only one caller of the issuing store spend it.
 */
using System.Linq;

namespace LanteZo.Core.Analysis;

public sealed class AnalysisSourceChangedException : IOException
{
    public AnalysisSourceChangedException() : base("The selected source changed or crossed its captured boundary.") { }
}

/// <summary>One foreground review of a journal validated from its exact bytes.</summary>
public sealed class OwnedAnalysisComparisonDeleteReview
{
    internal readonly OwnedAnalysisStore Owner;
    internal readonly string NativeIdentity;
    internal readonly string Sha256;
    /// <summary>
    /// Stays 0 until the first Consume, which atomically sets it to 1 so the review is spent once.
    /// </summary>
    private int _used;
    internal OwnedAnalysisComparisonDeleteReview(OwnedAnalysisStore owner, string name, string nativeIdentity, AnalysisComparisonFormat.ContainerInspection inspected)
    {
        Owner = owner; Name = name; NativeIdentity = nativeIdentity; Sha256 = inspected.Sha256; ComparisonId = inspected.Id; Bytes = inspected.Bytes; SavedUtc = inspected.SavedUtc; Taint = inspected.Taint;
    }
    public string Name { get; }
    public Guid ComparisonId { get; }
    public long Bytes { get; }
    public DateTimeOffset SavedUtc { get; }
    public AnalysisTaint Taint { get; }
    internal void Consume(OwnedAnalysisStore owner)
    {
        // The owner is checked before marking the review used, so a wrong store throws without
        // spending it.
        if (!ReferenceEquals(owner, Owner)) throw new ArgumentException("This comparison review belongs to another private-store capability.");
        // Interlocked.Exchange returns the prior value, so among concurrent callers only the first
        // sees 0 and proceeds.
        if (Interlocked.Exchange(ref _used, 1) != 0) throw new InvalidOperationException("This comparison review was already used. Obtain a fresh review.");
    }
}

public sealed record OwnedAnalysisComparisonDeletionOutcome(OwnedAnalysisDeletionState State, Guid ComparisonId, string Name, bool RemovalConfirmed, string Detail);
public sealed class OwnedAnalysisComparisonDeletionException : IOException
{
    public OwnedAnalysisComparisonDeletionOutcome Outcome { get; }
    /// <summary>
    /// The outcome's Detail becomes the exception message, and inner may be null.
    /// </summary>
    public OwnedAnalysisComparisonDeletionException(OwnedAnalysisComparisonDeletionOutcome outcome, Exception? inner = null) : base(outcome.Detail, inner) => Outcome = outcome;
}

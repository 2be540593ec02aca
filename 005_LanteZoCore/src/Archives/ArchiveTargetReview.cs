using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives;

/// <summary>
/// A verified digest, size and manifest bound to a reviewed native object.
/// </summary>
internal sealed class ArchiveTargetReview
{
    internal string Path { get; }
    internal ArchiveWriteProfile Profile { get; }
    internal ArchiveFileObservation Native { get; }
    internal ArchiveBaseline Baseline { get; }
    internal ArchiveAssessment Assessment { get; }

    internal ArchiveTargetReview(
        string path, ArchiveWriteProfile profile, ArchiveFileObservation native,
        ArchiveAssessment assessment)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(native);
        ArgumentNullException.ThrowIfNull(assessment);
        // Before normalisation, a relative path is refused. The file's name must match the
        // observed leaf name, and a missing member modification time is refused.
        if (!System.IO.Path.IsPathFullyQualified(path)
            || profile != assessment.Manifest.Profile
            || native.Version.Length != assessment.SourceLength
            || native.Version.Sha256 != assessment.SourceSha256
            || native.LeafName != System.IO.Path.GetFileName(path)
            || native.MemberModified is not { } modified)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.SourceChanged,
                "The archive review does not describe the requested native target.");
        }
        // A malformed catalogue revision fails here, before any byte of the
        // reviewed archive is read.
        ArchiveWritePolicy.ValidateDigest(assessment.CatalogRevision);
        // The stored path is normalised, so later opens do not depend on the current directory.
        Path = System.IO.Path.GetFullPath(path);
        Profile = profile;
        Native = native;
        Assessment = assessment;
        // The nanoseconds are truncated to 100 ns ticks. For example, 123456789 ns adds 1234567
        // ticks and drops the last 89 ns.
        Baseline = new ArchiveBaseline(
            native.Version.Length,
            DateTimeOffset.FromUnixTimeSeconds(modified.Seconds)
                .AddTicks(modified.Nanoseconds / 100).UtcTicks,
            native.Version.Sha256);
    }

    /// <summary>Creates the committed intent for a changed reviewed archive.</summary>
    internal ArchivePlan CreatePlan(
        IReadOnlyList<ArchiveChange> changes, bool standalone = false,
        bool moveSources = false)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // This cap is applied before the list is copied or planned.
        if (changes.Count > 100000)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.BudgetExceeded,
                "Too many changes to the reviewed archive.");
        }
        // The compression level is always Optimal for edits made from a review, whatever the
        // profile's level.
        var plan = new ArchivePlan(
            Path, Baseline, Array.AsReadOnly([.. changes]),
            System.IO.Compression.CompressionLevel.Optimal,
            standalone, Profile)
        {
            NativeBaseline = Native,
            ReviewedManifestDigest = Assessment.Manifest.Digest,
            MoveSources = moveSources
        };
        // The instance is not kept; only its construction over the committed plan matters here.
        new ArchiveJobPlanning(plan, CancellationToken.None);
        return plan;
    }

    /// <summary>
    /// Policy-reviews a member change over this exact reviewed manifest
    /// without capturing or reading a Keep source.
    /// </summary>
    internal ArchivePlan ReviewMemberChanges(
        IReadOnlyList<ArchiveChange> changes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ArchivePlan plan = CreatePlan(changes);
        // A members-only review has nothing to capture; a change that needs a
        // local input is a caller error.
        if (plan.Changes.Any(change => change.Kind is
            ArchiveChangeKind.Keep or ArchiveChangeKind.Replace or ArchiveChangeKind.AddInput))
        {
            throw new ArgumentException(
                "Member-only review cannot capture local inputs.", nameof(changes));
        }
        // A compressed file has no folder operations.
        if (ArchiveStandalone.IsStandalone(Profile.Format))
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.InvalidRequest,
                ArchiveStandalone.MemberChangesUnavailable);
        }
        // An empty set is sealed at once, so the review cannot capture anything.
        using var captured = new ArchiveCapturedInputs();
        captured.Seal(ct);
        new ArchiveJobPlanning(plan, ct).Review(Assessment, null, captured, ct)
            .CreatePlan(false, false, ct);
        // The committed intent is returned. The plan built by the review is discarded.
        return plan;
    }
}

/*
 * Builds a verified private copy of a retained source file inside a reserved stage, ready for
 * later publication. Prepare checks the size, origin, timestamp and distinct identities, reviews
 * destination space and stage ownership, and then streams the source into the stage while hashing
 * it. It then seals the stage, applies the edit metadata, and rereads the stage to confirm the
 * digest. The result pairs both bindings with the space review. Its publication can be claimed
 * once, and EditSaveCopyNameReview ties a name review to the object that issued it.
 */
using System.Security.Cryptography;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Edit;

/// <summary>Private, fully verified save-copy work awaiting reviewed one-outcome publication.</summary>
internal sealed class EditPreparedSaveCopy
{
    /// <summary>
    /// This is 0 until ClaimPublication first runs and 1 afterward.
    /// </summary>
    private int publicationClaimed;
    public EditPreparedSaveCopy(ArchiveRetainedBinding source, ArchiveRetainedBinding output, ArchiveSpaceReview space)
    { Source = source; Output = output; Space = space; }
    internal ArchiveRetainedBinding Source { get; }
    internal ArchiveRetainedBinding Output { get; }
    internal ArchiveSpaceReview Space { get; }
    internal void Review(CancellationToken ct)
    {
        Source.File.Review(Source.Reviewed, ct); Output.File.Review(Output.Reviewed, ct);
    }
    internal void ClaimPublication()
    {
        // The atomic exchange lets exactly one caller win even under concurrency. Every later call
        // sees 1 and throws.
        if (Interlocked.Exchange(ref publicationClaimed, 1) != 0) throw new IOException("The saved-copy preparation already has a publication owner.");
    }
}

internal static class EditSaveCopyPreparation
{
    internal static EditPreparedSaveCopy Prepare(IArchiveRetainedFile source, IEditSaveCopyStage stage,
        ArchiveArtifactReservation reservation, IArchiveDestinationSpace destination, CancellationToken ct, Action? check = null)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(reservation); ArgumentNullException.ThrowIfNull(destination);
        // Each checkpoint observes cancellation and then runs the optional caller hook, so either
        // one can stop the copy between steps.
        void Checkpoint() { ct.ThrowIfCancellationRequested(); check?.Invoke(); }
        Checkpoint();
        var observed = source.Observe(ct);
        // The stage must be a different object from the source, and the reservation must allow
        // exactly the source length, no more and no less.
        if (observed.Version.Length > 1073741824L || observed.Origin.State == ArchiveOriginState.Unavailable ||
            observed.MemberModified is not { FitsTicks: true } || source.ObjectIdentity != observed.Version.Identity
            || stage.ObjectIdentity == source.ObjectIdentity || reservation.Kind != ArchiveArtifactKind.Output || reservation.MaximumLength != observed.Version.Length)
            throw new IOException("The saved edit needs complete bounded retained bytes, metadata and a distinct exact-size private stage.");
        // The second estimate slot never goes below 1024, so a 200-byte source still reserves
        // 1024.
        var required = new ArchiveSpaceEstimate(0, Math.Max(1024, observed.Version.Length), 0, 0, 0, 0);
        var space = destination.ReviewSpace(reservation.ParentIdentity, required, ct);
        if (space.ParentIdentity != reservation.ParentIdentity || space.Estimate != required) throw Changed();
        space.RequireAvailable();
        // The stage must report its own identity for this reservation. A stage that does not
        // support the review is reported as unusable.
        try { if (stage.ReviewCreation(reservation, ct) != stage.ObjectIdentity) throw Changed(); }
        catch (NotSupportedException ex) { throw new IOException("Saved-copy preparation requires an unused creator-owned private stage.", ex); }
        source.Review(observed, ct);
        Checkpoint();
        // The flag is set as the first step inside try, so StopWrites runs whether the copy
        // completes or throws.
        var resultAuthority = false;
        try
        {
            resultAuthority = true;
            var target = stage.BeginRebuild(observed.Version.Length, ct);
            using (var sourceStream = source.OpenReadView(observed, ct))
            using (var inbound = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1024 * 1024]; long copied = 0;
                while (true)
                {
                    Checkpoint();
                    // Asking for one byte beyond the expected remainder exposes a longer source.
                    // With a length of 10 and 10 bytes copied, room is 1: a read of 0 ends the
                    // loop, while a read of 1 exceeds the remaining 0 and throws.
                    var room = (int)Math.Min(buffer.Length, observed.Version.Length - copied + 1);
                    var read = sourceStream.Read(buffer, 0, room); Checkpoint();
                    if (read < 0 || read > room || read > observed.Version.Length - copied) throw Changed();
                    if (read == 0) { if (copied != observed.Version.Length) throw Changed(); break; }
                    inbound.AppendData(buffer, 0, read); target.Write(buffer, 0, read); copied += read; Checkpoint();
                }
                // Convert.ToHexString yields uppercase hex, so the match is exact only against an
                // uppercase stored digest.
                if (Convert.ToHexString(inbound.GetHashAndReset()) != observed.Version.Sha256) throw Changed();
            }
            // The source is reviewed again after the copy, so a change made during streaming stops
            // preparation before the stage is sealed.
            Checkpoint(); source.Review(observed, ct);
            var preSeal = stage.SealForVerification(ct);
            // The sealed stage must hold the same bytes as the source under its own identity, in
            // the reserved parent and leaf.
            if (preSeal.Version.Length != observed.Version.Length || preSeal.Version.Sha256 != observed.Version.Sha256 ||
                preSeal.Version.Identity == observed.Version.Identity || preSeal.Version.Identity != stage.ObjectIdentity ||
                preSeal.ParentIdentity != reservation.ParentIdentity || preSeal.LeafName != reservation.LeafName) throw Changed();
            var output = stage.ApplyEditMetadata(preSeal, observed, ct); Checkpoint();
            // Applying metadata must leave the sealed version unchanged, carry over the origin
            // digest, and reproduce the source member timestamp exactly.
            if (output.Version != preSeal.Version || output.Origin.Digest != observed.Origin.Digest ||
                output.MemberModified is not { } touched || observed.MemberModified is not { } retained || touched != retained) throw Changed();
            using (var staged = stage.OpenReadView(output, ct))
            { if (Convert.ToHexString(PortableFileOperations.HashStream(staged, HashAlgorithmName.SHA256, ct, _ => Checkpoint(), observed.Version.Length)) != observed.Version.Sha256) throw Changed(); }
            Checkpoint();
            // The stage must also implement IArchiveRetainedFile, or this cast throws
            // InvalidCastException.
            var prepared = new EditPreparedSaveCopy(new(source, observed), new((IArchiveRetainedFile)stage, output), space);
            prepared.Review(ct); Checkpoint(); return prepared;
        }
        finally { if (resultAuthority) stage.StopWrites(); }
    }

    private static IOException Changed() => new("The private saved-copy bytes or native ownership changed; retain the unpublished output for review.");
}

internal abstract class EditSaveCopyNameReview
{
    private readonly object issuer;
    protected EditSaveCopyNameReview(object issuer, ArchiveFileObservation stage, string targetLeaf) { this.issuer = issuer; Stage = stage; TargetLeaf = targetLeaf; }
    internal ArchiveFileObservation Stage { get; }
    internal string TargetLeaf { get; }
    /// <summary>
    /// Issuers are compared by reference, so an equal but separate object does not match.
    /// </summary>
    internal void RequireIssuer(object expected) { if (!ReferenceEquals(issuer, expected)) throw new IOException("The saved-copy name review belongs to another native stage."); }
}

/*
 * Rechecks a complete stream of update origin evidence against the retained original file and the
 * captured inputs, and derives the origin mark the updated archive must carry. The three entry
 * points differ only in two switches: Windows zone aggregation, or Unix URL marks under a relaxed
 * or an exact state check. Review requires the original's record first and each further record to
 * match the next captured source in order. It then requires the reader to report completion with
 * the expected evidence info and the scope's source count.
 */
namespace LanteZo.Core.Archives;

using System.IO;

internal static class ArchiveUpdateOrigin
{
    /// <summary>
    /// Windows mode: the result carries the highest declared zone among all records.
    /// </summary>
    internal static ArchiveOriginSnapshot ReviewWindows(
        Stream ownedEvidence,
        ArchiveOriginEvidenceInfo evidence,
        ArchiveOriginEvidenceScope scope,
        ArchiveFileObservation original,
        IEnumerable<ArchiveFileObservation> captured,
        CancellationToken ct,
        IEnumerable<ArchiveDirectoryObservation>? directories = null) =>
        Review(ownedEvidence, evidence, scope, original, captured, true, false, ct, directories);

    /// <summary>
    /// Unix mode in which the original and every input must be in the Known state.
    /// </summary>
    internal static ArchiveOriginSnapshot ReviewUnmarked(
        Stream ownedEvidence,
        ArchiveOriginEvidenceInfo evidence,
        ArchiveOriginEvidenceScope scope,
        ArchiveFileObservation original,
        IEnumerable<ArchiveFileObservation> captured,
        CancellationToken ct,
        IEnumerable<ArchiveDirectoryObservation>? directories = null) =>
        Review(ownedEvidence, evidence, scope, original, captured, false, false, ct, directories);

    /// <summary>
    /// Unix mode that accepts any state except Unavailable.
    /// </summary>
    internal static ArchiveOriginSnapshot ReviewUnixExact(
        Stream ownedEvidence,
        ArchiveOriginEvidenceInfo evidence,
        ArchiveOriginEvidenceScope scope,
        ArchiveFileObservation original,
        IEnumerable<ArchiveFileObservation> captured,
        CancellationToken ct,
        IEnumerable<ArchiveDirectoryObservation>? directories = null) =>
        Review(ownedEvidence, evidence, scope, original, captured, false, true, ct, directories);

    /// <summary>
    /// Takes ownership of ownedEvidence and disposes it on every path, including the early throws.
    /// </summary>
    private static ArchiveOriginSnapshot Review(
        Stream ownedEvidence,
        ArchiveOriginEvidenceInfo evidence,
        ArchiveOriginEvidenceScope scope,
        ArchiveFileObservation original,
        IEnumerable<ArchiveFileObservation> captured,
        bool windows,
        bool exactUnix,
        CancellationToken ct,
        IEnumerable<ArchiveDirectoryObservation>? directories)
    {
        using Stream owned = ownedEvidence;
        if (scope.Operation != ArchiveOriginOperation.Update)
        {
            throw Invalid();
        }
        using ArchiveOriginEvidenceReader reader = new(owned, evidence, scope, ct);
        // Parsed only in Windows mode; the final Windows branch relies on original0 being
        // non-null.
        ArchiveWindowsOriginZone? original0 = windows
            ? ArchiveWindowsOriginZone.Parse(original.Origin)
            : null;
        // True when the original's mark is unusable in Unix mode, either because its state does
        // not suit the mode or because it is not a Linux or Mac URL format.
        bool linuxUnixOrigin = !windows && (
            original.Origin.State == ArchiveOriginState.Unavailable
            || (!exactUnix && original.Origin.State != ArchiveOriginState.Known)
            || original.Origin.Format is not (ArchiveOriginFormat.LinuxUnixUrl
                or ArchiveOriginFormat.MacUnixUrl));
        if (linuxUnixOrigin)
        {
            throw Invalid();
        }
        int? maximum = original0?.DeclaredZone;
        // Seeds the Unix result with the original's mark when it is Present; a later Present mark
        // with a different digest makes the set divergent.
        ArchiveOriginSnapshot? linux = !windows && original.Origin.State == ArchiveOriginState.Present
            ? original.Origin
            : null;
        bool divergent = false;
        ArchiveOriginEvidenceRecord? first = reader.ReadNext();
        // The first record must be the original itself, with the same version and origin digest.
        if (first is null || first.Kind != ArchiveOriginSourceKind.Original
            || first.Source != original.Version || first.Origin.Digest != original.Origin.Digest)
        {
            throw Invalid();
        }
        // count includes that first record, so the later comparison with scope.Sources counts the
        // original too.
        int count = 1;
        using IEnumerator<ArchiveCapturedOriginSource> expected =
            ArchiveCapturedOriginSources.Enumerate(captured, directories).GetEnumerator();
        while (true)
        {
            ArchiveOriginEvidenceRecord? record = reader.ReadNext();
            if (record is null)
            {
                break;
            }
            ct.ThrowIfCancellationRequested();
            // Records must follow the enumeration order of captured files and directories exactly;
            // a record beyond the last expected source fails here.
            if (!expected.MoveNext() || record.Kind != expected.Current.Kind
                || record.Source != expected.Current.Version
                || record.Origin.Digest != expected.Current.Origin.Digest)
            {
                throw Invalid();
            }
            if (windows)
            {
                int? zone = ArchiveWindowsOriginZone.Parse(record.Origin).DeclaredZone;
                if (zone is not null)
                {
                    // Example: an original declaring zone 3, inputs declaring 1 and 4, and one
                    // input without a zone give a maximum of 4; undeclared zones are skipped.
                    maximum = Math.Max(maximum ?? zone.GetValueOrDefault(), zone.GetValueOrDefault());
                }
            }
            else
            {
                if (record.Origin.Format != original.Origin.Format
                    || record.Origin.State == ArchiveOriginState.Unavailable
                    || (!exactUnix && record.Origin.State != ArchiveOriginState.Known))
                {
                    throw Invalid();
                }
                if (record.Origin.State == ArchiveOriginState.Present)
                {
                    // A second, different Present digest only sets the divergence flag, so the
                    // remaining evidence errors still surface as NeedsReview before divergence is
                    // reported.
                    if (linux is not null && linux.Digest != record.Origin.Digest)
                    {
                        divergent = true;
                    }
                    else
                    {
                        linux = record.Origin;
                    }
                }
            }
            count++;
        }
        // A leftover expected source means the evidence stopped early.
        if (!reader.IsComplete || reader.VerifiedInfo != evidence || count != scope.Sources || expected.MoveNext())
        {
            throw Invalid();
        }
        if (!windows)
        {
            if (divergent)
            {
                throw new ArchiveWriteException(
                    ArchiveWriteReason.PublicationUnavailable,
                    "The existing archive and selected files have different Unix origin marks that cannot be combined.");
            }
            // With no Present mark anywhere, the result is an absent mark in the original's
            // format.
            return linux ?? ArchiveOriginSnapshot.Absent(original.Origin.Format);
        }
        // An absent original gets a zone-only mark; otherwise the original's mark is raised to the
        // maximum zone.
        return maximum is { } zoneValue
            ? (original0!.IsAbsent ? ArchiveWindowsOriginZone.ZoneOnly(zoneValue) : original0.RaiseTo(zoneValue))
            : ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.WindowsZoneIdentifier);
    }

    private static ArchiveWriteException Invalid() =>
        new(
            ArchiveWriteReason.NeedsReview,
            "The complete update origin evidence does not match the retained original and captured inputs.");
}

using System.Collections.Immutable;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Inspect;

namespace LanteZo.Core.Records;

/// <summary>The composed result of the expensive half of a details load.</summary>
public sealed record FileDetailsReport(
    FileDetailsSnapshot Summary,
    InspectionReport Technical,
    ReportContentKind ContentKind)
{
    /// <summary>Sections LanteZo never acquired, for every profile (the full profile changes what it reads, this list
    /// does not): values and previews of supplementary data, raw volumes and journals, security-value collectors,
    /// hard-link name inventories and extent/range collectors.</summary>
    public const string OmissionNotice =
        "Not acquired: supplementary-data values and previews, raw volumes and journals, security value collectors, " +
        "hard-link name inventories and extent/range collectors. " +
        "These sections require separately bounded and qualified readers.";

    /// <summary>A report composed of formatting only — the metadata profile, where nothing is acquired at all.</summary>
    public static FileDetailsReport Metadata(
        FileDetailsSnapshot summary, params InspectionSection[] sections) =>
        new(summary,
            new InspectionReport("Full record · metadata only",
                sections.ToImmutableArray(), new[] { OmissionNotice }),
            ReportContentKind.MetadataOnly);

    /// <summary>
    /// With no target check, the summary part of the text carries no current navigation authority;
    /// this is the form an observation takes when recorded for later export.
    /// </summary>
    public string ToText() => ToText(null);

    /// <summary>The full record as plain text. Pass the live target check for current navigation authority, or
    /// null for an observation being recorded (and later exported) with its reading.</summary>
    public string ToText(FileDetailsTargetCheck? targetCheck) =>
        Summary.ToReport(targetCheck).ToText() + Environment.NewLine + Technical.ToText();
}

/// <summary>The tier-dependent result one details reader returns: the cheap summary always, the expensive
/// <see cref="Full"/> report only when that tier was requested. The type carries the tier, so no success state
/// needs to be reconstructed from booleans downstream.</summary>
public sealed record FileDetailsObservation(FileDetailsSnapshot Summary, FileDetailsReport? Full);

/// <summary>One read-on-demand file-system record: the technical report plus the item's identity before and
/// after the read. It arrives <b>outside</b> the tiered observation on purpose: the record has its own request,
/// cancellation and target guard (<see cref="FileDetailsReader.ReadRecordAsync"/>).</summary>
public sealed record FileRecordObservation(
    FileDetailsSnapshot Before,
    InspectionReport Record,
    FileDetailsSnapshot After)
{
    /// <summary>Always <see cref="ReportContentKind.Payload"/>: the record holds stream and extended-attribute
    /// excerpts.</summary>
    public ReportContentKind ContentKind => ReportContentKind.Payload;

    /// <summary>Why this record must not be written out: it needs one present identity, unchanged across the read,
    /// and — where decryption would read them — no excerpts. Null when it may be written.</summary>
    public string? OutputRefusal() => OutputRefusal(OperatingSystem.IsWindows());

    /// <summary>
    /// The checks run in a fixed order. Identity comes first, then change across the read, and
    /// encryption only on Windows. So a record whose identity is missing is refused for that
    /// reason, whatever its encryption state.
    /// </summary>
    public string? OutputRefusal(bool windows)
    {
        // Only a known "not encrypted" or an unsupported fact counts as clear. Any other state of
        // the fact, or a missing fact, is treated as possibly encrypted.
        static bool Clear(ObservedFact<bool>? efs) =>
            efs is { State: FactState.Known, Value: false } or { State: FactState.Unsupported };

        // Both snapshots must hold a known, non-null identity. Any other state on either side
        // refuses the record.
        if (Before.Identity is not { State: FactState.Known, Value: { } before } ||
            After.Identity is not { State: FactState.Known, Value: { } after })
            return "the item's identity could not be read before and after its record, so the record is not bound to one object.";
        // This uses the identity value's own equality. Any difference means the path named a
        // different object after the read than before it.
        if (before != after)
            return "the item changed while its record was read: the path now names another object. Read the record again.";
        // Off Windows the encryption facts are not consulted at all.
        if (!windows) return null;
        if (Clear(Before.FileEncryption) && Clear(After.FileEncryption)) return null;
        // A definite encryption on either side gets the definite reason. Only the uncertain cases
        // fall through to the message below.
        if (Before.FileEncryption is { State: FactState.Known, Value: true } ||
            After.FileEncryption is { State: FactState.Known, Value: true })
            return "the item is EFS-encrypted, and the stream and extended-attribute excerpts in its record are " +
                   "read through Windows, which decrypts them.";
        return "whether the item is EFS-encrypted is unknown, and the stream and extended-attribute excerpts in " +
               "its record would be decrypted if it is.";
    }
}

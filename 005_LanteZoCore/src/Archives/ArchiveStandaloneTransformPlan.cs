using System.Collections.ObjectModel;
namespace LanteZo.Core.Archives;

/// <summary>
/// A change to the only member of a gzip, bzip2 or zstd file: one input either
/// replaces the reviewed member or becomes the content of a new file.
/// </summary>
public sealed class ArchiveStandaloneTransformPlan : ArchiveContainerTransformPlan
{
    public override ArchiveAssessment Source { get; }
    public override IReadOnlyDictionary<int, ArchiveTransformInput> Inputs { get; }
    public override IReadOnlyList<ArchiveTransformEdit> Edits { get; }
    public override IReadOnlyList<ArchiveTransformAddition> Additions { get; }
    public override ArchiveWriteManifest Expected { get; }
    internal override ArchiveCapturedInputCost CaptureCost { get; }
    internal override ArchiveCapturedInputs? CaptureOwner { get; }
    internal override IReadOnlyDictionary<int, ArchiveCapturedDirectory> Directories { get; }

    private ArchiveStandaloneTransformPlan(
        ArchiveAssessment? source,
        ArchiveTransformInput input,
        ArchiveTransformEdit[] edits,
        ArchiveTransformAddition[] additions,
        ArchiveWriteManifest expected,
        ArchiveCapturedInputCost captureCost,
        ArchiveCapturedInputs? owner)
    {
        // Null when the plan creates a new file rather than replacing a reviewed one.
        Source = source!;
        // One map of exactly one entry, keyed by the input's Id.
        Inputs = new ReadOnlyDictionary<int, ArchiveTransformInput>(
            new Dictionary<int, ArchiveTransformInput> { [input.Id] = input });
        // The edits and additions arrays are fresh copies made in CreateCaptured, so later changes
        // to the caller's lists do not reach the plan.
        Edits = Array.AsReadOnly(edits);
        Additions = Array.AsReadOnly(additions);
        Expected = expected;
        CaptureCost = captureCost;
        CaptureOwner = owner;
        // Without a capture owner there are no captured directories, so the shared empty map is
        // used.
        Directories = owner?.Directories ?? NoDirectories;
    }

    public static ArchiveStandaloneTransformPlan Create(
        ArchiveWriteProfile profile,
        ArchiveAssessment? source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        CancellationToken ct = default)
        => CreateCaptured(
            profile, source, inputs, edits, additions, default, ct);

    internal static ArchiveStandaloneTransformPlan CreateCaptured(
        ArchiveWriteProfile profile,
        ArchiveAssessment? source,
        IReadOnlyList<ArchiveTransformInput> inputs,
        IReadOnlyList<ArchiveTransformEdit> edits,
        IReadOnlyList<ArchiveTransformAddition> additions,
        ArchiveCapturedInputCost captureCost,
        CancellationToken ct,
        ArchiveCapturedInputs? owner = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(edits);
        ArgumentNullException.ThrowIfNull(additions);
        // Cancellation is checked before any validation or hashing of the source.
        ct.ThrowIfCancellationRequested();
        // Only unencrypted standalone profiles are offered.
        if (!ArchiveStandalone.IsStandalone(profile.Format)
            || profile.Encryption.Mode != ArchiveEncryptionMode.None)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.UnsupportedFeature,
                "This compressed-file profile is not offered.");
        }
        // Zero inputs, several inputs and a null single input all get the same one-file refusal.
        if (inputs.Count != 1 || inputs[0] is not { } input)
        {
            throw ArchiveStandalone.OneFileOnly();
        }
        byte[] features;
        if (source is not null)
        {
            // The source is admitted before the edit shape is checked, so a malformed assessment
            // reports InvalidArchive and not OneFileOnly.
            features = AdmitSource(profile, source);
            // One Replace edit naming the only member under its exact key,
            // no addition.
            if (additions.Count != 0 || edits.Count != 1
                || edits[0].Kind != ArchiveChangeKind.Replace
                || edits[0].InputId != input.Id
                || edits[0].Key.RawPath != ArchiveStandalone.MemberName
                || edits[0].Key.Occurrence != 0
                || edits[0].Key.Type != ArchiveMemberType.File
                || edits[0].Key.CatalogRevision != source.CatalogRevision)
            {
                throw ArchiveStandalone.OneFileOnly();
            }
        }
        else
        {
            // A new file: one addition of the `content` member from the
            // single input, no edits.
            if (edits.Count != 0
                || additions.Count != 1
                || additions[0] is not
                { Name: ArchiveStandalone.MemberName, Type: ArchiveMemberType.File, InputId: var authored }
                || authored != input.Id)
            {
                throw ArchiveStandalone.OneFileOnly();
            }
            // A new file always gets the default feature bytes: OS byte 255, block size 9 and
            // checksum on.
            features = ArchiveStandalone.Features(profile);
        }

        // The budget is not kept. It is built only to charge the captured cost and the input
        // length before the manifest exists.
        var budget = new ArchiveWriteBudget();
        budget.RetainCapturedInputs(captureCost);
        budget.AddLogicalBytes(input.Length);
        ArchiveWriteManifest expected = ArchiveStandalone.Manifest(
            profile, input.Length, input.Sha256, features);
        return new ArchiveStandaloneTransformPlan(
            source,
            input,
            [.. edits],
            [.. additions],
            expected,
            captureCost,
            owner);
    }

    // The reviewed source must hold exactly one File `content` member under
    // the same profile and admitted feature bytes.
    internal static byte[] AdmitSource(
        ArchiveWriteProfile profile, ArchiveAssessment source)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(source);
        // A null manifest throws ArgumentNullException here, before it is dereferenced below.
        ArgumentNullException.ThrowIfNull(source.Manifest);
        if (!ArchiveStandalone.IsStandalone(profile.Format)
            || profile.Encryption.Mode != ArchiveEncryptionMode.None)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.UnsupportedFeature,
                "This compressed-file profile is not offered.");
        }
        // The source returns through the same wire invariants as any request.
        ArchiveAssessmentWire.Validate(new ArchiveAssessmentRequest(
            profile, source.SourceLength, source.SourceSha256));
        // The profile's format must match the one on record. A gzip review cannot be replaced as
        // zstd, for example.
        if (source.Manifest.Profile.Format != profile.Format
            || source.Manifest.Members.Count != 1
            || source.Manifest.Members[0] is not
            {
                Name: ArchiveStandalone.MemberName,
                Type: ArchiveMemberType.File,
                Occurrence: 0
            })
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.InvalidArchive,
                "The compressed file's assessment does not describe one payload.");
        }
        // The bytes are copied, so the returned array does not alias the assessment's features.
        byte[] features = source.Manifest.Features.ToArray();
        // Recorded features outside the admitted set are refused here. An example is a zstd file
        // without checksums.
        ArchiveStandalone.Validate(profile, features);
        return features;
    }

    // The largest output a standalone plan may produce for its member length.
    internal static long OutputBound(ArchiveStandaloneTransformPlan plan)
    {
        // This is the decompressed length of the single member.
        long n = plan.Expected.Members[0].Length;
        // Worked values for n = 1000: gzip gives 1000 + 125 + 65536 + 18 = 66679, zstd gives
        // 66683, and bzip2 gives 4000 + 2 * 65536 + 32 = 135104. The checked arithmetic throws
        // OverflowException for very large n.
        long bound = plan.Expected.Profile.Format switch
        {
            // One extra byte per eight of input, a fixed margin and the
            // gzip header and trailer.
            ArchiveWriteFormat.Gzip =>
                checked(n + (n + 7) / 8 + 65536 + 18),
            // The same per-byte allowance with the zstd frame overhead.
            ArchiveWriteFormat.Zstd =>
                checked(n + (n + 7) / 8 + 65536 + 22),
            // bzip2: a ratio bound, clamped to the 80 GiB ceiling.
            _ => Math.Min(
                85899345920L,
                checked(4L * n
                        + ((5L * n + 3) / 4 / 99980 + 2) * 65536
                        + 32))
        };
        // Every output has the same 80 GiB cap.
        if (bound > 85899345920L)
        {
            throw ArchiveWriteBudget.Limit();
        }
        return bound;
    }
}

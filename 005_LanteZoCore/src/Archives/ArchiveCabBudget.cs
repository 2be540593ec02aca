namespace LanteZo.Core.Archives;

using System.Buffers.Binary;

/// <summary>The closed admission cost of a CAB transfer and its fixed source-pass path.</summary>
public static class ArchiveCabBudget
{
    public const int AssessmentSourcePasses = 4, TransformSourcePasses = 5, InputPasses = 1;
    public const long MaxWorkerRetainedBytes = 256L << 20, MaxLzxRetainedBytes = 80L << 20;

    /// <summary>The closed resident-set number the catalog's constructions must fit.</summary>
    internal static long CatalogRetainedBytes(
        IReadOnlyList<ArchiveManifestMember> members, ReadOnlySpan<byte> features)
    {
        ArchiveCabFeatures.Validate(features, members.Count);
        // Example: 1,000 at offset 44 and 24 at offset 10 give 1,000 × 32 = 32,000 bytes, plus
        // 4,194,304 and the feature length. Overflow throws rather than wraps.
        var retained = checked((long)BinaryPrimitives.ReadUInt16LittleEndian(features[44..])
                     * (8 + features[10])
                     + (4L << 20)          // The bounded catalog resources.
                     + features.Length);   // The retained feature set.
        foreach (var member in members)
        {
            // Metadata of nine bytes or fewer is refused as invalid.
            var metadataBytes = member.Metadata.Length - 9;
            if (metadataBytes < 1) { throw ArchiveManifestMember.Invalid(); }
            // Example: a 10-character name with 20 metadata bytes adds 16 + 11 + 1 + 128 + 20 + 20
            // + 512 = 708.
            retained = checked(retained
                + 16 + metadataBytes   // The metadata beyond the path, with a fixed header.
                + 1                    // The folder-membership flag, held whole.
                + 128                  // The path string's fixed cost.
                + 2L * member.Name.Length
                + member.Metadata.Length
                + 512);                // The member object's fixed cost.
        }
        return retained;
    }
}

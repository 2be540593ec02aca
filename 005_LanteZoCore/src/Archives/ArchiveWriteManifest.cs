/*
 * Validates an ordered member list and a feature byte block, charges each member against a fresh
 * write budget, and freezes the result together with three digests. The constructor checks the
 * size caps first. It then reserves every member through Reserve and requires repeated name and
 * type pairs to be numbered in order. Only after all members pass does it copy the inputs and feed
 * them to the digest builder in list order, so a failure leaves no partly built manifest.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

public sealed class ArchiveWriteManifest
{
    public const ushort Schema = 1;
    /// <summary>The largest archive container a write may produce: the physical output bound.</summary>
    public const long ContainerLimit = ArchiveWritePolicy.MaxPhysicalBytes;
    private readonly byte[] _features;
    public ArchiveWriteProfile Profile { get; }
    public IReadOnlyList<ArchiveManifestMember> Members { get; }
    public ReadOnlySpan<byte> Features => _features;
    public long LogicalBytes { get; }
    public string Digest { get; }
    public string ContentDigest { get; }
    public string MetadataDigest { get; }

    public ArchiveWriteManifest(
        ArchiveWriteProfile profile,
        IReadOnlyList<ArchiveManifestMember> members,
        ReadOnlySpan<byte> features)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(members);
        // The caps are checked before any member is read, so an oversized list is refused without
        // touching the budget.
        if (members.Count > 100_000
            || features.Length > 65_536)
            throw ArchiveManifestMember.Invalid();
        var budget = new ArchiveWriteBudget();
        budget.AddMetadata(features.Length, features.Length, 0);
        // Counts how many members have been seen so far for each name and type pair.
        var occurrences = new Dictionary<(string Name, ArchiveMemberType Type), int>();
        var retained = new ArchiveManifestMember[members.Count];
        for (var index = 0; index < members.Count; index++)
        {
            var member = members[index] ?? throw ArchiveManifestMember.Invalid();
            Reserve(
                budget,
                member.Name.Length,
                ArchiveWritePolicy.Utf8.GetByteCount(member.Name),
                member.Metadata.Length,
                member.Length);
            var key = (member.Name, member.Type);
            // Each pair's Occurrence must equal the number of earlier members with the same pair.
            // For example, two File members named a.txt need 0 and then 1, and a second 0 or a
            // leading 1 throws. The same name with a different type starts its own count at 0.
            var expected = occurrences.GetValueOrDefault(key);
            if (member.Occurrence != expected) throw ArchiveManifestMember.Invalid();
            occurrences[key] = expected + 1;
            retained[index] = member;
        }

        Profile = profile;
        Members = new ReadOnlyCollection<ArchiveManifestMember>(retained);
        // Copying the span means later changes to the caller's buffer cannot alter the stored
        // features.
        _features = features.ToArray();
        // Read after every member is reserved, so it is the total that Reserve added to the budget
        // for all member lengths.
        LogicalBytes = budget.LogicalBytes;
        using var builder = new ArchiveManifestDigestBuilder(Profile, retained.Length, _features);
        foreach (var member in retained) builder.Append(member);
        (Digest, ContentDigest, MetadataDigest) = builder.Complete();
    }

    /// <summary>
    /// Charges one member to the budget. The member is counted once, its name characters and length
    /// are added, and two metadata amounts are derived from the name and metadata sizes.
    /// </summary>
    internal static void Reserve(
        ArchiveWriteBudget budget,
        int nameChars,
        int nameBytes,
        int metadataBytes,
        long length)
    {
        budget.AddMember();
        budget.AddNameChars(nameChars);
        budget.AddLogicalBytes(length);
        // The int sum nameBytes + metadataBytes is evaluated before it is widened, so checked
        // makes an overflow there throw OverflowException instead of wrapping. For example, a
        // two-character ASCII name with 10 metadata bytes adds 2 + 10 + 64 = 76 and 2 × 2 + 10 +
        // 512 = 526.
        checked
        {
            budget.AddMetadata(
                nameBytes + metadataBytes + 64L,
                2L * nameChars + metadataBytes
                    + 512L,
                0);
        }
    }
}

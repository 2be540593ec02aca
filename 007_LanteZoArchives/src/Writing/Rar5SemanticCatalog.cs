/*
 * Turns a logical RAR5 catalog into a write manifest once the requested profile is shown to match
 * it. Assessment checks the profile version and format, works out which protection mode the
 * catalog really uses and requires the profile to name the same mode. It then charges a metadata
 * budget and encodes each member's metadata and the archive-wide features into the manifest.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static partial class Rar5SemanticCatalog
{
    internal static ArchiveRar5Metadata Metadata(Rar5LogicalMember member) =>
        Metadata(member.Physical, (int)member.Filters);

    internal static ArchiveRar5Features Features(Rar5PhysicalCatalog catalog) => checked(new(
        (byte)catalog.MainHeaderFlags, (byte)catalog.EndHeaderFlags,
        (byte)catalog.EncryptionHeaderFlags, catalog.HiddenNames,
        catalog.HeaderPasswordCheckPresent, catalog.HeaderKdfPower));

    internal static ArchiveAssessment Assessment(Rar5LogicalCatalog catalog,
        ArchiveWriteProfile profile, CancellationToken ct)
    {
        if (profile.Version != 2 || profile.Format != ArchiveWriteFormat.Rar5)
            throw new ArchiveWriteException(ArchiveWriteReason.Precondition,
                "This RAR catalog needs the explicit RAR5 writing profile.");
        // Hidden names take precedence, so the mode is Headers even when members are also
        // encrypted; without hidden names, a single encrypted member is enough to make it Content.
        var mode = catalog.Physical.HiddenNames ? ArchiveEncryptionMode.Headers
            : catalog.Members.Any(member => member.Physical.Encryption is not null)
                ? ArchiveEncryptionMode.Content : ArchiveEncryptionMode.None;
        if (profile.Encryption.Mode != mode) throw ArchiveWriteException.ProtectionMismatch(mode);
        var budget = new ArchiveWriteBudget();
        // Up front it charges the retained heap plus a flat 256 bytes per member, so 10 members
        // add 2560; checked turns an overflow into an exception.
        budget.AddMetadata(0, checked(catalog.Physical.RetainedHeapBytes + catalog.Members.Count * 256L), 0);
        var members = new List<ArchiveManifestMember>(catalog.Members.Count);
        foreach (var member in catalog.Members)
        {
            ct.ThrowIfCancellationRequested();
            var physical = member.Physical;
            long owner = (physical.Owner?.UserName?.Length ?? 0L)
                + (physical.Owner?.GroupName?.Length ?? 0L);
            // Each member costs five per owner character, four per name character, plus 1536, so a
            // 10-character name with no owner adds 1576.
            budget.AddMetadata(0, checked(5L * owner + physical.Name.Length * 4L + 1536L), 0);
            var metadata = Metadata(member).Encode();
            members.Add(new ArchiveManifestMember(physical.Name, physical.Type,
                physical.Occurrence, physical.Length, member.Sha256, metadata));
        }
        return new ArchiveAssessment(
            new ArchiveWriteManifest(profile, members, Features(catalog.Physical).Encode()),
            catalog.Physical.Revision, catalog.Physical.Length, catalog.Physical.Revision);
    }
}

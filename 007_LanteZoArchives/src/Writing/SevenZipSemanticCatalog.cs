/*
 * Turns a strictly read 7z catalog into the public form used by write planning. PublicCoder
 * normalizes the properties of one coder method into three bytes and passes other methods through
 * unchanged. Assessment checks the profile, works out which encryption the source actually uses
 * and requires the profile to match it. It then charges a metadata budget while building one
 * manifest entry per member with encoded metadata.
 */
using System.Buffers.Binary;
using LanteZo.Core.Archives;
namespace LanteZo.Archives.Writing;

internal static partial class SevenZipSemanticCatalog
{
    internal static ArchiveSevenZipCoder PublicCoder(SevenZipCoder coder)
    {
        ulong method = SevenZipStrictMetadata.Method(coder);
        if (method != 0x06F10701UL)
            return new(method, coder.Properties, coder.Inputs);
        var p = coder.Properties.AsSpan();
        if (p.IsEmpty) throw Invalid();
        int high = 0, low = 0;
        // If either of the top two bits of the first byte is set, a second byte follows; for 0xD3
        // 0x21, high is 1+2=3 and low is 1+1=2.
        if ((p[0] & 0xc0) != 0)
        {
            if (p.Length < 2) throw Invalid();
            high = (p[0] >> 7) + (p[1] >> 4);
            low = ((p[0] >> 6) & 1) + (p[1] & 0xf);
        }
        // The length must match exactly: one byte when neither flag bit is set, otherwise
        // 2+high+low, so the example above needs 7 bytes.
        if (p.Length != (high == 0 && low == 0 && (p[0] & 0xc0) == 0 ? 1 : 2 + high + low)) throw Invalid();
        // Only the low six bits of the first byte, high and low are kept; the trailing bytes are
        // validated by length only.
        return new(method, stackalloc byte[] { (byte)(p[0] & 0x3f), (byte)high, (byte)low }, coder.Inputs);
    }

    internal static ArchiveAssessment Assessment(
        SevenZipLogicalCatalog catalog, ArchiveWriteProfile profile, CancellationToken ct)
    {
        if (profile.Version != 2 || profile.Format != ArchiveWriteFormat.SevenZip) throw Invalid();
        var features = Features(catalog.Physical);
        // Hidden names take precedence, so an archive with encrypted headers reports Headers even
        // when its folders are also encrypted.
        ArchiveEncryptionMode protection = features.HiddenNames ? ArchiveEncryptionMode.Headers
            : catalog.Physical.Streams.Folders.Any(static folder => folder.Encrypted)
                ? ArchiveEncryptionMode.Content : ArchiveEncryptionMode.None;
        if (profile.Encryption.Mode != protection)
            throw ArchiveWriteException.ProtectionMismatch(protection);

        var writeBudget = new ArchiveWriteBudget();
        // Base charge: the catalog's retained heap plus 256 bytes per member.
        writeBudget.AddMetadata(0, checked(catalog.RetainedHeapBytes + catalog.Members.Count * 256L), 0);
        var members = new List<ArchiveManifestMember>(catalog.Members.Count);
        foreach (var member in catalog.Members)
        {
            ct.ThrowIfCancellationRequested();
            var raw = member.Physical;
            var folder = raw.Folder is int i ? catalog.Physical.Streams.Folders[i] : null;
            // Charged for each member, so members that share a folder charge it again; two coders
            // with 5 property bytes each, one binding and two packed inputs give 320+48+64+40=472.
            long coderMetadata = folder is null ? 0 : checked(folder.Coders.Count * 160L +
                folder.Bindings.Count * 48L + folder.PackedInputs.Count * 32L +
                folder.Coders.Sum(c => (long)c.Properties.Length * sizeof(int)));
            writeBudget.AddMetadata(0, checked(raw.Name.Length * (long)sizeof(int) + 512 + coderMetadata), 0);
            var encoded = Metadata(member, catalog.Physical).Encode();
            members.Add(new(raw.Name, raw.Type, raw.Occurrence, raw.Length, member.Sha256, encoded));
        }
        // The catalog revision is passed twice, once as the revision and once beside the length.
        return new(new(profile, members, features.Encode()), catalog.Physical.Revision,
            catalog.Physical.Length, catalog.Physical.Revision);
    }

    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.UnsupportedMetadataProfile,
        "The complete 7z public metadata or explicit version-2 profile is unavailable.");
}

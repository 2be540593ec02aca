using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>The reviewed manifest's evidence an archive edit rests on.</summary>
internal static class ArchiveEditEvidence
{
    /// <summary>
    /// The one file of the reviewed manifest named <paramref name="member"/>. A name that is absent,
    /// stands for a folder or stands more than once cannot be edited as one member.
    /// </summary>
    internal static ArchiveManifestMember UniqueMember(ArchiveTargetReview target, string member)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(member);
        var named = target.Assessment.Manifest.Members.Where(candidate => candidate.Name == member).Take(2).ToArray();
        if (named.Length != 1 || named[0].Type != ArchiveMemberType.File)
            throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, named.Length > 1
                ? "The archive holds this member name more than once; extract it with F5 instead of editing it."
                : "The archive member is no longer one file in the reviewed archive. Refresh the listing and try again.");
        return named[0];
    }
}

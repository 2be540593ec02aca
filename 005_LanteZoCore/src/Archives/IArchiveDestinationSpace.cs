namespace LanteZo.Core.Archives;

/// <summary>A held destination directory whose free space can be reviewed for one estimate.</summary>
internal interface IArchiveDestinationSpace
{
    /// <summary>Queries the free space of exactly the directory the estimate was made for.</summary>
    ArchiveSpaceReview ReviewSpace(string expectedParentIdentity, ArchiveSpaceEstimate estimate, CancellationToken ct);
}

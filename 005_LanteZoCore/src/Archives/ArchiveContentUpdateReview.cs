/*
 * Base type that holds, read-only, the observed private output and the retained original for
 * content-update review.
 */
namespace LanteZo.Core.Archives;

internal abstract class ArchiveContentUpdateReview
{
    protected ArchiveContentUpdateReview(ArchiveFileObservation privateOutput,
        ArchiveFileObservation retainedOriginal)
    {
        PrivateOutput = privateOutput;
        RetainedOriginal = retainedOriginal;
    }

    internal ArchiveFileObservation PrivateOutput { get; }
    internal ArchiveFileObservation RetainedOriginal { get; }
}

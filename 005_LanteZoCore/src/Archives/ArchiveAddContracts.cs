namespace LanteZo.Core.Archives;

/// <summary>Metadata, heap and name-character cost of captured inputs.</summary>
internal readonly record struct ArchiveCapturedInputCost(
    long MetadataBytes,
    long HeapBytes,
    long NameChars);

/// <summary>A captured input file owned by one set of captured inputs.</summary>
internal interface IArchiveCapturedInputFile
{
    ArchiveCapturedInputs CaptureOwner { get; }

    /// <summary>
    /// By default borrowing is refused; implementations that can grant a reviewed subset must
    /// override this.
    /// </summary>
    IArchiveRetainedFile BorrowFor(ArchiveCapturedInputs owner) =>
        throw new ArchiveWriteException(
            ArchiveWriteReason.InvalidRequest,
            "This captured input cannot grant a reviewed subset.");
}

namespace LanteZo.Core.FileSystem;

/// <summary>
/// One reviewed copy of an EFS-protected file to a destination that keeps no EFS protection. It
/// holds the reviewed source and output folder and copies once; a second attempt needs a new review.
/// </summary>
public interface IDecryptedCopyReview : IDisposable
{
    /// <summary>Copies the reviewed source; the options must allow a decrypted destination.</summary>
    void Copy(FileCopyOptions options, CopyProgressCallback? progress, CancellationToken ct);
}

/// <summary>File operations that can review a copy which would arrive without its EFS protection.</summary>
public interface IDecryptedCopyReviewProvider
{
}

/// <summary>File operations that bind a reviewed copy destination to its held folder.</summary>
public interface IReviewedCopyDestinationProvider
{
}

using LanteZo.Core.Archives;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Edit;

/// <summary>An old-format edit record opened through held handles, for read-only adoption.</summary>
internal interface ILegacyEditSource
{
    EditSessionRecord Session { get; }
    EditFileVersion Working { get; }
    ArchiveOriginSnapshot Origin { get; }
    string RootPath { get; }
    string RootIdentity { get; }
    string SessionIdentity { get; }
    string FilesIdentity { get; }
    string RecordIdentity { get; }
    string RecordSha256 { get; }

    /// <summary>Checks again that every held name and byte is what admission read.</summary>
    void Review(CancellationToken ct);

    /// <summary>Copies the working bytes that admission hashed.</summary>
    void CopyTo(Stream destination, CancellationToken ct);
}

/// <summary>File operations that publish edit copies from held handles (the platform's own storage owner).</summary>
internal interface IEditCopyPublisher
{
    /// <summary>Holds the source clear of encryption for as long as the result is held; null when nothing needs holding.</summary>
    IDisposable? HoldClearEditInput(SafeFileHandle source, string refusal);

    /// <summary>Seals the written snapshot in the edit directory; null when the platform seals nothing.</summary>
    ISealedEditSnapshot? SealSnapshot(EditDirectoryLease directory, string leaf, FileStream writer, CancellationToken ct);

    /// <summary>Publishes the captured bytes at the destination; returns the published file's identity.</summary>
    string PublishEditCopy(SafeFileHandle capture, string sha256, long length, string destination, Action checkpoint, bool replaceExisting);
}

/// <summary>A snapshot sealed against change, retired once its observation is confirmed.</summary>
internal interface ISealedEditSnapshot : IDisposable
{
    FileStream Payload { get; }

    void Retire(ArchiveFileObservation expected, CancellationToken ct);
}

/// <summary>An edit upload a job carries, which checks that the request is the one it was made for.</summary>
internal interface IRetainedEditUpload
{
    void RequireRequest(Jobs.JobRequest request);
}

/// <summary>A private stage a saved copy is rebuilt into, which takes the edit's metadata.</summary>
internal interface IEditSaveCopyStage : IArchiveRetainedStage
{
    ArchiveFileObservation ApplyEditMetadata(ArchiveFileObservation copied, ArchiveFileObservation source, CancellationToken ct);
}

/// <summary>A receipt artifact that can be flushed with its namespace.</summary>
internal interface IEditSaveCopyReceiptStage
{
    void FlushReceipt(ArchiveFileObservation expected, CancellationToken ct);
}

/// <summary>A prepared saved copy published under a reviewed public name, once.</summary>
internal interface IEditSaveCopyPublicationStage
{
    EditSaveCopyNameReview ReviewSaveCopy(ArchiveFileObservation prepared, string targetLeaf, CancellationToken ct);

    void ClaimSaveCopy(EditSaveCopyNameReview review, CancellationToken ct);

    ArchiveFileObservation ReviewSavedCopy(EditSaveCopyNameReview review, CancellationToken ct);
}

/// <summary>A published saved copy observed again.</summary>
internal interface IEditSaveCopyInspection
{
    ArchiveFileObservation InspectSavedCopy(CancellationToken ct);
}

/*
 * Writes an encoded saved-copy record into a freshly created native stage and returns a receipt
 * that owns that stage. The new object is checked to be fresh and distinct from the output and
 * source. It is then written, sealed, matched against the reservation, length and SHA-256,
 * flushed, read back in full and reviewed. Writes are stopped on every exit, and the stage is
 * disposed unless the receipt is returned.
 */
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Core.Edit;

internal sealed class EditSaveCopyReceipt : IDisposable
{
    private readonly IArchiveRetainedStage file;

    public EditSaveCopyReceipt(IArchiveRetainedStage file,
                               ArchiveFileObservation observation,
                               EditSaveCopyRecord record)
    {
        this.file = file;
        Observation = observation;
        Record = record;
    }
    internal ArchiveFileObservation Observation { get; }
    internal EditSaveCopyRecord Record { get; }
    internal void Review(CancellationToken ct)
        => file.Review(Observation, ct);
    internal static EditSaveCopyReceipt Write(
        EditSaveCopyRecord record,
        ArchiveArtifactReservation reservation,
        Func<ArchiveArtifactReservation, IArchiveRetainedStage> create,
        string outputIdentity,
        CancellationToken ct)
    {
        var encoded = record.Encode();
        IArchiveRetainedStage receipt = null;
        var published = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            receipt = create(reservation);
            // Stages lacking IEditSaveCopyReceiptStage cannot flush the receipt, so they are
            // rejected before any write.
            if (receipt is not IEditSaveCopyReceiptStage support)
                throw new IOException(
                    "The saved-copy receipt needs native flush/namespace support.");
            // The created object must report its own identity and differ from both the output and
            // source objects.
            if (receipt.ReviewCreation(reservation, ct) !=
                    receipt.ObjectIdentity ||
                receipt.ObjectIdentity == outputIdentity ||
                receipt.ObjectIdentity == record.SourceIdentity)
                throw new IOException(
                    "The saved-copy receipt needs a distinct fresh native object.");
            var write = receipt.BeginEvidence(reservation, ct);
            write.Write(encoded);
            ct.ThrowIfCancellationRequested();
            var observation = receipt.SealEvidence(ct);
            // The sealed result must match the requested parent and leaf, this object, the encoded
            // length and the uppercase hex SHA-256 that Convert.ToHexString produces.
            if (observation.ParentIdentity != reservation.ParentIdentity ||
                observation.LeafName != reservation.LeafName ||
                observation.Version.Identity != receipt.ObjectIdentity ||
                observation.Version.Length != encoded.Length ||
                observation.Version.Sha256 != Convert.ToHexString(
                    SHA256.HashData(encoded)))
                throw new IOException(
                    "The native saved-copy receipt changed.");
            support.FlushReceipt(observation, ct);
            using (var read = receipt.OpenReadView(observation, ct))
            {
                var actual = new byte[encoded.Length];
                read.ReadExactly(actual);
                ct.ThrowIfCancellationRequested();
                // Readback must match byte for byte, end exactly at the encoded length (ReadByte
                // returns -1) and decode to an equal record.
                if (!actual.AsSpan().SequenceEqual(encoded) ||
                    read.ReadByte() != -1 ||
                    EditSaveCopyRecord.Decode(actual) != record)
                    throw new IOException(
                        "The saved-copy receipt failed complete readback.");
            }
            receipt.Review(observation, ct);
            // Set only after every check passes, so the finally block leaves the stage open for
            // the returned receipt.
            published = true;
            return new EditSaveCopyReceipt(receipt, observation, record);
        }
        finally
        {
            if (receipt != null)
            {
                try { receipt.StopWrites(); }
                finally
                {
                    if (!published)
                        receipt.Dispose();
                }
            }
        }
    }
    public void Dispose() => file.Dispose();
}

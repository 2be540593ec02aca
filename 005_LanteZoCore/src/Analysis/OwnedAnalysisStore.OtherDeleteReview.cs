/*
 * Builds a delete review for one saved analysis entry while holding the store gate, in two worker
 * passes with an inspection step between them. The first pass selects the catalog entry and
 * records the metadata identity. When a payload exists, it also opens the payload for reading and
 * records its identity. The payload is then inspected outside the worker: opaque mode only hashes
 * and measures raw bytes, and the other mode inspects the container format and checks it against
 * the entry. The second pass reselects the entry and reopens both files, and it rejects the review
 * if anything recorded earlier no longer matches.
 */
using LanteZo.Core.Threading;
using System.Text.Json;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    public async Task<OwnedAnalysisDeleteReview> CreateReviewAsync(string inventoryId, bool opaque, CancellationToken cancellation)
    {
        // Once acquired, the gate stays held across both passes and is released in the outer
        // finally on success, failure or cancellation.
        await Gate.WaitAsync(cancellation);
        try
        {
            var data=await ReadCurrentAsync(cancellation);
            // Kept outside the worker lambda so an open scratch read can still be released in the
            // finally if inspection throws; raw and inspection hold whichever result the chosen
            // mode produces.
            AnalysisPrivateInventoryStore.DatasetRead? input=null;
            (long bytes,string sha256)? raw=null;
            AnalysisInventoryFormat.ContainerInspection? inspection=null;
            try
            {
                var basis=await AnalysisIo.Run(_io,_device,_=>
                {
                    // Opaque mode needs rolling data, and the next check also requires the entry
                    // to carry the generated rolling name for this id.
                    if(opaque&&!data.Rolling)throw new InvalidOperationException("Opaque removal is limited to an isolated history owner.");
                    var selected=Select(data,inventoryId,_);
                    if(opaque&&selected.Entry.Name!=RollingName(inventoryId))
                        throw new InvalidDataException("Opaque removal is limited to generated history names.");
                    using var area=data.Store.BorrowDirectory();
                    var metadata=ReadMetadataIdentity(area,selected.MetadataName);
                    string? payload=null;
                    if(selected.PayloadPresent)
                    {
                        input=AnalysisPrivateInventoryStore.BeginDatasetRead(data.Store.BorrowDirectory(),selected.Entry.Name,_);
                        // Opaque mode skips this size check; its measured byte count becomes the
                        // expected size in the second pass.
                        if(!opaque&&input.Stream.Length!=selected.Entry.Bytes)throw new InvalidDataException("The saved analysis size changed. Review it again.");
                        payload=input.Identity;
                    }
                    return(selected,metadata,payload);
                },cancellation).ConfigureAwait(false);
                if(input!=null)
                {
                    if(opaque)
                    {
                        raw=await InspectOpaqueBytesAsync(input.Stream,input.Verify,cancellation).ConfigureAwait(false);
                    }
                    else
                    {
                        inspection=await AnalysisInventoryFormat.InspectContainerAsync(input,_io,_device,cancellation).ConfigureAwait(false);
                        ValidateContainer(basis.selected.Entry,inspection);
                    }
                    // Clearing input after the release keeps the finally from releasing it a
                    // second time.
                    await AnalysisIo.ReleaseScratchAsync(_io,_device,input).ConfigureAwait(false);input=null;
                }
                await AnalysisIo.Run(_io,_device,_=>{
                    var current=Select(data,inventoryId,_);
                    // Reselecting in a fresh pass catches catalog changes made while inspection
                    // ran outside the worker.
                    if(current!=basis.selected)throw new InvalidDataException("The selected catalog entry changed. Review it again.");
                    using var area=data.Store.BorrowDirectory();
                    var metadataFile=area.OpenMaintenance(current.MetadataName);
                    using var file=new AnalysisWorkerClose(metadataFile);
                    var observed=MetadataIdentity(metadataFile);
                    if(observed.Item1!=basis.metadata.Item1||observed.Item2!=basis.metadata.Item2)
                        throw new InvalidDataException("The selected metadata object changed. Review it again.");
                    if(current.PayloadPresent)
                    {
                        var savedFile=area.OpenMaintenance(current.Entry.Name);
                        using var payloadFile=new AnalysisWorkerClose(savedFile);
                        if(savedFile.Identity!=basis.payload)throw new InvalidDataException("The selected saved file changed. Review it again.");
                        // The expected length is the catalog byte count, or the measured raw count
                        // in opaque mode: an opaque entry listed at 100 bytes whose file holds 120
                        // passes the first pass, so raw.bytes is 120 and 120 is expected here.
                        if(savedFile.Stream.Length!=(raw==null?current.Entry.Bytes:raw.Value.bytes))throw new InvalidDataException("The selected saved file changed. Review it again.");
                    }
                    return true;
                },cancellation).ConfigureAwait(false);
                // With no pending operation the id is Guid.Empty, and the digest is null when no
                // payload was read.
                return new(this,basis.selected.Catalog,basis.selected.Entry,basis.selected.Pending?.OperationId??Guid.Empty,basis.selected.PayloadPresent,
                    basis.metadata.Item1,basis.metadata.Item2,basis.payload,raw?.sha256??inspection?.Sha256,inspection,raw?.bytes??null);
            }
            finally
            {
                // Input is still set here only when an exception or cancellation came between
                // opening the read and its release.
                if(input!=null)await AnalysisIo.ReleaseScratchAsync(_io,_device,input).ConfigureAwait(false);
            }
        }
        finally{Gate.Release();}
    }
}

/*
 * Exports captured analyses, imports and saves inventories, reads the saved catalog, and resolves
 * or previews a live panel target. Export and inventory methods share one sequence: under _gate
 * they refuse once the object is closing or once a session or earlier operation has claimed it,
 * then enter an _imports lease, set _importStarted, and do their I/O outside the lock while
 * holding the lease. Profile work uses _privatePaths[0] and _protection[0], scratch uses index 1,
 * and history loads read index 2. The scratch handle can be handed out only once, because it is
 * taken from _scratch with an atomic exchange.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Analysis;
namespace LanteZo.App.Services;
internal sealed partial class
AnalysisIndexedAcquisition : IAsyncDisposable{
        /// <summary>
        /// Returns the name unchanged once the inventory store's own validation accepts it, so the
        /// caller gets the same string it passed.
        /// </summary>
        private static string InventoryName(string name){AnalysisPrivateInventoryStore.ValidateName(name);return name;}
        /// <summary>
        /// Each export entry point only chooses which captured object writes itself; the shared
        /// checks, lease and destination setup all happen in ExportCoreAsync.
        /// </summary>
        internal Task<AnalysisExportReceipt> ExportReportAsync(AnalysisCapturedReport report,string folder,string name,bool redactPaths,CancellationToken cancellation)=>ExportCoreAsync(folder,name,(factory,devices)=>report.ExportNewAsync(name,devices,factory,redactPaths,cancellation),cancellation);
        internal Task<AnalysisExportReceipt> ExportChartAsync(AnalysisCapturedChart chart,string folder,string name,bool redactPaths,CancellationToken cancellation)=>ExportCoreAsync(folder,name,(factory,devices)=>chart.ExportNewAsync(name,devices,factory,redactPaths,cancellation),cancellation);
        /// <summary>
        /// Comparison bundles always export with redactPaths false, whatever the caller wants.
        /// </summary>
        internal Task<AnalysisExportReceipt> ExportComparisonAsync(AnalysisCapturedComparisonBundle bundle,string folder,string name,CancellationToken cancellation)=>ExportCoreAsync(folder,name,
            (factory,devices)=>bundle.ExportNewAsync(name,devices,factory,redactPaths:false,cancellation),cancellation);
        internal Task<AnalysisExportReceipt> ExportComparisonReportAsync(AnalysisCapturedComparisonReport report,string folder,string name,bool redactPaths,CancellationToken cancellation)=>ExportCoreAsync(folder,name,
            (factory,devices)=>report.ExportNewAsync(name,devices,factory,redactPaths,cancellation),cancellation);
        /// <summary>
        /// Overload for the indexed comparison report; the body matches the non-indexed overload
        /// above.
        /// </summary>
        internal Task<AnalysisExportReceipt> ExportComparisonReportAsync(AnalysisCapturedIndexedComparisonReport report,string folder,string name,bool redactPaths,CancellationToken cancellation)=>ExportCoreAsync(folder,name,
            (factory,devices)=>report.ExportNewAsync(name,devices,factory,redactPaths,cancellation),cancellation);
        /// <summary>
        /// Folder and name are validated before _gate is taken, so bad input fails without claiming
        /// the single operation slot on this preparation.
        /// </summary>
        private async Task<AnalysisExportReceipt> ExportCoreAsync(string folder,string name,Func<Func<AnalysisExportDestination>,AnalysisIoDevices,Task<AnalysisExportReceipt>> export,CancellationToken cancellation)
        {AnalysisExportDestination.ValidateFolder(folder);AnalysisExportDestination.ValidateName(name);IDisposable lease;
            lock(_gate)
            {ObjectDisposedException.ThrowIf(_close!=null,this);
                // A preparation that has started a live session, or already run any export or
                // inventory operation, refuses a second one.
                if(_session!=null||_importStarted)throw new InvalidOperationException("This preparation already owns an acquisition or inventory operation.");
                lease=_imports.Enter();_importStarted=true;
            }
            using(lease)
            {var protectedIds=await _services.AnalysisProtection.CaptureDirectoryIdentitiesAsync(cancellation).ConfigureAwait(false);
                // Devices pair the destination folder's device key with the private scratch device
                // from _privatePaths[1].
                var devices=new AnalysisIoDevices(PathUtil.GetDeviceKey(folder),PathUtil.GetDeviceKey(_privatePaths[1]));
                // The protected directory identities are captured first and passed to
                // OpenExportDestination, which returns the destination factory the export callback
                // opens.
                return await export(OpenExportDestination(folder,protectedIds,cancellation),devices).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Static and outside _gate: reading a chosen comparison file needs no preparation state,
        /// only the shared I/O scheduler.
        /// </summary>
        internal static Task<AnalysisSavedComparison> ReadExternalComparisonAsync(AppServices services,string path,CancellationToken cancellation)
        {
            // comparison:true selects the comparison rules for the chosen path;
            // LoadExternalInventoryAsync passes false for the inventory rules.
            AnalysisInventoryInput.ValidateChosenPath(path,comparison:true);
            // The opener is a deferred callback, so the file is opened by ReadExternalAsync under
            // its own scheduling, with the Windows or Unix opener picked at run time.
            return AnalysisComparisonFormat.ReadExternalAsync(services.Io,PathUtil.GetDeviceKey(path),()=>OperatingSystem.IsWindows()
                ?WindowsAnalysisPrivateDirectory.OpenChosenComparison(path)
                :UnixAnalysisPrivateDirectory.OpenChosenComparison(path),
                cancellation);
        }
        internal async Task<AnalysisIndexedInventory> LoadExternalInventoryAsync(string path,CancellationToken cancellation)
        {AnalysisInventoryInput.ValidateChosenPath(path,false);IDisposable lease;
            lock(_gate)
            {ObjectDisposedException.ThrowIf(_close!=null,this);
                if(_session!=null||_importStarted)
                    throw new InvalidOperationException("This preparation already owns an acquisition or inventory operation.");
                lease=_imports.Enter();_importStarted=true;
            }
            // Import needs indexed storage, no memory-only preparation notice, a non-empty profile
            // id and a Profile; otherwise it throws NotSupportedException after the slot is
            // already claimed.
            using(lease)
            {if(!_indexedStorage||MemoryPreparationNotice!=null||_profile==Guid.Empty||Profile==null)
                    throw new NotSupportedException("Secure private scratch and profile capacity are required to import an inventory.");
                // Here the scratch device comes first and the profile device second, the reverse
                // of the export ordering's second slot.
                var devices=new AnalysisIoDevices(PathUtil.GetDeviceKey(_privatePaths[1]),PathUtil.GetDeviceKey(_privatePaths[0]));
                return await AnalysisIndexedInventory.LoadExternalAsync(_services.Io,devices,PathUtil.GetDeviceKey(path),
                    ()=>{CheckPreparation(0,cancellation);CheckPreparation(1,cancellation);
                        // Interlocked.Exchange moves _scratch out exactly once; a later call finds
                        // null and throws IOException, so only one inventory can own the scratch
                        // directory.
                        return Share(1,Interlocked.Exchange(ref _scratch,null)??throw new IOException("Private scratch ownership has already transferred."));},
                    OpenProfileQuota,
                    ()=>OperatingSystem.IsWindows()?WindowsAnalysisPrivateDirectory.OpenChosenInventory(path)
                        :UnixAnalysisPrivateDirectory.OpenChosenInventory(path),
                    cancellation).ConfigureAwait(false);
            }
        }
        internal async Task<AnalysisCatalogSnapshot> ReadCatalogAsync(CancellationToken cancellation=default)
        {IDisposable lease;
            lock(_gate)
            {ObjectDisposedException.ThrowIf(_close!=null,this);
                if(_session!=null||_importStarted)
                    throw new InvalidOperationException("This preparation already owns an acquisition or inventory operation.");
                lease=_imports.Enter();_importStarted=true;
            }
            // Catalog reads need profile storage but not indexed scratch, unlike the load paths.
            using(lease)
            {if(MemoryPreparationNotice!=null||_profile==Guid.Empty||Profile==null)
                    throw new NotSupportedException("Secure private profile storage is required to read saved analyses.");
                return await AnalysisIo.Run(_services.Io,PathUtil.GetDeviceKey(_privatePaths[0]),token=>
                {CheckPreparation(0,token);
                    // The shared profile handle must belong to the same private root recorded in
                    // _protection[0]; if that check or the lookup throws, the handle is disposed
                    // on the worker before rethrowing.
                    var directory=OpenShared(0);
                    try{RequireSamePrivateRoot(directory,_protection[0]??throw new IOException("The prepared private profile is unavailable."));}catch{DisposePreparedOnWorker(directory);throw;}
                    // result sits outside the try so that, if disposing the store throws after
                    // Read has already succeeded, the catch can still dispose the snapshot instead
                    // of leaking it.
                    AnalysisCatalogSnapshot? result=null;
                    try{using var store=new AnalysisPrivateInventoryStore(directory);
                        result=new AnalysisSavedCatalog(store).Read(token);
                        return result;
                    }
                    catch{result?.Dispose();throw;}
                },cancellation).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Saves the leased dataset as a named entry in the profile store under a fresh Guid.
        /// </summary>
        internal async Task<AnalysisInventoryReceipt> SaveInventoryAsync(AnalysisDatasetLease source,string name,AnalysisSavedView view,CancellationToken cancellation=default)
        {IDisposable lease;
            lock(_gate)
            {ObjectDisposedException.ThrowIf(_close!=null,this);
                if(_session!=null||_importStarted)
                    throw new InvalidOperationException("This preparation already owns an acquisition or inventory operation.");
                lease=_imports.Enter();_importStarted=true;
            }
            // The admission refusal is checked after the slot is claimed, so a refused save still
            // consumes this preparation's single operation.
            using(lease)
            {var refusal=AnalysisAdmission.Refusal();if(refusal!=null)throw new InvalidOperationException(refusal);
                // ASSUMPTION: Saved inventories remain indexed in the profile store; an
                // in-memory snapshot is never invoked to fabricate a durable artefact.
                if(MemoryPreparationNotice!=null||_profile==Guid.Empty||Profile==null)
                    throw new NotSupportedException("Secure private profile storage is required to save a named inventory.");
                // The directory callback opens the profile path freshly and returns it only after
                // it passes the same-root check against _protection[0].
                return await source.SaveNamedAsync(name,Guid.NewGuid(),view,PathUtil.GetDeviceKey(_privatePaths[0]),
                    ()=>{CheckPreparation(0,cancellation);var directory=OpenDirectory(_privatePaths[0]);
                        try{RequireSamePrivateRoot(directory,_protection[0]??throw new IOException("The prepared private profile is unavailable."));return directory;}
                        catch{DisposePreparedOnWorker(directory);throw;}},cancellation).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Ordinary loads read from the profile path; history loads take the name from the reviewed
        /// entry and read from the history path.
        /// </summary>
        internal Task<AnalysisIndexedInventory> LoadInventoryAsync(string name,AnalysisSavedEntry? reviewedEntry=null,
            CancellationToken cancellation=default)=>LoadInventoryCoreAsync(name,reviewedEntry,history:false,cancellation);
        internal Task<AnalysisIndexedInventory> LoadHistoryInventoryAsync(
            AnalysisSavedEntry reviewedEntry,CancellationToken cancellation)=>LoadInventoryCoreAsync(reviewedEntry.Name,
                reviewedEntry,history:true,cancellation);
        private async Task<AnalysisIndexedInventory> LoadInventoryCoreAsync(string name,AnalysisSavedEntry? reviewedEntry,bool history,
            CancellationToken cancellation)
        {IDisposable lease;
            lock(_gate)
            {ObjectDisposedException.ThrowIf(_close!=null,this);
                if(_session!=null||_importStarted)
                    throw new InvalidOperationException("This indexed preparation already owns an acquisition or inventory load.");
                lease=_imports.Enter();_importStarted=true;
            }
            using(lease)
            {var refusal=AnalysisAdmission.Refusal();if(refusal!=null)throw new InvalidOperationException(refusal);
                // Both scratch and profile capacity are required, because loading needs the
                // scratch handle and the profile quota.
                if(!_indexedStorage||MemoryPreparationNotice!=null||_profile==Guid.Empty||Profile==null)
                    throw new NotSupportedException("Secure private scratch and profile capacity storage are required to open an indexed inventory.");
                // input picks the path, protection entry and preparation check for the inventory
                // source: history true uses index 2, false uses index 0, while devices always pair
                // scratch with profile.
                int input=history?2:0;var devices=new AnalysisIoDevices(PathUtil.GetDeviceKey(_privatePaths[1]),PathUtil.GetDeviceKey(_privatePaths[0]));
                return await AnalysisIndexedInventory.LoadPrivateAsync(_services.Io,devices,PathUtil.GetDeviceKey(_privatePaths[input]),name,
                    ()=>{CheckPreparation(0,cancellation);CheckPreparation(1,cancellation);
                        // Same one-time scratch transfer as the external import; whichever load
                        // runs first takes _scratch.
                        return Share(1,Interlocked.Exchange(ref _scratch,null)??throw new IOException("Private scratch ownership has already transferred."));},
                    OpenProfileQuota,()=>{CheckPreparation(input,cancellation);var directory=OpenShared(input);
                        try{RequireSamePrivateRoot(directory,_protection[input]??throw new IOException("The prepared private inventory boundary is unavailable."));return directory;}
                        catch{DisposePreparedOnWorker(directory);throw;}},reviewedEntry,cancellation).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Resolves a panel selection to an ItemRef, rereading the live file binding instead of
        /// trusting the captured metadata.
        /// </summary>
        internal async Task<ItemRef> ReadPanelTargetAsync(SessionIdentity expected,ulong path,CancellationToken cancellation,bool selectFolder=false)
        {var refusal=AnalysisAdmission.Refusal();if(refusal!=null)throw new InvalidOperationException(refusal);
            var branch=await CaptureRuntimeBranchAsync(expected,path,cancellation,includeFile:true,selectFolder).ConfigureAwait(false);
            // A selection whose observed identity the session marks as private analysis is refused
            // as a changed source, so the panel never targets the analysis's own files.
            if(branch.Session.IsPrivateAnalysisIdentity(branch.Selection.SelectedFile?.ObservedIdentity))
                throw new AnalysisSourceChangedException();
            var target=await VerifyPanelTargetAsync(_services.Io,branch.Location,branch.Selection,cancellation).ConfigureAwait(false);
            // If closing began during the awaits, ObjectDisposedException replaces the result that
            // was already read.
            lock(_gate)ObjectDisposedException.ThrowIf(_close!=null,this);
            return target;
        }
        /// <summary>
        /// Returns null instead of throwing whenever a panel target cannot be offered.
        /// </summary>
        internal async Task<PanelTarget?> CapturePanelTargetAsync(SessionIdentity revision,IReadOnlyList<RootBinding> roots,
            AnalysisPathMetadata path,Func<ulong,CancellationToken,Task<AnalysisPathMetadata>> read,CancellationToken cancellation)
        {string[] locations;
            // Null is returned when the object is closing, no runtime locations exist, no session
            // exists, the session recorded source close failures, it does not own this revision,
            // or the path is a private analysis identity.
            lock(_gate)
            {if(_close!=null||_runtimeLocations.Length==0||_session is not{}session||session.SourceCloseFailures!=0
                    ||!session.OwnsObservation(revision)||session.IsPrivateAnalysisIdentity(path.ObservedIdentity))
                    return null;
                // The locations array is captured under the lock so the index computed later uses
                // the same snapshot.
                locations=_runtimeLocations;
            }
            try
            {var selection=await GetBranchSelectionAsync(path,true,false,roots,read,cancellation).ConfigureAwait(false);
                // RuntimeRootIndex maps the selection's root to a slot within the captured array's
                // length.
                return new(_services.Io,locations[RuntimeRootIndex(selection.Root,locations.Length)],selection);
            }
            catch(Exception error)when(UnavailablePanelTarget(error))
            {return null;}
        }
        /// <summary>
        /// I/O, access and unsupported errors mean the target is unavailable, but any error
        /// carrying an unconfirmed close is rethrown so it is not hidden as a null result.
        /// </summary>
        private static bool UnavailablePanelTarget(Exception error)=>!AnalysisCloseUnconfirmedException.IsPresent(error)
            &&error is IOException or UnauthorizedAccessException or NotSupportedException;
        private static async Task<ItemRef> VerifyPanelTargetAsync(DeviceIoScheduler io,string location,BranchSelection selection,
            CancellationToken cancellation)
        // ASSUMPTION: A retained branch handle is stable but is not product authority.
        // The singular live file binding is reread through that object immediately before use.
        {var branch=await OpenRuntimeBranchAsync(io,location,selection,cancellation).ConfigureAwait(false);
            // The branch is always released in the finally, even when the read throws.
            ItemRef target;
            try
            {target=await AnalysisIo.Run(io,branch.IoDeviceKey,
                    token=>ReadTarget(branch,selection.SelectedFile!,token),cancellation)
                    .ConfigureAwait(false);
            }
            finally{await AnalysisIo.ReleaseAsync(io,branch).ConfigureAwait(false);}
            // Cancellation is checked after release, so a caller that cancelled during release
            // does not receive a target.
            cancellation.ThrowIfCancellationRequested();
            return target;
        }
        private static ItemRef ReadTarget(IAnalysisBackend branch,AnalysisPathMetadata selected,CancellationToken cancellation)
        {// ASSUMPTION: An ordinary containing path is honoured only when qualified creation gives
            // an authoritative native object.
            branch.ValidateReadScope(branch.RootEntry);var containingPath=RuntimeReopenLocator(branch);
            // The containing path is refused for ambiguous Unix names before any platform-specific
            // checks.
            PathUtil.RefuseAmbiguousUnixName(containingPath);
            if(OperatingSystem.IsWindows())
            {var root=Path.GetPathRoot(containingPath)!;string path=containingPath;
                // On Windows every segment after the root must pass ValidateNewName; for
                // C:\Data\Reports the segments Data and Reports are tested, and a single rejected
                // segment refuses the whole path.
                if(path[root.Length..].Split(Path.DirectorySeparatorChar,StringSplitOptions.RemoveEmptyEntries).Any(name
                    =>PathUtil.ValidateNewName(name)!=null))
                    throw new NotSupportedException("The containing folder has no ordinary Windows path.");
            }
            // With no selected file, the containing folder itself becomes the target.
            if(selected is null)return ItemRef.ForFileSystemPath(containingPath,EntryKind.Folder);
            PathUtil.RefuseAmbiguousUnixName(selected.Name);
            // The name must be valid and its stored raw bytes must equal a re-encoding of Name in
            // the recorded encoding; otherwise the name did not round-trip losslessly and cannot
            // be used as a filesystem path.
            if(PathUtil.ValidateNewName(selected.Name)!=null
                ||!selected.RawName.AsSpan().SequenceEqual(AnalysisRawNames.Encode(selected.NameEncoding,selected.Name)))
                throw new NotSupportedException("The selected file has no lossless filesystem name.");
            cancellation.ThrowIfCancellationRequested();
            // Only the Windows and Unix backends can reread a child by name; any other backend is
            // unsupported.
            AnalysisEntry? current=branch switch
            {WindowsAnalysisBackend windows=>windows.ReadPanelChild(selected.Name),
                UnixAnalysisBackend unix=>unix.ReadPanelChild(selected.Name),
                _=>throw new NotSupportedException("This source has no qualified live file binding.")
            };
            var times=selected.Times;
            // The live child must still match the captured one: verified metadata, not cloud (a
            // null Cloud counts as local), the same kind, directory or file only, the same
            // identity, and the same creation time and precision.
            if(current is null||current.MetadataState!=MeasurementState.Verified||current.Cloud is true
                ||current.Kind!=selected.Kind
                ||current.Kind is not(AnalysisKind.Directory or AnalysisKind.File)
                ||current.Identity!=selected.ObservedIdentity||current.CreatedUtc!=times.CreatedUtc
                ||current.CreatedPrecisionTicks!=times.CreatedPrecisionTicks)
                throw new AnalysisSourceChangedException();
            // Read scope is checked again after the child read, so a scope change during that read
            // is still caught.
            branch.ValidateReadScope(branch.RootEntry);
            // Folders carry length -1; a missing modified time becomes 0 ticks.
            if(current.Kind==AnalysisKind.Directory)
                return new(Location.FileSystem(containingPath),selected.Name,EntryKind.Folder,-1,current.ModifiedUtc?.UtcTicks??0);
            // A logical length that fits in long is kept, for example 4096 stays 4096, while 2^63
            // or an unknown length becomes -1.
            long logicalLength=current.LogicalLength.Value is{} source&&source<=(UInt128)long.MaxValue?(long)source:-1;
            return new(Location.FileSystem(containingPath),selected.Name,EntryKind.File,logicalLength,
                current.ModifiedUtc?.UtcTicks??0);
        }
        /// <summary>
        /// Reads and formats a short preview of a primary file, using only a plain _imports lease
        /// and never the single-operation flag.
        /// </summary>
        internal async Task<AnalysisPrimaryPreview> PreviewPrimaryAsync(
            SessionIdentity identity,ulong path,CancellationToken cancellation)
        {AnalysisSession? session;string location;AnalysisPrimaryReadItem item;IReadOnlySet<string> protectedIds;IDisposable lease;string[] locations;
            lock(_gate)
            {if(!CanReviewContentReads)
                    throw new NotSupportedException("Preview requires a finished live analysis on local NTFS.");
                session=_session;
                // Locations are cloned under the lock so later changes to _runtimeLocations cannot
                // shift the array this preview uses.
                locations=(string[])_runtimeLocations.Clone();lease=_imports.Enter();
            }
            using(lease)
            {try
                {var target=await PreparePrimaryReadTargetAsync(session,identity,path,cancellation).ConfigureAwait(false);
                    item=target;location=PrimaryRuntimeLocation(item.Root,locations);
                    // ASSUMPTION: Freeze the current policy set, then reconfirm the exact one-shot row
                    // immediately before reopen so relocation cannot be stripped of its protection.
                    protectedIds=await _services.AnalysisProtection.CaptureDirectoryIdentitiesAsync(cancellation).ConfigureAwait(false);
                    // The runtime is rechecked under _gate before the worker starts, again on the
                    // worker just before bytes are read, and once more after the run returns.
                    lock(_gate)RequirePrimaryReadRuntime(session!);
                    var preview=await AnalysisIo.Run(_services.Io,PathUtil.GetDeviceKey(location),token=>
                    {var source=OpenPrimarySource(location,item.Root);
                        // The using scope closes the wrapper around source when the worker
                        // delegate exits, whether it returns or throws.
                        using var workerClose=new AnalysisWorkerClose(source);
                        // ASSUMPTION: A live private/scratch LanteZo location, a system-managed ordinary
                        // path, and any indexed protected ancestor form one absolute blocker.
                        bool protectedLocation=AnalysisProtectedObjects.IsSystemManagedLocation(item.Root.Kind==AnalysisKind.Directory
                            ?Path.Combine(location,item.RelativePath):location)
                            ||HasProtectedAncestor(location,protectedIds,token)
                            ||item.Target.RootDirectory is{}&&protectedIds.Contains(item.Target.RootDirectory.Identity)
                            ||item.Target.Parents.Any(parent=>protectedIds.Contains(parent.Identity));
                        // The location counts as protected if it is system-managed (for directory
                        // roots the combined location and relative path is tested), has a
                        // protected ancestor, or its root directory or any parent identity appears
                        // in the captured set.
                        if(protectedLocation)
                            throw new NotSupportedException("The selected file is within a protected LanteZo or system location.");
                        lock(_gate)RequirePrimaryReadRuntime(session!);
                        var bytes=source.ReadPrimaryPreview(item.Target,token);
                        // The raw preview bytes are zeroed after formatting even when
                        // FormatPreview throws.
                        try{return FormatPreview(item,bytes);}
                        finally{CryptographicOperations.ZeroMemory(bytes);}
                    },cancellation).ConfigureAwait(false);
                    cancellation.ThrowIfCancellationRequested();
                    lock(_gate)RequirePrimaryReadRuntime(session!);
                    // Errors carrying an unconfirmed close are recorded on _imports before being
                    // rethrown; other errors pass through without being recorded.
                    return preview;
                }
                catch(Exception error)when(AnalysisCloseUnconfirmedException.IsPresent(error))
                {_imports.RecordUnconfirmedClose(error);throw;}
            }
        }
    }

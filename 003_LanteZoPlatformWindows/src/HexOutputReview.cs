/*
 * Guards a single Save As or patch export from a hex view. Prepare resolves the destination,
 * refuses a name that exists, and records the source's origin in the overlay before freezing it.
 * The constructor then picks a random temporary name beside the destination and decides whether
 * EFS consent is needed. The expected order is Prepare, then ApproveEfsExport when NeedsEfsConsent
 * is set, then one Begin, then PublishBound and CopyDownloadMark, which work only on the EFS path
 * because only that path holds the folder. Dispose releases the folder and calls FinishSave(false)
 * on the overlay.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using LanteZo.Core.Content;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.State;
using LanteZo.Platform.Windows.Archives;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

// Freezes a save or patch-export request behind origin and destination checks.
internal sealed class HexOutputReview : IDisposable
{
    internal ProtectedHexFile Source { get; }
    internal HexPatchOverlay Overlay { get; }
    internal System.Collections.Generic.IReadOnlyList<HexPatchRange> Ranges { get; }
    internal string Destination { get; }
    internal string Temporary { get; }
    internal bool NeedsEfsConsent { get; }
    internal DestinationPathReview? ReviewedDestination { get; }
    /// <summary>
    /// _origin is the snapshot that later protection checks compare against; _folder is held only
    /// for EFS-derived output.
    /// </summary>
    private readonly HexContentContributor _origin; private readonly LocalIconFileLease? _folder;
    private readonly string _destinationLeaf, _temporaryLeaf, _operation;
    /// <summary>
    /// _attempted makes each review single-use, and _approved records consent on the EFS path.
    /// </summary>
    private readonly HexOutputKind _kind; private bool _approved, _attempted, _disposed;
    /// <summary>
    /// If building the review fails after the overlay was frozen, FinishSave(false) is called on it
    /// before the error propagates.
    /// </summary>
    internal static HexOutputReview Prepare(ProtectedHexFile source, HexPatchOverlay overlay, string destination, HexOutputKind kind)
    { string full = System.IO.Path.GetFullPath(destination), operation = kind == HexOutputKind.Archive ? "Save As" : "Patch export"; if (File.Exists(full) || Directory.Exists(full)) throw DestinationExists(operation); HexContentContributor origin = source.CaptureHexOrigin(); overlay.IncludeContributor(origin); HexSaveSnapshot frozen = overlay.FreezeForPersistence(); try { return new(source, overlay, full, origin, frozen, kind, operation); } catch { overlay.FinishSave(false); throw; } }
    /// <summary>
    /// The temporary leaf is a prefix, 32 hex digits and ".tmp", placed in the destination's own
    /// folder; a destination with no parent folder, such as a root, is refused.
    /// </summary>
    private HexOutputReview(ProtectedHexFile source, HexPatchOverlay overlay, string destination, HexContentContributor origin, HexSaveSnapshot snapshot, HexOutputKind kind, string operation)
    { Source = source; Overlay = overlay; _origin = origin; _kind = kind; _operation = operation; Ranges = snapshot.Ranges; Destination = destination; _destinationLeaf = System.IO.Path.GetFileName(destination); string directory = System.IO.Path.GetDirectoryName(destination) ?? throw new IOException("Choose a destination inside a folder."); string work = kind == HexOutputKind.Archive ? ".lantezo-hex-" : ".lantezo-patch-"; _temporaryLeaf = work + Guid.NewGuid().ToString("N") + ".tmp"; Temporary = System.IO.Path.Join(directory, _temporaryLeaf);
        // An archive save may have no modified ranges, but a patch with none would have nothing to
        // write.
        if (kind == HexOutputKind.Patch && Ranges.Count == 0) throw new IOException("There are no modified bytes to export.");
        // An empty contributor list, or any contributor with unknown protection or no identity,
        // blocks the operation.
        if (snapshot.Contributors.IsDefaultOrEmpty || snapshot.Contributors.Any(contributor => contributor.Protection == HexEfsOriginState.Unknown || string.IsNullOrEmpty(contributor.Identity))) throw new IOException(operation + " is unavailable because the protection of an input could not be established.");
        NeedsEfsConsent = snapshot.Contributors.Any(contributor => contributor.Protection == HexEfsOriginState.ProtectedByEfs);
        // Output with no EFS input skips consent and leaves _folder null; on Linux the destination
        // folder is captured and must already exist.
        if (!NeedsEfsConsent) { if (OperatingSystem.IsLinux()) { ReviewedDestination = DestinationPathReview.Capture(directory, new UnixFileOperations(), static () => {}); if (ReviewedDestination.CreatesDirectory) throw new IOException("Save As needs an existing destination folder."); } return; }
        if (!StoragePaths.IsOrdinaryLocalPath(destination) || SafeNames.Validate(_destinationLeaf) is not null) throw new IOException("Choose an ordinary local destination for the EFS-derived output.");
        // Later opens in PublishBound and CopyDownloadMark go through this held folder handle
        // instead of the path.
        _folder = LocalIconFileLease.TryOpenPlainDirectory(directory) ?? throw new IOException("The EFS-derived output folder could not be held without following links. Choose another local folder.");
    }
    /// <summary>
    /// Consent is accepted only for an EFS review that Begin has not yet consumed.
    /// </summary>
    internal void ApproveEfsExport() { ObjectDisposedException.ThrowIf(_disposed, this); if (!NeedsEfsConsent || _attempted) throw new InvalidOperationException("Open a new EFS export review."); _approved = true; }

    internal void Begin(HexOutputKind kind, System.Threading.CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_attempted || _kind != kind) throw new InvalidOperationException("Open a new review for this output action.");
        // The review is marked attempted before the consent check, so a Begin that was refused
        // cannot be retried on this instance.
        _attempted = true; if (NeedsEfsConsent && !_approved) throw new IOException(_operation + " requires approval to write its contents without EFS protection.");
        ct.ThrowIfCancellationRequested(); Source.ValidateForSave(Ranges); RequireSourceProtection();
    }
    internal TResult PublishBound<TResult>(System.Func<System.IO.FileStream, TResult> write, System.Threading.CancellationToken ct)
    {
        if (_folder is null || !_attempted || !_approved) throw new InvalidOperationException("The EFS output is not approved."); SafeFileHandle folder = _folder.LastHandle; WindowsArchiveNative.SourceDirectory(folder);
        // Probes the destination name inside the held folder. A success status means an item
        // appeared after Prepare, the single expected failure status means the name is still
        // absent, and any other status is reported as an error.
        int status = NtFile.TryOpen(folder, _destinationLeaf, 0x00100080, 7, 1, 0x00200000, out SafeFileHandle? existing, 0, default, false); using (existing)
        { if (status >= 0) throw DestinationExists(_operation); if (status != unchecked((int)0xc0000034)) throw NtFile.Error(status, "Inspect the reviewed output name"); }
        ct.ThrowIfCancellationRequested();
        SafeFileHandle temp = NtFile.OpenOrThrow(folder, _temporaryLeaf, 0xC0110000, 0, 2, 0x00200040, "Create the reviewed temporary output", 0x80);
        // The callback writes the temporary file, which is then flushed to disk. The origin,
        // folder and temporary file are checked again and cancellation is honoured before a rename
        // through the folder gives the file the destination name. Until that rename succeeds,
        // NtFile.DeleteOpen is called on the temporary file, and if that fails the error names the
        // leftover path.
        try { bool linked = false; System.IO.FileStream? stream = null; try
        { WindowsArchiveNative.Regular(temp, long.MaxValue, true, checkParents: true); stream = new System.IO.FileStream(temp, System.IO.FileAccess.ReadWrite, 1); var result = write(stream); stream.Flush(true); RequireSourceProtection(); WindowsArchiveNative.SourceDirectory(folder); WindowsArchiveNative.Regular(temp, long.MaxValue, true, checkParents: true); ct.ThrowIfCancellationRequested(); NtFile.Rename(temp, folder, _destinationLeaf, false); linked = true; return result; }
        finally { try { if (!linked) NtFile.DeleteOpen(temp); } catch (Exception e) when (e is IOException or Win32Exception or UnauthorizedAccessException) { throw new IOException("The unfinished output was kept at " + Temporary + ". " + e.Message, e); } finally { stream?.Dispose(); } } }
        finally { temp?.Dispose(); }
    }
    /// <summary>
    /// Writes the mark into the Zone.Identifier stream of the held temporary file, and refuses if
    /// that stream's file identity differs from the given output handle.
    /// </summary>
    internal void CopyDownloadMark(SafeFileHandle output, ReadOnlySpan<byte> bytes)
    { if (_folder is null || !_attempted || !_approved) throw new InvalidOperationException("The EFS output is not approved."); using SafeFileHandle mark = NtFile.OpenOrThrow(_folder.LastHandle, _temporaryLeaf + ":Zone.Identifier", 0x00100082, 7, 2, 0x00200040, "Create the download mark on the held temporary output", 0); if (ProtectedHexFile.Identity(mark) != ProtectedHexFile.Identity(output)) throw new IOException("The download mark does not belong to the reviewed temporary output."); RandomAccess.Write(mark, bytes, 0); RandomAccess.FlushToDisk(mark); }
    /// <summary>
    /// Any change in the source's origin since Prepare aborts the operation; Begin and PublishBound
    /// both call this.
    /// </summary>
    internal void RequireSourceProtection() { if (Source.CaptureHexOrigin() != _origin) throw new IOException("The source's EFS protection or identity changed during " + _operation + ". Review the output again."); }
    private static IOException DestinationExists(string operation) => new(operation + " requires a new file name. An item with this name already exists.");
    public void Dispose()
    {
        // Calling Dispose again has no effect, and FinishSave(false) still runs if releasing the
        // folder throws.
        if (_disposed) return; _disposed = true; try { _folder?.Dispose(); } finally { Overlay.FinishSave(false); }
    }
}

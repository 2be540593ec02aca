/*
 * Opens a selected cabinet and, when enabled, neighbour cabinets in the same directory. OpenRead
 * with link following records the selected file's full path and handle. The first ListNames call
 * then binds a directory object once, by checking that the directory's entry for the selected leaf
 * matches that handle, and reads a name snapshot. Neighbour opens skip link following and require
 * the bound directory, a neighbour-shaped leaf and a snapshot entry whose identity and length are
 * rechecked on the opened handle. The selected open must therefore come before the first ListNames
 * call.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Cab;

// Disk scanning and file opening kept outside SafeCabReader so disk-specific code is isolated.
internal sealed class CabDiskFiles : ICabFileAccess, IDisposable
{
    /// <summary>
    /// Callback run on every opened handle: passed to OpenShared for the selected cabinet, and
    /// invoked for neighbours only after their identity checks pass.
    /// </summary>
    private readonly Action<string, SafeFileHandle>? verifyOpened;

    // Neighbour cabinet authority can be enabled only when first opening a named cabinet.
    private readonly bool allowCabSiblings;
    private readonly CancellationToken cancellation;

    // Volume enumeration can be enabled for conversion, but plain cabinet reads stay scan-free.
    private readonly bool volumeFallbacks;
    private CabDirectory? parent;
    private string? selectedPath;
    private SafeFileHandle? selectedHandle;
    private Dictionary<string, CabLeafState>? names;
    /// <summary>
    /// Set at the start of BindSelected so binding is attempted at most once; if that attempt
    /// leaves parent null, every later neighbour open or listing throws.
    /// </summary>
    private bool triedBinding;

    // Bind the selected cabinet's directory only for those two authority modes.
    public CabDiskFiles(Action<string, SafeFileHandle>? verifyOpened, bool allowCabSiblings = false,
        CancellationToken cancellation = default, bool volumeFallbacks = false)
    {
        this.verifyOpened = verifyOpened;
        this.allowCabSiblings = allowCabSiblings;
        this.cancellation = cancellation;
        this.volumeFallbacks = volumeFallbacks;
    }

    // The volume policy is disk reader policy rather than filesystem format data.
    internal bool VolumeFallbacks
    {
        get { return volumeFallbacks; }
    }

    // Plain reads follow final links; neighbour access must use the parent descriptor.
    public Stream OpenRead(string path, bool followFinalLink)
    {
        if (followFinalLink)
        {
            // The full path and handle kept here are what BindSelected later compares against the
            // directory entry.
            this.selectedPath = Path.GetFullPath(path);
            FileStream opened = ArchiveFormats.OpenShared(path, this.verifyOpened);
            this.selectedHandle = opened.SafeFileHandle;
            return opened;
        }

        var leaf = Path.GetFileName(path);
        var requiredParent = this.parent ?? throw new IOException("the directory of the named cabinet could not be checked");
        if (!CabNames.IsNeighbourName(leaf) || !Core.FileSystem.PathUtil.SafetyComparer.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), requiredParent.Path))
            throw new IOException("the directory of the named cabinet could not be checked");

        // Needs a snapshot from ListNames; without one ObserveLeaf reports a non-regular leaf and
        // the next check throws.
        var expected = ObserveLeaf(leaf);
        if (!expected.IsRegular || expected.Identity is null || expected.ChangeToken is null)
            throw new IOException("The cabinet neighbour is unavailable.");

        return ArchiveFormats.OpenSharedNoFollow(requiredParent, leaf, (actual, handle) =>
        {
            var observed = CabDirectory.ObserveOpened(leaf, handle, volumeFallbacks);
            // Comparing identity and length on the opened handle rejects a file swapped or resized
            // between the snapshot and the open.
            if (!observed.IsRegular || observed.Identity != expected.Identity || observed.Length != expected.Length)
                throw new IOException("The cabinet neighbour changed before it could be read.");
            verifyOpened?.Invoke(actual, handle);
        });
    }

    // Authority listings confirm the selected directory inode before using its lower-name snapshot.
    public IReadOnlyList<string> ListNames(string directory)
    {
        // Only the binding call reads names with the constructor's cancellation token; later calls
        // read with no cancellation.
        var shouldBind = !triedBinding;
        if (shouldBind)
            BindSelected();

        var bound = parent ?? throw new IOException("the directory of the named cabinet could not be checked");
        if (!Core.FileSystem.PathUtil.SafetyComparer.Equals(Path.GetFullPath(directory), bound.Path))
            throw new IOException("the directory of the named cabinet could not be checked");
        if (!shouldBind)
        {
            // On later calls the directory is reopened by path, and a differing identity means the
            // path no longer names the bound directory.
            using var current = new CabDirectory(bound.Path, this.volumeFallbacks);
            if (current.Identity != bound.Identity)
                throw new IOException("the directory of the named cabinet could not be checked");
        }

        names = bound.ReadNames(shouldBind ? cancellation : CancellationToken.None);
        return names.Keys.ToArray();
    }

    // Regularity is always independent.
    public CabLeafState ObserveLeaf(string leaf)
    {
        // A missing snapshot, an unlisted leaf or an unbound directory all give a non-regular
        // state with null identity and zero length.
        if (this.names is null || !this.names.TryGetValue(leaf, out var observed) || parent is null)
            return new CabLeafState(leaf, false, null, 0, null);
        // Windows uses the snapshot entry, while other platforms re-observe the leaf through the
        // bound directory.
        return OperatingSystem.IsWindows() ? observed : parent.ObserveUnixLeaf(leaf);
    }

    internal void ReleaseNames() => this.names = null;

    // Create and retain the descriptor-backed authority before member processing starts.
    [SuppressMessage("Reliability", "CA1031", Justification = "A name payload error is visible through the unavailable private authority.")]
    private void BindSelected()
    {
        triedBinding = true;
        // Binding is skipped unless siblings are allowed and the selected cabinet was opened with
        // link following.
        if (!allowCabSiblings || selectedHandle is null || selectedPath is null)
            return;
        var directory = Path.GetDirectoryName(selectedPath);
        if (directory is null)
            return;

        this.cancellation.ThrowIfCancellationRequested();
        CabDirectory? candidate = null;
        try
        {
            var selectedLeaf = Path.GetFileName(selectedPath);
            if (!CabNames.IsNeighbourName(selectedLeaf))
                return;
            candidate = new CabDirectory(directory, volumeFallbacks);
            // The selected leaf is reopened through the directory, and record equality requires
            // every observed field to match the state of the originally held handle.
            using var opened = candidate.OpenRegular(selectedLeaf, true);
            var observed = CabDirectory.ObserveOpened(selectedLeaf, opened, volumeFallbacks);
            if (observed.IsRegular && observed.Identity is not null && observed.ChangeToken is not null &&
                observed == CabDirectory.ObserveOpened(selectedLeaf, selectedHandle, volumeFallbacks))
            {
                parent = candidate;
                // Clearing the local keeps the finally block from disposing the directory just
                // adopted as parent.
                candidate = null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            // Disposes the candidate only when it was not adopted, including when the catch has
            // swallowed an IO or access error.
            candidate?.Dispose();
        }
    }

    // Descriptors opened by OpenRead remain owned by callers.
    public void Dispose()
    {
        ReleaseNames();
        parent?.Dispose();
        parent = null;
        // The handle is dropped, not disposed, since the stream returned by OpenRead owns it.
        selectedHandle = null;
    }
}

/*
 * Serves a selection walk rooted at one held Unix folder. Each call reopens the folder that holds
 * a node below the root and compares its identity with the identity recorded during the walk. On a
 * mismatch it throws ArchiveCapturedSelection.Changed() instead of acting on whatever now sits at
 * that path. The tree owns the root handle and releases it only in Dispose. A folder opened for
 * one call is disposed before the call returns, or is handed to the returned file together with
 * it.
 */
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives.Unix;

/// <summary>
/// A local selection below one held Unix folder. Every folder below the root is pinned again by
/// its canonical path without following links and must still be the object the walk saw; files
/// are captured through their held folder.
/// </summary>
internal sealed class UnixArchiveSelectionTree : IArchiveSelectionTree, IArchiveSelectionRemoval
{
    /// <summary>Captured sources are capped at 8 GiB.</summary>
    private const long MaximumSourceBytes = 8L * 1024 * 1024 * 1024;
    private readonly UnixArchiveDirectory root;

    /// <summary>
    /// The root is opened at once, so Open throws instead of returning a tree whose root could not
    /// be held.
    /// </summary>
    private UnixArchiveSelectionTree(string path) => root = UnixArchiveDirectory.Open(path);

    internal static IArchiveSelectionTree Open(string path) => new UnixArchiveSelectionTree(path);

    public bool CanRemoveSources => true;

    public ArchiveSelectionEntry InspectRoot(string leaf, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        root.RequireSelectionRoot();
        // The native call runs under root.Gate, so calls on the shared root handle never overlap
        // across threads.
        lock (root.Gate) return UnixArchiveNative.InspectSelection(root.Handle, leaf);
    }

    public void Enumerate(ArchiveSelectionNode directory, Action<ArchiveSelectionEntry> visit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(visit);
        // The kind is checked first, so a node recorded as a file is never opened as a folder.
        if (directory.Entry.Kind != ArchiveSelectionKind.Directory) throw ArchiveCapturedSelection.Changed();
        using var held = UnixArchiveDirectory.OpenBelow(PathOf(directory), root);
        // The folder reopened by path must be the object the walk saw; otherwise enumeration would
        // list a replacement folder.
        if (held.Identity.ToString() != directory.Entry.Identity) throw ArchiveCapturedSelection.Changed();
        lock (held.Gate) UnixArchiveNative.EnumerateSelection(held.Handle, visit, ct);
    }

    public void CaptureFile(ArchiveCapturedInputs inputs, int id, ArchiveSelectionNode file, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        if (file.Entry.Kind != ArchiveSelectionKind.File) throw ArchiveCapturedSelection.Changed();
        // Only a delegate is passed, so the file is opened when inputs.Capture invokes it, not
        // here.
        inputs.Capture(id, () => OpenFile(file, ct), ct);
    }

    public void CaptureDirectory(ArchiveCapturedInputs inputs, int id, ArchiveSelectionNode directory, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        if (directory.Entry.Kind != ArchiveSelectionKind.Directory) throw ArchiveCapturedSelection.Changed();
        inputs.CaptureDirectory(id, token =>
        {
            // A top-level node gets the root itself; a deeper node gets a newly opened folder that
            // this lambda must release.
            var parent = OpenParent(directory);
            try
            {
                var observed = parent.ObserveSelectionDirectory(directory.Entry.Leaf, token);
                // The observation is compared with the walk's identity before it is returned, so a
                // swapped folder is never captured.
                if (observed.Version.Identity != directory.Entry.Identity) throw ArchiveCapturedSelection.Changed();
                return observed;
            }
            finally { if (parent != root) parent.Dispose(); }
        }, ct);
    }

    /// <summary>Refuses a destination that changed or lies in one of the selected folders.</summary>
    public void ReviewDestination(string path, string identity, IReadOnlySet<string> selectedDirectories, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(selectedDirectories);
        // The root is checked before the destination is opened and again at the end, bracketing
        // the walk up the ancestors.
        root.RequireSelectionRoot();
        using (var destination = UnixArchiveDirectory.OpenBelow(path, root))
        {
            if (destination.Identity.ToString() != identity) throw ArchiveCapturedSelection.Changed();
        }
        // The loop climbs through Path.GetDirectoryName until it returns null or empty. For
        // example, "/a/b" checks "/a/b", then "/a", then "/".
        for (string? current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            ct.ThrowIfCancellationRequested();
            // The comparison uses object identity rather than the path text, so a selected folder
            // is matched even when reached by another name. An ancestor that no longer exists
            // (Stat gives null) is passed over.
            if (UnixFiles.Stat(current, followLinks: false) is { } status && selectedDirectories.Contains(status.Identity.ToString()))
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidDestination,
                    "Choose an archive destination outside the selected source folders.");
        }
        root.RequireSelectionRoot();
    }

    public void RemoveFile(ArchiveSelectionNode node, ArchiveFileObservation expected, CancellationToken ct, string? asideLeaf = null)
    {
        // The node's recorded identity and the expected observation must agree before anything is
        // opened.
        if (node.Entry.Kind != ArchiveSelectionKind.File || node.Entry.Identity != expected.Version.Identity)
            throw ArchiveCapturedSelection.Changed();
        // Disposing the owned file also releases any folder opened to reach it.
        using var file = OpenFile(node, ct);
        file.File.RemoveCapturedSource(expected, ct, asideLeaf);
    }

    public void RemoveDirectory(ArchiveSelectionNode node, ArchiveDirectoryObservation expected, CancellationToken ct)
    {
        if (node.Entry.Kind != ArchiveSelectionKind.Directory || node.Entry.Identity != expected.Version.Identity)
            throw ArchiveCapturedSelection.Changed();
        var parent = OpenParent(node);
        try { parent.RemoveCapturedDirectory(node.Entry.Leaf, expected, ct); }
        finally { if (parent != root) parent.Dispose(); }
    }

    public void Dispose() => root.Dispose();

    private ArchiveOwnedSourceFile<UnixArchiveFile> OpenFile(ArchiveSelectionNode node, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var parent = OpenParent(node);
        UnixArchiveFile? file = null;
        try
        {
            file = parent.OpenSource(node.Entry.Leaf, MaximumSourceBytes);
            // ObjectIdentity is read through the interface, and the file must be the object the
            // walk recorded.
            if (((IArchiveRetainedFile)file).ObjectIdentity != node.Entry.Identity) throw ArchiveCapturedSelection.Changed();
            // The root stays with the tree; a folder opened for this file goes with it.
            return new(file, parent == root ? null : parent);
        }
        catch
        {
            // On any failure the file and a non-root folder are released before rethrowing; the
            // root stays open.
            file?.Dispose();
            if (parent != root) parent.Dispose();
            throw;
        }
    }

    /// <summary>The held folder that contains the node: the root, or a folder pinned below it and checked against the walk.</summary>
    private UnixArchiveDirectory OpenParent(ArchiveSelectionNode node)
    {
        // A node without a parent sits directly in the root, which is returned as it is. Callers
        // compare the result with root before disposing it.
        if (node.Parent is not { } parent) return root;
        var held = UnixArchiveDirectory.OpenBelow(PathOf(parent), root);
        if (held.Identity.ToString() != parent.Entry.Identity)
        {
            // The folder is disposed before throwing, so a mismatch does not leave its handle
            // open.
            held.Dispose();
            throw ArchiveCapturedSelection.Changed();
        }
        return held;
    }

    /// <summary>
    /// NativeRelativePath is joined to the root's DisplayPath; OpenBelow then opens that path
    /// relative to the root.
    /// </summary>
    private string PathOf(ArchiveSelectionNode node) => Path.Combine(root.DisplayPath, node.NativeRelativePath);
}

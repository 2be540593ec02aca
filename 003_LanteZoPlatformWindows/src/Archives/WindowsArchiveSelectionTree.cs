/*
 * Holds an open root directory handle and serves the capture logic with root inspection, directory
 * enumeration, file and directory capture, and removal of captured sources. Each lookup reopens
 * its path from the root handle one folder at a time, compares every opened folder's identity with
 * the one stored in the selection node, and throws Changed on any difference. Capturing a
 * directory records its removal metadata digest. Removing a child checks the containing folder's
 * digest against that record and then refreshes the record after the removal. The root is checked
 * again during these operations, fully at most once per second and through a cheaper held-handle
 * check in between.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Archives;

/// <summary>Native immutable captured source-input tree held by a retained parent handle.</summary>
internal sealed class WindowsArchiveSelectionTree : IArchiveSelectionTree, IDisposable, IArchiveSelectionRemoval
{
	/// <summary>
	/// Removal digest for each captured directory node, where null means the digest is unknown and
	/// removals under that folder throw Changed until it is refreshed.
	/// </summary>
	private readonly Dictionary<ArchiveSelectionNode, string?> removalDirectories = [];
	private readonly WindowsArchiveDirectory root;
	/// <summary>
	/// Tick count of the last full root check, where -1 forces a full check on first use.
	/// </summary>
	private long rootVerifiedAt = -1;
	private WindowsArchiveSelectionTree(string path) => root = WindowsArchiveDirectory.Open(path);
	internal static IArchiveSelectionTree Open(string path) => new WindowsArchiveSelectionTree(path);
	public bool CanRemoveSources => true;
	internal static ArchiveCapturedSelection Capture(
		string path, IReadOnlyList<string> roots, CancellationToken ct)
	{
		return ArchiveCapturedSelection.Capture(new WindowsArchiveSelectionTree(path), roots, ct);
	}

	/// <inheritdoc />
	public ArchiveSelectionEntry InspectRoot(string leaf, CancellationToken ct)
	{
		// An invalid leaf is reported as Unsupported with an empty identity instead of throwing.
		try { WindowsArchiveDirectory.ValidateSelectionLeaf(leaf); }
		catch (ArgumentException)
		{
			return new(leaf, ArchiveSelectionKind.Unsupported, "");
		}
		lock (root.Gate)
		{
			ct.ThrowIfCancellationRequested();
			// The root is checked before and after inspection under its gate, so an entry is
			// returned only if the root stayed valid throughout.
			root.RequireSelectionRoot();
			var entry = Inspect(root.Handle, leaf);
			root.RequireSelectionRoot();
			return entry;
		}
	}

	private static ArchiveSelectionEntry Inspect(SafeFileHandle parent, string leaf)
	{
		WindowsArchiveDirectory.ValidateSelectionLeaf(leaf);
		// The handle is opened relative to the given parent handle and lives only for this
		// inspection.
		using var handle = NtFile.OpenOrThrow(
			parent, leaf, 0x0010_0080u,
			7u, 1u, 0x0020_0000u,
			"Inspect selected archive input");
		var attributes = NtFile.GetBasic(handle).FileAttributes;
		// The EFS check applies only to entries that are not reparse points, and reparse points
		// are classified without it.
		if (!NtFile.IsReparsePoint(attributes))
			ArchiveOuterEfs.RequireClear((System.IO.FileAttributes)attributes,
				"LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
		var entry = new ArchiveSelectionEntry(leaf, NtFile.IsReparsePoint(attributes)
				? ArchiveSelectionKind.ReparsePoint
				: NtFile.IsDirectory(attributes) ? ArchiveSelectionKind.Directory : ArchiveSelectionKind.File,
			ProtectedHexFile.Identity(handle).ToString());
		return entry;
	}
	public void Enumerate(ArchiveSelectionNode directory,
		Action<ArchiveSelectionEntry> visit, CancellationToken ct)
	{
		using var held = OpenDirectory(directory, ct);
		// The entry disposition maps to Unsupported, the directory disposition maps to Directory,
		// and any other value maps to File.
		WindowsArchiveNative.SourceDirectoryNamespace(held, ct, (leaf, identity, disposition) =>
			visit(new(leaf, disposition == WindowsArchiveNative.SourceObjectKindEntry
				? ArchiveSelectionKind.Unsupported
				: disposition == WindowsArchiveNative.SourceObjectKindDirectory ? ArchiveSelectionKind.Directory
				: ArchiveSelectionKind.File, identity.ToString())));
		// The root is checked again after enumeration, so a root that changed during the walk
		// still throws.
		root.RequireSelectionRoot();
	}
	public void CaptureFile(ArchiveCapturedInputs inputs, int id, ArchiveSelectionNode file, CancellationToken ct)
		=> inputs.Capture<ArchiveOwnedSourceFile<WindowsArchiveFile>>(
			id, () => OpenFile(file, ct), ct);

	/// <summary>Captures a directory and keeps its first observed removal metadata digest.</summary>
	public void CaptureDirectory(ArchiveCapturedInputs inputs, int id,
		ArchiveSelectionNode directory, CancellationToken ct)
	{
		ArchiveDirectoryObservation? initial = null;
		// Every observation must match the captured identity, but ??= keeps only the first one,
		// whose digest becomes the removal baseline.
		inputs.CaptureDirectory(id, token =>
		{
			using var parent = OpenParent(directory, token);
			var observed = parent.Owner.ObserveSelectionDirectory(directory.Entry.Leaf, token);
			if (observed.Version.Identity != directory.Entry.Identity)
				throw ArchiveCapturedSelection.Changed();
			initial ??= observed;
			return observed;
		}, ct);
		inputs.RetainSelection(64, 384);
		// If the callback never ran, initial is null and Changed is thrown, so any stored entry
		// starts with a non-null digest.
		removalDirectories.Add(directory, initial?.RemovalMetadataDigest
			?? throw ArchiveCapturedSelection.Changed());
	}

	/// <inheritdoc />
	public void RemoveFile(ArchiveSelectionNode node, ArchiveFileObservation expected,
		CancellationToken ct, string? asideLeaf = null)
	{
		// The node must be a file whose captured identity equals the expected observation's
		// identity.
		if (node.Entry.Kind != ArchiveSelectionKind.File || node.Entry.Identity != expected.Version.Identity)
			throw ArchiveCapturedSelection.Changed();
		using var parent = OpenParent(node, ct);
		// The containing folder's digest is checked before deletion, and its stable value is
		// passed on for the refresh afterward.
		var stable = ReviewRemovalParent(node, ct);
		using var target = parent.Owner.OpenReviewedTarget(node.Entry.Leaf);
		target.DeleteCapturedSource(expected, ct);
		RecordOwnChildRemoval(node, stable);
	}

	/// <inheritdoc />
	public void RemoveDirectory(ArchiveSelectionNode node, ArchiveDirectoryObservation expected, CancellationToken ct)
	{
		if (node.Entry.Kind != ArchiveSelectionKind.Directory || node.Entry.Identity != expected.Version.Identity)
			throw ArchiveCapturedSelection.Changed();
		using var parent = OpenParent(node, ct);
		var stable = ReviewRemovalParent(node, ct);
		// Only directories captured by CaptureDirectory with a known digest can be removed.
		if (!removalDirectories.TryGetValue(node, out var own) || own is null) throw ArchiveCapturedSelection.Changed();
		parent.Owner.RemoveCapturedDirectory(node.Entry.Leaf, expected, own, ct);
		RecordOwnChildRemoval(node, stable);
	}

	/// <summary>Reviews the child-safe removal identity, never ordinary parent-content data.</summary>
	private string? ReviewRemovalParent(ArchiveSelectionNode node, CancellationToken ct)
	{
		// A root-level node has no captured containing folder, so nothing is checked and null is
		// returned.
		if (node.Parent is not { } containing) return null;
		if (!removalDirectories.TryGetValue(containing, out var expected) || expected is null)
			throw ArchiveCapturedSelection.Changed();
		var observed = RemovalMetadata(containing, ct);
		// Only the folder's own digest must match, and the stable value is returned for the
		// comparison after the removal.
		if (observed.DirectoryOwn != expected) throw ArchiveCapturedSelection.Changed();
		return observed.Stable;
	}

	private (string DirectoryOwn, string Stable) RemovalMetadata(
		ArchiveSelectionNode folder, CancellationToken ct)
	{
		using var parent = OpenParent(folder, ct);
		return parent.Owner.ObserveRemovalDirectory(folder.Entry.Leaf, folder.Entry.Identity, ct);
	}

	/// <summary>Treats this child-only slot noise as already accounted for, then publishes the durable baseline.</summary>
	private void RecordOwnChildRemoval(ArchiveSelectionNode node, string? stableParent)
	{
		if (node.Parent is not { } containing) return;
		// The baseline is cleared first so that a failed refresh leaves the folder blocked for
		// further removals.
		removalDirectories[containing] = null;
		try
		{
			var observed = RemovalMetadata(containing, CancellationToken.None);
			// If the stable value is unchanged, the new own digest becomes the baseline; for
			// example, after the first of two files in a folder is removed, the second removal's
			// check compares against the refreshed digest.
			if (observed.Stable == stableParent) removalDirectories[containing] = observed.DirectoryOwn;
		}
		catch (Exception exception) when (exception is IOException
			or UnauthorizedAccessException or NotSupportedException or Win32Exception) { }
	}

	/// <inheritdoc />
	public void ReviewDestination(string path, string identity,
		IReadOnlySet<string> selectedDirectories, CancellationToken ct)
	{
		root.RequireSelectionRoot();
		using var destination =
			LocalIconFileLease.TryOpenDirectory(path, LeaseLinks.Refuse, true, null)
			?? throw ArchiveCapturedSelection.Changed();
		var handle = ProtectedHexFile.Identity(destination.LastHandle);
		if (handle.ToString() != identity)
			throw ArchiveCapturedSelection.Changed();
		// A destination that contains any selected directory identity is rejected as
		// InvalidDestination instead of Changed.
		if (destination.ContainsAnyIdentity(selectedDirectories, ct))
			throw new ArchiveWriteException(ArchiveWriteReason.InvalidDestination,
				"Choose an archive destination outside the selected source folders.");
		ct.ThrowIfCancellationRequested();
		root.RequireSelectionRoot();
	}
	private ArchiveOwnedSourceFile<WindowsArchiveFile> OpenFile(ArchiveSelectionNode node, CancellationToken ct)
	{
		// The container is not in a using block because a successful return hands it to the owned
		// source file, and only the failure path disposes it here.
		var container = OpenParent(node, ct);
		WindowsArchiveFile? file = null;
		try
		{
			ct.ThrowIfCancellationRequested();
			file = container.Owner.OpenPackingSource(node.Entry.Leaf);
			if (((IArchiveRetainedFile)file).ObjectIdentity != node.Entry.Identity)
				throw ArchiveCapturedSelection.Changed();
			return new(file, container);
		}
		catch
		{
			// The finally block disposes the container even if disposing the file throws.
			try { file?.Dispose(); }
			finally { container.Dispose(); }
			throw;
		}
	}
	private Parent OpenParent(ArchiveSelectionNode node, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		RequireRoot();
		// A root-level node's parent is the root itself, wrapped as unowned so that disposing the
		// Parent leaves the root open.
		if (node.Parent is null) return new(root, false);
		var chain = new List<ArchiveSelectionNode>();
		// The chain is built from child to root and then reversed, so OpenBelow walks downward and
		// the callback compares the folder at step i with chain[i].
		for (var folder = node.Parent; folder is not null; folder = folder.Parent) chain.Add(folder);
		chain.Reverse();
		var directory = root.OpenBelow(
			chain.ConvertAll(folder => folder.Entry.Leaf),
			(i, handle) => { ct.ThrowIfCancellationRequested(); WindowsArchiveNative.SourceDirectory(handle);
				if (ProtectedHexFile.Identity(handle).ToString() != chain[i].Entry.Identity)
				throw ArchiveCapturedSelection.Changed(); });
		try
		{
			// The folder that was reached must also carry the node's parent identity before it is
			// handed out as owned.
			if (directory.Identity.ToString() != node.Parent.Entry.Identity)
				throw ArchiveCapturedSelection.Changed();
			ct.ThrowIfCancellationRequested();
			RequireRoot();
			return new(directory, owned: true);
		}
		catch
		{
			directory.Dispose();
			throw;
		}
	}
	private void RequireRoot()
	{
		// For example, after a full check at tick 5000, a call at 5600 uses the held check and a
		// call at 6000 runs a full check; Interlocked keeps the timestamp consistent for callers
		// outside the root gate.
		var now = Environment.TickCount64;
		var last = Interlocked.Read(in rootVerifiedAt);
		if (last < 0 || now - last >= 1000)
		{
			root.RequireSelectionRoot();
			Interlocked.Exchange(ref rootVerifiedAt, now);
		}
		else root.RequireHeldSelectionRoot();
	}
	/// <summary>
	/// Unlike OpenParent, the walk includes the node itself and runs under the root gate, and the
	/// returned handle belongs to the caller.
	/// </summary>
	private SafeFileHandle OpenDirectory(ArchiveSelectionNode node, CancellationToken ct)
	{
		lock (root.Gate)
		{
			ct.ThrowIfCancellationRequested();
			RequireRoot();
			var stack = new Stack<ArchiveSelectionNode>();
			for (var folder = node; folder is not null; folder = folder.Parent)
				stack.Push(folder);
			SafeFileHandle? current = null;
			try
			{
				while (stack.TryPop(out var folder))
				{
					ct.ThrowIfCancellationRequested();
					var next = NtFile.OpenOrThrow(current ?? root.Handle, folder.Entry.Leaf,
						0x0010_0081u, 7u, 1u,
						0x0020_0001u, "Open captured source folder");
					try
					{
						WindowsArchiveNative.SourceDirectory(next);
						if (ProtectedHexFile.Identity(next).ToString() != folder.Entry.Identity)
							throw ArchiveCapturedSelection.Changed();
					}
					catch { next.Dispose(); throw; }
					// Each intermediate handle is closed only after the next folder has been
					// opened and verified.
					current?.Dispose();
					current = next;
				}
				RequireRoot();
				// If no folder was walked, current stays null and Changed is thrown.
				return current ?? throw ArchiveCapturedSelection.Changed();
			}
			catch { current?.Dispose(); throw; }
		}
	}
	public void Dispose() => root.Dispose();

	/// <summary>
	/// Pairs a directory with a flag that decides whether disposal closes it, so the shared root is
	/// never closed through this wrapper.
	/// </summary>
	private sealed class Parent(WindowsArchiveDirectory owner, bool owned) : IDisposable
	{
		internal WindowsArchiveDirectory Owner { get; } = owner;
		public void Dispose() { if (owned) Owner.Dispose(); }
	}
}

namespace LanteZo.Core.Edit;

/// <summary>
/// Chooses the native edit store for qualified runtime and filesystem routes.
/// </summary>
internal static class NativeEditStorage
{
	/// <summary>
	/// A runtime and filesystem pair allowed to use native storage, with its evidence id.
	/// </summary>
	internal sealed record Route(
		string RuntimeIdentifier, string FileSystem, string EvidenceId);

	internal static IReadOnlyList<Route> Qualified { get; } =
	[
		new("win-x64", "NTFS", LanteZo.Core.Archives.ArchiveRouteEvidence.Edit("AWQ-win-x64-NTFS")),
		new("linux-x64", "ext4", LanteZo.Core.Archives.ArchiveRouteEvidence.Edit("AWQ-linux-x64-ext4")),
		new("osx-arm64", "apfs", LanteZo.Core.Archives.ArchiveRouteEvidence.Edit("AWQ-osx-arm64-apfs")),
	];

	internal static bool IsQualified(
		IReadOnlyList<Route> routes, string runtimeIdentifier, string? fileSystem)
	{
		ArgumentNullException.ThrowIfNull(routes);
		ArgumentException.ThrowIfNullOrEmpty(runtimeIdentifier);
		// A null filesystem never qualifies. The runtime must match exactly, but the filesystem
		// ignores case, so "ntfs" matches "NTFS".
		return fileSystem is not null && routes.Any(route =>
			string.Equals(route.RuntimeIdentifier, runtimeIdentifier, StringComparison.Ordinal) &&
			string.Equals(route.FileSystem, fileSystem, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Composes the native store the host has qualified, or the legacy one.
	/// The roots MUST be siblings: the legacy store's orphan recovery discards
	/// every entry it does not own inside its own root, so a native root inside
	/// it would be discarded on the next restart.
	/// </summary>
	internal static EditSessionStore Compose(
		IReadOnlyList<Route> routes, string runtimeIdentifier,
		string legacyRoot, string nativeRoot,
		Core.FileSystem.IFileSystemOperations fs,
		Func<string, string?> fileSystemOf,
		Func<string, bool, CancellationToken, EditDirectoryLease>? nativeOpen,
		Func<string, CancellationToken, EditSaveCopyDestination>? nativeCopyOpen)
	{
		ArgumentNullException.ThrowIfNull(fileSystemOf);
		string trim(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
		string legacy = trim(legacyRoot);
		string native = trim(nativeRoot);
		// Roots are compared after full-path normalization, ignoring case only on Windows.
		StringComparison rootComparison = OperatingSystem.IsWindows()
			? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		string legacyPrefix = Path.EndsInDirectorySeparator(legacy)
			? legacy : legacy + Path.DirectorySeparatorChar;
		if (string.Equals(legacy, native, rootComparison) ||
			native.StartsWith(legacyPrefix, rootComparison))
		{
			throw new ArgumentException(
				"Native edit storage needs a root of its own, beside the legacy edit folder.",
				nameof(nativeRoot));
		}
		// The runtime must appear in the list at all before its filesystem is consulted.
		bool qualifiedReleaseRoute = routes.Any(route => string.Equals(
			route.RuntimeIdentifier, runtimeIdentifier, StringComparison.Ordinal));
		string? parent = Path.GetDirectoryName(native);
		// The filesystem is taken from the native root's parent, since the root itself may not
		// exist yet.
		if (nativeOpen is null || !qualifiedReleaseRoute ||
			!IsQualified(routes, runtimeIdentifier, fileSystemOf(parent!)))
		{
			return new EditSessionStore(legacy, fs);
		}
		// Prove the actual root is holdable before committing new sessions to
		// it. A failure at single-instance or directory-file-id time must not
		// orphan a session the legacy store could still open; each failed
		// launch logs, so a stuck condition shows up in diagnostics.
		if (!Holdable(nativeOpen, parent!, native))
		{
			return new EditSessionStore(legacy, fs);
		}
		Diagnostics.AppLog.Info("Edit sessions: native storage beside the legacy folder.");
		return new EditSessionStore(
			legacy, fs, nativeOpen, nativeCopyOpen, null, native);
	}

	private static bool Holdable(
		Func<string, bool, CancellationToken, EditDirectoryLease> nativeOpen,
		string parent, string native)
	{
		try
		{
			// The parent must open and report the identical path, compared ordinally, or native
			// storage is not used.
			EditDirectoryLease probe = nativeOpen(parent, false, CancellationToken.None);
			try
			{
				if (!string.Equals(probe.Path, parent, StringComparison.Ordinal))
				{
					Diagnostics.AppLog.Warn(
						"Edit sessions: the legacy folder is used: the native storage's folder opened at another path.");
					return false;
				}
			}
			finally
			{
				probe.Dispose();
			}
			// A native root that does not exist yet is accepted once its parent has been held.
			if (!Directory.Exists(native))
			{
				return true;
			}
			EditDirectoryLease lease = nativeOpen(native, true, CancellationToken.None);
			try
			{
				// The probe must hold the same no-following contract the
				// store later applies: a redirected root passes an existence
				// check while naming storage that was never reviewed.
				if (string.Equals(lease.Path, native, StringComparison.Ordinal))
				{
					return true;
				}
				Diagnostics.AppLog.Warn(
					"Edit sessions: the legacy folder is used: the native storage opened at another path.");
			}
			finally
			{
				lease.Dispose();
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
			or ArgumentException or NotSupportedException
			or System.ComponentModel.Win32Exception)
		{
			Diagnostics.AppLog.Warn(
				"Edit sessions: the legacy folder is used: the native storage cannot be held without following links, privately, or by this process (" +
				ex.GetType().Name + ").");
		}
		return false;
	}
}

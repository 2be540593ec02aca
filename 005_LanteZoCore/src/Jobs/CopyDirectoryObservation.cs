/*
 * Opens the recorded directory path twice and compares the stat identity and mount id of the two
 * opens. If the path resolves to something else between the opens, the result is Unavailable, and
 * only a stable match is compared with the recorded identity.
 */
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

// Observes whether a recorded copied directory is still the same one at its destination.
// Anything that cannot be confirmed on Linux is Unavailable.
public static class CopyDirectoryObservation
{
	public static CopyDirectoryPresence Observe(CopyDirectoryReceipt receipt)
	{
		ArgumentNullException.ThrowIfNull(receipt);
		if (OperatingSystem.IsWindows())
			return WindowsCopyArtifactObservation.ObserveDirectory(receipt);
		if (!OperatingSystem.IsLinux()
			|| !Path.IsPathFullyQualified(receipt.Path)
			|| receipt.Identity.Length == 0
			|| FileSystem.PathUtil.HasAmbiguousUnixName(receipt.Path))
			return CopyDirectoryPresence.Unavailable;
		try
		{
			using var held = LinuxCopyArtifact.OpenAbsoluteDirectory(receipt.Path);
			if (UnixFiles.Stat(held) is not { IsDirectory: true } heldStat
				|| UnixFiles.LinuxMountId(held) is not { } heldMount)
				return CopyDirectoryPresence.Unavailable;
			using var current = LinuxCopyArtifact.OpenAbsoluteDirectory(receipt.Path);
			var state = UnixFiles.Stat(current);
			// A null stat, or an identity or mount that differs on the second open, means the path
			// did not resolve steadily.
			if (state?.Identity != heldStat.Identity
				|| UnixFiles.LinuxMountId(current) != heldMount)
				return CopyDirectoryPresence.Unavailable;
			// Same when the stable identity's string equals the recorded one; otherwise the path
			// now holds a different directory, which is New.
			return heldStat.Identity.ToString() == receipt.Identity
				? CopyDirectoryPresence.Same
				: CopyDirectoryPresence.New;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
		{
			return CopyDirectoryPresence.Unavailable;
		}
	}
}

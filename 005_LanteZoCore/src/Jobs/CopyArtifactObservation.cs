/*
 * Reports whether a recorded copy artifact is still present: Windows uses its own observer, and
 * Linux checks the path against the recorded identity and birth stamp.
 */
namespace LanteZo.Core.Jobs;

// Observes whether a recorded copy artifact is still present at its destination.
public static class CopyArtifactObservation
{
	public static CopyArtifactPresence Observe(CopyArtifactReceipt receipt)
	{
		ArgumentNullException.ThrowIfNull(receipt);
		if (OperatingSystem.IsWindows())
			return WindowsCopyArtifactObservation.Observe(receipt);
		// Any other platform, a path that is not fully qualified, an empty recorded identity or an
		// ambiguous Unix name gives Unavailable without opening anything.
		if (!OperatingSystem.IsLinux()
			|| !Path.IsPathFullyQualified(receipt.Artifact)
			|| receipt.Identity.Length == 0
			|| FileSystem.PathUtil.HasAmbiguousUnixName(receipt.Artifact))
			return CopyArtifactPresence.Unavailable;
		return LinuxCopyArtifact.ObserveRecorded(receipt.Artifact, receipt.Identity, receipt.BirthStamp);
	}
}

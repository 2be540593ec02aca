namespace LanteZo.Core.Jobs;

// Keeps changes from writing to a disk that is being scanned for deleted files.
public static class DeviceScanWrites
{
	const string During = "While LanteZo reads a disk for deleted files, it writes only to other disks, so that nothing it writes lands where deleted files still lie. ";

	const string Close = "Choose a folder on another disk, or close LanteZo (which ends the scan) and do it then.";

	// null admits the change; otherwise the message that explains the refusal. A change that
	// declares no writes is refused while any scan runs, and a write whose disk cannot be told
	// apart from a scanned device is refused too.
	public static string? Admit(IReadOnlyList<string>? writes, IReadOnlyList<string> devices, Func<string, string, bool?>? sharesDisk, Func<string, string> shown)
	{
		// With no scan running, every change is admitted.
		if (devices.Count == 0)
			return null;
		if (writes is null || writes.Count == 0)
			return "While LanteZo reads a disk for deleted files, it writes only to other disks, "
				+ "so that nothing it writes lands where deleted files still lie. "
				+ "This change does not say where it writes, so LanteZo does not make it now. "
				+ "Close LanteZo (which ends the scan) and do it then.";
		foreach (string write in writes)
		{
			string? writeDisk = DiskPath(write, out bool remote);
			// Remote writes cannot land on a local disk, so they skip the disk check.
			if (remote)
				continue;
			if (writeDisk is null)
				return "While LanteZo reads a disk for deleted files, it writes only to other disks, "
					+ "so that nothing it writes lands where deleted files still lie. "
					+ $"LanteZo cannot tell which disk this change writes to ({shown(write)}). " + Close;
			foreach (string device in devices)
			{
				// A null sharesDisk yields null, so while a scan runs, every local write is
				// refused as undecidable.
				bool? shares = sharesDisk?.Invoke(device, writeDisk);
				// The first device that shares the disk, or cannot be told apart from it, refuses
				// the whole change.
				if (shares == true)
					return During + shown(writeDisk) + " is on the disk being scanned. " + Close;
				if (shares is null)
					return "While LanteZo reads a disk for deleted files, it writes only to other disks, "
						+ "so that nothing it writes lands where deleted files still lie. "
						+ $"LanteZo cannot tell whether {shown(writeDisk)} is on the disk being scanned. " + Close;
			}
		}
		return null;
	}

	// The local path part of one declared write: a bare path or its part before the first '!'.
	// null means it is unbounded, remote (sftp, ftp; then remote is true) or names no local path.
	public static string? DiskPath(string write, out bool remote)
	{
		remote = false;
		// An unbounded scope returns null with remote false, so Admit refuses it.
		if (JobManager.IsUnboundedWriteScope(write))
			return null;
		if (Path.IsPathFullyQualified(write))
			return write;
		int mark = write.IndexOf('!');
		// For example, "/mnt/a!inner" gives "/mnt/a". A '!' at index 0 is not taken as a mark.
		if (mark > 0 && Path.IsPathFullyQualified(write.Substring(0, mark)))
			return write.Substring(0, mark);
		// Relative paths and other schemes also return null with remote false, so Admit refuses
		// them.
		remote = write.StartsWith("sftp:", StringComparison.Ordinal) || write.StartsWith("ftp:", StringComparison.Ordinal);
		return null;
	}
}

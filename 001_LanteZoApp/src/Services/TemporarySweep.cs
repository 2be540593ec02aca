namespace LanteZo.App.Services;

/// <summary>
/// Removes the app's own staging folders under the temporary root: one staged tree once it is no
/// longer needed, or every staging folder of one kind left behind longer than a given age.
/// </summary>
internal static class TemporarySweep
{
    /// <summary>
    /// Deletes the folder and everything in it; links inside are removed, never followed. A folder
    /// that is already gone is no error.
    /// </summary>
    internal static void RemoveTree(string directory)
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
    }

    /// <summary>
    /// Removes each staging folder under <paramref name="tempRoot"/>/<paramref name="folder"/> last
    /// written more than <paramref name="age"/> ago. One that cannot be removed now stays for a
    /// later sweep.
    /// </summary>
    internal static void RemoveStaleFolders(string tempRoot, string folder, TimeSpan age)
    {
        var parent = Path.Combine(tempRoot, folder);
        if (!Directory.Exists(parent)) return;
        var cutoff = DateTime.UtcNow - age;
        foreach (var directory in Directory.EnumerateDirectories(parent))
        {
            try
            {
                if (Directory.GetLastWriteTimeUtc(directory) < cutoff) RemoveTree(directory);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Core.Diagnostics.AppLog.Warn("Could not remove a stale staging folder.", error);
            }
        }
    }
}

namespace LanteZo.App.Services;

internal sealed partial record WorkspaceTransfer
{
    /// <summary>
    /// Whether a drive-letter path lies on a drive of this computer (fixed, removable or RAM
    /// disk): network and optical drives and unmapped letters are not carried over.
    /// </summary>
    private static bool IsLocalDrive(string path)
    {
        try
        {
            return Path.GetPathRoot(path) is { Length: > 0 } root
                && new DriveInfo(root).DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Ram;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

namespace LanteZo.App.Services;

/// <summary>
/// Raw disk-image file extensions.
/// </summary>
internal static class DiskImages
{
    /// <summary>
    /// Raw disk-image extensions.
    /// </summary>
    public static readonly string[] Extensions = [".img", ".dd", ".bin", ".raw", ".ima", ".vhd", ".001"];

    /// <summary>
    /// Whether a file name has a disk-image extension, ignoring case.
    /// </summary>
    public static bool IsImageName(string name) =>
        Extensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);
}

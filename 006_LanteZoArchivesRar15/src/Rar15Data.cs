/*
 * Builds the InvalidDataException thrown when packed data runs out before a Skip, or decodes to an
 * empty prefix-code slot.
 */
namespace LanteZo.Archives.Rar15;

internal static class Rar15Data
{
    public static InvalidDataException Truncated() => new("The archive's compressed data ends early.");

    /// <summary>
    /// The caller passes a short phrase with no period, since a period is added after it.
    /// </summary>
    public static InvalidDataException Corrupt(string what) => new("The archive's compressed data is damaged: " + what + ".");
}

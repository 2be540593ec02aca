/*
 * Checks that a proposed saved-copy leaf is a single plain filename. It rejects path separators
 * and control characters, and on non-Windows systems any name over 255 UTF-8 bytes.
 */
using System.Text;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Edit;

internal static class EditSaveCopyNames
{
    internal static void Validate(string value)
    {
        if (PathUtil.ValidateNewName(value) is { } problem) throw new ArgumentException(problem, nameof(value));
        if (value.Any(c => c < ' ' || c == 127 || c is '/' or '\\')) throw new ArgumentException("A single unambiguous saved-copy filename is required.", nameof(value));
        // The byte count uses the archive policy encoding. A fallback failure there is reported as
        // invalid Unicode rather than as a length problem.
        try { var bytes = ArchiveWritePolicy.Utf8.GetByteCount(value); if (!OperatingSystem.IsWindows() && bytes > 255) throw new ArgumentException("The saved-copy filename exceeds the Unix byte limit.", nameof(value)); }
        catch (EncoderFallbackException ex) { throw new ArgumentException("The saved-copy filename has invalid Unicode.", nameof(value), ex); }
    }
}

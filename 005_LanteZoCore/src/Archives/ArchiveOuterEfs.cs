using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives;

/// <summary>
/// Refuses archive inputs and outputs that Windows EFS encrypts: an archive route cannot carry
/// that protection, so the file is never read into, or published from, an unprotected copy.
/// </summary>
internal static class ArchiveOuterEfs
{
    /// <summary>Refuses attributes that carry the encrypted flag.</summary>
    internal static void RequireClear(FileAttributes attributes, string refusal)
    {
        if ((attributes & FileAttributes.Encrypted) != 0) throw Refused(refusal);
    }

    /// <summary>Refuses the held object when it is encrypted; a handle that was not opened has nothing to check.</summary>
    internal static void RequireClear(SafeFileHandle? handle, string refusal)
    {
        if (handle is null || handle.IsInvalid || handle.IsClosed) return;
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(handle);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An object whose protection cannot be read is not treated as clear.
            throw Refused(refusal, exception);
        }
        RequireClear(attributes, refusal);
    }

    private static ArchiveWriteException Refused(string refusal, Exception? inner = null)
    {
        var error = inner is null
            ? new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, refusal)
            : new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, refusal, inner);
        error.Data["LanteZo.ArchiveUserMessage"] = refusal;
        return error;
    }
}

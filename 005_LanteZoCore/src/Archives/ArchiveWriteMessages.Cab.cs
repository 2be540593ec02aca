namespace LanteZo.Core.Archives;

public static partial class ArchiveWriteMessages
{
    /// <summary>
    /// Attaches what is wrong with a refused cabinet to the refusal as its user message, by reading
    /// the retained cabinet once. Only a CAB refusal without a message gets one; a cabinet that
    /// cannot be read leaves the refusal as it is, so the caller always rethrows the original.
    /// </summary>
    internal static void ExplainCabRefusal(ArchiveWriteException refusal, ArchiveWriteProfile profile,
        Func<Stream> openReadView, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(openReadView);
        if (profile.Format != ArchiveWriteFormat.Cab || Attached(refusal) is not null) return;
        try
        {
            if (Cab.CabRules.ExplainRefusal(openReadView, refusal.Reason, ct) is { } explanation)
                refusal.Data[UserMessageKey] = explanation.Text;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The cabinet could not be reread; the refusal keeps its own wording.
        }
    }
}

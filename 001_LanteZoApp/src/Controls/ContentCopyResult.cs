/*
 * Holds the outcome of one content copy and turns it into a status message. Describe reports by
 * precedence: an error first, then a short read, then the budget cap, then plain success.
 */
namespace LanteZo.App.Controls;

/// <summary>Typed result returned by every attempt to copy content.</summary>
internal sealed record ContentCopyResult(
    string Text,
    long RequestedBytes,
    int CopiedBytes,
    int Budget,
    ContentCopyRepresentation Representation,
    bool Capped,
    bool ShortRead,
    string? Error)
{
    /// <summary>
    /// Publishable only with no error and at least one copied byte, except an empty request:
    /// RequestedBytes 0 with CopiedBytes 0 still counts.
    /// </summary>
    internal bool CanPublish => Error is null && (CopiedBytes > 0 || RequestedBytes == 0);

    internal string Describe(bool selected = true)
    {
        if (Error is not null) return Error;
        // Any representation not listed falls through to the hex-bytes wording.
        var format = Representation switch
        {
            ContentCopyRepresentation.SourceText => "source text (decoded characters; original tabs and line endings)",
            ContentCopyRepresentation.DisplayedText => "displayed text (tabs expanded and control characters shown as symbols)",
            ContentCopyRepresentation.PrintableBytes => "displayed ASCII text (nonprintable bytes shown as dots)",
            _ => "hex bytes",
        };
        // With selected false, the source is phrased as the captured visible lines.
        var source = selected ? "selected" : "in the captured visible lines";
        // A short read outranks the cap, which is then only appended as a note.
        if (ShortRead)
            return $"INCOMPLETE READING: copied {CopiedBytes:N0} of {RequestedBytes:N0} bytes {source} as {format}. The source ended or could not be read before the requested range was complete."
                + (Capped ? $" The clipboard budget also limits a copy to the first {Budget:N0} bytes (1 MiB)." : "");
        if (Capped)
        {
            // Only the two decoded-text forms get the character-boundary note.
            var textual = Representation is ContentCopyRepresentation.SourceText or ContentCopyRepresentation.DisplayedText;
            return $"Copied the first {CopiedBytes:N0} of {RequestedBytes:N0} bytes {source} as {format}. Clipboard limit: {Budget:N0} bytes (1 MiB); the remaining bytes were not copied." + (textual ? " The prefix ends at a decoded character boundary." : "");
        }
        return $"Copied {CopiedBytes:N0} bytes {source} as {format}.";
    }
}

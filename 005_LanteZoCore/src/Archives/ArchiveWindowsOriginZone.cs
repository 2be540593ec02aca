/*
 * Parses a Windows Zone.Identifier origin mark into its declared zone, and throws rather than
 * treat an ambiguous mark as unmarked. The mark may be UTF-8 text, or UTF-16 little-endian with a
 * byte-order mark. Parse checks the INI-like layout line by line and records the byte offset of
 * the single ZoneId digit. RaiseTo later overwrites just that byte in a copy of the original
 * bytes, so the rest of the mark is kept, while ZoneOnly builds a minimal mark from scratch.
 */
using System.Text;
namespace LanteZo.Core.Archives;

public sealed class ArchiveWindowsOriginZone
{
    /// <summary>
    /// Byte index of the ZoneId digit in Snapshot.Bytes; zero when the mark is absent.
    /// </summary>
    private readonly int zoneByteOffset;
    /// <summary>
    /// Writes no byte-order mark, uses little-endian order, and throws on invalid bytes instead of
    /// replacing them.
    /// </summary>
    private static readonly UnicodeEncoding Utf16Le = new(false, false, true);
    internal const string UnreadableMarkText =
        "LanteZo cannot read the download mark (Zone.Identifier) on a " +
        "selected file or on this archive. It keeps such marks on the " +
        "archives it writes, so it stopped.";
    public ArchiveOriginSnapshot Snapshot { get; }
    public int? DeclaredZone { get; }
    public bool IsAbsent => Snapshot.State == ArchiveOriginState.Absent;
    private ArchiveWindowsOriginZone(
        ArchiveOriginSnapshot snapshot,
        int? zone,
        int offset = 0)
    {
        Snapshot = snapshot;
        DeclaredZone = zone;
        zoneByteOffset = offset;
    }
    public static ArchiveWindowsOriginZone Parse(
        ArchiveOriginSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Format !=
            ArchiveOriginFormat.WindowsZoneIdentifier)
            throw Unsupported();
        if (snapshot.State == ArchiveOriginState.Unavailable)
            throw new ArchiveWriteException(
                ArchiveWriteReason.PublicationUnavailable,
                "The source origin mark could not be read; it cannot be " +
                "treated as unmarked.");
        if (snapshot.State == ArchiveOriginState.Absent)
            return new ArchiveWindowsOriginZone(snapshot, null);
        ReadOnlySpan<byte> bytes = snapshot.Bytes;
        Encoding encoding = ArchiveWritePolicy.Utf8; int prefix = 0, newline = 1;
        // Only the UTF-16 little-endian byte-order mark is accepted and the two other prefixes
        // here are rejected. Text without a prefix is decoded with the policy's UTF-8 encoding.
        if (bytes.StartsWith<byte>([0xEF, 0xBB, 0xBF]) ||
            bytes.StartsWith<byte>([0xFE, 0xFF]))
            throw Unsupported();
        if (bytes.StartsWith<byte>([0xFF, 0xFE]))
        {
            encoding = Utf16Le;
            prefix = 2;
            newline = 2;
        }
        string text;
        try
        {
            text = encoding.GetString(bytes[prefix..]);
        }
        catch (DecoderFallbackException)
        {
            throw Unsupported();
        }
        int length = text.Length;
        while (length > 0 && text[length - 1] == '\0') length--;
        text = text[..length];
        foreach (char c in text)
            if (char.IsControl(c) && c is not '\t' and not '\n' and not '\r')
                throw Unsupported();
        bool section = false, hasSection = false;
        int zone = -1, zoneOffset = -1, lineStart = 0;
        while (lineStart < text.Length)
        {
            int next = lineStart;
            while (next < text.Length && text[next] is not ('\n' or '\r'))
                next++;
            int begin = lineStart, end = next;
            while (begin < end && Space(text[begin])) begin++;
            while (end > begin && Space(text[end - 1])) end--;
            var line = text.AsSpan(begin, end - begin);
            // Blank lines and lines starting with ';' are skipped.
            if (line.Length > 0 && line[0] != ';')
                if (line[0] == '[')
                {
                    if (line.Length < 3 || line[^1] != ']' ||
                        line[1..^1].IndexOfAny(['[', ']']) >= 0)
                        throw Unsupported();
                    hasSection = line[1..^1].Equals(
                        "ZoneTransfer", StringComparison.OrdinalIgnoreCase);
                    // Exactly one section is allowed, and it must be ZoneTransfer, compared
                    // case-insensitively; any other header or a repeat fails.
                    if (!hasSection || section) throw Unsupported();
                    section = true;
                }
                else
                {
                    int equals = line.IndexOf('=');
                    if (equals <= 0) throw Unsupported();
                    int keyEnd = equals;
                    while (keyEnd > 0 && Space(line[keyEnd - 1])) keyEnd--;
                    if (keyEnd == 0) throw Unsupported();
                    // Keys are limited to ASCII letters, digits, '_', '-' and '.'. Keys before the
                    // section are checked but otherwise ignored.
                    foreach (char c in line[..keyEnd])
                        if (c is not (>= 'A' and <= 'Z') and
                            not (>= 'a' and <= 'z') and
                            not (>= '0' and <= '9') and
                            not ('_' or '-' or '.'))
                            throw Unsupported();
                    if (hasSection && line[..keyEnd].Equals(
                        "ZoneId", StringComparison.OrdinalIgnoreCase))
                    {
                        if (zone >= 0) throw Unsupported();
                        int value = equals + 1;
                        while (value < line.Length && Space(line[value]))
                            value++;
                        // The value must be one digit from 0 to 4, after optional spaces; trailing
                        // spaces were already trimmed from the line.
                        if (line.Length - value != 1 ||
                            line[value] is < '0' or > '4')
                            throw Unsupported();
                        zone = line[value] - '0';
                        // Index of the digit in the whole decoded text, since line is a slice
                        // starting at begin.
                        zoneOffset = begin + value;
                    }
                }
            lineStart = next;
            if (lineStart < text.Length && text[lineStart] == '\r')
                lineStart++;
            if (lineStart < text.Length && text[lineStart] == '\n')
                lineStart++;
        }
        if (zone < 0 || !section)
            throw Unsupported();
        // Converts the character index to a byte index. For UTF-8 "[ZoneTransfer]\r\nZoneId=3\r\n"
        // the digit sits at byte 23. The same text in UTF-16, after the two-byte mark, puts it at
        // 2 + 46 = 48.
        int offset = checked(prefix +
            encoding.GetByteCount(text.AsSpan(0, zoneOffset)));
        // Requires the digit's whole code unit to lie inside the original bytes: one byte in
        // UTF-8, two in UTF-16.
        if (offset < 0 || offset > bytes.Length - newline)
            throw Unsupported();
        return new ArchiveWindowsOriginZone(snapshot, zone, offset);
    }
    public ArchiveOriginSnapshot RaiseTo(int requiredZone)
    {
        ValidateZone(requiredZone);
        if (!DeclaredZone.HasValue)
            throw new InvalidOperationException(
                "An absent mark has no declaration to raise.");
        // Zones are only raised, never lowered; if the declared zone is equal or higher, the
        // original snapshot is returned unchanged.
        if (requiredZone <= DeclaredZone.Value) return Snapshot;
        byte[] bytes = Snapshot.Bytes.ToArray();
        // In UTF-16 little-endian the digit's low byte is its ASCII value and its high byte stays
        // zero, so one byte write serves both encodings.
        bytes[zoneByteOffset] = (byte)('0' + requiredZone);
        return ArchiveOriginSnapshot.Present(
            ArchiveOriginFormat.WindowsZoneIdentifier, bytes);
    }
    public static ArchiveOriginSnapshot ZoneOnly(int declaredZone)
    {
        ValidateZone(declaredZone);
        return ArchiveOriginSnapshot.Present(
            ArchiveOriginFormat.WindowsZoneIdentifier,
            ArchiveWritePolicy.Utf8.GetBytes(
                "[ZoneTransfer]\r\nZoneId=" +
                (char)('0' + declaredZone) + "\r\n"));
    }
    private static bool Space(char c) => c is '\t' or ' ';
    private static void ValidateZone(int zone)
    {
        if (zone < 0 || zone > 4)
            throw new ArchiveWriteException(
                ArchiveWriteReason.InvalidRequest,
                "Only declared Windows zones zero through four are " +
                "supported.");
    }
    /// <summary>
    /// The user-facing wording travels in Data, under the LanteZo.ArchiveUserMessage key.
    /// </summary>
    private static ArchiveWriteException Unsupported() =>
        new(
            ArchiveWriteReason.UnsupportedFeature,
            "The Windows origin mark is ambiguous or uses unsupported " +
            "text/zone features; keep it for review instead of treating " +
            "it as unmarked.")
        {
            Data =
            {
                ["LanteZo.ArchiveUserMessage"] = UnreadableMarkText
            }
        };
}

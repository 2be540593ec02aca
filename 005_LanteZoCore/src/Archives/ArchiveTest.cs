/*
 * Provides the records that carry archive test results and the shared wording for archive test
 * messages. Member and archive names are shortened by CabTexts.ShortName inside curly quotes.
 * Free-form diagnostics are escaped and capped in length. Per-outcome file counts are folded into
 * a single summary sentence.
 */
using LanteZo.Core.Archives.Cab;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Archives;

/// <summary>One severity-tagged test line.</summary>
public sealed record ArchiveTestLine(IssueSeverity Severity, string Member, string Text);

/// <summary>A tested volume with its identity and change token.</summary>
public sealed record ArchiveTestVolume(string Path, string Identity, string ChangeToken);

/// <summary>Wording shared by archive tests.</summary>
internal static class ArchiveTestTexts
{
    internal static string SourceFailed(string name, string detail) => "“" + CabTexts.ShortName(name) + "”: " + detail;
    internal static string CoveredHere(string archive, string name)
        => $"“{CabTexts.ShortName(archive)}” is part of a set that this job tests through “{CabTexts.ShortName(name)}”.";
    internal static string CoveredElsewhere(string archive, string name)
        => $"LanteZo could not confirm that “{CabTexts.ShortName(archive)}” was tested. Test the set through “{CabTexts.ShortName(name)}”.";
    internal static string Detail(string message)
    {
        // A diagnostic may quote a member path, which is not safe to embed verbatim.
        string escaped = DisplayNameEscaping.Escape(message);
        // Escaped text of up to 256 characters is returned unchanged.
        if (escaped.Length <= 256)
        {
            return escaped;
        }

        // Cut only on a complete character.
        int end = 0;
        // Steps one displayed unit at a time, so end always lands on the start of a unit. With 300
        // single-character units, end reaches 255, giving 255 characters plus the ellipsis.
        for (int index = 0; index < escaped.Length; index += DisplayNameEscaping.DisplayedUnit(escaped.AsSpan(index)))
        {
            if (index > 255)
            {
                break;
            }

            end = index;
        }

        return string.Concat(escaped.AsSpan(0, end), "…");
    }

    internal static string Summary(long passed, long decodedOnly, long damaged, long notChecked, long archiveErrors)
    {
        // Zero or negative error counts produce no error clause.
        string summary = archiveErrors switch
        {
            1 => "1 archive could not be fully tested",
            > 1 => FormattableString.Invariant($"{archiveErrors:N0} archives could not be fully tested"),
            _ => ""
        };

        // With no file counts at all, the error clause stands alone, or "Nothing was tested" if
        // there were no errors either.
        if (passed == 0 && decodedOnly == 0 && damaged == 0 && notChecked == 0)
        {
            return archiveErrors > 0 ? summary : "Nothing was tested";
        }

        // The passed count is always listed, even at zero. For example, passed 0 and damaged 2
        // gives "0 files passed, 2 damaged".
        var parts = new List<string> { passed == 1 ? "1 file passed" : FormattableString.Invariant($"{passed:N0} files passed") };
        if (decodedOnly > 0)
        {
            parts.Add(FormattableString.Invariant($"{decodedOnly:N0} decoded but without a checksum"));
        }

        if (damaged > 0)
        {
            parts.Add(FormattableString.Invariant($"{damaged:N0} damaged"));
        }

        if (notChecked > 0)
        {
            parts.Add(FormattableString.Invariant($"{notChecked:N0} not checked"));
        }

        string counts = string.Join(", ", parts);
        // For example, passed 3 and archiveErrors 1 gives "3 files passed. 1 archive could not be
        // fully tested".
        return archiveErrors > 0 ? counts + ". " + summary : counts;
    }
}

internal sealed record LegacyZipRollbackFile(ArchiveObjectVersion Version, string Origin, bool Encrypted);

/// <summary>
/// Reason defaults to null when none is given.
/// </summary>
internal sealed record LegacyZipRollbackResult(bool Restored, bool RebuildRetained, string? Reason = null);
internal sealed record LegacyZipInPlaceResult(bool Published, string? ReviewReason = null, Exception? Failure = null);

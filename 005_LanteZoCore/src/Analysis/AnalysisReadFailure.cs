/*
 * Turns read failures into a reason, reasons into stable codes prefixed enumeration-, those codes
 * back into reasons, and any recorded code into a user-facing title and guidance. Classify looks
 * at the exception type first and then the HResult, Code and Reason convert through one table, and
 * Describe handles table codes by reason and other codes by literal match.
 */
using System.Diagnostics.CodeAnalysis;

#pragma warning disable CA1508

namespace LanteZo.Core.Analysis;

/// <summary>Checked native API failures, excluding cancellation and honest scan-budget limits.</summary>
public static class AnalysisReadFailure
{
    /// <summary>
    /// Returned by Code for Unknown and for any reason without a table entry.
    /// </summary>
    public const string UnknownCode = "enumeration-unavailable";
    private const string Prefix = "enumeration-";

    [SuppressMessage("Style", "IDE0072", Justification = "Unknown remains the explicit fallback.")]
    private static readonly Dictionary<AnalysisReadReason, string> Codes = new()
    {
        [AnalysisReadReason.AccessDenied] = "enumeration-access-denied",
        [AnalysisReadReason.NotFound] = "enumeration-not-found",
        [AnalysisReadReason.InUse] = "enumeration-in-use",
        [AnalysisReadReason.DeviceUnavailable] = "enumeration-device-unavailable",
        [AnalysisReadReason.LinkLoop] = "enumeration-link-loop",
        [AnalysisReadReason.NameTooLong] = "enumeration-name-too-long",
        [AnalysisReadReason.IoError] = "enumeration-io-error"
    };

    public static string Code(Exception error) => Code(Classify(error));

    public static string Code(AnalysisReadReason reason) => Codes.GetValueOrDefault(reason, UnknownCode);

    public static AnalysisReadReason Reason(string code)
    {
        // Codes without the prefix, such as depth-limit, are Unknown here, which sends Describe on
        // to its literal matches.
        if (!code.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return AnalysisReadReason.Unknown;
        }
        // Reverse lookup through the same table, so each table code maps back to the reason that
        // produced it.
        return Codes.FirstOrDefault(pair => pair.Value == code).Key;
    }

    public static AnalysisReadReason Classify(Exception error)
    {
        switch (error)
        {
            // Matched first: an entry that changed while it was read counts as not found, whatever
            // its exception type.
            case AnalysisEntryUnavailableException { State: MeasurementState.Changed }:
                return AnalysisReadReason.NotFound;
            case UnauthorizedAccessException:
                return AnalysisReadReason.AccessDenied;
            // These and PathTooLongException derive from IOException, so they must come before the
            // general IOException case.
            case DirectoryNotFoundException or FileNotFoundException:
                return AnalysisReadReason.NotFound;
            case PathTooLongException:
                return AnalysisReadReason.NameTooLong;
            case IOException io:
            {
                var code = io.HResult;
                // An HResult of the form 0x8007xxxx carries a Win32 error in its low 16 bits; for
                // example 0x80070005 gives 5 and AccessDenied. Otherwise, off Windows, the HResult
                // is read as an errno.
                if (code >>> 16 == 0x8007)
                {
                    return Win32(code & 0xffff);
                }
                return OperatingSystem.IsWindows() ? AnalysisReadReason.Unknown : Errno(code);
            }
            default:
                return AnalysisReadReason.Unknown;
        }
    }

    private static AnalysisReadReason Win32(int code) => code switch
    {
        5 or 1314 => AnalysisReadReason.AccessDenied,
        2 or 3 or 161 => AnalysisReadReason.NotFound,
        32 or 33 => AnalysisReadReason.InUse,
        21 or 53 or 55 or 64 or 67 or 1167 or 1231 => AnalysisReadReason.DeviceUnavailable,
        1921 => AnalysisReadReason.LinkLoop,
        206 => AnalysisReadReason.NameTooLong,
        23 or 483 or 1117 => AnalysisReadReason.IoError,
        _ => AnalysisReadReason.Unknown
    };

    /// <summary>
    /// Values shared across Unix systems come first; the remaining numbers differ between macOS or
    /// FreeBSD and other systems, so each gets its own table.
    /// </summary>
    [SuppressMessage("Style", "IDE0072", Justification = "Unknown remains the explicit fallback.")]
    private static AnalysisReadReason Errno(int errno) => errno switch
    {
        1 or 13 => AnalysisReadReason.AccessDenied,
        2 or 20 => AnalysisReadReason.NotFound,
        16 or 26 => AnalysisReadReason.InUse,
        6 or 19 => AnalysisReadReason.DeviceUnavailable,
        5 => AnalysisReadReason.IoError,
        _ when OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD() => errno switch
        {
            62 => AnalysisReadReason.LinkLoop,
            63 => AnalysisReadReason.NameTooLong,
            60 or 64 or 65 or 70 => AnalysisReadReason.DeviceUnavailable,
            _ => AnalysisReadReason.Unknown
        },
        _ => errno switch
        {
            40 => AnalysisReadReason.LinkLoop,
            36 => AnalysisReadReason.NameTooLong,
            110 or 112 or 113 or 116 => AnalysisReadReason.DeviceUnavailable,
            _ => AnalysisReadReason.Unknown
        }
    };

    /// <summary>
    /// Labels shown to users; any state not listed reads Unknown.
    /// </summary>
    [SuppressMessage("Style", "IDE0072", Justification = "Unknown remains the explicit fallback.")]
    public static string StateWords(MeasurementState state) => state switch
    {
        MeasurementState.Known => "Known",
        MeasurementState.Pending => "Not read yet",
        MeasurementState.Unsupported => "Not supported here",
        MeasurementState.Excluded => "Excluded",
        MeasurementState.Failed => "Could not be read",
        MeasurementState.Changed => "Changed while read",
        _ => "Unknown"
    };

    /// <summary>Neutral summary for an already safely coded issue; callers bound the escaped code.</summary>
    public static string Recorded(AnalysisIssue issue, int maximum = 256)
        => "Recorded as " + AnalysisNames.Display(issue.Code, maximum) + " · " + StateWords(issue.State) + ".";

    [SuppressMessage("Style", "IDE0072", Justification = "Unknown remains the explicit fallback.")]
    public static (string Title, string Guidance) Describe(string code)
    {
        // Table codes are described by reason; any other code falls through to the literal matches
        // below, and unmatched codes get a generic rescan message.
        switch (Reason(code))
        {
            case AnalysisReadReason.AccessDenied:
                return ("Access denied", "Your account cannot read it. Check its permissions, or analyze it as a user who can.");
            case AnalysisReadReason.NotFound:
                return ("Gone during the scan", "It was removed or renamed while the scan ran. Rescan to record it as it is now.");
            case AnalysisReadReason.InUse:
                return ("In use", "Another program had it locked. Rescan it when that program is done.");
            case AnalysisReadReason.DeviceUnavailable:
                return ("Drive or share unavailable", "Reconnect the drive or network share, then rescan.");
            case AnalysisReadReason.LinkLoop:
                return ("Link loop", "Its links lead back into themselves; LanteZo does not follow them.");
            case AnalysisReadReason.NameTooLong:
                return ("Path too long", "The path is longer than the system allows here.");
            case AnalysisReadReason.IoError:
                return ("Read error", "The drive reported an input/output error. Check the drive before relying on it.");
        }
        return code switch
        {
            "device-not-responding" => ("Drive not responding", "The drive stopped answering during the scan. Rescan when it responds."),
            "memory-or-observation-limit" => ("Scan limit reached", "The scan stopped at its memory or entry limit."),
            "source-changed-or-boundary" or "changed-during-observation" or "allocation-changed-during-observation"
                or "extra-data-changed-during-observation" => (
                    "Changed during the scan",
                    "It changed while the scan read it. Rescan to record it as it is now."
                ),
            "entry-changed-before-observation" => (
                "Gone during the scan",
                "It was removed or replaced before the scan read it. Rescan to record it as it is now."
            ),
            "entry-metadata-unavailable" => ("Details unavailable", "Its size and dates could not be read. Rescan to try again."),
            "depth-limit" => ("Too deep", "LanteZo stops a scan 256 folders down."),
            "analysis-io-stopped" => (
                "Scan stopped",
                "The scan stopped before reading it. Rescan to read it."
            ),
            _ => ("Couldn't be read", "Rescan to try again.")
        };
    }
}

/*
 * Turns permission enum values into the fixed English wording that frontends display. Verdict and
 * Verification are switch expressions that fall back to a general phrase for any value they do not
 * list. Sections splits a flags value into a comma-separated list of part names, following the
 * order of the Parts table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanteZo.Core.Permissions;

/// <summary>User-facing vocabulary shared by every frontend.</summary>
public static class PermissionWords
{
    /// <summary>
    /// The order of this table sets the order of labels in Sections output.
    /// </summary>
    private static readonly (PermissionSections Flag, string Label)[] Parts =
    [
        (PermissionSections.Owner, "owner"),
        (PermissionSections.Group, "group"),
        (PermissionSections.Mode, "mode"),
        (PermissionSections.Access, "access rules"),
        (PermissionSections.Defaults, "default rules"),
        (PermissionSections.Inheritance, "inheritance"),
        (PermissionSections.Audit, "audit rules"),
        (PermissionSections.Flags, "flags"),
        (PermissionSections.VolumePolicy, "volume policy"),
        (PermissionSections.Times, "times"),
        (PermissionSections.FileCapabilities, "file capabilities")];

    /// <summary>Maps a verdict to review vocabulary.</summary>
    public static string Verdict(PermissionVerdict verdict) => verdict switch
    {
        PermissionVerdict.Verified => "Verified changed",
        PermissionVerdict.AlreadyMatching => "Already matched",
        PermissionVerdict.AppliedWithFolderDrift => "Applied while the folder changed",
        PermissionVerdict.Partial => "Partially applied",
        PermissionVerdict.FailedBeforeChange => "Failed before change",
        PermissionVerdict.Conflict => "Reviewed state changed",
        PermissionVerdict.Uncertain => "Outcome uncertain",
        PermissionVerdict.Skipped => "Skipped",
        _ => "Unattempted"
    };

    /// <summary>Register verification meaning for the root object or descendant entry.</summary>
    public static string Verification(PermissionVerification verification, bool propagation = false) =>
        verification switch
        {
            PermissionVerification.SameObject =>
                propagation ? "same root read back" : "same object read back",
            PermissionVerification.ServerPath => "server path read back",
            PermissionVerification.Unavailable => "read-back unavailable",
            _ => "no call dispatched"
        };

    /// <summary>Strict meaning of each identity and policy register.</summary>
    public static string Sections(PermissionSections sections)
    {
        // Gives wording for an empty value instead of returning an empty string.
        if (sections == PermissionSections.None) return "no part";
        var known = PermissionSections.None;
        var labels = new List<string>();
        foreach (var (flag, label) in Parts)
        {
            // Builds up every flag the table knows so that unlisted bits can be found afterwards.
            known |= flag;
            // Example: Mode | Access yields "mode, access rules", because mode comes before access
            // in the table.
            if ((sections & flag) != 0) labels.Add(label);
        }
        // Bits that no table entry covers stay set here.
        var unknown = sections & ~known;
        // Unknown bits are shown together as a single hex value after the known labels.
        if (unknown != 0) labels.Add($"other parts (0x{(uint)unknown:X})");
        return string.Join(", ", labels);
    }
}

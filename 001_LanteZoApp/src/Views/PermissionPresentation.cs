/*
 * Turns raw security values into display text: Windows access masks, inheritance flags, ACE types,
 * integrity label SIDs and policy bits, and Unix mode bits. WindowsAccess gives one summary by
 * exact comparison against preset masks, while WindowsRights lists every set bit, so the two views
 * of one mask can differ. WindowsAppliesTo and WindowsSource read only the entry's flags byte.
 * WellKnownWindowsName reuses IntegrityLabel for S-1-16 SIDs. No method keeps state; the private
 * constants are the only thing they share.
 */
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Permissions;

namespace LanteZo.App.Views;

/// <summary>
/// The plain-language rendering of access masks, applies-to flags and integrity labels.
/// This is presentation policy only: the raw values stay visible in the component itself.
/// </summary>
internal static class PermissionPresentation
{
    /// <summary>
    /// File access mask bits. WindowsRights tests each one, and their union decides which bits
    /// count as known rights.
    /// </summary>
    private const uint ReadData = 0x0001;
    private const uint WriteData = 0x0002;
    private const uint AppendData = 0x0004;
    private const uint ReadEa = 0x0008;
    private const uint WriteEa = 0x0010;
    private const uint Execute = 0x0020;
    private const uint DeleteChild = 0x0040;
    private const uint ReadAttributes = 0x0080;
    private const uint WriteAttributes = 0x0100;
    private const uint Delete = 0x00010000;
    private const uint ReadControl = 0x00020000;

    private const uint WriteDac = 0x00040000;

    private const uint WriteOwner = 0x00080000;
    private const uint Synchronize = 0x00100000;
    private const uint AccessSystemSecurity = 0x01000000;

    /// <summary>
    /// The exact write bundle that WindowsAccess compares against, alone or combined with the read
    /// and read-and-execute presets.
    /// </summary>
    private const uint WriteSet = WriteData | WriteEa | WriteAttributes | AppendData | Synchronize;

    /// <summary>
    /// Inheritance bits of an ACE flags byte, read by WindowsAccess, WindowsAppliesTo and
    /// WindowsSource.
    /// </summary>
    private const byte ObjectInheritAce = 0x01;
    private const byte ContainerInheritAce = 0x02;
    private const byte NoPropagateInheritAce = 0x04;
    private const byte InheritOnlyAce = 0x08;
    private const byte InheritedAce = 0x10;

    /// <summary>
    /// ACE type bytes matched in AuditType.
    /// </summary>
    private const byte TypeSystemAudit = 0x02;
    private const byte TypeSystemMandatoryLabel = 0x11;

    /// <summary>
    /// Mandatory label policy bits read by IntegrityLabel; any other bits in the label mask are
    /// ignored.
    /// </summary>
    private const uint LabelNoWriteUp = 0x1;
    private const uint LabelNoReadUp = 0x2;
    private const uint LabelNoExecuteUp = 0x4;

    /// <summary>
    /// A single plain-language access level: the well-known ones that match exactly (with
    /// synchronize always counted as granted), otherwise "Special".
    /// </summary>
    internal static string WindowsAccess(uint mask, byte flags, bool directory)
    {
        // ORing in Synchronize makes masks that differ only in that bit give the same answer, so
        // every comparison below is exact on all the other bits.
        uint rights = WindowsFileAccessRights.MapGeneric(mask) | Synchronize;

        uint read = WindowsFileAccessRights.PresetMask(WindowsFileAccessPreset.Read);
        uint readExecute = WindowsFileAccessRights.PresetMask(WindowsFileAccessPreset.ReadExecute);

        // Each test is an exact equality, so a mask with one extra or missing bit falls through to
        // "Special".
        if (rights == WindowsFileAccessRights.PresetMask(WindowsFileAccessPreset.Full))
        {
            return "Full control";
        }

        if (rights == WindowsFileAccessRights.PresetMask(WindowsFileAccessPreset.Modify))
        {
            return "Modify";
        }

        if (rights == readExecute)
        {
            // A folder entry that inherits to subfolders but not to files reads as "List folder
            // contents". For example, flags 0x02 gives that wording, while 0x03 or 0x00 gives
            // "Read and execute".
            return directory && (flags & (ObjectInheritAce | ContainerInheritAce)) == ContainerInheritAce
                ? "List folder contents"
                : "Read and execute";
        }

        if (rights == read)
        {
            return "Read";
        }

        // Read permissions alongside the write rights still counts as plain write.
        if ((rights & ~ReadControl) == WriteSet)
        {
            // This is reached only when no preset matched exactly, so a mask holding the full read
            // preset plus the write bundle is caught by the next test, not by this one.
            return "Write";
        }

        if (rights == (read | WriteSet))
        {
            return "Read and write";
        }

        if (rights == (readExecute | WriteSet))
        {
            return "Read, write and execute";
        }

        return "Special";
    }

    /// <summary>
    /// Every right named, in the feature detail's own wording, with the directory wording used for
    /// the two execute-shared names: a file is data you may execute, a folder is something you may
    /// traverse.
    /// </summary>
    internal static IReadOnlyList<string> WindowsRights(uint mask, bool directory)
    {
        // Unlike WindowsAccess, Synchronize is not forced on here, so it is listed only when the
        // mapped mask actually carries it.
        uint rights = WindowsFileAccessRights.MapGeneric(mask);
        var names = new List<string>();

        // Closes over rights, names and directory; names come out in the order of the calls below,
        // not in bit order.
        void Add(uint bit, string file, string folder)
        {
            if ((rights & bit) != 0)
            {
                names.Add(directory ? folder : file);
            }
        }

        Add(ReadData, "Read data", "List folder");
        Add(WriteData, "Write data", "Create files");
        Add(AppendData, "Append data", "Create folders");
        Add(Execute, "Execute file", "Traverse folder");
        Add(ReadAttributes, "Read attributes", "Read attributes");
        Add(ReadEa, "Read extended attributes", "Read extended attributes");
        Add(WriteAttributes, "Write attributes", "Write attributes");
        Add(WriteEa, "Write extended attributes", "Write extended attributes");
        Add(DeleteChild, "Delete children", "Delete subfolders and files");
        Add(Delete, "Delete", "Delete");
        Add(ReadControl, "Read permissions", "Read permissions");
        Add(WriteDac, "Change permissions", "Change permissions");
        Add(WriteOwner, "Take ownership", "Take ownership");
        Add(Synchronize, "Synchronize", "Synchronize");
        Add(AccessSystemSecurity, "Access audit rules", "Access audit rules");

        // Anything no table names yet is never dropped.
        uint unknown = rights & ~(ReadData | WriteData | AppendData | ReadEa | WriteEa | Execute | DeleteChild | ReadAttributes | WriteAttributes | Delete | ReadControl | WriteDac | WriteOwner | Synchronize | AccessSystemSecurity);
        // For example, a mapped mask of 0x00200000 matches none of the named bits and yields
        // "Other rights 0x00200000", padded to eight hex digits.
        if (unknown != 0)
        {
            names.Add($"Other rights 0x{unknown:X8}");
        }

        return names;
    }

    /// <summary>
    /// Where the access applies. Every combination of the two inherit flags and inherit-only has a
    /// distinct meaning; an inherit-only entry with neither inherit flag cannot target anything at all.
    /// </summary>
    internal static string WindowsAppliesTo(byte flags, bool directory)
    {
        // For a file the flags are not consulted at all.
        if (!directory)
        {
            return "This file";
        }

        bool files = (flags & ObjectInheritAce) != 0;
        bool subfolders = (flags & ContainerInheritAce) != 0;
        bool oneLevel = (flags & NoPropagateInheritAce) != 0;
        bool inheritOnly = (flags & InheritOnlyAce) != 0;

        // The tuple switch covers all eight combinations of the three flags, so no default arm is
        // needed.
        string where = (files, subfolders, inheritOnly) switch
        {
            (false, false, false) => "This folder only",
            (false, false, true) => "Nothing (inherit only, no targets)",
            (false, true, false) => "This folder and subfolders",
            (false, true, true) => "Subfolders only",
            (true, false, false) => "This folder and files",
            (true, false, true) => "Files only",
            (true, true, false) => "This folder, subfolders and files",
            (true, true, true) => "Subfolders and files only",
        };

        // The one-level suffix is added only when some inherit flag is set. For example, flags
        // 0x06 on a folder gives "This folder and subfolders, one level".
        return oneLevel && (files || subfolders) ? where + ", one level" : where;
    }

    internal static string WindowsSource(byte flags)
    {
        // Only the inherited bit is tested; all other flags have no bearing on the source.
        return (flags & InheritedAce) != 0 ? "Inherited" : "Explicit";
    }

    internal static string WindowsType(WindowsAce entry)
    {
        // Anything other than allow or deny shows its raw type byte as two hex digits.
        return entry.Kind switch
        {
            WindowsAceKind.Allow => "Allow",
            WindowsAceKind.Deny => "Deny",
            _ => $"Other (type 0x{entry.Type:X2})",
        };
    }

    /// <summary>
    /// What an audit entry logs: an operation counts at the end that these outcomes name, so the
    /// two flags together are a real third case rather than an error.
    /// </summary>
    internal static string AuditType(WindowsAuditAce entry)
    {
        // Arms are tried in order, so the both-outcomes guard must come before the single-outcome
        // guards, or it would never match. A label type ignores the outcome flags entirely.
        return entry.Type switch
        {
            TypeSystemAudit
                when entry.AuditsSuccess && entry.AuditsFailure => "Audit success and failure",
            TypeSystemAudit
                when entry.AuditsSuccess => "Audit success",
            TypeSystemAudit when entry.AuditsFailure => "Audit failure",
            TypeSystemAudit => "Audit (no outcome)",
            TypeSystemMandatoryLabel => "Integrity label",
            _ => $"Other (type 0x{entry.Type:X2})",
        };
    }

    internal static string IntegrityLabel(string sid, uint mask)
    {
        // An unrecognised SID is returned unchanged as the level text.
        string level = sid switch
        {
            "S-1-16-0" => "Untrusted",
            "S-1-16-4096" => "Low",
            "S-1-16-8192" => "Medium",
            "S-1-16-8448" => "Medium plus",
            "S-1-16-12288" => "High",
            "S-1-16-16384" => "System",
            "S-1-16-20480" => "Protected process",
            _ => sid,
        };

        // Postures appear in a fixed order. For example, "S-1-16-4096" with mask 0x3 gives "Low
        // (no write up, no read up)", and with mask 0 just "Low".
        var postures = new List<string>();
        if ((mask & LabelNoWriteUp) != 0)
        {
            postures.Add("no write up");
        }

        if ((mask & LabelNoReadUp) != 0)
        {
            postures.Add("no read up");
        }

        if ((mask & LabelNoExecuteUp) != 0)
        {
            postures.Add("no execute up");
        }

        return postures.Count == 0 ? level : $"{level} ({string.Join(", ", postures)})";
    }

    /// <summary>
    /// The name Windows would show in place of a well-known SID, or null when this table has no
    /// such name. Used only to spot a lie in a terse, self-reported name; it is never invented for
    /// anything else.
    /// </summary>
    internal static string? WellKnownWindowsName(string sid)
    {
        // Matching is exact and case-sensitive, so a SID written with different letter case falls
        // through to the prefix test below.
        switch (sid)
        {
            case "S-1-1-0": return "Everyone";
            case "S-1-2-0": return "LOCAL";
            case "S-1-3-0": return "CREATOR OWNER";
            case "S-1-3-1": return "CREATOR GROUP";
            case "S-1-3-4": return "OWNER RIGHTS";
            case "S-1-5-1": return "DIALUP";
            case "S-1-5-2": return "NETWORK";
            case "S-1-5-3": return "BATCH";
            case "S-1-5-4": return "INTERACTIVE";
            case "S-1-5-6": return "SERVICE";
            case "S-1-5-7": return "ANONYMOUS LOGON";
            case "S-1-5-9": return "ENTERPRISE DOMAIN CONTROLLERS";
            case "S-1-5-10": return "SELF";
            case "S-1-5-11": return "Authenticated Users";
            case "S-1-5-12": return "RESTRICTED";
            case "S-1-5-13": return "TERMINAL SERVER USER";
            case "S-1-5-14": return "REMOTE INTERACTIVE LOGON";
            case "S-1-5-15": return "This Organization";
            case "S-1-5-17": return "IUSR";
            case "S-1-5-18": return "SYSTEM";
            case "S-1-5-19": return "LOCAL SERVICE";
            case "S-1-5-20": return "NETWORK SERVICE";
            case "S-1-5-32-544": return "Administrators";
            case "S-1-5-32-545": return "Users";
            case "S-1-5-32-546": return "Guests";
            case "S-1-5-32-547": return "Power Users";
            case "S-1-5-32-551": return "Backup Operators";
            case "S-1-5-32-555": return "Remote Desktop Users";
            case "S-1-5-32-568": return "IIS_IUSRS";
            case "S-1-5-80-0": return "ALL SERVICES";
            case "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464": return "TrustedInstaller";
            case "S-1-15-2-1": return "ALL APPLICATION PACKAGES";
            case "S-1-15-2-2": return "ALL RESTRICTED APPLICATION PACKAGES";
            case "S-1-15-3-1024-1065365936-1281604716-3511738428-1654721687-432734479-3232135806-4053264122-3456934681": return "Internet Explorer AppContainer";
        }

        // Any S-1-16- SID gets a name: "S-1-16-8192" becomes "Medium Mandatory Level", and an
        // unlisted S-1-16- SID gives the SID itself followed by " Mandatory Level".
        return sid.StartsWith("S-1-16-", StringComparison.Ordinal)
            ? IntegrityLabel(sid, 0) + " Mandatory Level"
            : null;
    }

    /// <summary>
    /// The shift selects one three-bit class within the mode. For example, mode 0x1ED with shift 3
    /// tests 0x20, 0x10 and 0x08, finds the first and third set, and returns "Read, execute".
    /// </summary>
    internal static string UnixClassRights(ushort mode, int shift)
    {
        var parts = new List<string>();
        if ((mode & (4 << shift)) != 0)
        {
            parts.Add("read");
        }

        if ((mode & (2 << shift)) != 0)
        {
            parts.Add("write");
        }

        if ((mode & (1 << shift)) != 0)
        {
            parts.Add("execute");
        }

        // The empty case returns early, which also keeps words[0] below from indexing an empty
        // string.
        if (parts.Count == 0)
        {
            return "None";
        }

        string words = string.Join(", ", parts);
        // Only the first letter is capitalised, so later words stay lower case.
        return char.ToUpperInvariant(words[0]) + words[1..];
    }

    /// <summary>
    /// Returns an empty list when none of the three special bits is set; names follow the fixed
    /// order user ID, group ID, sticky.
    /// </summary>
    internal static IReadOnlyList<string> UnixSpecialBits(ushort mode)
    {
        var bits = new List<string>();
        if ((mode & 0x800) != 0)
        {
            bits.Add("Set user ID");
        }

        if ((mode & 0x400) != 0)
        {
            bits.Add("Set group ID");
        }

        if ((mode & 0x200) != 0)
        {
            bits.Add("Sticky");
        }

        return bits;
    }
}

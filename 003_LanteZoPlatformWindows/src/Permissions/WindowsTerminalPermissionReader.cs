using LanteZo.Core.Permissions;
using LanteZo.Core.Records;
using LanteZo.Core.Resources;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// Reads a local item's Windows security for the terminal and names access masks and inheritance
/// flags as the Windows security dialog does: the standard levels first, "Special" for any other
/// set, each right by name, and what an inheritable rule applies to.
/// </summary>
internal static class WindowsTerminalPermissionReader
{
    private const uint ReadData = 0x1, WriteData = 0x2, AppendData = 0x4, ReadEa = 0x8, WriteEa = 0x10, Execute = 0x20,
        DeleteChild = 0x40, ReadAttributes = 0x80, WriteAttributes = 0x100, Delete = 0x10000, ReadControl = 0x20000,
        WriteDac = 0x40000, WriteOwner = 0x80000, Synchronize = 0x100000;
    private const uint Write = WriteData | AppendData | WriteEa | WriteAttributes | Synchronize | ReadControl;

    /// <summary>
    /// Inspects the selected local item, bound to the object its listing named. Folders may be read
    /// in folder-only mode, which leaves out the audit rules.
    /// </summary>
    internal static PermissionInspection Inspect(ItemRef source, FileDetailsSnapshot properties,
        CancellationToken cancellation, bool folderOnly = false)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows permissions are read on Windows only.");
        var path = source.FileSystemPath ?? throw new NotSupportedException("Select a local file or folder.");
        if (!string.Equals(Path.GetFullPath(properties.Path), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            throw new IOException("The item's properties describe another path. Read them again.");
        var folder = source.Kind == EntryKind.Directory;
        var subject = new PermissionSubject(source.Parent, path, path,
            new PermissionAuthority(PermissionAuthorityKind.Local, "local", 0),
            folder ? PermissionObjectKind.Directory : PermissionObjectKind.RegularFile, PermissionLinkPolicy.Inspect);
        var sections = PermissionSections.Identity | PermissionSections.Owner | PermissionSections.PrimaryGroup
            | PermissionSections.Access | PermissionSections.Inheritance
            | (folderOnly ? PermissionSections.None : PermissionSections.Audit);
        IPermissionService service = new WindowsPermissionService();
        return service.Inspect(subject, sections, cancellation);
    }

    /// <summary>The standard level a mask grants, or "Special".</summary>
    internal static string DescribeAccess(uint mask, byte flags, bool folder)
    {
        var rights = WindowsFileAccessRights.MapGeneric(mask);
        if ((rights & WindowsFileAccessRights.Known) == WindowsFileAccessRights.Known) return "Full control";
        if (rights == WindowsFileAccessRights.PresetMask(WindowsFileAccessPreset.Modify)) return "Modify";
        if (rights == WindowsFileAccessRights.PresetMask(WindowsFileAccessPreset.ReadAndExecute))
            // On a folder, read and execute for subfolders only is the "List folder contents" level.
            return folder && (flags & 0x3) == 0x2 ? "List folder contents" : "Read & execute";
        if (rights == WindowsFileAccessRights.PresetMask(WindowsFileAccessPreset.Read)) return "Read";
        if (rights == Write) return "Write";
        if (rights == (Write | WindowsFileAccessRights.PresetMask(WindowsFileAccessPreset.Read))) return "Read & write";
        return "Special";
    }

    /// <summary>Every right the mask grants, by the name Windows gives it on a file or a folder.</summary>
    internal static IEnumerable<string> DescribeRights(uint mask, bool folder)
    {
        var rights = WindowsFileAccessRights.MapGeneric(mask);
        (uint Bit, string File, string Folder)[] names =
        [
            (Execute, "Execute file", "Traverse folder"),
            (ReadData, "Read data", "List folder"),
            (ReadAttributes, "Read attributes", "Read attributes"),
            (ReadEa, "Read extended attributes", "Read extended attributes"),
            (WriteData, "Write data", "Create files"),
            (AppendData, "Append data", "Create folders"),
            (WriteAttributes, "Write attributes", "Write attributes"),
            (WriteEa, "Write extended attributes", "Write extended attributes"),
            (DeleteChild, "Delete subfolders and files", "Delete subfolders and files"),
            (Delete, "Delete", "Delete"),
            (ReadControl, "Read permissions", "Read permissions"),
            (WriteDac, "Change permissions", "Change permissions"),
            (WriteOwner, "Take ownership", "Take ownership"),
            (Synchronize, "Synchronize", "Synchronize"),
        ];
        foreach (var (bit, file, directory) in names)
            if ((rights & bit) != 0) yield return folder ? directory : file;
        var unknown = rights & ~WindowsFileAccessRights.Known;
        if (unknown != 0) yield return "Other rights 0x" + unknown.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>What a rule with these ACE flags applies to.</summary>
    internal static string DescribeAppliesTo(byte flags, bool folder)
    {
        if (!folder) return "this file only";
        var objects = (flags & 0x1) != 0;
        var containers = (flags & 0x2) != 0;
        var inheritOnly = (flags & 0x8) != 0;
        var noPropagate = (flags & 0x4) != 0;
        var target = (objects, containers) switch
        {
            (false, false) => "this folder only",
            (true, true) => inheritOnly ? "subfolders and files only" : "this folder, subfolders and files",
            (false, true) => inheritOnly ? "subfolders only" : "this folder and subfolders",
            (true, false) => inheritOnly ? "files only" : "this folder and files",
        };
        return noPropagate && (objects || containers) ? target + " (one level)" : target;
    }
}

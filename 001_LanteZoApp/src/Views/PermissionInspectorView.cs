using Avalonia.Controls;
using Avalonia.Controls.Templates;
using LanteZo.Core.Permissions;

namespace LanteZo.App.Views;

/// <summary>
/// The permission inspector that hosts the mode, ACL and audit editors: the pieces the editors
/// share for listing entries and naming Darwin rights.
/// </summary>
internal sealed partial class PermissionInspectorView : StackPanel
{
    /// <summary>
    /// Darwin access rights in kauth bit order, each named for a folder or for a file: the bits an
    /// entry may carry that an editor can change.
    /// </summary>
    private static readonly (uint Bit, string Folder, string File)[] Rights =
    [
        (1u << 1, "List folder", "Read data"),
        (1u << 2, "Add file", "Write data"),
        (1u << 3, "Search", "Execute"),
        (1u << 4, "Delete", "Delete"),
        (1u << 5, "Add subfolder", "Append data"),
        (1u << 6, "Delete child", "Delete child"),
        (1u << 7, "Read attributes", "Read attributes"),
        (1u << 8, "Write attributes", "Write attributes"),
        (1u << 9, "Read extended attributes", "Read extended attributes"),
        (1u << 10, "Write extended attributes", "Write extended attributes"),
        (1u << 11, "Read security", "Read security"),
        (1u << 12, "Write security", "Write security"),
        (1u << 13, "Change owner", "Change owner"),
        (1u << 20, "Synchronize", "Synchronize"),
    ];

    private static readonly (uint Bit, string Label)[] Inheritance =
    [
        (0x10u, "inherited"),
        (0x20u, "inherit to files"),
        (0x40u, "inherit to folders"),
        (0x80u, "limit inheritance"),
        (0x100u, "inherit only"),
    ];

    /// <summary>
    /// A panel that lays out every row of an entry list, so that assistive technology counts and
    /// reaches all entries, not only those scrolled into view.
    /// </summary>
    internal static ITemplate<Panel?> AllRows() => new FuncTemplate<Panel?>(() => new StackPanel());

    /// <summary>The editable Darwin rights with their names for a folder or a file.</summary>
    internal static IEnumerable<(uint Bit, string Label)> DarwinRights(bool directory) =>
        Rights.Select(right => (right.Bit, directory ? right.Folder : right.File));

    /// <summary>One Darwin entry as a line: allow or deny, the account, its rights and inheritance.</summary>
    internal static string DarwinRule(DarwinAce entry, bool directory)
    {
        string kind = entry.Kind switch
        {
            DarwinAceKind.Allow => "Allow",
            DarwinAceKind.Deny => "Deny",
            DarwinAceKind.InheritedDeny => "Deny (inherited)",
            _ => "Unknown entry",
        };
        var rights = DarwinRights(directory).Where(right => (entry.Rights & right.Bit) != 0).Select(right => right.Label.ToLowerInvariant()).ToList();
        uint unnamed = entry.Rights & ~Rights.Aggregate(0u, (all, right) => all | right.Bit);
        if (unnamed != 0) rights.Add($"other rights 0x{unnamed:X}");
        var inheritance = Inheritance.Where(flag => (entry.Flags & flag.Bit) != 0).Select(flag => flag.Label).ToArray();
        return $"{kind} {entry.Principal.DisplayId}: {(rights.Count == 0 ? "no rights" : string.Join(", ", rights))}"
            + (inheritance.Length == 0 ? "" : " · " + string.Join(", ", inheritance));
    }
}

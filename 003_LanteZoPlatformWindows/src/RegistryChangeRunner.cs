using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Platform.Windows;

/// <summary>Describes Registry changes for the job list, checks where a subtree may be copied, and applies them.</summary>
public static partial class RegistryChangeRunner
{
    /// <summary>One line naming the change, the value or key and where it happens.</summary>
    public static string Describe(RegistryChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        var name = change.Name.Length == 0 ? "(Default)" : change.Name;
        var key = "reg:" + change.Key.Path;
        var target = change.TargetKey is { } targetKey
            ? "reg:" + targetKey.Path + "\\" + (change.TargetName ?? change.Name)
            : change.TargetName;
        return change.Action switch
        {
            RegistryAction.Set when change.Expected is null => $"Create Registry value {name} in {key}",
            RegistryAction.Set => $"Set Registry value {name} in {key}",
            RegistryAction.Delete => $"Delete Registry value {name} from {key}",
            RegistryAction.CreateKey => $"Create Registry key {name} in {key}",
            RegistryAction.RenameKey => $"Rename Registry key {key}\\{name} to {change.TargetName}",
            RegistryAction.CopyValue => $"Copy Registry value {name} from {key} to {target}",
            RegistryAction.MoveValue => $"Move Registry value {name} from {key} to {target}",
            RegistryAction.CopyKey => $"Copy Registry key {key}\\{name} to {target}",
            RegistryAction.DeleteKey => $"Delete Registry key {key}\\{name} and its subtree",
            _ => $"Change Registry {key}\\{name}",
        };
    }

    /// <summary>
    /// True when the target key is the copied key itself or lies below it, in the same view: a copy
    /// there would copy into itself.
    /// </summary>
    public static bool CopyTargetWithinSource(Location sourceParent, string name, Location targetParent)
    {
        ArgumentNullException.ThrowIfNull(sourceParent);
        ArgumentNullException.ThrowIfNull(targetParent);
        if (sourceParent.Scheme != "reg" || targetParent.Scheme != "reg") return false;
        // Another view may redirect to the same key, so only an explicit 32 against 64 differs.
        if (sourceParent.Session is "32" or "64" && targetParent.Session is "32" or "64"
            && sourceParent.Session != targetParent.Session) return false;
        var source = sourceParent.Path.TrimEnd('\\') + "\\" + name;
        var target = targetParent.Path.TrimEnd('\\');
        return target.Equals(source, StringComparison.OrdinalIgnoreCase)
            || target.StartsWith(source + "\\", StringComparison.OrdinalIgnoreCase);
    }
}

namespace LanteZo.Core.Permissions;

/// <summary>Which objects a permission draft, component or row reaches.</summary>
public enum PermissionScope
{
    /// <summary>The selected objects themselves, nothing below them.</summary>
    Objects,
    Object = Objects,
    SingleObject = Objects,
    Self = Objects,
    TargetOnly = Objects,
    OriginalItem = Objects,
    CurrentView,
    BindingRoot,
    TreeRoot,
    TreeDescendant,
    DefaultsForNewChildren,
    ResetTree,
    ReviewedTree,
    NativePropagation,
    PropagateInheritanceToRenamedDescendants,
    SelectedAndDescendants,
    DescendantsAndTheirChildren,
    ResetAccessControlListsOnDescendants,
    RefreshInheritedAccessRulesOnDescendants,
    RecursiveMode,
    RecursiveAclReset,
    VolumePolicy,
}

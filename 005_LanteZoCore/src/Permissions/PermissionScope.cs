namespace LanteZo.Core.Permissions;

/// <summary>
/// Which objects a permission draft, component or operation reaches. The platform routes name
/// the same few scopes in their own words; those names are aliases of the scope they mean.
/// </summary>
public enum PermissionScope
{
    /// <summary>The selected objects themselves, nothing below them.</summary>
    Objects,
    Object = Objects,
    SingleObject = Objects,
    Self = Objects,
    TargetOnly = Objects,
    OriginalItem = Objects,
    CurrentView = Objects,
    BindingRoot = Objects,
    /// <summary>The default ACL that new children of a folder inherit.</summary>
    DefaultsForNewChildren,
    /// <summary>A captured tree whose every entry gets its own reviewed change.</summary>
    ReviewedTree,
    RecursiveMode = ReviewedTree,
    SelectedAndDescendants = ReviewedTree,
    TreeRoot = ReviewedTree,
    RefreshInheritedAccessRulesOnDescendants = ReviewedTree,
    /// <summary>A captured tree whose descendants are reset from a retained source folder.</summary>
    ResetTree,
    RecursiveAclReset = ResetTree,
    DescendantsAndTheirChildren = ResetTree,
    TreeDescendant = ResetTree,
    ResetAccessControlListsOnDescendants = ResetTree,
    /// <summary>The platform propagates inheritance itself from one changed folder.</summary>
    NativePropagation,
    PropagateInheritanceToRenamedDescendants = NativePropagation,
    /// <summary>The policy of the volume that holds the object.</summary>
    VolumePolicy,
}

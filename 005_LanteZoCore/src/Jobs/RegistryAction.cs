namespace LanteZo.Core.Jobs;

/// <summary>What one registry change does. Several names stand for one action, as the screens that make them call it.</summary>
public enum RegistryAction
{
    /// <summary>Creates or sets a value.</summary>
    Set,
    /// <summary>Deletes a value.</summary>
    Delete,
    CreateKey,
    RenameKey,
    CopyValue,
    /// <summary>Moves a value to another name or key.</summary>
    MoveValue,
    CopyKey,
    /// <summary>Deletes a key and its subtree.</summary>
    DeleteKey,

    Create = Set,
    EditValue = Set,
    DeleteValue = Delete,
    RenameValue = MoveValue,
}

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>The rights a reviewed access grant gives, in the order the grant form cycles them.</summary>
public enum WindowsGrantPreset
{
    Read,
    ReadAndExecute,
    Modify,
    FullControl,
    ReadOnly = Read,
    ReadExecute = ReadAndExecute,
}

/// <summary>The standard file access levels, in the order the access editor lists them.</summary>
public enum WindowsFileAccessPreset
{
    Read,
    ReadAndExecute,
    Modify,
    FullControl,
    ReadExecute = ReadAndExecute,
    Full = FullControl,
}

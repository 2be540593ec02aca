namespace LanteZo.Transfers;

/// <summary>What a selected root of a local delete is, as its own (unfollowed) metadata says.</summary>
public enum LocalDeleteRootKind
{
    /// <summary>A regular file; its size counts.</summary>
    File,

    /// <summary>A folder; a permanent delete counts what it holds.</summary>
    Folder,

    /// <summary>A link or junction, removed by its name; its target stays.</summary>
    NameOnly,

    /// <summary>The name the review draws a link root by.</summary>
    Link = NameOnly,

    /// <summary>A device, socket, pipe or other entry that is no file or folder.</summary>
    Unsupported,

    /// <summary>The name the review draws a special entry by.</summary>
    Special = Unsupported,
}

namespace LanteZo.App.Services;

/// <summary>The file managers whose settings, workspaces and bookmarks can be imported.</summary>
internal enum ImportSource
{
    TotalCommander,
    DoubleCommander,
    FarManager,
    Salamander,
}

/// <summary>The preferences an import can carry over, each to one LanteZo setting.</summary>
internal enum ImportedPreference
{
    ShowHidden,
    DirectoriesFirst,
    NaturalSort,
    Toolbar,
    FunctionKeys,
    CommandLine,
}

/// <summary>How well an import knows which side each imported panel stood on.</summary>
internal enum ImportedPanelOrder
{
    /// <summary>Which side each panel stood on is known.</summary>
    Known,
    /// <summary>One panel was found, and not which side it stood on.</summary>
    SingleSideUnknown,
    /// <summary>Only tabs were found, no side to place them on.</summary>
    TabsOnly,
    /// <summary>Both panels were found, and not which side each stood on.</summary>
    Unknown,
}

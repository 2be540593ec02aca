namespace LanteZo.Core.Compare;

/// <summary>Which spelling of a name a folder tells apart: the key two names must share to be one name there.</summary>
public enum NameKey
{
    /// <summary>Every spelling is its own name.</summary>
    Exact,
    /// <summary>Names meet after canonical decomposition; case still tells them apart.</summary>
    Canonical,
    /// <summary>Names meet after decomposition, case folding and dropping default ignorables.</summary>
    Wide,
    /// <summary>The folder's rule could not be decided.</summary>
    Undecidable,
}

/// <summary>What the name check says about one name written into a folder.</summary>
public enum NameVerdictKind
{
    /// <summary>The name is held back until its partner in the folder is confirmed.</summary>
    HeldBack,
    /// <summary>The folder may hold the name under another spelling; no lookup confirmed which.</summary>
    Unconfirmed,
    /// <summary>The verdict comes from the folder above.</summary>
    Inherited,
    /// <summary>The name pairs one way only.</summary>
    OneWay,
    /// <summary>The folder refuses the name.</summary>
    Invalid,
    /// <summary>The folder would store the name under another spelling.</summary>
    Foreign,
    /// <summary>Two names of the source become one name in the folder.</summary>
    Collides,
    /// <summary>The name the listing shows is not found there.</summary>
    Absent,
}

/// <summary>How a lookup of one name in a folder ended.</summary>
public enum NameLookupOutcome
{
    Found,
    NotFound,
    Failed,
}

/// <summary>The kind of file system a folder is on, as far as its name rules go.</summary>
public enum FolderClass
{
    Unknown,
    Btrfs,
    Ext,
    F2fs,
    Tmpfs,
    Xfs,
    /// <summary>NTFS and ReFS.</summary>
    Windows,
    Apfs,
    Hfs,
    Fat,
    ExFat,
}

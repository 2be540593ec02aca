namespace LanteZo.Core.Permissions;

/// <summary>
/// The parts of an object's permissions that one read, revision or change covers. The Windows
/// names (Dacl, Sacl, DaclProtection, MandatoryLabel) are the same parts under their native words.
/// </summary>
[Flags]
public enum PermissionSections : uint
{
    None = 0,
    Owner = 1 << 0,
    Group = 1 << 1,
    Mode = 1 << 2,
    Access = 1 << 3,
    Defaults = 1 << 4,
    Inheritance = 1 << 5,
    Audit = 1 << 6,
    Flags = 1 << 7,
    VolumePolicy = 1 << 8,
    Times = 1 << 9,
    FileCapabilities = 1 << 10,
    Integrity = 1 << 11,

    PrimaryGroup = Group,
    Dacl = Access,
    DefaultAccess = Defaults,
    DaclProtection = Inheritance,
    Sacl = Audit,
    MandatoryLabel = Integrity,
    Ownership = Owner | Group,
    Identity = Owner | Group,
    Summary = Owner | Group | Mode,
    Protection = Inheritance | Flags,
    Review = Inheritance | Integrity,
    /// <summary>Every part an ordinary account can read; auditing needs a privilege.</summary>
    Ordinary = Everything & ~Audit,
    Everything = Owner | Group | Mode | Access | Defaults | Inheritance | Audit | Flags | VolumePolicy | Times
        | FileCapabilities | Integrity,
}

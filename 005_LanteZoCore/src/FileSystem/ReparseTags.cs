namespace LanteZo.Core.FileSystem;

/// <summary>The IO_REPARSE_TAG_xxx values of ntifs.h and the two tag bits they are read with.</summary>
public static class ReparseTags
{
    /// <summary>Bit 31: the tag is owned by Microsoft.</summary>
    public const uint Microsoft = 0x80000000;
    /// <summary>Bit 29: the point names another object, as links and junctions do.</summary>
    public const uint NameSurrogate = 0x20000000;

    public const uint MountPoint = 0xA0000003;
    public const uint Hsm = 0xC0000004;
    public const uint DriveExtender = 0x80000005;
    public const uint Hsm2 = 0x80000006;
    public const uint Sis = 0x80000007;
    public const uint Wim = 0x80000008;
    public const uint Csv = 0x80000009;
    public const uint Dfs = 0x8000000A;
    public const uint FilterManager = 0x8000000B;
    public const uint Symlink = 0xA000000C;
    public const uint IisCache = 0xA0000010;
    public const uint Dfsr = 0x80000012;
    public const uint Dedup = 0x80000013;
    public const uint AppXStream = 0xC0000014;
    public const uint Nfs = 0x80000014;
    public const uint FilePlaceholder = 0x80000015;
    public const uint Dfm = 0x80000016;
    public const uint Wof = 0x80000017;
    public const uint Wci = 0x80000018;
    public const uint GlobalReparse = 0xA0000019;
    public const uint Cloud = 0x9000001A;
    public const uint AppExecutionAlias = 0x8000001B;
    public const uint Projfs = 0x9000001C;
    public const uint LxSymlink = 0xA000001D;
    public const uint StorageSync = 0x8000001E;
    public const uint WciTombstone = 0xA000001F;
    public const uint Unhandled = 0x80000020;
    public const uint OneDrive = 0x80000021;
    public const uint ProjfsTombstone = 0xA0000022;
    public const uint AfUnix = 0x80000023;
    public const uint LxFifo = 0x80000024;
    public const uint LxChr = 0x80000025;
    public const uint LxBlk = 0x80000026;
    public const uint StorageSyncFolder = 0x90000027;
    public const uint WciLink = 0xA0000027;
    public const uint DataLessCim = 0xA0000028;
}

/// <summary>What a reparse tag makes of an item in listings.</summary>
public enum ReparseKind
{
    Unknown,
    Unavailable,
    MountPoint,
    SymbolicLink,
    Symlink = SymbolicLink,
    /// <summary>An app execution alias, as the Store installs them.</summary>
    AppAlias,
    Store = AppAlias,
    Wof,
    WslLink,
    Cloud,
    Special,
}

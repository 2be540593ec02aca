/*
 * Turns a reparse point's 32-bit tag into text for display, and reads the stored target out of
 * symlink and junction reparse data. Describe gives a kind and short label, and TagName gives the
 * ntifs.h constant name. Explain joins Meaning's sentence, the hex tag with that name, and
 * properties read from the tag's bits into the Properties text. IsCloudTag backs all three for
 * tags that no named case matches, so the cloud range is recognized as one group. ParseLink picks
 * a header size from the tag, checks the flags and bounds, and calls Name twice to decode the two
 * UTF-16 paths, returning null when a check fails or the bytes do not decode. The class holds no
 * state: every method works only on its arguments.
 */
using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Core.FileSystem;

// Reparse points store a 32-bit tag. Microsoft documents the meaning of
// a fixed set of tags; cloud sync providers use a range next to them.
// ntifs.h defines them as IO_REPARSE_TAG_xxx constants.
// https://learn.microsoft.com/openspecs/windows_protocols/ms-fscc/c8e77b37-3909-4fe6-a4ea-2b9d423b1ee4
public static class ReparsePresentation
{
    // Windows reserves one range of tags for cloud sync providers:
    // IO_REPARSE_TAG_CLOUD with any value in bits 12 to 15 (0xF000).
    // https://learn.microsoft.com/windows/win32/fileio/cloud-files-sync-engine
    public static bool IsCloudTag(uint tag) => (tag & 0xFFFF0FFF) == 0x9000001A;

    /// <summary>
    /// Order decides the result. The named tags are tried first, then the cloud range, then the
    /// unknown fallback, so a tag that both a case names and IsCloudTag accepts gets the named
    /// label.
    /// </summary>
    public static ReparseDescription Describe(uint tag)
    {
        // Zero is handled before the switch and gets its own kind, Unavailable, so callers can
        // tell it apart from a nonzero tag that nothing recognizes (Unknown).
        if (tag == 0) return new(tag, ReparseKind.Unavailable, "Reparse point · type unavailable");

        // The switch yields a nullable ReparseDescription; the cast on the default arm gives the
        // expression that type, so null can mean that no case matched.
        var known = tag switch
        {
            // Junctions and volume mount points both carry
            // IO_REPARSE_TAG_MOUNT_POINT; only the stored target
            // tells them apart, so the label cannot.
            ReparseTags.MountPoint => new ReparseDescription(tag, ReparseKind.MountPoint, "Junction or volume mount"),
            ReparseTags.Symlink => new ReparseDescription(tag, ReparseKind.SymbolicLink, "Symbolic link"),
            ReparseTags.AppExecutionAlias => new ReparseDescription(tag, ReparseKind.AppAlias, "App execution alias"),
            ReparseTags.Wof => new ReparseDescription(tag, ReparseKind.Wof, "WOF-backed file"),
            ReparseTags.LxSymlink => new ReparseDescription(tag, ReparseKind.WslLink, "WSL symbolic link"),

            // Unix special files made in WSL.
            ReparseTags.AfUnix => new ReparseDescription(tag, ReparseKind.Special, "Unix-domain socket"),
            ReparseTags.LxFifo => new ReparseDescription(tag, ReparseKind.Special, "WSL FIFO"),
            ReparseTags.LxChr => new ReparseDescription(tag, ReparseKind.Special, "WSL character device"),
            ReparseTags.LxBlk => new ReparseDescription(tag, ReparseKind.Special, "WSL block device"),

            ReparseTags.Hsm or ReparseTags.Hsm2 => new ReparseDescription(tag, ReparseKind.Special, "Hierarchical storage reparse point"),
            ReparseTags.Sis => new ReparseDescription(tag, ReparseKind.Special, "Single-instance storage"),
            ReparseTags.Wim => new ReparseDescription(tag, ReparseKind.Special, "WIM image mount"),
            ReparseTags.Csv => new ReparseDescription(tag, ReparseKind.Special, "Cluster shared volume"),
            ReparseTags.Dfs or ReparseTags.Dfsr => new ReparseDescription(tag, ReparseKind.Special, "DFS reparse point"),
            ReparseTags.Dedup => new ReparseDescription(tag, ReparseKind.Special, "Data Deduplication"),
            ReparseTags.Nfs => new ReparseDescription(tag, ReparseKind.Special, "NFS reparse point"),
            ReparseTags.FilePlaceholder or ReparseTags.OneDrive => new ReparseDescription(tag, ReparseKind.Special, "Provider placeholder"),
            // 0x90001018 is IO_REPARSE_TAG_WCI_1, 0xA0001027 IO_REPARSE_TAG_WCI_LINK_1.
            ReparseTags.Wci or ReparseTags.WciTombstone or ReparseTags.WciLink or 0x90001018u or 0xA0001027u
                => new ReparseDescription(tag, ReparseKind.Special, "Windows Container Isolation"),
            ReparseTags.GlobalReparse => new ReparseDescription(tag, ReparseKind.Special, "Global reparse point"),
            ReparseTags.Projfs or ReparseTags.ProjfsTombstone => new ReparseDescription(tag, ReparseKind.Special, "Projected File System reparse point"),
            ReparseTags.StorageSync or ReparseTags.StorageSyncFolder => new ReparseDescription(tag, ReparseKind.Special, "Azure File Sync"),
            ReparseTags.Unhandled => new ReparseDescription(tag, ReparseKind.Special, "Unhandled reparse point"),
            ReparseTags.DataLessCim => new ReparseDescription(tag, ReparseKind.Special, "Dataless CIM"),
            ReparseTags.DriveExtender => new ReparseDescription(tag, ReparseKind.Special, "Drive Extender"),
            ReparseTags.FilterManager => new ReparseDescription(tag, ReparseKind.Special, "Filter Manager test tag"),
            ReparseTags.IisCache => new ReparseDescription(tag, ReparseKind.Special, "IIS cache"),

            ReparseTags.AppXStream => new ReparseDescription(tag, ReparseKind.Special, "Unused AppX stream tag"),
            ReparseTags.Dfm => new ReparseDescription(tag, ReparseKind.Special, "Dynamic File filter"),

            _ => (ReparseDescription?)null,
        };
        // The property pattern unwraps the nullable value only when a case matched; a null falls
        // through to the range checks.
        if (known is { } r) return r;

        // Example: 0x9000301A masked with 0xFFFF0FFF gives 0x9000001A, so, unless a case above
        // names it, it is labeled a cloud-managed item.
        if (IsCloudTag(tag)) return new ReparseDescription(tag, ReparseKind.Cloud, "Cloud-managed item");

        // Every other nonzero tag ends here, so Describe never returns null.
        return new ReparseDescription(tag, ReparseKind.Unknown, "Reparse point · unknown type");
    }

    // The ntifs.h constant for the tag, or null for a tag it does not know.
    public static string? TagName(uint tag) => tag switch
    {
        ReparseTags.MountPoint => "IO_REPARSE_TAG_MOUNT_POINT",
        ReparseTags.Hsm => "IO_REPARSE_TAG_HSM",
        ReparseTags.DriveExtender => "IO_REPARSE_TAG_DRIVE_EXTENDER",
        ReparseTags.Hsm2 => "IO_REPARSE_TAG_HSM2",
        ReparseTags.Sis => "IO_REPARSE_TAG_SIS",
        ReparseTags.Wim => "IO_REPARSE_TAG_WIM",
        ReparseTags.Csv => "IO_REPARSE_TAG_CSV",
        ReparseTags.Dfs => "IO_REPARSE_TAG_DFS",
        ReparseTags.FilterManager => "IO_REPARSE_TAG_FILTER_MANAGER",
        ReparseTags.Symlink => "IO_REPARSE_TAG_SYMLINK",
        ReparseTags.IisCache => "IO_REPARSE_TAG_IIS_CACHE",
        ReparseTags.Dfsr => "IO_REPARSE_TAG_DFSR",
        ReparseTags.Dedup => "IO_REPARSE_TAG_DEDUP",
        ReparseTags.AppXStream => "IO_REPARSE_TAG_APPXSTRM",
        ReparseTags.Nfs => "IO_REPARSE_TAG_NFS",
        ReparseTags.FilePlaceholder => "IO_REPARSE_TAG_FILE_PLACEHOLDER",
        ReparseTags.Dfm => "IO_REPARSE_TAG_DFM",
        ReparseTags.Wof => "IO_REPARSE_TAG_WOF",
        ReparseTags.Wci => "IO_REPARSE_TAG_WCI",
        ReparseTags.WciTombstone => "IO_REPARSE_TAG_WCI_TOMBSTONE",
        ReparseTags.WciLink => "IO_REPARSE_TAG_WCI_LINK",
        0x90001018u => "IO_REPARSE_TAG_WCI_1",
        ReparseTags.GlobalReparse => "IO_REPARSE_TAG_GLOBAL_REPARSE",
        ReparseTags.Projfs => "IO_REPARSE_TAG_PROJFS",
        ReparseTags.StorageSync => "IO_REPARSE_TAG_STORAGE_SYNC",
        ReparseTags.StorageSyncFolder => "IO_REPARSE_TAG_STORAGE_SYNC_FOLDER",
        ReparseTags.Cloud => "IO_REPARSE_TAG_CLOUD",
        ReparseTags.AppExecutionAlias => "IO_REPARSE_TAG_APPEXECLINK",
        ReparseTags.LxSymlink => "IO_REPARSE_TAG_LX_SYMLINK",
        ReparseTags.Unhandled => "IO_REPARSE_TAG_UNHANDLED",
        ReparseTags.OneDrive => "IO_REPARSE_TAG_ONEDRIVE",
        ReparseTags.ProjfsTombstone => "IO_REPARSE_TAG_PROJFS_TOMBSTONE",
        ReparseTags.AfUnix => "IO_REPARSE_TAG_AF_UNIX",
        ReparseTags.LxFifo => "IO_REPARSE_TAG_LX_FIFO",
        ReparseTags.LxChr => "IO_REPARSE_TAG_LX_CHR",
        ReparseTags.LxBlk => "IO_REPARSE_TAG_LX_BLK",
        0xA0001027u => "IO_REPARSE_TAG_WCI_LINK_1",
        ReparseTags.DataLessCim => "IO_REPARSE_TAG_DATALESS_CIM",
        _ => IsCloudTag(tag) ? $"IO_REPARSE_TAG_CLOUD_{(tag >> 12) & 0xF:X}" : null,
    };

    // Text for the Properties dialog: what the tag means, then its
    // constant name, then the properties Microsoft gives any tag.
    public static string Explain(uint tag)
    {
        // TagName may be null, and then the head shows only the hex value.
        var name = TagName(tag);
        // X8 pads to eight hex digits, so a tag of 0x1A prints as Tag 0x0000001A.
        var head = name is null ? $"Tag 0x{tag:X8}" : $"Tag 0x{tag:X8} · {name}";
        // A zero tag gets only the meaning and head lines. For zero, every bit test below is
        // false, so the property line would only say it is a third-party tag.
        if (tag == 0) return $"{Meaning(tag)}\n{head}";

        // A capacity of three fits the most entries the tests can produce: the
        // Microsoft-or-third-party entry always, plus up to two more.
        var properties = new List<string>(3)
        {
            (tag & ReparseTags.Microsoft) != 0 ? "A Microsoft tag" : "A third-party tag",
        };
        // The bits are tested independently, so a tag can list any combination of the two optional
        // properties.
        if ((tag & ReparseTags.NameSurrogate) != 0)
            properties.Add("name surrogate: it stands for another item");
        // The text for this bit comes only from the string given here; no other code in the class
        // tests the bit.
        if ((tag & 0x10000000) != 0)
            properties.Add("a folder with this tag can have contents");

        // Example: a tag with only the Microsoft and name-surrogate bits set gives a third line of
        // "A Microsoft tag · name surrogate: it stands for another item".
        return $"{Meaning(tag)}\n{head}\n{string.Join(" · ", properties)}";
    }

    /// <summary>
    /// Arms are tried top to bottom, so the cloud guard runs before every arm below it. A tag in
    /// the cloud range that reaches it is described as a Cloud Files item even if a later arm names
    /// the same value. The last arm splits unknown tags on the Microsoft bit, matching the first
    /// property that Explain lists.
    /// </summary>
    static string Meaning(uint tag) => tag switch
    {
        0 => "A reparse point whose tag could not be read.",
        ReparseTags.Symlink => "A symbolic link: Windows follows the path stored in it to another file or folder, which can be on another drive or computer.",
        ReparseTags.MountPoint => "A junction or volume mount point: opening this folder opens another folder, or another drive's root, in its place. The tag alone does not distinguish a junction from a volume mount; Link target shows the stored path.",
        ReparseTags.LxSymlink => "A Linux symbolic link made in WSL: Linux programs follow it; Windows does not treat it as a Windows link.",
        ReparseTags.AppExecutionAlias => "An app execution alias: running it starts an app installed from a package (Microsoft Store or MSIX).",
        ReparseTags.Wof => "A file whose data the Windows Overlay Filter (WOF) supplies: compressed with compact.exe /EXE or CompactOS, or backed by a WIM image (WIMBoot).",
        _ when IsCloudTag(tag) => "A Cloud Files item that a sync app such as OneDrive manages: its data can stay online until it is opened.",
        ReparseTags.AfUnix => "A Unix-domain socket (AF_UNIX): an address a program listens on, not stored file data.",
        ReparseTags.LxFifo => "A Linux named pipe (FIFO) made in WSL.",
        ReparseTags.LxChr => "A Linux character device file made in WSL.",
        ReparseTags.LxBlk => "A Linux block device file made in WSL.",
        ReparseTags.Hsm or ReparseTags.Hsm2 => "Hierarchical storage management, an obsolete product: data moved to slower storage and brought back when read.",
        ReparseTags.DriveExtender => "Drive Extender, from Windows Home Server.",
        ReparseTags.Sis => "Single-instance storage (SIS): identical files kept as one stored copy.",
        ReparseTags.Wim => "An item of a WIM image mounted through the WIM Mount filter (for example with DISM).",
        ReparseTags.Csv => "Cluster Shared Volumes version 1, from Windows Server 2008 R2 (obsolete).",
        ReparseTags.Dfs => "A DFS namespace link: clients that open it are referred to the shared folder it names.",
        ReparseTags.FilterManager => "Used by the Filter Manager test harness.",
        ReparseTags.IisCache => "Used by the Internet Information Services (IIS) cache.",
        ReparseTags.Dfsr => "Used by DFS Replication.",
        ReparseTags.Dedup => "A file optimized by Data Deduplication: its data is kept in the volume's chunk store.",
        ReparseTags.AppXStream => "An AppX stream tag that Microsoft lists as unused.",
        ReparseTags.Nfs => "Used by the Windows NFS component, for example for a link or special file made over NFS.",
        ReparseTags.FilePlaceholder => "An obsolete placeholder file from Windows 8.1's OneDrive integration.",
        ReparseTags.Dfm => "Used by the Dynamic File filter.",
        ReparseTags.Wci or ReparseTags.WciLink or 0x90001018u or ReparseTags.WciTombstone or 0xA0001027u or ReparseTags.Unhandled
            => "Used by Windows Container Isolation: files, links and tombstones of a Windows container's layered file system.",
        ReparseTags.GlobalReparse => "A named-pipe link from a Windows container (server silo) into the host.",
        ReparseTags.Projfs
            => "A Projected File System placeholder: a provider app (such as VFS for Git) supplies its contents when it is first used.",
        ReparseTags.ProjfsTombstone => "A Projected File System tombstone: marks a projected item that was deleted here.",
        ReparseTags.StorageSync => "Azure File Sync: a file whose data can be tiered to an Azure file share and recalled when read.",
        ReparseTags.StorageSyncFolder => "Azure File Sync, on a folder.",
        ReparseTags.OneDrive => "A OneDrive tag that Microsoft lists as unused.",
        ReparseTags.DataLessCim => "Microsoft lists this tag in the Windows SDK without describing its use.",
        _ => (tag & ReparseTags.Microsoft) != 0
            ? "A Microsoft tag that LanteZo does not know."
            : "A tag that LanteZo does not know, set by a third-party driver or app.",
    };

    // The stored path a symlink or junction carries, decoded the way the
    // Windows Server documentation describes both tags: the two
    // (offset, length) pairs into the path buffer, and a path buffer in
    // UTF-16. The flag bit that marks a relative link is the only
    // documented flag of IO_REPARSE_TAG_SYMLINK.
    // https://learn.microsoft.com/openspecs/windows_protocols/ms-fscc/c8e77b37-3909-4fe6-a4ea-2b9d423b1ee4
    public static StoredLinkTarget? ParseLink(uint tag, ReadOnlySpan<byte> data)
    {
        // Only mount-point and symlink tags have a known layout here. The header is the byte count
        // before the path buffer: two 16-bit (offset, length) pairs, plus a 4-byte flags word for
        // symlinks. Any other tag gets 0 and is refused below.
        var header = tag switch
        {
            ReparseTags.MountPoint => 8,
            ReparseTags.Symlink => 12,
            _ => 0,
        };
        // Data shorter than the header cannot hold the pairs, and data longer than 16376 bytes is
        // refused outright. Once this check passes, reading both pairs and the flags stays in
        // bounds.
        if (header is 0 || data.Length < header || data.Length > 16376) return null;

        // MOUNT_POINT_REPARSE_BUFFER opens with the two path pairs;
        // SYMBOLIC_LINK_REPARSE_BUFFER adds a 32-bit flags word after them.
        var flags = header is 12
            ? BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8, data.Length - 8))
            : 0u;

        // No other flag bits are documented: rather than invent their
        // meaning, take the tag as not one LanteZo knows how to read.
        if ((flags & ~StoredLinkTarget.RelativeFlag) != 0) return null;

        // The UnicodeEncoding that Name builds throws on invalid UTF-16, such as a lone surrogate;
        // catching that here turns bad text into a null result.
        try
        {
            // Field 0 is the substitute pair and field 4 the print pair. The substitute must be
            // nonempty, while an empty print name is accepted.
            var substitute = Name(data, header, 0);
            var print = Name(data, header, 4);
            return substitute is null || print is null || substitute.Length is 0
                ? null
                : new(substitute, print, (flags & StoredLinkTarget.RelativeFlag) != 0);
        }
        catch (System.Text.DecoderFallbackException) { return null; }
    }

    // One path pair from the tag's path buffer (after the header). The
    // offsets are relative to the buffer, so rebase them onto the record.
    static string? Name(ReadOnlySpan<byte> data, int header, int field)
    {
        // Both reads stay in bounds, because ParseLink has already required at least header bytes
        // (8 or more) and field plus 4 never exceeds 8.
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(field, data.Length - field));
        var length = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(field + 2, data.Length - field - 2));

        // An odd byte count can hold no whole UTF-16 code unit.
        if (((offset | length) & 1) != 0 || offset > data.Length - header || length > data.Length - header - offset)
            return null;

        // Example for a symlink (header 12) with offset 20 and length 20: the bytes read are 32
        // through 51, so data must be at least 52 bytes long, which the check above ensures. The
        // encoding is little-endian, expects no byte-order mark and throws on invalid bytes.
        var name = new UnicodeEncoding(false, false, true).GetString(data.Slice(header + offset, length));

        // A NUL cannot be part of a Windows path.
        return name.Contains('\0') ? null : name;
    }
}

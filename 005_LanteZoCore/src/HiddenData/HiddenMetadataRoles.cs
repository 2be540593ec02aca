#nullable enable

using System.Collections.Concurrent;

namespace LanteZo.Core.HiddenData;

/// <summary>
///     Default policy for presenting metadata. Classification is not a backend
///     capability, and presentation never permits a mutation.
/// </summary>
public static class HiddenMetadataRoles
{
    /// <summary>
    /// The first matching rule wins, so the order of the checks sets the role. The native flag
    /// check comes first, so a flagged item is RequiredMetadata even when its name matches a later
    /// rule.
    /// </summary>
    public static HiddenMetadataRole Classify(HiddenItem item, bool? compressed = null)
    {
        if ((item.NativeFlags & 0x80) != 0) return HiddenMetadataRole.RequiredMetadata;
        // These NTFS names are compared ignoring case, while the attribute prefixes below are
        // compared ordinally and case-sensitively.
        if (item.Kind == HiddenKind.NtfsAttribute &&
            (item.Name.StartsWith("$KERNEL.", StringComparison.OrdinalIgnoreCase) ||
             item.Name.StartsWith("$CI.", StringComparison.OrdinalIgnoreCase) ||
             item.Name.StartsWith("$LX", StringComparison.OrdinalIgnoreCase) ||
             item.Name.Equals("LXATTRB", StringComparison.OrdinalIgnoreCase))) return HiddenMetadataRole.SecurityMetadata;
        if ((item.Kind == HiddenKind.Stream && item.Name.Equals("WofCompressedData", StringComparison.OrdinalIgnoreCase)) ||
            (item.Kind == HiddenKind.Attribute && item.Name == "com.apple.decmpfs"))
            return HiddenMetadataRole.StorageBacking;
        // This is checked only on Linux; elsewhere the name falls through to the later rules.
        if (OperatingSystem.IsLinux() && item.Kind == HiddenKind.Attribute &&
            item.Name == "btrfs.compression") return HiddenMetadataRole.StoragePolicy;
        // The caller's compression answer decides a fork's role. Null gives Unqualified, which
        // DeleteRefusal refuses, true gives StorageBacking and false gives Ordinary.
        if (item.Kind == HiddenKind.ResourceFork)
            return compressed == null ? HiddenMetadataRole.Unqualified : compressed.Value
                ? HiddenMetadataRole.StorageBacking : HiddenMetadataRole.Ordinary;
        if (item.Kind == HiddenKind.Attribute &&
            (item.Name.StartsWith("security.", StringComparison.Ordinal) ||
             item.Name.StartsWith("system.", StringComparison.Ordinal) ||
             item.Name.StartsWith("trusted.", StringComparison.Ordinal) ||
             item.Name is "com.apple.rootless" or "com.apple.macl" or "com.apple.provenance"))
            return HiddenMetadataRole.SecurityMetadata;
        // The download mark check is last, so it never overrides a security, storage or required
        // role.
        return DownloadMarks.IsDownloadMark(item, OperatingSystem.IsWindows(), OperatingSystem.IsMacOS())
            ? HiddenMetadataRole.DownloadMark : HiddenMetadataRole.Ordinary;
    }

    /// <summary>
    ///     The deliberate, quoted refusal for the metadata roles a generic
    ///     destructive action must not override, or null when the role does not forbid
    ///     one. Compression backing is storage-internal; managed security metadata belongs
    ///     to the system's own tools. Everything else is left to the operating system,
    ///     which refuses it authentically.
    /// </summary>
    public static string? DeleteRefusal(HiddenItem item) => item.Role switch
    {
        HiddenMetadataRole.StorageBacking =>
            "This is filesystem-managed storage backing; it cannot be deleted as an attachment.",
        HiddenMetadataRole.StoragePolicy =>
            "This attribute controls filesystem storage policy and cannot be deleted here.",
        HiddenMetadataRole.SecurityMetadata =>
            "This is managed security or operating-system metadata; use the responsible system tool.",
        HiddenMetadataRole.RequiredMetadata =>
            "The filesystem marks this extended attribute as required; generic deletion is unavailable.",
        HiddenMetadataRole.Unqualified =>
            "The role of this metadata is not qualified; deletion is unavailable.",
        _ => null
    };
}

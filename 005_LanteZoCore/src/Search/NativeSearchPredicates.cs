/*
 * Decides which FileAttributes a search may filter on and turns disallowed choices into
 * user-facing error text. Supported picks a mask from the platform and from whether the scope
 * holds a local filesystem subject. Issues removes that mask from the requested bits and reports
 * each leftover bit. Validate runs these checks on a query before it is searched. Name and Help
 * supply the label and caveat text for one attribute, and all members are static with no shared
 * state.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Search;

public static class NativeSearchPredicates
{
    // This mask names the variation axis, not a filesystem archetype. Ext4/Btrfs/XFS,
    // APFS, exFAT and FAT share the portable .NET projection; NTFS is the richer Windows one.
    public const FileAttributes Portable = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Directory;
    public const FileAttributes Windows =
        FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System |
        FileAttributes.Directory | FileAttributes.Archive | FileAttributes.SparseFile |
        FileAttributes.ReparsePoint | FileAttributes.Compressed | FileAttributes.Offline |
        FileAttributes.Encrypted;

    /// <summary>
    /// For example, windows false with nativeScope true returns Portable, so a requested System bit
    /// is left over when Issues runs.
    /// </summary>
    public static FileAttributes Supported(bool windows, bool nativeScope = true)
        // An archive/provider-only scope has no subject to ask for the kernel or .NET
        // attribute. Expose only the orthogonal directory choice there instead of showing
        // a local predicate the selected empty scope cannot evaluate truthfully.
        => !nativeScope ? FileAttributes.Directory : windows ? Windows : Portable;

    /// <summary>
    /// Directory is left out because the directory choice stays available in every scope. Directory
    /// alone returns false, while Hidden in either set or clear returns true.
    /// </summary>
    public static bool HasNativeMask(FileAttributes set, FileAttributes clear)
        => ((set | clear) & ~FileAttributes.Directory) != 0;

    /// <summary>
    /// A null or empty list returns true, so a search with no Selected restriction keeps native
    /// attributes. Otherwise one member with a FileSystemPath is enough.
    /// </summary>
    public static bool HasNativeScope(System.Collections.Generic.IReadOnlyList<(ItemRef Ref, string Detail)> within)
        // Local and archive members may share one Selected set. FileAttributes criteria
        // still have a mathematical jurisdiction: require at least one subject with FileSystemPath.
        => within is not { Count: > 0 } || within.Any(r => r.Ref.FileSystemPath is not null);

    /// <summary>
    /// Each single bit listed here gets a fixed label. Another defined value such as Temporary
    /// becomes "Temporary attribute". Combined or undefined bits fall back to hex, so bit 31 gives
    /// "Unknown attribute bit 0x80000000".
    /// </summary>
    public static string Name(FileAttributes attribute) => attribute switch
    {
        FileAttributes.ReadOnly => "Read-only (.NET attribute)",
        FileAttributes.Hidden => "Hidden (.NET attribute)",
        FileAttributes.System => "System attribute (Windows)",
        FileAttributes.Directory => "Folder",
        FileAttributes.Archive => "Archive attribute (Windows)",
        FileAttributes.SparseFile => "Sparse attribute (Windows)",
        FileAttributes.ReparsePoint => "Reparse point attribute (Windows)",
        FileAttributes.Compressed => "Compressed attribute (Windows)",
        FileAttributes.Offline => "Offline attribute (Windows)",
        FileAttributes.Encrypted => "EFS attribute (Windows)",
        _ when Enum.IsDefined(attribute) => attribute + " attribute",
        _ => $"Unknown attribute bit 0x{(uint)attribute:X8}"
    };

    /// <summary>
    /// Every attribute without its own caveat, including Hidden, System and Directory, gets the
    /// generic projection text.
    /// </summary>
    public static string Help(FileAttributes attribute) => attribute switch
    {
        FileAttributes.Offline =>
            "Tests only the Windows Offline attribute bit. It does not determine recall, residency, provider synchronization or all cloud-managed files.",
        FileAttributes.SparseFile =>
            "Tests the Windows SparseFile attribute. It does not measure current holes, nonzero data or physical savings.",
        FileAttributes.ReparsePoint =>
            "Tests the Windows ReparsePoint attribute, including unknown types. It does not follow targets or change recursion policy.",
        FileAttributes.Compressed =>
            "Tests the Windows Compressed attribute. It does not inspect Btrfs policy, APFS compression or dataset/volume state. " +
            "Each folder's listing supplies the bit, and NTFS can still list a file with more than one name in its earlier " +
            "state there until that name is opened.",
        FileAttributes.Encrypted =>
            "Tests the Windows Encrypted (EFS) attribute. It does not inspect fscrypt, APFS volumes, BitLocker or dataset encryption. " +
            "Each folder's listing supplies the bit, and NTFS can still list a file with more than one name in its earlier " +
            "state there until that name is opened.",
        FileAttributes.ReadOnly =>
            "Tests the FileSystemInfo.Attributes ReadOnly projection. It is not an effective-access or immutable-flag decision.",
        _ => "Tests the FileSystemInfo.Attributes projection for this platform; archive-member attributes are a separate scope."
    };

    /// <summary>
    /// One rejected attribute bit, with its display name and the reason shown to the user.
    /// </summary>
    public sealed record Unavailable(FileAttributes Attribute, string Name, string Reason);

    public static ImmutableArray<Unavailable> Issues(FileAttributes active, bool windows, bool nativeScope = true)
    {
        // Keeps the bits that were requested but are not allowed. On a non-Windows platform,
        // Hidden|Encrypted leaves only Encrypted. The uint casts let the loop test all 32
        // positions.
        var unsupported = (uint)active & ~(uint)Supported(windows, nativeScope);
        var result = ImmutableArray.CreateBuilder<Unavailable>();
        // Testing one bit at a time gives one entry per bit, lowest bit first, even for bits with
        // no defined enum name.
        for (var i = 0; i < 32; i++)
        {
            var v = 1u << i;
            if ((unsupported & v) != 0)
            {
                var attributeValue = (FileAttributes)v;
                // The reason depends only on nativeScope, so every entry from one call carries the
                // same reason.
                result.Add(new Unavailable(attributeValue, Name(attributeValue),
                    nativeScope
                        ? "LanteZo has no qualified predicate for this attribute on the current platform."
                        : "The selected scope contains no local filesystem subjects; archive/provider members do not supply this native attribute."));
            }
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// The query's CarriesHiddenData becomes the extraData flag, which is true whenever it is not
    /// null.
    /// </summary>
    public static bool Validate(SearchQuery query, out string? error)
        => Validate(query.AttributesSet, query.AttributesClear, query.WithinResults,
            query.CarriesHiddenData is not null, out error);

    public static bool Validate(FileAttributes set, FileAttributes clear,
        System.Collections.Generic.IReadOnlyList<(ItemRef Ref, string Detail)> within, bool extraData, out string? error)
    {
        // The overlap check runs first, so a bit that is both required and excluded reports only
        // this error, even if it is also unsupported.
        if ((set & clear) != 0)
        {
            error = "An attribute cannot be both required and excluded. Open Advanced criteria and choose one state.";
            return false;
        }
        // The platform comes from the running process. A Windows-only bit on another platform, or
        // any non-Directory bit in a scope of only archive/provider members, fails here.
        var issues = Issues(set | clear, OperatingSystem.IsWindows(), HasNativeScope(within));
        if (!issues.IsEmpty)
        {
            error = string.Join(" ", issues.Select(i => i.Name + ": " + i.Reason)) +
                    " Open Advanced criteria and use Remove this criterion, or clear it before running.";
            return false;
        }
        // Like the attribute bits, extra data needs a local subject. An empty within list passes
        // because HasNativeScope treats it as native.
        if (extraData && !HasNativeScope(within))
        {
            error = "The extra-data criterion requires a local filesystem subject. Clear that criterion before searching only archive/provider members.";
            return false;
        }
        error = null;
        return true;
    }
}

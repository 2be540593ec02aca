/*
 * Rebuilds a native path for the clipboard from a root locator and path components listed from
 * leaf to root. On success it returns the text with an empty reason; otherwise it returns null
 * text with a reason. Names are pushed onto a stack as they arrive. Because a stack enumerates
 * last-in first, joining it yields the names in root-to-leaf order. The build is abandoned once
 * the UTF-8 size passes 256 KiB, after 256 non-root components, when a name has no lossless text
 * form, or when no root part appears.
 */
using System.Collections.Immutable;
using System.Text;
using LanteZo.Core.Analysis;
namespace LanteZo.App.Services;

/// <summary>
/// Composes a native absolute path with the selected platform's actual separator and bounds the clipboard's
/// independent memory.
/// </summary>
internal static class AnalysisClipboardPath
{
    internal readonly record struct Part(string Name, string Encoding, ImmutableArray<byte> Raw, bool IsRoot);

    internal static (string? Text, string? Reason) Format(
        RootBinding root, IEnumerable<Part> leafToRoot)
    {
        string locator = root.CanonicalLocator;
        if (locator.Length == 0) return (null, "No location was recorded for this entry.");
        using (IEnumerator<Part> enumerator = leafToRoot.GetEnumerator())
        {
        if (!enumerator.MoveNext()) return (null, "The full captured path is unavailable.");
        // Backslash is used for Ntfs rules, or for unknown rules with a UNC or drive-letter
        // locator. So "C:\" gives '\', while "/mnt" under unknown rules gives '/'.
        bool backslash = root.NameRules is AnalysisNameRules.Ntfs
            || root.NameRules is AnalysisNameRules.Unknown && (locator.StartsWith(@"\\", StringComparison.Ordinal)
                || locator.Length > 1 && locator[1] == ':');
        char separator = backslash ? '\\' : '/';
        // Unless the first part is already the root, trailing separators are trimmed so the join
        // adds exactly one: "C:\Data\" becomes "C:\Data".
        string text = enumerator.Current.IsRoot
            ? locator
            : backslash ? locator.TrimEnd('/', '\\') : locator.TrimEnd('/');
        // A native path longer than the clipboard limit is not offered as text.
        const int pathLimitBytes = 262144;
        int bytes = Encoding.UTF8.GetByteCount(text);
        if (bytes > pathLimitBytes) return (null, "The captured path exceeds the clipboard limit. The inventory retains its raw names.");
        var tail = new Stack<string>();
        do
        {
            Part part = enumerator.Current;
            // Every part, the root included, must have lossless text, or the whole path is
            // refused.
            if (!AnalysisRawNames.HasLosslessText(part.Encoding, part.Raw.AsSpan(), part.Name))
                return (null, "Raw name has no lossless clipboard path.");
            if (part.IsRoot)
            {
                // For the leaf "file.txt" under "docs", the stack enumerates "docs" then
                // "file.txt", giving "C:\Data\docs\file.txt". With no names collected, the
                // untrimmed locator is returned.
                return (tail.Count == 0 ? locator : text + separator + string.Join(separator, tail), "");
            }
            if (tail.Count == 256) return (null, "The full captured path is unavailable.");
            // Each component adds its name and one separator to the bound.
            bytes = bytes + Encoding.UTF8.GetByteCount(part.Name) + 1;
            if (bytes > pathLimitBytes) return (null, "The captured path exceeds the clipboard limit. The inventory retains its raw names.");
            tail.Push(part.Name);
        } while (enumerator.MoveNext());
        // The parts ran out before a root part appeared.
        return (null, "The full captured path is unavailable.");
        }
    }
}

/*
 * Wraps a string with a CompareInfo and orders it against other MetadataTextKey instances by that
 * culture comparison, throwing for any other type.
 */
namespace LanteZo.Core.Listing;

internal sealed class MetadataTextKey(string text, System.Globalization.CompareInfo comparison) : System.IComparable
{
    string Text => text;
    public int RetainedCharacters => text.Length;
    public int CompareTo(object? other)
        => other is MetadataTextKey key ? comparison.Compare(text, key.Text, System.Globalization.CompareOptions.None)
            : throw new ArgumentException("Expected a captured text key.");
}

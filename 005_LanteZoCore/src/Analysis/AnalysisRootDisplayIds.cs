/*
 * Wraps an immutable ordinal dictionary from step keys to captured root identifiers, validated
 * once in the constructor and then exposed read-only. Construction rejects null or empty input,
 * more than 32 pairs, duplicate keys, duplicate values and any key or value failing ValidKey.
 * Equality and hashing compare contents regardless of order.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>Validated semantic-step to captured output-root-identifier mappings.</summary>
public sealed class AnalysisRootDisplayIds : IReadOnlyDictionary<string, string>, IEquatable<AnalysisRootDisplayIds>
{
    private readonly ImmutableDictionary<string, string> _ids;

    public AnalysisRootDisplayIds(IEnumerable<KeyValuePair<string, string>> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var valid = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        var displayIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            // The count check runs before adding, so a 33rd pair throws; displayIds keeps values
            // unique, making the mapping one-to-one.
            if (valid.Count >= 32 || !ValidKey(id.Key) || !ValidKey(id.Value) ||
                !valid.TryAdd(id.Key, id.Value) || !displayIds.Add(id.Value))
                throw new ArgumentException("Invalid captured root identifiers.", nameof(ids));
        }
        if (valid.Count == 0) throw new ArgumentException("Captured root identifiers cannot be empty.", nameof(ids));
        _ids = valid.ToImmutable();
    }

    public int Count => _ids.Count;
    public IEnumerable<string> Keys => _ids.Keys;
    public IEnumerable<string> Values => _ids.Values;
    public string this[string key] => _ids[key];
    public bool ContainsKey(string key) => _ids.ContainsKey(key);
    public bool TryGetValue(string key, out string value) => _ids.TryGetValue(key, out value!);
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _ids.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Equal counts plus every pair found with the same value in the other instance means identical
    /// contents, since keys are unique.
    /// </summary>
    public bool Equals(AnalysisRootDisplayIds? other) =>
        ReferenceEquals(this, other) ||
        (other is not null && Count == other.Count && _ids.All(pair => other.TryGetValue(pair.Key, out var value) && value == pair.Value));
    public override bool Equals(object? obj) => obj is AnalysisRootDisplayIds ids && Equals(ids);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Pairs are sorted ordinally before hashing so the hash does not depend on enumeration
        // order, matching the order-insensitive Equals.
        foreach (var pair in _ids.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            hash.Add(pair.Key, StringComparer.Ordinal);
            hash.Add(pair.Value, StringComparer.Ordinal);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Requires non-empty text without NUL, at most 256 UTF-8 bytes (100 three-byte characters make
    /// 300 and fail), and WellFormedText to pass.
    /// </summary>
    internal static bool ValidKey(string value) =>
        !string.IsNullOrEmpty(value) && !value.Contains('\0') && Encoding.UTF8.GetByteCount(value) <= 256 && AnalysisPrivateInventoryStore.WellFormedText(value);
}

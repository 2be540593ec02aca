/*
 * Describes the settings of a scan and turns them into one deterministic JSON form so that equal
 * policies give identical bytes and the same fingerprint. CanonicalBytes writes every field in a
 * fixed key order and sorts the collections, and Fingerprint and CanonicalJson are both built from
 * those bytes. Nothing is cached, so each read of Fingerprint or CanonicalJson serializes the
 * policy again.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanteZo.Core.Analysis;

public sealed record ScanPolicy
{
    public int SchemaVersion { get; init; } = 1;
    public string AnalysisMode { get; init; } = "disk";
    public string ComponentPreset { get; init; } = "standard";
    public ImmutableArray<string> BasisIds { get; init; } = [];
    public ImmutableArray<string> Exclusions { get; init; } = [];
    public string MountPolicy { get; init; } = "stay-on-source";
    public string PackagePolicy { get; init; } = "opaque";
    public string CloudPolicy { get; init; } = "metadata-only";
    /// <summary>
    /// The ordinal comparer here only applies to the default, because a caller can init a
    /// dictionary with another comparer, which is why the canonical writer sorts the keys again.
    /// </summary>
    public ImmutableSortedDictionary<string, ulong> Limits { get; init; } = ImmutableSortedDictionary.Create<string, ulong>(StringComparer.Ordinal);
    public int ClassificationVersion { get; init; } = 1;
    public int AllocationVersion { get; init; } = 1;
    public int AttributionVersion { get; init; } = 1;
    public byte[] CanonicalBytes()
    {
        using var stream = new MemoryStream();
        using var json = new Utf8JsonWriter(stream, new() { Indented = false });
        json.WriteStartObject();
        // Numbers are written as invariant-culture strings, so 1 becomes "1", and the output does
        // not depend on the current culture or on how numbers are formatted.
        json.WriteString("schemaVersion", SchemaVersion.ToString(CultureInfo.InvariantCulture));
        json.WriteString("analysisMode", AnalysisMode);
        json.WriteString("componentPreset", ComponentPreset);
        Strings(json, "basisIds", BasisIds);
        Strings(json, "exclusions", Exclusions);
        json.WriteString("mountPolicy", MountPolicy); json.WriteString("packagePolicy", PackagePolicy); json.WriteString("cloudPolicy", CloudPolicy);
        // Limit keys are re-sorted ordinally and each ulong value is written as a string, so a
        // limit of 5000 becomes "5000".
        json.WriteStartObject("limits"); foreach (var p in Limits.OrderBy(p => p.Key, StringComparer.Ordinal)) json.WriteString(p.Key, p.Value.ToString(CultureInfo.InvariantCulture)); json.WriteEndObject();
        json.WriteString("classificationVersion", ClassificationVersion.ToString(CultureInfo.InvariantCulture));
        json.WriteString("allocationVersion", AllocationVersion.ToString(CultureInfo.InvariantCulture));
        json.WriteString("attributionVersion", AttributionVersion.ToString(CultureInfo.InvariantCulture));
        json.WriteEndObject(); json.Flush(); return stream.ToArray();
    }
    /// <summary>
    /// A SHA-256 hash of the canonical bytes in lowercase hex, so two policies that differ only in
    /// element order share a fingerprint.
    /// </summary>
    public string Fingerprint => Convert.ToHexStringLower(SHA256.HashData(CanonicalBytes()));
    public string CanonicalJson => Encoding.UTF8.GetString(CanonicalBytes());
    /// <summary>
    /// Values are sorted ordinally and duplicates are kept, so ["b","A","b"] is written as
    /// ["A","b","b"].
    /// </summary>
    private static void Strings(Utf8JsonWriter w, string key, ImmutableArray<string> values) { w.WriteStartArray(key); foreach (var value in values.Order(StringComparer.Ordinal)) w.WriteStringValue(value); w.WriteEndArray(); }
}

/*
 * Packs an appearance packet and a workspace packet into one pasteable text: a versioned prefix
 * followed by a JSON object whose two string properties each hold that part's own encoding. Decode
 * reverses this step by step: a length cap, trimming, an exact prefix match, a strict JSON parse
 * with per-part length caps, and then each part's own parser. A failure at any step returns null
 * instead of throwing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

/// <summary>One paste can safely transfer UI Themes and Workspaces together.</summary>
internal sealed record CombinedTransfer(AppearanceTransferV1 Appearance, WorkspaceTransfer Workspace)
{
    /// <summary>
    /// Header carries no version digit, so HasHeader recognises a combined paste of any version,
    /// while Decode accepts only the "1 " form in Prefix.
    /// </summary>
    private const string Header = "LanteZo-AppearanceWorkspace-";
    private const string Prefix = "LanteZo-AppearanceWorkspace-1 ";

    /// <summary>
    /// The cap on a whole paste is checked before trimming, so surrounding whitespace counts toward
    /// it.
    /// </summary>
    internal static readonly int MaxCharacters = Prefix.Length
        + TransferPackets.MaxCharacters;

    internal string Encode() => Prefix + new TransferPackets(Appearance.Encode(), Workspace.Encode()).Encode();
    internal static bool HasHeader(string text) => text.TrimStart().StartsWith(Header, StringComparison.Ordinal);
    /// <summary>
    /// The default overload validates theme names against ThemeManager.Names.
    /// </summary>
    internal static CombinedTransfer? Decode(string text) => Decode(text, ThemeManager.Names);
    internal static CombinedTransfer? Decode(string text, System.Collections.Generic.IReadOnlyList<string> themeNames)
    {
        if (text is null || text.Length > MaxCharacters)
        {
            return null;
        }
        text = text.Trim();
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        var packets = TransferPackets.Decode(text[Prefix.Length..]);
        // TryParse must both succeed and produce a value before the workspace part is even
        // decoded.
        if (packets is null
            || !AppearanceTransferV1.TryParse(packets.Appearance, themeNames, out var appearance)
            || appearance is null)
        {
            return null;
        }
        var workspace = WorkspaceTransfer.Decode(packets.Workspace);
        return workspace is null ? null : new CombinedTransfer(appearance, workspace);
    }
}

internal sealed record TransferPackets(string Appearance, string Workspace)
{
    /// <summary>
    /// These options turn duplicate keys, unknown properties or nesting deeper than two levels into
    /// a JsonException, which Decode turns into null.
    /// </summary>
    private static readonly TransferPacketsJsonContext Json = new(new JsonSerializerOptions
    {
        AllowDuplicateProperties = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 2,
    });
    internal const int MaxCharacters = 399_424;
    internal string Encode() => JsonSerializer.Serialize(this, Json.TransferPackets);
    internal static TransferPackets? Decode(string text)
    {
        if (text.Length > MaxCharacters)
        {
            return null;
        }
        try
        {
            var packets = JsonSerializer.Deserialize<TransferPackets>(text, Json.TransferPackets);
            // After parsing, the appearance text is capped at 1024 characters and the workspace
            // text at 65,536 characters.
            return packets is null || packets.Appearance?.Length > 1024 || packets.Workspace?.Length > 65_536
                ? null : packets;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

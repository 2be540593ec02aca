/*
 * Immutable record describing one command: Id, Title and Category are required, and the other
 * properties are optional init-only settings.
 */
using System;

namespace LanteZo.Core.Commands;

public sealed record CommandDefinition(
    string Id,
    string Title,
    string Category)
{
    /// <summary>
    /// Starts as an empty array, so callers can enumerate gestures without a null check; Keywords
    /// works the same way.
    /// </summary>
    public string[] DefaultGestures { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Commands belong to the file-panel context unless an initializer sets another one.
    /// </summary>
    public CommandContext Context { get; init; } = CommandContext.Panel;

    public string? KeyBarLabel { get; init; }

    public string? Description { get; init; }

    public string[] Keywords { get; init; } = Array.Empty<string>();
}

/*
 * Holds one configurable tool entry. Children lets entries nest into a tree, and null means the
 * entry has no nested list.
 */
namespace LanteZo.Core.State;

public sealed class ToolDefinition
{
    public string Name { get; set; } = string.Empty;
    public bool ShellMode { get; set; }
    public string Executable { get; set; } = string.Empty;
    public List<string> Arguments { get; set; } = new();
    public string WorkingDirectory { get; set; } = "{dir}";
    public string? Hotkey { get; set; }
    public string? Intent { get; set; }
    public string? Mask { get; set; }
    public List<ToolDefinition>? Children { get; set; }
}

namespace LanteZo.Core.Tools;

/// <summary>
/// A command to apply, optionally run through a shell.
/// </summary>
public sealed record ApplyCommandSpec(string CommandLine, bool ShellMode = false, string Shell = "");

/*
 * Immutable records hold the settings for a text prompt dialog, and the answer it returns: the
 * final text plus the checkbox state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;

namespace LanteZo.App.ViewModels;
public sealed record PromptOptions(string Title, string Message) {
	public string Text { get; init; } = "";
	public Func<string, string?>? Validate { get; init; }
	public IReadOnlyList<string>? History { get; init; }
	public bool SelectStem { get; init; }
	/// <summary>
	/// Without overrides, the prompt starts with empty text and an OK confirm label.
	/// </summary>
	public string ConfirmText { get; init; } = "OK";
	public string? CheckboxText { get; init; }
	public bool CheckboxValue { get; init; }
	public string? Hint { get; init; }
}
public sealed record PromptResult(string Text, bool Checked);

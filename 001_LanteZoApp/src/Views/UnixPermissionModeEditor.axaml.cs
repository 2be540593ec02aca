/*
 * Builds an Avalonia panel for editing Unix permission bits. It has a grid of read, write and
 * execute checkboxes for owner, group and others, checkboxes for the special bits, and an octal
 * text box with a summary and an error line. The editing state lives in a UnixPermissionModeDraft.
 * A checkbox toggle or an octal edit first updates the draft. RefreshDraft then copies the draft
 * back into every control, and the Changed event fires. Callers read the result through
 * TryGetChange or HasChanges, and Discard rebuilds the draft from the initial callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.Core.Permissions;
using LanteZo.Core.FileSystem;
namespace LanteZo.App.Views;
internal sealed class UnixPermissionModeEditor : StackPanel {
	/// <summary>
	/// Row order sets grid rows 1 to 3, so index 1 is the group row that groupClassLimit relabels.
	/// </summary>
	private static readonly (string Name, UnixFileMode[] Modes)[] Rows =
	[
		("Owner", [UnixFileMode.UserRead, UnixFileMode.UserWrite, UnixFileMode.UserExecute]),
		("Group", [UnixFileMode.GroupRead, UnixFileMode.GroupWrite, UnixFileMode.GroupExecute]),
		("Others", [UnixFileMode.OtherRead, UnixFileMode.OtherWrite, UnixFileMode.OtherExecute])
	];
	/// <summary>
	/// Kept so Discard can rebuild the draft and RefreshDraft can tell which bits start
	/// undetermined.
	/// </summary>
	private readonly Func<UnixFileMode, bool?> _initial;
	private UnixPermissionModeDraft _draft;
	private readonly TextBox _octal = new() { Width = 80 };
	private readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center };
	private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
	/// <summary>
	/// Set while RefreshDraft writes into the controls, so their handlers don't feed those values
	/// back into the draft.
	/// </summary>
	private bool _updating;
	private readonly List<(CheckBox Box, UnixFileMode Bit)> _boxes = new();
	internal event Action? Changed;
	/// <summary>
	/// False both when the octal text yields no change and when the change touches no bits.
	/// </summary>
	internal bool HasChanges => TryGetChange(out var change) && change.TouchedBits != 0;
	internal bool TryGetChange(out ChangePermissionMode change) => _draft.TryGetChange(_octal.Text, out change);
	internal void Discard() { _draft = new(_initial); RefreshDraft(); Changed?.Invoke(); }
	internal UnixPermissionModeEditor(Func<UnixFileMode, bool?> initial, bool groupClassLimit) {
		_initial = initial;
		_draft = new(initial);
		Spacing = 4;
		// If any defined bit other than the empty value has no initial state, the octal box shows
		// "mixed" as its watermark.
		if (Enum.GetValues<UnixFileMode>().Any(bit => bit != default(UnixFileMode) && !initial(bit).HasValue))
			_octal.Watermark = "mixed";
		string[] headings = ["Read", "Write", "Execute"];
		var grid = new Grid { ColumnDefinitions = new("*,Auto,Auto,Auto"), RowDefinitions = new("Auto,Auto,Auto,Auto"), ColumnSpacing = 12, HorizontalAlignment = HorizontalAlignment.Left };
		for (int c = 0; c < headings.Length; c++) Add(grid, new TextBlock { Text = headings[c] }, 0, c + 1);
		for (int r = 0; r < Rows.Length; r++) {
			(string Name, UnixFileMode[] Modes) row = Rows[r];
			string name = row.Name;
			if (r == 1 && groupClassLimit) name = "Group-class limit";
			Add(grid, new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }, r + 1, 0);
			// Gives each box an accessible name, for example "Owner read".
			for (int c = 0; c < row.Modes.Length; c++) Add(grid, Box(name + " " + headings[c].ToLowerInvariant(), row.Modes[c]), r + 1, c + 1);
		}
		Children.Add(grid);
		var specialRow = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
		specialRow.Children.Add(Box("Set user ID", UnixFileMode.SetUser, "Set user ID"));
		specialRow.Children.Add(Box("Set group ID", UnixFileMode.SetGroup, "Set group ID"));
		specialRow.Children.Add(Box("Sticky", UnixFileMode.StickyBit, "Sticky"));
		Children.Add(specialRow);
		AutomationProperties.SetName(_octal, "Permissions as octal");
		AutomationProperties.SetLiveSetting(_error, AutomationLiveSetting.Polite);
		Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "Octal", VerticalAlignment = VerticalAlignment.Center }, _octal, _summary } });
		Children.Add(_error);
		// The octal handler is attached only after this first refresh, so filling in the initial
		// text raises no Changed event.
		RefreshDraft();
		_octal.PropertyChanged += (_, change) => {
			if (_updating || change.Property != TextBox.TextProperty) return;
			_draft.EditOctal(_octal.Text);
			RefreshDraft();
			Changed?.Invoke();
		};
	}
	private CheckBox Box(string name, UnixFileMode bit, string? caption = null) {
		// Only captioned boxes get a minimum width.
		var box = new CheckBox { Content = caption, MinWidth = caption is null ? 0 : 24 };
		AutomationProperties.SetName(box, name);
		_boxes.Add((box, bit));
		box.IsCheckedChanged += (_, _) => {
			if (_updating) return;
			_draft.ChangeBit(bit, box.IsChecked);
			RefreshDraft();
			Changed?.Invoke();
		};
		return box;
	}
	private void RefreshDraft() {
		_updating = true;
		_octal.Text = _draft.Octal;
		// When the octal text is invalid, the checkboxes keep their last state and only the error
		// line reacts.
		if (_draft.IsValid) {
			foreach (var (box, bit) in _boxes) {
				// A bit whose initial state is null gets a three-state box, so it can stay
				// undetermined.
				box.IsThreeState = _initial(bit) is null;
				box.IsChecked = _draft.State(bit);
			}
		}
		_updating = false;
		_error.IsVisible = !_draft.IsValid;
		_error.Text = _draft.IsValid ? string.Empty : "Enter three or four octal digits (0–7), or use the permission checkboxes.";
		AutomationProperties.SetHelpText(_octal, _draft.IsValid ? string.Empty : "Enter three or four octal digits (0–7), or use the permission checkboxes.");
		// Shows the formatted mode when the draft resolves to one mode, a mixed note otherwise,
		// and nothing while the input is invalid.
		_summary.Text = _draft.IsValid ? _draft.Mode is { } mode ? UnixPermissions.Format(mode) : "Mixed. Unedited bits keep their current values." : string.Empty;
	}
	private static void Add(Grid grid, Control child, int row, int column) {
		Grid.SetRow(child, row);
		Grid.SetColumn(child, column);
		grid.Children.Add(child);
	}
}

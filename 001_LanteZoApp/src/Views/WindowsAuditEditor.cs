/*
 * Builds a panel that lists a Windows SACL's audit entries, numbered from 1, and lets the user
 * stage one change at a time: add an explicit entry, edit the selected one, or remove it.
 * Selecting an entry or toggling Add runs LoadEntry, which fills the SID, mask and outcome inputs
 * and records their starting values. Every input change runs Refresh, which compares the inputs
 * against those values, locks or unlocks controls and raises Changed. ReadChange turns the staged
 * state into a ChangeWindowsAuditAce or an error message.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Permissions;
using System;
using System.Linq;

namespace LanteZo.App.Views;

internal sealed class WindowsAuditEditor : StackPanel {
	internal const string MaskLabel = "Audit rights mask (hexadecimal)";

	private readonly WindowsSacl _baseline;
	private readonly string _authority;
	private readonly ListBox _entries = new CountedListBox {
		MinHeight = 80, MaxHeight = 200,
		ItemsPanel = PermissionInspectorView.AllRows(),
		ItemTemplate = new FuncDataTemplate<string>((value, _) => new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap }),
	};
	private readonly CheckBox _add = new() { Content = "Add an explicit audit entry" };
	private readonly CheckBox _remove = new() { Content = "Remove selected entry" };
	private readonly TextBox _sid = new() { Watermark = "S-1-…" };
	private readonly TextBox _mask = new();
	private readonly CheckBox _success = new() { Content = "Audit successful access" };
	private readonly CheckBox _failure = new() { Content = "Audit failed access" };
	private readonly Button _reset = new() { Content = "Discard entry changes" };
	/// <summary>
	/// True while LoadEntry fills the inputs, so that their change events neither reload nor
	/// refresh halfway through.
	/// </summary>
	private bool _setting;
	private string _initialSid = "";
	private string _initialMask = "";
	private byte _initialFlags;

	internal WindowsAuditEditor(WindowsSacl baseline, string authority) {
		_baseline = baseline;
		_authority = authority;
		Spacing = 7;
		AutomationProperties.SetName(_entries, "Ordered Windows audit entries");
		AutomationProperties.SetName(_sid, "Audit account SID");
		AutomationProperties.SetName(_mask, MaskLabel);
		_entries.ItemsSource = baseline.Entries.Select((entry, index) => $"{index + 1}. {Describe(entry)}").ToArray();
		Children.Add(_entries);
		Children.Add(new WrapPanel { Children = { _add, _remove, _reset } });
		Children.Add(new TextBlock { Text = "Account SID" });
		Children.Add(_sid);
		Children.Add(new TextBlock { Text = MaskLabel });
		Children.Add(_mask);
		Children.Add(new WrapPanel { Children = { _success, _failure } });
		_entries.SelectionChanged += (_, _) => { if (!_setting) LoadEntry(); };
		_add.IsCheckedChanged += (_, _) => { if (!_setting) LoadEntry(); };
		_remove.IsCheckedChanged += (_, _) => Refresh();
		_sid.TextChanged += (_, _) => Refresh();
		_mask.TextChanged += (_, _) => Refresh();
		_success.IsCheckedChanged += (_, _) => Refresh();
		_failure.IsCheckedChanged += (_, _) => Refresh();
		// Raising _setting first stops the _add handler from calling LoadEntry when Add is
		// unchecked; the explicit LoadEntry then restores the selected entry's values and clears
		// the flag.
		_reset.Click += (_, _) => { _setting = true; _add.IsChecked = false; LoadEntry(); };
		// With no entries, nothing is selected and the inputs load empty.
		_entries.SelectedIndex = baseline.Entries.IsEmpty ? -1 : 0;
		LoadEntry();
	}

	internal event Action? Changed;
	/// <summary>
	/// Null when nothing is selected or the index lies outside the baseline entries.
	/// </summary>
	private WindowsAuditAce? Selected => _entries.SelectedIndex is >= 0 and var index && index < _baseline.Entries.Length ? _baseline.Entries[index] : null;
	private bool Editable => Selected is { } entry && WindowsPermissionAuditPatch.CanEditFileEntry(entry);
	private bool Adding => _add.IsChecked == true;
	/// <summary>
	/// Success sets bit 0x40 and failure sets bit 0x80, so both checked gives 0xC0.
	/// </summary>
	private byte Flags => (byte)((_success.IsChecked == true ? 0x40 : 0) | (_failure.IsChecked == true ? 0x80 : 0));
	/// <summary>
	/// Adding or marking a removal always counts as a change; text or flag edits count only on an
	/// entry that passes CanEditFileEntry.
	/// </summary>
	private bool Dirty => Adding || _remove.IsChecked == true || Editable && (_sid.Text != _initialSid || _mask.Text != _initialMask || Flags != _initialFlags);

	private void LoadEntry() {
		_setting = true;
		var entry = Adding ? null : Selected;
		_remove.IsChecked = false;
		_initialSid = _sid.Text = entry?.Principal?.Id ?? "";
		// The mask is shown after MapGeneric as 0x plus eight uppercase hex digits, for example
		// 0x001F01FF.
		_initialMask = _mask.Text = entry?.Mask is { } mask ? $"0x{WindowsFileAccessRights.MapGeneric(mask):X8}" : "";
		// A new entry starts with success checked and failure unchecked.
		_success.IsChecked = entry?.AuditsSuccess == true || Adding;
		_failure.IsChecked = entry?.AuditsFailure == true;
		// Taken after both boxes are set, so Dirty compares against the loaded state.
		_initialFlags = Flags;
		_setting = false;
		Refresh();
	}

	private void Refresh() {
		if (_setting) return;
		var dirty = Dirty;
		// Inputs accept edits only for a new entry or an editable selected entry, and never while
		// removal is checked.
		var editable = (Adding || Editable) && _remove.IsChecked != true;
		// While a change is staged, the list is locked so the selection cannot move away from it.
		// Add stays enabled only when adding is the staged change, so it can be unchecked.
		_entries.IsEnabled = !dirty;
		_add.IsEnabled = !dirty || Adding;
		_remove.IsEnabled = !Adding && Editable;
		_reset.IsVisible = dirty;
		_sid.IsEnabled = _mask.IsEnabled = _success.IsEnabled = _failure.IsEnabled = editable;
		Changed?.Invoke();
	}

	/// <summary>
	/// The reviewed audit change: an added, changed or removed explicit entry. (null, null) means
	/// there is nothing to apply.
	/// </summary>
	internal (ChangeWindowsAuditAce? Delta, string? Error) ReadChange() {
		if (!Dirty) return (null, null);
		var selected = Adding ? null : Selected;
		// A removal carries the selected index and entry with no replacement entry.
		if (_remove.IsChecked == true) return (new ChangeWindowsAuditAce(_entries.SelectedIndex, selected!, null!), null);
		var text = (_mask.Text ?? "").Trim();
		if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
		// After an optional 0x prefix in either case, 1 to 8 hex digits are required. For example,
		// "0x1f01ff" parses to 0x1F01FF, while an empty box or nine digits returns the error.
		if (text.Length is < 1 or > 8 || !uint.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out uint mask))
			return (null, "Enter up to eight hexadecimal digits for the audit rights mask.");
		try {
			// The trimmed SID is bound to the editor's authority. Argument, format or overflow
			// exceptions from building the entry become the message below.
			var entry = WindowsPermissionAuditPatch.FileEntry(new Principal(PrincipalKind.Sid, (_sid.Text ?? "").Trim(), _authority), WindowsFileAccessRights.MapGeneric(mask), Flags);
			// The index is null for an added entry and the selected index for an edit.
			return (new ChangeWindowsAuditAce(Adding ? null : _entries.SelectedIndex, selected!, entry), null);
		} catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException) {
			return (null, "Enter a valid SID, supported file rights and at least one of success or failure.");
		}
	}

	internal static string Describe(WindowsAuditAce? entry) {
		if (entry is null) return "No entry";
		// Flag bit 0x10 marks an inherited entry. For example, flags 0x50 read "inherited · flags
		// 0x50".
		var inheritance = (entry.Flags & 0x10) != 0 ? "inherited" : "explicit";
		var detail = $"{inheritance} · flags 0x{entry.Flags:X2}";
		if (entry.Type == 0x02) {
			var outcome = entry.AuditsSuccess && entry.AuditsFailure ? "Success and failure" : entry.AuditsSuccess ? "Success" : entry.AuditsFailure ? "Failure" : "No audit events selected";
			return $"{outcome} · {Formatters.SafeName(entry.Principal?.Id ?? "")} · mask 0x{entry.Mask:X8} · {detail}";
		}
		// Other ACE types are named from their type byte; unknown ones show the raw type as two
		// hex digits.
		var kind = entry.Type switch { 0x11 => "Integrity label", 0x12 => "Resource attributes", 0x13 => "Central policy ID", _ => $"System ACE 0x{entry.Type:X2}" };
		return $"{kind} · {detail}";
	}
}

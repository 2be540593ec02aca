/*
 * Provides two Avalonia panels for POSIX ACLs. PosixAccessEditor wraps a PosixAccessDraft: each
 * button, key or check-box event changes the draft, then RefreshRows rebuilds the list text from
 * the draft's rows and their mask, restores the selection and re-validates the pending entry.
 * Changed tells the host to read Change again. The _rendering flag keeps the selection and
 * check-box handlers quiet while RefreshRows rewrites the list. PosixAccessEstimateView parses a
 * user ID, an optional effective group and supplementary groups on every edit, then asks a
 * PosixAclEvaluation for one verdict per right and lists which entry class decided it.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;

namespace LanteZo.App.Views;

/// Edits named users, named groups and the owning-group limit without exposing low-level ACL layout.
internal sealed partial class PosixAccessEditor : StackPanel
{
	/// <summary>
	/// The draft is the single source of truth: list items are rebuilt from its Rows in order, so a
	/// list index is also a draft row index.
	/// </summary>
	private readonly PosixAccessDraft _draft;
	private readonly bool _isDefault;
	private readonly ListBox _rows;
	private readonly ComboBox _kind;
	private readonly TextBox _principal;
	private readonly TextBlock _problem;
	/// <summary>
	/// True only while RefreshRows replaces ItemsSource and SelectedIndex, so the handlers that
	/// write back into the draft ignore events raised by that rewrite.
	/// </summary>
	private bool _rendering;

	/// Raised whenever typed state can change; selecting an existing row deliberately does not invalidate.
	internal event Action? Changed;

	/// Gets the immutable proposal exactly as configured.
	internal ChangePosixAcl Change => new(_isDefault, _draft.Rows);

	/// Returns whether an unfinished entry should be drafted before apply.
	internal bool PendingEntry => !string.IsNullOrEmpty(_principal.Text);

	/// <summary>
	/// isDefault picks the default-ACL editor over the access-ACL editor. When copy is null, the
	/// copy button is hidden and its handler does nothing.
	/// </summary>
	internal PosixAccessEditor(PermissionSnapshot snapshot, Func<string, Task>? copy, bool isDefault = false)
	{
		_rows = new CountedListBox { MinHeight = 85, MaxHeight = 230, ItemsPanel = PermissionInspectorView.AllRows() };
		_rows.ItemTemplate = new FuncDataTemplate<string>((text, _) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
		_kind = new ComboBox { ItemsSource = new[] { "User", "Group" }, SelectedIndex = 0 };
		_principal = new TextBox { Watermark = "Numeric user or group ID", MinWidth = 160 };
		_problem = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap };
		AutomationProperties.SetName(_rows, isDefault ? "Default ACL entries" : "Access ACL entries");
		AutomationProperties.SetName(_kind, "New ACL account type");
		AutomationProperties.SetName(_principal, "New ACL account ID");
		AutomationProperties.SetLiveSetting(_problem, AutomationLiveSetting.Polite);
		var add = new Button { Content = "Add entry" };
		_add = add;
		var remove = new Button { Content = "Remove selected entry" };
		_remove = remove;
		var collapse = new Button { Content = "Use base access only" };
		_collapse = collapse;
		_toggleDefault = new Button();
		var copyButton = new Button { Content = "Copy selected account ID" };
		_copy = copyButton;
		_selectedRights = RightsControls("Selected entry");
		_newRights = RightsControls("New entry");
		_isDefault = isDefault;
		_draft = new PosixAccessDraft(snapshot, isDefault);
		Spacing = 7;
		Children.Add(new TextBlock { Text = isDefault ? "Inherited by new children" : "Access now", FontWeight = FontWeight.SemiBold });
		Children.Add(_rows);
		Children.Add(Row(_selectedRights[0], _selectedRights[1], _selectedRights[2], remove, copyButton));
		copyButton.IsVisible = copy is not null;
		copyButton.Click += async (_, _) =>
		{
			// Owner, owning-group, mask and others rows carry no Principal, so copying only
			// happens for named entries.
			if (copy is not null && _rows.SelectedIndex >= 0 && _draft.Rows[_rows.SelectedIndex].Principal is { } p) await copy(p.Id);
		};
		Children.Add(new TextBlock { Text = "Add a named entry", FontWeight = FontWeight.SemiBold });
		Children.Add(Row(_kind, _principal, _newRights[0], _newRights[1], _newRights[2], add));
		Children.Add(_problem);
		// The default editor gets the create/remove toggle instead of the collapse button.
		Children.Add(isDefault ? _toggleDefault : collapse);
		_rows.SelectionChanged += (_, _) => { if (!_rendering) RefreshSelection(); };
		// A rights edit changes the draft and then rebuilds every row, because a new mask can
		// change the effective text of other rows. The index is passed back so the same row stays
		// selected.
		foreach (var box in _selectedRights) box.IsCheckedChanged += (_, _) =>
		{
			if (_rendering || _rows.SelectedIndex < 0) return;
			var index = _rows.SelectedIndex;
			_draft.SetRights(index, ReadRights(_selectedRights));
			RefreshRows(index);
			Changed?.Invoke();
		};
		// PropertyChanged fires for every property, so only Text changes trigger validation.
		_principal.PropertyChanged += (_, change) =>
		{
			if (change.Property != TextBox.TextProperty) return;
			ValidateEntry();
			Changed?.Invoke();
		};
		_kind.SelectionChanged += (_, _) =>
		{
			ValidateEntry();
			Changed?.Invoke();
		};
		// Tunnel routing lets this handler see Enter before the TextBox does. Enter with any
		// modifier is left alone.
		_principal.AddHandler(InputElement.KeyDownEvent, (_, e) =>
		{
			if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
			e.Handled = true;
			AddEntry();
		}, RoutingStrategies.Tunnel, false);
		add.Click += (_, _) => AddEntry();
		remove.Click += (_, _) =>
		{
			var removeIndex = _rows.SelectedIndex;
			// If the draft refuses the removal, the list and listeners are left untouched.
			if (removeIndex < 0 || !_draft.Remove(removeIndex)) return;
			RefreshRows(removeIndex);
			Changed?.Invoke();
		};
		collapse.Click += (_, _) => { _draft.Collapse(); RefreshRows(0); Changed?.Invoke(); };
		_toggleDefault.Click += (_, _) =>
		{
			// For the default editor, an empty row list means no default ACL exists yet, so the
			// same button creates one or removes it.
			if (_draft.Rows.IsEmpty) _draft.CreateDefault();
			else _draft.RemoveDefault();
			RefreshRows(0);
			Changed?.Invoke();
		};
		RefreshRows(0);
	}

	private void AddEntry()
	{
		// A SelectedIndex of 1 means Group. On failure the typed text and chosen rights stay, so
		// the user can correct them.
		if (!_draft.TryAdd(_kind.SelectedIndex == 1, _principal.Text, ReadRights(_newRights), out var index)) return;
		// Clearing the text raises the Text handler, which re-validates and raises Changed once
		// more.
		_principal.Text = string.Empty;
		foreach (var box in _newRights) box.IsChecked = false;
		RefreshRows(index);
		Changed?.Invoke();
	}

	private void RefreshRows(int index)
	{
		_rendering = true;
		// The mask is computed once and shared by every row's effective-rights text.
		var mask = PosixAccessDraft.Mask(_draft.Rows);
		_rows.ItemsSource = _draft.Rows.Select(row => $"{PrincipalLabel(row)} · {DescribeRights(row, mask)}").ToArray();
		// Clamps after a removal: removing index 4 of five rows leaves four and selects index 3.
		// With no rows the value is -1, which clears the selection.
		_rows.SelectedIndex = Math.Min(index, _draft.Rows.Length - 1);
		// Collapsing is offered only when there are more than three rows.
		_collapse.IsEnabled = _draft.Rows.Length > 3;
		// With no rows, the new-entry inputs are disabled and any typed ID is discarded.
		var hasDefault = !_draft.Rows.IsEmpty;
		_toggleDefault.Content = hasDefault ? "Remove the default ACL" : "Create default ACL from current access";
		_kind.IsEnabled = hasDefault;
		_principal.IsEnabled = hasDefault;
		if (!hasDefault) _principal.Text = string.Empty;
		foreach (var box in _newRights) box.IsEnabled = hasDefault;
		_rendering = false;
		// Runs after _rendering is reset so the selection refresh is not suppressed.
		RefreshSelection();
		ValidateEntry();
	}

	private void ValidateEntry()
	{
		Principal principal = default;
		var problem = _draft.ValidateNewPrincipal(_kind.SelectedIndex == 1, _principal.Text, out principal);
		_add.IsEnabled = problem is null;
		// An empty box disables Add silently; a message appears only once text has been typed.
		_problem.IsVisible = PendingEntry && problem is not null;
		_problem.Text = _problem.IsVisible ? problem : null;
		// Screen readers hear the current problem, or the usage hint when there is none.
		AutomationProperties.SetHelpText(_principal, _problem.Text ?? "Enter a numeric account ID, then choose Add entry.");
	}

	private static CheckBox[] RightsControls(string label) => new[] { "Read", "Write", "Execute" }.Select(text =>
	{
		var box = new CheckBox { Content = text };
		AutomationProperties.SetName(box, $"{label} {text.ToLowerInvariant()}");
		return box;
	}).ToArray();

	/// <summary>
	/// Packs the boxes into bits 4, 2 and 1. For example, Read and Execute give 4 | 1 = 5.
	/// </summary>
	private static byte ReadRights(CheckBox[] boxes) => (byte)((boxes[0].IsChecked == true ? 4 : 0) | (boxes[1].IsChecked == true ? 2 : 0) | (boxes[2].IsChecked == true ? 1 : 0));

	private static WrapPanel Row(params Control[] controls)
	{
		var panel = new WrapPanel { Orientation = Orientation.Horizontal };
		foreach (var control in controls) panel.Children.Add(control);
		return panel;
	}

	/// <summary>Formats an entry label.</summary>
	internal static string PrincipalLabel(PosixAclEntry row) => row.Tag switch
	{
		PosixAclTag.NamedUser => $"User {Formatters.SafeName(row.Principal!.Value.Id)}",
		PosixAclTag.NamedGroup => $"Group {Formatters.SafeName(row.Principal!.Value.Id)}",
		PosixAclTag.OwningGroup => "Owning group",
		PosixAclTag.Mask => "Group-class limit",
		PosixAclTag.Other => "Others",
		_ => "Owner",
	};

	/// <summary>Formats access without explaining ACL storage.</summary>
	internal static string DescribeRights(PosixAclEntry row, byte mask)
	{
		var configured = Rights(row.Rights);
		// Only named users, named groups and the owning group are limited by the mask, so only
		// they show an effective value. Owner, others and mask rows show the configured value
		// alone.
		var effective = row.Tag is PosixAclTag.NamedUser or PosixAclTag.OwningGroup or PosixAclTag.NamedGroup;
		return effective ? $"configured {configured} · effective {Rights(PosixAccessDraft.EffectiveRights(row, mask))}" : configured;
	}

	/// <summary>
	/// For example, 6 becomes "rw-" and 5 becomes "r-x".
	/// </summary>
	private static string Rights(int bits) => $"{((bits & 4) != 0 ? 'r' : '-')}{((bits & 2) != 0 ? 'w' : '-')}{((bits & 1) != 0 ? 'x' : '-')}";
}

/// Estimates explicit user/group grants without implying the complete system result.
internal sealed partial class PosixAccessEstimateView : StackPanel
{
	/// <summary>
	/// Caps how many supplementary IDs are accepted, checked after splitting and before any
	/// parsing.
	/// </summary>
	private const int GroupLimit = 65536;
	private readonly TextBox _user;
	private readonly TextBox _group;
	private readonly TextBox _supplementary;
	private readonly TextBlock _problem;
	private readonly StackPanel _results;

	internal PosixAccessEstimateView(PermissionSnapshot snapshot, PosixAclEvaluation evaluator)
	{
		// Ten characters is enough for the largest accepted ID, 4294967294.
		_user = new TextBox { MaxLength = 10 };
		_group = new TextBox { MaxLength = 10 };
		_supplementary = new TextBox { MaxLength = 3 * 262144 };
		_complete = new CheckBox { Content = "I supplied every supplementary group" };
		_problem = Line(string.Empty);
		_results = new StackPanel { Spacing = 4 };
		// For directories the same bits are relabelled: 4 lists names, 2 writes, 1 searches, and 3
		// tests write and search together.
		var directory = snapshot.Binding?.Identity.Kind is PermissionObjectKind.Directory or PermissionObjectKind.WindowsItem;
		var checks = directory
			? new[] { ("List names", (byte)4), ("Write permission on this directory", (byte)2), ("Search known names", (byte)1), ("Write and search together", (byte)3) }
			: new[] { ("Read content", (byte)4), ("Write content", (byte)2), ("Execute permission", (byte)1) };

		Spacing = 7;
		Children.Add(Line(Formatters.SafeName(snapshot.Subject.DisplayPath)));
		Children.Add(Line($"Rules observed {snapshot.Access.ObservedAt.ToLocalTime():G}"));
		Field(_user, "User ID");
		Field(_group, "Effective group ID (optional)");
		Field(_supplementary, "Supplementary group IDs, separated by commas");
		Children.Add(_complete);
		AutomationProperties.SetLiveSetting(_problem, AutomationLiveSetting.Polite);
		Children.Add(_problem);
		AutomationProperties.SetName(_results, "POSIX ACL estimates");
		Children.Add(_results);
		Children.Add(Line("Actual access is unknown. Parent permissions, mount restrictions, capabilities and other system policy can affect the result."));
		_complete.IsCheckedChanged += (_, _) => Update();
		Update();

		void Field(TextBox field, string label)
		{
			AutomationProperties.SetName(field, label);
			Children.Add(new Label { Content = label, Target = field });
			Children.Add(field);
			// Every keystroke reruns Update, so the results always match the current text.
			field.PropertyChanged += (_, change) => { if (change.Property == TextBox.TextProperty) Update(); };
		}

		void Update()
		{
			// Results are cleared first, so any parse error leaves the list empty with only the
			// message shown.
			_results.Children.Clear();
			_problem.IsVisible = true;
			if (!PosixAclEvaluation.TryParseId(_user.Text?.Trim(), out var user))
			{
				_problem.Text = "Enter a numeric user ID from 0 to 4294967294.";
				return;
			}
			// A set merges the effective group with the supplementary groups and drops duplicates.
			var groups = new HashSet<uint>();
			var hasEffectiveGroup = !string.IsNullOrWhiteSpace(_group.Text);
			if (hasEffectiveGroup)
			{
				if (!PosixAclEvaluation.TryParseId(_group.Text?.Trim(), out var effective))
				{
					_problem.Text = "Enter a numeric effective group ID from 0 to 4294967294.";
					return;
				}
				groups.Add(effective);
			}
			if (!string.IsNullOrWhiteSpace(_supplementary.Text))
			{
				var parts = _supplementary.Text.Split(',', StringSplitOptions.TrimEntries);
				// With 65537 or more parts the input is rejected before any part is parsed.
				if (parts.Length > GroupLimit)
				{
					_problem.Text = "Enter at most 65536 supplementary group IDs.";
					return;
				}
				foreach (var text in parts)
				{
					if (!PosixAclEvaluation.TryParseId(text, out var group))
					{
						_problem.Text = "Separate numeric supplementary group IDs with commas.";
						return;
					}
					groups.Add(group);
				}
			}
			_problem.IsVisible = false;
			foreach (var check in checks)
			{
				// The claim of a complete group list is passed on only when an effective group was
				// also entered.
				var estimate = evaluator.Evaluate(check.Item2, user, groups, hasEffectiveGroup && _complete.IsChecked == true);
				// Granted is three-valued; null is reported as an unknown result rather than as a
				// denial.
				_results.Children.Add(Line($"{check.Item1} · {(estimate.Granted == true
					? "ACL grants"
					: estimate.Granted == false
						? "ACL denies"
						: "ACL result unknown")} · {estimate.AccessClass switch
					{
						PosixAccessClass.Owner => "owner entry",
						PosixAccessClass.NamedUser => "named user entry and mask",
						PosixAccessClass.NamedGroup => "matching group entries and any mask",
						PosixAccessClass.Other => "others entry",
						_ => "group membership is incomplete",
					}}"));
			}
		}
	}

	/// <summary>
	/// Wraps text so long paths and the disclaimer stay inside the panel's width.
	/// </summary>
	private static TextBlock Line(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };
}

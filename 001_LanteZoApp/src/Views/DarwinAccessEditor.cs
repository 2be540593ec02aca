/*
 * Builds a panel that lets the user pick one change to an ordered Darwin ACL taken from a
 * permission snapshot: edit, insert or remove one entry, or remove the whole extended ACL. The
 * constructor lists the snapshot's entries and wires the controls. Changing the entry or operation
 * selection calls ResetFields, which reloads the fields. Changing any field calls OnEdit, which
 * locks both selectors until the discard button resets them. Both raise Changed so the host can
 * call ReadChange. ReadChange returns one delta, an error message, or neither when nothing is
 * pending.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using System.Linq;
using System.Collections.Immutable;

namespace LanteZo.App.Views;

internal sealed class DarwinAccessEditor : StackPanel
{
    /// <summary>
    /// The member order must match the items of _operation, because CurrentOperation casts the
    /// combo box's selected index straight to this enum.
    /// </summary>
    private enum Operation { Edit, Insert, RemoveEntry, RemoveAcl }

    /// <summary>
    /// Entries as read from the snapshot; they are never modified here, and deltas refer to them by
    /// index.
    /// </summary>
    private readonly ImmutableArray<DarwinAce> _original;
    private readonly bool _directory;
    /// <summary>
    /// Authority id stamped onto the principal of every entry that ReadChange builds.
    /// </summary>
    private readonly string _authority;
    private readonly ListBox _entries = new CountedListBox
    {
        MaxHeight = 175,
        MinHeight = 60,
        ItemsPanel = PermissionInspectorView.AllRows(),
        ItemTemplate = new FuncDataTemplate<string>((value, _) => new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap })
    };
    private readonly ComboBox _operation = new();
    private readonly ComboBox _position = new();
    private readonly TextBox _uuid = new() { MaxLength = 64 };
    private readonly ComboBox _kind = new() { ItemsSource = new[] { "Allow", "Deny" } };
    private readonly StackPanel _fields = new() { Spacing = 6 };
    private readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox _acceptRemoval = new() { Content = "Review removal of all extended access entries" };
    private readonly Button _reset = new() { Content = "Discard entry changes", IsVisible = false };
    /// <summary>
    /// Each pair links a checkbox to the bit it sets; ReadBits ORs together the bits of checked
    /// boxes, and ResetFields checks boxes from an entry's bits.
    /// </summary>
    private readonly List<(uint Bit, CheckBox Box)> _rights = new();
    private readonly List<(uint Bit, CheckBox Box)> _inheritance = new();
    /// <summary>
    /// True while ResetFields writes to controls, so the change events those writes fire are not
    /// treated as user edits.
    /// </summary>
    private bool _setting;

    internal DarwinAccessEditor(PermissionSnapshot snapshot, Func<string, Task>? copy)
    {
        var darwinAcl = snapshot.Access.Value?.Acl as DarwinAcl;
        _original = darwinAcl?.Entries ?? ImmutableArray<DarwinAce>.Empty;
        _directory = snapshot.Binding?.Identity.Kind is PermissionObjectKind.Directory or PermissionObjectKind.Volume;
        _authority = snapshot.Subject.Authority.Id;
        Spacing = 7;
        AutomationProperties.SetName(_entries, "Ordered Darwin access entries");
        AutomationProperties.SetName(_operation, "Darwin ACL operation");
        AutomationProperties.SetName(_position, "Darwin ACL insertion position");
        AutomationProperties.SetName(_uuid, "Darwin entry UUID");
        AutomationProperties.SetName(_kind, "Darwin entry type");
        AutomationProperties.SetLiveSetting(_notice, AutomationLiveSetting.Polite);
        // Entries are shown numbered from 1, while deltas use the zero-based list index.
        _entries.ItemsSource = _original.Select((entry, index) => $"Entry {index + 1} · {PermissionInspectorView.DarwinRule(entry, _directory)}").ToArray();
        _operation.ItemsSource = new[] { "Edit selected entry", "Insert entry", "Remove selected entry", "Remove extended ACL" };
        // For n entries there are n+1 choices; index n means "At end", so the selected index is
        // the insertion index used by AddDarwinAce.
        _position.ItemsSource = Enumerable.Range(1, _original.Length).Select(index => $"Before entry {index}").Append("At end").ToArray();
        // Without a Darwin ACL there is nothing to edit, so insertion is preselected.
        _operation.SelectedIndex = darwinAcl is null ? 1 : 0;
        _entries.SelectedIndex = _original.IsEmpty ? -1 : 0;
        Children.Add(_entries);
        // The copy button appears only when a copy callback was given and there is at least one
        // entry to copy from.
        if (copy is not null && !_original.IsEmpty)
        {
            Button copyUuid = new() { Content = "Copy selected UUID" };
            copyUuid.Click += async (_, _) =>
            {
                if (Selected is { } entry) await copy(entry.Principal.Id);
            };
            Children.Add(copyUuid);
        }
        Children.Add(_operation);
        Children.Add(_position);
        _fields.Children.Add(new Label { Content = "UUID", Target = _uuid });
        _fields.Children.Add(_uuid);
        _fields.Children.Add(_kind);
        WrapPanel rules = new() { Orientation = Orientation.Horizontal };
        foreach (var (bit, label) in PermissionInspectorView.DarwinRights(_directory)) Add(rules, _rights, bit, label);
        _fields.Children.Add(rules);
        if (_directory)
        {
            WrapPanel inheritance = new() { Orientation = Orientation.Horizontal };
            Add(inheritance, _inheritance, 32u, "Inherit to files");
            Add(inheritance, _inheritance, 64u, "Inherit to folders");
            Add(inheritance, _inheritance, 128u, "Limit inheritance");
            Add(inheritance, _inheritance, 256u, "Inherit only");
            _fields.Children.Add(inheritance);
        }
        Children.Add(_fields);
        Children.Add(_acceptRemoval);
        Children.Add(_notice);
        Children.Add(_reset);
        _entries.SelectionChanged += (_, _) => ResetFields();
        _operation.SelectionChanged += (_, _) => ResetFields();
        _position.SelectionChanged += (_, _) => OnEdit();
        _kind.SelectionChanged += (_, _) => OnEdit();
        _uuid.PropertyChanged += (_, change) => { if (change.Property == TextBox.TextProperty) OnEdit(); };
        _acceptRemoval.IsCheckedChanged += (_, _) => OnEdit();
        _reset.Click += (_, _) => ResetFields();
        ResetFields();
    }

    /// <summary>
    /// Raised after every reset and every edit so the host can re-read ReadChange.
    /// </summary>
    internal event Action? Changed;

    private Operation CurrentOperation => (Operation)_operation.SelectedIndex;

    /// <summary>
    /// The unsigned cast turns the -1 of "no selection" into a very large value, so one comparison
    /// rejects both negative and out-of-range indices; for example, -1 with 3 entries gives null.
    /// </summary>
    private DarwinAce? Selected => (uint)_entries.SelectedIndex < (uint)_original.Length ? _original[_entries.SelectedIndex] : null;

    private void Add(WrapPanel panel, List<(uint Bit, CheckBox Box)> group, uint bit, string label)
    {
        CheckBox box = new() { Content = label };
        group.Add((bit, box));
        panel.Children.Add(box);
        box.IsCheckedChanged += (_, _) => OnEdit();
    }

    /// <summary>
    /// A (null, null) result means no pending change. A non-null Error means the input is
    /// incomplete or invalid.
    /// </summary>
    internal (DarwinAclDelta? Delta, string? Error) ReadChange()
    {
        if (CurrentOperation == Operation.RemoveAcl)
        {
            if (_acceptRemoval.IsChecked != true) return (null, "Confirm removal of the extended ACL before applying.");
            return (new RemoveDarwinAcl(), null);
        }
        var selected = Selected;
        if (CurrentOperation == Operation.RemoveEntry)
        {
            // Only known allow or deny entries can be removed individually; an unknown entry
            // yields no delta.
            if (selected is not { Kind: DarwinAceKind.Allow or DarwinAceKind.Deny } entry) return (null, null);
            return (new ChangeDarwinAce(_entries.SelectedIndex, entry, null), null);
        }
        bool inserting = CurrentOperation == Operation.Insert;
        // An insert counts as pending only after the user has touched a field, which OnEdit marks
        // by showing the reset button.
        if (inserting && !_reset.IsVisible) return (null, null);
        if (!inserting && selected is not { Kind: DarwinAceKind.Allow or DarwinAceKind.Deny }) return (null, null);
        if (inserting && _position.SelectedIndex < 0) return (null, "Choose an insertion position in the ordered ACL.");
        // Format "D" accepts only the 36-character hyphenated form; the all-zero GUID is rejected
        // as well.
        if (!Guid.TryParseExact(_uuid.Text, "D", out Guid guid) || guid == Guid.Empty) return (null, "Enter a Darwin UUID in its full hyphenated form.");
        // When editing, flags and the rights outside mask 0x103FFE are carried over from the
        // selected entry, so bits this form does not show are preserved.
        uint inheritedFlags = inserting ? 0 : selected!.Value.Flags;
        uint retainedRights = inserting ? 0 : selected!.Value.Rights & ~0x103FFEu;
        // The mask 0x1E0 is 32+64+128+256, the four inheritance checkboxes. Example: existing
        // flags 0x21 with only "Inherit to folders" checked gives (0x21 & ~0x1E0) | 64 = 0x41.
        uint flags = _directory ? ((inheritedFlags & ~0x1E0u) | ReadBits(_inheritance)) : inheritedFlags;
        uint rights = ReadBits(_rights) | retainedRights;
        var change = new DarwinAce(new Principal(PrincipalKind.Darwin, guid.ToString("D"), _authority), _kind.SelectedIndex == 1 ? DarwinAceKind.Deny : DarwinAceKind.Allow, flags, rights);
        if (inserting) return (new AddDarwinAce(_position.SelectedIndex, change), null);
        // If the rebuilt entry equals the selected one, the edit made no effective change and no
        // delta is returned.
        return change == selected!.Value ? (null, null) : (new ChangeDarwinAce(_entries.SelectedIndex, selected.Value, change), null);
    }

    private static uint ReadBits(List<(uint Bit, CheckBox Box)> checkboxes) => checkboxes.Aggregate(0u, (mask, option) => option.Box.IsChecked == true ? mask | option.Bit : mask);

    private void ResetFields()
    {
        // ResetFields writes to controls whose events could call it again, so the guard stops that
        // recursion.
        if (_setting) return;
        _setting = true;
        bool inserting = CurrentOperation == Operation.Insert;
        DarwinAce? selected = inserting ? null : Selected;
        _position.IsVisible = inserting;
        // With no existing entries, "At end" is the only position, so it is preselected; otherwise
        // the user must choose one.
        _position.SelectedIndex = inserting && _original.IsEmpty ? 0 : -1;
        _fields.IsVisible = inserting || CurrentOperation == Operation.Edit && selected is { Kind: DarwinAceKind.Allow or DarwinAceKind.Deny };
        _uuid.Text = selected?.Principal.Id ?? string.Empty;
        _kind.SelectedIndex = selected is { Kind: DarwinAceKind.Deny } ? 1 : 0;
        // When nothing is selected, GetValueOrDefault yields an entry whose rights and flags are
        // zero, so every box is cleared.
        foreach (var (bit, box) in _rights) box.IsChecked = (selected.GetValueOrDefault().Rights & bit) != 0;
        foreach (var (bit, box) in _inheritance) box.IsChecked = (selected.GetValueOrDefault().Flags & bit) != 0;
        _acceptRemoval.IsVisible = CurrentOperation == Operation.RemoveAcl;
        _acceptRemoval.IsChecked = false;
        _notice.Text = CurrentOperation == Operation.RemoveAcl
            ? "Removal may change access that the extended ACL currently grants or denies."
            : (!inserting && selected?.Kind == DarwinAceKind.Unknown
                ? "This entry has an unrecognized native type. Individual edits require a known allow or deny entry."
                : (_directory
                    ? "Rules are evaluated in order. Inheritance applies when new children are created."
                    : "Rules are evaluated in order."));
        // Re-enables the selectors that OnEdit locked and hides the reset button, ending any
        // pending edit.
        _entries.IsEnabled = true;
        _operation.IsEnabled = true;
        _reset.IsVisible = false;
        _setting = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Called on any field change; it locks the entry and operation selectors so a selection change
    /// cannot silently drop the unsaved edit.
    /// </summary>
    private void OnEdit()
    {
        if (_setting) return;
        _entries.IsEnabled = false;
        _operation.IsEnabled = false;
        _reset.IsVisible = true;
        Changed?.Invoke();
    }
}

/*
 * Builds an Avalonia panel for editing one change to a Windows access list: the user either picks
 * an existing entry to edit or remove, or adds a new allow or deny entry by SID. The access mask
 * lives as hex text in one box. Preset buttons and per-right checkboxes both rewrite that text,
 * and every text change runs Refresh, which re-parses it and syncs the checkboxes and enabled
 * states. The _setting flag stops these handlers from feeding back into each other while values
 * are set in code. Callers listen to Changed and call ReadChange to get either a PermissionDelta
 * or an error message.
 */
using System.Security.AccessControl;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Permissions;

namespace LanteZo.App.Views;

internal sealed class WindowsAccessEditor : StackPanel
{
    /// <summary>
    /// High mask bits that this editor has no checkbox or preset for. An entry's existing value for
    /// these bits is carried into presets, and ReadChange rejects any edit that changes them.
    /// </summary>
    private const uint UnknownBits = 0xFFE00000u;

    /// <summary>
    /// Checkbox order and labels for file objects. The constructor renames some entries for folders
    /// and appends a delete-children right.
    /// </summary>
    private static readonly (FileSystemRights Bit, string Label)[] Rights =
    [
        (FileSystemRights.ListDirectory, "Read data"), (FileSystemRights.CreateFiles, "Write data"),
        (FileSystemRights.AppendData, "Append data"), (FileSystemRights.ExecuteFile, "Execute file"),
        (FileSystemRights.ReadAttributes, "Read attributes"), (FileSystemRights.WriteAttributes, "Write attributes"),
        (FileSystemRights.ReadExtendedAttributes, "Read extended attributes"), (FileSystemRights.WriteExtendedAttributes, "Write extended attributes"),
        (FileSystemRights.Delete, "Delete this file"), (FileSystemRights.ReadPermissions, "Read security"),
        (FileSystemRights.ChangePermissions, "Write DACL"), (FileSystemRights.TakeOwnership, "Write owner"),
        (FileSystemRights.Synchronize, "Synchronize")
    ];

    private readonly WindowsDacl _baseline;
    private readonly string _authority;
    private readonly ListBox _entries;
    private readonly TextBox _sid;
    private readonly ComboBox _kind;
    private readonly ComboBox _preset;
    private readonly TextBox _mask;
    private readonly TextBlock _notice;
    private readonly WrapPanel _special;
    private readonly CheckBox _add;
    private readonly CheckBox _remove;
    private readonly CheckBox _inheritFiles;
    private readonly CheckBox _inheritFolders;
    private readonly CheckBox _replace;
    private readonly Button _usePreset;
    private readonly Button _reset;
    /// <summary>
    /// Pairs each right's bit with its checkbox, so Refresh can tick the boxes from the parsed
    /// mask.
    /// </summary>
    private readonly List<(uint Bit, CheckBox Box)> _advanced = [];
    /// <summary>
    /// True while code, not the user, is changing controls. Handlers that see it return early, so
    /// Refresh and StartEntry cannot recurse through each other.
    /// </summary>
    private bool _setting;
    /// <summary>
    /// Mask of the selected entry after MapGeneric, or 0 when adding. Used both to detect edits and
    /// as the source of the preserved high bits.
    /// </summary>
    private uint _initialMask;

    internal WindowsAccessEditor(WindowsDacl baseline, string authority, Func<string, Task> copy,
        bool directory = false, bool allowInheritance = true)
    {
        _baseline = baseline;
        _authority = authority;
        Spacing = 8;
        _entries = new CountedListBox
        {
            MinHeight = 80, MaxHeight = 210, ItemsPanel = PermissionInspectorView.AllRows(),
            ItemTemplate = new FuncDataTemplate<string>((value, _) => new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap })
        };
        AutomationProperties.SetName(_entries, "Ordered Windows access entries");
        // Labels are numbered from 1 but keep list order, so item i matches baseline.Entries[i]
        // and SelectedIndex can index the entries directly.
        _entries.ItemsSource = baseline?.Entries.Select((entry, index) => $"{index + 1}. {Describe(entry)}").ToArray();
        _add = new CheckBox { Content = "Add an explicit entry" };
        _remove = new CheckBox { Content = "Remove selected entry" };
        _inheritFiles = new CheckBox { Content = "Inherit into files" };
        _inheritFolders = new CheckBox { Content = "Inherit into subfolders" };
        _sid = new TextBox { Watermark = "S-1-…", MinWidth = 175 };
        AutomationProperties.SetName(_sid, "New Windows entry SID");
        _kind = new ComboBox { ItemsSource = new[] { "Allow", "Deny" }, SelectedIndex = 0 };
        _preset = new ComboBox
        {
            ItemsSource = new[] { "Read", "Read and execute", "Modify", "Full control" }, SelectedIndex = 0
        };
        _replace = new CheckBox { Content = "Replace other rights with this preset" };
        _usePreset = new Button { Content = "Use preset" };
        _mask = new TextBox { MinWidth = 110 };
        _notice = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _special = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        _reset = new Button { Content = "Discard entry changes", IsVisible = false };
        AutomationProperties.SetName(_kind, "New Windows entry type");
        AutomationProperties.SetName(_preset, directory ? "Folder rights preset" : "File rights preset");
        AutomationProperties.SetName(_mask, "Windows access mask");
        AutomationProperties.SetLiveSetting(_notice, AutomationLiveSetting.Polite);
        if (baseline != null) Children.Add(_entries);
        if (baseline != null && copy != null)
        {
            var copySid = new Button { Content = "Copy selected SID" };
            // Enabled only while the selection has a principal, which the SelectionChanged handler
            // on the next line keeps in step.
            copySid.Click += async (_, _) => { if (Selected?.Principal is { } principal) await copy(principal.Id); };
            _entries.SelectionChanged += (_, _) => copySid.IsEnabled = Selected?.Principal is not null;
            copySid.IsEnabled = false;
            Children.Add(copySid);
        }
        // With no baseline there is nothing to select or remove, so only the discard button is
        // shown.
        Children.Add(baseline != null ? Row(_add, _remove, _reset) : _reset);
        Children.Add(_special);
        _special.Children.Add(_kind);
        _special.Children.Add(_sid);
        // Inheritance flags only make sense on folders. Their checkboxes are added and wired only
        // then, so for files they stay unchecked and contribute no flags.
        if (directory && allowInheritance)
        {
            _special.Children.Add(_inheritFiles);
            _special.Children.Add(_inheritFolders);
            _inheritFiles.IsCheckedChanged += (_, _) => Refresh();
            _inheritFolders.IsCheckedChanged += (_, _) => Refresh();
        }
        Children.Add(Row(_preset, _replace, _usePreset));
        Children.Add(Row(new TextBlock { Text = "Advanced mask", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, _mask));
        var checks = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        var rights = directory
            ? Rights.Append((FileSystemRights.DeleteSubdirectoriesAndFiles, "Delete children"))
            : Rights;
        foreach ((var bitRight, var label) in rights)
        {
            var text = directory ? bitRight switch
            {
                FileSystemRights.ListDirectory => "List folder",
                FileSystemRights.CreateFiles => "Add files",
                FileSystemRights.AppendData => "Add subfolders",
                FileSystemRights.ExecuteFile => "Traverse folder",
                FileSystemRights.Delete => "Delete this folder",
                _ => label
            } : label;
            var box = new CheckBox { Content = text };
            uint bit = (uint)bitRight;
            _advanced.Add((bit, box));
            checks.Children.Add(box);
            box.IsCheckedChanged += (_, _) =>
            {
                // Works from the currently parsed mask rather than rebuilding it from all boxes,
                // so bits without a checkbox survive. Unchecking the delete box on 0x001F01FF, for
                // example, clears 0x00010000 and gives 0x001E01FF.
                if (!_setting && TryMask(out var current))
                    _mask.Text = FormatMask(box.IsChecked == true ? current | bit : current & ~bit);
            };
        }
        Children.Add(checks);
        Children.Add(_notice);
        _entries.SelectionChanged += (_, _) => { if (!_setting) StartEntry(); };
        _add.IsCheckedChanged += (_, _) => { if (!_setting) StartEntry(); };
        _remove.IsCheckedChanged += (_, _) => Refresh();
        _kind.SelectionChanged += (_, _) => Refresh();
        _mask.PropertyChanged += (_, change) => { if (change.Property == TextBox.TextProperty) Refresh(); };
        _sid.PropertyChanged += (_, change) => { if (change.Property == TextBox.TextProperty) Refresh(); };
        _usePreset.Click += (_, _) =>
        {
            // The cast relies on the combo items being in the same order as the preset enum
            // values.
            var value = WindowsFileAccessRights.PresetMask((WindowsFileAccessPreset)_preset.SelectedIndex);
            // Without "Replace", the preset is OR-ed into the mask typed so far. The preserved
            // high bits are added back either way, so ReadChange's unknown-bits check still
            // passes.
            if (_replace.IsChecked != true && TryMask(out var existing)) value |= existing;
            _mask.Text = FormatMask(value | (_initialMask & UnknownBits));
        };
        // Unchecks Add under _setting so its handler does not run StartEntry a second time, then
        // restarts the form once.
        _reset.Click += (_, _) => { _setting = true; _add.IsChecked = false; _setting = false; StartEntry(); };
        // Starts on the first entry when there is one. The explicit StartEntry call then
        // initialises the form even when this assignment leaves the selection unchanged, as with
        // an empty or missing list.
        _entries.SelectedIndex = baseline is { Entries.Length: > 0 } ? 0 : -1;
        StartEntry();
    }

    internal event Action Changed;
    /// <summary>
    /// Without a baseline there are no entries to edit, so the editor is always in add mode.
    /// </summary>
    private bool Adding => _baseline is null || _add.IsChecked == true;
    /// <summary>
    /// The uint cast turns an index of -1 into a huge value, so a single comparison rejects both
    /// "no selection" and out-of-range indexes.
    /// </summary>
    private WindowsAce Selected => _baseline is { } baseline && (uint)_entries.SelectedIndex < (uint)baseline.Entries.Length
        ? baseline.Entries[_entries.SelectedIndex] : null;
    private bool CanEditSelected
    {
        get
        {
            var entry = Selected;
            // Opaque entries, entries without a principal and inherited entries cannot be edited
            // or removed here.
            return entry is { Kind: not WindowsAceKind.Opaque, Principal: not null } && (entry.Flags & (byte)AceFlags.Inherited) == 0;
        }
    }

    /// <summary>
    /// A (null, null) result means there is no change to apply. The checks run in order:
    /// non-editable selection, removal, unparsable mask, unchanged mask, empty mask, altered high
    /// bits, and only then is an entry built.
    /// </summary>
    internal (PermissionDelta Delta, string Error) ReadChange()
    {
        if (!Adding && !CanEditSelected) return (null, null);
        if (!Adding && _remove.IsChecked == true) return (new ChangeWindowsAce(_entries.SelectedIndex, Selected, null), null);
        if (!TryMask(out var mask)) return (null, "Enter up to eight hexadecimal digits for the access mask.");
        // This check comes before the zero check, so an existing entry whose mapped mask is
        // already 0 counts as unchanged rather than as an error.
        if (!Adding && mask == _initialMask) return (null, null);
        if (mask == 0) return (null, "Choose at least one right, or remove the entry explicitly.");
        if ((mask & UnknownBits) != (_initialMask & UnknownBits))
            return (null, "Unsupported bits in an existing mask must be preserved.");
        try
        {
            if (Adding)
            {
                var principal = new Principal(PrincipalKind.User, _sid.Text ?? string.Empty, _authority);
                // Combines the two inheritance checkboxes into ACE flag bits. Both unchecked gives
                // 0, an entry that applies only to the object itself.
                byte inheritance = (byte)((_inheritFiles.IsChecked == true ? AceFlags.ObjectInherit : 0)
                    | (_inheritFolders.IsChecked == true ? AceFlags.ContainerInherit : 0));
                return (new AddWindowsAce(WindowsPermissionAclPatch.SimpleEntry(_kind.SelectedIndex == 1
                    ? WindowsAceKind.Deny : WindowsAceKind.Allow, principal, mask, inheritance)), null);
            }
            var selected = Selected;
            // Keeps the selected entry's kind, principal and original flags, and replaces only the
            // mask.
            return (new ChangeWindowsAce(_entries.SelectedIndex, selected, WindowsPermissionAclPatch.SimpleEntry(
                selected.Kind, selected.Principal.Value, mask, selected.Flags)), null);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
        {
            return (null, "Enter a valid SID for the named user or group.");
        }
    }

    /// <summary>
    /// Resets the form for the current mode: it clears the remove box, SID and inheritance, and
    /// loads the starting mask. Refresh runs once at the end, after _setting is cleared.
    /// </summary>
    private void StartEntry()
    {
        _setting = true;
        _remove.IsChecked = false;
        _sid.Text = string.Empty;
        _inheritFiles.IsChecked = _inheritFolders.IsChecked = false;
        _initialMask = Adding ? 0 : WindowsFileAccessRights.MapGeneric(Selected?.Mask ?? 0);
        _mask.Text = FormatMask(_initialMask);
        _setting = false;
        Refresh();
    }

    private void Refresh()
    {
        // Checkbox changes made below would otherwise re-enter through their handlers.
        if (_setting) return;
        _setting = true;
        bool manualEnabled = (Adding || CanEditSelected) && _remove.IsChecked != true;
        bool valid = TryMask(out uint mask);
        // Adding or removing always counts as pending. An edit counts only when the mask no longer
        // parses or differs from the starting mask.
        bool dirty = Adding || _remove.IsChecked == true || (CanEditSelected && (!valid || mask != _initialMask));
        // The list is locked while a change is pending, so switching entries cannot silently
        // discard the edit. The Add box stays enabled in add mode so the user can leave it.
        _entries.IsEnabled = !dirty;
        _add.IsEnabled = !dirty || Adding;
        _remove.IsEnabled = !Adding && CanEditSelected;
        _special.IsVisible = Adding;
        _reset.IsVisible = dirty;
        _replace.IsEnabled = _usePreset.IsEnabled = _preset.IsEnabled = _mask.IsEnabled = manualEnabled;
        foreach ((var bit, var box) in _advanced)
        {
            box.IsEnabled = manualEnabled && valid;
            // An invalid mask unticks every checkbox and disables them all, since no bits can be
            // shown.
            box.IsChecked = valid && (mask & bit) != 0;
        }
        bool deny = Adding ? _kind.SelectedIndex == 1 : Selected?.Kind == WindowsAceKind.Deny;
        // The Synchronize warning takes priority over the non-editable hint. When neither applies,
        // the notice is empty and hidden.
        var advice = deny && (mask & (uint)FileSystemRights.Synchronize) != 0
            ? "Denying Synchronize can also block opens that request other rights."
            : !Adding && !CanEditSelected ? "Select a known explicit entry to change it." : string.Empty;
        _notice.Text = advice;
        _notice.IsVisible = advice.Length > 0;
        _setting = false;
        Changed?.Invoke();
    }

    private bool TryMask(out uint mask)
    {
        // A null Text gives an empty span. An optional 0x prefix is stripped, so "0x1f01ff" and
        // "1F01FF" both parse as 0x001F01FF.
        var text = _mask.Text.AsSpan().Trim();
        if (text.StartsWith("0x".AsSpan(), StringComparison.OrdinalIgnoreCase)) text = text[2..];
        mask = 0;
        // Accepts 1 to 8 hex digits. The final "is var" pattern always matches; it only stores the
        // MapGeneric result in mask. When parsing fails, mask stays 0.
        return text.Length is >= 1 and <= 8
            && uint.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out uint value)
            && (mask = WindowsFileAccessRights.MapGeneric(value)) is var unused;
    }

    internal static string Describe(WindowsAce entry)
    {
        if (entry.Kind == WindowsAceKind.Opaque)
            return $"Opaque ACE 0x{entry.Type:X2} · flags 0x{entry.Flags:X2}";
        string inheritance = (entry.Flags & (byte)AceFlags.Inherited) != 0 ? "inherited" : "explicit";
        return $"{entry.Kind} · {Formatters.SafeName(entry.Principal?.Id ?? string.Empty)} · {FormatMask(WindowsFileAccessRights.MapGeneric(entry.Mask ?? 0))} · {inheritance} · flags 0x{entry.Flags:X2}";
    }

    /// <summary>
    /// Always eight upper-case digits, so 0x1F01FF is shown as "0x001F01FF".
    /// </summary>
    private static string FormatMask(uint mask) => "0x" + mask.ToString("X8");
    private static WrapPanel Row(params Control[] controls)
    {
        var panel = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (var control in controls) panel.Children.Add(control);
        return panel;
    }
}

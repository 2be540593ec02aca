/*
 * Renders a read-only view of a Windows NTFS security snapshot for the properties path, and drives
 * the working-set pages that collect references to original items. The drawing code reads fields
 * filled elsewhere (`_windowsPermission`, `_windowsPermissionBusy`, `_windowsPermissionProblem`,
 * `_windowsAccountNames`), turns them into toned rows for `DrawDetails`, and picks footer hints
 * from the grant-refusal check. `OpenWorkingSets` stages any pending references, remembers the
 * page to return to and switches `_page`. `WorkingSetsKey` then dispatches each key by
 * `_workingSetMode`: the List and Items modes browse, while Name and Delete route typing into the
 * shared `_field`. Small static helpers format principals, read problems and typed confirmation
 * words.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Platform.Windows.Permissions;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : System.IDisposable
{
    /// <summary>
    /// Draws one of three bodies: a bound snapshot in full, a snapshot whose binding failed, or no
    /// snapshot yet (busy or problem). Rows 0–2 hold the title, path and rule, and the last two
    /// screen rows hold the status note and key hints.
    /// </summary>
    private void DrawWindowsPermissionInspection(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  PERMISSIONS / WINDOWS NTFS", true, tone: FrameTone.Accent);
        // The path cell keeps at least 10 cells even when `_width - ModeCells` is smaller or
        // negative.
        frame.Put(1, 0, "ORIGINAL  " + TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath ?? ""), Math.Max(10, _width - ModeCells)), tone: FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));

        var rows = new List<(string Text, FrameTone Tone)>();
        // Matches only a non-null snapshot whose `Binding` is also non-null, and captures both for
        // the rows below.
        if (_windowsPermission is { Binding: { } binding } snapshot)
        {
            rows.Add(("Exact path  " + TerminalText.PathEvidence(_propertiesPath ?? ""), FrameTone.Target));
            rows.Add(("Bound  " + TerminalText.Evidence(binding.FileSystem) + "  " + TerminalText.Evidence(binding.Identity.Object.ToString()), FrameTone.Muted));
            rows.Add(("Owner  " + PrincipalObservation(snapshot.Owner), FrameTone.Default));
            rows.Add(("Group  " + PrincipalObservation(snapshot.Group), FrameTone.Default));
            // When the inheritance flags could not be read, the observation's reason or status is
            // shown instead of a protected/enabled verdict.
            rows.Add(("Inheritance  " + (snapshot.Inheritance.Value is { } flags ? flags.IsProtected ? "protected; parent rules do not flow in" : "enabled; parent rules may flow in"
                : ObservationProblem(snapshot.Inheritance.Status, snapshot.Inheritance.Reason)), FrameTone.Default));
            // A missing access value, or an ACL that is not a `WindowsDacl`, falls to the else
            // branch, which reports the read status as a warning.
            if (snapshot.Access.Value?.Acl is WindowsDacl dacl)
            {
                // Only these three forms add rows; any other `Form` value adds nothing here.
                switch (dacl.Form)
                {
                    case WindowsDaclForm.AbsentNull:
                        rows.Add(("DACL absent · unrestricted discretionary access", FrameTone.Warning));
                        break;
                    case WindowsDaclForm.NullProtected:
                        rows.Add(("NULL DACL · unrestricted discretionary access", FrameTone.Warning));
                        break;
                    // Entries are listed only under this form; an empty entry list is shown as a
                    // warning, not as a zero count.
                    case WindowsDaclForm.EmptyDiscretionary:
                        if (dacl.Entries.IsEmpty)
                        {
                            rows.Add(("Empty DACL · no discretionary grants", FrameTone.Warning));
                        }
                        else
                        {
                            rows.Add(($"Access rules  {UiCount(dacl.Entries.Length)}  ·  revision {dacl.Revision}", FrameTone.Accent));
                            for (var index = 0; index < dacl.Entries.Length; index++)
                            {
                                var ace = dacl.Entries[index];
                                // Kinds other than allow and deny show their raw type byte as two
                                // hex digits; for example, a `Type` of 17 prints "OTHER 0x11".
                                var type = ace.Kind switch { WindowsAceKind.AccessAllowed => "ALLOW", WindowsAceKind.AccessDenied => "DENY", _ => "OTHER 0x" + ace.Type.ToString("X2") };
                                var account = ace.Principal is { } principal ? AccountText(principal)
                                    : "uninterpreted account";
                                // The number is 1-based and right-aligned in three cells (index 0
                                // prints "  1."). The 0x10 bit of the ACE flags is the standard
                                // inherited-ACE bit, and deny or other entries get the warning
                                // tone.
                                rows.Add(($"{index + 1,3}. {type}  {account}  {((ace.Flags & 0x10) == 0 ? "explicit" : "inherited")}",
                                    ace.Kind is WindowsAceKind.AccessDenied or WindowsAceKind.Other ? FrameTone.Warning : FrameTone.Default));
                                // The directory flag lets `DescribeAccess` word the mask for
                                // folders or files. The raw mask is always appended as eight hex
                                // digits so the description can be checked against it.
                                var access = ace.Mask is { } accessMask
                                    ? WindowsTerminalPermissionReader.DescribeAccess(accessMask, ace.Flags, binding.Identity.Kind == PermissionObjectKind.Directory) + $"  ·  mask 0x{accessMask:X8}"
                                    : "Access not interpreted";
                                rows.Add(("      " + access + $"  ·  flags 0x{ace.Flags:X2}", FrameTone.Muted));
                            }
                        }
                        break;
                }
            }
            else
            {
                rows.Add(("Access rules  " + ObservationProblem(snapshot.Access.Status, snapshot.Access.Reason), FrameTone.Warning));
            }
            rows.Add(("Snapshot only. R reads the current name again; a replacement needs a new inspection.", FrameTone.Muted));
        }
        else if (_windowsPermission is not null)
        {
            rows.Add((TerminalText.Evidence(_windowsPermissionProblem ?? "The original object could not be bound."), FrameTone.Warning));
        }
        else
        {
            rows.Add((_windowsPermissionBusy ? "Binding the original file ID and reading its NTFS descriptor…" : TerminalText.Evidence(_windowsPermissionProblem ?? "No qualified Windows permissions were read."), _windowsPermissionBusy ? FrameTone.Accent : FrameTone.Warning));
        }
        // Grant refusal is asked only when a binding exists; a null result means nothing blocks a
        // grant.
        var grantRefusal = _windowsPermission?.Binding is null ? null : WindowsAccessGrantReview.GrantRefusal(_windowsPermission);
        // The refusal row appears only for file or directory objects. Other kinds are already
        // non-mutable through the `Identity.Kind` test.
        if (grantRefusal is not null && _windowsPermission?.Binding?.Identity.Kind is PermissionObjectKind.File or PermissionObjectKind.Directory)
        {
            rows.Add(("Grant unavailable  " + TerminalText.Evidence(grantRefusal), FrameTone.Warning));
        }
        // Details start at row 3 and are bounded by `_height - 2`, leaving the last two rows for
        // the note and keys.
        DrawDetails(frame, rows, 3, _height - 2);
        // `canGrant` needs at least one allow entry with flags exactly 0, so it excludes inherited
        // entries. It only gates the "U Remove" hint below.
        var mutable = grantRefusal is null && _windowsPermission?.Binding?.Identity.Kind is PermissionObjectKind.File or PermissionObjectKind.Directory;
        var canGrant = mutable
            && _windowsPermission?.Access.Value?.Acl is WindowsDacl accessChange
            && accessChange.Entries.Any(entry => entry is { Kind: WindowsAceKind.AccessAllowed, Flags: 0 });
        // While busy, the note is shown even if a problem is set, but the tone still follows
        // `_problem`. It is Accent only when no problem is recorded.
        frame.Put(_height - 2, 0, _windowsPermissionProblem is null || _windowsPermissionBusy
            ? mutable ? FitKeys(_width, "A change needs a second bound review; this inspection writes nothing.", "Changes need a second bound review; this writes nothing.") : FitKeys(_width, "This ACL is inspection-only here; the desktop editor has wider routes.", "Inspection only here; the desktop editor has wider routes.")
            : TerminalText.Evidence(_windowsPermissionProblem), false, _width, _windowsPermissionProblem is null ? FrameTone.Accent : FrameTone.Warning);
        // Each list runs from the longest to the shortest wording, so `FitKeys` can fall back to a
        // shorter line on narrow widths.
        string[] propertyKeys = mutable
            ? canGrant ? ["G Grant rule   U Remove rule   Up/Down & PgUp/PgDn Scroll   R Read again   Esc Properties",
                "G Grant  U Remove  Up/Down PgUp/PgDn Scroll  R Again  Esc Properties",
                "G Grant  U Remove  Up/Down Scroll  R Again  Esc Properties"]
                : ["G Grant rule   Up/Down & PgUp/PgDn Scroll   R Read again   Esc Properties",
                "G Grant  Up/Down PgUp/PgDn Scroll  R Again  Esc Properties"]
            : ["Up/Down & PgUp/PgDn Scroll   R Read again   Esc Properties",
            "Up/Down PgUp/PgDn Scroll  R Again  Esc Properties"];
        frame.Put(_height - 1, 0, FitKeys(_width, propertyKeys), tone: FrameTone.Accent);
    }

    /// <summary>
    /// Shows the account text when a principal was read; otherwise shows the observation's reason
    /// or status.
    /// </summary>
    private string PrincipalObservation(PermissionObservation<Principal> observation)
        => observation.Value is { } principal ? AccountText(principal)
        : ObservationProblem(observation.Status, observation.Reason);

    /// <summary>
    /// The exact id is always shown. A cached display name is prefixed only when its lookup status
    /// is `Read` and the name is non-null, so failed or pending lookups show the bare id.
    /// </summary>
    private string AccountText(Principal principal)
    {
        var exact = TerminalText.Evidence(principal.Id);
        return _windowsAccountNames.TryGetValue(principal, out var name)
            && name is { Status: NameStatus.Read, Name: { } displayName }
            ? TerminalText.BarePathEvidence(displayName, TerminalText.PathStyle.Windows, false) + " (" + exact + ")"
            : exact;
    }

    /// <summary>
    /// Prefers the stated reason and falls back to the status enum's name.
    /// </summary>
    private static string ObservationProblem(PermissionReadStatus status, string? reason)
        => TerminalText.Evidence(reason ?? status.ToString());

    /// <summary>
    /// Compares without regard to case, so "finish" and "FINISH" both match the word.
    /// </summary>
    private static bool Typed(string typed, string word) =>
        string.Equals(typed, word, StringComparison.OrdinalIgnoreCase);

    private static string TypeWordLabel(string word) => "Type " + word + " > ";
    private static string TypeWordRefusal(string word, string action) => $"Type {word}, then press Enter, to {action}.";
    private static string TypeWordRule(string word) => "This cannot be undone: type " + word + ", then press Enter.";

    /// <summary>
    /// Maps the typed confirmation to a three-way outcome: `FinishWord` gives false, `RollbackWord`
    /// gives true, and anything else gives null.
    /// </summary>
    private static bool? TypedHexOutcome(string typed) =>
        Typed(typed, FinishWord) ? false : Typed(typed, RollbackWord) ? true : null;

    /// <summary>
    /// Stages references in one of three ways: explicit items taken as given, the active panel's
    /// selection after checks, or none. It then opens the list mode and records the page to return
    /// to.
    /// </summary>
    private void OpenWorkingSets(bool addSelection = false, ItemRef[]? explicitItems = null)
    {
        var store = _workingSetStore;
        if (store is null)
        {
            // Without a store, the page is not opened and only the status line changes.
            _status = "Working sets need an account-owned state folder in this terminal package.";
            return;
        }
        if (explicitItems is not null)
        {
            // Explicit items skip the listing, count and origin checks applied to a selection.
            _workingSetPending = explicitItems;
        }
        else if (addSelection)
        {
            var location = Active.Location;
            // Requires a local, archive or remote-owned location whose listing is fully loaded,
            // not refreshing and free of issues, so the collected references match what the user
            // sees.
            if (location is null || ((!location.IsFileSystem && !InArchiveLocation(location) && _remote?.Owns(location) != true) || Active.State != ListingState.Loaded || Active.IsRefreshing || Active.Issues.Count != 0))
            {
                _status = "Wait for a complete local, archive or connected server listing before collecting references.";
                return;
            }
            // The selection is released in `finally`, so it is freed even if copying it to an
            // array throws.
            var selection = Active.GetSelection();
            try
            {
                _workingSetPending = selection.ToArray();
            }
            finally
            {
                selection.Release();
            }
            // For example, an empty selection or 5,000 marked items clears the pending set and
            // refuses.
            if (_workingSetPending.Length is > 4096 or 0)
            {
                _workingSetPending = null;
                _status = "Focus or mark 1–4,096 visible items to add as references.";
                return;
            }
            // Items already inside result or analysis locations are refused, so a set only ever
            // references originals (files or folders, as a Find result can be either).
            if (_workingSetPending.Any(item => item.Parent.Scheme is "results" or "analysis-folder"))
            {
                _workingSetPending = null;
                _status = "Collect originals from a local folder, archive or server, not references to references.";
                return;
            }
        }
        else
        {
            _workingSetPending = null;
        }
        // Every open starts at the top of the list with no set open. A read-only store is reported
        // through the problem line but still allows browsing.
        _workingSetMode = WorkingSetMode.List;
        _workingSetCurrent = null;
        _workingSetProblem = store.IsReadOnly ? "Working set state is read-only here; existing references can still be inspected." : null;
        _workingSetListIndex = 0;
        _workingSetReturn = _page;
        _page = Page.WorkingSets;
    }

    /// <summary>
    /// Only a return to search results is labelled "Results"; every other remembered page is
    /// labelled "Panels".
    /// </summary>
    private string WorkingSetReturnName => _workingSetReturn == Page.SearchResults ? "Results" : "Panels";

    /// <summary>
    /// Routes a key by mode: Name and Delete capture text, List picks a set, and Items acts on one
    /// reference. If the store is missing, it goes straight back to Panels.
    /// </summary>
    private void WorkingSetsKey(KeyChord key, string? text)
    {
        var store = _workingSetStore;
        if (store is null) { _page = Page.Panels; return; }
        if (_workingSetMode is WorkingSetMode.Name or WorkingSetMode.Delete)
        {
            // Escape in a text mode returns to Items if a set is open, otherwise to List, and
            // empties the field.
            if (key == new KeyChord("Escape", KeyMods.None))
            {
                _workingSetMode = _workingSetCurrent is null ? WorkingSetMode.List : WorkingSetMode.Items;
                _workingSetProblem = null;
                _field.Set("", 4096);
                return;
            }
            if (key == new KeyChord("Enter", KeyMods.None))
            {
                if (_workingSetMode == WorkingSetMode.Name) SaveWorkingSetName(store);
                else DeleteWorkingSet(store);
                return;
            }
            // The problem line is cleared only when the edit actually changed the field.
            if (_field.Edit(key, text) == TerminalTextField.Result.Changed) _workingSetProblem = null;
            return;
        }
        if (key == new KeyChord("Escape", KeyMods.None))
        {
            // Escape steps back one level: from Items to List, and from List out to the remembered
            // page, discarding any pending references.
            if (_workingSetMode == WorkingSetMode.Items) { _workingSetCurrent = null; _workingSetMode = WorkingSetMode.List; _workingSetProblem = null; }
            else { _workingSetPending = null; _page = _workingSetReturn; }
            return;
        }
        // F7 starts naming a new set from either List or Items; clearing the rename target
        // separates it from an F2 rename.
        if (key == new KeyChord("F7", KeyMods.None))
        {
            if (store.IsReadOnly) { _workingSetProblem = "This working set state is read-only."; return; }
            _workingSetRenameTarget = null;
            // The suggested name starts selected, so typing replaces it, as other suggested names do.
            var suggested = store.SuggestName("Working set");
            _field.Set(suggested, 80, 0, suggested.Length);
            _workingSetMode = WorkingSetMode.Name;
            _workingSetProblem = null;
            return;
        }
        if (_workingSetMode == WorkingSetMode.List)
        {
            var all = store.All;
            // The index is stepped before the empty check, so it is always kept in range of the
            // current count.
            _workingSetListIndex = StepWorkingIndex(key, _workingSetListIndex, all.Count);
            if (all.Count == 0) return;
            var target = all[_workingSetListIndex];
            if (key == new KeyChord("F2", KeyMods.None)) { StartWorkingSetRename(store, target); return; }
            if (key == new KeyChord("F8", KeyMods.None))
            {
                if (store.IsReadOnly) { _workingSetProblem = "This working set state is read-only."; return; }
                _workingSetDeleteTarget = target;
                _workingSetMode = WorkingSetMode.Delete;
                _field.Set("", 80);
                _workingSetProblem = null;
                return;
            }
            if (key == new KeyChord("Enter", KeyMods.None))
            {
                // Adds pending references to the chosen set and refreshes panels showing it. For
                // example, 10 pending with 7 added reports "Added 7 references; 3 already present
                // or beyond the set limit."
                if (_workingSetPending is { } pending)
                {
                    if (store.IsReadOnly) { _workingSetProblem = "This working set state is read-only."; return; }
                    var added = store.Add(target, pending);
                    foreach (var panel in _panels) if (ResultSetProvider.LocationOf(target).Equals(panel.Location)) RefreshWhenShown(panel);
                    _workingSetProblem = $"Added {UiCount(added)} {(added == 1 ? "reference" : "references")}; {UiCount(pending.Length - added)} already present or beyond the set limit. Originals stay.";
                    _workingSetPending = null;
                }
                else _workingSetProblem = null;
                // Enter always opens the chosen set, whether or not references were added.
                _workingSetCurrent = target;
                _workingSetItemIndex = 0;
                _workingSetMode = WorkingSetMode.Items;
            }
            return;
        }
        var current = _workingSetCurrent;
        if (current is null) { _workingSetMode = WorkingSetMode.List; return; }
        // A fresh snapshot is taken on each key, and the item index is stepped against its count
        // before use.
        var items = current.Snapshot();
        _workingSetItemIndex = StepWorkingIndex(key, _workingSetItemIndex, items.Count);
        // P hands the set to the result provider, leaves for Panels and navigates to the set's
        // location, focusing the current item's name when the set is non-empty.
        if (key == new KeyChord("P", KeyMods.None))
        {
            _workingSetPending = null;
            _page = Page.Panels;
            if (_providers.Get(ResultSetProvider.ResultScheme) is ResultSetProvider results) results.Adopt(current);
            NavigateActive(ResultSetProvider.LocationOf(current), items.Count > 0 ? items[_workingSetItemIndex].Item1.Name : null);
            _status = "Working set opened. Mark local, archive or same-server references for batch F5; Enter opens one original.";
            return;
        }
        if (key == new KeyChord("F2", KeyMods.None)) { StartWorkingSetRename(store, current); return; }
        // The remaining keys act on one item, so an empty set ignores them.
        if (items.Count == 0) return;
        var item = items[_workingSetItemIndex].Item1;
        if (key == new KeyChord("F8", KeyMods.None))
        {
            if (store.IsReadOnly) { _workingSetProblem = "This working set state is read-only."; return; }
            // Removes only the reference, then refreshes panels showing the set. The index is
            // clamped to the new count, so removing the last of 5 at index 4 moves it to 3, and an
            // emptied set gives 0.
            var removed = current.Remove(new[] { item });
            foreach (var panel in _panels) if (ResultSetProvider.LocationOf(current).Equals(panel.Location)) RefreshWhenShown(panel);
            _workingSetItemIndex = Math.Clamp(_workingSetItemIndex, 0, Math.Max(0, current.Count - 1));
            _workingSetProblem = "Removed " + Many(removed, "reference") + ". The original item was not changed.";
            return;
        }
        // F5 starts a copy and F6 a move of the referenced original; transfer messages are written
        // back to the problem line.
        if (key == new KeyChord("F5", KeyMods.None) || key == new KeyChord("F6", KeyMods.None))
        {
            // The review and a move's follow-up find the set where P lists it.
            if (_providers.Get(ResultSetProvider.ResultScheme) is ResultSetProvider results) results.Adopt(current);
            OpenReferencedTransfer(item, key == new KeyChord("F5", KeyMods.None) ? JobKind.Copy : JobKind.Move, ResultSetProvider.LocationOf(current), message => _workingSetProblem = message);
        }
        else if (key == new KeyChord("Enter", KeyMods.None)) GoToResultChecked(item, PageAsNow(),
            new ProblemLine(() => _workingSetProblem, value => _workingSetProblem = value));
    }
}

/*
 * Draws the review screens for adding or removing one NTFS access rule, formats single ACL entries
 * as text, and runs the permission inspection page. Opening the inspection first checks the path,
 * then raises a generation counter and starts a background read of the bound object; its result is
 * posted through _owner and kept only while the page is live and the generation still matches.
 * Once a bound snapshot arrives, names for the owner, the group and the first DACL entries are
 * looked up in the background and stored per SID under the same generation check. Closing the
 * inspection cancels both kinds of work, raises the generation, forgets all looked-up names and
 * returns to the properties page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using LanteZo.Core.Records;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Permissions;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable {
	/// <summary>
	/// With _windowsGrantRemoving set, the removal screen is drawn instead; otherwise rows 0 to 2
	/// hold the heading, the path and a rule, and the scrolling details start at row 3, above three
	/// fixed rows at the bottom.
	/// </summary>
	void DrawWindowsGrantReview(TerminalFrame frame) {
		if (_windowsGrantRemoving) {
			DrawWindowsRemovalReview(frame);
			return;
		}
		frame.Put(0, 0, "=^.^=  REVIEW NTFS ACCESS RULE", true, null, FrameTone.Accent);
		frame.Put(1, 0, "ORIGINAL  " + TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath ?? ""), Math.Max(10, _width - ModeCells)), false, null, FrameTone.Target);
		frame.PutRule(2, 0, Math.Max(1, _width - 1));
		var review = _windowsGrant;
		// False when the review or its binding is missing, so the wording falls back to "file".
		bool folder = review?.Snapshot.Binding?.Identity.Kind == PermissionObjectKind.Folder;
		// When no review is loaded, the SID and rights read "unavailable" and the text after "0x"
		// is empty, because the null mask concatenates as nothing.
		var lines = new List<(string Text, FrameTone Tone)> {
			("Exact original path  " + TerminalText.PathEvidence(_propertiesPath ?? ""), FrameTone.Target),
			("Account SID  " + TerminalText.Evidence(review?.GrantedSid ?? "unavailable"), FrameTone.Target),
			("Allow  " + (review?.GrantedRights is { } rights ? WindowsGrantLabel(rights) : "unavailable")
				+ "  ·  mask 0x" + review?.GrantedMask?.ToString("X8") + "  ·  flags 0", FrameTone.Default),
			("Access rules  " + UiCount(review?.BeforeRuleCount) + " before  " + TerminalText.Arrow + "  " + UiCount(review?.ExpectedRuleCount) + " after", FrameTone.Default),
			(folder
				? "Scope  This bound NTFS folder only; no child or parent ACL"
				: "Scope  This bound NTFS file only; no child or parent ACL", FrameTone.Muted),
			("Check  File ID, parent, token and ACL before NtSetSecurityObject", FrameTone.Muted),
			("Receipt  Private journal + native read-back of this " + (folder ? "folder" : "file"), FrameTone.Muted),
		};
		var links = review?.Snapshot.Binding?.LinkCount;
		// The pattern is false for a null count, so the warning appears only for two or more
		// names.
		if (links is > 1)
			lines.Add(("This object has " + UiCount(links) + " hard links. All names share this ACL.", FrameTone.Warning));
		DrawDetails(frame, lines, 3, _height - 3);
		// This row shows either the confirmation hint or the current problem text, both in the
		// warning tone.
		frame.Put(_height - 3, 0, _windowsGrantProblem is null ? "Y submits this bound rule; Esc writes nothing." : TerminalText.Evidence(_windowsGrantProblem), false, _width, FrameTone.Warning);
		frame.Put(_height - 2, 0, "Up/Down and PgUp/PgDn scroll the full SID and original path.", false, _width, FrameTone.Muted);
		frame.Put(_height - 1, 0, "Y Apply   Up/Down Evidence   Esc Back", false, null, FrameTone.Accent);
	}

	void DrawWindowsRemovalReview(TerminalFrame frame) {
		frame.Put(0, 0, "=^.^=  REVIEW REMOVE NTFS RULE", true, null, FrameTone.Accent);
		frame.Put(1, 0, "ORIGINAL  " + TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath ?? ""), Math.Max(10, _width - ModeCells)), false, null, FrameTone.Target);
		frame.PutRule(2, 0, Math.Max(1, _width - 1));
		var review = _windowsGrant;
		var changedList = _windowsRemovalList;
		// The folder flag of the re-read removal list wins; only without that list does the bound
		// object's kind decide.
		bool folder = changedList?.Folder ?? review?.Snapshot.Binding?.Identity.Kind == PermissionObjectKind.Folder;
		string noun = folder ? "folder" : "file";
		var lines = new List<(string Text, FrameTone Tone)> {
			("Exact original path  " + TerminalText.PathEvidence(_propertiesPath ?? ""), FrameTone.Target),
		};
		// All four parts must be present; if any is missing the screen shows only "Remove
		// unavailable" and the scope lines.
		if (review is { RemovedEntry: { } rule, Removal: { } removal, BeforeDacl: { } before, ExpectedDacl: { } after }) {
			lines.Add(("Remove  " + WindowsRuleKind(rule) + "  " + WindowsRuleAccount(rule.Principal, explain: true), FrameTone.Target));
			lines.Add(("Rights  " + WindowsRuleRights(rule, folder, maskToo: true), FrameTone.Target));
			lines.Add(("Inheritance  " + WindowsRuleInheritance(rule.Flags, folder) + $"  ·  flags 0x{rule.Flags:X2}", FrameTone.Default));
			// removal.Number counts from 1, so with Number 3 the entry at index 2 is the one
			// marked below.
			lines.Add(("Position  rule " + RuleNumber(removal.Number) + " of " + UiCount(before.Entries.Length) + "  ·  "
				+ (removal.Identical > 1 ? "identical entry " + UiCount(removal.Ordinal) + " of " + UiCount(removal.Identical) : "no other entry is identical"), FrameTone.Default));
			if (changedList is { Changed: true })
				lines.Add(("Changed  The access rules changed after the permissions page read them; this review shows them as they are now.", FrameTone.Warning));
			lines.Add(("DACL before  " + Many(before.Entries.Length, "rule"), FrameTone.Accent));
			for (int i = 0; i < before.Entries.Length; i++) {
				bool removed = i + 1 == removal.Number;
				lines.Add(((removed ? "- " : "  ") + WindowsRuleLine(before.Entries[i], i + 1, folder) + (removed ? "  ·  removed" : ""),
					removed ? FrameTone.Removed : FrameTone.Muted));
			}
			lines.Add(("DACL after  " + Many(after.Entries.Length, "rule"), FrameTone.Accent));
			for (int i = 0; i < after.Entries.Length; i++)
				lines.Add(("  " + WindowsRuleLine(after.Entries[i], i + 1, folder), FrameTone.Muted));
			lines.Add(("Bound DACL  SHA-256 " + removal.DaclDigest, FrameTone.Muted));
		} else {
			lines.Add(("Remove  unavailable", FrameTone.Warning));
		}
		lines.Add(("Scope  This bound NTFS " + noun + " only; no child or parent ACL", FrameTone.Muted));
		lines.Add(("Check  File ID, parent, token and this DACL before NtSetSecurityObject; a changed DACL is refused", FrameTone.Muted));
		lines.Add(("Receipt  Private journal + native read-back of this " + noun, FrameTone.Muted));
		var links = review?.Snapshot.Binding?.LinkCount;
		if (links is > 1) lines.Add(("This object has " + UiCount(links) + " hard links. All names share this ACL.", FrameTone.Warning));
		DrawDetails(frame, lines, 3, _height - 3);
		frame.Put(_height - 3, 0, _windowsGrantProblem is null ? "Y removes only this rule; Esc writes nothing." : TerminalText.Evidence(_windowsGrantProblem), false, _width, FrameTone.Warning);
		// FitKeys receives a longer and a shorter hint so the row can fit the current width.
		frame.Put(_height - 2, 0, FitKeys(_width, new[] { "Up/Down and PgUp/PgDn scroll the rule and the DACL before and after.", "Up/Down and PgUp/PgDn scroll the DACL before and after." }), false, _width, FrameTone.Muted);
		frame.Put(_height - 1, 0, "Y Apply   Up/Down Evidence   Esc Back", false, null, FrameTone.Accent);
	}

	/// <summary>Why LanteZo will not offer to remove this rule.</summary>
	static string? WindowsRuleKept(WindowsAce rule) {
		// Checks run in order and the first matching reason is returned; removable rules get null,
		// meaning no reason is shown.
		if (WindowsAccessGrantReview.IsRemovable(rule)) return null;
		if (rule.Kind == WindowsAceKind.Unknown) return "is a rule LanteZo does not interpret";
		// 0x10 is the Windows INHERITED_ACE flag.
		if ((rule.Flags & 0x10) != 0) return "is inherited from a parent folder";
		if (rule.Kind == WindowsAceKind.Deny) return "is a DENY rule";
		// The low four bits are the inheritance and propagation flags, so an explicit ALLOW with
		// flags 0x03 reads "also reaches child objects"; any other set bit is shown as raw hex.
		return (rule.Flags & 0x0F) != 0 ? "also reaches child objects" : $"has flags 0x{rule.Flags:X2}";
	}

	/// <summary>ALLOW or DENY. Any other ACE type says what it is, with its number.</summary>
	static string WindowsRuleKind(WindowsAce rule) => rule.Kind switch {
		WindowsAceKind.Allow => "ALLOW",
		WindowsAceKind.Deny => "DENY",
		_ => $"OTHER 0x{rule.Type:X2}",
	};

	/// <summary>One rule as a heading.</summary>
	string WindowsRuleHead(WindowsAce rule, int number) => $"{RuleNumber(number),3}. {WindowsRuleKind(rule)}  {WindowsRuleAccount(rule.Principal)}";

	/// <summary>3, not 003.</summary>
	static string RuleNumber(int number) => number.ToString(CultureInfo.InvariantCulture);

	/// <summary>One rule in one line, with its position and its inheritance.</summary>
	string WindowsRuleLine(WindowsAce rule, int number, bool folder) => WindowsRuleHead(rule, number) + "  ·  "
		+ WindowsRuleRights(rule, folder, false) + "  ·  " + WindowsRuleInheritance(rule.Flags, folder, compact: true);

	/// <summary>A principal as its name. When explained, the SID with the state of its lookup.</summary>
	string WindowsRuleAccount(Principal? principal, bool explain = false) {
		// A rule whose principal could not be interpreted has no SID to show.
		if (principal is not Principal who) return "uninterpreted account";
		// Without explain, or once the name has resolved, the plain account text is enough;
		// otherwise the raw SID is shown with the state of its lookup.
		if (!explain || (_windowsAccountNames.TryGetValue(who, out var name) && name.Status == NameStatus.Resolved))
			return AccountText(who);
		string sid = TerminalText.Evidence(who.Id);
		// No entry yet means the lookup was never answered, either still running or never asked.
		if (name is null) return sid + " (looking up its name…)";
		if (name.Status == NameStatus.Missing) return sid + " (no account with this SID was found)";
		// Every other status, including a failed lookup, ends here.
		return sid + " (its name is unavailable)";
	}

	/// <summary>Named rights, or the exact mask when they are not named.</summary>
	static string WindowsRuleRights(WindowsAce rule, bool folder, bool maskToo) {
		// A null mask means the rule's access bits were not read.
		if (rule.Mask is not { } bits) return "access not interpreted";
		string access = WindowsTerminalPermissionReader.DescribeAccess(bits, rule.Flags, folder);
		// "Special" marks a mask that matches no named access set.
		if (access == "Special") {
			// The exact mask is the only evidence of an unnamed access set, so it cannot be left out here.
			string list = string.Join(", ", WindowsTerminalPermissionReader.DescribeRights(bits, folder));
			// The compact form keeps only the label and mask, for example "Special 0x…", since the
			// full rights list would crowd the one-line rule.
			return maskToo ? $"{access}: {list}  ·  mask 0x{bits:X8}" : $"{access} 0x{bits:X8}";
		}
		return maskToo ? $"{access}  ·  mask 0x{bits:X8}" : access;
	}

	/// <summary>Where a rule comes from and what it applies to.</summary>
	static string WindowsRuleInheritance(byte flags, bool folder, bool compact = false) {
		// 0x10 is the INHERITED_ACE flag.
		string origin = (flags & 0x10) != 0 ? "inherited" : "explicit";
		// In compact form a file rule without 0x08 (INHERIT_ONLY) omits where it applies, since it
		// can only apply to the file itself.
		return compact && !folder && (flags & 0x08) == 0
			? origin
			: origin + ", " + WindowsTerminalPermissionReader.DescribeAppliesTo(flags, folder);
	}

	/// <summary>The granting preset as words.</summary>
	static string WindowsGrantLabel(WindowsGrantPreset preset) => preset switch {
		WindowsGrantPreset.Read => "Read",
		WindowsGrantPreset.ReadExecute => "Read and execute",
		WindowsGrantPreset.Modify => "Modify",
		WindowsGrantPreset.FullControl => "Full control",
		_ => "Unknown",
	};

	/// <summary>
	/// The key handler enters here with the path not yet checked.
	/// </summary>
	void OpenWindowsPermissionInspection() => OpenWindowsPermissionInspection(false);

	void OpenWindowsPermissionInspection(bool pathChecked) {
		// All three come from a finished properties read; until then only a status hint is set.
		if (_windowsProperties?.Summary is not { } properties || _propertiesSource is not { } source || _propertiesPath is not { } path) {
			_status = "Wait for the local properties to finish reading, then press M.";
			return;
		}
		if (!pathChecked) {
			// The path check runs first and, when allowed, calls back in with pathChecked true.
			WhenPathAllowed(path, PageAsNow(), () => OpenWindowsPermissionInspection(true));
			return;
		}
		// Closing first cancels any earlier read and advances the generation; the increment below
		// then gives this read its own number.
		CloseWindowsPermissionInspection();
		_page = Page.PermissionInspect;
		_detailOffset = 0;
		_windowsPermissionBusy = true;
		int generation = ++_windowsPermissionGeneration;
		// The token source is kept so a later close can cancel it; the read runs without being
		// awaited.
		var stop = _windowsPermissionStop = new CancellationTokenSource();
		_ = ReadWindowsPermissionAsync(source, properties, path, generation, stop);
	}

	/// <summary>Native Windows reads one bound handle. The result is shown only when the generation still matches.</summary>
	async Task ReadWindowsPermissionAsync(ItemRef source, FileDetailsSnapshot properties, string path, int generation, CancellationTokenSource stop) {
		PermissionSnapshot? snapshot = null;
		string? problem = null;
		try {
			// The inspection object is disposed inside the worker delegate, so only its snapshot
			// leaves it.
			snapshot = await _io.RunOwned(PathUtil.GetDeviceKey(path), IoPriority.Interactive,
				ct => { using var inspection = WindowsTerminalPermissionReader.Inspect(source, properties, ct); return inspection.Snapshot; },
				stop.Token).ConfigureAwait(false);
		} catch (OperationCanceledException) when (stop.IsCancellationRequested) {
		} catch (Exception failure) when (failure is not OutOfMemoryException) {
			// Only I/O, access and not-supported messages are shown as they are; other failures
			// get a fixed text, and a cancellation by this read's own token leaves both snapshot
			// and problem null.
			problem = failure is IOException or UnauthorizedAccessException or NotSupportedException
				? failure.Message : "Could not inspect the original Windows permissions.";
		}
		// The token source is disposed on each path: inside the posted action, here when TryPost
		// returns false, and it is also handed to TryPost as a second action.
		if (!_owner.TryPost(() => {
			// A read from an earlier generation, or one arriving after the page was left, is
			// dropped.
			if (_disposed || !IsLive(Page.PermissionInspect) || generation != _windowsPermissionGeneration) { stop.Dispose(); return; }
			_windowsPermission = snapshot;
			// A read failure takes precedence over the snapshot's own binding problem.
			_windowsPermissionProblem = problem ?? snapshot?.BindingProblem;
			_windowsPermissionBusy = false;
			if (snapshot?.Binding is not null) BeginWindowsNameResolution(snapshot, generation);
			// A newer read may already own the field, so it is cleared only when it still holds
			// this source.
			if (ReferenceEquals(_windowsPermissionStop, stop)) _windowsPermissionStop = null;
			stop.Dispose();
			Changed?.Invoke();
		}, stop.Dispose)) stop.Dispose();
	}

	/// <summary>
	/// Keys with any modifier are ignored.
	/// </summary>
	void WindowsPermissionInspectKey(KeyChord key) {
		if (key.Mods != KeyMods.None) return;
		switch (key.Key) {
			case "Escape":
				CloseWindowsPermissionInspection();
				break;
			case "G":
				OpenWindowsAccessGrant(false);
				break;
			case "U":
				OpenWindowsAccessGrant(true);
				break;
			case "R":
				CloseWindowsPermissionInspection();
				RefreshProperties();
				_status = "Reading current metadata; press M again for its access rules.";
				break;
			case "PageDown":
				// One page is the screen height minus six lines, at least 1; with a height of 30
				// that is 24 lines. The offset is floored at 0 here but not capped.
				_detailOffset += Math.Max(1, _height - 6);
				break;
			case "PageUp":
				_detailOffset = Math.Max(0, _detailOffset - Math.Max(1, _height - 6));
				break;
			case "Down":
				_detailOffset++;
				break;
			case "Up":
				_detailOffset = Math.Max(0, _detailOffset - 1);
				break;
		}
	}

	/// <summary>
	/// The generation is raised before cancelling so results still in flight are discarded. The
	/// read's own token source is not disposed here, since the read task disposes it when it
	/// finishes.
	/// </summary>
	void CloseWindowsPermissionInspection() {
		CloseWindowsAccessGrant();
		_windowsPermissionGeneration++;
		CancelWork(_windowsPermissionStop);
		_windowsPermissionStop = null;
		CancelWork(_windowsNamesStop);
		_windowsNamesStop?.Dispose();
		_windowsNamesStop = null;
		_windowsNames?.Dispose();
		_windowsNames = null;
		// Forgetting both maps means the next inspection asks for every name again.
		_windowsAccountNames.Clear();
		_windowsNamesAsked.Clear();
		_windowsPermission = null;
		_windowsPermissionProblem = null;
		_windowsPermissionBusy = false;
		Become(Page.PermissionInspect, Page.Properties);
	}

	// Account names are resolved in the background: the owner, the group and the first rules of the DACL.
	void BeginWindowsNameResolution(PermissionSnapshot snapshot, int generation) {
		var authority = snapshot.Subject.Authority;
		// Owner and group come first, then at most 24 DACL entries; null principals are dropped,
		// and the limit of 26 covers all of them.
		var principals = new[] { snapshot.Owner.Value, snapshot.Group.Value }
			.Concat((snapshot.Access.Value?.Acl as WindowsDacl)?.Entries.Take(24).Select(entry => entry.Principal) ?? Array.Empty<Principal?>())
			.OfType<Principal>();
		RequestWindowsNames(authority, principals, generation, 26);
	}

	/// <summary>Ask for the names of these accounts. Remembered SIDs are not asked again.</summary>
	void RequestWindowsNames(PermissionAuthority authority, IEnumerable<Principal> principals, int? generation = null, int limit = 24) {
		var wanted = new List<Principal>();
		foreach (var sid in principals) {
			// The limit counts only newly asked SIDs; a SID asked before, even earlier in this
			// same call, is skipped.
			if (wanted.Count == limit) break;
			if (_windowsNamesAsked.Add(sid)) wanted.Add(sid);
		}
		if (wanted.Count == 0) return;
		// The resolver and token source are created on first use and reused until the inspection
		// is closed.
		var resolver = _windowsNames ??= PermissionPrincipalNames.ForLocal(new WindowsOwnership());
		var stop = _windowsNamesStop ??= new CancellationTokenSource();
		// Without an explicit generation the lookups are tied to the current one.
		foreach (var sid in wanted) _ = ResolveWindowsNameAsync(resolver, authority, sid, generation ?? _windowsPermissionGeneration, stop.Token);
	}

	async Task ResolveWindowsNameAsync(PermissionPrincipalNames resolver, PermissionAuthority authority, Principal principal, int generation, CancellationToken stop) {
		PrincipalName? answer = null;
		try {
			answer = await resolver.ResolveAsync(authority, principal, stop).ConfigureAwait(false);
		} catch (OperationCanceledException) when (stop.IsCancellationRequested) {
		} catch (Exception failure) when (failure is not OutOfMemoryException) {
			// A failure becomes a Failed answer unless cancellation was requested; a cancelled
			// lookup leaves the answer null and nothing is posted.
			if (!stop.IsCancellationRequested) answer = new PrincipalName(NameStatus.Failed, null, null, "Account name lookup failed.");
		}
		if (answer is not null) _owner.TryPost(() => {
			// Only the generation that asked is told.
			if (_disposed || !IsLive(page => page is Page.PermissionInspect or Page.AccessGrant or Page.AccessRevoke)
				|| generation != _windowsPermissionGeneration) return;
			_windowsAccountNames[principal] = answer; // the answer is for the SID that asked, whether or not it resolved
			Changed?.Invoke();
		}, null);
	}
}

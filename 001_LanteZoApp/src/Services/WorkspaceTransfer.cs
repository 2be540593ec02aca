/*
 * Turns a workspace's panels, tabs, split layout and optional column profiles into a prefixed JSON
 * string, and rebuilds workspace state from that string. Capture reduces the live view models to
 * plain records: it keeps only local rooted folder tabs and turns panel references into array
 * indices. Encode checks that result and adds a versioned header. Decode accepts text only when
 * its header agrees with whether column profiles are present, and the bounds check passes. Prepare
 * builds fresh state with new panel ids and holds a lease for each distinct path; the caller must
 * dispose the returned Prepared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LanteZo.App.ViewModels;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Shell;

namespace LanteZo.App.Services;
using ColumnProfileSet = Controls.ColumnProfileSet;

/// <summary>One workspace exactly as rebuilt in another window or process.</summary>
internal sealed partial record WorkspaceTransfer(WorkspaceTransfer.Panel[] Panels, WorkspaceTransfer.Node Layout, int ActivePanel,
    ColumnProfile[]? ColumnProfiles = null)
{
    /// <summary>
    /// Caps both the text Encode produces and the text Decode will accept.
    /// </summary>
    internal const int MaxCharacters = 65536;
    private const int MaxTabs = 512;
    private const int MaxColumnsPerProfile = 64;
    /// <summary>
    /// Version "1 " marks text without column profiles and "2 " marks text with them; HasHeader
    /// matches only the shared part, so it recognises either version.
    /// </summary>
    private const string Header = "LanteZo-Workspace-";
    private const string Prefix = Header + "1 ";
    private const string ColumnsPrefix = Header + "2 ";

    /// <summary>
    /// Leading whitespace is ignored here, because Decode trims before it checks the prefix.
    /// </summary>
    internal static bool HasHeader(string text) =>
        text.AsSpan().TrimStart().StartsWith(Header, StringComparison.Ordinal);

    internal static WorkspaceTransfer Capture(WorkspaceViewModel workspace, ColumnProfileSet? columns = null) {
        var panels = workspace.Panels.ToArray();
        var profiles = columns?.ToSettings().ToArray();
        if (panels.Length == 0) {
            throw new IOException("There are no panels to copy.");
        }
        // Maps each panel id to its array index; ToDictionary throws if two panels share an id.
        var ids = panels.Select((panel, index) => (panel.Id, index)).ToDictionary(x => x.Id, x => x.index, StringComparer.Ordinal);
        // A stored tree whose panel ids don't match the current panels is replaced by a default
        // layout over those panels.
        var layout = PanelLayout.Matches(workspace.LayoutTree, ids.Keys) ? workspace.LayoutTree : PanelLayout.Default(panels.Select(p => p.Id).ToArray());
        var capturedPanels = panels.Select(panel => {
            static string? LocalFolder(TabViewModel tab) {
                var location = tab.Location;
                // Only file-system locations with no container or session, on a local drive, and
                // passing IsFolderPath are kept; any other tab yields null and is dropped.
                return location is { IsFileSystem: true, Container: null, Session: null } && IsFolderPath(location.Path) && IsLocalDrive(location.Path) ? location.Path : null;
            }
            var openedTabs = panel.Tabs.Select(tab => (Path: LocalFolder(tab), Profile: tab.ColumnProfile)).ToArray();
            // IndexOf returns -1 when the active tab isn't in the list, and Math.Max turns that
            // into 0.
            var activeTab = Math.Max(0, panel.ActiveTab is { } active ? panel.Tabs.IndexOf(active) : 0);
            // Moves the active index into the kept list. For tabs A (kept), B (dropped), C (kept,
            // active): activeTab 2 gives preceding 1, which is C in [A, C]. If the active tab was
            // dropped, the index lands on the next kept tab, and Math.Min clamps it when none
            // follows.
            int preceding = openedTabs.Take(activeTab).Count(tab => tab.Path is not null);
            var capturedTabs = openedTabs.Where(tab => tab.Path is not null).ToArray();
            // Clamps each tab's profile index into the captured profile set.
            var capturedProfiles = profiles is null ? null : capturedTabs.Select(tab => Math.Clamp(tab.Profile, 0, profiles.Length - 1)).ToArray();
            return new Panel(capturedTabs.Select(tab => tab.Path!).ToArray(),
                Math.Min(preceding, Math.Max(0, capturedTabs.Length - 1)),
                panel.TargetPanelId is { } targetId && ids.TryGetValue(targetId, out int target) ? target : null,
                capturedProfiles);
        }).ToArray();
        var tree = CaptureLayout(layout, ids);
        // ids[...] throws if the active panel's id is not among the panels.
        return new WorkspaceTransfer(capturedPanels, tree, workspace.ActivePanel is { } current ? ids[current.Id] : 0, profiles);
    }

    /// <summary>
    /// Leaves carry a panel index, no children and Stacked false; splits carry no index.
    /// </summary>
    private static Node CaptureLayout(PanelLayoutNode node, Dictionary<string, int> ids) =>
        node.PanelId is { } id ? new Node(ids[id], false, node.Size, []) :
            new Node(null, node.Stacked, node.Size, node.Children.Select(n => CaptureLayout(n, ids)).ToArray());

    internal string Encode() {
        if (!IsValid()) {
            throw new IOException($"Copying a workspace supports up to {MaxTabs} local-folder tabs.");
        }
        // The prefix records whether column profiles are present, and Decode enforces that match.
        string text = (ColumnProfiles is null ? Prefix : ColumnsPrefix) + JsonSerializer.Serialize(this, Json.WorkspaceTransfer);
        return text.Length <= MaxCharacters ? text :
            throw new IOException("This workspace is too large to copy. Close some tabs and try again.");
    }

    /// <summary>
    /// Returns null rather than throwing when the text is too long, has no known prefix, fails JSON
    /// parsing or fails IsValid.
    /// </summary>
    internal static WorkspaceTransfer? Decode(string? text) {
        if (text is null || text.Length > MaxCharacters) {
            return null;
        }
        text = text.Trim();
        bool hasColumns = text.StartsWith(ColumnsPrefix, StringComparison.Ordinal);
        if (!hasColumns && !text.StartsWith(Prefix, StringComparison.Ordinal)) {
            return null;
        }
        try {
            var value = JsonSerializer.Deserialize(text[(hasColumns ? ColumnsPrefix : Prefix).Length..], Json.WorkspaceTransfer);
            // A "2 " prefix with no profiles, or a "1 " prefix with profiles, is rejected.
            return value is { } decoded && decoded.IsValid() && (decoded.ColumnProfiles is not null) == hasColumns ? decoded : null;
        } catch (JsonException) {
            return null;
        }
    }

    private bool IsValid() {
        // Every item is bounded and uniquely owned before anything is opened, so guessed input cannot allocate forever.
        if (Panels is not { Length: > 0 and <= 6 } panels || ActivePanel < 0 || ActivePanel >= Panels.Length) {
            return false;
        }
        if (ColumnProfiles is not null && !ValidProfiles(ColumnProfiles)) {
            return false;
        }
        int tabs = 0;
        for (int i = 0; i < Panels.Length; i++) {
            var panel = Panels[i];
            // An empty folder list still allows ActiveTab 0, since the bound is Math.Max(1,
            // length); a panel may not target itself.
            if (panel?.Folders is not { } folders || panel.ActiveTab < 0 || panel.ActiveTab >= Math.Max(1, folders.Length)
                || panel.Target is { } target && (target < 0 || target >= Panels.Length || target == i)) {
                return false;
            }
            tabs += folders.Length;
            // With column profiles present, each panel needs one valid profile index per folder;
            // without them, Profiles must be null.
            if (tabs > MaxTabs || folders.Any(path => !IsFolderPath(path)) || (ColumnProfiles is not null
                ? panel.Profiles is not { } assigned || assigned.Length != folders.Length || assigned.Any(p => p < 0 || p >= ColumnProfiles.Length)
                : panel.Profiles is not null)) {
                return false;
            }
        }
        // Layout validation adds each leaf slot to seen, so the count check requires every panel
        // to appear exactly once.
        var seen = new HashSet<int>();
        return ValidateLayout(Layout, seen, 1) && seen.Count == Panels.Length;
    }

    /// <summary>
    /// Allows one to ten profiles. Names and fields are limited to 128 characters with no control
    /// characters, each profile has at most MaxColumnsPerProfile columns, and widths must be finite
    /// and within 0 to 100000.
    /// </summary>
    private static bool ValidProfiles(ColumnProfile[] profiles) =>
        profiles is { Length: > 0 and <= 10 } && profiles.All(profile =>
            profile?.Name is { Length: <= 128 } name && !name.Any(char.IsControl) &&
            profile.Columns is { Count: > 0 and <= MaxColumnsPerProfile } columns &&
            columns.All(column => column?.Field is { Length: > 0 and <= 128 } field && !field.Any(char.IsControl) &&
                double.IsFinite(column.Width) && column.Width is >= 0 and <= 100000));

    private bool ValidateLayout(Node? node, HashSet<int> seen, int depth) {
        var children = node?.Children;
        // Nesting is limited to the panel count. The negated comparisons also reject a NaN size,
        // which would fail any plain range test.
        if (children is null || depth > Panels.Length || !(node!.Size > 0) || !(node.Size <= 1000000)) {
            return false;
        }
        if (node.Panel is { } slot) {
            // Returns false on a duplicate leaf slot, because seen.Add fails.
            return children.Length == 0 && slot >= 0 && slot < Panels.Length && seen.Add(slot);
        }
        // Each split needs at least two children and no more children than there are panels.
        return children.Length >= 2 && children.Length <= Panels.Length && children.All(child => ValidateLayout(child, seen, depth + 1));
    }

    // Rooted folder paths are portable. Drive-relative strings are not: they would follow a different thread cwd. Reject control
    // characters and UNC/device namespace forms; a source path is checked against local availability before the target receives it.
    private static bool IsFolderPath(string? path) =>
        path is { Length: >= 3 and <= 2048 } && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\' &&
        path[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries).All(part =>
            !part.EndsWith('.') && !part.EndsWith(' ') && !part.Any(c => char.IsControl(c) || "<>:\"/|?*".Contains(c)) &&
            Formatters.DescribeHiddenNameCharacters(part) is null && !IsReservedDevice(part));

    /// <summary>
    /// Checks the part before the first dot, with trailing spaces trimmed and in upper case, so
    /// "nul.txt" and "Com1 " both match, while "COM0" does not.
    /// </summary>
    private static bool IsReservedDevice(string component) {
        string name = component.Split('.', 2)[0].TrimEnd().ToUpperInvariant();
        return name is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
            (name.Length == 4 && name[..3] is "COM" or "LPT" && "123456789¹²³".Contains(name[3]));
    }

    /// <summary>
    /// Each call makes new panel ids. On any exception, the leases taken so far are disposed before
    /// the exception is rethrown.
    /// </summary>
    internal Prepared Prepare(Location fallback) {
        var prepared = new Prepared();
        try {
            var ids = Panels.Select(_ => Guid.NewGuid().ToString("N")).ToArray();
            for (int i = 0; i < Panels.Length; i++) {
                var panel = Panels[i];
                var next = new PanelState { Id = ids[i], TargetPanelId = panel.Target is { } target ? ids[target] : null };
                // Index() pairs each folder with its original position, which is what ActiveTab
                // and Profiles refer to.
                foreach (var (index, folder) in panel.Folders.Index()) {
                    if (!CanOpen(folder)) {
                        prepared.Skipped++;
                        continue;
                    }
                    // Counts the tabs that open before the original active one. For folders [X
                    // (fails), Y, Z] with ActiveTab 2, the new ActiveTab is 1, which is Z.
                    if (index < panel.ActiveTab) {
                        next.ActiveTab++;
                    }
                    next.Tabs.Add(new TabState { Location = Location.FileSystem(folder), ColumnProfile = panel.Profiles?[index] ?? default });
                }
                if (next.Tabs.Count == 0) {
                    // An empty panel gets the fallback location if it passes the same checks, and
                    // otherwise a "computer" location.
                    var home = IsFolderPath(fallback.Path) && CanOpen(fallback.Path) ? fallback : new Location("computer", "", null, null);
                    next.Tabs.Add(new TabState { Location = home });
                }
                next.ActiveTab = Math.Min(next.ActiveTab, next.Tabs.Count - 1);
                prepared.State.Panels.Add(next);
            }
            prepared.State.ActivePanelId = ids[ActivePanel];
            prepared.State.Tree = RestoreLayout(Layout, ids);
            // The layout name comes only from the root node's Stacked flag.
            prepared.State.Layout = Layout.Stacked ? "Rows" : "Columns";
            return prepared;
        } catch {
            prepared.Dispose();
            throw;
        }

        // Results are cached per exact path string, including failures, so repeated folders reuse
        // one lease; every failing occurrence still counts as Skipped.
        bool CanOpen(string path) {
            if (!prepared.Paths.TryGetValue(path, out var lease)) {
                prepared.Paths.Add(path, lease = IsLocalDrive(path) ? LocalIconFileLease.TryOpenPlainDirectory(path) : null);
            }
            return lease is not null;
        }
    }

    /// <summary>
    /// Turns each leaf's panel index into the new id generated for that panel.
    /// </summary>
    private static PanelLayoutNode RestoreLayout(Node node, string[] ids) =>
        node.Panel is { } slot ? PanelLayoutNode.Panel(ids[slot], node.Size) :
            PanelLayoutNode.Split(node.Stacked, node.Children.Select(child => RestoreLayout(child, ids)), node.Size);

    internal sealed record Panel(string[] Folders, int ActiveTab, int? Target, int[]? Profiles = null);

    internal sealed record Node(int? Panel, bool Stacked, double Size, Node[] Children);

    /// <summary>
    /// Owns the leases gathered during Prepare, together with the rebuilt state and the skipped-tab
    /// count.
    /// </summary>
    internal sealed class Prepared : IDisposable {
        internal WorkspaceState State { get; } = new();
        internal Dictionary<string, LocalIconFileLease?> Paths { get; } = new(StringComparer.Ordinal);
        internal int Skipped { get; set; }

        /// <summary>
        /// Disposes every lease that was opened, and clears the map so a repeated call does
        /// nothing.
        /// </summary>
        public void Dispose() {
            foreach (var path in Paths.Values) {
                path?.Dispose();
            }
            Paths.Clear();
        }
    }

    /// <summary>
    /// The parser rejects duplicate and unknown JSON properties and caps nesting depth at 24.
    /// </summary>
    private static readonly WorkspaceTransferJsonContext Json = new(new JsonSerializerOptions { AllowDuplicateProperties = false, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, MaxDepth = 24 });
}

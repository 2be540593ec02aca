/*
 * Holds the application's main menu and toolbar layouts as static data and answers which menu, or
 * which chain of submenus, contains a given command id. On the first call to PathOf, a lazily
 * built index walks Layout menu by menu and descends into each Submenu. It records every command
 * id against a readable path, with access-key underscores removed from the headers.
 * IsPlatformApplicable is a separate switch that hides a few Windows-only ids on other systems.
 * The toolbar arrays are plain lists of ids and play no part in the path index.
 */
using System.Collections.Generic;

namespace LanteZo.App.ViewModels
{
    /// <summary>The whole main menu and toolbar as pure data, so the front-ends
    /// render the command surface from one source.
    ///
    /// Leaves are command ids or the separator token `-`; a submenu nests the same
    /// shape in a child list.</summary>
    public static class MainMenuModel
    {
        /// <summary>Every command id mapped to the menu that holds it. Submenus are
        /// joined with " › " so the mapping is unambiguous.</summary>
        private static readonly System.Lazy<Dictionary<string, string>> s_paths = new(() =>
        {
            // Ids are matched with ordinal, case-sensitive comparison, so "file.copy" and
            // "File.Copy" are different keys and lookups never depend on the current culture.
            var paths = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // Menus are visited in the order they appear in Layout, and items within each menu
            // from top to bottom. Together with TryAdd in Walk, this order decides which path an
            // id keeps if it is listed more than once.
            foreach (var (menu, items) in Layout)
            {
                // The top-level header becomes the root of every path beneath it. For example,
                // "_Mark" is recorded as "Mark", so "mark.invert" maps to "Mark".
                Walk(Plain(menu), items, paths);
            }

            // The dictionary is built once, on the first access to s_paths.Value, and then reused
            // for every lookup. Layout is declared after s_paths, but the lambda only reads it
            // when PathOf first runs, and by then the static initializers have completed and
            // Layout is populated. Lazy's default mode also ensures concurrent first callers build
            // it only once.
            return paths;
        });

        /// <summary>The menu (or submenu path) holding a command, or null when the
        /// command is not offered.</summary>
        public static string? PathOf(string id) => s_paths.Value.GetValueOrDefault(id);

        /// <summary>
        /// Recursively fills the dictionary, passing the accumulated path down to each level.
        /// Submenu.Items is a string[], which can be passed as IEnumerable&lt;object&gt; through
        /// array covariance, so in practice the recursion goes one level below a top-level menu.
        /// </summary>
        private static void Walk(
            string path,
            IEnumerable<object> items,
            Dictionary<string, string> into)
        {
            foreach (var item in items)
            {
                // Only two kinds of item are acted on: Submenu records and strings other than the
                // separator. A "-" string, or an object of any other type, matches no case and
                // adds nothing.
                switch (item)
                {
                    case Submenu submenu:
                        // The child path extends the parent's with the cleaned submenu header. For
                        // example, "file.checksum" under "_File" then "_Inspect" is recorded as
                        // "File › Inspect".
                        Walk(path + " › " + Plain(submenu.Header), submenu.Items, into);
                        break;

                    // The separator token is a layout marker, not a command, so it never becomes a
                    // key and PathOf("-") returns null.
                    case string id when id != "-":
                        // TryAdd keeps the first path recorded for an id and silently ignores
                        // later occurrences, so a duplicate id does not throw during the lazy
                        // build.
                        into.TryAdd(id, path);
                        break;
                }
            }
        }

        /// <summary>Whether a command is offered on the current platform.</summary>
        public static bool IsPlatformApplicable(string id) => id switch
        {
            "clipboard.copyUnc" or "tools.changeJournal" or "tools.openAdministratorWindow" =>
                System.OperatingSystem.IsWindows(),

            _ => true,
        };

        /// <summary>
        /// Every underscore in the header is removed, not just the first one, using ordinal
        /// matching. For example, "_Working sets" becomes "Working sets", and a header with no
        /// underscore is returned unchanged.
        /// </summary>
        private static string Plain(string header) => header.Replace("_", string.Empty, System.StringComparison.Ordinal);

        /// <summary>A nested submenu: the same (header, items) shape, one level down.</summary>
        public sealed record Submenu(string Header, string[] Items);

        /// <summary>One toolbar block: a caption over its buttons.</summary>
        public sealed record ToolbarSection(string Header, string[] Commands);

        /// <summary>The menu layout, menu by menu, each column top to bottom.
        /// Separator `-` and submenu items carry their own meaning; everything else
        /// is a command id.</summary>
        public static readonly (string Menu, object[] Items)[] Layout =
        [
            ("_File",
            [
                "file.open", "file.view", "file.viewAlternate",
                "file.edit", "file.editNew", "hex.edit",
                "file.editsessions",
                "-",
                "file.copy", "file.duplicate", "file.move", "file.rename",
                "file.mkdir", "file.delete", "file.deletePermanent", "-",
                new Submenu("_Archives",
                [
                    "file.pack", "file.unpack", "file.testarchive",
                ]),
                "-",
                new Submenu("_Inspect",
                [
                    "file.permissionsOwnership", "file.checksum",
                    "file.verifyChecksums", "file.attributes",
                    "file.storageAttributes", "file.efsProtection",
                    "file.efsFileBackup", "file.hiddenData", "file.fileRecord",
                ]),
                "file.createLink", "file.bulkRename", "file.applyCommand",
                new Submenu("_Working sets",
                [
                    "file.addToWorkingSet", "file.removeFromSet",
                ]),
                new Submenu("_Registry",
                [
                    "registry.export", "registry.import",
                    "registry.savedata", "registry.loaddata",
                    "registry.writable", "registry.view",
                ]),
                "-",
                "file.undo", "file.properties", "file.reveal",
                "file.openWithSystem", "file.openWith", "file.contextMenu", "-", "app.exit",
            ]),

            ("_Mark",
            [
                "mark.toggleDown", "mark.toggle", "mark.countFolderSizes",
                "mark.select", "mark.unselect", "mark.allComplete",
                "mark.invert", "mark.invertAll", "mark.all", "mark.none", "-",
                "mark.sameExt", "mark.sameExtUnselect", "mark.sameName", "mark.sameNameUnselect", "-",
                "mark.restore", "mark.unmarkHidden", "mark.review", "-",
                "clipboard.copyNames", "clipboard.copyPaths", "clipboard.copyUnc",
            ]),

            ("_Navigate",
            [
                "nav.parent", "nav.enter", "nav.root", "nav.back",
                "nav.forward", "nav.home", "-", "nav.goto", "nav.ancestors", "nav.locationLeft",
                "nav.locationRight", "nav.findFolder", "nav.folderHistory",
                "nav.fileHistory", "nav.bookmarks", "navigate.workingSets", "-",
                "nav.refresh", "nav.toggleHidden",
            ]),

            ("_Commands",
            [
                "search.find", "compare.dirs", "compare.files", "view.flat",
                "view.filter", "view.focusFilter", "file.createList", "-",
                "cmdline.focus", "cmdline.history", "cmdline.insertName",
                "cmdline.insertPath", "terminal.open",
                "app.userMenu",
                "-",
                "clipboard.copy", "clipboard.cut", "clipboard.paste",
                "-",
                "net.connect", "net.disconnect", "-",
                "net.sftpConnect", "net.sftpDisconnect",
            ]),

            ("_Panels",
            [
                "panel.switch", "panel.switchBack", "panel.swap",
                "panel.openInTarget", "panel.targetToSource", "panel.quickView", "-",
                "panel.add", "panel.addBelow", "panel.close", "panel.focusPicker", "panel.chooseTarget",
                "panel.maximize",
                new Submenu("_Arrange",
                [
                    "panel.moveLeft", "panel.moveRight", "panel.moveUp",
                    "panel.moveDown", "-", "panel.swapPlaces", "panel.rotate",
                    "panel.equalize", "panel.resize"
                ]),
                "-",
                "tab.new", "tab.close", "tab.next", "tab.prev",
                "tab.moveLeft", "tab.moveRight", "tab.reopen",
                "tab.list", "tab.rename", "tab.duplicate",
                "tab.copyToTarget", "tab.lock", "tab.openFolderInNewTab",
                "tab.openFolderInNewTargetTab",
            ]),

            ("_View",
            [
                "view.pictures", "-",
                "sort.name", "sort.ext", "sort.time", "sort.size", "sort.none", "-",
                "view.columns0", "view.columns1", "view.columns2", "-",
                "view.analyze", "view.columns3", "view.columns4", "view.columns5",
                "view.columns6", "view.columns7", "view.columns8", "view.columns9", "-",
                "app.themePick", "app.themeCycle", "app.themePrevious", "-",
                "view.toolbar", "view.driveButtons",
            ]),

            ("_Tools",
            [
                "tools.diskSpace", "tools.findDeleted",
                "tools.changeJournal", "tools.openAdministratorWindow", "-",
                "app.operations", "app.recentNotifications", "app.viewerWindows", "app.clearHistory",
                "app.palette",
                "app.settings", "-",
                "app.saveWorkspace", "app.loadWorkspace", "app.restorePreviousWorkspace", "-",
                "app.diagnostics", "hex.recovery",
            ]),

            ("_Help",
            [
                "app.help", "app.changeShortcut", "app.checkUpdates", "app.about",
            ]),
        ];

        /// <summary>The toolbar's default arrangement.</summary>
        public static readonly string[] PrimaryToolbar =
        [
            "nav.back", "nav.forward", "nav.parent", "nav.refresh",
            "file.copy", "file.move", "file.mkdir",
            "file.delete", "search.find",
            "app.operations",
        ];

        /// <summary>The command toolbar's secondary default arrangement, grouped into
        /// captioned sections.</summary>
        public static readonly ToolbarSection[] SecondaryToolbar =
        [
            new("Navigate", ["nav.root", "nav.locationLeft", "nav.locationRight", "panel.swap", "tab.new"]),
            new("Clipboard", ["clipboard.cut", "clipboard.copy", "clipboard.paste"]),
            new("File and archive", ["file.rename", "file.properties", "file.pack", "file.unpack"]),
            new("Mark", ["mark.select", "mark.unselect", "mark.invert", "mark.all"]),
            new("Compare and inspect", ["compare.dirs", "compare.files", "panel.quickView", "terminal.open"]),
            new("View and Settings", ["nav.toggleHidden", "app.settings", "app.help"]),
        ];

        /// <summary>The command toolbar as one read-only row, separators included.</summary>
        public static readonly string[] Toolbar =
        [
            "nav.back", "nav.forward", "nav.parent", "nav.root",
            "nav.refresh", "-", "nav.locationLeft", "nav.locationRight", "panel.swap",
            "tab.new", "-", "clipboard.cut", "clipboard.copy",
            "clipboard.paste", "-", "file.copy", "file.move",
            "file.rename", "file.mkdir", "file.delete", "file.properties", "-",
            "file.pack", "file.unpack", "-", "mark.select",
            "mark.unselect", "mark.invert", "mark.all",
            "-", "search.find", "compare.dirs", "compare.files", "panel.quickView",
            "terminal.open", "-", "nav.toggleHidden", "app.settings",
            "app.help",
        ];
    }
}

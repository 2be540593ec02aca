/*
 * Moves appearance settings, the panel workspace, or both between a normal LanteZo window and an
 * administrator one as clipboard text. Whether the process is elevated decides each button's role:
 * the normal window exports text, and the elevated window reads pasted text, lists the changes and
 * applies them to its session, optionally remembering them. The "Copy back" section runs the other
 * way: the elevated window exports its live appearance, and the normal window pastes it over the
 * saved settings file, which it can later undo. ReadTransferAsync collects and decodes pasted
 * text, and ConfirmChangesAsync shows the change list before anything is applied.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.State;
namespace LanteZo.App.Views;

/// <summary>
/// Limited to Windows because it reads the process token's integrity level, the current Windows
/// identity and the Windows clipboard helper.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class AppearanceTransferDialog
{
    internal const string ActionLabel = "Copy appearance and workspace between sessions…";
    /// <summary>
    /// These captions double as instructions: status and help text quote them to tell the user
    /// which button to press in the other window, so a renamed caption changes the guidance on both
    /// sides.
    /// </summary>
    private const string Keep = "Keep my settings", CopyBoth = "Copy appearance and workspace for administrator", UseBoth = "Use copied appearance and workspace", CopyWorkspace = "Copy current workspace for administrator", UseWorkspace = "Use copied workspace for this session", CopyAppearance = "Copy saved appearance for administrator", UseAppearance = "Use copied appearance for this session", CopyBackAppearance = "Copy this session’s appearance", ReviewBackAppearance = "Review administrator appearance";
    /// <summary>
    /// Every nested dialog here ignores backdrop clicks, so a paste or review can only end through
    /// its buttons.
    /// </summary>
    private static readonly DialogBehavior Modal = new() { DismissOnBackdrop = false };

    /// <summary>
    /// Returns true only when an action finishes and calls closer.Close(true); pressing Close
    /// returns false. hasDraftChanges blocks replacing the saved appearance while a Settings draft
    /// is open.
    /// </summary>
    internal static async Task<bool> ShowAsync(MainViewModel vm, bool hasDraftChanges)
    {
        // Every button's caption and click handler below is chosen from this flag.
        var elevated = WindowsTokenAuthority.IsHighIntegrity;
        var services = vm.Services;
        using var identity = WindowsIdentity.GetCurrent();
        var paths = services.Paths;
        // Shows the account, profile and settings file so the user can check that both windows
        // point at the same profile.
        var instructions = new SelectableTextBlock { Text = $"Account {identity.Name}\nProfile {paths.ProfileName}\n{paths.SettingsFile}", TextWrapping = TextWrapping.Wrap };
        var status = Note("");
        // A polite live region lets screen readers announce each new status message.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // Hidden until an export runs; it holds the exported text so it can still be copied by
        // hand if the clipboard write fails.
        var copied = new TextBox { IsReadOnly = true, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var copy = new Button { Content = elevated ? UseAppearance : CopyAppearance };
        var copyBack = new Button { Content = elevated ? CopyBackAppearance : ReviewBackAppearance };
        var copyWorkspace = new Button { Content = elevated ? UseWorkspace : CopyWorkspace };
        var copyBoth = new Button { Content = elevated ? UseBoth : CopyBoth };
        // Starts with only the copy-back button; the normal window adds an undo button to it
        // later.
        var copySection = new StackPanel { Spacing = 6, Children = { copyBack } };
        var extras = new StackPanel { Spacing = 6 };
        var closer = new DialogCloser();
        // May be null, and then no remember checkbox or forget button is shown.
        var store = services.AdministratorTransfers;

        // Returning null when there is no store makes ConfirmChangesAsync show no checkbox, and
        // the remember value then reads as false.
        CheckBox? Remember(bool selectedByDefault = false) => store is null ? null : new CheckBox { Content = "Remember for future administrator launches", IsChecked = selectedByDefault };
        void ResetCopied() { copied.Text = null; copied.IsVisible = false; }
        // Always shows the text in the read-only box first, then tries the clipboard; the status
        // message depends on whether the clipboard write succeeded.
        void ShowCopied(string text, string kind, string nextAction)
        {
            AutomationProperties.SetName(copied, $"{kind} text to copy");
            copied.Text = text;
            copied.IsVisible = true;
            status.Text = WindowsClipboardFileDrop.WriteText(vm.NativeOwner(), text)
                ? $"{kind} copied. Choose “{nextAction}” in the other LanteZo window."
                : $"Clipboard copy failed. Select and copy the {kind.ToLowerInvariant()} text below, then choose “{nextAction}” in the other LanteZo window.";
        }
        // The elevated window exports its live session settings, while the normal window exports
        // the saved file, so unsaved changes in a normal window are not included.
        void CopyCurrent()
        {
            ResetCopied();
            try
            {
                var settings = elevated ? services.Settings : services.NormalAppearanceSettings.ReadSaved();
                ShowCopied(AppearanceTransferV1.Export(settings, ThemeManager.Names), "Appearance", elevated ? ReviewBackAppearance : UseAppearance);
            }
            catch (System.IO.FileNotFoundException)
            {
                // FileNotFoundException is caught before the broader settings-error filter, which
                // would otherwise catch it as an IOException and show a raw message.
                status.Text = "This profile has no saved settings yet. Save them in a normal LanteZo window first.";
            }
            catch (System.Exception ex) when (IsSettingsError(ex))
            {
                status.Text = ex.Message;
            }
        }
        // Builds the review list with appearance differences first, then each panel numbered from
        // 1 followed by its folders. For two panels, the first holding A and B and the second
        // empty, the list reads "Panel 1", "A", "B", "Panel 2 · Home".
        async Task ApplyAsync(WorkspaceTransfer transfer, AppearanceTransferV1? appearance = null)
        {
            var changes = new List<string>();
            if (appearance is not null) changes.AddRange(appearance.DescribeChanges(services.Settings));
            for (var i = 0; i < transfer.Panels.Length; ++i)
            {
                var panel = transfer.Panels[i];
                changes.Add(panel.Folders.Length == 0 ? $"Panel {i + 1} · Home" : $"Panel {i + 1}");
                changes.AddRange(panel.Folders);
            }
            if (transfer.ColumnProfiles is { } profiles)
            {
                changes.Add("Column profiles: " + string.Join(", ", profiles.Select(p => p.Name)));
                // Profiles whose columns read file contents are left out—say what that means here.
                var omitted = ColumnProfileSet.ForElevatedSession(profiles).Omitted;
                // The omitted list may be null or empty; a line is added only when it names at
                // least one profile.
                if (omitted is not null && omitted.Length != 0)
                    changes.Add($"Not shown here, because they read file contents: {string.Join(", ", omitted)}");
            }
            var subject = appearance is null ? "workspace" : "appearance and workspace";
            var details = appearance is null ? "Replace the panels and tabs in this administrator session." : "Apply the appearance and replace the panels and tabs in this administrator session.";
            if (transfer.ColumnProfiles is not null) details += " The column profiles come too, with the columns that read file-system metadata, and each tab keeps its profile.";
            details += " Only available local folders open. You can restore the previous workspace.";
            // A --data launch keeps the transfer to this session, and the text says so before the
            // user confirms.
            if (paths.DataRoot is not null) details += " This launch uses --data. The transfer applies for this session only.";
            // The remember box starts checked only when appearance is part of the transfer.
            var remember = Remember(appearance is not null);
            if (!await ConfirmChangesAsync(vm, $"Use {subject} in this administrator session", details, changes, appearance is null ? "Apply workspace for this session" : "Apply for this session", remember)) return;
            // The dialog closes only when the view model reports success; otherwise it stays open
            // for another attempt.
            if (await vm.UseTransferredWorkspaceAsync(transfer, remember?.IsChecked == true, appearance)) closer.Close(true);
        }
        // Used only in the normal window. With undo set it restores the previous saved appearance;
        // otherwise it asks for appearance text copied from the administrator window and replaces
        // the saved settings with it.
        async Task ReplaceAppearance(bool undo)
        {
            if (hasDraftChanges)
            {
                status.Text = "Save or discard the open Settings draft before replacing saved appearance.";
                return;
            }
            try
            {
                // Passing true points the paste help at the administrator window's copy-back
                // button instead of the normal window.
                var replacement = undo ? null : await ReadAppearanceAsync(vm, ReviewBackAppearance, true);
                // A null result means the paste dialog was cancelled, so nothing further happens.
                if (!undo && replacement is null) return;
                var files = services.NormalAppearanceSettings;
                var review = undo ? files.ReviewUndo() : files.ReviewReplacement(replacement!);
                // With no differences the confirmation step is skipped and nothing is written.
                if (review.Changes.Count == 0) { status.Text = "These appearance settings already match."; return; }
                if (!await ConfirmChangesAsync(vm, undo ? "Undo appearance replacement" : "Replace normal appearance settings", $"Profile {paths.ProfileName}\n{paths.SettingsFile}", review.Changes,
                    undo ? "Restore previous appearance" : "Replace these appearance settings", null)) return;
                // The returned value is where the previous settings were saved, and the dialog
                // below shows it so the user can find it.
                var snapshot = services.TryReplaceNormalAppearance(review);
                vm.RefreshAppearance();
                var selectable = new SelectableTextBlock
                {
                    Text = $"Previous settings were saved to\n{snapshot}",
                    TextWrapping = TextWrapping.Wrap
                };
                await vm.Dialogs.ShowCustomAsync("Normal appearance saved",
                    selectable, new(new DialogButton("Close", false, IsCancel: true, IsDefault: true)),
                    dismissOnBackdrop: false, behavior: Modal);
                closer.Close(true);
            }
            catch (System.Exception ex) when (IsSettingsError(ex))
            {
                status.Text = ex.Message;
            }
        }

        if (elevated)
        {
            // The elevated copy button reads pasted appearance text and applies it only to this
            // session's live settings.
            copy.Click += async (_, _) =>
            {
                var replacement = await ReadAppearanceAsync(vm, "Use copied appearance");
                if (replacement is null) return;
                var changes = replacement.DescribeChanges(services.Settings);
                var remember = Remember();
                if (!await ConfirmChangesAsync(vm, "Use appearance in this administrator session", "Apply the copied appearance to this administrator session.", changes, "Apply for this session", remember)) return;
                // The appearance is applied before the remember attempt, so a store failure still
                // leaves it applied; the notification is then flagged as a warning.
                replacement.ApplyTo(services.Settings);
                vm.RefreshAppearance();
                var success = "Appearance applied to this administrator session.";
                var warning = false;
                if (remember?.IsChecked == true && store is not null)
                {
                    try { store.RememberAppearance(replacement); success = "Appearance applied and remembered for future administrator launches."; }
                    catch (System.Exception ex) when (AdministratorTransferPreferences.IsStoreFailure(ex)) { warning = true; success += " Could not remember it. " + Formatters.SafeName(ex.Message); }
                }
                vm.Notify(success, warning);
                closer.Close(true);
            };
            copyWorkspace.Click += async (_, _) =>
            {
                // Workspace text is limited to 64 × 1024 = 65,536 characters.
                if (await ReadTransferAsync<WorkspaceTransfer>(vm, "Use copied workspace", "workspace", 64 * 1024, WorkspaceTransfer.Decode, CopyWorkspace, "normal") is { } transfer)
                    await ApplyAsync(transfer);
            };
            copyBoth.Click += async (_, _) =>
            {
                // A combined transfer gives both parts to ApplyAsync, so one confirmation covers
                // appearance and workspace.
                if (await ReadTransferAsync<CombinedTransfer>(vm, "Use copied appearance and workspace", "appearance and workspace", CombinedTransfer.MaxCharacters, CombinedTransfer.Decode, CopyBoth, "normal") is { } combined)
                    await ApplyAsync(combined.Workspace, combined.Appearance);
            };
            if (store is not null)
            {
                var forget = new Button { Content = "Forget remembered transfers…" };
                forget.Click += async (_, _) =>
                {
                    // Forgetting affects only future launches; this window's appearance and
                    // workspace stay as they are.
                    var confirmed = await vm.Dialogs.ConfirmAsync("Forget remembered transfers?", "Future administrator launches use default appearance and panels. This window keeps its current appearance and workspace.", "Forget remembered transfers", true, "Cancel");
                    if (!confirmed) return;
                    try { store.Forget(); status.Text = "Remembered transfers cleared."; }
                    catch (System.Exception ex) when (AdministratorTransferPreferences.IsStoreFailure(ex)) { status.Text = "Could not clear remembered transfers. " + Formatters.SafeName(ex.Message); }
                };
                extras.Children.Add(forget);
            }
            else if (paths.DataRoot is not null) extras.Children.Add(Note("Administrator launches using --data apply transfers for this session only."));
            // In the elevated window, copy-back exports the live session appearance for the normal
            // window to review.
            copyBack.Click += (_, _) => CopyCurrent();
        }
        else
        {
            copy.Click += (_, _) => CopyCurrent();
            copyBoth.Click += (_, _) =>
            {
                ResetCopied();
                try
                {
                    // The combined capture takes the saved appearance file but the current
                    // in-memory workspace and column setup.
                    var transfer = new CombinedTransfer(
                        AppearanceTransferV1.Capture(services.NormalAppearanceSettings.ReadSaved(), ThemeManager.Names),
                        WorkspaceTransfer.Capture(vm.Workspace, services.Columns));
                    ShowCopied(transfer.Encode(), "Appearance and workspace", UseBoth);
                }
                catch (System.IO.FileNotFoundException)
                {
                    status.Text = "This profile has no saved appearance yet. Save Settings in the normal window and try again.";
                }
                catch (System.Exception ex) when (IsSettingsError(ex))
                {
                    status.Text = "Could not copy the appearance and workspace. " + Formatters.SafeName(ex.Message);
                }
            };
            copyWorkspace.Click += (_, _) =>
            {
                ResetCopied();
                // Workspace export does not read the saved appearance, so a missing settings file
                // does not stop it.
                try { ShowCopied(WorkspaceTransfer.Capture(vm.Workspace, services.Columns).Encode(), "Workspace", UseWorkspace); }
                catch (System.Exception ex) when (IsSettingsError(ex)) { status.Text = "Could not copy the workspace. " + ex.Message; }
            };
            var undo = new Button { Content = "Undo appearance replacement" };
            copySection.Children.Add(undo);
            copyBack.Click += async (_, _) => await ReplaceAppearance(false);
            undo.Click += async (_, _) => await ReplaceAppearance(true);
            // Both replacement actions write the saved settings file, so both are disabled while
            // settings are read-only.
            copyBack.IsEnabled = undo.IsEnabled = !services.SettingsReadOnly;
        }

        // The order of these children is the top-to-bottom order of the dialog; the copied text
        // box comes last so it appears under the status line.
        var content = new StackPanel { Spacing = 8, Children = { instructions, copyBoth, copy, copyWorkspace, extras, new Expander { Header = "Copy back…", Content = copySection }, status, copied } };
        // The title is the menu label without its trailing ellipsis. The result is true only when
        // an action called closer.Close(true).
        return await vm.Dialogs.ShowCustomAsync(ActionLabel.TrimEnd('…'), content, new(new DialogButton("Close", false, IsCancel: true, IsDefault: true)), copyBoth, closer: closer, dismissOnBackdrop: false, behavior: Modal) is true;
    }

    /// <summary>
    /// Appearance text is capped at 1,024 characters. A failed parse becomes null, so Review fails
    /// validation and shows the error instead of closing.
    /// </summary>
    static async Task<AppearanceTransferV1?> ReadAppearanceAsync(MainViewModel vm, string title, bool copyBack = false) =>
        await ReadTransferAsync(vm, title, "appearance", 1024,
            text => AppearanceTransferV1.TryParse(text, ThemeManager.Names, out var imported) ? imported : null,
            copyBack ? CopyBackAppearance : CopyAppearance, copyBack ? "administrator" : "normal");

    /// <summary>
    /// Shows a modal paste box and returns the decoded value when Review succeeds, or null on
    /// Cancel. kind must be non-empty, because its first character is upper-cased for the
    /// accessible name.
    /// </summary>
    static async Task<T?> ReadTransferAsync<T>(MainViewModel vm, string title, string kind, int limit, System.Func<string, T?> decode, string copyAction, string sourceWindow) where T : class
    {
        var input = new TextBox { MaxLength = limit, Watermark = $"Paste or enter {kind} text" };
        AutomationProperties.SetName(input, char.ToUpperInvariant(kind[0]) + kind[1..] + " text");
        var copyHelp = $"In the {sourceWindow} LanteZo window, choose “{copyAction}”, then paste the text here.";
        var status = Note(copyHelp);
        // Assertive, because most updates here are errors the user must act on before Review can
        // succeed.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Assertive);
        // Recognizes text of another transfer kind by its header and says which button produces
        // the right text. When combined text reaches a single-kind dialog whose source is the
        // normal window, it points to the combined button in this dialog instead.
        string? TransferMismatch(string? text)
        {
            if (kind != "appearance" && AppearanceTransferV1.HasHeader(text)) return "This is appearance text. " + copyHelp;
            if (kind != "workspace" && WorkspaceTransfer.HasHeader(text)) return "This is workspace text. " + copyHelp;
            if (kind != "appearance and workspace" && CombinedTransfer.HasHeader(text))
                return sourceWindow == "normal"
                    ? "This text contains appearance and workspace. Choose “Use copied appearance and workspace” in the transfer dialog."
                    : "This text contains appearance and workspace. " + copyHelp;
            return null;
        }
        void PasteFromClipboard()
        {
            // The clipboard is read up to the largest transfer size, not this dialog's limit, so
            // oversized text gets a specific message below instead of being silently cut off.
            var text = WindowsClipboardFileDrop.ReadBoundedText(CombinedTransfer.MaxCharacters);
            if (text is null)
            {
                status.Text = "No readable text is available on the clipboard. " + copyHelp;
                return;
            }
            var problem = TransferMismatch(text);
            // A wrong-kind message takes priority over the size message.
            if (problem is null && text.Length > limit) problem = $"The {kind} text exceeds the size limit. {copyHelp}";
            if (problem is not null)
            {
                // Clearing the box keeps rejected text from reaching Review.
                input.Text = null;
                status.Text = problem;
                return;
            }
            input.Text = text;
            status.Text = copyHelp;
        }
        var pasteButton = new Button { Content = $"Paste {kind} text" };
        pasteButton.Click += (_, _) => PasteFromClipboard();
        // Keyboard and menu pastes go through the same checks instead of the TextBox's own paste,
        // which would truncate at MaxLength.
        input.PastingFromClipboard += (_, e) =>
        {
            e.Handled = true;
            PasteFromClipboard();
        };
        // Set by Validate and returned only when the dialog result is true; a later Cancel returns
        // null even if an earlier Review had decoded something.
        T? value = null;
        var panel = new StackPanel { Spacing = 8, Children = { input, pasteButton, status } };
        return await vm.Dialogs.ShowCustomAsync(title, panel, new(new DialogButton("Cancel", false, IsCancel: true), new DialogButton("Review", true, IsDefault: true)
        {
            Validate = () =>
            {
                // Decoding happens on Review; returning false keeps the dialog open with the
                // cursor back in the text box.
                value = decode(input.Text);
                if (value is not null) return true;
                status.Text = TransferMismatch(input.Text) ?? $"Enter valid {kind} text copied from LanteZo. {copyHelp}";
                input.Focus();
                return false;
            }
        }), initialFocus: input, dismissOnBackdrop: false, behavior: Modal) is true ? value : null;
    }

    /// <summary>
    /// Keep is both the default and the cancel button, so Enter or Escape leaves everything
    /// unchanged. Only the confirm button applies.
    /// </summary>
    static async Task<bool> ConfirmChangesAsync(MainViewModel vm, string title, string description, IReadOnlyList<string> changes, string confirm, CheckBox? remember = null)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(Note(description));
        var confirmButton = new DialogButton(confirm, true);
        if (remember is not null)
        {
            content.Children.Add(remember);
            // The confirm caption follows the checkbox, switching to "Apply and remember" whenever
            // it is checked.
            var presentation = new DialogButtonPresentation(new(remember.IsChecked == true ? "Apply and remember" : confirm, null, null));
            remember.IsCheckedChanged += (_, _) => presentation.Update(new(remember.IsChecked == true ? "Apply and remember" : confirm, null, null));
            confirmButton = confirmButton with { Presentation = presentation };
        }
        // Each change line becomes its own wrapped note under the description.
        foreach (var change in changes) content.Children.Add(Note(change));
        return await vm.Dialogs.ShowCustomAsync(title, content, new(new DialogButton(Keep, false, IsCancel: true, IsDefault: true), confirmButton),
            dismissOnBackdrop: false, behavior: Modal) is true;
    }
    static Avalonia.Controls.TextBlock Note(string text) => new() { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// These file and permission exceptions count as expected settings failures and are shown in
    /// the status line; any other exception propagates to the caller.
    /// </summary>
    static bool IsSettingsError(System.Exception ex) => ex is System.IO.IOException or System.UnauthorizedAccessException or System.NotSupportedException or System.Security.SecurityException;
}

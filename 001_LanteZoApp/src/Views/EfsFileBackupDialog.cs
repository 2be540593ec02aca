/*
 * Builds and shows a dialog in which the user picks one EFS certificate from a file backup review,
 * and returns that certificate's SHA-1 thumbprint when the backup button confirms the dialog. A
 * local Update closure rebuilds the status text, the per-item list and the backup button label
 * from the current combo box selection and from earlier export results. It runs once before the
 * dialog opens and again on each selection change. Backup is offered only when an owner window
 * exists and the chosen key reports CanBackUp, and the same check decides the returned value.
 */
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;

using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Jobs;

namespace LanteZo.App.Views;

internal static class EfsFileBackupDialog
{
    /// <summary>
    /// hidden is read by item index, so it needs an entry for each review item. results is looked
    /// up by certificate SHA-1. lastKey preselects the key whose thumbprint equals it. The method
    /// returns null when the dialog closes without an available backup.
    /// </summary>
    internal static async Task<string?> ChooseKeyAsync(
        IDialogService dialogs,
        StorageEfsFileBackupReview review,
        IReadOnlyList<bool> hidden,
        IReadOnlyDictionary<string, StorageEfsFileBackupResult> results,
        string? lastKey,
        bool hasOwner)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Text(
            $"{review.Items.Length} selected items. Includes {hidden.Count(value => value)} hidden marks."));
        panel.Children.Add(Text($"Windows account {review.InvokerSid}"));
        panel.Children.Add(Text(
            "Keep each backup somewhere you can access without this Windows account or EFS key. Keep its password separately."));
        if (!hasOwner) panel.Children.Add(Text("Open the Windows backup wizard from a visible LanteZo window."));
        var status = Text("");
        AutomationProperties.SetAutomationId(status, "EFS key status");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var files = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 180 };
        AutomationProperties.SetName(
            files,
            "Selected items, original locations and EFS certificate associations");
        // The index stays -1 when lastKey is null or matches no key, so the combo box shows its
        // placeholder; the first matching key wins.
        var initialIndex = -1;
        for (var i = 0; i < review.Keys.Length; i++)
        {
            if (review.Keys[i].CertificateSha1 != lastKey) continue;
            initialIndex = i;
            break;
        }

        var choose = new ComboBox
        {
            ItemsSource = review.Keys.Select(key =>
            {
                var subject = key.Subject;
                // Each entry is the safe subject name and a separator when the subject is
                // non-empty, then the thumbprint, then an export marker if an earlier result says
                // Windows reported the export.
                return (subject is { Length: > 0 } ? Formatters.SafeName(subject) + " · " : "") +
                    key.CertificateSha1 +
                    (results.TryGetValue(key.CertificateSha1, out var result) && result.WindowsReportedExport
                        ? " · Export completed"
                        : string.Empty);
            }).ToArray(),
            PlaceholderText = "Choose a certificate",
            SelectedIndex = initialIndex
        };
        AutomationProperties.SetName(choose, "Selected file EFS certificate");
        // With no keys the combo box is left out, and initial focus goes to the file list instead.
        if (!review.Keys.IsEmpty) panel.Children.Add(choose);
        panel.Children.Add(status);
        panel.Children.Add(new Expander
        {
            Header = $"Selected items ({review.Items.Length})",
            Content = files,
            IsExpanded = true
        });
        var backupLabel = new DialogButtonPresentation(
            new DialogButtonSnapshot("Back up selected key…", null, null));
        // The unsigned cast folds -1 (no selection) and any index past the end into one range
        // test, and both return null.
        StorageEfsFileBackupKey? Selected() =>
            (uint)choose.SelectedIndex >= (uint)review.Keys.Length ? null : review.Keys[choose.SelectedIndex];
        bool BackupAvailable()
        {
            if (!hasOwner) return false;
            var selected = Selected();
            return selected is { CanBackUp: true };
        }

        void Update()
        {
            var selected = Selected();
            StorageEfsFileBackupResult? result = null;
            if (selected is not null) results.TryGetValue(selected.CertificateSha1, out result);
            // Precedence runs: no keys, no selection, reported export with its covered count,
            // canceled, result problem, key backup problem, the provider access hint (only when
            // there is an owner window), key problem, then the default text.
            status.Text = review.Keys.IsEmpty
                ? "No EFS certificate for this account was found on the selected files."
                : selected is null
                ? "Choose the key to export. Files can use different EFS keys."
                : result?.WindowsReportedExport == true
                ? $"Windows reported private-key export completed. {result.CoveredItems.Length} of the {review.Items.Length} selected items still matched this key when checked."
                : result?.Canceled == true ? "Windows canceled this key export."
                : result?.Problem?.Message ?? selected.BackupProblem?.Message ??
                    (selected.RequiresProviderAccess && hasOwner
                        ? "Windows may ask for credentials to access this key before opening the backup wizard."
                        : selected.Problem?.Message ?? "Windows will ask where to save the backup and how to protect it.");
            // A problem on a completed export is appended to the success text rather than
            // replacing it.
            if (result?.WindowsReportedExport == true && result.Problem is not null)
                status.Text += " " + result.Problem.Message;
            // Help text is set only when there is a result or a backup problem, and is cleared
            // otherwise.
            AutomationProperties.SetHelpText(choose, result is not null || selected?.BackupProblem is not null ? status.Text : "");
            files.Text = string.Join("\n\n", review.Items.Select((item, index) =>
            {
                // An item's own problem wins. With a selection, coverage by the exported result is
                // checked before an ordinal thumbprint match; without one, the item's associated
                // keys are counted.
                var match = item.Problem?.Message ?? (selected is not null
                    ? result?.CoveredItems.Contains(index) == true
                        ? "Matched the exported key when checked"
                        : item.Certificates.Contains(selected.CertificateSha1, StringComparer.Ordinal)
                        ? "Associated with the selected key in this review" : "Uses a different key"
                    : $"Associated keys for this account ({item.Certificates.Length})");
                // Serializing the path as JSON quotes it and escapes control characters.
                return JsonSerializer.Serialize(item.Target.Path) +
                    (hidden[index] ? " · Hidden mark" : "") + "\n" + match;
            }));
            // When provider access is required, the label and description warn that Windows will
            // request key access first.
            backupLabel.Update(selected?.RequiresProviderAccess == true
                ? new DialogButtonSnapshot(
                    "Access and back up selected key…",
                    "Allow Windows to request key access and then back up the selected certificate and private key", null)
                : new DialogButtonSnapshot(
                    "Back up selected key…",
                    "Back up the selected EFS certificate and private key", null));
        }
        choose.SelectionChanged += (_, _) => Update();
        Update();
        var value = await dialogs.ShowCustomAsync(
            "Back up EFS key…",
            panel,
            [new DialogButton("Back up selected key…", true, false, false)
            {
                // Both hooks call BackupAvailable, so the button's state and its confirmation
                // reflect the current selection.
                IsAvailable = BackupAvailable,
                Validate = BackupAvailable,
                Presentation = backupLabel
            },
            new DialogButton("Done", false, true, true)],
            review.Keys.IsEmpty ? files : choose,
            null,
            null,
            true,
            null,
            new DialogBehavior { KeepOperationsUsable = true, SizeKey = "storage.efs-key-backup" });
        // Availability is checked again after the dialog closes. The null-forgiving operator
        // relies on BackupAvailable having confirmed a selection.
        return value is true && BackupAvailable() ? Selected()!.CertificateSha1 : null;
    }

    private static TextBlock Text(string content) => new() { Text = content, TextWrapping = TextWrapping.Wrap };
}

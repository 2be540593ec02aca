/*
 * Opens comparison sessions in the disk space window from two sources. An external comparison file
 * is resolved to an absolute path, checked and validated, then wrapped in a view model whose
 * opening callback imports it and builds a receipt. Its tab gets a header label, a close button
 * and an automation name, is attached as a session, selected and shown before the model
 * initializes. The indexed path prepares one acquisition and loops a file picker over it. It
 * proposes a start folder from recent sources and refuses non-local picks. A failed load shows a
 * message and opens the picker again, until a session opens or the picker is dismissed.
 */
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.Core.Analysis;
using LanteZo.Recovery;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    internal async Task<DiskSpaceViewModel> AddExternalComparisonSessionAsync(AppServices services, string path, CancellationToken cancellation)
            {
                // The path is made absolute once, so the existence check, validation and later
                // import all read the same file.
                string observed = Path.GetFullPath(path);
                // A missing file throws before validation or any model exists, so a bad path never
                // produces a tab.
                if (!File.Exists(observed)) throw new ArgumentException("No imported comparison artifact exists at the selected path.");
                // Validation runs now, so a rejected file fails this call; the import itself waits
                // until the model invokes the callback below.
                AnalysisComparisonInput.ValidateImportFile(observed);
                FileInfo info = new(observed);
                // The model starts with no unsaved changes. The comparison is imported only when
                // the model calls openedComparison, with AnalysisAdmission.AssertCurrent handed to
                // the import.
                var model = new DiskSpaceViewModel(services, AnalysisAdmission.Control, openedComparison: () =>
                {
                    AnalysisComparisonReceipt comparison = AnalysisComparisonInput.ImportExternal(observed, AnalysisAdmission.AssertCurrent);
                    // The receipt pairs the file's own size and write time with the hashes
                    // reported by the import.
                    return new AnalysisComparisonReceipt(observed, info.Length, info.LastWriteTimeUtc, comparison.PreviousSchemaHash, comparison.CurrentSchemaHash, comparison.ValueHash, comparison.ZeroPolicyHash, comparison.MaximumPolicyHash);
                }) { HasUnsavedChanges = false, StatusMessage = "Imported comparison artifact · immutable offline bundle; not the private native snapshot." };
                ContentControl label = TabLabels.CreateLabel(path, 132);
                var content = new DiskSpaceTabContent();
                content.BindTitle(model);
                // The close button is docked right and added before the label, so the label, as
                // the last child of the dock panel, fills the remaining width.
                var header = new DockPanel();
                var close = TabLabels.CloseButton(model);
                DockPanel.SetDock(close, Dock.Right);
                header.Children.Add(close);
                header.Children.Add(label);
                // Tag keeps the path exactly as passed in, not the absolute form used for the
                // import.
                var tab = new TabItem { Header = header, Content = content, Tag = path };
                AutomationProperties.SetName(tab, "Imported captured comparison · offline");
                // The shared bar is created only for the first session in the window.
                AttachSession(model, content, _sessions.Count == 0 ? CreateBar(services) : null, skipNativeOverlap: true);
                // The tab is added, selected and made visible before InitializeAsync runs, so the
                // tab already exists while initialization awaits.
                _tabs.Items.Add(tab);
                _tabs.SelectedItem = tab;
                content.IsVisible = true;
                await model.InitializeAsync(cancellation);
                return model;
            }
    private async Task OpenIndexedComparisonAsync(AppServices services, CancellationToken lifetime, AnalysisViewWork owner)
    {
        // One acquisition serves every pass of the picker loop and is disposed when the method
        // ends.
        await using AnalysisIndexedAcquisition indexed = await AnalysisIndexedAcquisition.PrepareAsync(services, lifetime, promptStaleCleanup: true);
        var top = TopLevel.GetTopLevel(this)!;
        while (true)
        {
            // The picker filter matches files by the *.fcdsc pattern or by the comparison media
            // type.
            var comparisonType = new FilePickerFileType("Captured comparison") { Patterns = ["*.fcdsc"], MimeTypes = [AnalysisComparison.MediaType] };
            IStorageFile? saved = null;
            // The picker starts in the folder of the first recent source that looks like a
            // comparison bundle.
            foreach (string text in services.Settings.RecentAnalysisSources)
            {
                // Only non-empty decoded paths whose contents look like a bundle are tried. A path
                // the storage provider cannot resolve leaves saved null, and the search moves on
                // to the next recent source.
                if (MenuHost.Decode(text) is { Length: > 0 } recentPath && AnalysisComparisonBundle.TryHasBundleNameLookingContents(recentPath))
                    saved = await top.StorageProvider.TryGetFileFromPathAsync(recentPath);
                if (saved is not null) break;
            }
            // Without a usable recent source, SuggestedStartLocation is null and the platform
            // picks the start folder.
            var file = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open captured comparison", AllowMultiple = false,
                SuggestedStartLocation = saved is null ? null : await top.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(saved.Path.LocalPath)!),
                FileTypeFilter = [comparisonType]
            });
            // The using is scoped to the loop body, so the picked items are disposed at the end of
            // every pass, including one that ends in continue.
            using var picked = new PickedStorageItems(file);
            // Cancellation is checked after the picker returns, so an ended lifetime stops before
            // any path is read or loaded.
            lifetime.ThrowIfCancellationRequested();
            // A dismissed picker ends without opening anything.
            if (file.Count == 0) return;
            string? path = file[0].TryGetLocalPath();
            // Storage without a local path is refused, and the picker opens again.
            if (path is null) { await _dialogs.ShowMessageAsync("Unsupported comparison file", AnalysisNames.LocalFilePathRequirement + " Copy the comparison bundle promptly after Save as."); continue; }
            try
            {
                // A successful load adds the session and leaves the loop; the acquisition is then
                // disposed as the method returns.
                await AddIndexedSessionAsync(await indexed.LoadComparisonAsync(path, lifetime), cancellation: lifetime, services: services);
                return;
            }
            catch (AnalysisComparisonException error)
            {
                // Code "schema-required" gets the "Newer comparison artifact" title, and
                // "corrupted" gets a fixed text instead of the exception message. Either way the
                // loop then reopens the picker. Exception types outside both catch filters leave
                // the method.
                await _dialogs.ShowMessageAsync(error.Code == "schema-required" ? "Newer comparison artifact" : "Comparison unavailable", error.Code == "corrupted"
                    ? "The selected comparison artifact cannot be verified. Choose a different file."
                    : AnalysisNames.Display(error.Message));
            }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException or FormatException or OverflowException)
            { await _dialogs.ShowMessageAsync("Comparison unavailable", AnalysisNames.Display(error.Message)); }
        }
    }
}

/*
 * Holds the small state objects that a session view's comparison dialogs use for export, save,
 * open, maintenance, deletion and branch status, along with the handlers for binding a recorded
 * source, changing the comparison metric and copying text. Each state object keeps the session or
 * the captured data, so its later async call can hand them to the model or to a prepared
 * acquisition. The async methods enter `_actualWork` while they run, and after awaiting they check
 * `_disposed` before touching controls or status. The metric change pairs a cancellation source
 * with a generation counter, so only the newest request updates the view.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        /// <summary>
        /// Pairs a captured comparison report with its options, so the export writes that captured
        /// report with the chosen redaction setting.
        /// </summary>
        internal sealed class ComparisonReportExport
        {
            public ReportOptions options;
            public AnalysisCapturedComparisonReport report;

            internal Task<AnalysisExportReceipt> ExportAsync(AnalysisIndexedAcquisition prepared, string folder, string name, CancellationToken token) =>
                prepared.ExportComparisonReportAsync(report, folder, name, options.RedactPaths, token);
        }

        /// <summary>
        /// The redaction flag comes from the linked report export, so `reportExport` must be set
        /// before exporting, and the chart and the report share one `RedactPaths` choice.
        /// </summary>
        internal sealed class ComparisonChartExport
        {
            public AnalysisCapturedChart image;
            public ComparisonReportExport reportExport;

            internal Task<AnalysisExportReceipt> ExportAsync(AnalysisIndexedAcquisition prepared, string folder, string name, CancellationToken token) =>
                prepared.ExportChartAsync(image, folder, name, reportExport.options.RedactPaths, token);
        }

        internal sealed class SaveComparisonState
        {
            public SessionView session;
            public DiskSpaceViewModel.ComparisonCapture captured;
            public TextBlock error;
            public TextBox name;

            /// <summary>
            /// A null result from `ComparisonNameError` means the name is valid, which shows as an
            /// empty error line.
            /// </summary>
            internal void NameChanged(object? a, TextChangedEventArgs b) => error.Text = ComparisonNameError(name.Text) ?? "";
            /// <summary>
            /// Uses the same check as the error text, so saving is allowed exactly when no error is
            /// shown.
            /// </summary>
            internal bool CanSave() => ComparisonNameError(name.Text) is null;
            internal Task<AnalysisComparisonReceipt> SaveAsync(CancellationToken token) => session.Model.SaveComparisonNewAsync(name.Text, captured, token);
        }

        internal sealed class OpenComparisonState
        {
            public SessionView session;
            public bool closed;
            public bool browsing;
            public AnalysisViewWork opening;
            public CancellationTokenSource cancel;
            public ComboBox choices;
            public TextBox name;
            public TextBlock status;
            public TextBlock error;
            public Button browse;

            internal void ChoiceChanged(object? a, SelectionChangedEventArgs b)
            {
                if (this.choices.SelectedItem is ComparisonChoice choice) this.name.Text = choice.Name;
            }
            private ComparisonChoice? SelectedChoice()
            {
                // A choice counts only while the typed name still equals its name, so editing the
                // box after picking an entry makes `CanOpenSelected` false.
                return this.choices.SelectedItem is ComparisonChoice choice && choice.Name == this.name.Text ? choice : null;
            }
            internal async void BrowseAsync(object? a, RoutedEventArgs b)
            {
                // Blocks overlapping browse reads and any work after the dialog closed or the
                // session was disposed.
                if (this.session._disposed || this.closed || this.browsing) return;
                // Both scopes stay entered until the read ends, which keeps the session work and
                // this open attempt registered, and the browse button stays disabled meanwhile.
                using var work = this.session._actualWork.Enter(); using var attempt = this.opening.Enter(); this.browsing = true; this.browse.IsEnabled = false; this.status.Text = "Reading this profile's private comparison names…";
                try
                {
                    // The dialog may close or the session may be disposed during the read, and in
                    // that case the method returns without touching controls.
                    var names = await this.session.Model.ReadSavedComparisonNamesAsync(this.cancel.Token); if (this.session._disposed || this.closed) return;
                    this.choices.ItemsSource = names.Select(value => new ComparisonChoice(value)).ToArray(); this.choices.IsVisible = true;
                    // N0 formats with the current culture's grouping, so 1234 names reads as
                    // "1,234 saved comparisons" under en-US.
                    this.status.Text = names.Length.ToString("N0") + " saved comparisons. Both captured inputs and the applied view are restored offline.";
                }
                catch (OperationCanceledException) { if (!this.session._disposed && !this.closed) this.status.Text = "Comparison browsing canceled."; }
                catch (Exception failure) when (InventoryError(failure)) { if (!this.session._disposed && !this.closed) this.status.Text = "Comparison names unavailable: " + AnalysisNames.Display(failure.Message); }
                finally { this.browsing = false; if (!this.session._disposed && !this.closed) this.browse.IsEnabled = true; }
            }
            /// <summary>
            /// An empty name clears the error instead of showing one, so a blank field carries no
            /// message.
            /// </summary>
            internal void NameChanged(object? a, TextChangedEventArgs b) => this.error.Text = string.IsNullOrEmpty(this.name.Text) ? "" : ComparisonNameError(this.name.Text) ?? "";
            /// <summary>
            /// Besides a valid name, the window must be able to take another session.
            /// </summary>
            internal bool CanOpen() => ComparisonNameError(this.name.Text) is null && this.session._window.CanAddSession;
            internal bool CanOpenSelected() => !this.browsing && SelectedChoice() is not null;
            internal Task<DiskSpaceViewModel> OpenAsync(CancellationToken token) => this.session.Model.OpenSavedComparisonAsync(this.name.Text, token);
        }

        internal sealed class ComparisonMaintenancePreparation
        {
            public SessionView session;
            public string name;

            internal Task<AnalysisOwnedComparisonMaintenanceCapture> PrepareAsync(CancellationToken token) => session.Model.PrepareSavedComparisonMaintenanceAsync(name, token);
        }

        internal sealed class ComparisonDeletion
        {
            public AnalysisOwnedComparisonMaintenanceCapture captured;

            internal Task<OwnedAnalysisComparisonDeletionOutcome> DeleteAsync(CancellationToken token) => captured.DeleteAsync(token);
        }

        internal sealed class BranchStatus
        {
            public SessionView session;
            public CancellationTokenSource cancel;

            internal void Report(string text)
            {
                // Only the refresh whose source is still `_branchRefresh` may write status, so a
                // refresh replaced by a newer one stays silent.
                if (!session._disposed && ReferenceEquals(session._branchRefresh, cancel)) session.Model.SetStatus(text);
            }
        }

        private async Task BindRecordedSourceAsync(RecordedSourceChoice choice)
        {
            // Binding needs the model's history services, and without them nothing happens.
            if (_disposed || Model.HistoryServices is not { } services) return;
            using var work = _actualWork.Enter();
            // Disabled during the bind to stop repeated clicks, then re-enabled in finally unless
            // the session was disposed.
            _bindCurrentSource.IsEnabled = false;
            try
            {
                await _window.BindCurrentSourceAsync(services, choice, Model.SetStatus, Model.HistoryLifetime);
            }
            finally { if (!_disposed) _bindCurrentSource.IsEnabled = true; }
        }

        private async Task ApplyComparisonMetricAsync(AnalysisMetric metric)
        {
            if (_disposed) return;
            using var work = _actualWork.Enter();
            // Cancels any metric change still running, and stores this source so a later call can
            // cancel this one.
            _comparisonMetricCancel?.Cancel(); using var cancel = new CancellationTokenSource();
            _comparisonMetricCancel = cancel;
            // For example, a first call gets 1 and a second gets 2; when the first finishes, 1
            // does not equal 2, so it leaves the view to the second.
            var generation = ++_comparisonMetricGeneration;
            // The current view is released and cleared before recomputing, and the waiting message
            // then spans all five rows.
            ReleaseComparisonView(); Children.Clear();
            var message = SessionText("Changing comparison metric… Waiting for previous readers, then recomputing recorded observations. Query, ranking, focus and chart are reset.");
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
            Children.Add(message); SetRowSpan(message, 5);
            try
            {
                await Model.ChangeComparisonMetricAsync(metric, cancel.Token);
                if (_disposed || cancel.IsCancellationRequested || generation != _comparisonMetricGeneration) return;
                Children.Clear();
                ShowComparison(Model.Comparison!);
            }
            catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException or InvalidDataException or OverflowException)
            {
                // A newer request owns the view, which covers cancellation caused by that newer
                // call, so this one leaves the view alone.
                if (_disposed || generation != _comparisonMetricGeneration) return;
                Children.Clear(); var panel = new StackPanel { Spacing = 10, Margin = new Thickness(10) };
                panel.Children.Add(SessionText("Comparison metric was not applied. " + AnalysisNames.Display(ex.Message)));
                // Retry runs the whole method again with the same metric.
                panel.Children.Add(DiskSpaceWindow.ActionButton("Retry comparison metric", () => _ = ApplyComparisonMetricAsync(metric), "Retry with the same captured inputs. No filesystem source is opened."));
                // The comparison the model still holds was released by the change, so restoring
                // rebuilds its metric.
                var restore = Model.Comparison;
                // The previous metric is read from the comparison the model still holds, and the
                // button appears only when one exists.
                if (restore is not null) panel.Children.Add(DiskSpaceWindow.ActionButton("Restore previous comparison metric", () => _ = ApplyComparisonMetricAsync(restore.Metric), "Rebuild the previous metric from the retained captured inputs."));
                Children.Add(panel); SetRowSpan(panel, 5);
            }
            finally { if (_comparisonMetricCancel == cancel) _comparisonMetricCancel = null; }
        }

        private async Task CopyTextAsync((string? Text, string Message) captured, string what)
        {
            if (_disposed) return;
            using var work = _actualWork.Enter();
            // A null text means there is nothing to copy, and the captured message says why.
            if (captured.Text is not { } text) { Model.SetStatus(captured.Message); return; }
            if (_window.Clipboard is not { } clipboard) { Model.SetStatus("The clipboard is unavailable."); return; }
            await clipboard.SetTextAsync(text);
            // The clipboard write is awaited, so disposal is checked again before setting status.
            if (_disposed) return;
            Model.SetStatus(CopiedMessage(what));
        }
    }
}

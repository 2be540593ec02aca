/*
 * Exports the session's comparison as either a chart image or an accounting report, using options
 * the user picks in a dialog. Overlapping work is refused, the export holds a work transaction,
 * and it uses one cancellation source that stops when either the history lifetime or the window's
 * indexed lifetime ends. A captured comparison feeds one of two paths, and each hands a writer
 * callback to the window's external inventory export. Cancellation and the listed failure types
 * become status messages, and any other exception propagates.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
	private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
	{
		private async Task ExportComparisonAsync()
		{
			// Returns silently if the view is disposed, a persistence or chart operation is
			// running, chart edits are unapplied, the model disallows export, or a close is still
			// unconfirmed.
			if (_disposed || _persistenceBusy || _comparisonChartBusy || _comparisonChartUnapplied || !Model.CanExportComparison || _actualWork.HasUnconfirmedClose)
				return;
			var services = Model.HistoryServices;
			if (services is null)
				return;
			using var exportTransaction = _actualWork.Enter();
			using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(Model.HistoryLifetime, _window._indexedLifetime.Token);
			// This is set before the first await and cleared in finally, so the guard above
			// rejects a second call while this one waits on the dialog or the write.
			_persistenceBusy = true;
			RefreshComparisonPersistence();
			try
			{
				using var exported = Model.CaptureComparison(true);
				var comparison = Model.Comparison;
				var chartData = _comparisonChartData;
				// Chart mode None gives null, and so does a missing sunburst or treemap control
				// through the null-conditional; either way canChart is false.
				AnalysisChartControl? chartView = exported.View.Chart == AnalysisComparisonChartMode.None
					? null
					: (exported.View.Chart == AnalysisComparisonChartMode.Sunburst ? (AnalysisChartControl?)_comparisonSunburst: _comparisonTreemap)?.CaptureExportView();
				var options = await ReviewComparisonReportOptionsAsync(_window._dialogs, cancellation.Token,
					canChart: chartView is not null && chartData is not null);
				// A null result means the dialog was dismissed, and finally still clears the busy
				// flag.
				if (options is null)
					return;
				// Choosing a chart format takes the image path, which returns before the report
				// path is reached.
				if (options.ChartFormat is AnalysisChartFormat chartFormat)
				{
					// This InvalidOperationException is caught below and shown as the status text.
					if (chartView is null || chartData is null)
						throw new InvalidOperationException("Choose an available comparison chart first.");

					// The await using declarations are disposed in reverse order, so the image
					// goes first and this retained identity goes last.
					await using var chartIdentity = exported.Retain();
					await using var chartSource = await chartData.CaptureReportAsync(services.Io,
						exported.View.ChartScope, cancellation.Token);
					var previousChartSnapshot = exported.Previous.Snapshot;
					var currentChartSnapshot = exported.Current.Snapshot;
					var chartContext = new AnalysisComparisonChartContext(
						previousChartSnapshot.Identity, currentChartSnapshot.Identity, exported.View.PreviousChart,
						previousChartSnapshot.Coverage, currentChartSnapshot.Coverage,
						previousChartSnapshot.Freshness, currentChartSnapshot.Freshness, exported.Taint,
						comparison.Compatibility, Model.ComparisonIsStructural);
					await using var image = await AnalysisCapturedChart.CaptureComparisonAsync(services.Io, chartSource, chartIdentity,
						chartView, chartContext, chartFormat, options.ChartWidth,
						options.ChartHeight, options.RedactPaths, cancellation.Token);
					string? chartStatus = await _window.ExportExternalInventoryAsync(services,
						"Previous: " + ExportObservation(previousChartSnapshot.Identity, previousChartSnapshot.Coverage, previousChartSnapshot.Taint)
						+ "\nCurrent: " + ExportObservation(currentChartSnapshot.Identity, currentChartSnapshot.Coverage, currentChartSnapshot.Taint),
						cancellation.Token,
						(acquisition, baseDirectory, fileName, token) => acquisition.ExportChartAsync(image, baseDirectory, fileName, options.RedactPaths, token),
						_actualWork.RecordUnconfirmedClose, options);
					// Status is set only for a non-null result on a live view, and the same holds
					// after the report export.
					if (!_disposed && chartStatus is not null) Model.SetStatus(chartStatus);
					return;
				}
				await using AnalysisCapturedComparisonReport output = await AnalysisCapturedComparisonReport.CaptureAsync(services.Io,
					exported.Previous, exported.Current, comparison, exported.View, options.Format,
					options.Scope == AnalysisReportScope.DiskTotal, cancellation.Token,
					exported.PreviousRootIds, exported.CurrentRootIds);
				string caption = "Previous: " + ExportObservation(exported.Previous.Snapshot.Identity,
						exported.Previous.Snapshot.Coverage, exported.Previous.Snapshot.Taint)
					+ "\nCurrent: " + ExportObservation(exported.Current.Snapshot.Identity,
						exported.Current.Snapshot.Coverage, exported.Current.Snapshot.Taint)
					+ "\nCaptured accounting rows: " + output.Rows.ToString("N0")
					+ (output.DetailLimited ? " of " + output.MatchingRows.ToString("N0") + "; detail limited" : "");
				string? status = await _window.ExportExternalInventoryAsync(services,
					caption, cancellation.Token,
					(acquisition, baseDirectory, fileName, token) => acquisition.ExportComparisonReportAsync(output,
						baseDirectory, fileName, options.RedactPaths, token),
					_actualWork.RecordUnconfirmedClose, options);
				if (!_disposed && status is not null) Model.SetStatus(status);
			}
			catch (OperationCanceledException)
			{
				// Cancellation is not passed to RecordUnconfirmedClose, unlike the failures below.
				if (!_disposed) Model.SetStatus("Comparison report canceled. No successful full output is claimed.");
			}
			catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
				or InvalidOperationException or ArgumentException or NotSupportedException or AggregateException
				or OverflowException or FormatException)
			{
				// The failure is passed to the work tracker before the status text, which runs its
				// message through AnalysisNames.Display.
				_actualWork.RecordUnconfirmedClose(failure);
				if (!_disposed) Model.SetStatus("Comparison report was not exported: " + AnalysisNames.Display(failure.Message, 600, false));
			}
			finally
			{
				_persistenceBusy = false;
				// Refreshing is skipped once disposed, because the view's controls may already be
				// gone.
				if (!_disposed)
					RefreshComparisonPersistence();
			}
		}
	}
}

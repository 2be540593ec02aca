using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView
    {
        /// <summary>
        /// The focused entry when the inspector shows it and it can be revealed in a panel: a
        /// real path included by policy, measured and not cloud-backed; a folder needs a parent.
        /// </summary>
        private ulong? FocusedRevealPath =>
            _shownInspection?.Row.Path is { IncludedByPolicy: true, MetadataState: MeasurementState.Measured, Cloud: not true } path &&
            path.Id == _focus && (path.Kind == AnalysisKind.File || path.Kind == AnalysisKind.Directory && path.ParentId > 0)
                ? path.Id : null;

        /// <summary>The focused entry when the inspector shows it and it is a regular file.</summary>
        private ulong? FocusedPreviewPath =>
            _shownInspection?.Row.Path is { Kind: AnalysisKind.File } path && path.Id == _focus ? path.Id : null;

        private async Task PreviewFocusedAsync()
        {
            if (_disposed || _window._dialogs.IsOpen) return;
            ulong? path = FocusedPreviewPath;
            if (PreviewRefusal(path, _runtimeAcquisition) is { } refusal)
            {
                _status.Text = refusal;
                return;
            }
            using var work = _actualWork.Enter();
            Interaction(true);
            try
            {
                await _window.ShowPrimaryPreviewAsync(_runtimeAcquisition, _source.Descriptor.Identity, path!.Value, _selectionLifetime.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (Expected(error))
            {
                RememberViewCloseFailure(error);
                if (!_disposed) _status.Text = "Preview unavailable. " + AnalysisNames.Display(error.Message, 360, false);
            }
            finally { Interaction(false); }
        }

        private async Task RevealFocusedAsync()
        {
            if (_disposed || _window._dialogs.IsOpen) return;
            ulong? path = FocusedRevealPath;
            if (PanelRevealRefusal(_services, _runtimeAcquisition, path) is { } refusal)
            {
                _status.Text = refusal;
                return;
            }
            using var work = _actualWork.Enter();
            Interaction(true);
            try
            {
                await _window.RevealPathAsync(_services, _runtimeAcquisition!, _source.Descriptor.Identity, path!.Value, _selectionLifetime.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (Expected(error))
            {
                RememberViewCloseFailure(error);
                if (!_disposed) _status.Text = "Reveal unavailable. " + AnalysisNames.Display(error.Message, 380);
            }
            finally { Interaction(false); }
        }

        /// <summary>
        /// Opens the reviewed selection, or the marks and the focused path, as results in a new
        /// panel tab. The panel checks the live files before it offers file commands.
        /// </summary>
        private async Task OpenPanelResultsAsync(CleanupSelection? reviewed = null)
        {
            if (_disposed || _window._dialogs.IsOpen || _services is null) return;
            var selection = reviewed ?? CleanupSelection.Capture(_selection, _focus == 0 ? null : _focus, false);
            // Refusals return silently here; the button state already shows the reason.
            if (PanelResultsRefusal(_services, selection.Paths.Count) is not null) return;
            using var work = _actualWork.Enter();
            var descriptor = _source.Descriptor;
            Interaction(true);
            try
            {
                await _window.ShowPanelResultsAsync(_services, selection, descriptor.Roots, descriptor.Taint,
                    _source.ReadPathAsync, _runtimeAcquisition!, descriptor.Identity, _selectionLifetime.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (Expected(error))
            {
                RememberViewCloseFailure(error);
                if (!_disposed) _status.Text = "Could not open results. " + AnalysisNames.Display(error.Message, 380);
            }
            finally { Interaction(false); }
        }

        /// <summary>
        /// Counts the marks' visibility again after a failed count: the remembered inputs are
        /// dropped, so the same marks and scope are counted anew.
        /// </summary>
        private Task RecountMarksAsync()
        {
            if (_disposed || _actualWork.HasUnconfirmedClose) return Task.CompletedTask;
            _visibilityOwner = null;
            ScheduleMarkVisibility();
            return Task.CompletedTask;
        }

        /// <summary>Two notices in one line; either may be missing.</summary>
        private static string? Join(string? first, string? second) =>
            string.IsNullOrEmpty(first) ? second : string.IsNullOrEmpty(second) ? first : first + " " + second;
    }
}

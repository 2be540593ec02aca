using Avalonia.Controls;
using LanteZo.Core.Permissions;

namespace LanteZo.App.Views;

// The controls these editors create in their constructors and declare nowhere else.

internal sealed partial class PosixAccessEditor
{
    private readonly Button _add;
    private readonly Button _remove;
    private readonly Button _collapse;
    private readonly Button _toggleDefault;
    private readonly Button _copy;
    private readonly CheckBox[] _selectedRights;
    private readonly CheckBox[] _newRights;
}

internal sealed partial class PosixAccessEstimateView
{
    private readonly CheckBox _complete;
}

internal sealed partial class BulkRenameReview
{
    private readonly Button _problems;
    private readonly Button _nextProblem;
    private readonly Button _previousMapping;
    private readonly Button _nextMapping;
}

internal sealed partial class AnalysisHistorySettingsEditor
{
    private readonly CheckBox _enabled;
}

internal sealed partial class SavedAnalysisInspectionPanel
{
    private readonly Button _inspect;
}

internal sealed partial class PosixAccessEditor
{
    /// <summary>
    /// Shows the selected entry's rights in its check boxes and offers what applies to it: its
    /// rights can be changed when one is selected; only named entries can be removed, and only
    /// entries with an account have an ID to copy.
    /// </summary>
    private void RefreshSelection()
    {
        int index = _rows.SelectedIndex;
        bool selected = index >= 0 && index < _draft.Rows.Length;
        bool rendering = _rendering;
        _rendering = true;
        try
        {
            byte rights = selected ? (byte)_draft.Rows[index].Rights : (byte)0;
            _selectedRights[0].IsChecked = (rights & 4) != 0;
            _selectedRights[1].IsChecked = (rights & 2) != 0;
            _selectedRights[2].IsChecked = (rights & 1) != 0;
            foreach (var box in _selectedRights) box.IsEnabled = selected;
        }
        finally { _rendering = rendering; }
        _remove.IsEnabled = selected && PosixAccessDraft.IsNamed(_draft.Rows[index]);
        _copy.IsEnabled = selected && _draft.Rows[index].Principal is not null;
    }
}

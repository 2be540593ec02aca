using Avalonia.Controls;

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

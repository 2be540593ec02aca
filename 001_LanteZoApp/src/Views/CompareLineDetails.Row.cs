namespace LanteZo.App.Views;

internal sealed partial class CompareLineDetails
{
    /// <summary>
    /// Shows the full lines of an aligned row, or nothing. Earlier work is cancelled and its result
    /// dropped; the first difference is found in the background and then revealed.
    /// </summary>
    internal void SetComparisonRow(CompareRow? row)
    {
        if (_disposed) return;
        _work?.Cancel();
        _work = null;
        _generation++;
        _row = row;
        IsReady = false;
        _part = 0;
        _leftStart = _rightStart = 0;
        _difference = new CompareTextEvidence.Difference(-1, 0, 0);
        LeftText.Text = "";
        RightText.Text = "";
        _previous.IsEnabled = _next.IsEnabled = _reveal.IsEnabled = false;
        if (row is null)
        {
            _leftLabel.Text = _leftName;
            _rightLabel.Text = _rightName;
            _status.Text = "Select an aligned row to compare its full lines.";
            return;
        }
        _leftLabel.Text = Label(row.LeftLine, "Left", row.LeftText.Length);
        _rightLabel.Text = Label(row.RightLine, "Right", row.RightText.Length);
        _status.Text = "Reading the full lines…";
        var work = new CancellationTokenSource();
        _work = work;
        _ = PrepareAsync(row, _generation, work);
    }
}

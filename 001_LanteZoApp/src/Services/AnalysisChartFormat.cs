namespace LanteZo.App.Services;

// The image format of an exported chart. The report dialog lists the chart formats after the three
// text formats in this order, so a value is the dialog index minus 3.
internal enum AnalysisChartFormat
{
    Svg,
    Png,
}

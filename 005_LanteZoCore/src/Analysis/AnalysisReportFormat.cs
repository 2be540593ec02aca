namespace LanteZo.Core.Analysis;

/// <summary>Text format of an exported report, in the order the export dialogs offer them.</summary>
public enum AnalysisReportFormat
{
    Markdown,
    Html,
    Csv,
    Json,
    Tsv
}

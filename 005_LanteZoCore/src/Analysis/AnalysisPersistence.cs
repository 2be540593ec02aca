namespace LanteZo.Core.Analysis;

/// <summary>How long a result's data lives: as long as its runtime session, or only while a temporary import is open.</summary>
public enum AnalysisPersistence
{
    Runtime,
    Temporary
}

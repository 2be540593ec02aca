namespace LanteZo.Core.Records;

/// <summary>How much a details read gathers: the cheap summary, or the summary and the full record.</summary>
public enum FileDetailsTier
{
    Summary,
    Full,
}

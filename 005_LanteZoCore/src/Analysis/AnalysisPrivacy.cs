/*
 * Combines privacy taint flags by bitwise OR, starting from OrdinarySensitive, so a result is
 * never narrower than any input and an empty call yields OrdinarySensitive; Imported also adds
 * ImportedUnverified.
 */
namespace LanteZo.Core.Analysis;

/// <summary>
/// Conservatively joins caller taint. Ordinary sensitivity is always included.
/// </summary>
public static class AnalysisPrivacy
{
    public const AnalysisTaint All =
        AnalysisTaint.OrdinarySensitive |
        AnalysisTaint.PrivilegedDerived |
        AnalysisTaint.ImportedUnverified;

    public static AnalysisTaint Join(params AnalysisTaint[] sources)
    {
        AnalysisTaint result = AnalysisTaint.OrdinarySensitive;
        foreach (AnalysisTaint source in sources)
        {
            // Any bit outside the three known flags makes the whole join throw rather than pass
            // through.
            if ((source & ~All) != 0)
                throw new InvalidDataException("Unknown analysis privacy classification.");
            result |= source;
        }
        return result;
    }

    public static AnalysisTaint Imported(AnalysisTaint declared) =>
        Join(declared, AnalysisTaint.ImportedUnverified);
}

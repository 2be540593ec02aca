/*
 * Reports that an inventory save succeeded but its catalog entry was not confirmed, carrying the
 * save's receipt and the underlying failure.
 */
namespace LanteZo.Core.Analysis;

public sealed class AnalysisCatalogUpdateException : IOException
{
    public AnalysisCatalogUpdateException(AnalysisInventoryReceipt receipt, Exception inner)
        : base("The inventory was saved, but its catalog entry could not be confirmed. Keep the file and open it by filename.", inner)
    {
        Receipt = receipt;
    }

    public AnalysisInventoryReceipt Receipt { get; }
}

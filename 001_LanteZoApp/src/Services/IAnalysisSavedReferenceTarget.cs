namespace LanteZo.App.Services;

/// <summary>
/// A tab or badge that shows a saved analysis or comparison by reference and must drop that
/// reference once the saved copy is deleted.
/// </summary>
internal interface IAnalysisSavedReferenceTarget
{
    void ForgetSavedReference(Guid id, string name, bool comparison);
}

using System.Security.Cryptography;

namespace LanteZo.Core.Analysis;

internal sealed partial class AnalysisIndexedComparison
{
    /// <summary>The running hash that length-prefixed strings are appended to.</summary>
    private struct HashWriter
    {
        internal IncrementalHash hash;
    }
}

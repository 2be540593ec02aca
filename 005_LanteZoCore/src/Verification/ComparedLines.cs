using System.Collections;

namespace LanteZo.Core.Verification;

/// <summary>The checksum lines a verification compared, each with the full path of the file it stood in.</summary>
public sealed class ComparedLines : IReadOnlyCollection<(string File, int Line)>
{
    private readonly HashSet<(string File, int Line)> _lines = [];

    public int Count => _lines.Count;

    /// <summary>Records that <paramref name="claim"/> from <paramref name="file"/> was compared.</summary>
    public void Add(ChecksumClaim claim, string file) => _lines.Add((file, claim.Line));

    public IEnumerator<(string File, int Line)> GetEnumerator() => _lines.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

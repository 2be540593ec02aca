namespace LanteZo.Archives.Cab;

/// <summary>
/// Bounds the work of searching one host file for cabinets: the bytes read and the candidate
/// cabinets checked. A charge that does not fit leaves the budget unchanged and returns false;
/// the search then ends with a cut result.
/// </summary>
internal sealed class HostBudget(long maximumReadBytes = 64L * 1024 * 1024, int maximumCandidates = 4096)
{
    internal long ReadBytes { get; private set; }
    internal int Candidates { get; private set; }

    internal bool TryRead(int bytes)
    {
        if (bytes < 0 || bytes > maximumReadBytes - ReadBytes) return false;
        ReadBytes += bytes;
        return true;
    }

    internal bool TryCandidate()
    {
        if (Candidates >= maximumCandidates) return false;
        Candidates++;
        return true;
    }
}

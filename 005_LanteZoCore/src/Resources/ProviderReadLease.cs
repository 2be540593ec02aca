/*
 * Retains read access on every provider layer between each source and the file system, and
 * releases it all together, once; if a retain throws, leases already taken are disposed before the
 * exception propagates.
 */
namespace LanteZo.Core.Resources;

public sealed class ProviderReadLease : IDisposable
{
    private List<IDisposable>? _leases;
    private ProviderReadLease(List<IDisposable> leases) => _leases = leases;

    public static ProviderReadLease? Capture(ProviderRegistry providers, IEnumerable<Location> sources)
    {
        var leases = new List<IDisposable>(); var seen = new HashSet<Location>();
        try
        {
            foreach (var source in sources.Distinct())
                for (var probe = source; probe is not null && !probe.IsFileSystem; probe = probe.Container)
                {
                    // Archive levels are keyed with an empty path, so several sources inside one
                    // archive retain it only once.
                    var shared = probe.Scheme is "arc" or "zip" ? probe.WithPath("") : probe;
                    if (seen.Add(shared) && providers.TryGet(probe.Scheme, out var provider))
                    { var lease = provider.RetainRead(probe); if (lease is not null) leases.Add(lease); }
                }
            return leases.Count == 0 ? null : new ProviderReadLease(leases);
        }
        catch { new ProviderReadLease(leases).Dispose(); throw; }
    }

    public void Dispose()
    {
        // Exchange makes a second Dispose do nothing; a failing lease is logged by type name and
        // the rest still get released.
        var leases = Interlocked.Exchange(ref _leases, null);
        if (leases is null) return;
        foreach (var lease in leases)
            try { lease.Dispose(); }
            catch (Exception exception) { Diagnostics.AppLog.Warn("Provider read cleanup failed: " + exception.GetType().Name); }
    }
}

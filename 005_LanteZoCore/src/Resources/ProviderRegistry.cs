using System.Diagnostics.CodeAnalysis;

namespace LanteZo.Core.Resources;

/// <summary>The providers a session can reach, by scheme. Registering a scheme again replaces its provider.</summary>
public sealed class ProviderRegistry
{
    private readonly object _gate = new();
    private readonly Dictionary<string, ResourceProvider> _providers = new(StringComparer.Ordinal);

    public ProviderRegistry(params IEnumerable<ResourceProvider> providers)
    {
        foreach (var provider in providers) Register(provider);
    }

    public void Register(ResourceProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        lock (_gate) _providers[provider.Scheme] = provider;
    }

    public bool Unregister(ResourceProvider provider)
    {
        lock (_gate)
            return _providers.TryGetValue(provider.Scheme, out var current) && current == provider && _providers.Remove(provider.Scheme);
    }

    public bool IsRegistered(string scheme)
    {
        lock (_gate) return _providers.ContainsKey(scheme);
    }

    public bool TryGet(string scheme, [NotNullWhen(true)] out ResourceProvider? provider)
    {
        lock (_gate) return _providers.TryGetValue(scheme, out provider);
    }

    /// <summary>The provider of <paramref name="scheme"/>, or null when none is registered.</summary>
    public ResourceProvider? Get(string scheme) => TryGet(scheme, out var provider) ? provider : null;

    /// <summary>The provider of the location's scheme; throws when none is registered.</summary>
    public ResourceProvider For(Location location) =>
        TryGet(location.Scheme, out var provider) ? provider
            : throw new NotSupportedException($"No provider serves \"{location.Scheme}\" locations in this session.");

    public IReadOnlyList<ResourceProvider> All
    {
        get { lock (_gate) return [.. _providers.Values]; }
    }

    /// <summary>The location's path as its provider shows it; the raw location when no provider serves it.</summary>
    public string Display(Location location) =>
        TryGet(location.Scheme, out var provider) ? provider.GetDisplayPath(location) : location.ToString();

    /// <summary>What the location's provider can do there; nothing when no provider serves it.</summary>
    public LocationCapabilities GetCapabilities(Location location) =>
        TryGet(location.Scheme, out var provider) ? provider.GetCapabilities(location) : LocationCapabilities.None;

    public string ExplainUnavailable(Location location, LocationCapabilities capability) =>
        TryGet(location.Scheme, out var provider) ? provider.ExplainUnavailable(location, capability)
            : $"No provider serves \"{location.Scheme}\" locations in this session.";
}

/*
 * Resolves a principal to a name through a PrincipalNames store whose Request either answers at
 * once or reports Pending and later raises Changed. ResolveAsync checks the authority and the id,
 * builds a key that includes the authority's generation, and waits up to three seconds for a final
 * status. The nested source clears the key's authority before each lookup and sends Darwin UUIDs
 * to an optional separate resolver.
 */
using System.Globalization;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

public sealed class PermissionPrincipalNames : IDisposable
{
    private readonly PrincipalNames _local;

    public static PermissionPrincipalNames ForLocal(IOwnership ownership) => new(ownership);

    internal PermissionPrincipalNames(IOwnership ownership, Func<Principal, PrincipalName>? darwinUuidLookup = null)
    {
        // The clock is Environment.TickCount64, which counts milliseconds since the system
        // started.
        _local = new PrincipalNames(
            new LookupSource(ownership, darwinUuidLookup),
            () => (long)Environment.TickCount64,
            4096,
            262_144,
            25);
    }

    public async Task<PrincipalName> ResolveAsync(
        PermissionAuthority authority, Principal principal, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only principals from the active machine's own authority are resolved; any others get
        // Unavailable rather than an exception.
        if (authority.Kind != PermissionAuthorityKind.ActiveMachine || principal.Authority != authority.Id)
        {
            return new PrincipalName(
                NameStatus.Unavailable, null, null, "A name must be resolved by the authority that returned the principal.");
        }
        // Ids of 1 to 184 characters pass; an empty id or a 185-character id is refused before any
        // lookup.
        if (principal.Id.Length is > 184 or 0)
        {
            return new PrincipalName(NameStatus.Unavailable, null, null, "The principal exceeds the lookup limit.");
        }
        // Generation 3 of authority m1 gives the key authority 3:m1, which keeps names from
        // different generations of one authority id apart.
        var key = principal with
        {
            Authority = authority.Generation.ToString(CultureInfo.InvariantCulture) + ":" + authority.Id
        };
        await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        var completion = new TaskCompletionSource<PrincipalName>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Re-reads this key on every Changed event and completes only on a final status;
        // TrySetResult makes repeated events harmless.
        void Observed()
        {
            var name = _local.Peek(key);
            if (name.Status is NameStatus.Resolved
                or NameStatus.Unresolvable or NameStatus.Unavailable)
            {
                completion.TrySetResult(name);
            }
        }
        // Subscribing before Request means a change raised before the await is not missed.
        _local.Changed += Observed;
        try
        {
            var immediate = _local.Request(key);
            if (immediate.Status is not NameStatus.Pending)
            {
                return immediate;
            }
            // Only the timeout becomes Unavailable; cancellation still throws.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new PrincipalName(
                NameStatus.Unavailable, null, null, "The account service did not return a name in time.");
        }
        finally
        {
            _local.Changed -= Observed;
        }
    }

    public void Dispose() => _local.Dispose();

    private sealed class LookupSource(
        IOwnership ownership, Func<Principal, PrincipalName>? darwinUuidLookup) : IOwnership
    {
        public bool IsSupported => ownership.IsSupported;
        public OwnerRead ReadOwner(string path) => new(OwnerReadStatus.Unsupported, null);
        public OwnerRead ReadGroup(string path) => new(OwnerReadStatus.Unsupported, null);

        public PrincipalName LookUp(Principal key)
        {
            var lookup = key with { Authority = "" };
            if (key.Kind != PrincipalKind.DarwinUuid)
            {
                return ownership.LookUp(lookup);
            }
            // ForLocal supplies no Darwin resolver, so those ids always get Unavailable there.
            return darwinUuidLookup?.Invoke(lookup) ?? new PrincipalName(
                NameStatus.Unavailable, null, null, "The Darwin UUID resolver is unavailable.");
        }
    }
}

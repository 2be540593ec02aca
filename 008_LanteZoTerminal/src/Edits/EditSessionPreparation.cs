using LanteZo.Core.Edit;
using LanteZo.Core.Resources;

namespace LanteZo.Edits;

/// <summary>A prepared private edit: the session to work on, and whether it was made just now.</summary>
public sealed record EditPreparationResult(bool Created, EditSessionRecord Session);

/// <summary>
/// Finds or makes the one private edit session of a file. The account's edit records change only
/// under its mutation lease, so two sessions never make two private copies of the same file: an
/// edit already retained is resumed (Created false), otherwise a new one is created from the
/// provider that was checked for it.
/// </summary>
public static class EditSessionPreparation
{
    public static EditPreparationResult Prepare(ResourceProvider provider, Func<EditSessionRecord?> find,
        Func<ResourceProvider, CancellationToken, EditSessionRecord> create, Func<IDisposable?> beginMutation,
        Action check, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(provider);
        check();
        using var mutation = beginMutation();
        check();
        if (find() is { } retained) return new EditPreparationResult(false, retained);
        var created = create(provider, ct);
        check();
        return new EditPreparationResult(true, created);
    }
}

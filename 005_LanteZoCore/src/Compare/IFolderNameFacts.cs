using LanteZo.Core.Resources;

namespace LanteZo.Core.Compare;

/// <summary>What a provider can tell about the names its folders keep.</summary>
public interface IFolderNameFacts
{
    /// <summary>The folder's file system and name rules, probed once.</summary>
    FolderFacts Describe(Location folder, CancellationToken ct);

    /// <summary>A session that looks names up in the folder; disposing it closes the folder.</summary>
    INameLookupSession OpenLookups(Location folder, CancellationToken ct);

    /// <summary>Why the folder cannot hold <paramref name="name"/>, or null when it can.</summary>
    string? RefuseName(string name);
}

/// <summary>Lookups of names in one opened folder.</summary>
public interface INameLookupSession : IDisposable
{
    /// <summary>What the folder holds under <paramref name="name"/>, as the file system resolves it.</summary>
    NameLookup Lookup(string name, CancellationToken ct);
}

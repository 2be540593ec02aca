namespace LanteZo.Core.Resources;

/// <summary>An entry tag that says what the entry is and what stands behind it, for the kind column and the details view.</summary>
public interface IDisplayDetails
{
    /// <summary>The short kind the listing shows for the entry.</summary>
    string KindText { get; }

    /// <summary>The longer description of what the entry holds or came from.</summary>
    string DetailsText { get; }
}

/// <summary>An entry tag that carries the identity its provider gives the item's source.</summary>
public interface IProviderSourceIdentity
{
    string? SourceIdentity { get; }
}

namespace LanteZo.Recovery;

using LanteZo.Core.Resources;

using System.Globalization;

/// <summary>
/// What a row in the Recovery view carries: its conclusion, the evidence behind it and the extents it was
/// found at.
/// </summary>
public sealed record RecoveryEntryTag(
    RecoveryState? State,
    string Reasons,
    int Ordinal,
    bool Uncertain,
    bool DeletedFolder = false,
    bool Live = false,
    int DeletedInside = 0) : IDisplayDetails
{
    /// <summary>The source's stable token, null when the client did not volunteer one.</summary>
    public string SourceToken { get; init; }

    /// <summary>The source's own same-content identity key, null when it had none.</summary>
    public string? SourceIdentity { get; init; }

    /// <summary>Where the read was zero-filled, in ascending order; empty for every other client.</summary>
    public IReadOnlyList<(long Offset, long Length)> ZeroFilled { get; init; } = Array.Empty<(long, long)>();

    /// <summary>What a deleted folder holds, by its own evidence.</summary>
    public RecoveryInside Inside { get; init; }

    /// <summary>The ordered extents of a recoverable candidate's own best sequence, else empty.</summary>
    public IReadOnlyList<RecoveryRun> Runs { get; init; } = Array.Empty<RecoveryRun>();

    /// <summary>The full candidate's own run count, used when the retained sequence is shorter.</summary>
    public int RunCount { get; init; }

    /// <summary>Evidence was small enough to carry.</summary>
    public bool Resident { get; init; }

    /// <summary>What has gone where data was searched for and none was found.</summary>
    public RecoveryLoss? Loss { get; init; }

    /// <summary>A short plain-English account of the row.</summary>
    public string Notes { get; init; } = "";

    /// <summary>Any run on this candidate's list reconstructed rather than decoded.</summary>
    public bool RunGuessed { get; init; }

    /// <inheritdoc/>
    public string KindText => this.DeletedFolder ? "Deleted folder" : this.State switch
    {
        RecoveryState.Recoverable => "Recoverable",
        RecoveryState.Uncertain => "Uncertain",
        RecoveryState.Partial => "Partly lost",
        RecoveryState.Overwritten => "Overwritten",
        RecoveryState.NameOnly => "Name only",
        null when this.Live => "Not deleted",
        _ => string.Empty,
    };

    /// <inheritdoc/>
    public string DetailsText => this.DetailsWith(CultureInfo.CurrentCulture);

    /// <inheritdoc/>
    public string DetailsWith(IFormatProvider numbers)
    {
        // Only a live row with no state and at least one deleted item inside gets the count. Any
        // stated row, or a live one holding zero, falls through.
        if (this.Live && this.State is null && this.DeletedInside > 0)
        {
            // The count goes through the given format provider, so grouping follows the caller's
            // culture: 1200 with "N0" under en-US reads "Holds 1,200 deleted items.". Exactly one
            // drops the plural "s". Reasons are appended after a single space only when non-empty,
            // so no trailing space appears.
            return $"Holds {this.DeletedInside.ToString("N0", numbers)} deleted item{(this.DeletedInside == 1 ? "" : "s")}." + (this.Reasons.Length > 0 ? " " + this.Reasons : "");
        }

        // Every other row shows its reasons alone, which may be empty.
        return this.Reasons;
    }
}

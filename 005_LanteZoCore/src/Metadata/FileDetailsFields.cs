/*
 * Builds cheap metadata columns for allocated size, hard-link count and, on Windows only, reparse
 * type. Each column reads a file summary for its path and turns one observed fact into a display
 * cell. Create assembles the columns through the local Field helper, which routes every read
 * through Read. Read checks that the records reader is supported and maps a vanished item to
 * Absent/Gone. Value turns an ObservedFact into an Available Cell, or into a non-available state
 * that carries the fact's reason. The field accessors unwrap that Cell for text, sort key,
 * explanation and quiet flag.
 */
using System.Globalization;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Records;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Metadata;

/// <summary>Conditional file-details columns for size and hard-link observations.</summary>
public static partial class FileDetailsFields
{
    /// <summary>
    /// Column ids; Field compares each id against ReparseType to choose one of the boolean
    /// constructor arguments, so the reparse column differs from the others there.
    /// </summary>
    public const string Allocated = "allocated", HardLinks = "hard-links", ReparseType = "reparse-type";
    /// <summary>
    /// Explanations are joined with '\n' on every platform, not Environment.NewLine.
    /// </summary>
    private const char NewLine = '\n';

    /// <summary>
    /// The result holds two fields, or three when windows is true; the same flag also tightens the
    /// hard-link check.
    /// </summary>
    public static IReadOnlyList<MetadataField> Create(IFileRecords records, bool windows)
    {
        // A negative allocation keeps its compact text but gets a null sort key. The detail line
        // uses the current culture, e.g. 1 gives "1 byte" and 4096 gives "4,096 bytes" under
        // en-US.
        var fields = new List<MetadataField>
        {
            Field(Allocated, "Allocated", true, snapshot =>
                Value(
                    snapshot,
                    snapshot.Allocated,
                    SizeText.Compact,
                    value => value < 0 ? null : value,
                    snapshot.Kind == FileObjectKind.Directory
                        ? "This directory object's allocation; contents are not counted."
                        : "Filesystem/server-reported allocation; not exclusive ownership or a deletion-saving estimate.",
                    value => value.ToString("N0", CultureInfo.CurrentCulture)
                        + (value == 1 ? " byte" : " bytes"))),
            Field(
                HardLinks,
                "Hard links",
                false,
                snapshot =>
                {
                    // Because && binds tighter than ||, this rejects any non-file, and on Windows
                    // also any file that IsOrdinaryWindowsEntry does not accept.
                    if (snapshot.Kind != FileObjectKind.File
                        || windows && !FileDetailsTargets.IsOrdinaryWindowsEntry(snapshot))
                    {
                        return new MetadataValue(
                            MetadataState.Unsupported,
                            null,
                            "Hard-link counts are shown only for a qualified regular-file observation.",
                            MetadataObservation.Current);
                    }

                    // The link count itself is the sort key, and no per-value detail is added.
                    return Value(
                        snapshot,
                        snapshot.LinkCount,
                        value => value.ToString(CultureInfo.CurrentCulture),
                        value => value,
                        "Names for this regular file; sharing of extents is not inferred.",
                        null);
                })
        };

        // Only Windows builds get a reparse column.
        if (windows)
        {
            fields.Add(Field(
                ReparseType,
                "Reparse type",
                true,
                ReparseValue));
        }

        return fields;

        // Every column is Cheap with a 20-second timeout. When the stored value is not a Cell, the
        // accessors fall back to empty text, empty explanation, a null key and Quiet false.
        MetadataField Field(
            string id,
            string title,
            bool folders,
            Func<FileDetailsSnapshot, MetadataValue> select) =>
            new MetadataField(
                id,
                title,
                MetadataCost.Cheap,
                _ => true,
                (path, ct) => Read(records, path, ct, select),
                value => (value as Cell)?.Text ?? string.Empty,
                id != ReparseType,
                value => (value as Cell)?.Key,
                folders,
                TimeSpan.FromSeconds(20),
                value => (value as Cell)?.Explanation ?? string.Empty,
                _ => true,
                true,
                true,
                null,
                value => (value as Cell)?.Quiet ?? false,
                true);
    }

    /// <summary>
    /// A NotApplicable tag becomes an Available, quiet "none" cell with an empty-string key,
    /// instead of the Inapplicable state Value would produce. Other tags use the description label
    /// as text. They get a sort key only when the description exists and its kind is neither
    /// Unavailable nor Unknown.
    /// </summary>
    private static MetadataValue ReparseValue(FileDetailsSnapshot snapshot) =>
        snapshot.ReparseTag.State == FactState.NotApplicable
            ? new MetadataValue(
                MetadataState.Available,
                new Cell(
                    "none",
                    Lines(
                        "No reparse point observed: Windows reports no reparse tag here, so no link redirects this item.",
                        "WOF compression (compact.exe /EXE, CompactOS) hides its tag, so a file it compresses shows "
                        + "none too; File-system details → Read full record shows that backing.",
                        Source(snapshot, snapshot.ReparseTag)),
                    string.Empty,
                    Quiet: true),
                null,
                MetadataObservation.Current)
            : Value(
                snapshot,
                snapshot.ReparseTag,
                tag => ReparsePresentation.Describe(tag).Label,
                tag =>
                {
                    var description = ReparsePresentation.Describe(tag);
                    return description is not null and
                            { Kind: not ReparseKind.Unavailable and not ReparseKind.Unknown }
                        ? description.Label
                        : null;
                },
                null,
                ReparsePresentation.Explain);

    /// <summary>
    /// Line endings in the source are flattened so this stays one line of the newline-joined
    /// explanation. The time is shown in local time with a culture-independent format.
    /// </summary>
    private static string Source<T>(FileDetailsSnapshot snapshot, ObservedFact<T> fact) =>
        $"Scope: {fact.Scope} · Source: {fact.Source.ReplaceLineEndings(" ")} · Observed "
        + snapshot.ObservedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank or whitespace parts are dropped, so a missing explanation or detail leaves no empty
    /// line.
    /// </summary>
    private static string Lines(params string[] lines) =>
        string.Join(
            NewLine,
            lines.Where(line => !string.IsNullOrWhiteSpace(line)));

    private static MetadataValue Read(
        IFileRecords records,
        string path,
        CancellationToken ct,
        Func<FileDetailsSnapshot, MetadataValue> select)
    {
        // The check runs before any read, so an unsupported reader never touches the path.
        if (!records.IsSupported)
        {
            return new MetadataValue(
                MetadataState.Unsupported,
                null,
                "A qualified filesystem metadata reader is unavailable.",
                MetadataObservation.Current);
        }

        try
        {
            // Each column calls this separately, so every column triggers its own ReadSummary for
            // the same path.
            return select(records.ReadSummary(path, ct));
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only not-found exceptions are turned into a value; any other exception leaves this
            // method.
            return new MetadataValue(
                MetadataState.Absent,
                null,
                "The original filesystem item is no longer available.",
                MetadataObservation.Gone);
        }
    }

    /// <summary>
    /// A known fact becomes an Available cell with its text, sort key and explanation (the given
    /// explanation, the per-value detail and where the fact came from). A fact that does not apply
    /// is Inapplicable; one the platform cannot tell is Unsupported; one not read is NotRequested.
    /// </summary>
    private static MetadataValue Value<T>(
        FileDetailsSnapshot snapshot,
        ObservedFact<T> fact,
        Func<T, string> text,
        Func<T, IComparable?> key,
        string? explanation,
        Func<T, string>? detail)
    {
        // A Known fact whose value is not a T, such as null, falls through to the switch and ends
        // up NotRequested.
        if (fact.State == FactState.Known && fact.Value is T value)
        {
            // key may yield null, as for a negative allocation, and the null is stored in the cell
            // as is.
            return new MetadataValue(
                MetadataState.Available,
                new Cell(text(value), Lines(explanation ?? "", detail?.Invoke(value) ?? "", Source(snapshot, fact)), key(value)!),
                null,
                MetadataObservation.Current);
        }
        // Any state other than NotApplicable or Unsupported, including Known without a usable
        // value, maps to NotRequested.
        var state = fact.State switch
        {
            FactState.NotApplicable => MetadataState.Inapplicable,
            FactState.Unsupported => MetadataState.Unsupported,
            _ => MetadataState.NotRequested,
        };
        return new MetadataValue(state, null, Lines(fact.Reason ?? "", Source(snapshot, fact)), MetadataObservation.Current);
    }

    public sealed record Cell(
        string Text,
        string Explanation,
        IComparable Key,
        bool Partial = false,
        bool Quiet = false);
}

/*
 * Holds one item's file-system observations as ObservedFact values and renders them into an
 * inspection report of labeled sections. Every fact property starts as a NotInspected placeholder
 * built by Unknown with a fixed scope. A snapshot created with only path, time and revision
 * therefore still yields every report row, and callers replace individual facts through init.
 * ToReport adds its sections in a fixed order, and the Target and Provider management sections
 * appear only when their conditions hold.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Records;

/// <summary>Focused bounded-metadata LanteZo details snapshot.</summary>
public sealed record FileDetailsSnapshot(
    string Path,
    DateTimeOffset ObservedAt,
    Guid Revision)
{
    public FileObjectKind Kind { get; init; }
    /// <summary>
    /// Each default records the scope the fact would describe, such as entry, volume or main data.
    /// That scope travels with the placeholder; Allocated, for example, prints its Scope in the
    /// Storage row even when the value is unavailable.
    /// </summary>
    public ObservedFact<DetailsIdentity> Identity { get; init; } = Unknown<DetailsIdentity>(FactScope.Entry);
    public ObservedFact<string> FileSystem { get; init; } = Unknown<string>(FactScope.Volume);
    public ObservedFact<long> LogicalSize { get; init; } = Unknown<long>(FactScope.MainData);
    public ObservedFact<long> Allocated { get; init; } = Unknown<long>(FactScope.Entry);
    public ObservedFact<uint> LinkCount { get; init; } = Unknown<uint>(FactScope.Entry);
    public ObservedFact<ulong> NativeAttributes { get; init; } = Unknown<ulong>(FactScope.Entry);
    public ObservedFact<uint> ReparseTag { get; init; } = Unknown<uint>(FactScope.Entry);
    public ObservedFact<global::LanteZo.Core.FileSystem.StoredLinkTarget> Target { get; init; } =
        Unknown<global::LanteZo.Core.FileSystem.StoredLinkTarget>(FactScope.Entry);
    public ObservedFact<bool> Compression { get; init; } = Unknown<bool>(FactScope.MainData);
    public ObservedFact<bool> FileEncryption { get; init; } = Unknown<bool>(FactScope.Entry);
    public ObservedFact<bool> Sparse { get; init; } = Unknown<bool>(FactScope.MainData);
    /// <summary>
    /// These labels prefix the compression and encryption rows in the Storage section. ToReport
    /// appends " creation default" to a label when the matching fact's scope is DirectoryPolicy.
    /// </summary>
    public string CompressionLabel { get; init; } = "Recorded compression flag";
    public string EncryptionLabel { get; init; } = "Recorded file encryption flag";
    public ObservedFact<string> Restrictions { get; init; } = Unknown<string>(FactScope.Entry);
    public ObservedFact<global::LanteZo.Core.FileSystem.CloudObservation> Cloud { get; init; } =
        Unknown<global::LanteZo.Core.FileSystem.CloudObservation>(FactScope.Entry);
    public ObservedFact<uint> UnixMode { get; init; } = Unknown<uint>(FactScope.Entry);
    public ObservedFact<uint> Owner { get; init; } = Unknown<uint>(FactScope.Entry);
    public ObservedFact<uint> Group { get; init; } = Unknown<uint>(FactScope.Entry);
    /// <summary>
    /// SourceRoot has no default and stays null unless a caller sets it; ToReport adds the Source
    /// root row only when it is non-null.
    /// </summary>
    public ObservedFact<string>? SourceRoot { get; init; }
    /// <summary>
    /// Notes are appended, in order, after the two fixed explanatory lines of the Location section.
    /// </summary>
    public ImmutableArray<string> Notes { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>Creates a value that was not observed.</summary>
    public static ObservedFact<T> Unknown<T>(
        FactScope scope,
        string reason = "No qualified observation was requested.") =>
        ObservedFact<T>.Unavailable(FactState.NotInspected, scope, "LanteZo", reason);

    /// <summary>Renders the established report contract.</summary>
    public Inspect.InspectionReport ToReport() =>
        ToReport(targetCheck: null);

    /// <summary>Renders the report using an explicit one-time target check when supplied.</summary>
    public Inspect.InspectionReport ToReport(
        FileDetailsTargetCheck? targetCheck)
    {
        // Kind label precedence: a known reparse tag is labeled by ReparsePresentation. An unknown
        // tag whose source is "FileAttributeTagInfo" gets a fixed reparse-point text. Otherwise
        // the enum name of Kind is used.
        var kind = ReparseTag.State == FactState.Known
            ? global::LanteZo.Core.FileSystem.ReparsePresentation.Describe(ReparseTag.Value).Label
            : ReparseTag.Source == "FileAttributeTagInfo"
                ? "Reparse point · type unavailable"
                : Kind.ToString();
        var item = new List<(string, string)>
        {
            ("Path", Path),
            ("Kind", kind),
            ("Observed", ObservedAt.ToString("O")),
            ("Scope", "Focused item only; marked items are not included."),
            ("File system", FileSystem.Describe())
        };
        // The property pattern both tests for null and binds the fact, so Describe runs only on a
        // present SourceRoot.
        if (SourceRoot is { } sourceRoot)
            item.Add(("Source root", sourceRoot.Describe(RecordText.Visible)));
        var sections = new List<Inspect.InspectionSection>
        {
            new("Item", item)
        };

        // The full Target section is built only when a target value was actually recorded.
        if (Target.State == FactState.Known &&
            Target.Value is { } linkTarget)
        {
            // TryResolve receives this snapshot and whether the process runs on Windows; on
            // failure the row reads "Unavailable", and its second out value is discarded.
            var calculatedPath = FileDetailsTargets.TryResolve(
                this,
                OperatingSystem.IsWindows(),
                out var resolved,
                out _)
                ? resolved
                : "Unavailable";
            // When a target check is supplied, its ResolvedPath replaces the calculated path
            // through the null-coalescing operator, and its Kind supplies the target status.
            // Without a check the status reads "Not checked".
            var targetLines = new List<(string, string)>
            {
                ("Stored path", linkTarget.SubstituteName),
                ("Print name", linkTarget.PrintName),
                ("Relative", linkTarget.Relative ? "Yes" : "No"),
                ("Calculated path", targetCheck?.ResolvedPath ?? calculatedPath),
                ("Observation", Target.Source),
                ("Target status", targetCheck?.Kind.Describe() ?? "Not checked")
            };
            // The check time is listed only when a check was supplied, so reports without one have
            // one row fewer.
            if (targetCheck is not null)
                targetLines.Add(("Target checked", targetCheck.CheckedAt.ToString("O")));
            sections.Add(new("Target", targetLines)
            {
                Lines = new[] { "The link object was inspected. Target contents were not read." }
            });
        }
        else if (Kind == FileObjectKind.SymbolicLink ||
            (ReparseTag.State == FactState.Known &&
                ReparseTag.Value == 0xA0000003u))
        {
            sections.Add(new("Target", new[]
            {
                ("Stored path", Target.Describe(static t => t.SubstituteName)),
                ("Calculated path", "Unavailable"),
                ("Observation", Target.Source),
                ("Target status", "Not checked")
            }));
        }

        // Allocated appends the fact's scope and source to the formatted byte count, while the
        // boolean facts are rendered through the local OnOff function.
        sections.Add(new("Storage", new[]
            {
                ("Logical size", LogicalSize.Describe(RecordText.Bytes)),
                ("Allocated",
                    Allocated.Describe(RecordText.Bytes) +
                    $" · {Allocated.Scope} · {Allocated.Source}"),
                (CompressionLabel + (Compression.Scope == FactScope.DirectoryPolicy
                    ? " creation default"
                    : ""),
                    Compression.Describe(OnOff)),
                (EncryptionLabel + (FileEncryption.Scope == FactScope.DirectoryPolicy
                    ? " creation default"
                    : ""),
                    FileEncryption.Describe(OnOff)),
                ("Sparse indication", Sparse.Describe(OnOff))
            })
        {
            // The closing note depends on Kind: directories get the directory-object caution, and
            // every other kind gets the deletion-estimate caution.
            Lines = Kind == FileObjectKind.Directory
                ? new[] { "Allocation belongs to this directory object, not its contents." }
                : new[] { "Allocated space is not a deletion-saving estimate or proof of exclusive ownership." }
        });
        sections.Add(new("Sharing", new[]
        {
            (Kind == FileObjectKind.File
                    ? "Names for this file"
                    : "Native link count",
                LinkCount.Describe()),
            ("Extent sharing", "Not inspected")
        }));

        // A known mode selects the broader access caution and allows the bit checks below. For
        // example, a directory with mode 1777 (octal) has the other-write and sticky bits set, so
        // both lines are added.
        var hasMode = UnixMode.State == FactState.Known;
        var access = new List<string>
        {
            hasMode
                ? "ACLs, directory search rights, mount options, identity and policy also affect effective access."
                : "Recorded attributes are not an effective-access decision."
        };
        if (hasMode && Kind is FileObjectKind.File or FileObjectKind.Directory)
        {
            var mode = (UnixFileMode)UnixMode.Value;
            if ((mode & UnixFileMode.OtherWrite) != 0)
                access.Add("Other-user write bit is set.");
            if (Kind == FileObjectKind.Directory && (mode & UnixFileMode.StickyBit) != 0)
                access.Add(
                    "The sticky bit additionally restricts deletion and rename to the entry owner, " +
                    "directory owner or an appropriately privileged process, subject to other " +
                    "access checks.");
            // A file with mode 4755 (octal) has set-user-ID but not set-group-ID. It gets the
            // set-user-ID line plus the suppression caution, which is added once whenever either
            // bit is set.
            if (Kind == FileObjectKind.File &&
                (mode & (UnixFileMode.SetGroup | UnixFileMode.SetUser)) != 0)
            {
                if ((mode & UnixFileMode.SetUser) != 0)
                    access.Add("Recorded set-user-ID execution attribute.");
                if ((mode & UnixFileMode.SetGroup) != 0)
                    access.Add("Recorded set-group-ID execution attribute.");
                access.Add(
                    "Mount options such as nosuid, process settings such as no_new_privs, " +
                    "and other execution rules can suppress privilege changes.");
            }
        }
        sections.Add(new("Access", new[]
            {
                ("Recorded mode", UnixMode.Describe(v => global::LanteZo.Core.FileSystem.UnixPermissions.Octal((UnixFileMode)v))),
                ("Owner ID", Owner.Describe()),
                ("Group ID", Group.Describe()),
                ("Recorded restrictions", Restrictions.Describe())
            })
        { Lines = access });
        sections.Add(new("Extra data", new[]
        {
            ("Streams, EAs, xattrs and forks", "Not inspected")
        }));
        // Provider management appears only for a known cloud observation; provider identity is
        // always reported as not inspected.
        if (Cloud.State == FactState.Known &&
            Cloud.Value is { } provider)
        {
            sections.Add(new("Provider management", new[]
            {
                ("Pin policy", provider.PinPolicy),
                ("Local content", provider.LocalContent),
                ("Synchronization", provider.Synchronization),
                ("Provider identity", "Not inspected")
            }));
        }

        // Identity evidence joins the device and object parts with " / " when identity is known.
        sections.Add(new("Location", new[]
            {
                ("Volume/dataset encryption", "Not inspected"),
                ("Identity evidence",
                    Identity.Describe(v => v.Device + " / " + v.Object))
            })
        {
            // The collection expression spreads Notes after the two fixed lines, so an empty Notes
            // leaves exactly those two.
            Lines =
            [
                "LanteZo requests metadata, not content. Providers may still perform network or OS activity.",
                "Only the final component is inspected without following links; parent resolution can traverse mounts or providers.",
                .. Notes
            ]
        });
        return new("File-system details", sections.ToImmutableArray());

        // The local function maps recorded booleans to "On" or "Off" for the Storage rows.
        static string OnOff(bool value) => value ? "On" : "Off";
    }
}

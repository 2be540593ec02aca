namespace LanteZo.Core.Archives;


/// <summary>
/// Describes one file or directory addition accepted by an explicit transformer.
/// Directory metadata is opaque output-write state and is never persisted.
/// </summary>
public sealed record ArchiveTransformAddition
{
    readonly string name;
    readonly ArchiveMemberType type;
    readonly int? inputId;
    readonly ArchiveTransformDirectoryMetadata? directoryMetadata;
    readonly ArchiveCapturedDirectory? capturedDirectory;

    /// <summary>
    /// Creates a file addition or an explicitly configured empty directory.
    /// File bytes are always referenced by a substituted input identifier.
    /// </summary>
    public ArchiveTransformAddition
    (
        string name,
        ArchiveMemberType type,
        int? inputId = default
    )
    : this
    (
        name,
        type,
        inputId,
        type == ArchiveMemberType.Directory
            ? new ArchiveTransformDirectoryMetadata
            (
                new ArchiveTimestamp(0, 0),
                493
            )
            : null,
        null
    )
    {
    }

    /// <summary>Creates an explicitly configured empty directory.</summary>
    public ArchiveTransformAddition
    (
        string name,
        ArchiveTransformDirectoryMetadata directoryMetadata
    )
    : this
    (
        name,
        ArchiveMemberType.Directory,
        default,
        directoryMetadata,
        null
    )
    {
    }

    /// <summary>
    /// Every public path funnels through this constructor, so no instance can skip validation. A
    /// captured directory is set only via FromCapturedDirectory.
    /// </summary>
    ArchiveTransformAddition
    (
        string name,
        ArchiveMemberType type,
        int? inputId,
        ArchiveTransformDirectoryMetadata? directoryMetadata,
        ArchiveCapturedDirectory? capturedDirectory
    )
    {
        // The name is checked against its declared type before the shape rules below are applied.
        ArchiveWritePolicy.ValidateName(name, type);

        // A File needs a positive input identifier, so null, zero and negatives are rejected. A
        // Directory must carry no input identifier. Directory metadata must be present exactly
        // when the type is Directory.
        if (!Enum.IsDefined(type) ||
            type == ArchiveMemberType.File &&
                (!inputId.HasValue || inputId.Value <= 0) ||
            (type == ArchiveMemberType.Directory && inputId.HasValue) ||
            (type == ArchiveMemberType.Directory) !=
            (directoryMetadata is not null))
            throw ArchiveManifestMember.Invalid();

        this.name = name;
        this.type = type;
        this.inputId = inputId;
        this.directoryMetadata = directoryMetadata;
        this.capturedDirectory = capturedDirectory;
    }

    /// <summary>
    /// The metadata is built from the reviewed snapshot's modified time and mode, so the addition
    /// always agrees with the captured directory it carries.
    /// </summary>
    internal static ArchiveTransformAddition FromCapturedDirectory
    (
        string name,
        ArchiveCapturedDirectory directory
    ) => new
    (
        name,
        ArchiveMemberType.Directory,
        default,
        new ArchiveTransformDirectoryMetadata
        (
            directory.Reviewed.Modified,
            directory.Reviewed.Mode
        ),
        directory
    );

    /// <summary>Gets the safe final object name.</summary>
    public string Name => name;

    /// <summary>Gets the added object type, either file or directory.</summary>
    public ArchiveMemberType Type => type;

    /// <summary>Gets the opaque supplied-input identifier for file bytes.</summary>
    public int? InputId => inputId;

    /// <summary>Gets opaque directory metadata where the target represents it.</summary>
    public ArchiveTransformDirectoryMetadata? DirectoryMetadata =>
        directoryMetadata;

    /// <summary>
    /// This is null for additions built through the public constructors.
    /// </summary>
    internal ArchiveCapturedDirectory? CapturedDirectory => capturedDirectory;
}

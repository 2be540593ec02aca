namespace LanteZo.Core.Compare
{
    /// <summary>
    /// What the engine knows about a folder it will compare or move — the facts
    /// it needs, resolved up front. What a filesystem is, how many name
    /// forms it keeps, what its names fold to, and what sits underneath: none of
    /// these are knowable from a name, so the layer probes for them once.
    /// </summary>
    public sealed record FolderFacts(FolderClass Class)
    {
        /// <summary>What the filesystem calls itself (a volume report's "Name"). Null when not resolved.</summary>
        public string? TypeName { get; init; }

        /// <summary>The volume case-folds names. Null when not resolved.</summary>
        public bool? CaseFold { get; init; }

        /// <summary>The directory is case-sensitive. Null when not resolved.</summary>
        public bool? CaseSensitive { get; init; }

        /// <summary>The directory's device id — used only to decide whether two paths share a device.</summary>
        public string? Device { get; init; }

        /// <summary>A record assigns two file IDs (DOS name and long name) to one file.</summary>
        public bool FileIdsCount { get; init; }

        /// <summary>The folder lies on a network location.</summary>
        public bool Network { get; init; }

        /// <summary>Lowercase and uppercase name to the same bytes.</summary>
        public bool OneCaseRule { get; init; }
    }
}

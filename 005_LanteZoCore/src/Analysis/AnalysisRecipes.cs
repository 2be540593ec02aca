/*
 * Validates an analysis request against the captured roots, then sorts single recorded file nodes
 * into match outcomes for one metadata recipe. The constructor picks the recipe definition and
 * checks the chosen roots. For Old large files it also fixes size and age thresholds and prebuilds
 * a modification-time filter; other recipes reject thresholds. Evaluate is called per node and
 * screens it for scope, kind, policy and measurement state before passing it to a per-recipe
 * check. The path-based checks walk up ancestors through the caller's readPath lookup and probe
 * named children through readChild, and each returned node is re-verified before use.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Analysis;

public sealed class AnalysisRecipes
{
    /// <summary>
    /// The constructor picks the first entry whose Recipe equals the request's recipe, and a recipe
    /// with no entry here makes it throw ArgumentOutOfRangeException.
    /// </summary>
    public static ImmutableArray<AnalysisRecipeDefinition> Definitions { get; } = [
        new(AnalysisMetadataRecipe.LargestFiles, "largest-files", 1, "Largest files", "Rank recorded regular files by the selected byte measure.", "Partial observations may change the ranking. Observed size does not establish recoverable space."),
        new(AnalysisMetadataRecipe.LargestFolders, "largest-folders", 1, "Largest folders", "Rank captured folders by their known subtree totals in the selected measure. This includes entries hidden by the table filter.", "Use the totals for each folder individually because ancestor and descendant rows overlap. Partial observations may change the ranking."),
        new(AnalysisMetadataRecipe.OldLargeFiles, "old-large-files", 1, "Old large files", "Match recorded file size and modification age at the observation time.", "Size and modification time must both be known. Modification time does not establish when a file was last used."),
        new(AnalysisMetadataRecipe.DownloadsInstallers, "downloads-installers", 1, "Downloads and installers", "Look for installer and archive extensions within the one captured location you designate as Downloads.", "The extension is a hint. Other locations are outside this preview."),
        new(AnalysisMetadataRecipe.GeneratedBuildOutput, "generated-build-output", 1, ".NET restore output", "Look for project.assets.json and project.nuget.cache in an obj directory beside a recorded .NET project file.", "A same-named C#, F#, or Visual Basic project file supplies context. Review the exact files and whether they can be rebuilt."),
        new(AnalysisMetadataRecipe.ApplicationCache, "app-cache", 1, "Chrome HTTP cache records", "Look for known cache entry names in Google/Chrome/User Data/Default/Cache/Cache_Data, with recorded Local State and Preferences files.", "The rule covers the Default profile in this recorded layout. The browser may use these files. Synchronized or offline content can have other side effects."),
        new(AnalysisMetadataRecipe.AllocationDifference, "allocation-difference", 1, "Logical and allocated size differences", "Rank files by the absolute difference between their logical size and reported file allocation. Each row identifies its allocation basis.", "Sparse data, compression, sharing, and measurement basis can affect the difference. Shared objects can appear under more than one name."),
        new(AnalysisMetadataRecipe.ManySmallFiles, "many-small-files", 1, "Folders with many small files", "Rank folders with at least 32 directly observed files of 64 KiB or less by their small-file count.", "Allocation shown is the known reported portion for verified single-link files. Folder metadata, shared objects, and unmeasured allocation stay outside that portion."),
        new(AnalysisMetadataRecipe.UnmeasuredLocations, "unmeasured-locations", 1, "Unmeasured and unreadable locations", "Show recorded issues for failed, unsupported, pending, or changed observations in the selected locations.", "Issue records can be sampled. Unknown size remains unknown, and a measurement issue alone gives no reason to remove an entry."),
        new(AnalysisMetadataRecipe.LargeExtraData, "large-extra-data", 1, "Large extra data", "Rank files by separately reported extra-data allocation.", "Allocation can be shared. Streams and forks can be required by an application or record its provenance.")
    ];

    /// <summary>
    /// 1 &lt;&lt; 30 is 1,073,741,824 bytes. It is used only when an Old large files request leaves
    /// MinimumBytes unset.
    /// </summary>
    public const ulong DefaultOldLargeBytes = 1UL << 30;
    public const int DefaultOldLargeDays = 180;
    /// <summary>
    /// Generated appends each extension to the project folder's name and tries them in this order.
    /// </summary>
    private static readonly ImmutableArray<string> ProjectExtensions = [".csproj", ".fsproj", ".vbproj"];
    /// <summary>
    /// Ordinal, so root ids that differ only in case are different roots.
    /// </summary>
    private readonly ImmutableHashSet<string> _rootIds;
    /// <summary>
    /// Assigned only for Old large files, and read only by OldLarge.
    /// </summary>
    private readonly AnalysisFilter _olderThan;

    public AnalysisRecipeDefinition Definition { get; }
    /// <summary>
    /// Both thresholds stay null unless the recipe is Old large files.
    /// </summary>
    public UInt128? MinimumBytes { get; }
    public int? MinimumAgeDays { get; }

    public AnalysisRecipes(
        AnalysisRecipeRequest request,
        ImmutableArray<RootBinding> roots,
        DateTimeOffset observedUtc)
    {
        ArgumentNullException.ThrowIfNull(request);
        Definition = Definitions.FirstOrDefault(definition => definition.Recipe == request.Recipe)
            ?? throw new ArgumentOutOfRangeException(nameof(request));
        // The selection needs 1 to 32 ids, with no duplicates under ordinal comparison, and each
        // id must name an Active root. For example, ["a","a"] has one distinct id against a length
        // of 2, so it throws.
        if (request.RootIds.IsDefaultOrEmpty || request.RootIds.Length > 32 ||
            request.RootIds.Distinct(StringComparer.Ordinal).Count() != request.RootIds.Length ||
            request.RootIds.Any(id => !roots.Any(root => root.Id == id &&
                root.Disposition == AnalysisRootDisposition.Active)))
        {
            throw new ArgumentException("Choose distinct, captured locations with recorded entries.", nameof(request));
        }

        // Downloads needs exactly one root, and that root must be a directory. Its Active state
        // was already checked above.
        if (request.Recipe == AnalysisMetadataRecipe.DownloadsInstallers &&
            (request.RootIds.Length != 1 || !roots.Any(root =>
                root.Id == request.RootIds[0] && root.Kind == AnalysisKind.Directory)))
        {
            throw new ArgumentException("Choose one captured Downloads folder.", nameof(request));
        }

        _rootIds = request.RootIds.ToImmutableHashSet(StringComparer.Ordinal);
        if (request.Recipe == AnalysisMetadataRecipe.OldLargeFiles)
        {
            MinimumBytes = request.MinimumBytes ?? DefaultOldLargeBytes;
            MinimumAgeDays = request.MinimumAgeDays ?? DefaultOldLargeDays;
            // The tick comparison keeps the subtraction below from going before the earliest
            // representable instant.
            if (MinimumAgeDays < 1 || MinimumAgeDays > 36500 ||
                TimeSpan.FromDays(MinimumAgeDays.Value).Ticks > observedUtc.UtcTicks)
            {
                throw new ArgumentOutOfRangeException(nameof(request),
                    "Choose an age within 1–36,500 days and the recorded calendar range.");
            }

            // With the default 180 days, the threshold is the instant exactly 180 days before the
            // observation, in round-trip format. Only files modified strictly before it pass the
            // filter.
            string threshold = observedUtc.ToUniversalTime().AddDays(-MinimumAgeDays.Value)
                .ToString("O", CultureInfo.InvariantCulture);
            // The filter is parsed once here and reused for every node.
            _olderThan = AnalysisFilter.Parse("modified<" + threshold, TimeZoneInfo.Utc,
                caseSensitive: true);
        }
        else if (request.MinimumBytes is not null || request.MinimumAgeDays is not null)
        {
            throw new ArgumentException("Size and age thresholds apply to Old large files.", nameof(request));
        }
    }

    internal bool IncludesRoot(string id) => _rootIds.Contains(id);

    /// <summary>
    /// The order of the checks sets the outcome. A node outside the selected roots is OutsideScope
    /// before anything else. A directory is NoMatch even if excluded, an excluded or cloud file is
    /// Excluded, and a file with incomplete metadata is Unknown.
    /// </summary>
    internal AnalysisRecipeFinding Evaluate(
        AnalysisNode node,
        AnalysisObject? recordedObject,
        AnalysisMeasurement rankingBytes,
        Func<ulong, AnalysisNode?> readPath,
        Func<AnalysisNode, string, AnalysisNode?> readChild)
    {
        if (!IncludesRoot(node.RootId))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.OutsideScope);
        }

        if (node.Kind != AnalysisKind.File)
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.NoMatch);
        }

        // Cloud is nullable. Only an explicit true excludes, and null is treated as not cloud.
        if (!node.IncludedByPolicy || node.MetadataState == MeasurementState.Excluded || node.Cloud == true)
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Excluded);
        }

        if (node.MetadataState != MeasurementState.Complete)
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        // Five recipes are dispatched here. Any other recipe reaching this switch throws
        // InvalidOperationException.
        return Definition.Recipe switch
        {
            AnalysisMetadataRecipe.LargestFiles => rankingBytes.IsKnown
                ? new AnalysisRecipeFinding(AnalysisRecipeMatch.Candidate, "Known recorded size in the selected measure.")
                : new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown),
            AnalysisMetadataRecipe.OldLargeFiles => OldLarge(node, recordedObject),
            AnalysisMetadataRecipe.DownloadsInstallers => Downloads(node),
            AnalysisMetadataRecipe.GeneratedBuildOutput => Generated(node, readPath, readChild),
            AnalysisMetadataRecipe.ApplicationCache => Cache(node, readPath, readChild),
            _ => throw new InvalidOperationException("Invalid metadata recipe.")
        };
    }

    private AnalysisRecipeFinding OldLarge(AnalysisNode node, AnalysisObject? recordedObject)
    {
        // Needs a recorded object with a known logical length that has a value. A missing object
        // or an unknown length gives Unknown, not NoMatch.
        if (recordedObject?.LogicalLength is not { IsKnown: true, Value: { } size })
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        // MinimumBytes is non-null because this branch is reached only for Old large files, where
        // the constructor sets it. A size equal to the threshold passes.
        if (size < MinimumBytes!.Value)
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.NoMatch);
        }

        // The filter text tests only modification time. The remaining item fields get an empty
        // string and a missing Unsupported measurement.
        AnalysisFilterItem item = new(node, recordedObject, "", AnalysisMeasurement.Missing(MeasurementState.Unsupported), null);
        // The filter returns a three-valued truth. Any result other than True or False becomes
        // Unknown.
        return _olderThan.Evaluate(item) switch
        {
            AnalysisTruth.True => new AnalysisRecipeFinding(AnalysisRecipeMatch.Candidate,
                "Recorded file size and modification age meet the thresholds."),
            AnalysisTruth.False => new AnalysisRecipeFinding(AnalysisRecipeMatch.NoMatch),
            _ => new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown)
        };
    }

    private static AnalysisRecipeFinding Downloads(AnalysisNode node)
    {
        // A name that cannot be read as exact text cannot be matched reliably, so it gives
        // Unknown.
        if (!AnalysisRawNames.HasLosslessText(node))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        string extension = AnalysisNames.Extension(node.Name);
        // The extension is lowercased before the list comparison, so "EXE" and "exe" both match.
        // Archives are recognised through the classification family instead.
        bool match = AnalysisClassification.Family(node.Name) == "archive" ||
            extension.ToLowerInvariant() is "exe" or "msi" or "deb" or "rpm" or "pkg" or "msix" or "appx" or "appimage";
        return match
            ? new AnalysisRecipeFinding(AnalysisRecipeMatch.Candidate,
                "Extension matches an archive or installer in the selected Downloads location.")
            : new AnalysisRecipeFinding(AnalysisRecipeMatch.NoMatch);
    }

    /// <summary>
    /// Matches paths of the form Foo/obj/project.assets.json where a file Foo/Foo.csproj (or
    /// .fsproj or .vbproj) is recorded. The project file sits beside obj inside the folder that obj
    /// belongs to.
    /// </summary>
    private static AnalysisRecipeFinding Generated(AnalysisNode node,
        Func<ulong, AnalysisNode?> readPath, Func<AnalysisNode, string, AnalysisNode?> readChild)
    {
        if (!AnalysisRawNames.HasLosslessText(node))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        // The comparison is exact and case-sensitive, and only these two names go on to the path
        // checks.
        if (node.Name is not ("project.assets.json" or "project.nuget.cache"))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.NoMatch);
        }

        AnalysisNode? obj = Parent(node, readPath);
        // The filename already matched, so an unconfirmed layout gives Unknown rather than
        // NoMatch.
        if (!NamedDirectory(obj, "obj"))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        AnalysisNode? project = Parent(obj!, readPath);
        // The name length cap and the ordinary-child check run before the project name is used to
        // build a child name for lookup.
        if (project is null || !AnalysisRawNames.HasLosslessText(project) ||
            project.Name.Length > 240 || !AnalysisNames.IsOrdinaryChild(project.Name))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        // The first extension found wins. A folder holding both Foo.csproj and Foo.fsproj reports
        // the .csproj file.
        foreach (string extension in ProjectExtensions)
        {
            AnalysisNode? marker = Marker(project, project.Name + extension, readChild);
            if (marker is not null)
            {
                // ContextPath is the obj folder and MarkerPath is the project file.
                return new AnalysisRecipeFinding(AnalysisRecipeMatch.Candidate,
                    "Known .NET restore filename in obj with a recorded project file beside the folder.",
                    ContextPath: obj!.Id, MarkerPath: marker.Id);
            }
        }

        return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
    }

    /// <summary>
    /// Expects Google/Chrome/User Data/Default/Cache/Cache_Data/entry, plus Local State in User
    /// Data and Preferences in Default. A wrong immediate parent means NoMatch. A mismatch higher
    /// up or a missing marker means Unknown, because the entry looks like cache data that could not
    /// be confirmed.
    /// </summary>
    private static AnalysisRecipeFinding Cache(AnalysisNode node,
        Func<ulong, AnalysisNode?> readPath, Func<AnalysisNode, string, AnalysisNode?> readChild)
    {
        if (!AnalysisRawNames.HasLosslessText(node))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        if (!IsCacheEntry(node.Name))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.NoMatch);
        }

        AnalysisNode? cacheData = Parent(node, readPath);
        if (!NamedDirectory(cacheData, "Cache_Data"))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.NoMatch);
        }

        AnalysisNode? cache = Parent(cacheData!, readPath);
        if (!NamedDirectory(cache, "Cache"))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        AnalysisNode? defaultProfile = Parent(cache!, readPath);
        if (!NamedDirectory(defaultProfile, "Default"))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        AnalysisNode? userData = Parent(defaultProfile!, readPath);
        if (!NamedDirectory(userData, "User Data"))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        AnalysisNode? chrome = Parent(userData!, readPath);
        // Parent can return null here, and NamedDirectory treats null as no match.
        if (!NamedDirectory(chrome, "Chrome") || !NamedDirectory(Parent(chrome!, readPath), "Google"))
        {
            return new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown);
        }

        AnalysisNode? localState = Marker(userData!, "Local State", readChild);
        AnalysisNode? preferences = Marker(defaultProfile!, "Preferences", readChild);
        // Both marker files must be present for the entry to be a Candidate.
        return localState is null || preferences is null
            ? new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown)
            : new AnalysisRecipeFinding(AnalysisRecipeMatch.Candidate,
                "Known cache entry filename in Chrome's recorded Default profile layout.",
                ContextPath: node.ParentId, MarkerPath: localState.Id, AdditionalMarkerPath: preferences.Id);
    }

    /// <summary>
    /// Accepts "index" or an 18-character name made of 16 lowercase hex digits, an underscore, then
    /// '0' or '1'. For example, "00ff00ff00ff00ff_1" passes, while the same name with uppercase
    /// "FF" fails.
    /// </summary>
    private static bool IsCacheEntry(string name)
    {
        if (name == "index")
        {
            return true;
        }

        if (name.Length != 18 || name[16] != '_' || name[17] is not '0' and not '1')
        {
            return false;
        }

        foreach (char character in name.AsSpan(0, 16))
        {
            if (!char.IsAsciiHexDigitLower(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Holds a node to the same screening Evaluate applies to the node itself: right kind, included
    /// by policy, complete metadata, and not marked cloud.
    /// </summary>
    private static bool Observed(AnalysisNode? node, AnalysisKind kind) =>
        node is not null && node.Kind == kind && node.IncludedByPolicy &&
        node.MetadataState == MeasurementState.Complete && node.Cloud != true;

    /// <summary>
    /// A ParentId of 0 means there is no parent. The looked-up node is kept only if it is an
    /// observed directory whose id matches and whose root is the child's, so ancestor walks never
    /// cross into another root.
    /// </summary>
    private static AnalysisNode? Parent(AnalysisNode node, Func<ulong, AnalysisNode?> readPath)
    {
        if (node.ParentId == 0)
        {
            return null;
        }

        AnalysisNode? parent = readPath(node.ParentId);
        return Observed(parent, AnalysisKind.Directory) && parent!.Id == node.ParentId &&
            parent.RootId == node.RootId ? parent : null;
    }

    /// <summary>
    /// Compares the name ordinally and does not check kind. The nodes passed here come from Parent,
    /// which already required a directory.
    /// </summary>
    private static bool NamedDirectory(AnalysisNode? node, string name) =>
        node is not null && node.Name == name && AnalysisRawNames.HasLosslessText(node);

    /// <summary>
    /// The readChild result is not taken at face value. It must be an observed file, a direct child
    /// of parent in the same root, with the exact requested name stored as lossless text.
    /// </summary>
    private static AnalysisNode? Marker(AnalysisNode parent, string name,
        Func<AnalysisNode, string, AnalysisNode?> readChild)
    {
        AnalysisNode? node = readChild(parent, name);
        return Observed(node, AnalysisKind.File) && node!.ParentId == parent.Id &&
            node.RootId == parent.RootId && node.Name == name &&
            AnalysisRawNames.HasLosslessText(node) ? node : null;
    }
}

/*
 * Maps observed names to a fixed set of analysis families through an extension table, and
 * validates folder exclusions against the selected roots. Valid exclusions become sorted policy
 * strings and encoded per-root paths, and any directory entry whose exact name matches one of
 * those paths is replaced with an excluded placeholder. Construct the exclusions once with the
 * sources, then call EncodePaths for each root binding and pass its result to Apply for each entry
 * of that root. It also builds byte-ordered keys and synthetic bucket items for captured geometry.
 */
namespace LanteZo.Core.Analysis;

using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

/// <summary>
/// Derives a bounded analytical family from an observed name. File systems do not
/// define these families, so the mapping stays a small deterministic consumer layer.
/// </summary>
public static class AnalysisClassification
{
  public static readonly ImmutableArray<string> Families =
    ImmutableArray.Create("text", "code", "image", "audio", "video", "archive",
      "executable", "document", "other", "unknown");

  /// <summary>
  /// Built once when the type initializes, with case-insensitive keys, so "PNG" and "png" both map
  /// to image.
  /// </summary>
  private static readonly Dictionary<string, string> Extensions = Build();

  /// <summary>
  /// Whatever AnalysisNames.Extension returns is looked up in the table, and any value not listed
  /// yields "other", so this method never returns "unknown".
  /// </summary>
  public static string Family(string name)
    => Extensions.GetValueOrDefault(AnalysisNames.Extension(name), "other");

  private static Dictionary<string, string> Build()
  {
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    void Add(string family, string extensions)
    {
      // Lists are split on single spaces, and Dictionary.Add throws on a duplicate key, so an
      // extension listed under two families would fail type initialization.
      foreach (var extension in extensions.Split(' '))
        result.Add(extension, family);
    }

    Add("text", "txt md log csv tsv rst");
    Add("code", "cs fs vb cpp c h hpp py js ts tsx jsx java go rs rb sh ps1 json xml yaml yml toml css html sql");
    Add("image", "png jpg jpeg gif webp bmp tiff tif heic avif svg ico");
    Add("audio", "mp3 wav flac ogg m4a aac opus");
    Add("video", "mp4 mkv mov avi webm m4v");
    Add("archive", "zip 7z rar tar gz bz2 xz zst iso dmg cab");
    Add("executable", "exe dll msi msix appx deb rpm pkg appimage");
    Add("document", "pdf doc docx xls xlsx ppt pptx odt ods odp rtf epub");

    return result;
  }
}

/// <summary>A chosen container path, relative to its exact selected root.</summary>
public sealed record AnalysisFolderExclusion(int RootIndex, string RelativePath);

/// <summary>
/// Validates the neutral source records that the product layer passes down. The
/// product keeps the friendly folder UI; the library keeps the stable policy wire
/// and lets each backend derive root identity instead of trusting the caller.
/// </summary>
internal sealed class AnalysisFolderExclusions
{
  public const int Maximum = 32;
  public const int PathCharacters = 1024;
  public const string IssueCode = "folder-excluded-by-scan-policy";
  public ImmutableArray<string> PolicyRules { get; }

  private const string RulePrefix = "folder-path-v1:";
  private readonly ImmutableArray<AnalysisFolderExclusion> _rules;

  internal AnalysisFolderExclusions(IReadOnlyList<IAnalysisBackend> sources,
    ImmutableArray<AnalysisFolderExclusion> rules)
  {
    // A default or empty array skips all validation against the sources and yields no policy
    // rules.
    if (rules.IsDefaultOrEmpty) {
      _rules = ImmutableArray<AnalysisFolderExclusion>.Empty;
      PolicyRules = ImmutableArray<string>.Empty;
      return;
    }

    // The limit is checked before duplicates are removed, so 33 entries are rejected even if some
    // of them repeat.
    if (rules.Length > Maximum)
      throw new ArgumentException($"Choose at most {Maximum} folder exclusions.");

    // Record value equality collapses identical (RootIndex, RelativePath) pairs; null entries
    // survive this step and are rejected below.
    _rules = ImmutableArray.ToImmutableArray(rules.Distinct());
    var policy = ImmutableArray.CreateBuilder<string>();
    foreach (var rule in _rules) {
      if (rule is null || rule.RootIndex < 0 || rule.RootIndex >= sources.Count)
        throw new ArgumentException("Each folder exclusion needs a selected location.");

      var source = sources[rule.RootIndex];
      var root = source.Root;
      // The name rules decide how each segment's byte length is measured: two bytes per UTF-16
      // char on Windows, the UTF-8 count otherwise.
      bool windows = root.NameRules == AnalysisNameRules.Windows;
      if (root.Scheme != "file" ||
        source.RootEntry.Kind != AnalysisKind.Directory ||
        root.NameRules == AnalysisNameRules.Opaque) {
        throw new ArgumentException("Folder exclusions require a local folder or drive location.");
      }

      var relative = rule.RelativePath;
      // For example, "Projects/Cache" is split into "Projects" and "Cache", and each segment must
      // pass IsObservedChild and contain no control character.
      if (relative is null || relative.Length == 0 ||
        relative.Length > PathCharacters ||
        relative.Split('/').Any(name => !AnalysisNames.IsObservedChild(name, windows,
          windows ? name.Length * 2 : Encoding.UTF8.GetByteCount(name)) ||
          name.Any(char.IsControl))) {
        throw new ArgumentException(
          "Enter an exact folder path relative to its location, such as Projects/Cache. Use / between folders.");
      }

      try {
        // The encoded result is discarded; the call only proves the text round-trips without loss.
        AnalysisRawNames.Encode("utf8", relative);
      } catch (InvalidDataException e) {
        throw new ArgumentException("The folder exclusion needs lossless name text.", e);
      }

      // A nested root has its own listing and byte total. In every selected
      // root where its exact value would overlap the containing tree, require
      // an explicit, bounded prune instead of double-counting.
      foreach (var other in sources) {
        // Every source is checked, and one that does not resolve relative to this root is skipped.
        // Windows separators are then normalized to '/' so they compare with the rule text.
        if (!AnalysisRootPaths.TryRelative(root, other.Root, StringComparison.Ordinal,
            out var observed)) {
          continue;
        }
        if (windows)
          observed = observed.Replace('\\', '/');
        // The appended "/" stops a root at "Projects/CacheOld" from matching the exclusion
        // "Projects/Cache".
        if (observed == relative || observed.StartsWith(
          relative + "/", StringComparison.Ordinal)) {
          throw new ArgumentException(
            "A selected location is inside a folder exclusion. Remove the location or the exclusion before starting.");
        }
      }

      // The rule ID is the unique, stable set key. The neutral host does not
      // verify a product's message beyond this bounded, parseable shape.
      var serialized = RulePrefix + JsonSerializer.Serialize(
        new[] { root.Scheme, root.CanonicalLocator, relative });
      // The serialized form is the prefix plus a JSON array of scheme, canonical locator and
      // relative path, capped at 8192 UTF-8 bytes.
      if (Encoding.UTF8.GetByteCount(serialized) > 8192)
        throw new ArgumentException("The folder exclusion and its location are too long to record.");
      policy.Add(serialized);
    }

    // Rules on different indices that resolve to the same root produce identical strings, so these
    // are de-duplicated. They are then ordinal-sorted so input order does not change the policy.
    PolicyRules = ImmutableArray.ToImmutableArray(
      policy.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
  }

  /// <summary>
  /// Only entries carrying the folder-path prefix are counted; other kinds of exclusion in the
  /// policy are ignored.
  /// </summary>
  internal static int RuleCount(ScanPolicy policy)
    => policy.Exclusions.Count(rule => rule.StartsWith(
      RulePrefix, StringComparison.Ordinal));

  /// <summary>
  /// Duplicate paths are removed first. On Windows each path becomes backslash-separated UTF-16LE;
  /// otherwise it is encoded as unix-bytes, matching the byte form that Apply compares.
  /// </summary>
  internal byte[][] EncodePaths(ImmutableArray<RootBinding> roots, int index)
  {
    bool windows = roots[index].NameRules == AnalysisNameRules.Windows;
    return PathsFor(roots, index).Distinct(StringComparer.Ordinal).Select(path =>
      windows ? AnalysisRawNames.Encode("utf16le", path.Replace('/', '\\'))
        : AnalysisRawNames.Encode("unix-bytes", path)).ToArray();
  }

  internal static AnalysisEntry Apply(AnalysisEntry entry, byte[][] paths)
  {
    // Only directories that are still included and have complete metadata can be excluded; every
    // other entry is returned unchanged.
    if (!entry.IncludedByPolicy || entry.Kind != AnalysisKind.Directory ||
      entry.MetadataState != MeasurementState.Complete) {
      return entry;
    }

    foreach (var path in paths) {
      // The comparison is byte-exact, so a path that differs only in letter case does not match,
      // even on Windows.
      if (entry.RelativeName.AsSpan().SequenceEqual(path)) {
        return AnalysisEntry.Unavailable(entry.RelativeName, entry.RawName,
          entry.NameEncoding, AnalysisKind.Directory, MeasurementState.Excluded,
          IssueCode);
      }
    }
    return entry;
  }

  /// <summary>
  /// Yields the rules aimed directly at this root, plus the rules of roots that this root covers,
  /// re-based under the covered root's path. For example, a covered root at "Users/a" with the rule
  /// "Cache" yields "Users/a/Cache".
  /// </summary>
  internal IEnumerable<string> PathsFor(ImmutableArray<RootBinding> roots, int index)
  {
    var root = roots[index];
    foreach (var rule in _rules) {
      if (rule.RootIndex == index) {
        yield return rule.RelativePath;
        continue;
      }

      var containing = roots[rule.RootIndex];
      var containingRelativePath = containing?.CoveredRelativePath;
      // Rules are skipped unless their own root was marked Covered by exactly this root and has a
      // known relative path.
      if (containing is null || containing.Disposition != AnalysisRootDisposition.Covered ||
        containingRelativePath is null || containing.CoveredByRootId != root.Id) {
        continue;
      }

      if (root.ObservedObjectIdentity is not null &&
        containing.ObservedObjectIdentity == root.ObservedObjectIdentity) {
        // Covering hard links of the exclusion can name the selected root through
        // a different parent link; they are still the selected root's storage.
        yield return rule.RelativePath;
      } else if (containingRelativePath.Length == 0) {
        // An empty covered path with no shared object identity leaves no prefix to place the rule
        // under, so it fails instead of guessing.
        throw new InvalidOperationException(
          "The exclusion could not be placed under its covering root.");
      } else {
        yield return containingRelativePath + "/" + rule.RelativePath;
      }
    }
  }
}

internal static class AnalysisGeometryOrder
{
  internal const ulong BucketToken = 1UL << 63;

  /// <summary>
  /// The key is laid out as an 8-byte big-endian parent, one kind byte, the 16-byte complemented
  /// value in big-endian, and then the UTF-8 name. Byte order therefore groups by parent, puts kind
  /// 0 before kind 1, puts larger values first, and breaks ties by name.
  /// </summary>
  internal static byte[] Key(ulong parent, AnalysisTreeItem item)
  {
    var name = Encoding.UTF8.GetBytes(item.Key);
    if (name.Length > 1024)
      throw new InvalidDataException("Unsupported captured geometry key.");
    // The complement makes the persisted ordered index retain descending capacity.
    var reversed = UInt128.MaxValue - item.Value;
    // Only unknown items with a zero value get kind 1, so they sort after every measured sibling.
    var kind = item.Unknown && item.Value == 0 ? (byte)1 : (byte)0;
    var result = new byte[25 + name.Length];
    BinaryPrimitives.WriteUInt64BigEndian(result, parent);
    result[8] = kind;
    // With values 5 and 3 the complements are MAX-5 and MAX-3, so the item worth 5 gets the
    // smaller key and sorts first.
    BinaryPrimitives.WriteUInt64BigEndian(result.AsSpan(9), (ulong)(reversed >> 64));
    BinaryPrimitives.WriteUInt64BigEndian(result.AsSpan(17), (ulong)reversed);
    name.CopyTo(result, 25);
    return result;
  }

  /// <summary>
  /// Parent 0 stands for the scope itself; any other parent uses its tree key, giving for example
  /// "shared:scope".
  /// </summary>
  internal static string BucketKey(ulong parent, AnalysisHierarchyBucketKind kind)
    => (kind == AnalysisHierarchyBucketKind.Shared ? "shared:" : "directory:") +
      (parent == 0 ? "scope" : AnalysisTree.Key(parent));

  /// <summary>
  /// Builds a special item whose value is the bucket's chart area for the metric. It is flagged
  /// missing when the totals record missing entries, and LogicalUnknown is true only when reference
  /// logical data exists with unknown files.
  /// </summary>
  internal static AnalysisTreeItem Bucket(AnalysisHierarchyBucket bucket,
    AnalysisMetric metric)
  {
    var value = AnalysisGroupedChart.Area(bucket.Totals, metric);
    return new AnalysisTreeItem(BucketKey(bucket.ParentId, bucket.Kind), bucket.ParentId == 0 ? "scope"
      : AnalysisTree.Key(bucket.ParentId), bucket.Kind == AnalysisHierarchyBucketKind.Shared
      ? "Shared hard-linked files" : "Directory allocation", null, AnalysisKind.Special, true, true,
      value, 0, 0, bucket.Totals.Missing.Count != 0, false,
      bucket.Kind == AnalysisHierarchyBucketKind.Shared ? "shared" : "directory-allocation",
      ImmutableArray<string>.Empty, ImmutableArray<ulong>.Empty)
    {
      IdentityUnverified = bucket.Totals.IdentityUnverified,
      ReferenceLogical = bucket.ReferenceLogical,
      LogicalUnknown = bucket.ReferenceLogical?.UnknownFiles > 0
    };
  }
}

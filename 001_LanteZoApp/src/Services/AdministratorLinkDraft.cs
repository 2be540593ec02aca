/*
 * Captures a confirmed link operation as a destination, its targets and volume data for those
 * paths, then serializes it to JSON for an elevated exchange and reads it back there. Read accepts
 * the bytes only when their hash matches the hash passed in, the fields pass shape checks, and the
 * captured volumes still verify against the same paths.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Elevation;

namespace LanteZo.App.Services;

/// <summary>A protected snapshot of one confirmed symbolic-link operation.</summary>
internal sealed record AdministratorLinkDraft(string Destination, bool RelativeTarget,
   AdministratorLinkDraft.Target[] Targets, Dictionary<string, string> Volumes)
{
   internal const int MaxLinks = 10_000;

   internal sealed record Target(string Path, bool IsDirectory);

   public LinkKind Kind { get; init; }

   internal static AdministratorLinkDraft Capture(IReadOnlyList<LinkPreview> rows,
       bool relative, LinkKind kind = LinkKind.Symbolic)
   {
      // With one row the destination is that row's link path; with several it is the folder of the
      // first row's link path, so rows C:\L\a and C:\L\b give C:\L. An empty list throws on
      // rows[0].
      string? selected = rows.Count == 1 ? rows[0].LinkPath : Path.GetDirectoryName(rows[0].LinkPath);
      return Capture(rows.Select(row => row.Item), selected!, relative, kind);
   }

   internal static AdministratorLinkDraft Capture(IEnumerable<ItemRef> items,
      string destination, bool relative, LinkKind kind)
   {
      // Any item without a file-system path aborts the whole capture, so no draft is built from a
      // partly local selection.
      var targets = items.Select(item => new Target(
          item.FileSystemPath ??
          throw new NotSupportedException("Select local files or folders for administrator link review."),
          item.IsContainer)).ToArray();
      // The destination is prepended so its volume is captured with the targets' volumes.
      return new AdministratorLinkDraft(destination, relative, targets,
          AdministratorWindow.CaptureVolumes(targets.Select(target => target.Path).Prepend(destination)))
      { Kind = kind };
   }

   internal ElevationExchange Stage(string root) => ElevationExchange.StageReadOnlyRequest(root,
       JsonSerializer.SerializeToUtf8Bytes(this));

   internal static AdministratorLinkDraft Read(string path, string hash)
   {
      using var exchange = BrokerExchange.Open(path);
      var bytes = exchange.ReadPlan();
      // The hash check runs before deserializing, so altered bytes are never parsed.
      if (!string.Equals(ElevationPlanCodec.Hash(bytes), hash, StringComparison.Ordinal))
         throw new InvalidDataException("The symbolic-link draft changed. Open it again from the ordinary window.");
      // A draft is rejected unless Kind is a defined value, there are 1 to MaxLinks targets and no
      // path is null or empty.
      if (JsonSerializer.Deserialize<AdministratorLinkDraft>(bytes) is not { } draft ||
          !Enum.IsDefined(draft.Kind) || draft.Targets is not { Length: > 0 and <= MaxLinks } ||
          draft.Volumes is null || draft.Targets.Any(target => target is null || string.IsNullOrEmpty(target.Path)) ||
          string.IsNullOrEmpty(draft.Destination))
         throw new InvalidDataException("The symbolic-link draft is incomplete.");
      AdministratorWindow.VerifyVolumes(draft.Targets.Select(target => target.Path).Prepend(draft.Destination), draft.Volumes);
      return draft;
   }
}

/// <summary>One read-only administrator search retry scope.</summary>
internal sealed record AdministratorSearchDraft(LanteZo.Core.Search.SearchCriteria Criteria,
   DateTime CapturedAtUtc, string[] IgnoredFolders,
   LanteZo.Core.Search.SearchRetryFolder[] Folders);

/*
 * Turns a finished file job whose copy, move, rename or folder creation hit access errors into a
 * retry record that can be shown to the user and run with administrator rights. CanReview and
 * HasDeniedWork decide whether a job qualifies, and Capture keeps only the denied roots plus the
 * recorded transfer intent. Validate runs first inside both TryCreateBrokerPlan, which builds
 * broker steps for plain cases or returns null, and ForExecution, which re-checks every path and
 * rebuilds a JobRequest. AdministratorFileRetryReview stages a plan, launches a process through
 * the given delegate and polls the exchange for consent or decline, while Report writes that
 * answer back.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Elevation;

namespace LanteZo.App.Services;

/// <summary>
/// Sources are full drive paths; Destination is null only for a rename; Name is null for
/// multi-source transfers; Transfer holds the serialized intent and, per Validate, is set only for
/// Copy and Move.
/// </summary>
internal sealed record AdministratorFileRetry(
  JobKind Kind,
  string[] Sources,
  string? Destination,
  string? Name,
  JsonObject? Transfer) {
  internal static bool IsSupportedKind(JobKind kind)
    => kind is JobKind.Copy or JobKind.Move or JobKind.CreateFolder or JobKind.Rename;

  internal static bool CanReview(JobRequest request) {
    // A folder name may hold separators, because FolderNameIsValid checks each segment, so "a\b"
    // under the parent is accepted here.
    if (request.Kind is JobKind.CreateFolder) {
      Location? parent = request.Destination;
      return parent is { IsFileSystem: true } &&
             IsDrivePath(parent.Path) &&
             FolderNameIsValid(request.NewName);
    }

    if (request.Kind is JobKind.Rename) {
      // Only a single-item rename with one NewName qualifies; bulk renames that carry NewNames are
      // refused.
      return request.NewNames is null &&
             request.Sources is [var source] &&
             IsDrivePath(source.FileSystemPath) &&
             NameIsValid(request.NewName);
    }

    // Transfers carrying any expectation, comparison or result-metadata constraint are refused,
    // since the retry record keeps none of them.
    if (request.Kind is not (JobKind.Copy or JobKind.Move) ||
        request.Destination is not { IsFileSystem: true } destination ||
        !IsDrivePath(destination.Path) ||
        request.Sources.Count == 0 ||
        request.RequireResultSourceMetadata ||
        request.ExpectedSources is not null ||
        request.ExpectedSourceTrees is not null ||
        request.ExpectedTargets is not null ||
        request.ExpectedTarget is not null ||
        request.ExpectedTargetSha256 is not null ||
        request.OnlyAsCompared ||
        request.ExpectedContents is not null) {
      return false;
    }

    // Each source must sit directly in a file-system folder with no relative folder, and a move
    // must stay on the destination's drive letter.
    return request.Sources.All(source =>
      source.Parent.IsFileSystem &&
      source.RelativeFolder is null &&
      IsDrivePath(source.FileSystemPath) &&
      (request.Kind is not JobKind.Move || SameDrive(source.FileSystemPath, destination.Path)));
  }

  /// <summary>
  /// For transfers the job must also list denied roots, because Capture retries only those items;
  /// renames and folder creation need just an access issue.
  /// </summary>
  internal static bool HasDeniedWork(Job job) => job.State.IsFinished() &&
                                                 job.State != JobState.RolledBack &&
                                                 !job.RetriedAsAdministrator &&
                                                 job.AccessIssueCount > 0 &&
                                                 CanReview(job.Request) &&
                                                 (job.Kind is not (JobKind.Copy or JobKind.Move) ||
                                                  job.AccessDeniedRoots.Count > 0);

  internal static AdministratorFileRetry Capture(Job job) {
    JobRequest original = job.Request;
    // AccessDeniedRoots are indexes into the original sources; roots [2] of three sources retries
    // only the third item.
    IReadOnlyList<ItemRef> sources = original.Kind is JobKind.Copy or JobKind.Move
      ? job.AccessDeniedRoots.Select(index => original.Sources[index]).ToArray()
      : original.Sources;
    // The name is dropped based on the original count, so a three-source copy with one denied root
    // still gets a null name and keeps each file name.
    string? name = original.Kind is JobKind.Copy or JobKind.Move && original.Sources.Count > 1 ? null : original.NewName;
    JsonObject? transfer = null;
    if (original.Kind is JobKind.Copy or JobKind.Move) {
      string reason = null!;
      // The intent is captured from a request narrowed to the retried sources; if it cannot be
      // recorded, the reason becomes a NotSupportedException.
      JsonObject? captured = RecoverableTransferIntent.Capture(
        new JobRequest {
          Kind = original.Kind, Sources = sources, Destination = original.Destination,
          NewName = name, Options = original.Options, Mode = original.Mode }, out reason);
      if (captured is null) {
        throw new NotSupportedException(reason);
      }
      transfer = captured;
    }
    return new AdministratorFileRetry(
      original.Kind, sources.Select(item => item.FileSystemPath).ToArray(),
      original.Destination?.Path, name, transfer);
  }

  internal string[] Paths => Destination is null ? Sources : [.. Sources, Destination];
  private bool IsTransfer => Kind is JobKind.Copy or JobKind.Move;

  internal void Validate() {
    // Drive roots fail because Path.GetDirectoryName returns null for "C:\"; more than 1000
    // sources also fails.
    if (Sources is null || Sources.Length > 1000 ||
        Sources.Any(source => !IsDrivePath(source) || Path.GetDirectoryName(source) is null) ||
        (Destination is not null && !IsDrivePath(Destination))) {
      throw new InvalidDataException(
        "The retry must use real local drive paths.");
    }

    // Each kind has a fixed shape: folder creation has no sources but a destination and name, a
    // rename has one source and no destination, and transfers need a matching transfer intent.
    bool valid = Kind switch {
      JobKind.Copy or JobKind.Move =>
        Sources.Length > 0 &&
        Destination is not null &&
        (Kind is not JobKind.Move || Sources.All(source => SameDrive(source, Destination))) &&
        ReadTransfer() is not null,
      JobKind.Rename => Sources.Length == 1 &&
                        Destination is null &&
                        NameIsValid(Name) &&
                        Transfer is null,
      JobKind.CreateFolder =>
        Sources.Length == 0 &&
        Destination is not null &&
        FolderNameIsValid(Name) &&
        Transfer is null,
      _ => false
    };
    if (!valid) {
      throw new InvalidDataException(
        "The administrator retry is incomplete or outside the supported file operations.");
    }
  }

  /// <summary>
  /// Transfers take the intent's recovery options but restore the original conflict policy on top
  /// of them.
  /// </summary>
  internal TransferOptions Options() {
    if (!IsTransfer) {
      return new TransferOptions();
    }
    RecoverableTransferIntent intent = ReadTransfer() ??
                                       throw new InvalidDataException("The original transfer choices could not be read.");
    TransferOptions options = intent.RecoveryOptions();
    options.Conflicts = intent.OriginalConflicts;
    return options;
  }

  internal ElevationPlan? TryCreateBrokerPlan() {
    Validate();
    TransferOptions options = Options();
    // Only plain transfers may run through the elevated broker; anything with
    // filters, verification, changed metadata choices, a rate limit or other
    // conflict handling returns null and uses the in-process path instead.
    bool needsOrdinaryReview = IsTransfer &&
                               (options.Filter is not null ||
                                options.Verify != VerifyMode.None ||
                                !options.PreserveAttributes ||
                                !options.PreserveTimestamps ||
                                options.RateLimit != 0 ||
                                options.Conflicts is not (ConflictPolicy.Skip or ConflictPolicy.Replace));
    // A destination folder that no longer exists also falls back to the in-process path.
    if (needsOrdinaryReview || (Destination is not null && !Directory.Exists(Destination))) {
      return null;
    }
    // The broker step takes one folder name, so nested names such as "a\b" fall back.
    if (Kind is JobKind.CreateFolder && Name!.IndexOfAny(['\\', '/']) >= 0) {
      return null;
    }

    var steps = new List<ElevatedStep>();
    // The destination is converted to a volume path once and shared by every step.
    string? destination = Destination is null
      ? null
      : ElevationPaths.ToVolumePathWithoutFollowing(Destination);
    foreach (string source in Sources) {
      // For a rename the target stays in the source's own folder; without a Name each item keeps
      // its own file name.
      string name = Name ?? Path.GetFileName(source);
      string target = Path.Combine(Destination ?? Path.GetDirectoryName(source)!, name);
      // Copying C:\A into C:\A\B gives target C:\A\B\A, which is under the source and throws.
      if (IsTransfer && PathUtil.IsSameOrUnder(target, source)) {
        throw new IOException("The destination must be outside the source item.");
      }
      // A move or rename onto an existing item returns null, except a case-only rename where
      // source and target differ only in letter case.
      if ((Kind is JobKind.Move or JobKind.Rename) && (File.Exists(target) || Directory.Exists(target)) &&
          !string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) {
        return null;
      }
      string volumePath = ElevationPaths.ToVolumePathWithoutFollowing(source);
      steps.Add(new(Kind switch {
        JobKind.Copy => ElevatedVerb.CopyItem,
        JobKind.Move => ElevatedVerb.MoveItem,
        _ => ElevatedVerb.RenameItem
      }) {
        Path = volumePath, Destination = destination, Name = name,
        ReplaceExisting = Kind == JobKind.Copy && options.Conflicts == ConflictPolicy.Replace
      });
    }
    // Folder creation has no sources, so it adds this single step after the empty loop.
    if (Kind == JobKind.CreateFolder) {
      steps.Add(new(ElevatedVerb.CreateDirectory) { Destination = destination, Name = Name });
    }
    return ElevationPlanBuilder.CreateFileRetryPlan(Title, steps);
  }

  internal string Title => Kind switch {
    JobKind.Copy => "Retry copy as administrator",
    JobKind.Move => "Retry move as administrator",
    JobKind.Rename => "Retry rename as administrator",
    _ => "Retry folder creation as administrator"
  };

  /// <summary>
  /// Produces one line per source; C:\a\x.txt with Destination C:\b shows "C:\a\x.txt →
  /// C:\b\x.txt".
  /// </summary>
  internal string ReviewText => Kind is JobKind.CreateFolder
    ? Path.Combine(Destination!, Name!)
    : string.Join('\n', Sources.Select(source =>
      source + " → " + Path.Combine(Destination ?? Path.GetDirectoryName(source)!, Name ?? Path.GetFileName(source))));

  /// <summary>
  /// Reached only for transfers, where Transfer is set. The intent must agree with this record on
  /// kind, destination, name and sources and hold no relative-folder roots; any mismatch returns
  /// null, which makes Validate fail and Options throw.
  /// </summary>
  private RecoverableTransferIntent? ReadTransfer() {
    RecoverableTransferIntent? intent = RecoverableTransferIntent.Read(Transfer!, out _);
    if (intent is null || intent.Kind != Kind || intent.Destination.Path != Destination ||
        intent.NewName != Name || !intent.MatchesSources(Sources) ||
        !intent.Roots.All(root => root.RelativeFolder is null)) {
      return null;
    }
    return intent;
  }

  /// <summary>
  /// Revalidates, then checks the destination, each source and each computed target as ordinary
  /// paths, with missing targets allowed.
  /// </summary>
  internal JobRequest ForExecution(IFileSystemOperations fs) {
    Validate();
    TransferOptions options = Options();
    if (Destination is not null) {
      RequireOrdinaryPath(Destination, true);
    }
    if (Kind == JobKind.CreateFolder) {
      RequireOrdinaryPath(Path.Combine(Destination!, Name!), true);
    }
    var refs = new List<ItemRef>();
    var reviews = new Dictionary<ItemRef, SourcePathReview>();
    foreach (string source in Sources) {
      RequireOrdinaryPath(source, false);
      // The review captured here is passed as ExpectedSources for transfers, and it also decides
      // whether the item is a file or a directory.
      SourcePathReview review = SourcePathReview.Capture(source, fs) ??
                                throw new IOException("The source could not be verified: " + source);
      ItemRef item = ItemRef.ForFileSystemPath(
        source, review.Info.IsDirectory ? EntryKind.Directory : EntryKind.File);
      refs.Add(item);
      reviews.Add(item, review);
      RequireOrdinaryPath(Destination is not null ? Path.Combine(Destination, Name ?? item.Name) : Path.Combine(item.Parent.Path, Name!), true);
      // Filtered folder moves are refused even after the paths pass.
      if (Kind is JobKind.Move && review.Info.IsDirectory && options.Filter is not null) {
        throw new NotSupportedException("A filtered folder move requires a new review without administrator retry.");
      }
    }
    return new JobRequest {
      Kind = Kind,
      Sources = refs,
      Destination = Destination is null ? null : Location.FileSystem(Destination),
      NewName = Name,
      Options = options,
      ExpectedSources = IsTransfer ? reviews : null,
      AdministratorFileRetry = true
    };
  }

  private static bool NameIsValid(string? name)
    => name is { Length: > 0 } && PathUtil.ValidateNewName(name) is null;

  private static bool FolderNameIsValid(string? name)
    => name is { Length: > 0 } &&
       name.Split('\\', '/').All(NameIsValid);

  /// <summary>
  /// A drive path must start with a letter, a colon and a backslash and already be in full form, so
  /// "C:\a\..\b" fails because GetFullPath gives "C:\b".
  /// </summary>
  private static bool IsDrivePath(string? path) => path is { Length: >= 3 } &&
                                                   char.IsAsciiLetter(path[0]) &&
                                                   path[1] == ':' &&
                                                   path[2] == '\\' &&
                                                   RecoverableTransferIntent.ValidPath(path) &&
                                                   string.Equals(path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Compares only the drive letter, ignoring case; callers pass paths already checked by
  /// IsDrivePath.
  /// </summary>
  private static bool SameDrive(string a, string b) =>
    char.ToUpperInvariant(a[0]) == char.ToUpperInvariant(b[0]);

  private static void RequireOrdinaryPath(string path, bool allowMissing) {
    ElevationPaths.ToVolumePathWithoutFollowing(path);
    PathUtil.RequireOrdinaryWindowsPath(path, allowMissing);
  }
}

/// <summary>
/// Declined completes true only when the elevated side reports a declined review for this plan.
/// </summary>
internal sealed record AdministratorFileRetryReview(Task<bool> Declined) {
  internal static AdministratorFileRetryReview Start(
    AdministratorTask task,
    string root,
    Func<ProcessStartInfo, CancellationToken, Task> launch,
    CancellationToken stopping) {
    // The linked source lets either the caller's stop or the watcher's own end cancel the launched
    // task.
    var lifetime = CancellationTokenSource.CreateLinkedTokenSource(stopping);
    ElevationExchange? exchange = null;
    try {
      exchange = task.Stage(root);
      ProcessStartInfo start = AdministratorWindow.CreateStartInfo(
        null, null, null, (exchange.VolumePlanPath, exchange.Hash), null);
      return new AdministratorFileRetryReview(
        WaitForDeclineAsync(exchange, launch(start, lifetime.Token), lifetime));
    } catch {
      exchange?.Dispose();
      lifetime.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Writes the consent result only when the plan at the request path hashes to the given nonce; a
  /// mismatch returns silently, and listed errors are logged, not thrown.
  /// </summary>
  internal static void Report((string RequestPath, string Nonce) request, bool approved) {
    try {
      using BrokerExchange exchange = BrokerExchange.Open(request.RequestPath);
      if (!string.Equals(ElevationPlanCodec.Hash(exchange.ReadPlan()), request.Nonce, StringComparison.Ordinal)) {
        return;
      }
      exchange.WriteResult(new() {
        Nonce = request.Nonce,
        Consented = approved,
        Refused = approved ? null : "declined"
      });
    } catch (Exception error) when (error is InvalidDataException || ElevationPlanBuilder.IsExplainable(error)) {
      Core.Diagnostics.AppLog.Warn("Could not return the administrator file review result.", error);
    }
  }

  /// <summary>
  /// Polls every 200 ms and returns true only for a matching declined result; consent, process
  /// exit, cancellation or a logged error all yield false.
  /// </summary>
  private static async Task<bool> WaitForDeclineAsync(
    ElevationExchange exchange,
    Task exited,
    CancellationTokenSource lifetime) {
    using (exchange)
    using (lifetime) {
      try {
        while (!lifetime.IsCancellationRequested) {
          await Task.WhenAny(exited, Task.Delay(200, lifetime.Token)).ConfigureAwait(false);
          if (lifetime.IsCancellationRequested) {
            break;
          }
          // A faulted or cancelled launch is logged and replaced by an endless delay, so polling
          // continues until a result or a stop.
          if (exited.IsFaulted || exited.IsCanceled) {
            Core.Diagnostics.AppLog.Warn("Could not watch the administrator LanteZo process.", exited.Exception);
            exited = Task.Delay(Timeout.Infinite, lifetime.Token);
          }
          // Exit is noted before reading, so a result written just before the process ended is
          // still seen on this pass.
          bool ended = exited.IsCompletedSuccessfully;
          ElevationResult? result = TryReadResult(exchange);
          // Only the initial consent result counts: not finished, not stopped, no steps, and the
          // nonce equal to the staged hash.
          if (result is { Finished: false, Stopped: false, Steps.Count: 0 } &&
              result.Nonce == exchange.Hash) {
            if (!result.Consented && result.Refused == "declined") {
              return true;
            }
            if (result.Consented && result.Refused is null) {
              return false;
            }
          }
          if (ended) {
            return false;
          }
        }
      } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) {
      } catch (Exception error) when (ElevationPlanBuilder.IsExplainable(error)) {
        Core.Diagnostics.AppLog.Warn("Could not monitor the administrator file review.", error);
      } finally {
        // Cancelling on every exit also stops the launch token passed to the process delegate.
        await lifetime.CancelAsync().ConfigureAwait(false);
      }
    }
    return false;
  }

  /// <summary>
  /// Read errors count as no result yet, so the next poll tries again.
  /// </summary>
  private static ElevationResult? TryReadResult(ElevationExchange exchange) {
    try {
      return exchange.ReadResult();
    } catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) {
      return null;
    }
  }
}

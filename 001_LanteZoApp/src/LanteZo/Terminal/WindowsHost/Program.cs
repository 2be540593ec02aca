/*
 * Runs the process either as an isolated archive worker or as the paired Windows terminal. Main
 * checks the first argument against the worker flags, and a match hands all arguments to
 * WindowsArchiveWorkerEntry.Run. An executable named as the worker that gets no such flag exits
 * with 64. Otherwise the terminal receives Windows factories, including WindowsArchiveJobs.Create
 * for the job manager and WindowsEditSessions.Create for the edit session store. The archive
 * backends launch lantezo-archive-worker.exe from beside the current executable.
 */
namespace LanteZo.Terminal.WindowsHost;

internal static class Program
{
  [STAThread]
  private static int Main(string[] args)
  {
    // Worker flags are checked before the file name, so the worker executable still runs its jobs.
    // The name check below refuses it only when no flag is given.
    if (args.Length != 0 && WindowsArchiveWorkerEntry.IsArgument(args[0]))
      return WindowsArchiveWorkerEntry.Run(args);
    // When Environment.ProcessPath is null, Path.GetFileName returns null and the comparison is
    // false, so the terminal starts.
    if (string.Equals(Path.GetFileName(Environment.ProcessPath),
      "lantezo-archive-worker.exe", StringComparison.OrdinalIgnoreCase))
      return 64;
    return TerminalEntry.RunPairedWindows(args, new WindowsTerminalServices(
      LanteZo.Platform.Windows.WindowsLegacyProcessCensus.LegacyLanteZoRunning,
      static () => new LanteZo.Platform.Windows.WindowsFileOperations(),
      static () => new LanteZo.Platform.Windows.WindowsFileSystemProvider
      { UseNativeEnumeration = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.RuntimeInformation.OSArchitecture },
      static path => new LanteZo.Platform.Windows.Analysis.WindowsAnalysisBackend(path),
      WindowsArchiveJobs.Create,
      WindowsEditSessions.Create));
  }
}

internal static class WindowsArchiveJobs
{
  internal static LanteZo.Core.Jobs.JobManager Create(
    LanteZo.Core.FileSystem.IFileSystemOperations files,
    LanteZo.Core.Resources.ProviderRegistry providers, string journals,
    LanteZo.Core.State.AccountMutationCoordinator mutationOwner)
  {
    // On non-Windows this throws before any argument is validated.
    if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
    ArgumentNullException.ThrowIfNull(files);
    ArgumentNullException.ThrowIfNull(providers);
    ArgumentNullException.ThrowIfNull(mutationOwner);
    ArgumentException.ThrowIfNullOrEmpty(journals);
    // Without a process path there is no worker executable, no guard check and no backends. The
    // manager then falls back to ArchiveJobBackends.Empty.
    string? executable = Environment.ProcessPath is null ? null
      : Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!,
        "lantezo-archive-worker.exe");
    // The guard's problem text is computed once and passed into every backend created through the
    // format lambda below.
    string? workerHostProblem = executable is null ? null
      : LanteZo.Platform.Windows.Archives.WindowsConsoleArchiveGuard.Problem(executable);
    LanteZo.Core.Archives.ArchiveJobBackends? backends = executable is null ? null
      : LanteZo.Core.Archives.ArchiveWriteRoutes.Compose(
        LanteZo.Core.Archives.ArchiveWriteRoutes.Qualified,
        LanteZo.Core.Archives.ArchiveHostRouteFacts.RuntimeIdentifier(),
        format => LanteZo.Platform.Windows.Archives.WindowsArchiveJobBackend.Create(
          format, executable, false, workerHostProblem),
        LanteZo.Core.Archives.ArchiveHostRouteFacts.FileSystemOf,
        LanteZo.Platform.Windows.Archives.WindowsArchiveJobBackend.TargetProblem);
    // The Registry job (reg: edits under HKCU) and the device jobs (mtp: folders, deletions,
    // renames and copies onto a device) run through the dispatch the manager consults.
    LanteZo.Platform.Windows.RegistryChangeRunner.Register();
    LanteZo.Platform.Windows.Mtp.MtpJobs.Register();
    return new LanteZo.Core.Jobs.JobManager(files, providers, journals,
      backends ?? LanteZo.Core.Archives.ArchiveJobBackends.Empty,
      new LanteZo.Platform.Windows.WindowsStorageTransforms().CreateEfsJobCandidate(),
      null,
      null,
      (leaf, ct) =>
        LanteZo.Platform.Windows.WindowsAnalysisPrivateDirectory
          .CreatePermissionJournal(journals, leaf, ct),
      mutationOwner,
      null);
  }
}

internal static class WindowsArchiveWorkerEntry
{
  private const string Assess = "--archive-worker";
  private const string Verify = "--archive-verify-worker";
  private const string Transform = "--archive-transform-worker";
  private const string AssessV2 = "--archive-worker-v2";
  private const string VerifyV2 = "--archive-verify-worker-v2";
  private const string TransformV2 = "--archive-transform-worker-v2";

  internal static bool IsArgument(string argument) => argument is Assess
    or Verify or Transform or AssessV2 or VerifyV2 or TransformV2;

  internal static int Run(string[] args)
  {
    // A valid call has exactly five arguments: the flag, a non-empty nonce GUID in "D" form, the
    // manager PID as 16 hex digits, and two cancellation parts. The round-trip through "X16"
    // rejects lowercase hex. For example, "00000000000004d2" parses to 1234 but formats back as
    // "00000000000004D2", so it returns 64.
    if (args.Length != 5 || !IsArgument(args[0])
      || !Guid.TryParseExact(args[1], "D", out Guid nonce) || nonce == Guid.Empty
      || args[2].Length != 16
      || !ulong.TryParse(args[2], System.Globalization.NumberStyles.AllowHexSpecifier,
        System.Globalization.CultureInfo.InvariantCulture, out ulong managerPid)
      || args[2] != managerPid.ToString("X16", System.Globalization.CultureInfo.InvariantCulture)) return 64;
    long cancellation;
    // Malformed cancellation parts count as a usage error (64), like the other argument checks.
    try { cancellation = LanteZo.Core.Archives.ArchiveWorkerCancellation.Parse(args[3], args[4]); }
    catch (ArgumentException) { return 64; }
    // Exit 65 marks environment failures: not Windows, a failed container check, or an unavailable
    // cancellation channel.
    if (!OperatingSystem.IsWindows()) return 65;
    // The parsed manager PID goes into the container check, and on failure the returned text is
    // written to stderr.
    if (!LanteZo.Platform.Windows.Shell.ArchiveAppContainer
      .TryVerifyCurrentProcess(out string? containerProof, (long)managerPid))
    {
      Console.Error.WriteLine(containerProof);
      return 65;
    }
    // Flags ending in V2 select version 2 and the others select version 1. Assess reaches the
    // default arm, because IsArgument has already limited args[0] to the six flags.
    try { return LanteZo.Core.Archives.ArchiveWorkerCancellation.Run(cancellation,
      (input, output, ct) => args[0] switch
      {
        Transform => LanteZo.Archives.Writing.ArchiveTransformWorker
          .RunAfterIsolation(input, output, nonce, ct, 1),
        TransformV2 => LanteZo.Archives.Writing.ArchiveTransformWorker
          .RunAfterIsolation(input, output, nonce, ct, 2),
        Verify => LanteZo.Archives.Writing.ArchiveAssessmentWorker
          .RunVerificationAfterIsolation(input, output, nonce, ct, 1),
        VerifyV2 => LanteZo.Archives.Writing.ArchiveAssessmentWorker
          .RunVerificationAfterIsolation(input, output, nonce, ct, 2),
        AssessV2 => LanteZo.Archives.Writing.ArchiveAssessmentWorker
          .RunAfterIsolation(input, output, nonce, ct, 2),
        _ => LanteZo.Archives.Writing.ArchiveAssessmentWorker
          .RunAfterIsolation(input, output, nonce, ct, 1)
      }); }
    catch (Exception exception) when (exception is IOException or ArgumentException
      or UnauthorizedAccessException)
    {
      // Only IOException, ArgumentException and UnauthorizedAccessException are turned into this
      // message and exit 65. Any other exception propagates.
      Console.Error.WriteLine("The archive worker cancellation channel is unavailable.");
      return 65;
    }
  }
}

internal static class WindowsEditSessions
{
  internal static LanteZo.Core.Edit.EditSessionStore Create(
    string legacyRoot, string nativeRoot,
    LanteZo.Core.FileSystem.IFileSystemOperations files)
  {
    if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
    // The edit store is composed like the archive routes, from the qualified routes, the runtime
    // identifier and the file-system lookup. Roots are opened through Windows directory leases
    // that receive the requirePrivate flag as given.
    return LanteZo.Core.Edit.NativeEditStorage.Compose(
      LanteZo.Core.Edit.NativeEditStorage.Qualified,
      LanteZo.Core.Archives.ArchiveHostRouteFacts.RuntimeIdentifier(),
      legacyRoot, nativeRoot, files,
      LanteZo.Core.Archives.ArchiveHostRouteFacts.FileSystemOf,
      (path, requirePrivate, ct) =>
        LanteZo.Platform.Windows.Archives.WindowsEditDirectoryLease
          .OpenRoot(path, requirePrivate, ct),
      LanteZo.Platform.Windows.Archives.WindowsEditSaveCopyDestination.Open);
  }
}

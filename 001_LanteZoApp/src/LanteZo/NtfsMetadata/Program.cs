using System.Text.Json;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Analysis;
using LanteZo.Platform.Windows.Elevation;

namespace LanteZo.NtfsMetadata;

/// <summary>
/// The installed elevated helper (lantezo-ntfs-metadata.exe) that ElevationBroker.Launch starts as
/// administrator: <c>--elevation-plan "plan path" plan-hash</c>. It serves the plan's one NTFS
/// metadata step to the requesting LanteZo over the metadata pipe and writes the result beside the
/// plan. Exit codes: 0 served, 1 refused (the client counts it as declined), 64 malformed
/// arguments, 65 not Windows, 70 the session failed.
/// </summary>
internal static class Program
{
  private const string Verb = "--elevation-plan";

  private static int Main(string[] args)
  {
    if (args.Length != 3 || args[0] != Verb || !NtfsMetadataProtocol.ValidNonce(args[2])) return 64;
    if (!OperatingSystem.IsWindows()) return 65;
    BrokerExchange exchange;
    // A path that is no sealed plan has no folder to answer in.
    try { exchange = BrokerExchange.Open(args[1]); }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { return 1; }
    using var _ = exchange;
    var bytes = exchange.ReadPlan();
    // The hash on the command line is the one the requester staged; the plan is read only after
    // its bytes match it.
    if (ElevationPlanCodec.Hash(bytes) != args[2]) return Refuse(exchange, args[2], "The plan does not match its approval.");
    ElevationPlan? plan;
    try { plan = JsonSerializer.Deserialize<ElevationPlan>(bytes); }
    catch (JsonException) { plan = null; }
    if (plan is not { Steps: [{ Verb: ElevatedVerb.NtfsMetadata, NtfsMetadata: { } scope }] }
      || !NtfsMetadataProtocol.ValidNonce(plan.Nonce) || scope.ProtocolVersion != 1)
      return Refuse(exchange, args[2], "The plan is not one NTFS metadata request.");
    NtfsMetadataPeer requester;
    try { requester = NtfsMetadataPeer.Hold(plan.RequesterProcessId); }
    catch (IOException) { return Refuse(exchange, args[2], "The requesting LanteZo has exited."); }
    using (requester)
    {
      if (Requester(requester, plan, scope) is { } refusal) return Refuse(exchange, args[2], refusal);
      var volume = new NtfsMetadataVolume(scope.Volume, scope.VolumeSerial, scope.RootFileId);
      try
      {
        var step = NtfsMetadataHost.RunAsync(volume, plan.Nonce, requester, () => exchange.StopRequested)
          .GetAwaiter().GetResult();
        exchange.WriteResult(new ElevationResult
        {
          Nonce = args[2], Consented = true, Finished = step.Outcome == ElevatedOutcome.Complete,
          Stopped = exchange.StopRequested, Steps = [step],
        });
        return 0;
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException or TimeoutException
        or InvalidDataException or NotSupportedException or OperationCanceledException)
      {
        exchange.WriteResult(new ElevationResult
        {
          Nonce = args[2], Consented = true, Stopped = exchange.StopRequested,
          Steps = [new ElevatedStepResult(0, ElevatedOutcome.Unavailable, error.Message, 0, 0)],
        });
        return 70;
      }
    }
  }

  /// <summary>
  /// Why the held process is not the requester the plan names: its creation time, session, logon
  /// and user SIDs, and the LanteZo.exe image beside this helper with the hash the scope carries.
  /// </summary>
  private static string? Requester(NtfsMetadataPeer requester, ElevationPlan plan, ElevatedNtfsMetadataScope scope)
  {
    if (requester.Creation != scope.RequesterCreatedFileTime || requester.Session != scope.RequesterSession
      || requester.LogonSid.Value != scope.RequesterLogonSid || requester.UserSid.Value != plan.UserSid)
      return "The requesting process is not the one the plan names.";
    var image = Path.Combine(AppContext.BaseDirectory, "LanteZo.exe");
    try
    {
      requester.RequireIdentity(image, scope.RequesterSession);
      using var held = ElevationBroker.OpenNtfsMetadataImage(image);
      return ElevationBroker.ImageId(held) == scope.RequesterImageId ? null
        : "The requesting LanteZo image changed.";
    }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return error.Message; }
  }

  private static int Refuse(BrokerExchange exchange, string hash, string reason)
  {
    exchange.WriteResult(new ElevationResult { Nonce = hash, Refused = reason });
    return 1;
  }
}

/*
 * Runs the staged plan exchange end to end. ElevationExchange.Create writes the plan under a
 * temporary root, and BrokerExchange.Open reopens it from the helper side. The two sides then
 * share the stop mark and the result file. The order matters: create, open, read the plan, request
 * a stop, write the result, close the broker, and only then read the result on the client side.
 * Each test instance gets its own root, which Dispose deletes.
 */
using System.Text.Json;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Elevation;
using Xunit;

namespace LanteZo.Tests.Windows;

/// <summary>
/// The exchange the NTFS metadata client stages and the elevated helper (lantezo-ntfs-metadata)
/// opens: the plan's hash, its one step read back whole, the stop mark and the result.
/// </summary>
public class ElevationExchangeTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so every test gets its own GUID-named folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lz-exchange-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void TheHelperReadsTheStagedMetadataPlanAndAnswersBesideIt()
    {
        var scope = new ElevatedNtfsMetadataScope(@"\\?\Volume{6a1f5e1c-0000-0000-0000-000000000000}\", "00000000DEADBEEF",
            new string('A', 32), 133_000_000_000_000_000, 1, "S-1-5-5-0-1234", new string('B', 64), 1, 10_000_000,
            "NameUtf16,ObjectId,ParentId,Attributes");
        var plan = new ElevationPlan
        {
            Nonce = new string('C', 64), UserSid = "S-1-5-21-1-2-3-1001", Title = "Read whole-volume NTFS metadata",
            RequesterProcessId = 4242, Steps = [new ElevatedStep(ElevatedVerb.NtfsMetadata) { NtfsMetadata = scope }],
        };
        // The exchange's hash is taken over the staged bytes; the check below proves the helper
        // read back exactly those bytes.
        using var exchange = ElevationExchange.Create(_root, plan);
        using (var broker = BrokerExchange.Open(exchange.VolumePlanPath))
        {
            var bytes = broker.ReadPlan();
            Assert.Equal(exchange.Hash, ElevationPlanCodec.Hash(bytes));
            var read = JsonSerializer.Deserialize<ElevationPlan>(bytes)!;
            var step = Assert.Single(read.Steps);
            Assert.Equal(ElevatedVerb.CaptureNtfsMetadata, step.Verb);
            Assert.Equal(scope, step.NtfsMetadata);
            Assert.Equal((plan.Nonce, plan.UserSid, plan.RequesterProcessId), (read.Nonce, read.UserSid, read.RequesterProcessId));

            // Before the helper writes anything, ReadResult returns null rather than throwing.
            Assert.Null(exchange.ReadResult());
            Assert.False(broker.StopRequested);
            exchange.RequestStop();
            Assert.True(broker.StopRequested);
            // The result echoes the plan hash as its nonce, which ties the answer to this staged
            // plan.
            broker.WriteResult(new ElevationResult
            {
                Nonce = exchange.Hash, Consented = true, Finished = true,
                Steps = [new ElevatedStepResult(0, ElevatedOutcome.Complete, "done", 7, 0)],
            });
        }
        // The result is read only after the broker's using block has disposed it.
        var result = exchange.ReadResult()!;
        Assert.True(result is { Consented: true, Finished: true, Refused: null });
        Assert.Equal(exchange.Hash, result.Nonce);
        Assert.Equal(7, Assert.Single(result.Steps).Completed);
    }

    [Fact]
    public void OnlyASealedPlanFileOpensOnTheHelperSide()
    {
        Directory.CreateDirectory(_root);
        var writable = Path.Combine(_root, "plan.json");
        File.WriteAllText(writable, "{}");
        // Both a plain writable file at the plan path and a missing file are rejected with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => BrokerExchange.Open(writable));
        Assert.Throws<InvalidDataException>(() => BrokerExchange.Open(Path.Combine(_root, "other.json")));
    }
}

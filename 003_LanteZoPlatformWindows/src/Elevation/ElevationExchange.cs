using System.Security.Cryptography;
using System.Text.Json;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.Platform.Windows.Elevation;

/// <summary>
/// The SHA-256 of a staged plan's exact bytes, as 64 uppercase hexadecimal digits. The elevated
/// side compares it before it reads the plan.
/// </summary>
public static class ElevationPlanCodec
{
    public static string Hash(ReadOnlySpan<byte> plan) => Convert.ToHexString(SHA256.HashData(plan));
}

/// <summary>What the elevated side answers for one plan: whether the user consented, why it was
/// refused, whether it finished or was stopped, and the result of each step run.</summary>
public sealed class ElevationResult
{
    /// <summary>The hash of the plan this result answers.</summary>
    public string Nonce { get; init; } = "";
    public bool Consented { get; init; }
    public string? Refused { get; init; }
    public bool Finished { get; init; }
    public bool Stopped { get; init; }
    public IReadOnlyList<ElevatedStepResult> Steps { get; init; } = [];
}

/// <summary>
/// The ordinary side of one elevated request: a private folder under the exchange root that holds
/// the plan (read-only once written), the result the elevated side writes back and the stop mark.
/// The plan path is spelled through the volume GUID, so an elevated process without the user's
/// drive letters still finds it. Disposing removes the folder.
/// </summary>
public sealed class ElevationExchange : IDisposable
{
    internal const string PlanName = "plan.json", ResultName = "result.json", StopName = "stop";
    const int MaximumResultBytes = 4 * 1024 * 1024;
    readonly string _folder;
    int _disposed;

    ElevationExchange(string folder, string planPath, string hash)
    {
        _folder = folder;
        PlanPath = planPath;
        VolumePlanPath = OperatingSystem.IsWindows() ? NtfsMetadataVolume.CanonicalGuid(planPath) : planPath;
        Hash = hash;
    }

    internal string PlanPath { get; }
    public string VolumePlanPath { get; }
    public string Hash { get; }

    public static ElevationExchange Create(string root, ElevationPlan plan) =>
        StageReadOnlyRequest(root, JsonSerializer.SerializeToUtf8Bytes(plan));

    /// <summary>Writes the plan once into a new folder, flushes it and marks it read-only.</summary>
    public static ElevationExchange StageReadOnlyRequest(string root, byte[] plan)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        Directory.CreateDirectory(root);
        var folder = Path.Combine(Path.GetFullPath(root), Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        // A fresh random name; an existing folder of that name is never reused.
        if (Directory.Exists(folder)) throw new IOException("The elevation exchange folder already exists.");
        Directory.CreateDirectory(folder);
        try
        {
            var planPath = Path.Combine(folder, PlanName);
            using (var stream = new FileStream(planPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(plan);
                stream.Flush(true);
            }
            File.SetAttributes(planPath, FileAttributes.ReadOnly);
            return new ElevationExchange(folder, planPath, ElevationPlanCodec.Hash(plan));
        }
        catch
        {
            Remove(folder);
            throw;
        }
    }

    /// <summary>Asks the elevated side to stop at its next check.</summary>
    public void RequestStop()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        using var mark = new FileStream(Path.Combine(_folder, StopName), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
        mark.Flush(true);
    }

    /// <summary>The result the elevated side wrote, or null while there is none.</summary>
    public ElevationResult? ReadResult()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var path = Path.Combine(_folder, ResultName);
        if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumResultBytes) throw new InvalidDataException("The elevation result is too large.");
        try
        {
            return JsonSerializer.Deserialize<ElevationResult>(stream)
                ?? throw new InvalidDataException("The elevation result is empty.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The elevation result is not valid.", error);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) Remove(_folder);
    }

    static void Remove(string folder)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            Directory.Delete(folder);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A folder still in use by the elevated side is left for the next start to remove.
        }
    }
}

/// <summary>
/// The elevated side of one exchange, opened from the plan path it was given. The plan is read
/// through a handle that denies writers, and the result is written beside it through a temporary
/// name.
/// </summary>
public sealed class BrokerExchange : IDisposable
{
    const int MaximumPlanBytes = 16 * 1024 * 1024;
    readonly FileStream _plan;
    readonly string _folder;

    BrokerExchange(FileStream plan, string folder)
    {
        _plan = plan;
        _folder = folder;
    }

    public static BrokerExchange Open(string planPath)
    {
        if (!string.Equals(Path.GetFileName(planPath), ElevationExchange.PlanName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The elevation request path is not a staged plan.");
        var plan = new FileStream(planPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if ((File.GetAttributes(planPath) & FileAttributes.ReadOnly) == 0 || plan.Length > MaximumPlanBytes)
                throw new InvalidDataException("The elevation request is not a sealed plan.");
            return new BrokerExchange(plan, Path.GetDirectoryName(Path.GetFullPath(planPath))!);
        }
        catch
        {
            plan.Dispose();
            throw;
        }
    }

    public byte[] ReadPlan()
    {
        var bytes = new byte[_plan.Length];
        _plan.Position = 0;
        _plan.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>True once the ordinary side asked the work to stop.</summary>
    public bool StopRequested => File.Exists(Path.Combine(_folder, ElevationExchange.StopName));

    public void WriteResult(ElevationResult result)
    {
        var final = Path.Combine(_folder, ElevationExchange.ResultName);
        var temporary = Path.Combine(_folder, ElevationExchange.ResultName + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)));
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, result);
                stream.Flush(true);
            }
            File.Move(temporary, final, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public void Dispose() => _plan.Dispose();
}

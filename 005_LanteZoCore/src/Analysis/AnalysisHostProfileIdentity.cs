/*
 * Derives and round-trips a host profile identity. Create keys HMAC-SHA256 with the profile GUID's
 * big-endian bytes and hashes a method-specific ASCII domain followed by a 16-byte native
 * observation; the lowercase hex result becomes HostToken. Unverified keeps only the profile, with
 * no method or token. ToString writes the "hp0:" or "hp1:" form, and TryParse accepts only those
 * canonical spellings back.
 */
using System.Text;
using System.Security.Cryptography;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisHostProfileIdentity
{
    public Guid ProfileId { get; }
    public AnalysisHostObservation? Method { get; }
    public string? HostToken { get; }

    public bool HasHostContext => Method is not null;

    private AnalysisHostProfileIdentity(
        Guid profile,
        AnalysisHostObservation? method,
        string? token)
    {
        ProfileId = profile;
        Method = method;
        HostToken = token;
    }

    private static string MethodName(AnalysisHostObservation method) => method switch
    {
        AnalysisHostObservation.WindowsHardwareProfile => "windows-hardware-profile",
        AnalysisHostObservation.DarwinHostUuid => "darwin-host-uuid",
        AnalysisHostObservation.LinuxApplicationMachineId => "linux-app-machine-id",
        _ => throw new ArgumentOutOfRangeException(nameof(method))
    };

    public static AnalysisHostProfileIdentity Create(
        Guid profile,
        AnalysisHostObservation method,
        ReadOnlySpan<byte> observation)
    {
        // Rejects an empty GUID, an undefined method, a length other than 16, and observations
        // that are all 0x00 or all 0xFF, since IndexOfAnyExcept returns -1 when every byte
        // matches.
        if (profile == Guid.Empty || !Enum.IsDefined(method) || observation.Length != 16 ||
            observation.IndexOfAnyExcept((byte)0) < 0 || observation.IndexOfAnyExcept((byte)0xff) < 0)
            throw new ArgumentException("A generated profile and nonempty native host observation are required.");
        Span<byte> uuid = stackalloc byte[16];
        profile.TryWriteBytes(uuid, bigEndian: true, out _);
        // Putting the method name in the hashed domain gives different tokens when the same
        // observation bytes come from different methods.
        var domain = Encoding.ASCII.GetBytes(
            "LanteZo/analysis-host-profile/v1/" + MethodName(method) + "/");
        var input = new byte[domain.Length + observation.Length];
        domain.CopyTo(input, 0);
        observation.CopyTo(input.AsSpan(domain.Length));
        try
        {
            // The 32-byte hash becomes 64 lowercase hex characters, the exact shape TryParse
            // requires for the token part.
            return new(profile, method, Convert.ToHexStringLower(HMACSHA256.HashData(uuid, input)));
        }
        finally
        {
            // Both the key bytes and the observation copy are wiped even if hashing throws.
            CryptographicOperations.ZeroMemory(uuid);
            CryptographicOperations.ZeroMemory(input);
        }
    }

    public static AnalysisHostProfileIdentity Unverified(Guid profile)
    {
        if (profile == Guid.Empty)
            throw new ArgumentException("A generated private profile identity is required.", nameof(profile));
        return new(profile, null, null);
    }

    public override string ToString()
    {
        if (Method is not { } method) return "hp0:" + ProfileId.ToString("N");
        return "hp1:" + ProfileId.ToString("N") + ":" + MethodName(method) + ":" + HostToken;
    }

    public static bool TryParse(string? value, out AnalysisHostProfileIdentity? identity)
    {
        identity = null;
        // The longest hp1 form is 4 + 32 + 1 + 24 + 1 + 64 = 126 characters, which is within this
        // cap.
        if (value is null || value.Length > 160) return false;
        // "hp0:" plus 32 hex digits gives 36 characters. Comparing against the GUID's own "N"
        // output rejects uppercase digits and any other non-canonical spelling.
        if (value.Length == 36 && value.StartsWith("hp0:", StringComparison.Ordinal) &&
            Guid.TryParseExact(value.AsSpan(4), "N", out var unverified) &&
            unverified != Guid.Empty && value[4..] == unverified.ToString("N"))
        {
            identity = Unverified(unverified);
            return true;
        }
        if (!value.StartsWith("hp1:", StringComparison.Ordinal)) return false;
        var parts = value.Split(':');
        // The token is checked only for shape, as 64 lowercase hex characters. It is not
        // recomputed, because parsing has no observation to hash.
        if (parts.Length != 4 || !Guid.TryParseExact(parts[1], "N", out var profile) ||
            profile == Guid.Empty || parts[1] != profile.ToString("N") || parts[3].Length != 64 ||
            parts[3].Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) return false;
        // These names mirror MethodName; an unknown name maps to null and the parse fails.
        var method = parts[2] switch
        {
            "windows-hardware-profile" => AnalysisHostObservation.WindowsHardwareProfile,
            "darwin-host-uuid" => AnalysisHostObservation.DarwinHostUuid,
            "linux-app-machine-id" => AnalysisHostObservation.LinuxApplicationMachineId,
            _ => (AnalysisHostObservation?)null
        };
        if (method is null) return false;
        identity = new(profile, method, parts[3]);
        return true;
    }
}

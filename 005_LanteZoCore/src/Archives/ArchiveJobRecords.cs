/*
 * Keeps an archive job password in a private char array, guarded by one lock, and zeroes that
 * array on dispose. The password can be claimed by one job only, and its JSON converter refuses
 * both reading and writing it. An operation record pairs a plan with its password and disposes
 * that password on the first call only.
 */
using LanteZo.Core.Jobs;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteZo.Core.Archives;

[JsonConverter(typeof(ArchiveJobPasswordJsonConverter))]
public sealed class ArchiveJobPassword : IDisposable
{
	/// <summary>
	/// Both encodings are strict and write no byte order mark, so an unpaired surrogate makes
	/// GetByteCount throw EncoderFallbackException. The UTF-16 encoding is little-endian.
	/// </summary>
	private static readonly UTF8Encoding Utf8 = new(false, true);
	private static readonly UnicodeEncoding Utf16 = new(false, false, true);
	private char[]? password;
	private bool jobOwned;
	private readonly object gate = new();

	public ArchiveJobPassword(ReadOnlySpan<char> password)
	{
		using ArchiveWorkerSecretGrant grant = new(password);
		// The caller's span is copied into an owned array through a single use of a grant, and the
		// using statement disposes that grant.
		this.password = grant.UseOnce(value => value.ToArray());
	}
	public ArchiveWorkerSecretGrant CreateGrant()
	{
		lock (gate)
		{
			Live();
			return new(password!);
		}
	}
	internal void Live()
	{
		lock (gate) ObjectDisposedException.ThrowIf(password is null, this);
	}
	/// <summary>
	/// The first successful call returns true and every later call returns false. A disposed
	/// password throws instead.
	/// </summary>
	internal bool TryClaimForJob()
	{
		lock (gate)
		{
			Live();
			if (jobOwned) return false;
			jobOwned = true;
			return true;
		}
	}
	internal static void Require(
		ArchiveWriteProfile profile,
		ArchiveJobPassword? password)
	{
		// A password must be given exactly when the profile encrypts. Mode None with a password
		// throws, and any other mode without one also throws.
		if (profile.Encryption.Mode == ArchiveEncryptionMode.None !=
			(password is null))
			throw new ArchiveWriteException(
				ArchiveWriteReason.InvalidRequest,
				"The job password does not match the requested archive password mode.");
		if (password is null) return;
		// The lock is held during validation so a concurrent Dispose cannot zero or release the
		// array while it is being measured.
		lock (password.gate)
		{
			password.Live();
			ValidateEncoding(profile.Format, password.password!);
		}
	}
	internal static void ValidateEncoding(
		ArchiveWriteFormat format,
		ReadOnlySpan<char> value)
	{
		var encoding = format switch
		{
			ArchiveWriteFormat.Zip => Utf8,
			ArchiveWriteFormat.Rar5 => (Encoding)Utf8,
			ArchiveWriteFormat.SevenZip => Utf16,
			_ => throw new ArchiveWriteException(
				ArchiveWriteReason.InvalidRequest,
				"Password protection is unavailable for this archive format.")
		};
		try
		{
			// The char count is checked first, then the encoded byte count. Both are limited to
			// 1024. For example, 400 CJK characters take 1200 bytes in UTF-8 and are rejected for
			// Zip or Rar5, but they take 800 bytes in UTF-16 and pass for 7z.
			if (value.Length > 1024 || encoding.GetByteCount(value) > 1024)
				throw InvalidPassword();
		}
		catch (EncoderFallbackException)
		{
			throw InvalidPassword();
		}
	}
	static ArchiveWriteException InvalidPassword() => new(
		ArchiveWriteReason.InvalidRequest,
		"The archive password is invalid Unicode or exceeds the supported encoded length.");
	public void Dispose()
	{
		lock (gate)
		{
			if (password is null) return;
			// The characters are overwritten in place before the reference is dropped. A second
			// Dispose finds null and does nothing.
			CryptographicOperations.ZeroMemory(
				System.Runtime.InteropServices.MemoryMarshal.AsBytes(
					password.AsSpan()));
			password = null;
		}
	}
	public override string ToString() => "Archive job password";
}
internal sealed class ArchiveJobPasswordJsonConverter : JsonConverter<ArchiveJobPassword>
{
	public override ArchiveJobPassword Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options) =>
		throw new NotSupportedException(
			"Archive job passwords cannot be persisted.");
	public override void Write(
		Utf8JsonWriter writer,
		ArchiveJobPassword value,
		JsonSerializerOptions options) => throw new NotSupportedException(
			"Archive job passwords cannot be persisted.");
}
internal sealed class ArchiveJobOperation : IDisposable
{
	private ArchiveJobPassword? password;
	public ArchiveJobOperation(
		ArchivePlan plan,
		ArchiveJobPassword? password)
	{
		Plan = plan;
		this.password = password;
	}
	internal ArchivePlan Plan { get; }
	internal ArchiveJobPassword? Password => password;
	/// <summary>
	/// Interlocked.Exchange lets only the first Dispose receive and dispose the password, even when
	/// two threads dispose at once.
	/// </summary>
	public void Dispose() => Interlocked.Exchange(ref password, null)?.Dispose();
}

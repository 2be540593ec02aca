/*
 * Checks indexed sources and selections before they are read or copied. The ancestry check walks a
 * source's parent directories and opens each one to confirm its identity against a protected set.
 * Read failures are sorted into duplicate-group states, and metadata predicates test whether a
 * path is an exact hit and whether its stored raw name re-encodes to its decoded name. PanelTarget
 * and ReviewedCopy wrap verification work that a caller later runs.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Security.Cryptography;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition : IAsyncDisposable
{
	/// <summary>
	/// Reports whether a source lies in a system-managed location or below a protected
	/// directory. Any ancestor that cannot be verified denies the source.
	/// </summary>
	private static bool HasProtectedAncestor(
		string location, IReadOnlySet<string> protectedIds,
		CancellationToken cancellation)
	{
		// A system-managed location is denied before any ancestor is opened.
		if (AnalysisProtectedObjects.IsSystemManagedLocation(location))
		{
			return true;
		}

		var parent = Path.GetDirectoryName(location);
		// GetDirectoryName returns null at the root, which ends the walk; for "/a/b/c" the parents
		// are "/a/b", "/a" and "/", so checks ends at 3.
		for (var checks = 0; parent != null; parent = Path.GetDirectoryName(parent), checks++)
		{
			cancellation.ThrowIfCancellationRequested();
			if (checks >= 256)
			{
				throw new NotSupportedException("The source ancestry exceeds its review limit.");
			}

			var backend = PrepareRoot(parent);
			// The using is scoped to the loop body, so each ancestor's backend is closed before
			// the next iteration or any return or throw.
			using var close = new AnalysisWorkerClose(backend);
			var entry = backend.RootEntry;
			// All four conditions must hold; otherwise the ancestor is rejected by exception
			// rather than by returning false.
			if (entry?.Kind == AnalysisKind.Directory &&
				entry.Cloud != true &&
				entry.Identity is { } identity &&
				backend.Root.Assurance == IdentityAssurance.Verified)
			{
				// Scope validation runs before the identity lookup and may throw, which also
				// denies the source.
				backend.ValidateReadScope(backend.RootEntry);
				if (protectedIds.Contains(identity))
				{
					return true;
				}
				continue;
			}
			throw new NotSupportedException("A source ancestor could not be verified.");
		}
		// Reached only when every ancestor was verified and none was protected.
		return false;
	}

	/// <summary>
	/// Attaches a release failure to the controlled source-read outcome.
	/// </summary>
	private static void RecordFailure(Exception error, ref Cleanup cleanup) =>
		cleanup.failure = AnalysisViewWork.PreserveCloseFailure(cleanup.failure, error);

	/// <summary>The failure a controlled source read collects while it releases what it held.</summary>
	private struct Cleanup
	{
		/// <summary>
		/// Stays null until RecordFailure merges a failure in; RecordFailure takes the struct by
		/// ref so the caller's copy is updated.
		/// </summary>
		internal Exception? failure;
	}

	/// <summary>
	/// Maps a foreground delivery read failure to the retained duplicate-group state.
	/// </summary>
	internal static AnalysisDuplicateReadState? ClassifyDuplicateReadFailure(Exception error)
	{
		// An unconfirmed close takes precedence and yields null even if the error also matches an
		// arm below.
		if (AnalysisCloseUnconfirmedException.IsPresent(error))
		{
			return null;
		}
		// Arm order matters: FileNotFoundException and DirectoryNotFoundException derive from
		// IOException and would otherwise classify as Unreadable.
		return error switch
		{
			AnalysisSourceChangedException or FileNotFoundException or
				DirectoryNotFoundException or AnalysisEntryUnavailableException
				{
					// This property pattern applies only to AnalysisEntryUnavailableException;
					// other states of that exception fall through to the later arms.
					State: MeasurementState.Changed
				} => AnalysisDuplicateReadState.Changed,
			NotSupportedException or AnalysisDeviceUnavailableException =>
				AnalysisDuplicateReadState.Unavailable,
			IOException or UnauthorizedAccessException or CryptographicException =>
				AnalysisDuplicateReadState.Unreadable,
			_ => null
		};
	}

	/// <summary>
	/// Reports whether an indexed path under the given root is local, included, fully
	/// measured, identified, and carries an exact creation time.
	/// </summary>
	internal static bool PanelTargetIsExactHit(AnalysisPathMetadata path, string rootId) =>
		path.RootId == rootId && path is
		{
			Cloud: not true,
			IncludedByPolicy: true,
			MetadataState: MeasurementState.Ok,
			ObservedIdentity.Length: > 0,
			Times:
			{
				// A precision of one tick means the creation time is exact to the tick.
				CreatedUtc: not null,
				CreatedPrecisionTicks: 1
			}
		};

	/// <summary>
	/// Returns true only for utf16le names that are ordinary children and whose stored raw bytes
	/// equal the re-encoded name.
	/// </summary>
	internal static bool Utf16NameMatches(AnalysisPathMetadata path)
	{
		// Short-circuiting ensures Encode is only reached for utf16le.
		if (path.NameEncoding != "utf16le" ||
			!AnalysisNames.IsOrdinaryChild(path.Name, true))
		{
			return false;
		}
		return path.RawName.AsSpan().SequenceEqual(
			AnalysisRawNames.Encode(path.NameEncoding, path.Name));
	}

	/// <summary>
	/// Releases an acquisition-owned source through the I/O scheduler.
	/// </summary>
	private Task ReleaseAcquisitionSourceAsync(IAnalysisBackend source) =>
		AnalysisIo.ReleaseAsync(_services.Io, source);

	/// <summary>
	/// The expected encoding follows the platform: utf16le on Windows and unix-bytes elsewhere; the
	/// same platform flag is passed to IsOrdinaryChild.
	/// </summary>
	internal static bool OnDiskNameMatches(AnalysisPathMetadata path) =>
		path.NameEncoding == (OperatingSystem.IsWindows() ? "utf16le" : "unix-bytes") && path is
		{
			Name: var name
		} && AnalysisNames.IsOrdinaryChild(name, OperatingSystem.IsWindows()) &&
		path.RawName.AsSpan().SequenceEqual(AnalysisRawNames.Encode(path.NameEncoding, name));

	private sealed record RuntimeBranch(
		AnalysisSession Session,
		AnalysisComponentPreset Components,
		BranchSelection Selection,
		int RootIndex,
		string Location);

	internal sealed record BranchSelection(
		RootBinding Root,
		AnalysisBranchComponent RootComponent,
		AnalysisBranchComponent[] Children,
		AnalysisPathMetadata SelectedFile);

	/// <summary>
	/// Verifies a panel selection against its archived root and component path.
	/// </summary>
	internal sealed class PanelTarget
	{
		private readonly DeviceIoScheduler _io;
		private readonly string _location;
		private readonly BranchSelection _selection;

		public PanelTarget(DeviceIoScheduler io, string location, BranchSelection selection)
		{
			_io = io;
			_location = location;
			_selection = selection;
		}

		internal async Task<ItemRef?> TryVerifyAsync(CancellationToken cancellation)
		{
			// An admission refusal returns null without touching the disk.
			if (AnalysisAdmission.Refusal() is not null)
			{
				return null;
			}
			try
			{
				return await VerifyPanelTargetAsync(_io, _location, _selection, cancellation)
					.ConfigureAwait(false);
			}
			catch (Exception error) when (UnavailablePanelTarget(error))
			{
				// Only errors accepted by UnavailablePanelTarget become null; all others
				// propagate.
				return null;
			}
		}
	}
	internal sealed partial class ReviewedCopy : IAsyncDisposable
	{
		private readonly AnalysisIndexedAcquisition _runtime;
		private readonly AnalysisSession _session;
		private readonly SessionIdentity _identity;
		/// <summary>
		/// Cleared to null by DisposeAsync.
		/// </summary>
		private ReviewedCopyResources? _resources;
		internal ReviewedCopy(
			AnalysisIndexedAcquisition runtime,
			AnalysisSession session,
			SessionIdentity identity,
			ReviewedCopyResources resources,
			ImmutableArray<AnalysisReviewedCopyRow> rows)
		{
			_runtime = runtime;
			_session = session;
			_identity = identity;
			_resources = resources;
			// Captured at construction, so Destination stays readable after the resources are
			// released.
			Destination = resources.OutputPath;
			Rows = rows;
		}

		internal string Destination { get; }
		internal ImmutableArray<AnalysisReviewedCopyRow> Rows { get; }

		private async Task RequireCurrentRevisionAsync(CancellationToken cancellation)
		{
			// The lock covers only the runtime check, because the dataset lease below is awaited
			// and an await cannot occur inside a lock.
			lock (_runtime._gate)
			{
				_runtime.RequirePrimaryReadRuntime(_session);
			}
			if (_session.DatasetDescriptor is not null)
			{
				await using var lease = await _session.AcquireDatasetAsync(cancellation)
					.ConfigureAwait(false);
				// A null lease gives a null identity, which differs from any non-null _identity
				// and so counts as changed.
				if (lease?.Descriptor.Identity != _identity)
				{
					throw new AnalysisSourceChangedException();
				}
				return;
			}
			// Used when the session has no dataset descriptor; the snapshot is disposed when the
			// method returns.
			using var snapshot = _session.AcquireSnapshot();
			if (snapshot.Snapshot.Identity != _identity)
			{
				throw new AnalysisSourceChangedException();
			}
		}

		/// <summary>
		/// Exchange makes disposal run once; afterwards SubmitAsync throws InvalidOperationException.
		/// </summary>
		public ValueTask DisposeAsync() =>
			Interlocked.Exchange(ref _resources, null)?.DisposeAsync() ?? ValueTask.CompletedTask;
	}
}

/*
 * Maps each archive write format to exactly one backend. It routes availability, coverage, target
 * review and retained-file reads to the backend for the plan's profile format. A missing profile
 * or an unregistered format reports Unqualified or false. Create returns a refusing executor
 * unless the job carries the operation's own plan. The backend executor checks availability again
 * when it runs, then checks the password, and only then hands the job to the backend.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

internal sealed class ArchiveJobBackends
{
	private readonly IReadOnlyDictionary<ArchiveWriteFormat, IArchiveJobBackend> backends;
	/// <summary>
	/// With no backends registered, every plan reports Unqualified and covers nothing.
	/// </summary>
	internal static ArchiveJobBackends Empty { get; } = new(Array.Empty<IArchiveJobBackend>());
	internal ArchiveJobBackends(IEnumerable<IArchiveJobBackend> backends)
	{
		ArgumentNullException.ThrowIfNull(backends);
		var registered = new Dictionary<ArchiveWriteFormat, IArchiveJobBackend>();
		foreach (IArchiveJobBackend backend in backends)
		{
			ArgumentNullException.ThrowIfNull(backend);
			// Undefined enum values and a second backend for the same format are both rejected, so
			// each format has at most one backend.
			if (!Enum.IsDefined(backend.Format) ||
				!registered.TryAdd(backend.Format, backend))
				throw new ArgumentException("An archive format must have one explicit backend.", nameof(backends));
		}
		this.backends = registered;
	}
	internal ArchiveJobAvailability Availability(ArchivePlan plan) =>
		plan.Profile is { } profile &&
			backends.TryGetValue(profile.Format, out IArchiveJobBackend? backend)
				? backend.Availability(plan)
				: ArchiveJobAvailability.Unqualified;
	internal bool Covers(ArchivePlan plan) =>
		plan.Profile is { } profile &&
		backends.TryGetValue(profile.Format, out IArchiveJobBackend? backend) &&
		backend.Covers(plan);
	internal bool CoversNow(ArchivePlan plan) =>
		plan.Profile is { } profile &&
		backends.TryGetValue(profile.Format, out IArchiveJobBackend? backend) &&
		backend.CoversNow(plan);
	internal ArchiveJobAvailability AvailabilityNow(ArchivePlan plan) =>
		plan.Profile is { } profile &&
			backends.TryGetValue(profile.Format, out IArchiveJobBackend? backend)
				? backend.AvailabilityNow(plan)
				: ArchiveJobAvailability.Unqualified;
	/// <summary>
	/// Reviewing needs both an available backend and a target reviewer. A backend can be available
	/// without offering reviews.
	/// </summary>
	internal bool CanReview(ArchivePlan plan) =>
		Availability(plan).Available &&
		plan.Profile is { } profile &&
		backends.TryGetValue(profile.Format, out IArchiveJobBackend? backend) &&
		backend.TargetReviewer is not null;
	internal Task<ArchiveTargetReview> ReviewUpdateAsync(
		string path,
		ArchiveWriteProfile profile,
		ArchiveJobPassword? password,
		CancellationToken ct,
		bool preserveEncryption = false,
		string? expectedSourceSha256 = null)
	{
		ArgumentNullException.ThrowIfNull(profile);
		// A plan with no changes is built only so availability can be asked for this path and
		// profile.
		ArchivePlan plan = new(
			path,
			null,
			Array.Empty<ArchiveChange>(),
			System.IO.Compression.CompressionLevel.Optimal,
			false,
			profile);
		ArchiveJobAvailability availability = Availability(plan);
		// If availability gives no reason, for example because it is available but the backend has
		// no reviewer, Unqualified's reason is used in the exception.
		if (!availability.Available ||
			!backends.TryGetValue(profile.Format, out IArchiveJobBackend? backend) ||
			backend.TargetReviewer is not { } reviewer)
			throw new ArchiveWriteException(
				ArchiveWriteReason.WorkerUnavailable,
				availability.Reason ?? ArchiveJobAvailability.Unqualified.Reason);
		return reviewer.ReviewAsync(
			path,
			profile,
			password,
			ct,
			preserveEncryption,
			expectedSourceSha256);
	}
	internal T ReadRetainedTarget<T>(
		ArchiveTargetReview review,
		Func<IArchiveRetainedFile, T> read,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(review);
		ArgumentNullException.ThrowIfNull(read);
		// The review makes a plan with no changes so the same availability gate applies before the
		// retained target is read.
		ArchiveJobAvailability availability = Availability(
			review.CreatePlan(Array.Empty<ArchiveChange>(), false, false));
		if (!availability.Available ||
			!backends.TryGetValue(review.Profile.Format, out IArchiveJobBackend? backend) ||
			backend.TargetReviewer is not { } reviewer)
			throw new ArchiveWriteException(
				ArchiveWriteReason.WorkerUnavailable,
				availability.Reason ?? ArchiveJobAvailability.Unqualified.Reason);
		return reviewer.ReadRetained(review, read, ct);
	}
	internal IJobExecutor Create(
		Job job,
		IFileSystemOperations fs,
		JobJournal journal,
		ArchiveJobOperation operation)
	{
		// Reference equality is required, so a job whose plan is only equal to the operation's
		// plan, and not the same instance, is refused.
		if (operation is null || !ReferenceEquals(job.Request.Archive, operation.Plan))
			return new RefusedExecutor(job, fs, journal, ArchiveJobAvailability.Unqualified.Reason);
		return new BackendExecutor(this, job, fs, journal, operation);
	}
	private sealed class BackendExecutor(
		ArchiveJobBackends owner,
		Job job,
		IFileSystemOperations fs,
		JobJournal journal,
		ArchiveJobOperation operation) : IJobExecutor
	{
		public void Execute()
		{
			job.Checkpoint();
			// Availability is checked again at run time with the Now variant, so a backend that
			// has become unavailable since queuing refuses the job through the refusing executor.
			ArchiveJobAvailability current = owner.AvailabilityNow(operation.Plan);
			if (!current.Available)
			{
				new RefusedExecutor(
					job,
					fs,
					journal,
					current.Reason ?? ArchiveJobAvailability.Unqualified.Reason)
					.Execute();
				return;
			}
			ArchiveWriteProfile profile = operation.Plan.Profile!;
			job.Checkpoint();
			// This confirms that a password is present exactly when the profile encrypts and that
			// it fits the format's encoding limits, before any backend work starts.
			ArchiveJobPassword.Require(profile, operation.Password);
			// The indexer is used directly because the run-time availability check has already
			// found a backend for this format.
			owner.backends[profile.Format].Execute(
				new ArchiveJobExecution(job, operation.Plan, operation.Password!, fs, journal));
		}
	}
}
/// <summary>
/// Bundles the job, its plan, its password and the file and journal services that a backend uses to
/// carry out the write.
/// </summary>
internal sealed record ArchiveJobExecution(
	Job Job,
	ArchivePlan Plan,
	ArchiveJobPassword Password,
	IFileSystemOperations Files,
	JobJournal Journal);

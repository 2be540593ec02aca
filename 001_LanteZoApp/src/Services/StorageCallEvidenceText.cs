/*
 * Renders one captured page of storage-call history as plain text. It writes a header with the
 * action, scope, consent and exact journal prefix, then a block per recorded call, then a footer
 * naming the displayed call range. Paths, codes, messages and identifiers go through Json, so they
 * appear as quoted, escaped JSON strings. activeAtCapture only changes how a call with no recorded
 * disposition is described.
 */
using System.Text;
using System.Text.Json;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

namespace LanteZo.App.Services;

/// <summary>Plain present-tense rendering of one captured storage-history page.</summary>
internal static class StorageCallEvidenceText
{
	internal static string Format(StorageCallEvidencePage page, bool activeAtCapture)
	{
		StringBuilder text = new();
		void line(string value = "") => text.AppendLine(value);
		// Writes one line for a recorded file-state snapshot. When that snapshot was ineligible,
		// it adds a problem line labelled, for example, "Before eligibility".
		void observation(string label, StorageObservation observed)
		{
			line($"{label}: compression {observed.Compression}; EFS {observed.Efs}; "
				+ $"kind {(observed.IsDirectory ? "directory" : "file")}; volume {observed.Identity.Volume:X16}; "
				+ $"binding {Json(observed.Identity.VolumeBinding)}; object {Json(observed.Identity.ObjectId)}");
			if(observed.Ineligible is { } problem)
				problemLine(label + " eligibility", problem);
		}
		void problemLine(string label, StorageProblem problem)
			=> line(label + $": {problem.Kind}; {(problem.IsError ? "error" : "warning")}; {Json(problem.Code)}; {Json(problem.Message)}");

		line("LanteZo recorded storage calls");
		line("Historical evidence only; paths and IDs do not authorize a new operation.");
		line("Quoted strings use JSON escaping; decoding restores their exact value.");
		line("Action: " + StorageOperationText.Action(page.Action));
		line("Scope: " + StorageOperationText.Scope(page.Scope));
		line("Review revision: " + page.ReviewRevision.ToString("D"));
		// Receives the local line function so its output lands in the same builder. It writes
		// nothing when the page has no consent.
		EfsConsent(page.EfsConsent, line);
		line("Journal: " + page.Prefix.JobId.ToString("D"));
		line("Recorded through sequence: " + page.Prefix.Sequence.ToString());
		line("Durable byte endpoint: " + page.Prefix.ByteLength.ToString());
		line("Durable snapshot SHA-256: " + page.Prefix.Sha256);
		line("Pages stay at this exact prefix. Reopen the operation report to capture newer evidence.");
		line("Call details");

		foreach(StorageHistoryCall call in page.Calls)
		{
			line();
			// SourceIndex is zero-based and shown one-based, so index 0 prints "selected root 1".
			line($"Call {call.Call}; selected root {call.SourceIndex + 1}");
			line("Path: " + Json(call.Path));
			line($"Held identity: volume {call.Identity.Volume:X16}; binding {Json(call.Identity.VolumeBinding)}; object {Json(call.Identity.ObjectId)}");
			observation("Before", call.Before);
			// Encrypt and Decrypt report a desired EFS state; every other action reports a desired
			// compression state.
			string desired = page.Action is StorageAction.Encrypt or StorageAction.Decrypt
				? "Desired EFS state: " : "Desired compression state: ";
			line(desired + call.Desired);
			if(call.EfsConsentId is { } consentId)
				line("EFS scope consent: " + consentId.ToString("D"));
			if(call.EfsReviewedKey is { } reviewed)
			{
				line("Reviewed EFS certificate " + Json(reviewed.CertificateSha1));
				line("Invoking account SID " + Json(reviewed.InvokerSid));
				line(reviewed.Choice == StorageEfsRecoveryChoice.ExportPrivateKey
					? "Windows reported private-key export completed."
					: "Recovery arrangement acknowledged by the user.");
			}
			// A call with no disposition has only its intent recorded. The wording depends on
			// whether the capture was taken while the operation was still active.
			if(call.Disposition is not { } disposition)
				line(activeAtCapture
					? "Pending at this active snapshot: an intent is durable; no result is recorded. This does not establish a completed uncertain effect."
					: "No result is recorded at this prefix. The effect is not established by this call record.");
			else
			{
				line("Disposition: " + disposition);
				if(call.NoCallReason is { } noCall)
					line("No-call reason: " + noCall);
				if(call.Result is { } outcome)
				{
					line($"Native call attempted: {outcome.NativeCallAttempted}; observed effect: {outcome.Effect}");
					observation("Result before", outcome.Before);
					if(outcome.After is { } resultAfter)
						observation("Result after", resultAfter);
					else
						line("Result after: unavailable");
					// When no key observations exist, a note is written only if a reviewed key was
					// recorded and the native call was attempted.
					if(outcome.EfsKeys is { } observedKeys)
					{
						line(observedKeys.UserAssociationsEstablished
							? "Windows reported the resulting EFS user associations."
							: "Some resulting EFS user associations could not be established.");
						foreach(StorageEfsObservedKey observed in observedKeys.Keys)
							line($"Observed EFS certificate {Json(observed.CertificateSha1)} [{observed.State}]");
					}
					else if(call.EfsReviewedKey is not null && outcome.NativeCallAttempted)
						line("Resulting EFS key associations are unavailable for this call.");
					if(outcome.Problem is { } failure)
						problemLine("Result reason", failure);
				}
				else
					line("No mutation result accompanies this no-call record.");
			}
		}
		line();
		// The footer uses the first and last call numbers on the page: calls 5 through 9 give
		// "Displayed calls 5–9.". page.More decides whether to point at the next page.
		line(page.Calls.Length == 0
			? "No further calls occur in this captured prefix."
			: $"Displayed calls {page.Calls[0].Call}–{page.Calls[^1].Call}. "
				+ (page.More ? "More exact records remain; choose Next recorded call page." : "End of the captured call records."));
		return text.ToString();
	}
	internal static void EfsConsent(StorageEfsConsent? consent, Action<string> line)
	{
		if(consent is null)
			return;
		line("Recorded EFS scope consent: " + consent.ConsentId.ToString("D"));
		line("Concurrent in-place link-change limitation accepted: " + consent.Acknowledgments.AcceptConcurrentLinkChange);
		// The stream-decompression acknowledgment is printed only for Encrypt; any other action
		// prints "not applicable".
		line(consent.Action == StorageAction.Encrypt
			? "Removal of compression from all main/named streams, including streams added before completion, accepted: " + consent.Acknowledgments.AcceptAllStreamDecompression
			: "All-stream decompression consent: not applicable to EFS decryption.");
		line("These acknowledgments do not establish key recovery, output approval or prevention of concurrent link redirection.");
	}
	/// <summary>
	/// Serializing a string yields a quoted JSON literal with escapes, so a backslash in a path
	/// appears doubled.
	/// </summary>
	internal static string Json(string value) => JsonSerializer.Serialize(value);
}

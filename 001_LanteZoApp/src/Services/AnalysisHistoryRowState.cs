namespace LanteZo.App.Services;

// What an Analysis History row stands for, which decides its label and its actions.
internal enum AnalysisHistoryRowState
{
	// A catalogued saved analysis.
	Saved,
	// A catalogued analysis whose payload can be inspected and removed but not opened.
	Recoverable,
	// Pending removal with its file still present.
	PendingPresent,
	// Pending removal with its file gone.
	PendingAbsent,
	// A private copy that no catalog row names.
	Unindexed,
	// The history controller's name for a pending row whose payload is present.
	PendingPayload = PendingPresent,
}

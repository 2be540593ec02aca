namespace LanteZo.App.Services;

// What a bound primary-content read of one duplicate candidate produced.
internal enum AnalysisDuplicateReadState
{
    // The primary bytes were read in full and digested.
    Read,
    // The source changed since it was captured, so the read was refused.
    Changed,
    // The contents could not be read.
    Unreadable,
    // The bound read is not available for this source or device.
    Unavailable,
}

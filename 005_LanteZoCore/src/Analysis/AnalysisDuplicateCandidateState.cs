/*
 * Labels whether a file may be offered as a duplicate candidate. Each name after NoSizePeer is an
 * alias holding an earlier member's value, so value comparisons treat both names alike.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Whether a file may be offered as a duplicate candidate.</summary>
public enum AnalysisDuplicateCandidateState
{
    Candidate,
    UnknownSize,
    Absent,
    NotRegularFile,
    ExcludedByPolicy,
    Cloud,
    UnverifiedObject,
    HardLinkAlias,
    NoSizePeer,
    Eligible = Candidate,
    SameSize = Candidate,
    Excluded = ExcludedByPolicy,
    Ineligible = NotRegularFile,
    CloudOrOffline = Cloud,
    HardlinkAmbiguous = UnverifiedObject,
    ContainedByDuplicate = HardLinkAlias,
    NotAGroundTruthDuplicate = NoSizePeer
}

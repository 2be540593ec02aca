/*
 * Holds payload report text for one original file and revision, publishable only when its origin
 * has no unknown input, no output protection and exactly one contributor, which is the original.
 */
using System;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Records;

namespace LanteZo.Core.HiddenData;

internal sealed record SupplementaryValueReport(
    string Text,
    FileIdentity Original,
    Guid Revision,
    OutputEfsObservation.Receipt Origin)
{
    internal ReportContentKind ContentKind
        => ReportContentKind.Payload;

    internal bool CanPublish
        => !this.Origin.HasUnknownInput &&
            this.Origin.Protection is OutputEfsObservation.OutputProtection.None &&
            this.Origin.Contributors.Length == 1 &&
            this.Origin.Contributors[0].Identity == this.Original;
}

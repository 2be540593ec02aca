/*
 * Immutable record holding one analysed object's identity, parent and representative path ids,
 * measurement, observed alias count, and its sharing and verification flags.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisObjectCharge(
    ulong Id, ulong ParentId, ulong RepresentativePathId, string ObjectId, string ComponentId,
    string BasisId, AnalysisMeasurement Measurement, ulong ObservedAliases,
    bool Shared, bool IdentityUnverified, bool DirectorySelf);

using System.Collections.Generic;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// Stable identity for one source segment.
/// </summary>
public readonly record struct GardadexPlanSourceKey(
  int SourceObjectIndex,
  string SourceObjectHandle,
  int SourceSegmentIndex);

/// <summary>
/// One plan segment with its source identity and bulge.
/// </summary>
public sealed record GardadexPlanPrimitive(
  GardadexPlanSourceKey Source,
  GardadexPoint2 Start,
  GardadexPoint2 End,
  double Bulge);

/// <summary>
/// One primitive endpoint with its source and position.
/// </summary>
public sealed record GardadexPlanEndpointReference(
  GardadexPlanSourceKey Source,
  int EndpointIndex,
  GardadexPoint2 Position);

/// <summary>
/// A plan-space endpoint left unresolved, with its source references.
/// </summary>
public sealed record GardadexUnresolvedPlanEndpoint(
  GardadexPoint2 Position,
  IReadOnlyList<GardadexPlanEndpointReference> SourceReferences);

/// <summary>
/// Structured evidence for one gap-closure attempt.
/// </summary>
public sealed record GardadexGapClosureDiagnostic(
  int ClosureNumber,
  GardadexGapClosureType Type,
  GardadexPlanEndpointReference SourceEndpoint,
  GardadexPlanEndpointReference TargetEndpoint,
  GardadexPlanSourceKey TargetSegment,
  GardadexPoint2 TargetPoint,
  double GapDistance,
  int CompetingCandidateCount,
  int CrossingRejectionCount);

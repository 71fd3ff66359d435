/*
 * Two immutable records hold the outcome of reading source objects for a paint map: the plan
 * primitives produced, object counts by kind, diagnostics for unsupported, rejected and
 * feature-line curve cases, and the elapsed read time.
 */
using LanraLor.Gardadex.Core.PaintMap;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap.Civil3D;

/// <summary>
/// As a record it compares by value, but its list members compare by reference, so two results with
/// equal counts and separate list instances are not equal.
/// </summary>
internal sealed record GardadexPaintMapGeometryReadResult(
    IReadOnlyList<GardadexPlanPrimitive> Primitives,
    int SourceObjectCount,
    int UsableSourceObjectCount,
    int UnsupportedSourceObjectCount,
    int RejectedSupportedSourceObjectCount,
    int FeatureLineObjectCount,
    int LineObjectCount,
    int PolylineObjectCount,
    int RawFeatureLineSegmentCount,
    int CurvedFeatureLineSegmentCount,
    int SelectiveFeatureLineGetBulgeCallCount,
    IReadOnlyList<GardadexUnsupportedObjectDiagnostic> UnsupportedObjectDiagnostics,
    IReadOnlyList<GardadexSupportedObjectRejectionDiagnostic> RejectedSupportedObjectDiagnostics,
    IReadOnlyList<string> FeatureLineHandles,
    IReadOnlyList<GardadexFeatureLineCurveExtractionDiagnostic> FeatureLineCurveExtractionDiagnostics,
    TimeSpan SourceReadAndProjectionElapsed);

/// <summary>
/// None of these fields is validated, so empty strings or negative counts are stored as given.
/// </summary>
internal sealed record GardadexFeatureLineCurveExtractionDiagnostic(
    string Handle,
    string ObjectClass,
    string Corridor,
    string Baseline,
    string Region,
    string Code,
    GardadexFeatureLineCurveExtractionPath Path,
    int DeclaredCurveCount,
    int FallbackCandidateCount,
    int AuthoritativeGetBulgeCallCount);

/*
 * Immutable result of a curve fallback: success flag or failure reason, segment bulges, and counts
 * of candidates and completed calls.
 */
using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.PaintMap;

public sealed record GardadexAutoCorridorCurveFallbackResolution(
    bool Succeeded,
    string FailureReason,
    IReadOnlyList<double> PiSegmentBulges,
    int CandidateCount,
    int CompletedGetCurveRadiusCalls,
    int CompletedGetBulgeCalls);

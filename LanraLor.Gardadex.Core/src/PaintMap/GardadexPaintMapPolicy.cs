/*
 * Holds the paint map's tolerances and curve limits, checked once at construction so an instance
 * never carries a bad value. The constructor requires each value to be finite and positive, the
 * gap tolerance to exceed the node tolerance, and the chord sweep to be at most 180 degrees.
 * Default supplies the gap and curve limits from constants.
 */
using System;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// Names the paint map's topology and curve limits.
/// </summary>
public sealed class GardadexPaintMapPolicy
{
  /// <summary>
  /// Used by Default together with a caller-chosen node tolerance; that tolerance must stay below
  /// 0.25 or the constructor throws.
  /// </summary>
  public const double DefaultGapTolerance = 0.25d;
  public const double DefaultCurveMaximumSagitta = 0.01d;
  public const double DefaultCurveMaximumChordSweepDegrees = 10.0d;

  public GardadexPaintMapPolicy(
    double nodeTolerance,
    double gapTolerance,
    double curveMaximumSagitta,
    double curveMaximumChordSweepDegrees)
  {
    if (!GardadexPlanGeometry.IsFinitePositive(nodeTolerance))
      throw new ArgumentOutOfRangeException(nameof(nodeTolerance));

    // The comparison is strict, so equal tolerances are rejected too: node 0.25 with gap 0.25
    // throws.
    if (!GardadexPlanGeometry.IsFinitePositive(gapTolerance) || gapTolerance <= nodeTolerance)
      throw new ArgumentOutOfRangeException(nameof(gapTolerance));

    if (!GardadexPlanGeometry.IsFinitePositive(curveMaximumSagitta))
      throw new ArgumentOutOfRangeException(nameof(curveMaximumSagitta));

    // 180 degrees itself is accepted; 180.5 throws.
    if (!GardadexPlanGeometry.IsFinitePositive(curveMaximumChordSweepDegrees)
      || curveMaximumChordSweepDegrees > 180.0d)
    {
      throw new ArgumentOutOfRangeException(nameof(curveMaximumChordSweepDegrees));
    }

    NodeTolerance = nodeTolerance;
    GapTolerance = gapTolerance;
    CurveMaximumSagitta = curveMaximumSagitta;
    CurveMaximumChordSweepDegrees = curveMaximumChordSweepDegrees;
  }

  public double NodeTolerance { get; }

  public double GapTolerance { get; }

  public double CurveMaximumSagitta { get; }

  public double CurveMaximumChordSweepDegrees { get; }

  /// <summary>
  /// Default(0.1) gives gap 0.25, sagitta 0.01 and sweep 10 degrees.
  /// </summary>
  public static GardadexPaintMapPolicy Default(double nodeTolerance) =>
    new(
      nodeTolerance,
      DefaultGapTolerance,
      DefaultCurveMaximumSagitta,
      DefaultCurveMaximumChordSweepDegrees);
}

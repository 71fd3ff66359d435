/*
 * Immutable feature-line sample pairing an identity and code with a read-only list of
 * GardadexPoint3 points.
 */
using System.Collections.Generic;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

public sealed record GardadexAutoCorridorNativeFeatureLineSample(
    string Identity,
    string Code,
    IReadOnlyList<GardadexPoint3> Points);

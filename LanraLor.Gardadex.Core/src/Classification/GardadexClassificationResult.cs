/*
 * Bundles classified triangles with per-region counts and records whether those counts add up to
 * the number of triangles. The constructor takes the source count from the list length and the
 * output count from summing the count values with overflow checking, so Reconciled is true only
 * when the two totals are equal.
 */
using System;
using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.Classification;

public sealed class GardadexClassificationResult
{
    public GardadexClassificationResult(
        IReadOnlyList<GardadexClassifiedTriangle> triangles,
        IReadOnlyDictionary<string, int> counts)
    {
        Triangles = triangles ?? throw new ArgumentNullException(nameof(triangles));
        Counts = counts ?? throw new ArgumentNullException(nameof(counts));

        SourceTriangleCount = triangles.Count;
        OutputFaceCount = counts.Values.SumChecked();
        Reconciled = SourceTriangleCount == OutputFaceCount;
    }

    public IReadOnlyList<GardadexClassifiedTriangle> Triangles { get; }

    public IReadOnlyDictionary<string, int> Counts { get; }

    public int SourceTriangleCount { get; }

    public int OutputFaceCount { get; }

    public bool Reconciled { get; }
}

internal static class CountExtensions
{
    public static int SumChecked(this IEnumerable<int> values)
    {
        int sum = 0;

        foreach (int value in values)
        {
            // Overflow raises OverflowException rather than wrapping to a negative total that
            // could make reconciliation look wrong.
            sum = checked(sum + value);
        }

        return sum;
    }
}

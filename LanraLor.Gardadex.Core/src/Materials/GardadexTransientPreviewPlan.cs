/*
 * Plans how an incoming preview region's triangles are grouped into transient objects when the
 * region replaces part of an existing preview, and rejects plans that would exceed fixed limits.
 * PlanReplacement validates the counts and checks the triangle total both after replacement and
 * while old and new content coexist. It then uses one object per triangle for small regions or
 * fixed-size mesh chunks otherwise, switching to chunks when per-triangle objects would exceed the
 * object limit. The same after and coexisting checks are then applied to object counts.
 */
using System;
using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.Materials;

public enum GardadexTransientPreviewRepresentation
{
    FaceBatches,
    TriangleMeshBatches
}

public sealed record GardadexTransientPreviewBatch(int TriangleOffset, int TriangleCount);

public sealed record GardadexTransientPreviewPlan(
    GardadexTransientPreviewRepresentation Representation,
    int TriangleCount,
    IReadOnlyList<GardadexTransientPreviewBatch> Batches)
{
    /// <summary>
    /// Each batch becomes one transient object.
    /// </summary>
    public int TransientObjectCount => Batches.Count;
}

public static class GardadexTransientPreviewPlanner
{
    /// <summary>
    /// An incoming count at or below this gets one batch per triangle; for example, 512 uses
    /// FaceBatches and 513 uses mesh batches.
    /// </summary>
    public const int SmallRegionFaceLimit = 512;
    public const int MeshTrianglesPerBatch = 4_096;
    public const int MaximumTransientObjectCount = 1_024;
    public const int MaximumPreviewTriangleCount = 2_097_152;

    /// <summary>
    /// In-flight limits apply while the replaced content still exists alongside the incoming
    /// content, so they are higher than the steady-state limits.
    /// </summary>
    public const int MaximumInFlightTransientObjectCount = 1_536;
    public const int MaximumInFlightPreviewTriangleCount = 4_194_304;

    public static GardadexTransientPreviewPlan PlanReplacement(
        int incomingTriangleCount,
        int activeTriangleCount,
        int activeTransientObjectCount,
        int replacedTriangleCount,
        int replacedTransientObjectCount)
    {
        RequireNonNegative(incomingTriangleCount, nameof(incomingTriangleCount));
        RequireNonNegative(activeTriangleCount, nameof(activeTriangleCount));
        RequireNonNegative(activeTransientObjectCount, nameof(activeTransientObjectCount));
        RequireNonNegative(replacedTriangleCount, nameof(replacedTriangleCount));
        RequireNonNegative(replacedTransientObjectCount, nameof(replacedTransientObjectCount));

        // The replaced part must be a subset of what is active, which also keeps the subtraction
        // below non-negative.
        if (replacedTriangleCount > activeTriangleCount)
        {
            throw new ArgumentOutOfRangeException(nameof(replacedTriangleCount));
        }

        if (replacedTransientObjectCount > activeTransientObjectCount)
        {
            throw new ArgumentOutOfRangeException(nameof(replacedTransientObjectCount));
        }

        // Zero incoming triangles would produce an empty batch list.
        if (incomingTriangleCount == 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(incomingTriangleCount),
                "A Gardadex preview region must contain at least one triangle.");
        }

        // This is the steady-state total; for example, active 1000, replaced 400 and incoming 600
        // give 1200.
        int remainingTriangleCount = checked(
            activeTriangleCount - replacedTriangleCount + incomingTriangleCount);

        if (remainingTriangleCount > MaximumPreviewTriangleCount)
        {
            throw new InvalidOperationException(
                $"The exact Gardadex transient preview would contain {remainingTriangleCount} triangles; " +
                $"the verified safety limit is {MaximumPreviewTriangleCount}. " +
                "No preview triangles were omitted.");
        }

        // The replaced triangles are still counted here; the same example gives 1000 + 600 = 1600.
        int inFlightTriangleCount = checked(activeTriangleCount + incomingTriangleCount);

        if (inFlightTriangleCount > MaximumInFlightPreviewTriangleCount)
        {
            throw new InvalidOperationException(
                $"The atomic Gardadex preview replacement would temporarily contain {inFlightTriangleCount} triangles; " +
                $"the verified in-flight safety limit is {MaximumInFlightPreviewTriangleCount}. " +
                "The existing preview was retained and no preview triangles were omitted.");
        }

        GardadexTransientPreviewRepresentation representation =
            incomingTriangleCount <= SmallRegionFaceLimit
                ? GardadexTransientPreviewRepresentation.FaceBatches
                : GardadexTransientPreviewRepresentation.TriangleMeshBatches;

        IReadOnlyList<GardadexTransientPreviewBatch> batches = representation ==
                                                           GardadexTransientPreviewRepresentation.FaceBatches
            ? BuildFaceBatches(incomingTriangleCount)
            : BuildMeshBatches(incomingTriangleCount);

        int remainingTransientObjectCount = checked(
            activeTransientObjectCount - replacedTransientObjectCount + batches.Count);

        // Only FaceBatches can fall back, because mesh batches already need the fewest objects.
        // For example, with 900 active objects, none replaced and 200 incoming triangles, face
        // batches give 1100, which exceeds 1024. A single mesh batch gives 901 instead.
        if (remainingTransientObjectCount > MaximumTransientObjectCount &&
            representation == GardadexTransientPreviewRepresentation.FaceBatches)
        {
            representation = GardadexTransientPreviewRepresentation.TriangleMeshBatches;
            batches = BuildMeshBatches(incomingTriangleCount);
            remainingTransientObjectCount = checked(
                activeTransientObjectCount - replacedTransientObjectCount + batches.Count);
        }

        // This is reached when the active objects alone leave too little room even for mesh
        // batches.
        if (remainingTransientObjectCount > MaximumTransientObjectCount)
        {
            throw new InvalidOperationException(
                $"The exact Gardadex transient preview would require {remainingTransientObjectCount} transient objects; " +
                $"the verified safety limit is {MaximumTransientObjectCount}. " +
                "No preview triangles were omitted.");
        }

        // As with triangles, the replaced objects still count during the swap.
        int inFlightTransientObjectCount = checked(
            activeTransientObjectCount + batches.Count);

        if (inFlightTransientObjectCount > MaximumInFlightTransientObjectCount)
        {
            throw new InvalidOperationException(
                $"The atomic Gardadex preview replacement would temporarily require {inFlightTransientObjectCount} transient objects; " +
                $"the verified in-flight safety limit is {MaximumInFlightTransientObjectCount}. " +
                "The existing preview was retained and no preview triangles were omitted.");
        }

        return new GardadexTransientPreviewPlan(
            representation,
            incomingTriangleCount,
            batches);
    }

    private static GardadexTransientPreviewBatch[] BuildFaceBatches(int triangleCount)
    {
        // Each batch covers the single triangle at its own index.
        var batches = new GardadexTransientPreviewBatch[triangleCount];

        for (int index = 0; index < triangleCount; index++)
        {
            batches[index] = new GardadexTransientPreviewBatch(index, 1);
        }

        return batches;
    }

    private static List<GardadexTransientPreviewBatch> BuildMeshBatches(int triangleCount)
    {
        // Ceiling division; for example, 10000 triangles give (10000 + 4095) / 4096 = 3 batches.
        var batches = new List<GardadexTransientPreviewBatch>(
            checked(triangleCount + MeshTrianglesPerBatch - 1) / MeshTrianglesPerBatch);

        for (int offset = 0; offset < triangleCount; offset += MeshTrianglesPerBatch)
        {
            batches.Add(new GardadexTransientPreviewBatch(
                offset,
                Math.Min(MeshTrianglesPerBatch, triangleCount - offset)));
        }

        return batches;
    }

    private static void RequireNonNegative(int value, string parameterName)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}

/*
 * Describes what a processing overlay should display for one operation: feature-line counts, point
 * tallies, a phase, optional detail text and visibility. The constructor enforces the count rules.
 * The static factories then set the privately settable Detail and IsVisible through object
 * initializers after that validation. UnitLabel and IsGardadex read the operation's numeric
 * position, and IsSupportedRoute checks which module and tool identifiers may drive each
 * operation.
 */
using System;

namespace LanraLor.Host.Abstractions;

public sealed class ProcessingOverlayProgress
{
    public ProcessingOverlayProgress(
        ProcessingOverlayOperation operation,
        string phase,
        int completedFeatureLines,
        int totalFeatureLines,
        int skippedFeatureLines = 0,
        int calculatedPoints = 0,
        int insertedPoints = 0,
        int restoredPoints = 0,
        int removedPoints = 0)
    {
        if (string.IsNullOrWhiteSpace(phase))
        {
            throw new ArgumentException("A processing-overlay phase is required.", nameof(phase));
        }

        // A zero total is rejected, so every frame, including those built by the factories, needs
        // at least one unit.
        if (totalFeatureLines <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalFeatureLines));
        }

        if (completedFeatureLines < 0 || completedFeatureLines > totalFeatureLines)
        {
            throw new ArgumentOutOfRangeException(nameof(completedFeatureLines));
        }

        // Skipped lines count against the same total as completed ones: with 10 total and 7
        // completed, up to 3 may be skipped.
        if (skippedFeatureLines < 0
            || completedFeatureLines + skippedFeatureLines > totalFeatureLines)
        {
            throw new ArgumentOutOfRangeException(nameof(skippedFeatureLines));
        }

        // Any negative point tally is reported under the calculatedPoints parameter name.
        if (calculatedPoints < 0 || insertedPoints < 0 || restoredPoints < 0 || removedPoints < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(calculatedPoints));
        }

        Operation = operation;
        Phase = phase;
        CompletedFeatureLines = completedFeatureLines;
        TotalFeatureLines = totalFeatureLines;
        SkippedFeatureLines = skippedFeatureLines;
        CalculatedPoints = calculatedPoints;
        InsertedPoints = insertedPoints;
        RestoredPoints = restoredPoints;
        RemovedPoints = removedPoints;
    }

    public ProcessingOverlayOperation Operation { get; }

    public string Phase { get; }

    public int CompletedFeatureLines { get; }

    public int TotalFeatureLines { get; }

    public int SkippedFeatureLines { get; }

    public int CalculatedPoints { get; }

    public int InsertedPoints { get; }

    public int RestoredPoints { get; }

    public int RemovedPoints { get; }

    /// <summary>
    /// Relies on enum order: values 3 to 7 are the Gardadex operations, so new members must keep
    /// that range contiguous.
    /// </summary>
    public bool IsGardadex =>
        Operation is >= ProcessingOverlayOperation.GardadexPreparingPaintMap
        and <= ProcessingOverlayOperation.Riprap;

    /// <summary>
    /// Only Hidden sets this to false; every other construction path leaves the frame visible.
    /// </summary>
    public bool IsVisible { get; private set; } = true;

    /// <summary>
    /// Set only by SceneFrame; direct construction and Hidden leave it empty.
    /// </summary>
    public string Detail { get; private set; } = string.Empty;

    /// <summary>
    /// These alias the feature-line counts, so the Gardadex factories store their step counts in
    /// the feature-line fields.
    /// </summary>
    public int CompletedUnits => CompletedFeatureLines;

    public int TotalUnits => TotalFeatureLines;

    /// <summary>
    /// The two paint operations get their own labels. The rest of the 3 to 7 range, such as Fence,
    /// falls to "steps complete", and Brinolor operations show "Feature Lines".
    /// </summary>
    public string UnitLabel =>
        Operation switch
        {
            ProcessingOverlayOperation.GardadexPreparingPaintMap => "preparation steps",
            ProcessingOverlayOperation.GardadexPainting => "region update steps",
            _ when IsGardadex => "steps complete",
            _ => "Feature Lines",
        };

    public static ProcessingOverlayProgress GardadexPreparing(
        string phase,
        int completedUnits,
        int totalUnits,
        string detail = "")
    {
        return SceneFrame(
            ProcessingOverlayOperation.GardadexPreparingPaintMap,
            phase,
            completedUnits,
            totalUnits,
            detail);
    }

    public static ProcessingOverlayProgress GardadexPainting(
        string phase,
        int completedUnits,
        int totalUnits,
        string detail = "")
    {
        return SceneFrame(
            ProcessingOverlayOperation.GardadexPainting,
            phase,
            completedUnits,
            totalUnits,
            detail);
    }

    public static ProcessingOverlayProgress Scene(
        ProcessingOverlayOperation operation,
        string phase,
        int completedUnits,
        int totalUnits,
        string detail)
    {
        // Only the three scene operations are accepted here; the paint operations have their own
        // factories and Brinolor operations have none.
        if (operation is not (ProcessingOverlayOperation.Fence
            or ProcessingOverlayOperation.Guardrail
            or ProcessingOverlayOperation.Riprap))
        {
            throw new ArgumentOutOfRangeException(nameof(operation));
        }

        return SceneFrame(operation, phase, completedUnits, totalUnits, detail);
    }

    public static ProcessingOverlayProgress Hidden(
        ProcessingOverlayOperation operation)
    {
        // Uses a 0 of 1 count because the constructor requires a positive total; the object
        // initializer then turns visibility off.
        return new ProcessingOverlayProgress(
            operation,
            "Hidden",
            0,
            1)
        {
            IsVisible = false,
        };
    }

    /// <summary>
    /// Route check: Brinolor operations accept any tool id, while Gardadex operations require the
    /// exact tool id for each operation.
    /// </summary>
    public static bool IsSupportedRoute(
        string moduleId,
        string toolId,
        ProcessingOverlayOperation operation)
    {
        // Identifiers are compared with ordinal, case-sensitive string equality, and any module
        // other than these two gets false.
        if (moduleId == "et.brinolor")
        {
            // Depends on Brinolor through NukeElevationPoints staying contiguous at 0 to 2.
            return operation is >= ProcessingOverlayOperation.Brinolor
                and <= ProcessingOverlayOperation.NukeElevationPoints;
        }

        if (moduleId != "et.gardadex")
        {
            return false;
        }

        // For example, ("et.gardadex", "et.gardadex.fence", Fence) is supported. The same tool
        // with Guardrail, or any Brinolor operation under this module, returns false.
        return operation switch
        {
            ProcessingOverlayOperation.GardadexPreparingPaintMap
                or ProcessingOverlayOperation.GardadexPainting =>
                toolId == "et.gardadex.paint-materials",
            ProcessingOverlayOperation.Fence =>
                toolId == "et.gardadex.fence",
            ProcessingOverlayOperation.Guardrail =>
                toolId == "et.gardadex.guardrail",
            ProcessingOverlayOperation.Riprap =>
                toolId == "et.gardadex.riprap",
            _ => false,
        };
    }

    /// <summary>
    /// Routes step counts into the feature-line fields, so a totalUnits of zero or a completedUnits
    /// above it throws from the constructor. A null detail becomes empty.
    /// </summary>
    private static ProcessingOverlayProgress SceneFrame(
        ProcessingOverlayOperation operation,
        string phase,
        int completedUnits,
        int totalUnits,
        string detail)
    {
        return new ProcessingOverlayProgress(
            operation,
            phase,
            completedUnits,
            totalUnits)
        {
            Detail = detail ?? string.Empty,
        };
    }
}

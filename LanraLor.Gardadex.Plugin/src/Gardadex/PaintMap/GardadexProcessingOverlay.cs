/*
 * Reports Gardadex paint-map progress to an optional progress sink, attaching an overlay payload
 * that describes a preparing, painting or hidden state. The payload is built by reflection: the
 * factory looks up a public static method by name and exact parameter list on a contract type and
 * returns null if that lookup or call fails. The overlay class remembers which operation it last
 * showed successfully. Hide requests and Dispose act only on that operation. Report failures other
 * than cancellation are swallowed, so progress display cannot stop the calling work.
 */
using LanraLor.Host.Abstractions;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap;

internal sealed class GardadexProcessingOverlay : IDisposable
{
    /// <summary>
    /// Fixed denominator for preparation progress: ShowPreparing(2, ...) reports 2 of 4 units
    /// whatever number of steps the caller actually runs.
    /// </summary>
    internal const int PreparationStepCount = 4;

    private readonly IOperationProgress? progress;
    /// <summary>
    /// Type that must expose the static factory methods; payloads exist only when it has methods
    /// matching the expected names and signatures.
    /// </summary>
    private readonly Type overlayContractType;
    /// <summary>
    /// Operation of the last overlay reported without error; Hide and Dispose compare against it so
    /// this instance hides only what it showed.
    /// </summary>
    private ProcessingOverlayOperation? visibleOperation;

    /// <summary>
    /// Uses ProcessingOverlayProgress itself as the contract type.
    /// </summary>
    internal GardadexProcessingOverlay(IOperationProgress? progress)
        : this(progress, typeof(ProcessingOverlayProgress))
    {
    }

    internal GardadexProcessingOverlay(
        IOperationProgress? progress,
        Type overlayContractType)
    {
        this.progress = progress;
        this.overlayContractType = overlayContractType
            ?? throw new ArgumentNullException(nameof(overlayContractType));
    }

    internal void ShowPreparing(int completedSteps, string detail)
    {
        // With no sink, nothing is built or reported and visibleOperation stays null.
        if (progress == null)
            return;

        Publish(
            "Gardadex paint-map preparation",
            completedSteps,
            PreparationStepCount,
            "Calculating boundaries and paintable regions",
            GardadexProcessingOverlayFactory.CreatePreparing(
                overlayContractType,
                "Calculating boundaries and paintable regions",
                completedSteps,
                PreparationStepCount,
                detail));
    }

    internal void ShowPainting(int completedSteps, int totalSteps, string detail)
    {
        if (progress == null)
            return;

        Publish(
            "Gardadex region painting",
            completedSteps,
            totalSteps,
            "Colouring surface triangles",
            GardadexProcessingOverlayFactory.CreatePainting(
                overlayContractType,
                "Colouring surface triangles",
                completedSteps,
                totalSteps,
                detail));
    }

    internal void HidePreparing()
    {
        Hide(ProcessingOverlayOperation.GardadexPreparingPaintMap);
    }

    internal void HidePainting()
    {
        Hide(ProcessingOverlayOperation.GardadexPainting);
    }

    public void Dispose()
    {
        if (visibleOperation is { } operation)
            Hide(operation);
    }

    private void Publish(
        string stage,
        int completedUnits,
        int totalUnits,
        string message,
        ProcessingOverlayProgress? overlay)
    {
        if (progress == null)
            return;

        bool reported = TryReport(new OperationProgressUpdate(
            stage,
            completedUnits,
            totalUnits,
            message,
            overlay));
        // If reporting threw, or the factory returned null, the overlay counts as not shown, so a
        // later Hide sends nothing.
        visibleOperation = reported ? overlay?.Operation : null;
    }

    private void Hide(ProcessingOverlayOperation operation)
    {
        // Hiding an operation other than the visible one is a no-op, e.g. HidePainting while the
        // preparation overlay is showing.
        if (progress == null || visibleOperation != operation)
            return;

        ProcessingOverlayProgress? overlay =
            GardadexProcessingOverlayFactory.CreateHidden(overlayContractType, operation);
        if (overlay != null)
        {
            TryReport(new OperationProgressUpdate(
                "Gardadex processing overlay",
                0,
                0,
                string.Empty,
                overlay));
        }

        // Cleared even when the hidden payload could not be built or reported, so Dispose will not
        // retry a failed hide.
        visibleOperation = null;
    }

    /// <summary>
    /// Cancellation propagates to the caller; any other exception from the sink becomes false.
    /// </summary>
    private bool TryReport(OperationProgressUpdate update)
    {
        try
        {
            progress!.Report(update);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

internal static class GardadexProcessingOverlayFactory
{
    /// <summary>
    /// Exact parameter list (phase, completed units, total units, detail) that both visible-state
    /// factory methods must declare.
    /// </summary>
    private static readonly Type[] VisibleFactorySignature =
    [
        typeof(string),
        typeof(int),
        typeof(int),
        typeof(string),
    ];

    /// <summary>
    /// The hidden-state factory must take only the operation to hide.
    /// </summary>
    private static readonly Type[] HiddenFactorySignature =
    [
        typeof(ProcessingOverlayOperation),
    ];

    internal static ProcessingOverlayProgress? CreatePreparing(
        Type? contractType,
        string phase,
        int completedUnits,
        int totalUnits,
        string detail)
    {
        return TryInvoke(
            contractType,
            nameof(ProcessingOverlayProgress.GardadexPreparing),
            VisibleFactorySignature,
            phase,
            completedUnits,
            totalUnits,
            detail);
    }

    internal static ProcessingOverlayProgress? CreatePainting(
        Type? contractType,
        string phase,
        int completedUnits,
        int totalUnits,
        string detail)
    {
        return TryInvoke(
            contractType,
            nameof(ProcessingOverlayProgress.GardadexPainting),
            VisibleFactorySignature,
            phase,
            completedUnits,
            totalUnits,
            detail);
    }

    internal static ProcessingOverlayProgress? CreateHidden(
        Type? contractType,
        ProcessingOverlayOperation operation)
    {
        return TryInvoke(
            contractType,
            nameof(ProcessingOverlayProgress.Hidden),
            HiddenFactorySignature,
            operation);
    }

    /// <summary>
    /// nameof only borrows member names; the method is looked up on contractType. Null results when
    /// the type is null, lacks a public static method with that exact signature, or returns
    /// something other than ProcessingOverlayProgress. Null also results when the call throws,
    /// because Invoke wraps the exception and the catch below swallows it.
    /// </summary>
    private static ProcessingOverlayProgress? TryInvoke(
        Type? contractType,
        string methodName,
        Type[] signature,
        params object[] arguments)
    {
        if (contractType == null)
            return null;

        try
        {
            return contractType
                .GetMethod(
                    methodName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static,
                    binder: null,
                    types: signature,
                    modifiers: null)?
                .Invoke(null, arguments) as ProcessingOverlayProgress;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

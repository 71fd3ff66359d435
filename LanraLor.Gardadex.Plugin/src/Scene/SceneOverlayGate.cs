/*
 * Opens a scene processing phase by reporting a frame at zero of the given total units, labelled
 * Preparing geometry. It throws OperationCanceledException if cancellation is requested just
 * before or just after that report.
 */
using LanraLor.Host.Abstractions;
using System.Runtime.CompilerServices;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class SceneOverlayGate
{
    internal static void Begin(IOperationProgress progress, ProcessingOverlayOperation operation, string phase, int totalUnits, System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PublishInitialFrame(progress, operation, phase, totalUnits);
        cancellationToken.ThrowIfCancellationRequested();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PublishInitialFrame(IOperationProgress progress, ProcessingOverlayOperation operation, string phase, int totalUnits) =>
        progress.Report(new OperationProgressUpdate(
            phase,
            0,
            totalUnits,
            string.Empty,
            ProcessingOverlayProgress.Scene(operation, phase, 0, totalUnits, "Preparing geometry")));
}

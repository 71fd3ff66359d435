/*
 * Operations a processing overlay can show; range checks elsewhere depend on these numeric values.
 */
namespace LanraLor.Host.Abstractions;

public enum ProcessingOverlayOperation
{
    Brinolor = 0,
    RestorePreBrinolorState = 1,
    NukeElevationPoints = 2,
    GardadexPreparingPaintMap = 3,
    GardadexPainting = 4,
    Fence = 5,
    Guardrail = 6,
    Riprap = 7,
}

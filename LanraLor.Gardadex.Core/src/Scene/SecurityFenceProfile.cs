namespace LanraLor.Gardadex.Core.Scene;
/// <summary>Security fence profile: fabric height from the settings, arms rising and reaching out 0.3 m, strands at 0, 0.15 and 0.3 m.</summary>
public sealed record SecurityFenceProfile(double FabricHeight, double ArmRise, double ArmOutward, double[] StrandOffsets)
{
    /// <summary>
    /// Arm reach and strand offsets are set in metres and scaled by the drawing's units per metre.
    /// </summary>
    public static SecurityFenceProfile For(FenceSettings settings)=>new(settings.Height,.3*settings.UnitsPerMetre,.3*settings.UnitsPerMetre,[0,.15*settings.UnitsPerMetre,.3*settings.UnitsPerMetre]);
}

using System;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>Session-independent color policy for Gardadex-owned scene layers.</summary>
public static class GardadexSceneLayerDefaults
{
    /// <summary>
    /// Default color index for a new C-BOLL or C-CUL layer.
    /// </summary>
    public static short NewLayerColor(string layer) => layer switch
    {
        "C-BOLL" => 2,
        "C-CUL" => 5,
        _ => throw new ArgumentException("No Gardadex default color is defined for this layer.", nameof(layer))
    };
}

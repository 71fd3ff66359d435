namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    /// <summary>
    /// The animations the host can draw; "Sean" is the Brinolor feature-line tool.
    /// </summary>
    internal enum SupplementalGraphicVisual
    {
        SeanHybrid,
        RestorePreSeanState,
        NukeElevationPoints,
        SnowflakeCleanup
    }

    /// <summary>
    /// What to show for one command: the command and the manifest's graphic id (kept for telemetry)
    /// and the visual that id names.
    /// </summary>
    internal sealed class SupplementalGraphicProfile
    {
        internal SupplementalGraphicProfile(string command, string graphicId, SupplementalGraphicVisual visual)
        {
            Command = command;
            GraphicId = graphicId;
            Visual = visual;
        }

        internal string Command { get; }

        internal string GraphicId { get; }

        internal SupplementalGraphicVisual Visual { get; }
    }
}

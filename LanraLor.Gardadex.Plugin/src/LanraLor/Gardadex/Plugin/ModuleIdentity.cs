namespace LanraLor.Gardadex.Plugin;

/// <summary>
/// Tool ids and command names must stay in step with the CommandMethod names in GardadexCommands;
/// changing a tool id changes how the host identifies the tool.
/// </summary>
internal static class ModuleIdentity
{
    /// <summary>
    /// Every tool id is this module id plus a suffix.
    /// </summary>
    public const string ModuleId = "et.gardadex";

    public const string PaintMaterialsToolId = "et.gardadex.paint-materials";
    public const string PaintMaterialsCommand = "ETROSS";

    public const string FenceToolId = "et.gardadex.fence";
    public const string FenceCommand = "ETROSSFENCE";

    public const string GuardrailToolId = "et.gardadex.guardrail";
    public const string GuardrailCommand = "ETROSSGUARDRAIL";

    public const string RiprapToolId = "et.gardadex.riprap";
    public const string RiprapCommand = "ETROSSRIPRAP";

    public const string CulvertToolId = "et.gardadex.culvert";
    public const string CulvertCommand = "ETROSSCULVERT";

    public const string CulvertRiprapToolId = "et.gardadex.culvert-riprap";
    public const string CulvertRiprapCommand = "ETROSSCULVERTRIPRAP";

    public const string BollardToolId = "et.gardadex.bollard";
    public const string BollardCommand = "ETROSSBOLLARD";
}

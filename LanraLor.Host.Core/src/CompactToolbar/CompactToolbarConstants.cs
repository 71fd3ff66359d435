/*
 * Fixed names for the compact toolbar: its command, menu group and toolbar names, and the IDs and
 * titles of the ribbon panel and button tied to it.
 */
namespace LanraLor.Host.Core.CompactToolbar
{
    public static class CompactToolbarConstants
    {
        public const string CommandName = "ETTOOLBAR";
        public const string MenuGroupName = "LANRALOR";
        public const string ToolbarName = "LanraLor Compact";
        public const string RibbonPanelId = "lanralor.interface";
        public const string RibbonPanelTitle = "Interface";
        public const string RibbonButtonId = "lanralor.compact-toolbar";
        public const string RibbonButtonTitle = "Compact Toolbar";
    }
}

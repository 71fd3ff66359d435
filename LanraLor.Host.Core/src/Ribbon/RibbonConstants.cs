/*
 * Fixed identifier and display title of the ribbon tab.
 */
namespace LanraLor.Host.Core.Ribbon
{
    public static class RibbonConstants
    {
        public const string TabId = "lanralor.ribbon.tab";
        public const string TabTitle = "LanraLor";
    }
}

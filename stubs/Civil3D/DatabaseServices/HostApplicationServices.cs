// Stand-in for AutoCAD's host services (Autodesk.AutoCAD.DatabaseServices.HostApplicationServices): written from LanraLor's callers only.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class HostApplicationServices
    {
        /// <summary>The services in use; a test may put in its own to answer UserBreak.</summary>
        public static HostApplicationServices Current { get; set; } = new HostApplicationServices();

        /// <summary>True when the user pressed Esc during a long operation; the host program never breaks.</summary>
        public virtual bool UserBreak()
        {
            return false;
        }
    }
}

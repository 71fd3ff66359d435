// Stand-in: the system variables the drawing-side callers read (CVPORT for the viewport PointToScreen projects into, DYNPROMPT that
// the keyword prompt switches off and restores), with the values of a drawing opened in model space. Written from LanraLor's callers only.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        static Application()
        {
            SystemVariables["CVPORT"] = (short)2;
            SystemVariables["DYNPROMPT"] = (short)1;
        }
    }
}

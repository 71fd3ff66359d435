// Stand-in for AutoCAD's command-line editor (Autodesk.AutoCAD.EditorInput.Editor): written from LanraLor's callers only.
namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
    }
}

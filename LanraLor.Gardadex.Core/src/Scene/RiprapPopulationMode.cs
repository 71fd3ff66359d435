/*
 * Selects between two riprap population modes, FillMat (0) and Count (1).
 */
namespace LanraLor.Gardadex.Core.Scene
{
    public enum RiprapPopulationMode
    {
        FillMat = 0,
        Count = 1
    }
}

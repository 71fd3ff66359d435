/*
 * Supported Civil 3D releases; each value equals its release year.
 */
namespace LanraLor.Host.Core.Manifests
{
    public enum Civil3DRelease
    {
        Civil3D2024 = 2024,
        Civil3D2025 = 2025,
        Civil3D2026 = 2026,
        Civil3D2027 = 2027
    }
}

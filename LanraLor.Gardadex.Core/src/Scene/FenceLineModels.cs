/*
 * Declares enumerations for fence path mode, style, security side, gate type, hinge, swing and
 * rolling direction, and command-line keyword result kinds. Each member has a fixed integer value.
 */
namespace LanraLor.Gardadex.Core.Scene
{
    public enum FencePathMode
    {
        FollowGrade = 0,
        StraightBetweenPosts = 1
    }

    public enum FenceStyle
    {
        StandardChainLink = 0,
        SecurityBarbedWire = 1
    }

    public enum FenceSecuritySide
    {
        Left = 0,
        Right = 1
    }

    public enum FenceGateType
    {
        SingleSwing = 0,
        DoubleSwing = 1,
        Rolling = 2,
        DoubleRolling = 3
    }

    public enum FenceGateHingeSide
    {
        Left = 0,
        Right = 1
    }

    /// <summary>
    /// Unlike the hinge and rolling enums, swing has a third value besides Left and Right.
    /// </summary>
    public enum FenceGateSwingSide
    {
        Left = 0,
        Right = 1,
        LegacyFromHinge = 2
    }

    public enum FenceGateRollingDirection
    {
        Left = 0,
        Right = 1
    }

    public enum GardadexCommandLineKeywordResultKind
    {
        Resolved = 0,
        Invalid = 1,
        Ambiguous = 2
    }
}

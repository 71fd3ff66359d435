namespace LanraLor.Gardadex.Core.Scene;

/// <summary>Applies fence option mutations without exposing type-specific styles to neutral callers.</summary>
public static class FenceSettingsMutation
{
    /// <summary>Applies a setting change while keeping the active fence style and security side.</summary>
    public static FenceSettings ApplyPreservingStyle(FenceSettings current, Func<FenceSettings, FenceSettings> change)
    {
        if (current is null) throw new ArgumentNullException(nameof(current));
        if (change is null) throw new ArgumentNullException(nameof(change));
        // Style and SecuritySide are copied back from the current settings after the change runs,
        // so any edit to those two has no effect. A null result is rejected.
        return (change(current) ?? throw new ArgumentException("Fence settings mutation returned no settings.", nameof(change))) with
        {
            Style = current.Style,
            SecuritySide = current.SecuritySide
        };
    }
}

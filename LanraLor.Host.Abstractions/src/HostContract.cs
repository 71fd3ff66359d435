namespace LanraLor.Host.Abstractions;



/// <summary>Identifies the host API compatibility range supported by this assembly version.</summary>

public static class HostContract

{

    /// <summary>The supported major API version.</summary>

    public const int SupportedMajor = 1;



    /// <summary>The API minor version exercised by this assembly.</summary>

    public const int CurrentMinor = 0;



    /// <summary>The oldest compatible minor version in the current major version.</summary>

    public const int MinimumSupportedMinor = 0;

}

using System;



namespace LanraLor.Host.Abstractions;



/// <summary>Indicates that the LanraLor Host is not loaded and initialized.</summary>

public sealed class HostApiUnavailableException : InvalidOperationException

{

    /// <summary>
    /// Thrown by HostApi.Current when no Host instance has been initialized yet.
    /// </summary>
    public HostApiUnavailableException(string message)

        : base(message)

    {

    }

}

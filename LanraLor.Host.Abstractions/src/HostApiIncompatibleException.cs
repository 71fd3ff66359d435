using System;



namespace LanraLor.Host.Abstractions;



/// <summary>Indicates that the loaded Host does not support the module contract version.</summary>

public sealed class HostApiIncompatibleException : InvalidOperationException

{

    /// <summary>
    /// Thrown by HostApi.Current when the Host contract major version is not 1.
    /// </summary>
    public HostApiIncompatibleException(string message)

        : base(message)

    {

    }

}

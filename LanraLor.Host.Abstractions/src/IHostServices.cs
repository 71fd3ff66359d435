namespace LanraLor.Host.Abstractions;



/// <summary>Exposes the Host services available to a module.</summary>

public interface IHostServices

{

    /// <summary>Gets the Host service that executes registered tools.</summary>

    IToolExecutor ToolExecutor { get; }



    /// <summary>Gets the Host API version information.</summary>

    IHostVersionInfo Version { get; }

}

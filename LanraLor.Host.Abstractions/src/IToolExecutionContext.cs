using System.Threading;

using Microsoft.Extensions.Logging;



namespace LanraLor.Host.Abstractions;



/// <summary>Provides host services for one tool execution.</summary>

public interface IToolExecutionContext

{

    /// <summary>Gets the module identifier.</summary>

    string ModuleId { get; }



    /// <summary>Gets the tool identifier.</summary>

    string ToolId { get; }



    /// <summary>Gets the operation correlation identifier.</summary>

    string CorrelationId { get; }



    /// <summary>Gets the operation logger.</summary>

    ILogger Logger { get; }



    /// <summary>Gets opaque settings for this module and user.</summary>

    IScopedSettingsStore Settings { get; }



    /// <summary>Gets operation progress.</summary>

    IOperationProgress Progress { get; }



    /// <summary>Gets the cancellation token.</summary>

    CancellationToken CancellationToken { get; }

}

/*
 * Contracts for the tool execution path: creating correlation IDs, leasing per-run progress with a
 * cancellation token, settings stores scoped to a module and tool, entitlement checks against a
 * module version, resolving an installed tool, and presenting results.
 */
using System;
using LanraLor.Host.Abstractions;

namespace LanraLor.Host.Core.Execution
{
    public interface ICorrelationIdFactory
    {
        string Create();
    }

    public interface IExecutionProgressFactory
    {
        IExecutionProgressLease Create(
            string moduleId,
            string toolId,
            string correlationId);
    }

    /// <summary>
    /// The lease is IDisposable, so whoever creates it owns it. Complete receives the tool's final
    /// result.
    /// </summary>
    public interface IExecutionProgressLease : IDisposable
    {
        IOperationProgress Progress { get; }

        System.Threading.CancellationToken CancellationToken { get; }

        void Complete(ToolResult result);
    }

    public interface IScopedSettingsStoreFactory
    {
        IScopedSettingsStore Create(
            string moduleId,
            string toolId);
    }

    public interface IEntitlementValidator
    {
        EntitlementDecision Validate(
            string entitlementId,
            string productDisplayName,
            Version moduleVersion);
    }

    public interface IExecutionRegistry
    {
        /// <summary>
        /// Follows the Try pattern: a false return means no tool was resolved.
        /// </summary>
        bool TryResolve(
            string moduleId,
            string toolId,
            out InstalledTool tool);
    }

    public interface IExecutionResultPresenter
    {
        void Present(ToolResult result);
    }
}

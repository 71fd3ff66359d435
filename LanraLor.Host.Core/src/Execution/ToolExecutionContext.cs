/*
 * Holds the small types the executor works with: the entitlement verdict for a tool, the installed
 * tool identity resolved from the catalog, a correlation id generator, and the context handed to a
 * running tool operation. ToolExecutor builds the context from an InstalledTool plus the per-run
 * logger, settings, progress and cancellation token.
 */
using System;
using System.Threading;
using LanraLor.Host.Abstractions;
using Microsoft.Extensions.Logging;

namespace LanraLor.Host.Core.Execution
{
    /// <summary>
    /// Instances come only from Granted or Denied, so a denial always carries a recovery message;
    /// ToolExecutor returns that message as the rejection text.
    /// </summary>
    public sealed class EntitlementDecision
    {
        private EntitlementDecision(bool isGranted, string recoveryMessage)
        {
            IsGranted = isGranted;
            RecoveryMessage = recoveryMessage;
        }

        public bool IsGranted { get; }
        public string RecoveryMessage { get; }
        public static EntitlementDecision Granted() => new EntitlementDecision(true, string.Empty);
        public static EntitlementDecision Denied(string recoveryMessage)
        {
            // Null, empty and whitespace-only messages are refused because the message is the only
            // guidance returned with a denial.
            if (string.IsNullOrWhiteSpace(recoveryMessage)) throw new ArgumentException("A recovery message is required.", nameof(recoveryMessage));
            return new EntitlementDecision(false, recoveryMessage);
        }
    }

    public sealed class InstalledTool
    {
        public InstalledTool(string moduleId, string toolId, string displayName, string entitlementId, Version moduleVersion)
        {
            ModuleId = moduleId ?? throw new ArgumentNullException(nameof(moduleId));
            ToolId = toolId ?? throw new ArgumentNullException(nameof(toolId));
            DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
            EntitlementId = entitlementId ?? throw new ArgumentNullException(nameof(entitlementId));
            ModuleVersion = moduleVersion ?? throw new ArgumentNullException(nameof(moduleVersion));
        }
        public string ModuleId { get; }
        public string ToolId { get; }
        public string DisplayName { get; }
        public string EntitlementId { get; }
        public Version ModuleVersion { get; }
    }

    public sealed class GuidCorrelationIdFactory : ICorrelationIdFactory
    {
        /// <summary>
        /// Format "N" yields 32 hexadecimal digits with no hyphens or braces.
        /// </summary>
        public string Create() => Guid.NewGuid().ToString("N");
    }

    internal sealed class ToolExecutionContext : IToolExecutionContext
    {
        /// <summary>
        /// Only the module and tool ids are copied from the tool; the other values are stored as
        /// given, and in ToolExecutor the cancellation token is the one from the progress lease.
        /// </summary>
        public ToolExecutionContext(InstalledTool tool, string correlationId, ILogger logger, IScopedSettingsStore settings, IOperationProgress progress, CancellationToken cancellationToken)
        {
            ModuleId = tool.ModuleId;
            ToolId = tool.ToolId;
            CorrelationId = correlationId;
            Logger = logger;
            Settings = settings;
            Progress = progress;
            CancellationToken = cancellationToken;
        }

        public string ModuleId { get; }
        public string ToolId { get; }
        public string CorrelationId { get; }
        public ILogger Logger { get; }
        public IScopedSettingsStore Settings { get; }
        public IOperationProgress Progress { get; }
        public CancellationToken CancellationToken { get; }
    }
}

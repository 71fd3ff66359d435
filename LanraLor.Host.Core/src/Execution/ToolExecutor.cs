/*
 * Runs a tool operation for the host and turns the expected outcomes into a ToolResult.
 * ModuleCatalogExecutionRegistry indexes each tool of each cataloged module. ToolExecutor resolves
 * the requested tool there and checks its entitlement. It then builds a per-run logger scope,
 * settings store and progress lease, calls the operation with a ToolExecutionContext, and finally
 * hands the result to the presenter. Cancellation and unexpected exceptions inside the run become
 * Cancelled or UnexpectedFailure results, and progress completion and presentation failures are
 * logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using LanraLor.Host.Abstractions;
using Microsoft.Extensions.Logging;

namespace LanraLor.Host.Core.Execution
{
    public sealed class ModuleCatalogExecutionRegistry : IExecutionRegistry
    {
        /// <summary>
        /// Keyed by Key(moduleId, toolId) and compared ignoring case, so "Grading\nSlope" and
        /// "grading\nSLOPE" are the same entry.
        /// </summary>
        private readonly Dictionary<string, InstalledTool> tools = new Dictionary<string, InstalledTool>(StringComparer.OrdinalIgnoreCase);
        public ModuleCatalogExecutionRegistry(Catalog.ModuleCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            // Registers each tool under its module; a second tool with the same module and tool
            // id, identical or differing only by case, makes Dictionary.Add throw and the
            // constructor fail.
            foreach (Discovery.DiscoveredModule module in catalog.Modules)
                foreach (Manifests.ToolManifest tool in module.Manifest.Tools)
                    tools.Add(Key(module.Manifest.ModuleId, tool.ToolId), new InstalledTool(module.Manifest.ModuleId, tool.ToolId, module.Manifest.DisplayName, module.Manifest.EntitlementId, module.Manifest.ModuleVersion));
        }
        public bool TryResolve(string moduleId, string toolId, out InstalledTool tool)
        {
            bool found = tools.TryGetValue(Key(moduleId, toolId), out InstalledTool match); tool = match; return found;
        }
        /// <summary>
        /// Null ids become empty strings, and the newline separator keeps ("ab", "c") and ("a",
        /// "bc") apart as "ab\nc" and "a\nbc".
        /// </summary>
        private static string Key(string moduleId, string toolId) => (moduleId ?? string.Empty) + "\n" + (toolId ?? string.Empty);
    }

    public sealed class ToolExecutor : IToolExecutor
    {
        private static readonly Action<ILogger, ToolOutcome, Exception> LogCompleted = LoggerMessage.Define<ToolOutcome>(LogLevel.Information, new EventId(1001, "ToolCompleted"), "Tool completed with outcome {Outcome}.");
        private static readonly Action<ILogger, Exception> LogCancelled = LoggerMessage.Define(LogLevel.Information, new EventId(1002, "ToolCancelled"), "Tool execution was cancelled at a safe checkpoint.");
        private static readonly Action<ILogger, Exception> LogUnexpectedFailure = LoggerMessage.Define(LogLevel.Error, new EventId(1003, "ToolFailed"), "Unexpected tool failure.");
        private static readonly Action<ILogger, Exception> LogPresentationFailure = LoggerMessage.Define(LogLevel.Error, new EventId(1004, "ResultPresentationFailed"), "The final tool outcome could not be presented in Civil 3D.");
        private static readonly Action<ILogger, Exception> LogProgressCompletionFailure = LoggerMessage.Define(LogLevel.Warning, new EventId(1005, "ProgressCompletionFailed"), "Optional progress completion handling failed open.");
        private readonly IExecutionRegistry registry;
        private readonly IEntitlementValidator entitlementValidator;
        private readonly ILoggerFactory loggerFactory;
        private readonly IScopedSettingsStoreFactory settingsFactory;
        private readonly IExecutionProgressFactory progressFactory;
        private readonly ICorrelationIdFactory correlationIdFactory;
        private readonly IExecutionResultPresenter resultPresenter;
        public ToolExecutor(IExecutionRegistry registry, IEntitlementValidator entitlementValidator, ILoggerFactory loggerFactory, IScopedSettingsStoreFactory settingsFactory, IExecutionProgressFactory progressFactory, ICorrelationIdFactory correlationIdFactory, IExecutionResultPresenter resultPresenter)
        {
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
            this.entitlementValidator = entitlementValidator ?? throw new ArgumentNullException(nameof(entitlementValidator));
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this.settingsFactory = settingsFactory ?? throw new ArgumentNullException(nameof(settingsFactory));
            this.progressFactory = progressFactory ?? throw new ArgumentNullException(nameof(progressFactory));
            this.correlationIdFactory = correlationIdFactory ?? throw new ArgumentNullException(nameof(correlationIdFactory));
            this.resultPresenter = resultPresenter ?? throw new ArgumentNullException(nameof(resultPresenter));
        }
        /// <summary>
        /// The result is computed first and returned even when presenting it throws; that failure
        /// is only logged under a fixed category. An ArgumentNullException for a null operation
        /// leaves before any presentation.
        /// </summary>
        public ToolResult Execute(string moduleId, string toolId, ToolOperation operation)
        {
            ToolResult result = ExecuteCore(moduleId, toolId, operation);
            try { resultPresenter.Present(result); }
            catch (Exception exception)
            {
                ILogger presentationLogger = loggerFactory.CreateLogger("LanraLor.Host.ResultPresentation");
                LogPresentationFailure(presentationLogger, exception);
            }
            return result;
        }
        private ToolResult ExecuteCore(string moduleId, string toolId, ToolOperation operation)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            // Rejections for an unknown tool and for entitlement problems happen before a
            // correlation id, logger scope or progress lease exist.
            if (!registry.TryResolve(moduleId, toolId, out InstalledTool tool)) return ToolResult.Rejected("The requested LanraLor command is not installed or is incompatible with this Host.");
            EntitlementDecision entitlement;
            // Any exception from the validator is turned into a rejection that names the tool,
            // rather than escaping to the caller.
            try { entitlement = entitlementValidator.Validate(tool.EntitlementId, tool.DisplayName, tool.ModuleVersion); }
            catch (Exception) { return ToolResult.Rejected("The " + tool.DisplayName + " license could not be validated. Repair the license and try again."); }
            if (!entitlement.IsGranted) return ToolResult.Rejected(entitlement.RecoveryMessage);

            // The logger category is the module id and tool id joined by a dot, for example
            // "Grading.Slope".
            string correlationId = correlationIdFactory.Create(); ILogger logger = loggerFactory.CreateLogger(tool.ModuleId + "." + tool.ToolId);
            var scope = new Dictionary<string, object> { ["ModuleId"] = tool.ModuleId, ["ToolId"] = tool.ToolId, ["CorrelationId"] = correlationId };
            IDisposable scopeLifetime = logger.BeginScope(scope);
            // Left null until progress creation succeeds, so the catch blocks and the finally can
            // tell whether a lease exists.
            IExecutionProgressLease progressLease = null;
            try
            {
                // Settings and progress are created inside the try, so a failure in either factory
                // becomes an UnexpectedFailure result instead of an exception.
                IScopedSettingsStore settings = settingsFactory.Create(tool.ModuleId, tool.ToolId);
                progressLease = progressFactory.Create(tool.ModuleId, tool.ToolId, correlationId);
                var context = new ToolExecutionContext(tool, correlationId, logger, settings, progressLease.Progress, progressLease.CancellationToken);
                // A cancellation requested before the operation starts goes straight to the
                // OperationCanceledException handler without calling the operation.
                context.CancellationToken.ThrowIfCancellationRequested();
                // A null result is treated as a tool failure: the InvalidOperationException is
                // caught below and reported as UnexpectedFailure.
                ToolResult result = operation(context); if (result == null) throw new InvalidOperationException("A tool operation returned no final outcome.");
                TryCompleteProgress(progressLease, result, logger);
                LogCompleted(logger, result.Outcome, null);
                return result;
            }
            catch (OperationCanceledException) { LogCancelled(logger, null); ToolResult result = ToolResult.Cancelled("The operation was cancelled. The drawing was not changed."); TryCompleteProgress(progressLease, result, logger); return result; }
            catch (Exception exception)
            {
                // This handler must follow the OperationCanceledException one, which derives from
                // Exception; the correlation id in the message lets a user's report be matched to
                // this log entry.
                LogUnexpectedFailure(logger, exception);
                ToolResult result = ToolResult.UnexpectedFailure("LanraLor could not complete the operation. The drawing was not changed. Reference " + correlationId + ".");
                // progressLease may still be null here when settings or progress creation failed;
                // TryCompleteProgress then does nothing.
                TryCompleteProgress(progressLease, result, logger);
                return result;
            }
            finally { progressLease?.Dispose(); scopeLifetime?.Dispose(); }
        }
        /// <summary>
        /// Never throws: a failing Complete is logged as a warning, and a failure of that logging
        /// is swallowed too, so completion handling cannot replace the result being returned.
        /// </summary>
        private static void TryCompleteProgress(IExecutionProgressLease progressLease, ToolResult result, ILogger logger)
        {
            if (progressLease == null) return;
            try { progressLease.Complete(result); }
            catch (Exception exception)
            {
                try { LogProgressCompletionFailure(logger, exception); }
                catch (Exception) { }
            }
        }
    }
}

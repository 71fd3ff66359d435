/*
 * Tests ToolExecutor, which runs an operation for a module and tool found in a catalog built with
 * the ModuleCatalogBuilderTests helpers. A single FakeHost plays every host service. It records
 * the licence check, hands out a settings store, a progress lease with a cancellation token and
 * the correlation id corr-42, and collects completed and presented results. Run wraps each
 * operation so that ran shows whether it was invoked. From FakeHost's records the tests check
 * which steps happened for each outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Core.Catalog;
using LanraLor.Host.Core.Execution;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LanraLor.Tests.Host.Core
{
    public sealed class ToolExecutorTests
    {
        /// <summary>
        /// xUnit creates a new class instance per test case, so each test gets a fresh FakeHost and
        /// a fresh ran flag.
        /// </summary>
        private readonly FakeHost host = new FakeHost();
        /// <summary>
        /// Only the wrapper in Run sets this, so it is true exactly when the executor invoked the
        /// operation.
        /// </summary>
        private bool ran;

        private ToolResult Run(ToolOperation operation, string moduleId = "lanralor.survey", string toolId = "survey.draw")
        {
            // The catalog holds one module, lanralor.survey, with tool survey.draw bound to
            // LLDRAW; Run's default ids look up that tool.
            ModuleCatalog catalog = new ModuleCatalogBuilder().Build(new[] { ModuleCatalogBuilderTests.Module("lanralor.survey", ModuleCatalogBuilderTests.Tool("survey.draw", "LLDRAW")) }, ModuleCatalogBuilderTests.Context);
            // The same FakeHost is passed for every service after the logger factory, and lookups
            // go through a registry built over the catalog.
            var executor = new ToolExecutor(new ModuleCatalogExecutionRegistry(catalog), host, NullLoggerFactory.Instance, host, host, host, host);
            return executor.Execute(moduleId, toolId, context => { ran = true; return operation(context); });
        }

        [Fact]
        public void GrantedRunGivesTheOperationItsContextAndPresentsTheResult()
        {
            IToolExecutionContext seen = null;

            ToolResult result = Run(context => { seen = context; return ToolResult.Succeeded("Drawn."); });

            Assert.Equal(ToolOutcome.Succeeded, result.Outcome);
            Assert.Equal(("lanralor.survey", "survey.draw", "corr-42"), (seen.ModuleId, seen.ToolId, seen.CorrelationId));
            // The validator receives the entitlement id, display name and module version derived
            // by the catalog helpers, which FakeHost joins with bars.
            Assert.Equal("ent.lanralor.survey|lanralor.survey name|1.2.3", host.Validated);
            Assert.Same(result, Assert.Single(host.Presented));
            Assert.Same(result, Assert.Single(host.Completed));
            Assert.True(host.Disposed);
        }

        [Theory]
        [InlineData("lanralor.survey", "survey.erase", false)]
        [InlineData("LanraLor.Survey", "SURVEY.DRAW", true)]
        public void UnknownToolIsRejectedBeforeAnyLicenceCheck(string moduleId, string toolId, bool installed)
        {
            ToolResult result = Run(context => ToolResult.Succeeded(), moduleId, toolId);

            Assert.Equal(installed ? ToolOutcome.Succeeded : ToolOutcome.Rejected, result.Outcome);
            Assert.Equal(installed, host.Validated != null);
            Assert.Equal(installed, ran);
            Assert.Same(result, Assert.Single(host.Presented));
        }

        [Theory]
        [InlineData("Activate the Survey licence and try again.", "Activate the Survey licence and try again.")]
        [InlineData(null, "The lanralor.survey name license could not be validated. Repair the license and try again.")]
        public void DeniedOrFailingLicenceRejectsWithoutRunning(string recovery, string message)
        {
            // A null recovery makes the validator throw. The expected message then shows that a
            // throwing validator becomes a rejection naming the product, rather than an exception
            // escaping.
            host.Decide = () => recovery == null ? throw new IOException("licence store") : EntitlementDecision.Denied(recovery);

            ToolResult result = Run(context => ToolResult.Succeeded());

            Assert.Equal((ToolOutcome.Rejected, message), (result.Outcome, result.UserMessage));
            Assert.False(ran);
            // Completed stays empty, so a licence rejection never reaches the progress lease's
            // Complete.
            Assert.Empty(host.Completed);
            Assert.Same(result, Assert.Single(host.Presented));
        }

        [Theory]
        [InlineData("throws", 1)]
        [InlineData("returnsNull", 1)]
        [InlineData("settingsFail", 0)]
        public void FailureBecomesUnexpectedFailureNamingTheCorrelationId(string failure, int completions)
        {
            host.SettingsFail = failure == "settingsFail";

            // The cast gives the conditional a type, since one branch is a throw and the other a
            // bare null.
            ToolResult result = Run(context => failure == "throws" ? throw new IOException("disk") : (ToolResult)null);

            Assert.Equal(ToolOutcome.UnexpectedFailure, result.Outcome);
            Assert.EndsWith("Reference corr-42.", result.UserMessage);
            Assert.Equal(completions, host.Completed.Count);
            Assert.Same(result, Assert.Single(host.Presented));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancelledRunBecomesCancelled(bool beforeStart)
        {
            // Cancelling the token before the run means the operation is never called. An
            // OperationCanceledException from inside the operation gives the same Cancelled
            // result, and both paths still complete, present and dispose the lease.
            if (beforeStart) host.Cancel.Cancel();

            ToolResult result = Run(context => throw new OperationCanceledException());

            Assert.Equal((ToolOutcome.Cancelled, ToolCompletionClassification.Cancelled), (result.Outcome, result.CompletionClassification));
            Assert.Equal(!beforeStart, ran);
            Assert.Same(result, Assert.Single(host.Completed));
            Assert.Same(result, Assert.Single(host.Presented));
            Assert.True(host.Disposed);
        }

        [Fact]
        public void FailingPresenterOrProgressLeavesTheResultUnchanged()
        {
            // Fail makes both Complete and Present throw after recording, yet the result must come
            // back as NoChange after one presentation.
            host.Fail = true;

            ToolResult result = Run(context => ToolResult.NoChange("Nothing to draw."));

            Assert.Equal(ToolOutcome.NoChange, result.Outcome);
            Assert.Single(host.Presented);
        }

        private sealed class FakeHost : IEntitlementValidator, IScopedSettingsStoreFactory, IExecutionProgressFactory, IExecutionProgressLease, ICorrelationIdFactory, IExecutionResultPresenter, IOperationProgress
        {
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            /// <summary>
            /// These record every result passed to Present and Complete, in call order.
            /// </summary>
            public readonly List<ToolResult> Presented = new List<ToolResult>(), Completed = new List<ToolResult>();
            /// <summary>
            /// Granted by default; tests replace it to deny or to throw.
            /// </summary>
            public Func<EntitlementDecision> Decide = EntitlementDecision.Granted;
            public string Validated;
            public bool SettingsFail, Fail, Disposed;

            public EntitlementDecision Validate(string entitlementId, string productDisplayName, Version moduleVersion)
            {
                Validated = entitlementId + "|" + productDisplayName + "|" + moduleVersion;
                return Decide();
            }

            /// <summary>
            /// Returns no store when not failing, which is fine because none of these operations
            /// touch settings.
            /// </summary>
            public IScopedSettingsStore Create(string moduleId, string toolId) => SettingsFail ? throw new IOException("settings") : (IScopedSettingsStore)null;
            /// <summary>
            /// The fake is its own lease, so Progress, CancellationToken, Complete and Dispose
            /// below all belong to that lease.
            /// </summary>
            public IExecutionProgressLease Create(string moduleId, string toolId, string correlationId) => this;
            public string Create() => "corr-42";
            public IOperationProgress Progress => this;
            public CancellationToken CancellationToken => Cancel.Token;
            public void Report(OperationProgressUpdate update) { }
            public void Dispose() => Disposed = true;

            public void Complete(ToolResult result)
            {
                // Recording before the throw means a failing Complete still shows up in Completed.
                Completed.Add(result);
                if (Fail) throw new InvalidOperationException("progress");
            }

            public void Present(ToolResult result)
            {
                Presented.Add(result);
                if (Fail) throw new InvalidOperationException("presenter");
            }
        }
    }
}

/*
 * Tests publishing host services and reading them back through HostApi.Current. Publication is
 * process-wide state, so each test resets it before and after it runs, and the HostApi collection
 * stops these tests running in parallel with others in that collection. HostApi.Current either
 * returns the published HostServices or throws, depending on whether anything was published and on
 * the contract version it reports.
 */
using System;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Core;
using Xunit;

namespace LanraLor.Tests.Host.Core
{
    [Collection("HostApi")]
    public sealed class HostApiTests : IDisposable
    {
        public HostApiTests() => HostApi.ResetForTesting();

        public void Dispose() => HostApi.ResetForTesting();

        /// <summary>
        /// Only the second FakeHost is given a ContractVersion; the first leaves it null.
        /// </summary>
        private static HostServices Services(string contractVersion) => new HostServices(new FakeHost(), new FakeHost { ContractVersion = new Version(contractVersion) });

        [Fact]
        public void PublishedServicesAreCurrentAndOnlyTheSameInstanceMayBePublishedAgain()
        {
            HostServices services = Services("1.0");

            HostServiceBridge.Publish(services);
            // Publishing the very same instance twice is accepted, while a different instance with
            // equal contents throws, so the repeat check is by reference.
            HostServiceBridge.Publish(services);

            Assert.Same(services, HostApi.Current);
            Assert.Throws<InvalidOperationException>(() => HostServiceBridge.Publish(Services("1.0")));
        }

        [Fact]
        public void NothingPublishedIsUnavailable()
        {
            Assert.Throws<HostApiUnavailableException>(() => HostApi.Current);
        }

        [Theory]
        [InlineData("1.7", true)]
        [InlineData("2.0", false)]
        public void OnlyContractMajorOneIsCompatible(string contractVersion, bool compatible)
        {
            HostServiceBridge.Publish(Services(contractVersion));

            Exception failure = Record.Exception(() => HostApi.Current);

            Assert.Equal(compatible, failure == null);
            if (!compatible) Assert.IsType<HostApiIncompatibleException>(failure);
        }

        private sealed class FakeHost : IToolExecutor, IHostVersionInfo
        {
            public Version ProductVersion { get; } = new Version(1, 0, 0);
            public Version ContractVersion { get; set; }
            public ToolResult Execute(string moduleId, string toolId, ToolOperation operation) => throw new NotSupportedException();
        }
    }
}

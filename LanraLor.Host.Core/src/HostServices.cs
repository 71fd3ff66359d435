/*
 * Bundles the tool executor and host version info into one IHostServices object and publishes it
 * through HostApi.Initialize, throwing first if the services object is null.
 */
using System;
using LanraLor.Host.Abstractions;

namespace LanraLor.Host.Core
{
    public sealed class HostServices : IHostServices
    {
        /// <summary>
        /// Both dependencies are required.
        /// </summary>
        public HostServices(IToolExecutor toolExecutor, IHostVersionInfo version)
        {
            ToolExecutor = toolExecutor ?? throw new ArgumentNullException(nameof(toolExecutor));
            Version = version ?? throw new ArgumentNullException(nameof(version));
        }
        public IToolExecutor ToolExecutor { get; }
        public IHostVersionInfo Version { get; }
    }

    public static class HostServiceBridge
    {
        public static void Publish(IHostServices services)
        {
            HostApi.Initialize(services ?? throw new ArgumentNullException(nameof(services)));
        }
    }
}

using Xunit;

namespace LanraLor.Tests.HostPlugin
{
    /// <summary>
    /// The host's tests share the stand-in's process-wide state (documents, editor output, ribbon,
    /// progress meter, user break) and HostApi, so they run alone.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class Civil3DHostCollection
    {
        public const string Name = "Civil3D host";
    }
}

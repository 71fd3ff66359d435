using System;

namespace LanraLor.Host.Infrastructure.Logging;

/// <summary>One rolled-over log file; archives are deleted oldest first by LastWriteTimeUtc, then path.</summary>
internal sealed class BoundedLogArchive
{
    public BoundedLogArchive(string path, DateTime lastWriteTimeUtc) { Path = path; LastWriteTimeUtc = lastWriteTimeUtc; }
    public string Path { get; }
    public DateTime LastWriteTimeUtc { get; }
}

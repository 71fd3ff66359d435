using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanraLor.Host.Infrastructure.Logging;

/// <summary>
/// The real file system under the bounded logger. Archives are the files named host.*.log.
/// </summary>
internal sealed class PhysicalBoundedLogFileSystem : IBoundedLogFileSystem
{
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public bool FileExists(string path) => File.Exists(path);
    /// <summary>
    /// The length is in bytes, which is what the logger compares with the line's UTF-8 byte count.
    /// </summary>
    public long GetFileLength(string path) => new FileInfo(path).Length;
    public void AppendAllText(string path, string content) => File.AppendAllText(path, content);
    public void MoveFile(string source, string destination) => File.Move(source, destination);
    /// <summary>
    /// Any file matching host.*.log counts as an archive and can be deleted by rotation, not only
    /// files the logger renamed.
    /// </summary>
    public IReadOnlyList<BoundedLogArchive> GetArchives(string directory) => new DirectoryInfo(directory).GetFiles("host.*.log").Select(file => new BoundedLogArchive(file.FullName, file.LastWriteTimeUtc)).ToList();
    public void DeleteFile(string path) => File.Delete(path);
}

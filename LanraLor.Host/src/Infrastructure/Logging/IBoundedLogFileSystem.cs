/*
 * Declares the file operations a size-limited log writer needs behind one interface: creating
 * directories, checking and measuring files, appending text, moving and deleting files, and
 * listing archives in a directory.
 */
using System.Collections.Generic;

namespace LanraLor.Host.Infrastructure.Logging;

/// <summary>
/// File-system boundary for the bounded rotating logger.
/// </summary>
internal interface IBoundedLogFileSystem
{
    void CreateDirectory(string path);
    bool FileExists(string path);
    long GetFileLength(string path);
    void AppendAllText(string path, string content);
    void MoveFile(string source, string destination);
    IReadOnlyList<BoundedLogArchive> GetArchives(string directory);
    void DeleteFile(string path);
}

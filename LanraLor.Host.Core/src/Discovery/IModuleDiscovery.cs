/*
 * Module discovery contracts: a provider for the root directory to search, a file system
 * abstraction for existence checks, enumeration, attributes, lengths, reads and full paths, and
 * the discovery entry point.
 */
using System.Collections.Generic;
using System.IO;

namespace LanraLor.Host.Core.Discovery
{
    public interface IBundleRootProvider
    {
        string GetApprovedRoot();
    }

    public interface IBundleFileSystem
    {
        bool DirectoryExists(string path);

        bool FileExists(string path);

        IEnumerable<string> EnumerateDirectories(string path);

        FileAttributes GetAttributes(string path);

        long GetFileLength(string path);

        byte[] ReadAllBytes(string path);

        string GetFullPath(string path);
    }

    public interface IModuleDiscovery
    {
        ModuleDiscoveryResult Discover();
    }
}

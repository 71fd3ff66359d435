/*
 * Implements the bundle file-system abstraction by forwarding each call directly to System.IO. It
 * adds no checks or exception handling of its own, so System.IO exceptions reach discovery, which
 * catches them.
 */
using LanraLor.Host.Core.Manifests;
using System.Collections.Generic;
using System.IO;

namespace LanraLor.Host.Core.Discovery;

public sealed class PhysicalBundleFileSystem : IBundleFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public bool FileExists(string path) => File.Exists(path);
    public IEnumerable<string> EnumerateDirectories(string path) => Directory.EnumerateDirectories(path);
    public FileAttributes GetAttributes(string path) => File.GetAttributes(path);
    public long GetFileLength(string path) => new FileInfo(path).Length;
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
    public string GetFullPath(string path) => Path.GetFullPath(path);
}

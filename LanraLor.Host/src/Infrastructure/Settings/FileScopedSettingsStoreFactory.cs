/*
 * Keeps each setting as raw bytes in its own file, in a folder for the current OS user, the module
 * and the tool under a fixed root. Reads load the whole file, and writes go through
 * AtomicSettingsFile.Write.
 */
using System;
using System.IO;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Core.Execution;

namespace LanraLor.Host.Infrastructure.Settings;

/// <summary>
/// Keeps each tool's settings in &lt;root&gt;/&lt;user&gt;/&lt;moduleId&gt;/&lt;toolId&gt;/, one file &lt;name&gt;.bin
/// per named setting, so a setting belongs to one module and one user.
/// </summary>
public sealed class FileScopedSettingsStoreFactory : IScopedSettingsStoreFactory
{
    private readonly string rootDirectory;
    /// <summary>
    /// GetFullPath resolves a relative root against the current directory once, here, so later
    /// changes of that directory do not move the stores.
    /// </summary>
    public FileScopedSettingsStoreFactory(string rootDirectory) { this.rootDirectory = Path.GetFullPath(rootDirectory); }
    /// <summary>
    /// Only the path is built here; moduleId and toolId are not checked as setting names are.
    /// </summary>
    public IScopedSettingsStore Create(string moduleId, string toolId) => new FileScopedSettingsStore(Path.Combine(rootDirectory, Environment.UserName, moduleId, toolId));

    private sealed class FileScopedSettingsStore : IScopedSettingsStore
    {
        private readonly string directory;
        public FileScopedSettingsStore(string directory) { this.directory = directory; }

        public bool TryRead(string name, out byte[]? value)
        {
            string path = PathOf(name);
            // A missing file gives false and a null value; an empty file gives true and an empty
            // array.
            value = File.Exists(path) ? File.ReadAllBytes(path) : null;
            return value is not null;
        }

        public void WriteAtomically(string name, byte[] value) => AtomicSettingsFile.Write(PathOf(name), value ?? throw new ArgumentNullException(nameof(value)));

        /// <summary>A name is one file name, without separators.</summary>
        private string PathOf(string name)
        {
            // Keeps a name to one file inside the tool folder: "a/b" or "c:x" throws, while "a.b"
            // maps to a.b.bin.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) throw new ArgumentException("A setting name must be a plain file name.", nameof(name));
            return Path.Combine(directory, name + ".bin");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace LanraLor.Host.Infrastructure.Logging;

/// <summary>
/// Writes every logger's lines to &lt;directory&gt;/host.log. Before a line would take the file past
/// maximumFileBytes, the file is renamed to host.&lt;UTC timestamp&gt;.log, and archives beyond
/// retainedFileCount - 1 are deleted oldest first, so at most retainedFileCount files remain.
/// </summary>
public sealed class BoundedFileLoggerFactory : ILoggerFactory
{
    private readonly string directory;
    private readonly long maximumFileBytes;
    private readonly int retainedFileCount;
    private readonly IBoundedLogFileSystem fileSystem;
    private readonly object gate = new();
    /// <summary>The scopes begun on the current flow of execution, innermost last.</summary>
    private readonly AsyncLocal<Scope?> currentScope = new();
    private bool disposed;

    public BoundedFileLoggerFactory(string directory, long maximumFileBytes, int retainedFileCount)
        : this(directory, maximumFileBytes, retainedFileCount, new PhysicalBoundedLogFileSystem()) { }

    internal BoundedFileLoggerFactory(string directory, long maximumFileBytes, int retainedFileCount, IBoundedLogFileSystem fileSystem)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A log directory is required.", nameof(directory));
        if (maximumFileBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumFileBytes));
        if (retainedFileCount < 1) throw new ArgumentOutOfRangeException(nameof(retainedFileCount));
        this.directory = Path.GetFullPath(directory);
        this.maximumFileBytes = maximumFileBytes;
        this.retainedFileCount = retainedFileCount;
        this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName ?? string.Empty);

    public void AddProvider(ILoggerProvider provider) => throw new NotSupportedException("The bounded file logger factory writes only to its own files.");

    /// <summary>
    /// Dispose only makes later writes drop their lines; taking the lock waits for a write already
    /// in progress.
    /// </summary>
    public void Dispose() { lock (gate) disposed = true; }

    private void Write(string line)
    {
        lock (gate)
        {
            if (disposed) return;
            // Logging never fails the caller: a file that cannot be written loses the line.
            try
            {
                // The directory is created again on every write, so a log directory removed while
                // the host runs comes back.
                fileSystem.CreateDirectory(directory);
                string active = Path.Combine(directory, "host.log");
                // Rotation happens before the write: for example, with a maximum of 1000, a
                // 990-byte file and a 20-byte line, 1010 > 1000 moves the file first. A line
                // bigger than the maximum still goes into the new file.
                if (fileSystem.FileExists(active) && fileSystem.GetFileLength(active) + Encoding.UTF8.GetByteCount(line) > maximumFileBytes)
                {
                    // The timestamp goes down to 100-ns ticks, so two rotations in the same second
                    // get distinct names.
                    fileSystem.MoveFile(active, Path.Combine(directory, "host." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff", CultureInfo.InvariantCulture) + ".log"));
                    // Newest first, with the path breaking ties; the first retainedFileCount - 1
                    // are kept, and host.log makes up the count. With a count of 1, every archive
                    // is deleted, including the one just moved.
                    foreach (BoundedLogArchive archive in fileSystem.GetArchives(directory).OrderByDescending(a => a.LastWriteTimeUtc).ThenByDescending(a => a.Path, StringComparer.Ordinal).Skip(retainedFileCount - 1))
                        fileSystem.DeleteFile(archive.Path);
                }
                fileSystem.AppendAllText(active, line);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly BoundedFileLoggerFactory owner;
        public Scope(BoundedFileLoggerFactory owner, object state, Scope? parent) { this.owner = owner; State = state; Parent = parent; }
        public object State { get; }
        public Scope? Parent { get; }
        /// <summary>
        /// Only the current scope restores its parent; a scope disposed out of order leaves the
        /// current scope as it is.
        /// </summary>
        public void Dispose() { if (owner.currentScope.Value == this) owner.currentScope.Value = Parent; }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly BoundedFileLoggerFactory owner;
        private readonly string category;
        public FileLogger(BoundedFileLoggerFactory owner, string category) { this.owner = owner; this.category = category; }

        /// <summary>
        /// The new scope takes the current one as its parent; being AsyncLocal, it is seen only by
        /// this flow and the flows it starts.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => owner.currentScope.Value = new Scope(owner, state, owner.currentScope.Value);

        /// <summary>
        /// There is no minimum level; only None is off.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel) || formatter is null) return;
            StringBuilder line = new();
            line.Append(DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)).Append(' ').Append(logLevel).Append(' ').Append(category);
            // Event id 0 is left out of the line.
            if (eventId.Id != 0) line.Append(" [").Append(eventId.Id.ToString(CultureInfo.InvariantCulture)).Append(']');
            // Scopes are written outermost first, a key/value scope as "key=value" pairs.
            List<object> scopes = new();
            // The walk goes innermost to outermost, so Insert(0) reverses it.
            for (Scope? scope = owner.currentScope.Value; scope is not null; scope = scope.Parent) scopes.Insert(0, scope.State);
            foreach (object scopeState in scopes)
                line.Append(" {").Append(scopeState is IEnumerable<KeyValuePair<string, object>> pairs ? string.Join(", ", pairs.Select(p => p.Key + "=" + p.Value)) : scopeState.ToString()).Append('}');
            line.Append(": ").Append(formatter(state, exception));
            if (exception is not null) line.Append(Environment.NewLine).Append(exception);
            // The line is built outside the lock; only the file work holds it.
            owner.Write(line.Append(Environment.NewLine).ToString());
        }
    }
}

/*
 * Finds installable modules by scanning the immediate subdirectories of one approved root folder.
 * Discover checks the root itself, then hands each candidate to DiscoverBundle in sorted name
 * order. DiscoverBundle filters by bundle name, guards against paths and reparse points that leave
 * the root, checks Contents/module.json, and parses it with the injected parser. Valid manifests
 * go into one shared list and every rejection goes into another as a DiscoveryIssue. File access
 * goes through IBundleFileSystem, so path and attribute checks depend on that implementation.
 */
using LanraLor.Host.Core.Manifests;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanraLor.Host.Core.Discovery;

public sealed class ApprovedRootModuleDiscovery : IModuleDiscovery
{
    private readonly IBundleRootProvider rootProvider;
    private readonly IBundleFileSystem fileSystem;
    private readonly IModuleManifestParser parser;

    /// <summary>
    /// All three collaborators are required; a null argument throws immediately, so later calls
    /// never need to check for null.
    /// </summary>
    public ApprovedRootModuleDiscovery(IBundleRootProvider rootProvider, IBundleFileSystem fileSystem, IModuleManifestParser parser)
    {
        this.rootProvider = rootProvider ?? throw new ArgumentNullException(nameof(rootProvider));
        this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        this.parser = parser ?? throw new ArgumentNullException(nameof(parser));
    }

    /// <summary>
    /// Filtered file-system exceptions never escape. A failure while checking or listing the root
    /// becomes one ManifestReadFailed issue with an empty path. Modules collected before that
    /// failure are still returned. Other exception types propagate.
    /// </summary>
    public ModuleDiscoveryResult Discover()
    {
        var modules = new List<DiscoveredModule>();
        var issues = new List<DiscoveryIssue>();
        try
        {
            // The root is resolved to a full path once, so the textual comparison in
            // IsImmediateChild compares it with equally resolved bundle paths.
            var approvedRoot = fileSystem.GetFullPath(rootProvider.GetApprovedRoot());
            if (!fileSystem.DirectoryExists(approvedRoot)) { issues.Add(new(DiscoveryIssueCode.ApprovedRootUnavailable, approvedRoot, "The approved ApplicationPlugins root does not exist.")); return new(modules, issues); }
            if (IsReparsePoint(approvedRoot)) { issues.Add(new(DiscoveryIssueCode.UnsafeApprovedRoot, approvedRoot, "The approved root cannot be a reparse point.")); return new(modules, issues); }
            // Sorting with OrdinalIgnoreCase makes the order of modules and issues independent of
            // the order in which the directory listing returns entries.
            foreach (var candidatePath in fileSystem.EnumerateDirectories(approvedRoot).OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            {
                // Each candidate has its own catch. A read failure in one bundle records
                // ManifestReadFailed against that candidate path and scanning continues with the
                // next one.
                try { DiscoverBundle(approvedRoot, candidatePath, modules, issues); }
                catch (Exception exception) when (IsFileSystemException(exception)) { issues.Add(new(DiscoveryIssueCode.ManifestReadFailed, candidatePath, exception.Message)); }
            }
        }
        catch (Exception exception) when (IsFileSystemException(exception)) { issues.Add(new(DiscoveryIssueCode.ManifestReadFailed, string.Empty, exception.Message)); }
        return new(modules, issues);
    }

    private void DiscoverBundle(string approvedRoot, string candidatePath, List<DiscoveredModule> modules, List<DiscoveryIssue> issues)
    {
        // Directories without the vendor bundle name are skipped silently and produce no issue.
        if (!IsVendorBundleName(Path.GetFileName(candidatePath))) return;
        var bundlePath = fileSystem.GetFullPath(candidatePath);
        // The candidate is re-resolved and must still sit directly under the root. If resolving
        // the path moves it elsewhere, the bundle is rejected as UnsafeBundlePath.
        if (!IsImmediateChild(approvedRoot, bundlePath)) { issues.Add(new(DiscoveryIssueCode.UnsafeBundlePath, bundlePath, "The bundle resolved outside the approved root.")); return; }
        var contentsPath = Path.Combine(bundlePath, "Contents");
        var manifestPath = Path.Combine(contentsPath, "module.json");
        // Contents is only tested for a reparse point if it exists. A bundle with no Contents
        // folder falls through to ManifestMissing on the next line.
        if (IsReparsePoint(bundlePath) || (fileSystem.DirectoryExists(contentsPath) && IsReparsePoint(contentsPath))) { issues.Add(new(DiscoveryIssueCode.ReparsePointRejected, bundlePath, "Bundle reparse points are not allowed.")); return; }
        if (!fileSystem.FileExists(manifestPath)) { issues.Add(new(DiscoveryIssueCode.ManifestMissing, manifestPath, "The canonical Contents/module.json file is missing.")); return; }
        if (IsReparsePoint(manifestPath) || IsDirectory(manifestPath)) { issues.Add(new(DiscoveryIssueCode.ManifestNotRegularFile, manifestPath, "The manifest must be a regular file.")); return; }
        // The length is checked before reading, so an oversized manifest is never loaded into
        // memory. It is reported with the same DocumentTooLarge code that the parser would use.
        if (fileSystem.GetFileLength(manifestPath) > ManifestLimits.MaximumBytes)
        {
            var tooLarge = new ManifestValidationIssue(ManifestErrorCode.DocumentTooLarge, "$", $"The manifest exceeds the {ManifestLimits.MaximumBytes}-byte limit.");
            issues.Add(new(DiscoveryIssueCode.ManifestInvalid, manifestPath, tooLarge.Message, tooLarge));
            return;
        }
        // Every parser issue becomes its own DiscoveryIssue carrying the original validation
        // issue, so one bad manifest can add several entries.
        var parserResult = parser.Parse(fileSystem.ReadAllBytes(manifestPath));
        if (!parserResult.IsValid)
        {
            foreach (var validationIssue in parserResult.Issues) issues.Add(new(DiscoveryIssueCode.ManifestInvalid, manifestPath, validationIssue.Message, validationIssue));
            return;
        }
        // The manifest is non-null whenever IsValid is true, as Parse only builds a success result
        // with a manifest.
        modules.Add(new(bundlePath, manifestPath, parserResult.Manifest!));
    }

    private bool IsReparsePoint(string path) => fileSystem.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
    private bool IsDirectory(string path) => fileSystem.GetAttributes(path).HasFlag(FileAttributes.Directory);

    /// <summary>
    /// Needs at least one character between "LanraLor." and ".bundle", so "LanraLor..bundle" is
    /// rejected.
    /// </summary>
    private static bool IsVendorBundleName(string name) => name.StartsWith("LanraLor.", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) && name.Length > "LanraLor.".Length + ".bundle".Length;

    /// <summary>
    /// Example: root "C:\R" and candidate "C:\R\LanraLor.X.bundle\" trim to
    /// "C:\R\LanraLor.X.bundle", whose parent "C:\R" matches the root, ignoring case. A path one
    /// level deeper fails because its parent is the bundle folder. Trailing separators on either
    /// side are ignored.
    /// </summary>
    private static bool IsImmediateChild(string root, string candidate)
    {
        var parent = Path.GetDirectoryName(candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.Equals(parent?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ArgumentException and NotSupportedException are included because path resolution can raise
    /// them for malformed paths, not only I/O calls.
    /// </summary>
    private static bool IsFileSystemException(Exception exception) => exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;
}

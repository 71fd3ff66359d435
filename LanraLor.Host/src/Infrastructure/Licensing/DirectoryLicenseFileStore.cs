using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace LanraLor.Host.Infrastructure.Licensing;

/// <summary>
/// Reads licence files from one folder: a direct licence is &lt;directory&gt;/&lt;entitlementId&gt;.lic and
/// an organizational licence is &lt;directory&gt;/Organization/&lt;entitlementId&gt;.lic.
/// </summary>
public sealed class DirectoryLicenseFileStore : ILicenseFileStore
{
    /// <summary>A licence file is a small JSON document; anything larger is not read.</summary>
    private const long MaximumBytes = 64 * 1024;
    private readonly string directory;

    public DirectoryLicenseFileStore(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A licence directory is required.", nameof(directory));
        this.directory = Path.GetFullPath(directory);
    }

    private string OrganizationDirectory => Path.Combine(directory, "Organization");

    public bool TryRead(string entitlementId, out byte[] content) => Read(entitlementId, false, out content) == LicenseReadKind.Present;

    /// <summary>
    /// Failure means the file exists but cannot be read safely: a reparse point, not a regular
    /// file, larger than 64 KiB, or an access or IO error.
    /// </summary>
    internal LicenseReadKind Read(string entitlementId, bool organizational, out byte[]? content)
    {
        content = null;
        string path = Path.Combine(organizational ? OrganizationDirectory : directory, entitlementId + ".lic");
        try
        {
            FileInfo file = new(path);
            if (!file.Exists) return Directory.Exists(path) ? LicenseReadKind.Failure : LicenseReadKind.Missing;
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint) || file.Length > MaximumBytes) return LicenseReadKind.Failure;
            content = File.ReadAllBytes(path);
            return LicenseReadKind.Present;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { content = null; return LicenseReadKind.Failure; }
    }

    /// <summary>
    /// Every other organizational licence that names the entitlement must belong to the selected
    /// licence's organization and seat, or be the licence it replaced (its PreviousLicenseId). A
    /// file that cannot be read or verified leaves the set unchecked (Indeterminate).
    /// </summary>
    internal EnterpriseConflictKind CheckEnterpriseConflict(string entitlementId, byte[] organizationalContent, RSAParameters trustedKey, TermLicense selected)
    {
        try
        {
            string selectedPath = Path.GetFullPath(Path.Combine(OrganizationDirectory, entitlementId + ".lic"));
            foreach (string path in Directory.EnumerateFiles(OrganizationDirectory, "*.lic"))
            {
                if (string.Equals(Path.GetFullPath(path), selectedPath, StringComparison.OrdinalIgnoreCase)) continue;
                if (new FileInfo(path).Length > MaximumBytes) return EnterpriseConflictKind.Indeterminate;
                TermLicense other = TermLicenseCodec.Verify(File.ReadAllBytes(path), trustedKey);
                if (!other.Segments.Any(s => s.Products.Any(p => p.EntitlementId == entitlementId)) || other.LicenseId == selected.PreviousLicenseId) continue;
                if (other.OrganizationId != selected.OrganizationId || other.SeatId != selected.SeatId) return EnterpriseConflictKind.VerifiedConflict;
            }
            return EnterpriseConflictKind.None;
        }
        catch (Exception) { return EnterpriseConflictKind.Indeterminate; }
    }
}

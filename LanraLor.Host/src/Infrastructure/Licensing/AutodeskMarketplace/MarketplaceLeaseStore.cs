/*
 * Persists one MarketplaceLease per binding as a JSON file encrypted with Windows DPAPI for the
 * current user and named by the SHA-256 hash of the binding. TryUpdate holds an exclusive lock
 * file, loads and decrypts the lease or starts a new one that requires online verification,
 * applies the caller's update and writes the result back through a temporary file. I/O, access and
 * cryptography failures during the update return false instead of throwing.
 */
namespace LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed class MarketplaceLease
{
    public string Binding { get; set; } = string.Empty;
    /// <summary>
    /// Every new lease gets its own random revision.
    /// </summary>
    public string Revision { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset? Verified { get; set; }
    public DateTimeOffset HighWater { get; set; }
    public DateTimeOffset? LastWarning { get; set; }
    public bool RequiresOnline { get; set; }

    /// <summary>
    /// A new revision makes in-flight checks stale; clearing Verified and setting RequiresOnline
    /// withholds grants until the next successful online check.
    /// </summary>
    public void Invalidate()
    {
        Revision = Guid.NewGuid().ToString("N");
        Verified = null;
        RequiresOnline = true;
    }
}

public sealed class MarketplaceLeaseStore : IMarketplaceLeaseStore
{
    private readonly string directory;

    public MarketplaceLeaseStore(string directory)
    {
        this.directory = directory;
    }

    public bool TryUpdate(string binding, Action<MarketplaceLease> update)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, Hash(binding) + ".bin");
            // FileShare.None on the lock file serializes updates across processes; a concurrent
            // opener gets an IOException and the update returns false.
            using var gate = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The binding bytes serve as DPAPI entropy, so a file copied under another binding's
            // name fails to decrypt.
            var scope = Encoding.UTF8.GetBytes(binding);
            MarketplaceLease? lease = null;
            try
            {
                // A file larger than 32 KiB is not read and ends up replaced by a new lease.
                if (File.Exists(path) && new FileInfo(path).Length <= 32 * 1024)
                {
                    lease = JsonSerializer.Deserialize<MarketplaceLease>(
                        ProtectedData.Unprotect(File.ReadAllBytes(path), scope, DataProtectionScope.CurrentUser));
                }
            }
            catch (CryptographicException)
            {
                lease = null;
            }
            catch (JsonException)
            {
                lease = null;
            }

            // A lease whose stored binding differs or whose revision is empty is replaced by a new
            // lease that requires online verification.
            if (lease == null || lease.Binding != binding || string.IsNullOrEmpty(lease.Revision))
            {
                lease = new MarketplaceLease { Binding = binding, RequiresOnline = true };
            }

            update(lease);
            var encrypted = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(lease),
                scope,
                DataProtectionScope.CurrentUser);
            var temporary = path + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted, 0, encrypted.Length);
                // Flushing to disk before the swap means the lease file is only ever replaced by a
                // fully written one.
                stream.Flush(flushToDisk: true);
            }
            // File.Replace needs an existing destination, so the first write uses Move.
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }

            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Produces 64 uppercase hex characters, so any binding maps to a fixed-length file name.
    /// </summary>
    private static string Hash(string binding)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(binding))).Replace("-", string.Empty);
    }
}

/*
 * Keeps one encrypted JSON record per Windows user. It holds the highest clock time seen so far
 * and, for each licence, the local date of its last expiry warning. Observe and RecordWarning each
 * run as one locked read-modify-write through Update: load and check the file, apply the change,
 * then encrypt it and swap in a new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
namespace LanraLor.Host.Infrastructure.Licensing;
/// <summary>Encrypts the monotonic high-water and soft warning markers for one Windows account.</summary>
public sealed class OfflineLicenseState : IOfflineLicenseState
{
    private readonly string path;
    public OfflineLicenseState(string path) { this.path = Path.GetFullPath(path); }
    public static OfflineLicenseState ForCurrentUser() { return new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraLor", "LicenseState", "time-v2.dat")); }
    /// <summary>
    /// Rejects a clock more than five minutes behind either the stored high-water or the issue
    /// time, then keeps the later of now and the high-water and returns it. Example: stored 10:00
    /// and now 09:56 passes and returns 10:00; now 09:50 throws.
    /// </summary>
    public DateTimeOffset Observe(DateTimeOffset now, DateTimeOffset issuedAt) { return Update(state => { DateTimeOffset old = state.HighWater; if (now.AddMinutes(5) < old || now.AddMinutes(5) < issuedAt) throw new InvalidDataException("Clock validation failed. Correct Windows date/time and retry, or contact LanraLor."); state.HighWater = now > old ? now : old; return state.HighWater; }); }
    /// <summary>
    /// Returns false if this licence already has this date, so each licence warns once per date.
    /// When 256 entries are held, the smallest date string by ordinal order is evicted; with
    /// yyyy-MM-dd strings that is the oldest date.
    /// </summary>
    public bool RecordWarning(string licenseId, string localDate) { return Update(state => { if (state.Warnings.TryGetValue(licenseId, out string? previous) && previous == localDate) return false; if (state.Warnings.Count >= 256) state.Warnings.Remove(state.Warnings.OrderBy(p => p.Value, StringComparer.Ordinal).First().Key); state.Warnings[licenseId] = localDate; return true; }); }
    private T Update<T>(Func<PersistedState, T> operation)
    {
        // The lock file is opened with no sharing for the whole update, so a concurrent update
        // cannot open it and interleave.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using FileStream gate = new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        PersistedState state = new();
        if (File.Exists(path))
        {
            // Size is capped before decryption. A file sealed for another Windows account fails to
            // unprotect, and a default high-water, null warnings or more than 256 entries count as
            // corrupt.
            if (new FileInfo(path).Length > 128L * 1024L) throw new InvalidDataException("Clock state is invalid.");
            state = JsonSerializer.Deserialize<PersistedState>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException("Clock state is invalid.");
            if (state.HighWater == default || state.Warnings is null || state.Warnings.Count > 256) throw new InvalidDataException("Clock state is invalid.");
        }
        // If the operation throws, nothing is written and the old file stays.
        T result = operation(state);
        byte[] sealedState = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), null, DataProtectionScope.CurrentUser);
        // Content goes to a uniquely named temporary file and is flushed to disk. It is then
        // swapped in with File.Replace, or moved if no file exists yet; the finally removes the
        // temporary file only if the swap did not happen.
        string temp = path + "." + Guid.NewGuid().ToString("N", System.Globalization.CultureInfo.InvariantCulture) + ".tmp";
        try { using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(sealedState, 0, sealedState.Length); output.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return result;
    }
    public sealed class PersistedState { public DateTimeOffset HighWater { get; set; } public Dictionary<string, string> Warnings { get; set; } = new(StringComparer.Ordinal); }
}

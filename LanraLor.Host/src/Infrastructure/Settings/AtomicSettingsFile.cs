using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace LanraLor.Host.Infrastructure.Settings;

/// <summary>File helpers shared by the settings and preference stores.</summary>
internal static class AtomicSettingsFile
{
    /// <summary>
    /// Writes to a uniquely named temp file, flushes it and swaps it in, so a crash leaves either the
    /// old file or the new one, never a partial one.
    /// </summary>
    public static void Write(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".tmp";
        try
        {
            using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(content, 0, content.Length); output.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>Reads {"&lt;property&gt;":true|false}; a missing or unreadable file gives the default.</summary>
    public static bool LoadFlagOrDefault(string path, string property, bool defaultValue)
    {
        try
        {
            if (!File.Exists(path)) return defaultValue;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path));
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(property, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : defaultValue;
        }
        catch (Exception) { return defaultValue; }
    }

    public static bool TryWriteFlag(string path, string property, bool value, out string error)
    {
        try { Write(path, Encoding.UTF8.GetBytes("{\"" + property + "\":" + (value ? "true" : "false") + "}")); error = string.Empty; return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException) { error = exception.Message; return false; }
    }
}

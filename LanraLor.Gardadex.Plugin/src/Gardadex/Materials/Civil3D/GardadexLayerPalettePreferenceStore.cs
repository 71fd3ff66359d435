/*
 * Loads and saves the user's last successful material palette as an encoded file under the roaming
 * application data folder. The public methods fix that path and hand it to internal overloads that
 * take any path, so the same read and write logic can run against another file. Loading falls back
 * to the defaults, with a warning only when an existing file cannot be read or decoded. Saving
 * writes a temporary file beside the target and then swaps it in.
 */
using System;
using System.IO;
using LanraLor.Gardadex.Core.Materials;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;

/// <summary>The user's last successful layer palette, kept across drawings in the user profile.</summary>
internal static class GardadexLayerPalettePreferenceStore
{
    private const string FileName = "layer-palette-last-successful.bin";
    private static string PreferencePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanraLor", "Gardadex", FileName);

    public static GardadexMaterialConfiguration LoadOrDefaults(out string warning)
    {
        return LoadOrDefaults(PreferencePath, out warning);
    }

    public static bool TrySaveLastSuccessful(GardadexMaterialConfiguration configuration, out string warning)
    {
        return TrySaveLastSuccessful(PreferencePath, configuration, out warning);
    }

    internal static GardadexMaterialConfiguration LoadOrDefaults(string path, out string warning)
    {
        warning = string.Empty;
        // A missing file is the first-run case, so it gives the defaults with an empty warning
        // rather than an error.
        if (!File.Exists(path)) return GardadexMaterialConfiguration.CreateDefaults();
        try
        {
            // The codec gives the defaults with its reason when the bytes cannot be used.
            if (GardadexMaterialConfigurationCodec.TryDecode(File.ReadAllBytes(path), out var configuration, out string reason))
                return configuration;
            warning = reason;
            return GardadexMaterialConfiguration.CreateDefaults();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warning = ex.Message;
            return GardadexMaterialConfiguration.CreateDefaults();
        }
    }

    internal static bool TrySaveLastSuccessful(string path, GardadexMaterialConfiguration configuration, out string warning)
    {
        string folder = Path.GetDirectoryName(path) ?? string.Empty;
        // The temp file sits in the same folder as the target, so Replace and Move stay within one
        // folder.
        string temp = path + ".tmp";
        try
        {
            // Encoding comes before any disk work, so if it throws, nothing is written.
            byte[] bytes = GardadexMaterialConfigurationCodec.Encode(configuration);
            Directory.CreateDirectory(folder);
            // The finally block deletes any leftover temp file, whether the swap succeeded or not.
            File.WriteAllBytes(temp, bytes);
            // The temp file is swapped in whole, so a failed write never corrupts the saved palette.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
            warning = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or GardadexMaterialValidationException)
        {
            // The warning is worded for a save made after faces were created. Callers get false
            // and this text instead of an exception.
            warning = $"The Gardadex faces were created, but the layer palette could not be saved: {ex.Message}";
            return false;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

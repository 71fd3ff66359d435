/*
 * Stores the Fence settings from the last successful run as a binary preset in the user's
 * application-data folder, and reads them back scaled to the current drawing units. The public
 * methods supply that fixed path and delegate to internal overloads that accept any path. Loading
 * falls back to unit-scaled defaults when the file is missing or cannot be read. Saving writes a
 * temporary sibling file and then swaps it into place.
 */
using System;
using System.IO;
using LanraLor.Gardadex.Core.Scene;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class FenceLastUsedSettingsStore
{
    private const string FileName = "fence-last-successful.bin";
    private static string PreferencePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanraLor", "Gardadex", FileName);

    public static FenceSettings LoadOrDefaults(double unitsPerMetre, out string warning)
    {
        return LoadOrDefaults(PreferencePath, unitsPerMetre, out warning);
    }

    public static bool TrySaveLastSuccessful(FenceSettings settings, out string reason)
    {
        return TrySaveLastSuccessful(PreferencePath, settings, out reason);
    }

    internal static FenceSettings LoadOrDefaults(string path, double unitsPerMetre, out string warning)
    {
        FenceSettings defaults = FenceSettings.InUnits(unitsPerMetre);
        warning = string.Empty;
        // A missing file is the normal first-run case, so the defaults are returned with an empty
        // warning.
        if (!File.Exists(path)) return defaults;
        try
        {
            // The stored preset is decoded first, then converted to the caller's drawing units.
            return FenceRunState.DeserializePreset(File.ReadAllBytes(path)).InDrawingUnits(unitsPerMetre);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or OverflowException)
        {
            warning = $"Gardadex ignored the saved Fence settings. {ex.Message}";
            return defaults;
        }
    }

    internal static bool TrySaveLastSuccessful(string path, FenceSettings settings, out string reason)
    {
        string folder = Path.GetDirectoryName(path) ?? string.Empty;
        string temp = path + ".tmp";
        try
        {
            byte[] bytes = FenceRunState.SerializePreset(settings);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(temp, bytes);
            // File.Replace needs an existing destination, so a first save uses Move instead; in
            // both cases the preset file is swapped in only after it has been fully written.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
            reason = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OverflowException or NotSupportedException)
        {
            reason = $"Fence was created, but Gardadex could not save the last-used settings: {ex.Message}";
            return false;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

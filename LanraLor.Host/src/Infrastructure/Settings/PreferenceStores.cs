/*
 * Two stores that each keep one boolean flag under a fixed key in a file named at construction,
 * loaded and written through AtomicSettingsFile; they differ only in key and default.
 */
using System;

namespace LanraLor.Host.Infrastructure.Settings;

/// <summary>Remembers whether the user hid the LanraLor ribbon tab; shown by default.</summary>
public sealed class RibbonVisibilityPreferenceStore
{
    private readonly string filePath;
    public RibbonVisibilityPreferenceStore(string filePath) { this.filePath = filePath ?? throw new ArgumentNullException(nameof(filePath)); }
    /// <summary>
    /// The false default means the tab shows when no value has been saved.
    /// </summary>
    public bool LoadHiddenOrDefault() => AtomicSettingsFile.LoadFlagOrDefault(filePath, "hidden", false);
    public bool TryWriteHidden(bool hidden, out string error) => AtomicSettingsFile.TryWriteFlag(filePath, "hidden", hidden, out error);
}

/// <summary>Remembers whether supplemental graphics are on; on by default.</summary>
public sealed class SupplementalGraphicsPreferenceStore
{
    private readonly string filePath;
    public SupplementalGraphicsPreferenceStore(string filePath) { this.filePath = filePath ?? throw new ArgumentNullException(nameof(filePath)); }
    /// <summary>
    /// Defaults to true, unlike the ribbon flag, so graphics stay on until the user turns them off.
    /// </summary>
    public bool LoadEnabledOrDefault() => AtomicSettingsFile.LoadFlagOrDefault(filePath, "enabled", true);
    public bool TryWriteEnabled(bool enabled, out string error) => AtomicSettingsFile.TryWriteFlag(filePath, "enabled", enabled, out error);
}

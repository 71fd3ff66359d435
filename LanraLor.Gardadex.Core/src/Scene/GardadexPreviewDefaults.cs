/*
 * Keeps a remembered Accept or Cancel choice for each command for the whole process, in one
 * dictionary guarded by a lock. Commands that have no stored choice default to "Accept".
 */
using System;
using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>Session defaults for preview prompts, kept per command.</summary>
public static class GardadexPreviewDefaults
{
    private static readonly object Gate = new();
    /// <summary>
    /// Command keys are case-sensitive, so "Run" and "run" keep separate defaults.
    /// </summary>
    private static readonly Dictionary<string, string> Values = new(StringComparer.Ordinal);

    public static string Get(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) throw new ArgumentException("A command name is required.", nameof(command));
        lock (Gate) return Values.TryGetValue(command, out var value) ? value : "Accept";
    }

    public static void RememberExplicit(string command, string action)
    {
        if (string.IsNullOrWhiteSpace(command) ||
            (action != "Accept" && action != "Cancel"))
            throw new ArgumentException("Preview defaults accept only the explicit Accept or Cancel action.");
        // Only the exact spellings "Accept" and "Cancel" pass the check above, and a later call
        // for the same command overwrites the earlier one.
        lock (Gate) Values[command] = action;
    }

    internal static void ResetForTests()
    {
        lock (Gate) Values.Clear();
    }
}

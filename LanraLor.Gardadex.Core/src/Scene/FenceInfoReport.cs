/*
 * Builds a one-line, semicolon-separated summary of a fence run, using singular or plural wording
 * for the gate and gap-opening counts; null settings or gates throw before any text is built.
 */
using System;
using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.Scene;

public static class FenceInfoReport
{
    public static string Describe(string runId, string sourceHandle, int partCount, FenceSettings settings, IReadOnlyList<FenceGate> gates)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        if (gates is null) throw new ArgumentNullException(nameof(gates));

        var gateWord = gates.Count == 1 ? "gate" : "gates";
        var gapWord = settings.Gaps.Count == 1 ? "gap opening" : "gap openings";
        return $"Fence {runId}; source {sourceHandle}; {partCount} parts; {gates.Count} {gateWord}; {settings.Gaps.Count} {gapWord}";
    }
}

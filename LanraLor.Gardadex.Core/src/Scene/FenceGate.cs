using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>An opening between two distances along the route; Start is below End.</summary>
public readonly record struct FenceGap(double Start, double End);

/// <summary>
/// A gate centred on a route station. ClearWidth is the opening between post faces; the posts at
/// both edges come from the gate gap.
/// </summary>
public sealed record FenceGate(
    string Id,
    double CentreStation,
    double ClearWidth,
    FenceGateHingeSide HingeSide,
    double DisplayAngleRadians,
    FenceGateSwingSide SwingSide,
    FenceGateType GateType,
    FenceGateRollingDirection RollingDirection)
{
    /// <summary>Left or Right; a legacy gate swings to the side it is hinged on.</summary>
    public FenceGateSwingSide EffectiveSwingSide => SwingSide != FenceGateSwingSide.LegacyFromHinge
        ? SwingSide
        : HingeSide == FenceGateHingeSide.Left ? FenceGateSwingSide.Left : FenceGateSwingSide.Right;

    public void Validate()
    {
        var values = new[] { CentreStation, ClearWidth, DisplayAngleRadians };
        if (string.IsNullOrWhiteSpace(Id) || values.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || CentreStation < 0 || ClearWidth <= 0 ||
            !Enum.IsDefined(typeof(FenceGateHingeSide), HingeSide) || !Enum.IsDefined(typeof(FenceGateSwingSide), SwingSide) ||
            !Enum.IsDefined(typeof(FenceGateType), GateType) || !Enum.IsDefined(typeof(FenceGateRollingDirection), RollingDirection))
            throw new ArgumentException("Invalid Fence Gate identity, station, width, angle or type.");
    }
}

public static class FenceGateWorkflow
{
    /// <summary>
    /// The opening starts at the face of the picked post and runs toward the pick, so the gate gap,
    /// widened by half a post, starts on that post's centre.
    /// </summary>
    public static double CentreFromPostEdge(double postStation, double pickStation, double clearWidth, double postDiameter)
    {
        var side = Math.Sign(pickStation - postStation);
        if (side == 0) throw new ArgumentException("Pick a side of the post for the Gate opening.", nameof(pickStation));
        return postStation + side * (postDiameter / 2 + clearWidth / 2);
    }

    public static IReadOnlyList<FenceGate> Replace(IReadOnlyList<FenceGate> gates, FenceGate updated)
    {
        var index = IndexOf(gates, (updated ?? throw new ArgumentNullException(nameof(updated))).Id);
        var replaced = gates.ToArray();
        replaced[index] = updated;
        return replaced;
    }

    public static IReadOnlyList<FenceGate> Remove(IReadOnlyList<FenceGate> gates, string id)
    {
        var index = IndexOf(gates, id);
        return gates.Where((_, current) => current != index).ToArray();
    }

    private static int IndexOf(IReadOnlyList<FenceGate> gates, string id)
    {
        if (gates is null) throw new ArgumentNullException(nameof(gates));
        var matches = gates.Select((gate, index) => (gate, index)).Where(value => value.gate.Id == id).Select(value => value.index).ToArray();
        // Missing and duplicate IDs both throw, so Replace and Remove act on exactly one gate.
        return matches.Length == 1
            ? matches[0]
            : throw new ArgumentException(matches.Length == 0 ? "The selected Gate no longer exists." : "Fence Gate metadata contains duplicate IDs.");
    }
}

/*
 * Holds one material's names, base output layer, indexed colour and flags, plus the exception
 * raised for rejected material input.
 */
using System;

namespace LanraLor.Gardadex.Core.Materials;

public sealed record GardadexMaterialDefinition(
    string Identity,
    string DisplayName,
    string LayerName,
    short DefaultColorIndex,
    bool IsVoid,
    bool UsesCustomColor);

public sealed class GardadexMaterialValidationException : Exception
{
    public GardadexMaterialValidationException(string message) : base(message)
    {
    }
}

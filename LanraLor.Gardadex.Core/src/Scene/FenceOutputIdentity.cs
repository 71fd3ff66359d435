namespace LanraLor.Gardadex.Core.Scene;

/// <summary>Durable identity of an emitted post or rail.</summary>
public sealed record FenceOutputIdentity(string Handle, string Fingerprint);

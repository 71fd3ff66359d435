/*
 * Immutable result records for a planned fence: stations along its path with post and connection
 * flags, plus meshes tagged by role, station and optional gate.
 */
using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.Scene;

public sealed record FenceStation(double Distance, ScenePoint Point, bool Post, bool ConnectPrevious, double PlanPhase = 0);
public sealed record SceneMesh(string Role, double Station, IReadOnlyList<ScenePoint> Vertices, IReadOnlyList<int[]> Faces, string? GateId = null);
public sealed record FencePlan(IReadOnlyList<FenceStation> Stations, IReadOnlyList<SceneMesh> Meshes);

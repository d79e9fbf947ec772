/*
 * Serializable data shapes for authored interior placements. A profile holds a schema version, a
 * list of placement records and a list of legacy import keys. Each record identifies one placed
 * object by kind and id, describes the tile it was placed on by name, bounds, doorway count, path
 * depths and source index, and carries a tile-local position and rotation plus a metadata JSON
 * string. Three read-only structs pair a record or tile with derived data: a world pose with its
 * source, a local flag with its source, or a tile index with a score.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement.Authored;

/// <summary>
/// Marked Serializable with public fields so Unity's serializers, JsonUtility among them, can read
/// and write it.
/// </summary>
[Serializable]
public sealed class AuthoredInteriorPlacementProfile
{
    public int schemaVersion = 1;
    public List<AuthoredInteriorPlacementRecord> placements = new();
    public List<string> legacyLocalImportKeys = new();
}

[Serializable]
public sealed class AuthoredInteriorPlacementRecord
{
    public string objectKind;
    public string objectId;
    public string timestampUtc;
    public string flowName;
    public string dungeonName;
    public string dungeonFingerprint;
    public string tileName;
    public Vector3 tileWorldCenter;
    public Vector3 tileBoundsSize;
    public int tileDoorwayCount;
    public float normalizedPathDepth;
    public float normalizedBranchDepth;
    public bool isOnMainPath;
    public string containerSize;
    public Vector3 tileLocalPosition;
    public Vector3 tileLocalEuler;
    public string metadataJson;
    /// <summary>
    /// Starts at -1 rather than 0, so a record that never sets it can be told apart from one
    /// pointing at index 0.
    /// </summary>
    public int tileSourceIndex = -1;
}

public readonly struct AuthoredInteriorPlacementPose
{
    public readonly DunGen.Tile Tile;
    public readonly Vector3 WorldPosition;
    public readonly Quaternion WorldRotation;
    public readonly string Source;
    public readonly AuthoredInteriorPlacementRecord Record;

    public AuthoredInteriorPlacementPose(DunGen.Tile tile, Vector3 worldPosition, Quaternion worldRotation, string source, AuthoredInteriorPlacementRecord record)
    {
        Tile = tile;
        WorldPosition = worldPosition;
        WorldRotation = worldRotation;
        // A null source is stored as an empty string, so readers of Source never receive null.
        Source = source ?? string.Empty;
        Record = record;
    }
}

internal readonly struct AuthoredInteriorRecordEntry
{
    internal readonly AuthoredInteriorPlacementRecord Record;
    internal readonly bool IsLocal;
    internal readonly string Source;

    internal AuthoredInteriorRecordEntry(AuthoredInteriorPlacementRecord record, bool isLocal, string source)
    {
        Record = record;
        IsLocal = isLocal;
        Source = source ?? string.Empty;
    }
}

internal readonly struct AuthoredInteriorTileMatch
{
    internal readonly DunGen.Tile Tile;
    internal readonly int Index;
    internal readonly float Score;

    internal AuthoredInteriorTileMatch(DunGen.Tile tile, int index, float score)
    {
        Tile = tile;
        Index = index;
        Score = score;
    }
}

/*
 * Holds one scored candidate room for the elevator: the tile, the floor point and rotation to
 * place at, its score, and the raw factors behind that score (path and horizontal distance, depth,
 * branch depth, area, doorways, main-path flag), so a choice can be logged and compared afterward.
 */
using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior;

internal readonly struct InteriorTileSelection
{
    internal readonly Tile Tile;
    internal readonly Vector3 FloorPosition;
    internal readonly Quaternion Rotation;
    internal readonly float Score;
    internal readonly float PathDistance;
    internal readonly float HorizontalDistance;
    internal readonly float NormalizedDepth;
    internal readonly float NormalizedBranchDepth;
    internal readonly float Area;
    internal readonly int DoorwayCount;
    internal readonly bool IsOnMainPath;

    internal InteriorTileSelection(
        Tile tile,
        Vector3 floorPosition,
        Quaternion rotation,
        float score,
        float pathDistance,
        float horizontalDistance,
        float normalizedDepth,
        float normalizedBranchDepth,
        float area,
        int doorwayCount,
        bool isOnMainPath)
    {
        Tile = tile;
        FloorPosition = floorPosition;
        Rotation = rotation;
        Score = score;
        PathDistance = pathDistance;
        HorizontalDistance = horizontalDistance;
        NormalizedDepth = normalizedDepth;
        NormalizedBranchDepth = normalizedBranchDepth;
        Area = area;
        DoorwayCount = doorwayCount;
        IsOnMainPath = isOnMainPath;
    }

    /// <summary>
    /// Falls back to the literal "&lt;null&gt;" so log lines still format when no tile is held.
    /// </summary>
    internal string TileName => Tile != null ? Tile.name : "<null>";

    /// <summary>
    /// A missing tile yields default Bounds, centered at the origin with zero size, so callers get
    /// a value rather than an exception.
    /// </summary>
    internal Bounds Bounds => Tile != null ? Tile.Bounds : default;
}

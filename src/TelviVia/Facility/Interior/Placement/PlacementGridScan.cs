/*
 * Turns a tile's clearance grid into the inputs that `PlacementGridMath` works on: a boolean mask
 * of clear cells, and doorway positions in fractional cell coordinates. `PlacementPose` holds a
 * chosen placement. Its forward vector is always flattened to horizontal and normalised, and a
 * null tile or source is replaced by a placeholder string.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement;

internal static class PlacementGridScan
{
    /// <summary>
    /// Fails when the grid has no cells or no floor plane; otherwise a cell is true only in the
    /// `Clear` state.
    /// </summary>
    internal static bool TryBuildClearMask(TileClearanceGrid grid, out bool[] clear)
    {
        clear = null;
        if (grid.CellCount <= 0 || !grid.HasFloorPlane)
        {
            return false;
        }

        clear = new bool[grid.CellCount];
        for (int index = 0; index < grid.CellCount; index++)
        {
            clear[index] = grid.States[index] == TileClearanceCellState.Clear;
        }

        return true;
    }

    internal static List<TDoorway> ProjectDoorways<TDoorway>(Tile tile, TileClearanceGrid grid)
        where TDoorway : struct, IPlacementDoorwayCell<TDoorway>
    {
        List<TDoorway> results = new List<TDoorway>();
        if (tile?.UsedDoorways == null)
        {
            return results;
        }

        for (int i = 0; i < tile.UsedDoorways.Count; i++)
        {
            Doorway doorway = tile.UsedDoorways[i];
            if (doorway == null || doorway.transform == null)
            {
                continue;
            }

            // Projects each doorway onto the grid's `Right` and `Forward` axes and divides by 0.5
            // to get cell units. An offset of 1.25 along `Right` gives I = 2.5. The values stay
            // fractional and are not clamped to the grid.
            Vector3 offset = doorway.transform.position - grid.Pivot;
            results.Add(new TDoorway().At(
                Vector3.Dot(offset, grid.Right) / 0.5f,
                Vector3.Dot(offset, grid.Forward) / 0.5f));
        }

        return results;
    }
}

/// <summary>
/// One placement result. `Score` and `EntrancePathDistance` are carried as given, and `TileName` is
/// taken from the tile at construction.
/// </summary>
public readonly struct PlacementPose
{
    public readonly Vector3 Position;
    public readonly Quaternion Rotation;
    public readonly Vector3 Forward;
    public readonly Vector3 WallNormal;
    public readonly Vector3 InteractionPoint;
    public readonly Tile Tile;
    public readonly string TileName;
    public readonly string Source;
    public readonly float Score;
    public readonly float EntrancePathDistance;

    public PlacementPose(
        Vector3 position,
        Quaternion rotation,
        Vector3 wallNormal,
        Vector3 interactionPoint,
        Tile tile,
        string source,
        float score,
        float entrancePathDistance)
        : this(position, rotation, wallNormal, interactionPoint, tile, source, score, entrancePathDistance, null)
    {
    }

    public PlacementPose(
        Vector3 position,
        Quaternion rotation,
        Vector3 wallNormal,
        Vector3 interactionPoint,
        Tile tile,
        string source,
        float score,
        float entrancePathDistance,
        Vector3? logicalForward = null)
    {
        Position = position;
        Rotation = rotation;
        // An explicit logical forward overrides the rotation's own forward. Either one passes
        // through `SafeForward`.
        Forward = SafeForward(logicalForward ?? rotation * Vector3.forward, rotation);
        WallNormal = wallNormal;
        InteractionPoint = interactionPoint;
        Tile = tile;
        TileName = tile != null ? tile.name : "<null>";
        Source = source ?? "unknown";
        Score = score;
        EntrancePathDistance = entrancePathDistance;
    }

    /// <summary>
    /// Drops the vertical part and normalises. If that leaves almost nothing, it falls back to the
    /// rotation's flattened forward, and then to world forward when the rotation points straight up
    /// or down.
    /// </summary>
    private static Vector3 SafeForward(Vector3 forward, Quaternion rotation)
    {
        forward.y = 0f;
        if (forward.sqrMagnitude >= 0.000001f)
        {
            return forward.normalized;
        }

        Vector3 rotationForward = rotation * Vector3.forward;
        rotationForward.y = 0f;
        return rotationForward.sqrMagnitude >= 0.000001f
            ? rotationForward.normalized
            : Vector3.forward;
    }
}

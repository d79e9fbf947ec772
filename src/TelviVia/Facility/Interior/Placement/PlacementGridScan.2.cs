/*
 * Turns a TileClearanceGrid and a tile's used doorways into the plain boolean mask and cell
 * coordinates that PlacementGridMath works on.
 */
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using DunGenTile = DunGen.Tile;

namespace TelviVia.Facility.Interior.Placement;

internal static class PlacementGridScan
{
    /// <summary>
    /// Adapter from <see cref="TileClearanceGrid.States"/> to the
    /// booleans <see cref="PlacementGridMath.FillClearSums"/> expects.
    /// Fails when the grid has no cells or no floor plane.
    /// </summary>
    internal static bool TryBuildClearMask(TileClearanceGrid grid, out bool[] clear)
    {
        clear = null;
        if (grid.CellCount <= 0 || !grid.HasFloorPlane) return false;

        clear = new bool[grid.CellCount];
        for (int i = 0; i < grid.CellCount; i++)
            clear[i] = grid.States[i] == TileClearanceCellState.Clear;
        return true;
    }

    /// <summary>
    /// Project a tile's used DunGen <see cref="Doorway"/>s from their world
    /// positions into the grid's pivot-local cell frame (0.5-unit cells).
    /// Order is preserved; doorways without a transform are skipped.
    /// </summary>
    internal static List<TDoorway> ProjectDoorways<TDoorway>(DunGenTile tile, TileClearanceGrid grid)
        where TDoorway : struct, IPlacementDoorwayCell<TDoorway>
    {
        List<TDoorway> result = new List<TDoorway>();
        // Never returns null; a missing tile or doorway list gives an empty list.
        if (tile?.UsedDoorways == null) return result;

        for (int i = 0; i < tile.UsedDoorways.Count; i++)
        {
            Doorway dw = tile.UsedDoorways[i];
            if (dw == null || dw.transform == null) continue;

            Vector3 rel = dw.transform.position - grid.Pivot;
            // Projects onto the grid's Right and Forward axes and divides by the 0.5 cell size,
            // giving fractional cells: dot products of 3 and 1 land at (6, 2). The struct's
            // default value builds the entry through At, because the generic type offers no
            // constructor with arguments.
            result.Add(default(TDoorway).At(
                Vector3.Dot(rel, grid.Right) / 0.5f,
                Vector3.Dot(rel, grid.Forward) / 0.5f));
        }

        return result;
    }
}

/*
 * Does the arithmetic behind grid placement over a row-major clear mask in which cell (i, j) sits
 * at index j * cellsX + i. FillClearSums turns the mask into a summed-area table, so CountClear
 * counts any rectangle in constant time; a w by h rectangle is fully free when its count equals w
 * * h. TryQuadrantRect sizes the body for a facing and the scoring helpers rank candidates.
 * BurnRect marks a chosen body as taken, after which the sums table is stale until FillClearSums
 * runs again.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Facility.Interior.Placement;

/// <summary>
/// Pure axis-aligned arithmetic for the grid-placement core — no Unity
/// state, no DunGen types, no logging; every member takes plain values and
/// arrays and returns plain values: the integral-image sum, the
/// quadrant-rect decode, the facing-vs-nearest-doorway score, the
/// per-meter centering penalty, and the border clear fraction.
/// </summary>
internal static class PlacementGridMath
{
    /// <summary>
    /// Inclusive integral-image (summed-area table) build over a
    /// row-major boolean mask, writing <c>sums[(cellsX + 1) * (j + 1) +
    /// (i + 1)]</c> = clear cells in the axis-aligned rectangle spanning
    /// <c>[0, i] × [0, j]</c>. Caller allocates the table, so a scan can
    /// reuse one allocation across tiles.
    /// </summary>
    internal static void FillClearSums(bool[] clear, int cellsX, int cellsZ, int[] sums)
    {
        // The table has an extra leading row and column, so it needs (cellsX + 1) * (cellsZ + 1)
        // entries. Row 0 and column 0 are never written and must already be 0 for this width.
        int width = cellsX + 1;
        for (int j = 0; j < cellsZ; j++)
        {
            // rowRun counts clear cells in row j up to column i, and adding the entry from the row
            // above gives the rectangle sum. For rows [T, F] then [T, T] the written values are 1,
            // 1 and then 2, 3.
            int rowRun = 0;
            for (int i = 0; i < cellsX; i++)
            {
                if (clear[j * cellsX + i])
                    rowRun++;

                sums[(j + 1) * width + (i + 1)] = sums[j * width + (i + 1)] + rowRun;
            }
        }
    }

    /// <summary>
    /// Clear-cell count inside the rectangle whose inclusive lower-left
    /// corner is <c>(i0, j0)</c> and which is <c>w</c> wide × <c>h</c>
    /// tall, via the integral-image inclusion-exclusion identity: full
    /// corner minus the two edge strips plus the re-added corner.
    /// Caller must already know the rectangle fits in the grid.
    /// </summary>
    internal static int CountClear(int[] sums, int cellsX, int i0, int j0, int w, int h)
    {
        int width = cellsX + 1;
        int right = i0 + w;
        int top = j0 + h;

        // With that table, the whole 2 by 2 grid gives 3 - 0 - 0 + 0 = 3, and the column at i0 = 1
        // of height 2 gives 3 - 0 - 2 + 0 = 1. A zero width or height gives 0.
        return sums[top * width + right]
             - sums[j0 * width + right]
             - sums[top * width + i0]
             + sums[j0 * width + i0];
    }

    /// <summary>
    /// Which rectangle a 4-way quadrant shape carries: quadrants 0/2 carry
    /// the body on FORWARD (width = width-cells, length = along); quadrants
    /// 1/3 carry it on SIDE (width-cells/along swapped).
    /// Returns false when the carried rect cannot fit even in an
    /// all-clear grid.
    /// </summary>
    internal static bool TryQuadrantRect(
        int quadrant,
        int widthCells,
        int along,
        int cellsX,
        int cellsZ,
        out int rectW,
        out int rectH)
    {
        // Any quadrant other than 0 or 2 counts as side-carrying. A body 2 cells wide and 4 along
        // is 2 by 4 for quadrant 0 and 4 by 2 for quadrant 1.
        bool forwardCarrying = quadrant == 0 || quadrant == 2;
        rectW = forwardCarrying ? widthCells : along;
        rectH = forwardCarrying ? along : widthCells;
        return rectW <= cellsX && rectH <= cellsZ;
    }

    /// <summary>
    /// Negative per-meter centering score (more negative = worse): the
    /// candidate body's center to the tile center, Euclidean distance
    /// converted to meters, scaled by the caller's per-meter weight.
    /// </summary>
    internal static float CenteringScore(
        float weightPerMeter,
        float bodyCenterI,
        float bodyCenterJ,
        float tileCenterI,
        float tileCenterJ,
        float cellSizeMeters)
    {
        float dx = (bodyCenterI - tileCenterI) * cellSizeMeters;
        float dz = (bodyCenterJ - tileCenterJ) * cellSizeMeters;
        // With 0.5 m cells, an offset of 4 by 3 cells is 2 m by 1.5 m, a distance of 2.5 m, and a
        // weight of 2 gives -5.
        float distanceMeters = (float)Math.Sqrt(dx * dx + dz * dz);

        return -weightPerMeter * distanceMeters;
    }

    /// <summary>
    /// Best doorway facing: the max, over the tile's doorways, of the
    /// cosine between the candidate's facing and the direction from the
    /// body center to the doorway. Doorways that sit on the body center
    /// are skipped; with no doorways at all the result is 0.
    /// </summary>
    internal static float BestDoorwayFacing<TDoorway>(
        IReadOnlyList<TDoorway> doorways,
        float bodyCenterI,
        float bodyCenterJ,
        float facingI,
        float facingJ)
        where TDoorway : struct, IPlacementDoorwayCell<TDoorway>
    {
        float bestDoorwayFacing = 0f;
        if (doorways != null && doorways.Count > 0)
        {
            // Starting at -1, the lowest cosine, lets any counted doorway replace it. If every
            // doorway sits on the body center, the result stays -1 rather than 0.
            bestDoorwayFacing = -1f;
            for (int di = 0; di < doorways.Count; di++)
            {
                float toDoorwayI = doorways[di].I - bodyCenterI;
                float toDoorwayJ = doorways[di].J - bodyCenterJ;
                float toDoorwayDen = (float)Math.Sqrt(toDoorwayI * toDoorwayI + toDoorwayJ * toDoorwayJ);
                if (toDoorwayDen < 0.0001f) continue;

                // Only the doorway vector is normalized, so the result is a true cosine only when
                // the facing passed in has unit length.
                float cosd = (facingI * toDoorwayI + facingJ * toDoorwayJ) / toDoorwayDen;
                if (cosd > bestDoorwayFacing)
                    bestDoorwayFacing = cosd;
            }

            if (bestDoorwayFacing < -1f)
                bestDoorwayFacing = 0f;
        }

        return bestDoorwayFacing;
    }

    /// <summary>
    /// Clear fraction of the one-cell border ring around the body's own
    /// rect <c>[i0, i0 + rectW) × [j0, j0 + rectH)</c>. Ring cells that
    /// fall off the grid count toward the total but never as clear.
    /// </summary>
    internal static float MeasureBorderClearFraction(
        bool[] clear,
        int cellsX,
        int cellsZ,
        int i0,
        int j0,
        int rectW,
        int rectH)
    {
        // Off-grid ring cells raise total but never clearCount, which caps the fraction near
        // edges. A 2 by 1 body at (0, 0) in a 4 by 4 grid has a ring of 10 cells, 6 of them off
        // the grid, so it scores at most 0.4.
        int total = 0;
        int clearCount = 0;

        // Horizontal strips include the corners; vertical strips exclude them.
        for (int di = i0 - 1; di <= i0 + rectW; di++)
        {
            AccumulateBorderCell(clear, cellsX, cellsZ, di, j0 - 1, ref total, ref clearCount);
            AccumulateBorderCell(clear, cellsX, cellsZ, di, j0 + rectH, ref total, ref clearCount);
        }
        for (int dj = j0; dj < j0 + rectH; dj++)
        {
            AccumulateBorderCell(clear, cellsX, cellsZ, i0 - 1, dj, ref total, ref clearCount);
            AccumulateBorderCell(clear, cellsX, cellsZ, i0 + rectW, dj, ref total, ref clearCount);
        }

        if (total <= 0)
            return 0f;

        return (float)clearCount / total;
    }

    private static void AccumulateBorderCell(bool[] clear, int cellsX, int cellsZ, int i, int j, ref int total, ref int clearCount)
    {
        total++;
        if (i < 0 || j < 0 || i >= cellsX || j >= cellsZ)
            return;
        if (clear[j * cellsX + i])
            clearCount++;
    }

    /// <summary>
    /// Burn a body pose's exact rect
    /// <c>[rectOriginI, rectOriginI + rectWidth) × [rectOriginJ,
    /// rectOriginJ + rectHeight)</c> out of a clear-mask.
    /// </summary>
    internal static void BurnRect(bool[] clear, int cellsX, int rectOriginI, int rectOriginJ, int rectWidth, int rectHeight)
    {
        // The rect must lie inside the grid. A column index at or past cellsX still lands inside
        // the array and clears a cell in the next row.
        for (int dj = rectOriginJ; dj < rectOriginJ + rectHeight; dj++)
        {
            for (int di = rectOriginI; di < rectOriginI + rectWidth; di++)
            {
                clear[dj * cellsX + di] = false;
            }
        }
    }
}

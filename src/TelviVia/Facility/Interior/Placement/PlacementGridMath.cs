/*
 * Integer and geometry helpers on a flattened clearance grid, where cell (i, j) is stored at
 * j*cellsX+i. `FillClearSums` builds a summed-area table so that `CountClear` can count the clear
 * cells in any rectangle in constant time. The other helpers turn a quadrant into rectangle
 * dimensions, score a candidate by its distance from the tile centre, by how well it faces a
 * doorway and by how clear its surrounding ring is, and mark a chosen rectangle as taken.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement;

internal static class PlacementGridMath
{
    /// <summary>
    /// `sums` must hold (cellsX+1)*(cellsZ+1) entries with row 0 and column 0 at zero; those are
    /// never written here. Each entry adds the clear cells in its row so far to the total of the
    /// row above.
    /// </summary>
    internal static void FillClearSums(bool[] clear, int cellsX, int cellsZ, int[] sums)
    {
        int stride = cellsX + 1;

        for (int jIndex = 0; jIndex < cellsZ; jIndex++)
        {
            int rowRunning = 0;
            for (int iIndex = 0; iIndex < cellsX; iIndex++)
            {
                if (clear[jIndex * cellsX + iIndex])
                {
                    rowRunning++;
                }

                sums[(jIndex + 1) * stride + (iIndex + 1)] = sums[jIndex * stride + (iIndex + 1)] + rowRunning;
            }
        }
    }

    /// <summary>
    /// Counts the clear cells in columns i0..i0+w-1 and rows j0..j0+h-1. For example, a fully clear
    /// 2x2 grid gives sums[2*3+2] = 4, and the three other terms are 0.
    /// </summary>
    internal static int CountClear(int[] sums, int cellsX, int i0, int j0, int w, int h)
    {
        int stride = cellsX + 1;
        int iEnd = i0 + w;
        int jEnd = j0 + h;
        return sums[jEnd * stride + iEnd]
            - sums[j0 * stride + iEnd]
            - sums[jEnd * stride + i0]
            + sums[j0 * stride + i0];
    }

    internal static bool TryQuadrantRect(int quadrant, int widthCells, int along, int cellsX, int cellsZ, out int rectW, out int rectH)
    {
        // Quadrants 0 and 2 lay the width along i and the depth along j; quadrants 1 and 3 swap
        // them. The result is false when the rectangle cannot fit the grid.
        bool forwardEven = quadrant == 0 || quadrant == 2;
        rectW = forwardEven ? widthCells : along;
        rectH = forwardEven ? along : widthCells;
        return rectW <= cellsX && rectH <= cellsZ;
    }

    /// <summary>
    /// The score falls by `weightPerMeter` for each metre from the centre. An offset of (3, 4)
    /// cells at 0.5 m is 2.5 m, which gives -5 with a weight of 2.
    /// </summary>
    internal static float CenteringScore(float weightPerMeter, float bodyCenterI, float bodyCenterJ, float tileCenterI, float tileCenterJ, float cellSizeMeters)
    {
        float deltaIMeters = (bodyCenterI - tileCenterI) * cellSizeMeters;
        float deltaJMeters = (bodyCenterJ - tileCenterJ) * cellSizeMeters;
        return -weightPerMeter * (float)Math.Sqrt(deltaIMeters * deltaIMeters + deltaJMeters * deltaJMeters);
    }

    /// <summary>
    /// Returns the largest cosine between the facing and the direction to any doorway, which lies
    /// in [-1, 1] for a unit facing. It returns 0 with no doorways and -1 when every doorway sits
    /// on the body's centre.
    /// </summary>
    internal static float BestDoorwayFacing<TDoorway>(
        IReadOnlyList<TDoorway> doorways,
        float bodyCenterI,
        float bodyCenterJ,
        float facingI,
        float facingJ)
        where TDoorway : struct, IPlacementDoorwayCell<TDoorway>
    {
        float best = 0f;
        if (doorways == null || doorways.Count == 0)
        {
            return best;
        }

        best = -1f;
        for (int i = 0; i < doorways.Count; i++)
        {
            float di = doorways[i].I - bodyCenterI;
            float dj = doorways[i].J - bodyCenterJ;
            float length = (float)Math.Sqrt(di * di + dj * dj);
            if (length < 0.0001f)
            {
                continue;
            }

            float alignment = (facingI * di + facingJ * dj) / length;
            if (alignment > best)
            {
                best = alignment;
            }
        }

        if (best < -1f)
        {
            best = 0f;
        }

        return best;
    }

    /// <summary>
    /// Samples the one-cell ring around the rectangle, corners included; a 1x1 rectangle has 8 ring
    /// cells. Cells outside the grid count toward the total but never as clear, so rectangles
    /// against the grid edge score lower.
    /// </summary>
    internal static float MeasureBorderClearFraction(bool[] clear, int cellsX, int cellsZ, int i0, int j0, int rectW, int rectH)
    {
        int total = 0;
        int clearCount = 0;
        for (int i = i0 - 1; i <= i0 + rectW; i++)
        {
            AccumulateBorderCell(clear, cellsX, cellsZ, i, j0 - 1, ref total, ref clearCount);
            AccumulateBorderCell(clear, cellsX, cellsZ, i, j0 + rectH, ref total, ref clearCount);
        }

        for (int j = j0; j < j0 + rectH; j++)
        {
            AccumulateBorderCell(clear, cellsX, cellsZ, i0 - 1, j, ref total, ref clearCount);
            AccumulateBorderCell(clear, cellsX, cellsZ, i0 + rectW, j, ref total, ref clearCount);
        }

        if (total <= 0)
        {
            return 0f;
        }

        return (float)clearCount / total;
    }

    private static void AccumulateBorderCell(bool[] clear, int cellsX, int cellsZ, int i, int j, ref int total, ref int clearCount)
    {
        total++;
        if (i < 0 || j < 0 || i >= cellsX || j >= cellsZ)
        {
            return;
        }

        if (clear[j * cellsX + i])
        {
            clearCount++;
        }
    }

    /// <summary>
    /// Marks the rectangle as occupied so that later candidates cannot overlap it. There is no
    /// bounds check, so the rectangle must lie inside the grid. The summed-area table has to be
    /// rebuilt after burning.
    /// </summary>
    internal static void BurnRect(bool[] clear, int cellsX, int rectOriginI, int rectOriginJ, int rectWidth, int rectHeight)
    {
        for (int j = rectOriginJ; j < rectOriginJ + rectHeight; j++)
        {
            for (int i = rectOriginI; i < rectOriginI + rectWidth; i++)
            {
                clear[j * cellsX + i] = false;
            }
        }
    }
}

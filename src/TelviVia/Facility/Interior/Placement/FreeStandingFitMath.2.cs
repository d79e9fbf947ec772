/*
 * Converts metric sizes into grid cell counts and searches a row-major grid of clear cells for the
 * free spot nearest the grid centre. CellsFor and HalfCellsFor turn a footprint into full and
 * per-side cell counts. TryFindCentredFit adds a margin ring to those half counts and tests each
 * candidate's whole rectangle through IsRectClear.
 */
using System;

namespace TelviVia.Facility.Interior.Placement
{
    internal static class FreeStandingFitMath
    {
        /// <summary>
        /// Subtracted before rounding up, so a size that is a whole number of cells apart from
        /// float error does not gain an extra cell.
        /// </summary>
        private const double WholeCellEpsilon = 0.0001;

        internal static int CellsFor(float meters, float cellSize)
        {
            // The negated comparisons also reject NaN. Example: 1.0 m with 0.5 m cells gives
            // ceil(2 - 0.0001) = 2, while 1.01 m gives ceil(2.02 - 0.0001) = 3.
            if (!(meters > 0f) || !(cellSize > 0f))
            {
                return 0;
            }

            return Math.Max(
                0,
                (int)Math.Ceiling(meters / cellSize - WholeCellEpsilon));
        }

        internal static int HalfCellsFor(float halfMeters, float cellSize)
        {
            if (!(halfMeters > 0f) || !(cellSize > 0f))
            {
                return 0;
            }

            // Counts the cells needed on each side of a centre cell, which itself covers half a
            // cell. A half size of 0.75 m with 0.5 m cells gives ceil(1.5 - 0.5 - 0.0001) = 1, so
            // the footprint spans 3 cells; a half size of 0.2 m gives 0.
            return Math.Max(
                0,
                (int)Math.Ceiling(
                    halfMeters / cellSize - 0.5 - WholeCellEpsilon));
        }

        // Returns grid coordinates of the fixture centre and prefers the first
        // clear candidate closest to the doubled centred coordinates. Doubled
        // arithmetic works for odd and even cell counts without a floating point
        // tie advantage.
        internal static bool TryFindCentredFit(
            bool[] clear,
            int cellsX,
            int cellsZ,
            int halfCellsX,
            int halfCellsZ,
            int ringCells,
            out int i,
            out int j)
        {
            i = -1;
            j = -1;
            if (clear == null || cellsX <= 0 || cellsZ <= 0 ||
                clear.Length < cellsX * cellsZ)
            {
                return false;
            }

            // The centre must stay rx cells from the X edges so the footprint plus its ring fits
            // inside the grid. With cellsX 10 and rx 2, candidates range over I = 2..7.
            int rx = Math.Max(0, halfCellsX) + Math.Max(0, ringCells);
            int rz = Math.Max(0, halfCellsZ) + Math.Max(0, ringCells);
            int minI = rx, maxI = cellsX - 1 - rx;
            int minJ = rz, maxJ = cellsZ - 1 - rz;
            if (minI > maxI || minJ > maxJ)
            {
                return false;
            }

            int best = int.MaxValue;
            for (int candidateJ = minJ; candidateJ <= maxJ; candidateJ++)
            {
                // dx and dz are twice the offset of the cell centre from the grid centre. For
                // cellsX 4, cells 1 and 2 give -1 and 1, so both are equally near without any
                // fractional tie.
                int dz = 2 * candidateJ + 1 - cellsZ;
                for (int candidateI = minI; candidateI <= maxI; candidateI++)
                {
                    int dx = 2 * candidateI + 1 - cellsX;
                    int distance = dx * dx + dz * dz;
                    // The strict comparison keeps the earliest candidate in scan order (lower J,
                    // then lower I) on ties. The rectangle scan is skipped for any candidate not
                    // nearer than the best found so far.
                    if (distance >= best ||
                        !IsRectClear(clear, cellsX, candidateI - rx,
                            candidateI + rx, candidateJ - rz, candidateJ + rz))
                    {
                        continue;
                    }

                    best = distance;
                    i = candidateI;
                    j = candidateJ;
                }
            }

            return best != int.MaxValue;
        }

        private static bool IsRectClear(
            bool[] clear,
            int cellsX,
            int minI,
            int maxI,
            int minJ,
            int maxJ)
        {
            for (int row = minJ; row <= maxJ; row++)
            {
                // clear is indexed as row * cellsX + col. The caller's bounds keep the rectangle
                // inside the grid.
                int rowBase = row * cellsX;
                for (int col = minI; col <= maxI; col++)
                {
                    if (!clear[rowBase + col])
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}

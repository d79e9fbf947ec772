/*
 * Converts metre sizes into whole grid cells, then searches a row-major grid of clear cells for
 * the spot nearest the grid centre where a footprint fits, and optionally where a larger
 * open-floor square fits. FreeStandingTileRules holds the small decisions around that search:
 * which tile rules apply when a prop is judged by floor, which tiles count as the main entrance,
 * where a fit grid comes from, and whether resumed work must stop. BuildThenComplete drives a grid
 * build spread over frames.
 */
using System;

namespace TelviVia.Facility.Interior.Placement
{
    internal static class FreeStandingFitMath
    {
        internal const float FreeStandingOpenFloorMeters = 4.5f;
        private const double WholeCellEpsilon = 0.0001;

        /// <summary>
        /// Returns the cells needed to span meters, rounded up; the epsilon stops float noise from
        /// adding a cell. Example with 0.5 m cells: 1.0 m gives ceil(1.9999) = 2 and 1.1 m gives 3.
        /// Zero, negative or NaN input gives 0 because the guards use !(x &gt; 0).
        /// </summary>
        internal static int CellsFor(float meters, float cellSize)
        {
            if (!(meters > 0f) || !(cellSize > 0f)) return 0;
            return Math.Max(0, (int)Math.Ceiling(meters / cellSize - WholeCellEpsilon));
        }

        // Half-widths resolve per side, so the parity offset is half a cell.
        internal static int HalfCellsFor(float halfMeters, float cellSize)
        {
            // Returns the cells needed on each side of a centre cell. With 0.5 m cells, a half
            // width of 0.75 m gives ceil(1.5 - 0.5 - 0.0001) = 1, and 0.2 m gives 0 because the
            // centre cell already covers 0.25 m.
            if (!(halfMeters > 0f) || !(cellSize > 0f)) return 0;
            return Math.Max(0, (int)Math.Ceiling(halfMeters / cellSize - 0.5 - WholeCellEpsilon));
        }

        /// <summary>
        /// Reach for the fixed 4.5 m open-floor square, never less than the footprint's own reach.
        /// With 0.5 m cells the 2.25 m half width gives 4 cells per side, a 9-cell square of 4.5 m.
        /// </summary>
        internal static int OpenFloorReach(int fitReach, float cellSize)
            => Math.Max(fitReach, HalfCellsFor(FreeStandingOpenFloorMeters / 2f, cellSize));

        /// <summary>
        /// The plain search uses the footprint's reach, and withPatch adds a search with the
        /// open-floor reach. When both reaches are equal, the plain result is copied instead of
        /// searching twice. Without a patch, PatchFound is false and the patch reach equals the
        /// plain reach.
        /// </summary>
        internal static FreeStandingFitCells FindFits(
            bool[] clear, int cellsX, int cellsZ, int reachX, int reachZ, bool withPatch, float cellSize)
        {
            bool plain = TryFindCentredFit(clear, cellsX, cellsZ, reachX, reachZ, out int plainI, out int plainJ);
            if (!withPatch)
            {
                return new FreeStandingFitCells(plain, plainI, plainJ, false, -1, -1, reachX, reachZ);
            }

            int patchReachX = OpenFloorReach(reachX, cellSize);
            int patchReachZ = OpenFloorReach(reachZ, cellSize);
            if (patchReachX == reachX && patchReachZ == reachZ)
            {
                return new FreeStandingFitCells(plain, plainI, plainJ, plain, plainI, plainJ, reachX, reachZ);
            }

            bool patch = TryFindCentredFit(clear, cellsX, cellsZ, patchReachX, patchReachZ, out int patchI, out int patchJ);
            return new FreeStandingFitCells(plain, plainI, plainJ, patch, patchI, patchJ, patchReachX, patchReachZ);
        }

        // A footprint wider than its siting bounds has no centred fit, even if one cell is open.
        internal static bool TryFindCentredFit(bool[] clear, int cellsX, int cellsZ, int reachX, int reachZ, out int i, out int j)
        {
            i = -1;
            j = -1;
            if (clear == null || cellsX <= 0 || cellsZ <= 0 || clear.Length < cellsX * cellsZ) return false;
            reachX = Math.Max(0, reachX);
            reachZ = Math.Max(0, reachZ);

            // Centres are limited so that the whole (2·reach+1)-cell rectangle stays inside the
            // grid; a grid narrower than that has no candidates.
            int loI = reachX, hiI = cellsX - 1 - reachX, loJ = reachZ, hiJ = cellsZ - 1 - reachZ;
            if (loI > hiI || loJ > hiJ) return false;
            int best = int.MaxValue;
            for (int y = loJ; y <= hiJ; y++)
            {
                // Offsets from the grid centre are counted in half cells and doubled so they stay
                // integers: with 5 cells, x = 2 gives 0; with 4 cells, x = 1 and x = 2 give -1 and
                // 1.
                int dz = 2 * y + 1 - cellsZ;
                for (int x = loI; x <= hiI; x++)
                {
                    int dx = 2 * x + 1 - cellsX, distance = dx * dx + dz * dz;
                    // Distance is tested first so that cells which cannot win skip the rectangle
                    // scan. Because the test is strict, a tie keeps the first cell scanned, lowest
                    // row and then lowest column.
                    if (distance >= best || !IsRectClear(clear, cellsX, x - reachX, x + reachX, y - reachZ, y + reachZ)) continue;
                    best = distance; i = x; j = y;
                }
            }
            return best != int.MaxValue;
        }

        private static bool IsRectClear(bool[] clear, int cellsX, int minI, int maxI, int minJ, int maxJ)
        {
            for (int y = minJ; y <= maxJ; y++)
            {
                int row = y * cellsX;
                for (int x = minI; x <= maxI; x++)
                {
                    if (!clear[row + x]) return false;
                }
            }
            return true;
        }
    }

    internal readonly struct FreeStandingFitCells
    {
        internal readonly bool PlainFound;
        internal readonly int PlainI, PlainJ;
        internal readonly bool PatchFound;
        internal readonly int PatchI, PatchJ, PatchReachX, PatchReachZ;

        internal FreeStandingFitCells(
            bool plainFound, int plainI, int plainJ,
            bool patchFound, int patchI, int patchJ, int patchReachX, int patchReachZ)
        {
            PlainFound = plainFound;
            PlainI = plainI;
            PlainJ = plainJ;
            PatchFound = patchFound;
            PatchI = patchI;
            PatchJ = patchJ;
            PatchReachX = patchReachX;
            PatchReachZ = patchReachZ;
        }
    }

    internal readonly struct TileBox
    {
        internal readonly float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        internal TileBox(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            MinX = minX; MinY = minY; MinZ = minZ; MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
        }
    }

    internal static class FreeStandingTileRules
    {
        internal const bool ForcedRequireWallContact = false;
        internal const bool ForcedRequireStructuralWallPatch = false;
        internal const bool ForcedRequireBodyClearance = false;
        internal const bool ForcedRequireReachableInteractionPoint = true;
        internal const bool ForcedRequireDoorwayApproachPath = true;
        internal const bool ForcedDisallowHallway = true;
        internal const bool ForcedAllowEntranceRoom = false;
        /// <summary>
        /// Caps the total cells FreeStandingGridStore keeps for one level; MaxKeptCeilingVariants
        /// caps its distinct ceiling keys.
        /// </summary>
        internal const int MaxKeptGridCells = 262144;
        internal const int MaxKeptCeilingVariants = 2;
        internal const float MainEntranceTileReachMeters = 0.5f;

        /// <summary>
        /// Floor judging applies only to FreeStandingFloorProp placements with the flag set; in
        /// that case the Applies and Uses helpers below turn off the shared room and entrance
        /// rules.
        /// </summary>
        internal static bool JudgesByFloor(InteriorPlacementRole role, bool judgeTileByFloor)
            => role == InteriorPlacementRole.FreeStandingFloorProp && judgeTileByFloor;

        /// <summary>
        /// Returns a rejection reason, or null to accept. Area is checked first in both modes. A
        /// floor-judged tile is rejected only when it is the main entrance tile; otherwise any
        /// entrance tile or non-room tile is rejected.
        /// </summary>
        internal static string TileRejection<TFacts>(bool judgesByFloor, ref TFacts tile) where TFacts : struct, IFreeStandingTileFacts
        {
            if (tile.BelowMinArea) return "tile-area";
            if (judgesByFloor)
            {
                return tile.IsMainEntranceTile ? "entrance-room" : null;
            }

            if (tile.IsEntranceTile) return "entrance-room";
            return tile.IsRoom ? null : "tile-not-room";
        }

        internal static bool NeedsOpenFloorPatch<TFacts>(bool judgesByFloor, ref TFacts tile) where TFacts : struct, IFreeStandingTileFacts
            => judgesByFloor && !tile.IsRoom;

        internal static bool AppliesSharedRoomGate(bool judgesByFloor, bool disallowHallway, bool strict)
            => !judgesByFloor && disallowHallway && strict;

        internal static bool AppliesEveryEntranceRule(bool judgesByFloor, bool allowEntranceRoom)
            => !judgesByFloor && !allowEntranceRoom;

        internal static bool AppliesNonRoomScoreTerm(bool judgesByFloor) => !judgesByFloor;

        internal static bool UsesSharedEntranceDistance(bool judgesByFloor) => !judgesByFloor;

        internal static bool IsMainInteriorEntrance(int entranceId, bool isEntranceToBuilding)
            => entranceId == 0 && !isEntranceToBuilding;

        internal static string PreScanFailure(bool mainEntranceResolved)
            => mainEntranceResolved ? null : "main-entrance-unresolved";

        /// <summary>
        /// Tiles whose vertical range, widened by 0.5 m, misses anchorY are skipped. For the rest
        /// the distance is horizontal, and 0 when the anchor lies within the box's XZ range. Every
        /// containing tile is added, giving Inside; otherwise the single nearest tile is added if
        /// it lies within 0.5 m, giving Near, else None. Example: a nearest edge 0.3 m away gives
        /// Near and 0.7 m gives None. entranceTiles is appended to, never cleared.
        /// </summary>
        internal static MainEntranceTileRule ResolveMainEntranceTiles(
            float anchorX, float anchorY, float anchorZ, System.Collections.Generic.IReadOnlyList<TileBox> boxes,
            System.Collections.Generic.List<int> entranceTiles, out float nearestMeters)
        {
            nearestMeters = float.PositiveInfinity;
            int nearest = -1, inside = 0;
            for (int index = 0; index < boxes.Count; index++)
            {
                TileBox b = boxes[index];
                if (anchorY < b.MinY - 0.5f || anchorY > b.MaxY + 0.5f) continue;
                float dx = anchorX < b.MinX ? b.MinX - anchorX : anchorX > b.MaxX ? anchorX - b.MaxX : 0f;
                float dz = anchorZ < b.MinZ ? b.MinZ - anchorZ : anchorZ > b.MaxZ ? anchorZ - b.MaxZ : 0f;
                float distance = (float)Math.Sqrt(dx * dx + dz * dz);
                if (distance <= 0f) { entranceTiles.Add(index); inside++; }
                if (distance >= nearestMeters) continue;
                nearestMeters = distance;
                nearest = index;
            }

            if (inside > 0) return MainEntranceTileRule.Inside;
            if (nearest < 0 || nearestMeters > MainEntranceTileReachMeters) return MainEntranceTileRule.None;
            entranceTiles.Add(nearest);
            return MainEntranceTileRule.Near;
        }

        internal static float EntranceDistance(bool pathComplete, float pathLength, float straightLine)
            => pathComplete ? pathLength : straightLine;

        internal static string EntranceMeasure(bool pathComplete) => pathComplete ? "path" : "straight";

        internal static FreeStandingFitSource ChooseFitSource(bool memoHit, bool keptGridHit, bool deferAllowed)
        {
            if (memoHit) return FreeStandingFitSource.Memo;
            if (keptGridHit) return FreeStandingFitSource.KeptGrid;
            return deferAllowed ? FreeStandingFitSource.Deferred : FreeStandingFitSource.BuildNow;
        }

        internal static bool CountsReviewDemotion(bool recoveryTier, bool reentry) => !recoveryTier && !reentry;

        /// <summary>
        /// Returns null when resumed work may continue; a missing or different level is reported
        /// before a change in the reset count.
        /// </summary>
        internal static string ResumeStopReason(object capturedLevel, object currentLevel, int capturedResetCount, int resetCount)
        {
            if (currentLevel == null || !ReferenceEquals(capturedLevel, currentLevel)) return "level-changed";
            return capturedResetCount == resetCount ? null : "run-reset";
        }

        /// <summary>
        /// Steps build to its end and yields a frame only when shouldYield returns true, so several
        /// steps can run in one frame. The finally block disposes build even if this enumerator is
        /// disposed early or build throws. onComplete runs only after build ends normally.
        /// </summary>
        internal static System.Collections.IEnumerator BuildThenComplete(
            System.Collections.IEnumerator build, System.Func<bool> shouldYield, System.Action onComplete)
        {
            try
            {
                while (build.MoveNext())
                {
                    if (shouldYield != null && shouldYield())
                    {
                        yield return null;
                    }
                }
            }
            finally
            {
                (build as IDisposable)?.Dispose();
            }

            onComplete();
        }
    }
}

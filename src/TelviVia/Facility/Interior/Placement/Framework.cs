/*
 * Passes ship-scoped save, pose-lookup and delete requests to delegates that another module may
 * register, and turns missing handlers, null results and exceptions into failure strings or false.
 * For a dungeon tile, TileClearanceGrid.Build lays a 0.5 m grid along the tile's horizontal axes
 * and raycasts cells through floor, floor-plane, ceiling, clutter and NavMesh checks; it can run
 * as a coroutine that pauses between rows, and TileHorizontalBasisMath supplies its axes and yaw.
 * TileFloorPlane raycasts a 5×5 grid per tile and caches the dominant floor height that
 * TileFloorPlaneMath derives, dropping the cache when a tile from another dungeon arrives.
 * TileRoomClassifier matches names against an ordered token list and falls back to bounds shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.AI;
using TelleTec;
namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Static entry points that forward to whichever delegates are currently assigned; each call
    /// reads its delegate once, so a handler swapped or cleared during the call does not affect
    /// that call.
    /// </summary>
    public static class ShipScopedPlacementHooks
    {
        /// <summary>
        /// Takes kind, id, source transform and metadata JSON, and returns a status message; a null
        /// return is reported as the handler declining the kind.
        /// </summary>
        public static Func<string, string, Transform, string, string> SaveHandler { get; set; }
        /// <summary>
        /// Looked up by TryGetSavedPose; while unset, every lookup returns false.
        /// </summary>
        public static ShipScopedSavedPoseResolver SavedPoseResolver { get; set; }
        /// <summary>
        /// Takes kind and id and returns a status message; a null return counts as a decline, as
        /// with SaveHandler.
        /// </summary>
        public static Func<string, string, string> DeleteHandler { get; set; }

        public static string Save(
            string objectKind,
            string objectId,
            Transform sourceTransform,
            string metadataJson)
        {
            // Copied to a local so the null check and the call use the same delegate even if the
            // property is reassigned in between.
            Func<string, string, Transform, string, string> handler = SaveHandler;

            if (handler == null)
            {
                return "save failed: no ship-scoped placement handler registered (is LethalCCTV loaded?)";
            }

            try
            {
                // Callers receive either the handler's own message or a "save failed" string; this
                // method does not throw for handler errors.
                return handler(objectKind, objectId, sourceTransform, metadataJson)
                    ?? "save failed: handler declined the kind";
            }
            catch (Exception ex)
            {
                // The log call is skipped when no log is available, but the failure string is
                // still returned.
                CoreDiagnostics.Log?.LogWarning(
                    "[Placement] Ship-scoped save handler failed for kind '" +
                    objectKind + "': " + ex.GetType().Name + ": " + ex.Message);
                return "save failed: " + ex.Message;
            }
        }

        public static bool TryGetSavedPose(
            string objectKind,
            string objectId,
            out Vector3 worldPosition,
            out Quaternion worldRotation)
        {
            // Defaults are written first so the outputs are defined when no resolver is
            // registered; callers should ignore them whenever false is returned.
            worldPosition = Vector3.zero;
            worldRotation = Quaternion.identity;
            ShipScopedSavedPoseResolver resolver = SavedPoseResolver;

            if (resolver == null)
            {
                return false;
            }

            try
            {
                // The resolver writes straight into the caller's outputs, so an exception after a
                // partial write can leave those values changed even though false is returned.
                return resolver(objectKind, objectId, out worldPosition, out worldRotation);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning(
                    "[Placement] Ship-scoped pose resolver failed for kind '" +
                    objectKind + "': " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        public static string Delete(string objectKind, string objectId)
        {
            // Same snapshot, null-result and exception handling as Save, with "delete failed"
            // messages.
            Func<string, string, string> handler = DeleteHandler;

            if (handler == null)
            {
                return "delete failed: no ship-scoped placement handler registered (is LethalCCTV loaded?)";
            }

            try
            {
                return handler(objectKind, objectId)
                    ?? "delete failed: handler declined the kind";
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning(
                    "[Placement] Ship-scoped delete handler failed for kind '" +
                    objectKind + "': " + ex.GetType().Name + ": " + ex.Message);
                return "delete failed: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Tunables for one clearance build; distances are in meters and the budget is in milliseconds
    /// per frame.
    /// </summary>
    internal sealed class TileClearanceGridSettings
    {
        /// <summary>
        /// Cells whose measured floor-to-ceiling height is below this are marked Ceiling.
        /// </summary>
        internal float MinCeilingMeters = 3.5f;
        /// <summary>
        /// Upward ray length; when nothing is hit, this value is stored as the cell's ceiling
        /// height.
        /// </summary>
        internal float CeilingProbeMeters = 9f;
        /// <summary>
        /// Height of the overlap box used to detect clutter above a cell's floor.
        /// </summary>
        internal float ClutterProbeHeightMeters = 2f;
        /// <summary>
        /// Used as the vote bin width for floor heights and as the allowed gap between a cell's
        /// floor and the dominant plane.
        /// </summary>
        internal float FloorPlaneToleranceMeters = 0.25f;
        internal float NavSampleRadiusMeters = 0.5f;
        /// <summary>
        /// Only checked when Build runs budgeted; the check happens once per row, so one row can
        /// run past the budget.
        /// </summary>
        internal double FrameBudgetMilliseconds = 3.0;
    }

    /// <summary>
    /// Grid laid over one tile in its horizontal frame, with per-cell state, floor point and
    /// ceiling data stored row-major at index j * CellsX + i.
    /// </summary>
    internal sealed class TileClearanceGrid
    {
        /// <summary>
        /// With 64 cells per axis at 0.5 m, a grid covers at most 32 m along each tile axis; larger
        /// tiles lose coverage at the far edges.
        /// </summary>
        internal const float CellSizeMeters = 0.5f;
        internal const int MaxCellsPerAxis = 64;

        /// <summary>
        /// Shared scratch buffer for overlap queries; results beyond 16 colliders are dropped,
        /// which is enough because HasClutter only needs one collider other than the floor.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[16];

        internal DunGen.Tile Tile;
        internal int CellsX;
        internal int CellsZ;
        /// <summary>
        /// Corner of the grid at cell (0, 0), at the height of the floor found under the tile's
        /// bounds center.
        /// </summary>
        internal Vector3 Pivot;
        internal Vector3 Right;
        internal Vector3 Forward;
        internal Quaternion TileRotation;
        internal float Yaw;
        /// <summary>
        /// Center of the winning 0.25 m vote bin, not a mean of the hits; only meaningful when
        /// HasFloorPlane is true.
        /// </summary>
        internal float DominantFloorY;
        internal bool HasFloorPlane;
        internal TileClearanceCellState[] States;
        /// <summary>
        /// Starts as each cell's grid-center sample, is replaced by the floor ray's hit point, and
        /// for fully clear cells its height is moved to the NavMesh height.
        /// </summary>
        internal Vector3[] FloorPoints;
        /// <summary>
        /// Filled only for cells that pass the ceiling check; other entries stay zero.
        /// </summary>
        internal float[] Ceilings;
        internal bool[] CeilingHits;

        internal int CellCount => CellsX * CellsZ;

        /// <summary>
        /// Takes fractional grid coordinates measured from the grid corner, so (i + 0.5, j + 0.5)
        /// is the center of cell (i, j) at pivot height.
        /// </summary>
        internal Vector3 GridPoint(float i, float j) =>
            Pivot + Right * (i * CellSizeMeters) + Forward * (j * CellSizeMeters);

        /// <summary>
        /// Out-of-range indices return false instead of throwing, so neighbor checks at the grid
        /// edges need no bounds tests.
        /// </summary>
        internal bool IsClear(int i, int j)
        {
            if (i < 0 || j < 0 || i >= CellsX || j >= CellsZ)
            {
                return false;
            }

            return States[j * CellsX + i] == TileClearanceCellState.Clear;
        }

        /// <summary>
        /// Flattens the tile's rotation to a yaw-only frame so the grid stays level even when the
        /// tile transform is tilted; returns the matching level rotation.
        /// </summary>
        internal static Quaternion ResolveHorizontalBasis(
            Quaternion tileRotation,
            out Vector3 right,
            out Vector3 forward,
            out float yaw)
        {
            Vector3 localForward = tileRotation * Vector3.forward;
            Vector3 localUp = tileRotation * Vector3.up;
            Vector3 localRight = tileRotation * Vector3.right;

            // The success flag is ignored because the outputs fall back to world +Z when no axis
            // has enough horizontal length.
            TileHorizontalBasisMath.TryResolveHorizontalForward(
                localForward.x,
                localForward.y,
                localForward.z,
                localUp.x,
                localUp.y,
                localUp.z,
                localRight.x,
                localRight.y,
                localRight.z,
                out float forwardX,
                out float forwardZ);

            forward = new Vector3(forwardX, 0f, forwardZ);
            // Up × forward gives the horizontal right; for forward (0, 0, 1) this is (1, 0, 0).
            right = Vector3.Cross(Vector3.up, forward);
            yaw = TileHorizontalBasisMath.YawDegrees(forwardX, forwardZ);
            return Quaternion.LookRotation(forward, Vector3.up);
        }

        /// <summary>
        /// Coroutine that fills result in place: row by row it finds floors and counts floor-height
        /// votes, picks the dominant plane, then runs the ceiling, clutter and NavMesh checks row
        /// by row. Without budgeting it never yields, so it finishes in one MoveNext; callers
        /// should read result only after the enumerator ends.
        /// </summary>
        internal static IEnumerator Build(
            DunGen.Tile tile,
            TileClearanceGridSettings settings,
            bool budgeted,
            Stopwatch frame,
            TileClearanceGrid result)
        {
            Bounds bounds = tile.Bounds;
            Quaternion tileRotation = ResolveHorizontalBasis(
                tile.transform.rotation,
                out Vector3 right,
                out Vector3 forward,
                out float yaw);
            result.Tile = tile;
            result.TileRotation = tileRotation;
            result.Right = right;
            result.Forward = forward;
            result.Yaw = yaw;

            Vector3 size = bounds.size;
            // Half the world bounds' width measured along each horizontal axis. For a 20 × 12 m
            // tile with right = (1, 0, 0) this gives spanX 10 and cellsX 40; rotated 45°, a 20 ×
            // 20 tile gives spanX about 14.14 and cellsX 56.
            float spanX = 0.5f * (
                Mathf.Abs(right.x) * size.x +
                Mathf.Abs(right.y) * size.y +
                Mathf.Abs(right.z) * size.z);
            float spanZ = 0.5f * (
                Mathf.Abs(forward.x) * size.x +
                Mathf.Abs(forward.y) * size.y +
                Mathf.Abs(forward.z) * size.z);
            int cellsX = Mathf.Clamp(Mathf.FloorToInt(spanX * 2f / CellSizeMeters), 0, MaxCellsPerAxis);
            int cellsZ = Mathf.Clamp(Mathf.FloorToInt(spanZ * 2f / CellSizeMeters), 0, MaxCellsPerAxis);
            result.CellsX = cellsX;
            result.CellsZ = cellsZ;

            // Tiles too thin for a single cell end here with the per-cell arrays and Pivot left
            // unset.
            if (cellsX <= 0 || cellsZ <= 0)
            {
                yield break;
            }

            // The pivot takes its height from the floor under the bounds center and is then
            // shifted back half the grid width along each axis.
            Vector3 tileFloor = InteriorAnchorService.ResolveFloorPosition(bounds.center);
            Vector3 pivot = new Vector3(bounds.center.x, tileFloor.y, bounds.center.z) -
                right * (cellsX * 0.5f * CellSizeMeters) -
                forward * (cellsZ * 0.5f * CellSizeMeters);
            result.Pivot = pivot;

            int total = cellsX * cellsZ;
            var states = new TileClearanceCellState[total];
            var floorPoints = new Vector3[total];
            // Kept only for this build so the clutter check can ignore the collider each cell's
            // floor ray hit.
            var floorColliders = new Collider[total];
            var ceilings = new float[total];
            var ceilingHits = new bool[total];
            result.States = states;
            result.FloorPoints = floorPoints;
            result.Ceilings = ceilings;
            result.CeilingHits = ceilingHits;

            StartOfRound round = StartOfRound.Instance;
            // Without a StartOfRound instance every layer is raycast.
            int terrainMask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            // Clutter checks also include layer 28, on top of the terrain layers.
            int clutterMask = terrainMask | (1 << 28);
            var planeVotes = new Dictionary<int, int>();

            for (int j = 0; j < cellsZ; j++)
            {
                for (int i = 0; i < cellsX; i++)
                {
                    int cell = j * cellsX + i;
                    Vector3 sample = pivot +
                        right * ((i + 0.5f) * CellSizeMeters) +
                        forward * ((j + 0.5f) * CellSizeMeters);
                    floorPoints[cell] = sample;

                    // Along diagonal axes the grid extends past the axis-aligned bounds at its
                    // corners; those samples are marked OutsideTile and skipped.
                    if (sample.x < bounds.min.x || sample.x > bounds.max.x ||
                        sample.z < bounds.min.z || sample.z > bounds.max.z)
                    {
                        states[cell] = TileClearanceCellState.OutsideTile;
                        continue;
                    }

                    InteriorAnchorService.RecordPhysicsQuery(1);
                    // Each ray starts 5 m above the sample and reaches 12 m, so it finds floors up
                    // to 7 m below the pivot height.
                    if (!Physics.Raycast(
                        sample + Vector3.up * 5f,
                        Vector3.down,
                        out RaycastHit floor,
                        12f,
                        terrainMask,
                        QueryTriggerInteraction.Ignore))
                    {
                        states[cell] = TileClearanceCellState.NoFloor;
                        continue;
                    }

                    floorPoints[cell] = floor.point;
                    floorColliders[cell] = floor.collider;
                    // Floor heights vote in 0.25 m bins: y 1.1 gives key 4 and y 1.2 gives key 5.
                    int key = Mathf.RoundToInt(
                        floor.point.y / settings.FloorPlaneToleranceMeters);
                    planeVotes.TryGetValue(key, out int votes);
                    planeVotes[key] = votes + 1;
                }

                // Checked after each row; when over budget the stopwatch restarts and the
                // coroutine yields, resuming on the next step.
                if (budgeted && frame.Elapsed.TotalMilliseconds >= settings.FrameBudgetMilliseconds)
                {
                    frame.Restart();
                    yield return null;
                }
            }

            // No floor hits at all leaves HasFloorPlane unset, and the second pass is skipped.
            if (planeVotes.Count == 0)
            {
                yield break;
            }

            int bestKey = 0;
            int bestVotes = -1;
            foreach (KeyValuePair<int, int> pair in planeVotes)
            {
                // A strict comparison, so a tie keeps whichever bin the dictionary enumerated
                // first.
                if (pair.Value > bestVotes)
                {
                    bestVotes = pair.Value;
                    bestKey = pair.Key;
                }
            }

            // The bin center becomes the plane height, for example key 4 gives 1.0 m.
            float dominantFloorY = bestKey * settings.FloorPlaneToleranceMeters;
            result.DominantFloorY = dominantFloorY;
            result.HasFloorPlane = true;

            for (int j = 0; j < cellsZ; j++)
            {
                for (int i = 0; i < cellsX; i++)
                {
                    int cell = j * cellsX + i;
                    // Only cells still marked Clear go on; cells marked OutsideTile or NoFloor in
                    // the first pass are skipped.
                    if (states[cell] != TileClearanceCellState.Clear)
                    {
                        continue;
                    }

                    Vector3 floor = floorPoints[cell];
                    // Floors more than one tolerance from the plane, such as raised platforms or
                    // pits, are marked FloorPlane.
                    if (Mathf.Abs(floor.y - dominantFloorY) > settings.FloorPlaneToleranceMeters)
                    {
                        states[cell] = TileClearanceCellState.FloorPlane;
                        continue;
                    }

                    InteriorAnchorService.RecordPhysicsQuery(1);
                    // When the ray hits nothing, the full probe length is used, so open cells
                    // record 9 m with hitCeiling false.
                    float ceilingDistance = settings.CeilingProbeMeters;
                    bool hitCeiling = false;
                    if (Physics.Raycast(
                        floor + Vector3.up * 0.1f,
                        Vector3.up,
                        out RaycastHit ceiling,
                        settings.CeilingProbeMeters,
                        terrainMask,
                        QueryTriggerInteraction.Ignore))
                    {
                        // The ray starts 0.1 m above the floor, so this adds it back to give
                        // floor-to-ceiling height; a hit 3.0 m up gives 3.1 m, which is still
                        // below the 3.5 m minimum.
                        ceilingDistance = ceiling.distance + 0.1f;
                        hitCeiling = true;
                    }

                    if (ceilingDistance < settings.MinCeilingMeters)
                    {
                        states[cell] = TileClearanceCellState.Ceiling;
                        continue;
                    }

                    ceilings[cell] = ceilingDistance;
                    ceilingHits[cell] = hitCeiling;

                    // Runs after the ceiling data is stored, so clutter-marked cells still carry
                    // ceiling heights.
                    if (HasClutter(
                        floor,
                        tileRotation,
                        floorColliders[cell],
                        clutterMask,
                        settings.ClutterProbeHeightMeters))
                    {
                        states[cell] = TileClearanceCellState.Clutter;
                        continue;
                    }

                    // The sample starts 0.1 m above the floor and searches 0.5 m, so a NavMesh a
                    // little below or above the floor still counts.
                    if (!NavMesh.SamplePosition(
                        floor + Vector3.up * 0.1f,
                        out NavMeshHit navHit,
                        settings.NavSampleRadiusMeters,
                        Physics.AllLayers))
                    {
                        states[cell] = TileClearanceCellState.NavMesh;
                        continue;
                    }

                    // Keeps the horizontal position of the floor hit but takes the height of the
                    // NavMesh surface.
                    floorPoints[cell] = new Vector3(floor.x, navHit.position.y, floor.z);
                }

                if (budgeted && frame.Elapsed.TotalMilliseconds >= settings.FrameBudgetMilliseconds)
                {
                    frame.Restart();
                    yield return null;
                }
            }
        }

        /// <summary>
        /// A box 0.45 cell wide and probeHeightMeters tall, lifted 0.05 m off the floor and turned
        /// to the tile's yaw, counts as cluttered if it overlaps any collider other than the one
        /// the floor ray hit.
        /// </summary>
        private static bool HasClutter(
            Vector3 floor,
            Quaternion tileRotation,
            Collider floorCollider,
            int mask,
            float probeHeightMeters)
        {
            Vector3 center = floor + Vector3.up * (probeHeightMeters * 0.5f + 0.05f);
            Vector3 halfExtents = new Vector3(
                CellSizeMeters * 0.45f,
                probeHeightMeters * 0.5f,
                CellSizeMeters * 0.45f);

            InteriorAnchorService.RecordPhysicsQuery(1);
            int hits = Physics.OverlapBoxNonAlloc(
                center,
                halfExtents,
                OverlapBuffer,
                tileRotation,
                mask,
                QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hits; index++)
            {
                Collider other = OverlapBuffer[index];
                // The floor collider itself is skipped, so a floor that reaches into the box does
                // not count as clutter.
                if (other == null || ReferenceEquals(other, floorCollider))
                {
                    continue;
                }

                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Per-tile dominant floor height cache, shared by all callers and reset when tiles from a
    /// different dungeon object appear or Clear is called.
    /// </summary>
    internal static class TileFloorPlane
    {
        private const int SamplesPerAxis = 5;
        private const float BoundsInsetFraction = 0.12f;
        private const float ProbeRiseMeters = 5f;
        private const float ProbeReachMeters = 12f;

        private static readonly Dictionary<DunGen.Tile, float> CachedFloorY =
            new Dictionary<DunGen.Tile, float>();

        /// <summary>
        /// Tiles that failed sampling, so repeat lookups return false without new raycasts.
        /// </summary>
        private static readonly HashSet<DunGen.Tile> CachedMisses =
            new HashSet<DunGen.Tile>();

        /// <summary>
        /// Reused list for the heights of one sample pass; it is cleared at the start of each
        /// Sample.
        /// </summary>
        private static readonly List<float> ScratchHits =
            new List<float>(SamplesPerAxis * SamplesPerAxis);

        /// <summary>
        /// Dungeon whose tiles the caches currently describe; compared by reference.
        /// </summary>
        private static DunGen.Dungeon _cachedDungeon;

        /// <summary>
        /// Returns a cached height, a cached miss, or samples once and caches either outcome; a
        /// null tile returns false without touching the cache.
        /// </summary>
        internal static bool TryResolve(DunGen.Tile tile, out float floorY)
        {
            floorY = 0f;
            if (tile == null)
            {
                return false;
            }

            SyncCacheGeneration(tile);

            if (CachedFloorY.TryGetValue(tile, out floorY))
            {
                return true;
            }

            if (CachedMisses.Contains(tile))
            {
                return false;
            }

            // A failure with no StartOfRound instance is cached too, so that tile stays a miss
            // until the dungeon changes or Clear runs.
            if (!Sample(tile, out floorY))
            {
                CachedMisses.Add(tile);
                return false;
            }

            CachedFloorY[tile] = floorY;
            return true;
        }

        /// <summary>
        /// Finds a floor under the point through InteriorAnchorService and pulls it down to the
        /// tile's plane when it sits on something higher. Example: a hit at 1.0 m over a plane at
        /// 0.2 m is 0.8 m above, which is more than 0.35 m, so y becomes 0.2; hits below the plane
        /// are kept.
        /// </summary>
        internal static Vector3 ResolveFloorPoint(DunGen.Tile tile, Vector3 point)
        {
            Vector3 floorPoint = InteriorAnchorService.ResolveFloorPosition(point);
            if (!TryResolve(tile, out float planeFloorY))
            {
                return floorPoint;
            }

            if (TileFloorPlaneMath.IsAboveFloorPlane(floorPoint.y, planeFloorY, TileFloorPlaneMath.AboveFloorToleranceMeters))
            {
                floorPoint.y = planeFloorY;
            }

            return floorPoint;
        }

        internal static void Clear()
        {
            CachedFloorY.Clear();
            CachedMisses.Clear();
            _cachedDungeon = null;
        }

        /// <summary>
        /// Must run before any cache lookup so that results from an earlier dungeon are not
        /// returned for tiles of a new one.
        /// </summary>
        private static void SyncCacheGeneration(DunGen.Tile tile)
        {
            DunGen.Dungeon dungeon = tile.Dungeon;
            if (ReferenceEquals(dungeon, _cachedDungeon))
            {
                return;
            }

            CachedFloorY.Clear();
            CachedMisses.Clear();
            _cachedDungeon = dungeon;
        }

        private static bool Sample(DunGen.Tile tile, out float floorY)
        {
            floorY = 0f;

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return false;
            }

            Bounds bounds = tile.Bounds;
            int playAreaMask = round.collidersAndRoomMaskAndDefault;

            // Samples are kept 12% of the half-extent in from each edge; for x extents of 10 m the
            // inset is 1.2 m and the five columns are 4.4 m apart.
            float insetX = bounds.extents.x * BoundsInsetFraction;
            float insetZ = bounds.extents.z * BoundsInsetFraction;
            float minX = bounds.min.x + insetX;
            float maxX = bounds.max.x - insetX;
            float minZ = bounds.min.z + insetZ;
            float maxZ = bounds.max.z - insetZ;
            // All rays start 5 m above the bounds center and reach 12 m, ending 7 m below it.
            float rayY = bounds.center.y + ProbeRiseMeters;

            ScratchHits.Clear();
            for (int zIndex = 0; zIndex < SamplesPerAxis; zIndex++)
            {
                float zLerp = zIndex / (float)(SamplesPerAxis - 1);
                float z = Mathf.Lerp(minZ, maxZ, zLerp);
                for (int xIndex = 0; xIndex < SamplesPerAxis; xIndex++)
                {
                    float xLerp = xIndex / (float)(SamplesPerAxis - 1);
                    float x = Mathf.Lerp(minX, maxX, xLerp);
                    Vector3 origin = new Vector3(x, rayY, z);

                    InteriorAnchorService.RecordPhysicsQuery(1);
                    if (Physics.Raycast(
                        origin,
                        Vector3.down,
                        out RaycastHit hit,
                        ProbeReachMeters,
                        playAreaMask,
                        QueryTriggerInteraction.Ignore))
                    {
                        ScratchHits.Add(hit.point.y);
                    }
                }
            }

            // Needs at least three hits in one 0.25 m bin; otherwise the tile counts as a miss.
            return TileFloorPlaneMath.TryResolveDominantFloorY(
                ScratchHits,
                TileFloorPlaneMath.PlaneToleranceMeters,
                TileFloorPlaneMath.MinimumVotes,
                out floorY);
        }
    }

    internal static class TileFloorPlaneMath
    {
        /// <summary>
        /// Bin width for height votes and the radius around the winning bin used to average its
        /// hits.
        /// </summary>
        internal const float PlaneToleranceMeters = 0.25f;
        internal const float AboveFloorToleranceMeters = 0.35f;
        /// <summary>
        /// Fewest votes the winning bin must have for a floor height to be returned.
        /// </summary>
        internal const int MinimumVotes = 3;

        /// <summary>
        /// Vote-bins hit heights, resolves the dominant bin deterministically
        /// (count desc, then bin order asc), and returns the mean of members
        /// (within one tolerance of the bin center).
        /// </summary>
        internal static bool TryResolveDominantFloorY(
            IReadOnlyList<float> hitHeights,
            float tolerance,
            int minimumVotes,
            out float dominantFloorY)
        {
            dominantFloorY = 0f;
            // The count check includes NaN and infinite entries, which are filtered out only
            // later.
            if (hitHeights == null ||
                hitHeights.Count < Math.Max(1, minimumVotes) ||
                tolerance <= 0f)
            {
                return false;
            }

            var planeBins = new Dictionary<int, int>();
            for (int index = 0; index < hitHeights.Count; index++)
            {
                float hitY = hitHeights[index];
                if (float.IsNaN(hitY) || float.IsInfinity(hitY))
                {
                    continue;
                }

                // Midpoints round away from zero: 0.125 / 0.25 = 0.5 goes to bin 1 and -0.125 to
                // bin -1.
                int key = (int)Math.Round(hitY / tolerance, MidpointRounding.AwayFromZero);
                planeBins.TryGetValue(key, out int votes);
                planeBins[key] = votes + 1;
            }

            if (planeBins.Count == 0)
            {
                return false;
            }

            int bestKey = 0;
            int bestVotes = -1;
            foreach (KeyValuePair<int, int> pair in planeBins)
            {
                // Ties go to the lower bin, so the result does not depend on dictionary order; the
                // first pair always wins over the starting value of -1.
                if (pair.Value > bestVotes || (pair.Value == bestVotes && pair.Key < bestKey))
                {
                    bestVotes = pair.Value;
                    bestKey = pair.Key;
                }
            }

            if (bestVotes < Math.Max(1, minimumVotes))
            {
                return false;
            }

            // Members may come from neighboring bins if they lie within one tolerance of the
            // winning center. Example: hits 0, 0.05, 0.1 and 0.3 give bins 0, 0, 0, 1; bin 0 wins
            // with 3 votes, 0.3 is excluded, and the mean is 0.05.
            float dominant = bestKey * tolerance;
            double sum = 0d;
            int members = 0;
            for (int index = 0; index < hitHeights.Count; index++)
            {
                float hitY = hitHeights[index];
                if (float.IsNaN(hitY) || float.IsInfinity(hitY))
                {
                    continue;
                }

                if (Math.Abs(hitY - dominant) > tolerance)
                {
                    continue;
                }

                sum += hitY;
                members++;
            }

            // Returns the mean of the members rather than the bin center; the center is used only
            // if no members are counted.
            dominantFloorY = members > 0 ? (float)(sum / members) : dominant;
            return true;
        }

        /// <summary>
        /// True when the hit is above the plane by more than the tolerance.
        /// </summary>
        internal static bool IsAboveFloorPlane(float hitY, float dominantFloorY, float tolerance)
        {
            return hitY - dominantFloorY > tolerance;
        }
    }

    /// <summary>
    /// Turns a tile rotation into a unit horizontal heading and a compass yaw, so tilted or rolled
    /// tiles still get a usable horizontal frame.
    /// </summary>
    internal static class TileHorizontalBasisMath
    {
        /// <summary>
        /// A horizontal length below this, for example a forward pointing almost straight up, is
        /// too unreliable to normalize and sends the lookup to the next axis.
        /// </summary>
        internal const float MinimumHorizontalMagnitude = 0.25f;

        /// <summary>
        /// Resolves the tile's horizontal forward (+Z) vector: local forward,
        /// else local up, else a quarter turn of local right, else world north.
        /// </summary>
        internal static bool TryResolveHorizontalForward(
            float forwardX,
            float forwardY,
            float forwardZ,
            float upX,
            float upY,
            float upZ,
            float rightX,
            float rightY,
            float rightZ,
            out float horizontalForwardX,
            out float horizontalForwardZ)
        {
            if (TryNormalizeHorizontal(forwardX, forwardZ, out horizontalForwardX, out horizontalForwardZ))
            {
                return true;
            }

            if (TryNormalizeHorizontal(upX, upZ, out horizontalForwardX, out horizontalForwardZ))
            {
                return true;
            }

            // (-rightZ, rightX) turns right a quarter turn about up; right (1, 0, 0) gives forward
            // (0, 1).
            if (TryNormalizeHorizontal(-rightZ, rightX, out horizontalForwardX, out horizontalForwardZ))
            {
                return true;
            }

            // World +Z is returned with false when all three axes are close to vertical.
            horizontalForwardX = 0f;
            horizontalForwardZ = 1f;
            return false;
        }

        /// <summary>
        /// Bearing in degrees: atan2(x, z), wrapped into [0, 360).
        /// </summary>
        internal static float YawDegrees(float horizontalForwardX, float horizontalForwardZ)
        {
            // atan2(x, z) puts +Z at 0° and +X at 90°; (-1, 0) gives -90, which the next step
            // turns into 270.
            float yaw = (float)(Math.Atan2(horizontalForwardX, horizontalForwardZ) * (180.0 / Math.PI));

            if (yaw < 0f)
            {
                yaw += 360f;
            }

            // In float, adding 360 to a tiny negative angle can round to exactly 360, which this
            // maps back to 0.
            if (yaw >= 360f)
            {
                yaw -= 360f;
            }

            return yaw;
        }

        private static bool TryNormalizeHorizontal(
            float x,
            float z,
            out float outX,
            out float outZ)
        {
            // Vectors shorter than the minimum give zero outputs and false instead of an
            // unreliable direction.
            float magnitude = (float)Math.Sqrt(x * x + z * z);
            if (magnitude < MinimumHorizontalMagnitude)
            {
                outX = 0f;
                outZ = 0f;
                return false;
            }

            outX = x / magnitude;
            outZ = z / magnitude;
            return true;
        }
    }

    /// <summary>
    /// Result of classifying one tile: its kind, which input decided it, and the matched token or
    /// shape label.
    /// </summary>
    internal readonly struct TileRoomVerdict
    {
        internal TileRoomVerdict(TileRoomKind kind, TileRoomVerdictSource source, string token)
        {
            Kind = kind;
            Source = source;
            // A null token is stored as an empty string, so ToString and callers need no null
            // check.
            Token = token ?? string.Empty;
        }

        internal TileRoomKind Kind { get; }
        internal TileRoomVerdictSource Source { get; }
        internal string Token { get; }

        internal bool IsRoom => Kind == TileRoomKind.Room;
        internal bool IsTransit => Kind != TileRoomKind.Unknown && Kind != TileRoomKind.Entrance && Kind != TileRoomKind.Room;

        public override string ToString() => $"{Kind}/{Source}:{Token}";
    }

    /// <summary>
    /// Classifies tiles by name tokens first and by bounds shape only when no name matches.
    /// </summary>
    internal static class TileRoomClassifier
    {
        /// <summary>
        /// Substring to look for in a lowercased name, the kind it implies, and whether the match
        /// must start a word.
        /// </summary>
        private readonly struct TokenRule
        {
            internal TokenRule(string token, TileRoomKind kind, bool requireWordStart = false)
            {
                Token = token;
                Kind = kind;
                RequireWordStart = requireWordStart;
            }

            internal string Token { get; }
            internal TileRoomKind Kind { get; }
            internal bool RequireWordStart { get; }
        }

        /// <summary>
        /// Checked in order, and the first match wins, so Entrance, Junction, Stair, Catwalk,
        /// Connector and Hallway tokens beat room words: "StartRoom" is an Entrance, "hallway" wins
        /// before the generic "hall", and "laboratory" is tried before the short "lab".
        /// </summary>
        private static readonly TokenRule[] IdentityRules =
        {
            new TokenRule("startroom", TileRoomKind.Entrance),
            new TokenRule("starttile", TileRoomKind.Entrance),
            new TokenRule("entrance", TileRoomKind.Entrance),
            new TokenRule("entryroom", TileRoomKind.Entrance),
            new TokenRule("exittile", TileRoomKind.Entrance),
            new TokenRule("intersect", TileRoomKind.Junction),
            new TokenRule("junction", TileRoomKind.Junction),
            new TokenRule("clover", TileRoomKind.Junction),
            new TokenRule("crossroad", TileRoomKind.Junction),
            new TokenRule("crossing", TileRoomKind.Junction),
            new TokenRule("stair", TileRoomKind.Stair),
            new TokenRule("ramp", TileRoomKind.Stair),
            new TokenRule("elevator", TileRoomKind.Stair),
            new TokenRule("ladder", TileRoomKind.Stair),
            new TokenRule("catwalk", TileRoomKind.Catwalk),
            new TokenRule("gantry", TileRoomKind.Catwalk),
            new TokenRule("bridge", TileRoomKind.Catwalk),
            new TokenRule("connector", TileRoomKind.Connector),
            new TokenRule("transition", TileRoomKind.Connector),
            new TokenRule("diagonal", TileRoomKind.Connector),
            new TokenRule("corner", TileRoomKind.Connector),
            new TokenRule("hallway", TileRoomKind.Hallway),
            new TokenRule("corridor", TileRoomKind.Hallway),
            new TokenRule("passage", TileRoomKind.Hallway),
            new TokenRule("tunnel", TileRoomKind.Hallway),
            new TokenRule("walkway", TileRoomKind.Hallway),
            new TokenRule("room", TileRoomKind.Room),
            new TokenRule("storage", TileRoomKind.Room),
            new TokenRule("server", TileRoomKind.Room),
            new TokenRule("office", TileRoomKind.Room),
            new TokenRule("library", TileRoomKind.Room),
            new TokenRule("kitchen", TileRoomKind.Room),
            new TokenRule("bath", TileRoomKind.Room),
            new TokenRule("bedroom", TileRoomKind.Room),
            new TokenRule("cellar", TileRoomKind.Room),
            new TokenRule("vault", TileRoomKind.Room),
            new TokenRule("closet", TileRoomKind.Room),
            new TokenRule("study", TileRoomKind.Room),
            new TokenRule("dining", TileRoomKind.Room),
            new TokenRule("lounge", TileRoomKind.Room),
            new TokenRule("chamber", TileRoomKind.Room),
            new TokenRule("quarters", TileRoomKind.Room),
            new TokenRule("barracks", TileRoomKind.Room),
            new TokenRule("cafeteria", TileRoomKind.Room),
            new TokenRule("infirmary", TileRoomKind.Room),
            new TokenRule("garage", TileRoomKind.Room),
            new TokenRule("workshop", TileRoomKind.Room),
            new TokenRule("armory", TileRoomKind.Room),
            new TokenRule("armoury", TileRoomKind.Room),
            new TokenRule("pantry", TileRoomKind.Room),
            new TokenRule("lobby", TileRoomKind.Room),
            new TokenRule("atrium", TileRoomKind.Room),
            new TokenRule("warehouse", TileRoomKind.Room),
            new TokenRule("reactor", TileRoomKind.Room),
            new TokenRule("generator", TileRoomKind.Room),
            new TokenRule("boiler", TileRoomKind.Room),
            new TokenRule("theater", TileRoomKind.Room),
            new TokenRule("theatre", TileRoomKind.Room),
            new TokenRule("chapel", TileRoomKind.Room),
            new TokenRule("gallery", TileRoomKind.Room),
            new TokenRule("laboratory", TileRoomKind.Room),
            new TokenRule("foyer", TileRoomKind.Room),
            new TokenRule("parlor", TileRoomKind.Room),
            new TokenRule("parlour", TileRoomKind.Room),
            new TokenRule("attic", TileRoomKind.Room),
            new TokenRule("basement", TileRoomKind.Room),
            new TokenRule("cistern", TileRoomKind.Room),
            new TokenRule("turbine", TileRoomKind.Room),
            new TokenRule("substation", TileRoomKind.Room),
            new TokenRule("morgue", TileRoomKind.Room),
            new TokenRule("clinic", TileRoomKind.Room),
            new TokenRule("bunker", TileRoomKind.Room),
            new TokenRule("crypt", TileRoomKind.Room),
            new TokenRule("archive", TileRoomKind.Room),
            new TokenRule("classroom", TileRoomKind.Room),
            new TokenRule("auditorium", TileRoomKind.Room),
            new TokenRule("sanctuary", TileRoomKind.Room),
            new TokenRule("shrine", TileRoomKind.Room),
            new TokenRule("greenhouse", TileRoomKind.Room),
            new TokenRule("conservatory", TileRoomKind.Room),
            new TokenRule("laundry", TileRoomKind.Room),
            new TokenRule("nursery", TileRoomKind.Room),
            new TokenRule("pool", TileRoomKind.Room, requireWordStart: true),
            new TokenRule("pump", TileRoomKind.Room, requireWordStart: true),
            new TokenRule("ward", TileRoomKind.Room, requireWordStart: true),
            new TokenRule("silo", TileRoomKind.Room, requireWordStart: true),
            new TokenRule("dock", TileRoomKind.Room, requireWordStart: true),
            new TokenRule("lab", TileRoomKind.Room, requireWordStart: true),
            new TokenRule("hall", TileRoomKind.Room)
        };

        /// <summary>
        /// Tries the tile name, then the tile-set name, then the archetype name; only when none
        /// matches does it fall back to shape, so a shape verdict means no name matched.
        /// </summary>
        internal static TileRoomVerdict Classify(
            string tileName,
            string tileSetName,
            string archetypeName,
            Bounds bounds,
            float area,
            int usedDoorwayCount,
            bool strictShape)
        {
            if (TryClassifyByIdentity(tileName, TileRoomVerdictSource.Name, out TileRoomVerdict verdict))
            {
                return verdict;
            }

            if (TryClassifyByIdentity(tileSetName, TileRoomVerdictSource.TileSet, out verdict))
            {
                return verdict;
            }

            if (TryClassifyByIdentity(archetypeName, TileRoomVerdictSource.Archetype, out verdict))
            {
                return verdict;
            }

            return ClassifyByShape(bounds, area, usedDoorwayCount, strictShape);
        }

        /// <summary>
        /// Null or empty identities never match; otherwise it returns the first rule whose token
        /// appears, tagged with the given source.
        /// </summary>
        internal static bool TryClassifyByIdentity(
            string identity,
            TileRoomVerdictSource source,
            out TileRoomVerdict verdict)
        {
            verdict = default;
            if (string.IsNullOrEmpty(identity))
            {
                return false;
            }

            string lowered = identity.ToLowerInvariant();
            for (int ruleIndex = 0; ruleIndex < IdentityRules.Length; ruleIndex++)
            {
                TokenRule rule = IdentityRules[ruleIndex];
                // The original casing is passed along so word-start rules can detect camel-case
                // boundaries that lowercasing removes.
                if (!MatchesToken(identity, lowered, rule.Token, rule.RequireWordStart))
                {
                    continue;
                }

                verdict = new TileRoomVerdict(rule.Kind, source, rule.Token);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Without the word-start flag any occurrence matches. With it, a hit counts only at the
        /// start of the string, after a non-letter, or at a lower-to-upper case change:
        /// "SwimmingPool" matches "pool", but "Spool" does not.
        /// </summary>
        private static bool MatchesToken(
            string original,
            string lowered,
            string token,
            bool requireWordStart)
        {
            int searchIndex = 0;
            // Continues past rejected hits, so "spool_pool" still matches on the second
            // occurrence.
            while (searchIndex <= lowered.Length - token.Length)
            {
                int hit = lowered.IndexOf(token, searchIndex, StringComparison.Ordinal);
                if (hit < 0)
                {
                    return false;
                }

                if (!requireWordStart)
                {
                    return true;
                }

                if (hit == 0 ||
                    !char.IsLetter(original[hit - 1]) ||
                    (char.IsUpper(original[hit]) && char.IsLower(original[hit - 1])))
                {
                    return true;
                }

                // Moving one character past the hit lets overlapping later occurrences be found.
                searchIndex = hit + 1;
            }

            return false;
        }

        /// <summary>
        /// Two calls to LooksHallwayLike decide the kind: the form without a doorway count gives
        /// Hallway, the form with a doorway count gives Junction, and anything else is a Room.
        /// </summary>
        internal static TileRoomVerdict ClassifyByShape(
            Bounds bounds,
            float area,
            int usedDoorwayCount,
            bool strict)
        {
            if (TelviVia.Facility.Cameras.Placement.TileShapeClassifier.LooksHallwayLike(bounds, area, strict))
            {
                // The token records whether strict or relaxed shape rules were used.
                return new TileRoomVerdict(
                    TileRoomKind.Hallway,
                    TileRoomVerdictSource.Shape,
                    strict ? "aabb-strict" : "aabb-relaxed");
            }

            if (TelviVia.Facility.Cameras.Placement.TileShapeClassifier.LooksHallwayLike(bounds, area, strict, usedDoorwayCount))
            {
                return new TileRoomVerdict(
                    TileRoomKind.Junction,
                    TileRoomVerdictSource.Shape,
                    "doorway-junction");
            }

            return new TileRoomVerdict(
                TileRoomKind.Room,
                TileRoomVerdictSource.Shape,
                "aabb-room");
        }

        /// <summary>
        /// True if any verdict is a Room; null or empty lists give false.
        /// </summary>
        internal static bool AnyRoom(IReadOnlyList<TileRoomVerdict> verdicts)
        {
            if (verdicts == null)
            {
                return false;
            }

            for (int index = 0; index < verdicts.Count; index++)
            {
                if (verdicts[index].IsRoom)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

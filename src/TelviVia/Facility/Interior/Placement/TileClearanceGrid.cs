/*
 * Builds a grid of half-metre cells laid along a tile's horizontal axes and gives each cell a
 * state saying whether it is clear or why it is rejected. Build fills a caller-supplied
 * TileClearanceGrid in two passes. The first raycasts down to find each cell's floor and votes on
 * a dominant floor height. The second probes ceiling height, clutter and nav mesh for cells on
 * that plane. TileHorizontalBasisMath supplies the flattened forward, right and yaw that orient
 * the grid, and GridPoint, CellCenter and IsClear read the finished grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Tuning for Build. Distances are in metres and the budget is in milliseconds per frame; a
    /// cell needs at least MinCeilingMeters of headroom, where a probe that hits nothing counts as
    /// CeilingProbeMeters.
    /// </summary>
    internal sealed class TileClearanceGridSettings
    {
        internal float MinCeilingMeters = 3.5f;
        internal float CeilingProbeMeters = 9f;
        internal float ClutterProbeHeightMeters = 2f;
        internal float FloorPlaneToleranceMeters = 0.25f;
        internal float NavSampleRadiusMeters = 0.5f;
        internal double FrameBudgetMilliseconds = 3d;
    }

    internal sealed class TileClearanceGrid
    {
        /// <summary>
        /// Shared scratch buffer for HasClutter, so one clutter probe sees at most 16 overlapping
        /// colliders.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[16];

        internal const float CellSizeMeters = 0.5f;
        /// <summary>
        /// Caps the grid at 64 cells, or 32 m, per axis; a larger tile is covered only around its
        /// centre.
        /// </summary>
        internal const int MaxCellsPerAxis = 64;

        internal Tile Tile;
        internal int CellsX;
        internal int CellsZ;
        /// <summary>
        /// World position of the grid corner at cell (0, 0), at the floor height resolved for the
        /// tile's bounds centre.
        /// </summary>
        internal Vector3 Pivot;
        internal Vector3 Right;
        internal Vector3 Forward;
        internal Quaternion TileRotation;
        internal float Yaw;
        internal float DominantFloorY;
        internal bool HasFloorPlane;
        /// <summary>
        /// Row-major arrays of CellCount entries, indexed (j * CellsX) + i, with i along Right and
        /// j along Forward.
        /// </summary>
        internal TileClearanceCellState[] States;
        internal Vector3[] FloorPoints;
        internal float[] Ceilings;

        internal int CellCount => this.CellsX * this.CellsZ;

        /// <summary>
        /// Accepts fractional indices, so (0, 0) is the grid corner and (CellsX, CellsZ) is the far
        /// corner.
        /// </summary>
        internal Vector3 GridPoint(float i, float j)
        {
            return this.Pivot + (this.Right * (i * CellSizeMeters)) + (this.Forward * (j * CellSizeMeters));
        }

        internal Vector3 CellCenter(int i, int j)
        {
            return this.GridPoint(i + 0.5f, j + 0.5f);
        }

        internal bool IsClear(int i, int j)
        {
            // Any index outside the grid reads as not clear, so neighbour checks at the edges need
            // no bounds tests of their own.
            if (i < 0 || j < 0 || i >= this.CellsX || j >= this.CellsZ)
            {
                return false;
            }

            return this.States[(j * this.CellsX) + i] == TileClearanceCellState.Clear;
        }

        /// <summary>
        /// Flattens the tile rotation into a level basis. If the tile's forward is close to
        /// vertical, the horizontal part of its up or right axis is used instead, and world forward
        /// is the last fallback. For a tile turned 90° about Y, forward is (1, 0, 0), right is
        /// Cross(up, forward) = (0, 0, -1) and yaw is 90.
        /// </summary>
        internal static Quaternion ResolveHorizontalBasis(Quaternion tileRotation, out Vector3 right, out Vector3 forward, out float yaw)
        {
            Vector3 rotatedForward = tileRotation * Vector3.forward;
            Vector3 rotatedUp = tileRotation * Vector3.up;
            Vector3 rotatedRight = tileRotation * Vector3.right;

            TileHorizontalBasisMath.TryResolveHorizontalForward(
                rotatedForward.x, rotatedForward.y, rotatedForward.z,
                rotatedUp.x, rotatedUp.y, rotatedUp.z,
                rotatedRight.x, rotatedRight.y, rotatedRight.z,
                out float horizontalForwardX, out float horizontalForwardZ);

            forward = new Vector3(horizontalForwardX, 0f, horizontalForwardZ);
            right = Vector3.Cross(Vector3.up, forward);
            yaw = TileHorizontalBasisMath.YawDegrees(horizontalForwardX, horizontalForwardZ);
            return Quaternion.LookRotation(forward, Vector3.up);
        }

        /// <summary>
        /// Runs as an iterator, so it must be enumerated to completion and writes into result
        /// rather than returning it. When budgeted, it yields a frame after any row that pushes the
        /// stopwatch past the budget. The check falls only between rows, so a single row of up to
        /// 64 cells can overrun the budget.
        /// </summary>
        internal static IEnumerator Build(Tile tile, TileClearanceGridSettings settings, bool budgeted, Stopwatch frame, TileClearanceGrid result)
        {
            Bounds bounds = tile.Bounds;
            Quaternion tileRotation = ResolveHorizontalBasis(
                tile.transform.rotation, out Vector3 right, out Vector3 forward, out float yaw);
            result.Tile = tile;
            result.TileRotation = tileRotation;
            result.Right = right;
            result.Forward = forward;
            result.Yaw = yaw;

            Vector3 size = bounds.size;
            // Projects the axis-aligned bounds onto the rotated axes. A 10 × 4 × 7 m box at yaw 0
            // gives 20 × 14 cells; at 45° the right extent is 0.5 × (0.707 × 10 + 0.707 × 7) ≈
            // 6.01, which gives 24 cells.
            float extentRight = 0.5f * ((Mathf.Abs(right.x) * size.x) + (Mathf.Abs(right.y) * size.y) + (Mathf.Abs(right.z) * size.z));
            float extentForward = 0.5f * ((Mathf.Abs(forward.x) * size.x) + (Mathf.Abs(forward.y) * size.y) + (Mathf.Abs(forward.z) * size.z));
            int cellsX = Mathf.Clamp(Mathf.FloorToInt((extentRight * 2f) / CellSizeMeters), 0, MaxCellsPerAxis);
            int cellsZ = Mathf.Clamp(Mathf.FloorToInt((extentForward * 2f) / CellSizeMeters), 0, MaxCellsPerAxis);
            result.CellsX = cellsX;
            result.CellsZ = cellsZ;
            // A tile narrower than one cell on either axis returns here, with States, FloorPoints
            // and Ceilings left as they were on entry.
            if (cellsX <= 0 || cellsZ <= 0)
            {
                yield break;
            }

            Vector3 tileFloor = InteriorAnchorService.ResolveFloorPosition(bounds.center);
            // Centres the grid horizontally on the bounds centre by stepping back half the grid
            // size along each axis.
            Vector3 pivot = new Vector3(bounds.center.x, tileFloor.y, bounds.center.z)
                - (right * (cellsX * 0.5f * CellSizeMeters))
                - (forward * (cellsZ * 0.5f * CellSizeMeters));
            result.Pivot = pivot;

            int count = cellsX * cellsZ;
            TileClearanceCellState[] states = new TileClearanceCellState[count];
            Vector3[] floorPoints = new Vector3[count];
            // Kept only for this build, so HasClutter can ignore the collider a cell's floor ray
            // hit.
            Collider[] floorColliders = new Collider[count];
            float[] ceilings = new float[count];
            result.States = states;
            result.FloorPoints = floorPoints;
            result.Ceilings = ceilings;

            StartOfRound roundManager = StartOfRound.Instance;
            // Without a StartOfRound instance, every query uses all layers.
            int mask = roundManager != null ? roundManager.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Dictionary<int, int> planeVotes = new Dictionary<int, int>();

            for (int j = 0; j < cellsZ; j++)
            {
                for (int i = 0; i < cellsX; i++)
                {
                    int index = (j * cellsX) + i;
                    Vector3 center = pivot + (right * ((i + 0.5f) * CellSizeMeters)) + (forward * ((j + 0.5f) * CellSizeMeters));
                    floorPoints[index] = center;

                    // On a rotated grid the corner cells can fall outside the axis-aligned bounds,
                    // so only their horizontal position is tested.
                    if (center.x < bounds.min.x || center.x > bounds.max.x || center.z < bounds.min.z || center.z > bounds.max.z)
                    {
                        states[index] = TileClearanceCellState.OutsideTile;
                        continue;
                    }

                    InteriorAnchorService.RecordPhysicsQuery(1);
                    // Starts 5 m above the grid plane and reaches 12 m, so it finds floors from 5
                    // m above to 7 m below the pivot height.
                    if (!Physics.Raycast(center + (Vector3.up * 5f), Vector3.down, out RaycastHit floorHit, 12f, mask, QueryTriggerInteraction.Ignore))
                    {
                        states[index] = TileClearanceCellState.NoFloor;
                        continue;
                    }

                    floorPoints[index] = floorHit.point;
                    floorColliders[index] = floorHit.collider;
                    // Buckets the floor heights by the plane tolerance: a hit at y = 1.1 gives 1.1
                    // / 0.25 = 4.4, bucket 4, which stands for y = 1.0.
                    int plane = Mathf.RoundToInt(floorHit.point.y / settings.FloorPlaneToleranceMeters);
                    planeVotes.TryGetValue(plane, out int vote);
                    planeVotes[plane] = vote + 1;
                }

                if (budgeted && frame.Elapsed.TotalMilliseconds >= settings.FrameBudgetMilliseconds)
                {
                    frame.Restart();
                    yield return null;
                }
            }

            // Reached when every cell is OutsideTile or NoFloor; HasFloorPlane then keeps its
            // value from entry.
            if (planeVotes.Count == 0)
            {
                yield break;
            }

            int dominant = 0;
            int best = -1;
            // On equal counts the bucket met first during enumeration is kept.
            foreach (KeyValuePair<int, int> entry in planeVotes)
            {
                if (entry.Value > best)
                {
                    best = entry.Value;
                    dominant = entry.Key;
                }
            }

            float dominantFloorY = dominant * settings.FloorPlaneToleranceMeters;
            result.DominantFloorY = dominantFloorY;
            result.HasFloorPlane = true;

            for (int j = 0; j < cellsZ; j++)
            {
                for (int i = 0; i < cellsX; i++)
                {
                    int index = (j * cellsX) + i;
                    // Only cells the first pass left as Clear are probed further; each later check
                    // can move a cell to one rejection state and skips the rest.
                    if (states[index] != TileClearanceCellState.Clear)
                    {
                        continue;
                    }

                    Vector3 floor = floorPoints[index];
                    if (Mathf.Abs(floor.y - dominantFloorY) > settings.FloorPlaneToleranceMeters)
                    {
                        states[index] = TileClearanceCellState.FloorPlane;
                        continue;
                    }

                    InteriorAnchorService.RecordPhysicsQuery(1);
                    float ceiling = settings.CeilingProbeMeters;
                    // Starts 0.1 m above the floor, and the 0.1 m is added back so the ceiling
                    // value is measured from the floor point itself.
                    if (Physics.Raycast(floor + (Vector3.up * 0.1f), Vector3.up, out RaycastHit ceilingHit, settings.CeilingProbeMeters, mask, QueryTriggerInteraction.Ignore))
                    {
                        ceiling = ceilingHit.distance + 0.1f;
                    }

                    if (ceiling < settings.MinCeilingMeters)
                    {
                        states[index] = TileClearanceCellState.Ceiling;
                        continue;
                    }

                    // Ceilings holds a value only for cells that pass the ceiling test; rejected
                    // cells keep 0.
                    ceilings[index] = ceiling;
                    if (HasClutter(floor, tileRotation, floorColliders[index], mask, settings.ClutterProbeHeightMeters))
                    {
                        states[index] = TileClearanceCellState.Clutter;
                        continue;
                    }

                    if (!NavMesh.SamplePosition(floor + (Vector3.up * 0.1f), out NavMeshHit navHit, settings.NavSampleRadiusMeters, NavMesh.AllAreas))
                    {
                        states[index] = TileClearanceCellState.NavMesh;
                        continue;
                    }

                    // Keeps the cell's horizontal position but takes the nav mesh height, so clear
                    // cells report a walkable Y.
                    floorPoints[index] = new Vector3(floor.x, navHit.position.y, floor.z);
                }

                if (budgeted && frame.Elapsed.TotalMilliseconds >= settings.FrameBudgetMilliseconds)
                {
                    frame.Restart();
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Tests a 0.45 × probe height × 0.45 m box, narrower than a cell, lifted 5 cm off the
        /// floor and aligned with the grid. Any collider other than the cell's own floor counts as
        /// clutter.
        /// </summary>
        private static bool HasClutter(Vector3 floor, Quaternion tileRotation, Collider floorCollider, int mask, float probeHeightMeters)
        {
            Vector3 center = floor + (Vector3.up * ((probeHeightMeters * 0.5f) + 0.05f));
            Vector3 halfExtents = new Vector3(0.225f, probeHeightMeters * 0.5f, 0.225f);

            InteriorAnchorService.RecordPhysicsQuery(1);
            int hits = Physics.OverlapBoxNonAlloc(center, halfExtents, OverlapBuffer, tileRotation, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider candidate = OverlapBuffer[i];
                if (candidate != null && !ReferenceEquals(candidate, floorCollider))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Pure yaw / basis policy for candidate interior tile grids: pick a horizontal forward from the tile rotation,
    /// falling back to the next axis when a vector's horizontal part is too short.
    /// </summary>
    internal static class TileHorizontalBasisMath
    {
        /// <summary>
        /// A flattened axis shorter than this is treated as too close to vertical to give a stable
        /// heading.
        /// </summary>
        internal const float MinimumHorizontalMagnitude = 0.25f;

        internal static bool TryResolveHorizontalForward(
            float forwardX, float forwardY, float forwardZ,
            float upX, float upY, float upZ,
            float rightX, float rightY, float rightZ,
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

            // (-rightZ, rightX) turns the right axis a quarter turn about Y, giving the forward
            // that the right axis implies.
            if (TryNormalizeHorizontal(-rightZ, rightX, out horizontalForwardX, out horizontalForwardZ))
            {
                return true;
            }

            horizontalForwardX = 0f;
            horizontalForwardZ = 1f;
            return false;
        }

        internal static float YawDegrees(float horizontalForwardX, float horizontalForwardZ)
        {
            // Atan2(x, z) measures clockwise from +Z: forward (1, 0) gives 90 and (0, -1) gives
            // 180.
            float yaw = (float)(Math.Atan2(horizontalForwardX, horizontalForwardZ) * (180.0 / Math.PI));
            if (yaw < 0f)
            {
                yaw += 360f;
            }

            // A tiny negative angle plus 360 can round to exactly 360f in float, so this keeps the
            // result in [0, 360).
            if (yaw >= 360f)
            {
                yaw -= 360f;
            }

            return yaw;
        }

        private static bool TryNormalizeHorizontal(float x, float z, out float outX, out float outZ)
        {
            float length = (float)Math.Sqrt((x * x) + (z * z));
            if (length < MinimumHorizontalMagnitude)
            {
                outX = 0f;
                outZ = 0f;
                return false;
            }

            outX = x / length;
            outZ = z / length;
            return true;
        }
    }
}

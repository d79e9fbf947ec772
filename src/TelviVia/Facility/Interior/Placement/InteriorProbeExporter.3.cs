/*
 * Writes info-level log lines about generated interiors. It logs a one-time inventory of every
 * loaded DungeonFlow. For each distinct dungeon layout it logs a profile line and, only when
 * detailed reject logging is on, one line per tile with geometry, entrance data and a per-role
 * verdict. Two static fields carry state across calls: a session flag that stops the inventory
 * from repeating, and a hash of the last reported layout that ResetRunState clears so the next
 * dungeon is reported again. Entrance positions, depth and path distance come from
 * InteriorAnchorService.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Info-only diagnostics for the interior placement pipeline.
    ///
    ///   FLOW_INVENTORY    every DungeonFlow asset Resources can see, logged once per session.
    ///   DUNGEON_PROFILE   which flow/interior profile the generated dungeon is using, logged once
    ///                     per generated dungeon.
    ///   TILE              one per tile (only with detailed reject logging): the geometry, doorway
    ///                     count, depth, entrance distance and the per-role verdict.
    /// </summary>
    public static class InteriorProbeExporter
    {
        /// <summary>
        /// Set on the first LogLoadedFlowInventory call and never cleared in this class, so the
        /// inventory logs at most once per process.
        /// </summary>
        private static bool _flowInventoryLogged;
        /// <summary>
        /// Hash of the tile-name sequence last reported by ExportCurrentDungeonProbe, zero after
        /// ResetRunState.
        /// </summary>
        private static int _lastDungeonHash;

        // -----------------------------------------------------------------
        // Per-run reset
        // -----------------------------------------------------------------

        public static void ResetRunState()
        {
            _lastDungeonHash = 0; // re-export the probe when the new dungeon generates
        }

        // -----------------------------------------------------------------
        // FLOW_INVENTORY - once per session
        // -----------------------------------------------------------------

        public static void LogLoadedFlowInventory()
        {
            if (_flowInventoryLogged)
            {
                return;
            }
            // The flag is set before the scan, so an exception during the scan still prevents a
            // second attempt.
            _flowInventoryLogged = true;

            DungeonFlow[] flows = Resources.FindObjectsOfTypeAll<DungeonFlow>();

            // Sorting by name keeps the log order stable between runs; a null entry compares as an
            // empty name and so sorts ahead of named flows.
            Array.Sort(flows, delegate(DungeonFlow a, DungeonFlow b)
            {
                string an = a != null ? a.name : string.Empty;
                string bn = b != null ? b.name : string.Empty;
                return string.Compare(an, bn, StringComparison.Ordinal);
            });

            CoreDiagnostics.Log?.LogInfo(
                "[ZENRIRIX.InteriorPlacement] FLOW_INVENTORY loadedFlows=" + flows.Length);
            // idx is the sorted position, so skipped null slots leave gaps in the logged indices.
            for (int i = 0; i < flows.Length; i++)
            {
                DungeonFlow flow = flows[i];
                if (flow == null)
                {
                    continue;
                }

                CoreDiagnostics.Log?.LogInfo(
                    "[ZENRIRIX.InteriorPlacement] FLOW idx=" + i
                    + " name='" + flow.name + "'"
                    + " nodes=" + SafeCount(flow));
            }
        }

        private static int SafeCount(DungeonFlow flow)
        {
            // Any exception while reading Nodes is swallowed and reported as zero nodes, so one
            // bad asset does not stop the rest of the inventory.
            try
            {
                return flow.Nodes != null ? flow.Nodes.Count : 0;
            }
            catch
            {
                return 0;
            }
        }

        // -----------------------------------------------------------------
        // DUNGEON_PROFILE + TILE - once per generated dungeon
        // -----------------------------------------------------------------

        public static void ExportCurrentDungeonProbe(InteriorPlacementProfile profile)
        {
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null)
            {
                return; // no generated dungeon yet
            }

            // Order-sensitive 17/31 hash over tile names, where int overflow wraps silently and a
            // null tile adds 0. Two generations with the same tile names in the same order hash
            // alike, so the second is not reported.
            int hash = 17;
            for (int i = 0; i < dungeon.AllTiles.Count; i++)
            {
                hash = (hash * 31) + (dungeon.AllTiles[i] != null
                    ? dungeon.AllTiles[i].name.GetHashCode()
                    : 0);
            }

            if (_lastDungeonHash == hash)
            {
                return; // already reported this exact dungeon layout
            }
            _lastDungeonHash = hash;

            // The profile line is written for every new layout, whether or not detailed logging is
            // on; only the per-tile lines below depend on that switch.
            CoreDiagnostics.Log?.LogInfo(
                "[ZENRIRIX.InteriorPlacement] DUNGEON_PROFILE"
                + " key='" + profile.ProfileKey + "'"
                + " flow='" + profile.FlowName + "'"
                + " interior='" + profile.InteriorName + "'"
                + " authoredRules=" + profile.HasAuthoredRules
                + " tileCount=" + dungeon.AllTiles.Count);

            if (!CoreDiagnostics.DetailedPlacementRejectLogging)
            {
                return;
            }

            // Entrance positions are fetched once and shared by every tile's entrance check and
            // path estimate in the loop.
            List<Vector3> entrances = InteriorAnchorService.GetInteriorEntrancePositions();

            for (int i = 0; i < dungeon.AllTiles.Count; i++)
            {
                Tile tile = dungeon.AllTiles[i];
                if (tile == null)
                {
                    continue;
                }

                Bounds b = tile.Bounds;
                // Footprint is the horizontal x by z extent, with negative sizes clamped to zero;
                // bounds 6 wide and 8 deep give area 48.
                float area = Mathf.Max(0f, b.size.x) * Mathf.Max(0f, b.size.z);
                int usedDoorways = tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0;

                bool entrance = PlacementValidator.IsEntranceTile(tile, entrances);
                float depth = InteriorAnchorService.GetTileDepth(tile);
                float nearestEntrancePath =
                    InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances);

                string roleVerdicts = BuildRoleVerdict(tile, entrances, entrance, area, nearestEntrancePath);

                CoreDiagnostics.Log?.LogInfo(
                    "[ZENRIRIX.InteriorPlacement] TILE"
                    + " idx=" + i
                    + " name='" + tile.name + "'"
                    + " room=" + TileRoomClassifierRuntime.Describe(tile)
                    + " center=(" + b.center.x.ToString("0.00") + "," + b.center.y.ToString("0.00") + "," + b.center.z.ToString("0.00") + ")"
                    + " size=(" + b.size.x.ToString("0.00") + "," + b.size.y.ToString("0.00") + "," + b.size.z.ToString("0.00") + ")"
                    + " area=" + area.ToString("0.0")
                    + " doorways=" + usedDoorways
                    + " depth=" + depth.ToString("0.00")
                    + " entrance=" + entrance
                    + " nearestEntrancePath=" + nearestEntrancePath.ToString("0.0")
                    + " verdicts=" + roleVerdicts);
            }
        }

        /// <summary>
        /// A role is "usable" on a tile when the tile clears that role's entrance, room, size and
        /// entrance-distance gates; otherwise the role reads "fallback/reject" for the tile.
        /// </summary>
        private static string BuildRoleVerdict(
            Tile tile,
            IReadOnlyList<Vector3> entrances,
            bool entrance,
            float area,
            float path)
        {
            // A tile the classifier does not report as a room counts as door-facing, and that
            // fails every role below.
            bool isDoorFacing = !TileRoomClassifierRuntime.IsRoom(tile, true);
            // The 24-unit path threshold gates only Mainframe and Alarm; Vault and Camera ignore
            // distance.
            bool farFromEntrance = path >= 24f;

            // Thresholds are local constants. For a room tile with area 40, path 30 and no
            // entrance, Mainframe reads fallback/reject (40 < 45) while Alarm, Vault and Camera
            // read usable.
            return
                "Mainframe=" + Verdict(!entrance
                    && !isDoorFacing
                    && area >= 45f
                    && farFromEntrance)
                + ",Alarm=" + Verdict(!isDoorFacing
                    && area >= 28f
                    && farFromEntrance)
                + ",Vault=" + Verdict(!entrance
                    && !isDoorFacing
                    && area >= 32f)
                + ",Camera=" + Verdict(!isDoorFacing
                    && area >= 18f);
        }

        private static string Verdict(bool ok)
        {
            return ok ? "usable" : "fallback/reject";
        }

        internal static string FormatReasons(IReadOnlyList<string> reasons)
        {
            // A null or empty list gives "none"; otherwise the entries are joined with '|', so
            // ["a","b"] gives "a|b".
            if (reasons == null || reasons.Count == 0)
            {
                return "none";
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < reasons.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append('|');
                }
                sb.Append(reasons[i]);
            }
            return sb.ToString();
        }
    }
}

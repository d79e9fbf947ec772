/*
 * Writes placement diagnostics to the shared log. It logs a one-time inventory of every loaded
 * DungeonFlow, sorted by name. For the current dungeon it logs a profile line and, when detailed
 * reject logging is on, one line per tile with footprint, doorways, depth, entrance path distance
 * and per-role verdicts. ExportCurrentDungeonProbe fingerprints the layout from its tile names and
 * stays silent while that fingerprint is unchanged; ResetRunState clears it so the next export
 * logs again. ResetRunState leaves the inventory flag alone, so the inventory logs once for the
 * life of the static state.
 */
using System.Collections.Generic;
using System.Text;
using DunGen.Graph;
using UnityEngine;
using DunGenTile = DunGen.Tile;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement;

public static class InteriorProbeExporter
{
    private static bool _flowInventoryLogged;
    private static int _lastDungeonHash;

    public static void ResetRunState()
    {
        _lastDungeonHash = 0;
    }

    public static void LogLoadedFlowInventory()
    {
        if (_flowInventoryLogged) return;
        _flowInventoryLogged = true;

        DungeonFlow[] flows = Resources.FindObjectsOfTypeAll<DungeonFlow>();
        // Sorts ordinally by name, comparing null entries as an empty string so they sort first.
        // The same set of loaded flows therefore yields the same idx order on every run.
        System.Array.Sort(flows, (a, b) => string.Compare(a != null ? a.name : string.Empty, b != null ? b.name : string.Empty, System.StringComparison.Ordinal));
        CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorPlacement] FLOW_INVENTORY loadedFlows={flows.Length}");
        for (int i = 0; i < flows.Length; i++)
        {
            DungeonFlow flow = flows[i];
            // Null entries are skipped but keep their slot, so idx is the position in the sorted
            // array and can have gaps.
            if (flow == null) continue;
            CoreDiagnostics.Log?.LogInfo(
                $"[ZENRIRIX.InteriorPlacement] FLOW idx={i} name='{flow.name}' nodes={SafeCount(flow)}");
        }
    }

    public static void ExportCurrentDungeonProbe(InteriorPlacementProfile profile)
    {
        DunGen.Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        if (dungeon?.AllTiles == null) return;

        // Rolling hash over tile names that depends on order and wraps on overflow: for two tiles
        // it is (17 * 31 + h0) * 31 + h1, and a null tile adds 0. Two layouts with the same tile
        // names in the same order hash alike, so the second is not logged.
        int hash = 17;
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
            hash = unchecked(hash * 31 + (dungeon.AllTiles[i] != null ? dungeon.AllTiles[i].name.GetHashCode() : 0));
        if (_lastDungeonHash == hash) return;
        _lastDungeonHash = hash;

        CoreDiagnostics.Log?.LogInfo(
            $"[ZENRIRIX.InteriorPlacement] DUNGEON_PROFILE key='{profile.ProfileKey}' flow='{profile.FlowName}' " +
            $"interior='{profile.InteriorName}' authoredRules={profile.HasAuthoredRules} tileCount={dungeon.AllTiles.Count}");

        // The profile line above logs once per new layout; the per-tile dump below also needs the
        // detailed reject logging switch.
        if (!CoreDiagnostics.DetailedPlacementRejectLogging) return;

        IReadOnlyList<Vector3> entrances = InteriorAnchorService.GetInteriorEntrancePositions();
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            DunGenTile tile = dungeon.AllTiles[i];
            if (tile == null) continue;

            Bounds bounds = tile.Bounds;
            // Footprint in the horizontal plane with negative sizes clamped to 0; an 8 by 6 tile
            // gives area 48.
            float area = Mathf.Max(0f, bounds.size.x) * Mathf.Max(0f, bounds.size.z);
            int doorways = tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0;
            bool entrance = PlacementValidator.IsEntranceTile(tile, entrances);
            float depth = InteriorAnchorService.GetTileDepth(tile);
            float entranceDist = InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances);

            string verdicts = BuildRoleVerdict(tile, entrances, entrance, area, entranceDist);

            CoreDiagnostics.Log?.LogInfo(
                $"[ZENRIRIX.InteriorPlacement] TILE idx={i} name='{tile.name}' room={TileRoomClassifierRuntime.Describe(tile)} " +
                $"center=({bounds.center.x:0.00},{bounds.center.y:0.00},{bounds.center.z:0.00}) " +
                $"size=({bounds.size.x:0.00},{bounds.size.y:0.00},{bounds.size.z:0.00}) " +
                $"area={area:0.0} doorways={doorways} depth={depth:0.00} entrance={entrance} " +
                $"nearestEntrancePath={entranceDist:0.0} verdicts={verdicts}");
        }
    }

    internal static string FormatReasons(IReadOnlyList<string> reasons)
    {
        // Null and empty lists both print as none; otherwise entries are joined by '|' with no
        // trailing separator, so a and b give a|b.
        if (reasons == null || reasons.Count == 0) return "none";
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < reasons.Count; i++)
        {
            if (i > 0) sb.Append('|');
            sb.Append(reasons[i]);
        }
        return sb.ToString();
    }

    private static int SafeCount(DungeonFlow flow)
    {
        // Any exception from reading Nodes is swallowed and reported as 0, so one bad flow does
        // not stop the inventory loop.
        try { return flow.Nodes != null ? flow.Nodes.Count : 0; }
        catch { return 0; }
    }

    private static string BuildRoleVerdict(
        DunGenTile tile,
        IReadOnlyList<Vector3> entrances,
        bool entrance,
        float area,
        float path)
    {
        bool isHallway = !TileRoomClassifierRuntime.IsRoom(tile, true);
        bool openPath = path >= 24f;
        // Each role has fixed thresholds, and a tile IsRoom rejects fails them all. A non-entrance
        // room of area 40 with path distance 30 gives Mainframe reject (needs 45), Alarm usable
        // (28 and path 24), Vault usable (32) and Camera usable (18).
        return
            "Mainframe=" + Verdict(!entrance && !isHallway && area >= 45f && openPath) +
            ",Alarm=" + Verdict(!isHallway && area >= 28f && openPath) +
            ",Vault=" + Verdict(!entrance && !isHallway && area >= 32f) +
            ",Camera=" + Verdict(!isHallway && area >= 18f);
    }

    private static string Verdict(bool ok) => ok ? "usable" : "fallback/reject";
}

/*
 * Writes diagnostic reports about the generated interior to the plugin log. One report lists every
 * loaded dungeon flow, and only once per process. Another summarises the current dungeon and, when
 * detailed reject logging is on, gives one line per tile with its size, doorways, depth, entrance
 * distance and a rough per-facility verdict. A hash of the tile names stops the same layout from
 * being reported twice in a row. `FormatReasons` joins reason lists for log lines written
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement;

public static class InteriorProbeExporter
{
    /// <summary>
    /// Set on the first inventory call and never cleared here, so `ResetRunState` does not bring
    /// the flow inventory back.
    /// </summary>
    private static bool _flowInventoryLogged;
    /// <summary>
    /// Hash of the last reported layout; 0 means nothing has been reported since the last reset.
    /// </summary>
    private static int _lastDungeonHash;

    /// <summary>
    /// Clearing the hash makes the next export log again, even when the layout is identical.
    /// </summary>
    public static void ResetRunState()
    {
        _lastDungeonHash = 0;
    }

    public static void LogLoadedFlowInventory()
    {
        if (_flowInventoryLogged)
        {
            return;
        }

        _flowInventoryLogged = true;
        DungeonFlow[] flows = Resources.FindObjectsOfTypeAll<DungeonFlow>();
        // Sorting by name with ordinal order, with null entries treated as empty names, keeps the
        // logged idx values stable between runs.
        Array.Sort(flows, (a, b) => string.Compare(a != null ? a.name : string.Empty, b != null ? b.name : string.Empty, StringComparison.Ordinal));
        CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorPlacement] FLOW_INVENTORY loadedFlows={flows.Length}");
        for (int i = 0; i < flows.Length; i++)
        {
            DungeonFlow flow = flows[i];
            if (flow == null)
            {
                continue;
            }

            CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorPlacement] FLOW idx={i} name='{flow.name}' nodes={SafeCount(flow)}");
        }
    }

    public static void ExportCurrentDungeonProbe(InteriorPlacementProfile profile)
    {
        Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        if (dungeon?.AllTiles == null)
        {
            return;
        }

        // Folds the tile names in order, as in 17*31 + h0, then *31 + h1, and so on. Integer
        // overflow wraps. Two layouts with the same tile names in the same order count as the same
        // and are skipped.
        int hash = 17;
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            hash = hash * 31 + (dungeon.AllTiles[i] != null ? dungeon.AllTiles[i].name.GetHashCode() : 0);
        }

        if (_lastDungeonHash == hash)
        {
            return;
        }

        _lastDungeonHash = hash;
        CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorPlacement] DUNGEON_PROFILE key='{profile.ProfileKey}' flow='{profile.FlowName}' interior='{profile.InteriorName}' authoredRules={profile.HasAuthoredRules} tileCount={dungeon.AllTiles.Count}");
        // The summary line is always written once per new layout, but the per-tile lines need the
        // detailed flag.
        if (!CoreDiagnostics.DetailedPlacementRejectLogging)
        {
            return;
        }

        IReadOnlyList<Vector3> entrances = InteriorAnchorService.GetInteriorEntrancePositions();
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            if (tile == null)
            {
                continue;
            }

            Bounds bounds = tile.Bounds;
            // Footprint uses only the horizontal bounds, with negative sizes clamped to 0. For
            // example, bounds of 8 x 6 give an area of 48.0.
            float area = Mathf.Max(0f, bounds.size.x) * Mathf.Max(0f, bounds.size.z);
            int doorways = tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0;
            bool entrance = PlacementValidator.IsEntranceTile(tile, entrances);
            float depth = InteriorAnchorService.GetTileDepth(tile);
            float path = InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances);
            string verdict = BuildRoleVerdict(tile, entrances, entrance, area, path);
            CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorPlacement] TILE idx={i} name='{tile.name}' room={TileRoomClassifierRuntime.Describe(tile)} center=({bounds.center.x:0.00},{bounds.center.y:0.00},{bounds.center.z:0.00}) size=({bounds.size.x:0.00},{bounds.size.y:0.00},{bounds.size.z:0.00}) area={area:0.0} doorways={doorways} depth={depth:0.00} entrance={entrance} nearestEntrancePath={path:0.0} verdicts={verdict}");
        }
    }

    /// <summary>
    /// Returns "none" for null or empty input; otherwise joins the entries with '|', so ["a","b"]
    /// becomes "a|b".
    /// </summary>
    internal static string FormatReasons(IReadOnlyList<string> reasons)
    {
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

    private static int SafeCount(DungeonFlow flow)
    {
        // Any exception while reading the nodes gives 0, so one broken flow cannot stop the
        // inventory.
        try
        {
            return flow.Nodes != null ? flow.Nodes.Count : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The thresholds are area at least 45 for the mainframe, 28 for the alarm, 32 for the vault
    /// and 18 for the camera. Mainframe and alarm also need an entrance path of at least 24, and
    /// mainframe and vault also need a tile that is not an entrance tile. For example, a 48-area
    /// non-entrance tile with a path of 20 fails the mainframe and alarm checks on the path alone.
    /// </summary>
    private static string BuildRoleVerdict(Tile tile, IReadOnlyList<Vector3> entrances, bool entrance, float area, float path)
    {
        bool room = !TileRoomClassifierRuntime.IsRoom(tile, true);
        bool pathOkay = path >= 24f;
        string mainframe = Verdict(!entrance && !room && area >= 45f && pathOkay);
        string alarm = Verdict(!room && area >= 28f && pathOkay);
        string vault = Verdict(!entrance && !room && area >= 32f);
        string camera = Verdict(!room && area >= 18f);
        return $"Mainframe={mainframe},Alarm={alarm},Vault={vault},Camera={camera}";
    }

    private static string Verdict(bool ok)
    {
        return ok ? "usable" : "fallback/reject";
    }
}

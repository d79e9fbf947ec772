/*
 * Builds an identity for the interior a round generated. Detect takes a flow name (the round
 * generator's flow first, then the dungeon's own), an interior name (the dungeon object's name,
 * else the flow name), and a tile fingerprint summarising tile count, used doorways, rounded floor
 * area and tile names. The three parts are joined with '|' into ProfileKey, so two rounds share a
 * key only when all three agree. HasAuthoredRules is set when either name contains factory,
 * mansion or manor, ignoring case.
 */
namespace TelviVia.Facility.Interior.Placement;

using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public sealed class InteriorPlacementProfile
{
    public string FlowName { get; }
    public string InteriorName { get; }
    public string TileFingerprint { get; }
    public string ProfileKey { get; }
    public bool HasAuthoredRules { get; }

    /// <summary>
    /// Placeholders are applied before ProfileKey is built, so the key never has an empty segment;
    /// with nothing known it reads "unknown-flow|unknown-interior|empty".
    /// </summary>
    private InteriorPlacementProfile(string flowName, string interiorName, string tileFingerprint, bool hasAuthoredRules)
    {
        FlowName = string.IsNullOrEmpty(flowName) ? "unknown-flow" : flowName;
        InteriorName = string.IsNullOrEmpty(interiorName) ? "unknown-interior" : interiorName;
        TileFingerprint = string.IsNullOrEmpty(tileFingerprint) ? "empty" : tileFingerprint;
        HasAuthoredRules = hasAuthoredRules;
        ProfileKey = FlowName + "|" + InteriorName + "|" + TileFingerprint;
    }

    public static InteriorPlacementProfile Detect(DunGen.Dungeon dungeon)
    {
        string flowName = ResolveFlowName(dungeon);
        string interiorName = ResolveInteriorName(dungeon, flowName);
        string tileFingerprint = BuildTileFingerprint(dungeon);
        bool authored = IsAuthored(flowName, interiorName);
        return new InteriorPlacementProfile(flowName, interiorName, tileFingerprint, authored);
    }

    private static string ResolveFlowName(DunGen.Dungeon dungeon)
    {
        try
        {
            // Any missing link in the null-conditional chain yields null, and a throw from any
            // property lands in the empty catch, so control falls through to the dungeon's own
            // flow.
            DunGen.Graph.DungeonFlow roundFlow = RoundManager.Instance?.dungeonGenerator?.Generator?.DungeonFlow;
            if (roundFlow != null && !string.IsNullOrEmpty(roundFlow.name))
            {
                return roundFlow.name;
            }
        }
        catch
        {
            // The generator's flow is a preference; the dungeon's own flow is the fallback.
        }

        try
        {
            DunGen.Graph.DungeonFlow dungeonFlow = dungeon?.DungeonFlow;
            if (dungeonFlow != null && !string.IsNullOrEmpty(dungeonFlow.name))
            {
                return dungeonFlow.name;
            }
        }
        catch
        {
            // The dungeon flow is optional.
        }

        return "unknown-flow";
    }

    private static string ResolveInteriorName(DunGen.Dungeon dungeon, string flowName)
    {
        // For an unnamed dungeon the flow name is returned, so InteriorName then equals FlowName.
        string dungeonName = dungeon != null && !string.IsNullOrEmpty(dungeon.name) ? dungeon.name : null;
        if (!string.IsNullOrEmpty(dungeonName))
        {
            return dungeonName;
        }

        return flowName;
    }

    private static string BuildTileFingerprint(DunGen.Dungeon dungeon)
    {
        // A null or empty tile list gives just "tiles0", with no doors, area or name parts.
        if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
        {
            return "tiles0";
        }

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        int validTileCount = 0;
        int doorwayCount = 0;
        float approximateAreaSquareMeters = 0f;
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            DunGen.Tile tile = dungeon.AllTiles[i];
            // Null entries are skipped and not counted in validTileCount.
            if (tile == null)
            {
                continue;
            }

            validTileCount++;
            doorwayCount += tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0;
            Bounds bounds = tile.Bounds;
            // Each tile's x-by-z footprint is rounded to the nearest 25 m² before summing, so
            // small bound differences leave the fingerprint unchanged. For example, 7 x 6 = 42, 42
            // / 25 = 1.68, which rounds to 2, adding 50. A negative product counts as 0.
            approximateAreaSquareMeters += Mathf.Round(Mathf.Max(0f, bounds.size.x * bounds.size.z) / 25f) * 25f;
            string normalizedName = NormalizeTileName(tile.name);
            // For a new name TryGetValue leaves count at 0, so the first sighting stores 1.
            counts.TryGetValue(normalizedName, out int count);
            counts[normalizedName] = count + 1;
        }

        var names = new List<string>(counts.Keys);
        // Ordinal sorting makes the name order independent of dictionary enumeration and culture,
        // so equal layouts give equal strings.
        names.Sort(StringComparer.Ordinal);
        var sb = new StringBuilder();
        sb.Append("tiles").Append(validTileCount)
          .Append("_doors").Append(doorwayCount)
          .Append("_area").Append(Mathf.RoundToInt(approximateAreaSquareMeters));
        // Only the first eight names in sorted order are appended; later names still count toward
        // the tile, door and area totals.
        int numeratorCount = Mathf.Min(8, names.Count);
        for (int i = 0; i < numeratorCount; i++)
        {
            sb.Append('_').Append(names[i]).Append('x').Append(counts[names[i]]);
        }

        return sb.ToString();
    }

    private static string NormalizeTileName(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "unnamed";
        }

        // Unity names instantiated copies with a "(Clone)" suffix. Stripping it lets copies count
        // under their source name. A name that is only the suffix or spaces becomes "unnamed".
        string normalized = value.Replace("(Clone)", string.Empty).Trim();
        return normalized.Length > 0 ? normalized : "unnamed";
    }

    private static bool IsAuthored(string flowName, string interiorName)
    {
        // Matching is by case-insensitive substring, so a name such as "ManorFlow" counts as
        // authored.
        return Contains(flowName, "factory")
            || Contains(flowName, "mansion")
            || Contains(flowName, "manor")
            || Contains(interiorName, "factory")
            || Contains(interiorName, "mansion")
            || Contains(interiorName, "manor");
    }

    private static bool Contains(string value, string token)
    {
        return !string.IsNullOrEmpty(value)
            && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

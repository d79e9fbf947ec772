/*
 * Decides whether a tile is left out of placement, by pairing a flow name with a tile-name prefix.
 * The flow name is compared ignoring case and the prefix is matched case-sensitively. A null or
 * empty flow name or tile name is never excluded, and a match needs both the flow and the prefix
 * to agree.
 */
namespace TelviVia.Facility.Interior.Placement;

internal static class InteriorTileExclusionPolicy
{
    private readonly struct ExcludedFamily
    {
        internal readonly string FlowName;
        internal readonly string TileNamePrefix;

        internal ExcludedFamily(string flowName, string tileNamePrefix)
        {
            FlowName = flowName;
            TileNamePrefix = tileNamePrefix;
        }
    }

    private static readonly ExcludedFamily[] Families =
    {
        new ExcludedFamily("RubberRoomsFlow", "Rubber")
    };

    internal static bool IsExcluded(string flowName, string tileName)
    {
        if (string.IsNullOrEmpty(flowName) || string.IsNullOrEmpty(tileName))
        {
            return false;
        }

        for (int i = 0; i < Families.Length; i++)
        {
            ExcludedFamily family = Families[i];
            if (!string.Equals(flowName, family.FlowName, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (tileName.StartsWith(family.TileNamePrefix, System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}

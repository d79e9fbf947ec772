/*
 * Decides whether a level is permanently left out. A null level is never excluded, and a special
 * level is excluded only when includeSpecialMoons is set. Any other level is excluded when its
 * planet name contains, anywhere and ignoring case, one of four fixed substrings.
 */
using System;
using TelviVia.Core;

namespace TelleTec.Moons
{
    // Permanent structural exclusions. Company-style moons are excluded by name; special moons are optionally
    // excluded by the shared SpecialMoonRule contract.
    internal static class MoonExclusionRule
    {
        internal static bool IsExcluded(SelectableLevel level, bool includeSpecialMoons)
        {
            if (level == null) return false;
            if (includeSpecialMoons && SpecialMoonRule.IsSpecial(level))
            {
                return true;
            }

            // A null PlanetName becomes empty, which matches none of the substrings.
            string planet = level.PlanetName ?? string.Empty;
            return planet.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0
                || planet.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0
                || planet.IndexOf("Shutter", StringComparison.OrdinalIgnoreCase) >= 0
                || planet.IndexOf("Liquidation", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

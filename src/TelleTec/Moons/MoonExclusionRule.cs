/*
 * Answers one yes/no question per level from its planet name and an optional special-moon check,
 * and keeps no state between calls.
 */
using System;

namespace TelleTec.Moons
{
    /// <summary>
    /// The shared "not a real travel moon" policy: planet names containing
    /// Gordion, Company, Shutter or Liquidation are always excluded;
    /// <c>includeSpecialMoons</c> adds the special-moon rule
    /// (<seealso cref="TelviVia.Core.SpecialMoonRule"/>) on top.
    /// </summary>
    internal static class MoonExclusionRule
    {
        internal static bool IsExcluded(SelectableLevel level, bool includeSpecialMoons)
        {
            // A null level counts as not excluded, so a caller filtering a list keeps null entries
            // unless it drops them itself.
            if (level == null) return false;
            if (includeSpecialMoons && TelviVia.Core.SpecialMoonRule.IsSpecial(level)) return true;
            // This is a substring match, not a whole-word one: any name merely containing
            // "company" in any case, such as "MyCompanyMoon", is excluded. A null name becomes
            // empty and matches none.
            string planetName = level.PlanetName ?? string.Empty;
            return planetName.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0
                || planetName.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0
                || planetName.IndexOf("Shutter", StringComparison.OrdinalIgnoreCase) >= 0
                || planetName.IndexOf("Liquidation", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

/*
 * Whether a level is a special moon rather than an ordinary host moon: one that spawns no enemies
 * or scrap, or has no interior to generate. Each reason is a SpecialMoonReason bit.
 */
namespace TelviVia.Core
{
    public static class SpecialMoonRule
    {
        public static bool IsSpecial(SelectableLevel level)
        {
            return Reasons(level) != SpecialMoonReason.None;
        }

        private static SpecialMoonReason Reasons(SelectableLevel level)
        {
            if (level == null) return SpecialMoonReason.None;
            SpecialMoonReason reasons = SpecialMoonReason.None;
            if (!level.spawnEnemiesAndScrap) reasons |= SpecialMoonReason.NonSpawning;
            if (level.dungeonFlowTypes == null || level.dungeonFlowTypes.Length == 0) reasons |= SpecialMoonReason.NoInterior;
            return reasons;
        }
    }
}

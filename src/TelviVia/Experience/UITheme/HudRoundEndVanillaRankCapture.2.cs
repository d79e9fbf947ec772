/*
 * Turns the HUD's current level, XP and an XP gain into a rank entry for the round-end card. It
 * finds the level the new total lands in, the next level's name and the XP still needed, with -1
 * marking absent values.
 */
using System;

namespace TelviVia.Experience.UITheme
{
    internal static class HudRoundEndVanillaRankCapture
    {
        internal static void Capture(HUDManager hud, int gain)
        {
            if (hud == null) return;
            var levels = hud.playerLevels;
            int count = levels?.Length ?? 0;
            if (count == 0) { HudRoundEndRank.SetVanilla(gain, -1, null, -1, null, -1, false); return; }

            // The current level, clamped to the level table.
            int current = Math.Min(Math.Max(hud.localPlayerLevel, 0), count - 1);
            string currentName = levels[current]?.levelName;
            int work = Math.Max(hud.localPlayerXP + gain, 0);
            // With a gain, the target is the level whose XP range holds the new total.
            int target = current;
            // Example: with levels spanning 0–50, 50–150 and 150–300, XP 40 plus a gain of 30
            // gives 70. The target is level 1, 80 XP remain, and the entry counts as a promotion.
            // A total that falls in no range picks the last level.
            if (gain != 0)
            {
                target = count - 1;
                for (int i = 0; i < count; i++)
                {
                    var candidate = levels[i];
                    if (candidate != null && work >= candidate.XPMin && work < candidate.XPMax)
                    {
                        target = i;
                        break;
                    }
                }
            }

            // The next level after the target; none for the last level or a blank name.
            string next = target + 1 < count ? levels[target + 1]?.levelName : null;
            if (string.IsNullOrWhiteSpace(next)) next = null;

            var targetLevel = levels[target];
            int remaining = next != null && targetLevel != null
                ? Math.Max(targetLevel.XPMax - work, 0)
                : -1;
            HudRoundEndRank.SetVanilla(gain, current, currentName, target, next, remaining, target > current);
        }
    }
}

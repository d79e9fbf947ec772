/*
 * Works out the player's rank before and after an XP gain from the HUD's level table and passes
 * the result to HudRoundEndRank.SetVanilla. The starting rank is the local level clamped into the
 * table. The ending rank is searched by XP band only when the gain is not zero.
 */
using System;

namespace TelviVia.Experience.UITheme
{
    internal static class HudRoundEndVanillaRankCapture
    {
        internal static void Capture(HUDManager hud, int gain)
        {
            if (hud == null) return;

            PlayerLevel[] levels = hud.playerLevels;
            int count = levels != null ? levels.Length : 0;
            // With an empty or missing table, every rank field is reported as -1 or null.
            if (count == 0)
            {
                HudRoundEndRank.SetVanilla(gain, -1, null, -1, null, -1, promoted: false);
                return;
            }

            int entryRank = Math.Min(Math.Max(hud.localPlayerLevel, 0), count - 1);
            string entryName = levels[entryRank]?.levelName;
            // XP is the current XP plus the gain, floored at 0.
            int xp = Math.Max(hud.localPlayerXP + gain, 0);
            int rank = entryRank;
            if (gain != 0)
            {
                // The first level with XPMin <= xp < XPMax wins. With bands 0 to 50 and 50 to 100,
                // an XP of 120 matches neither band and falls back to the last level.
                rank = count - 1;
                for (int index = 0; index < count; index++)
                {
                    PlayerLevel level = levels[index];
                    if (level != null && xp >= level.XPMin && xp < level.XPMax)
                    {
                        rank = index;
                        break;
                    }
                }
            }

            string nextName = rank + 1 < count ? levels[rank + 1]?.levelName : null;
            if (string.IsNullOrWhiteSpace(nextName))
            {
                nextName = null;
            }

            PlayerLevel current = levels[rank];
            // Remaining is XPMax minus XP floored at 0, or -1 at the last rank or when the level
            // entry is null. The player counts as promoted only when the rank rose above the
            // starting rank.
            int remaining = nextName != null && current != null ? Math.Max(current.XPMax - xp, 0) : -1;
            HudRoundEndRank.SetVanilla(gain, entryRank, entryName, rank, nextName, remaining, rank > entryRank);
        }
    }
}

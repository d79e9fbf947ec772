/*
 * Works out how many report rows the current round-report theme may use. The renderer for the
 * round report has to implement the capacity interface, and the surface owner has to be the
 * built-in UI or a third party registered through DeclareOwner; otherwise the count stays at 4. A
 * declared count is clamped to the range 4 to 50.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.UITheme
{
    public static class HudRoundEndRowCapacity
    {
        public const int Default = 4;

        public const int Max = 50;

        /// <summary>
        /// Compared case-insensitively; blank ids and repeats are never added.
        /// </summary>
        private static readonly List<string> DeclaredOwners = new List<string>(1);

        public static void DeclareOwner(string ownerId)
        {
            if (!string.IsNullOrWhiteSpace(ownerId) && !IsDeclared(ownerId))
            {
                DeclaredOwners.Add(ownerId);
            }
        }

        public static int Current
        {
            get
            {
                IHudRoundEndRowCapacity declared = HudThemePackages.RendererFor(HudSurface.RoundReport) as IHudRoundEndRowCapacity;
                if (declared == null) return Default;

                HudSurfaceOwner owner = HudSurfaceOwnership.OwnerOf(HudSurface.RoundReport);
                // A vanilla owner or an unregistered third party falls back to the default.
                if (owner.Kind != HudSurfaceOwnerKind.ZenririxUi
                    && (owner.Kind != HudSurfaceOwnerKind.ThirdParty || !IsDeclared(owner.OwnerId)))
                {
                    return Default;
                }

                int capacity = declared.MaxReportRows;
                // Clamps the declared value, so 2 gives 4, 80 gives 50 and 12 stays 12.
                return capacity < Default ? Default : capacity > Max ? Max : capacity;
            }
        }

        /// <summary>
        /// Only empties the owner registry; the constants hold no state to reset.
        /// </summary>
        public static void ResetForTests()
        {
            DeclaredOwners.Clear();
        }

        private static bool IsDeclared(string ownerId)
        {
            for (int index = 0; index < DeclaredOwners.Count; index++)
            {
                if (string.Equals(DeclaredOwners[index], ownerId, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }
    }
}

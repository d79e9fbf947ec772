/*
 * Lays out a fixed row of off-screen parking boxes for rigs and checks that no two of them
 * overlap. Place turns a slot into a box centred at SlotX(slot) on the ParkingHeight line with the
 * given half extents, and CurrentPlacements builds the full table from it. TryFindConflict tests
 * every pair of boxes against a clearance. Fits checks a rig's measured extent against the largest
 * half extent a slot allows.
 */
using System;
using System.Collections.Generic;
using TelviVia.ShipSystems.Rendering;

namespace TelviVia.ShipSystems
{
    /// <summary>
    /// Immutable box for one parked rig; Name holds the slot's enum name, which TryFindConflict
    /// uses to label a conflict.
    /// </summary>
    internal readonly struct OffscreenRigPlacement
    {
        internal OffscreenRigPlacement(
            string name,
            float centerX,
            float centerY,
            float halfWidth,
            float halfHeight)
        {
            Name = name;
            CenterX = centerX;
            CenterY = centerY;
            HalfWidth = halfWidth;
            HalfHeight = halfHeight;
        }

        internal string Name { get; }
        internal float CenterX { get; }
        internal float CenterY { get; }
        internal float HalfWidth { get; }
        internal float HalfHeight { get; }
    }

    /// <summary>
    /// World-space parking grid for off-screen rigs. Slot centres live at
    /// x = SlotOrigin + slot * SlotPitch, y = ParkingHeight. Each placement
    /// occupies [x - halfWidth .. x + halfWidth] x [y - halfHeight .. y + halfHeight].
    /// </summary>
    internal static class OffscreenRigParking
    {
        /// <summary>
        /// With MaxHalfExtent 1536 and MinimumClearance 1024, two maximum-size boxes one pitch
        /// apart need 1536 + 1536 + 1024 = 4096, exactly SlotPitch, which TryFindConflict still
        /// counts as separated because it tests gap &gt;= need.
        /// </summary>
        internal const float ParkingHeight = -10000f;
        internal const float SlotOrigin = 8192f;
        internal const float SlotPitch = 4096f;
        internal const float MinimumClearance = 1024f;
        internal const float MaxHalfExtent = 1536f;

        internal static float SlotX(OffscreenRigSlot slot)
        {
            // The slot's enum value times the pitch, offset by the origin; e.g. value 2 gives 8192
            // + 2 * 4096 = 16384.
            return SlotOrigin + (int)slot * SlotPitch;
        }

        /// <summary>
        /// Both extents must be positive and at most MaxHalfExtent: 0 or a negative value fails,
        /// and exactly 1536 passes.
        /// </summary>
        internal static bool Fits(float extentFromRootX, float extentFromRootY)
        {
            return extentFromRootX > 0f
                && extentFromRootY > 0f
                && extentFromRootX <= MaxHalfExtent
                && extentFromRootY <= MaxHalfExtent;
        }

        /// <summary>
        /// Builds a new array on each call. Every box sits at y = ParkingHeight, so y gaps between
        /// them are 0 and only x spacing can separate them in TryFindConflict.
        /// </summary>
        internal static OffscreenRigPlacement[] CurrentPlacements()
        {
            return new[]
            {
                Place(OffscreenRigSlot.PowerFuel, 256f, 192f),
                Place(OffscreenRigSlot.MonitorRowCard, 416f, 96f),
                Place(OffscreenRigSlot.QuotaAnnouncement, 384f, 216f),
                Place(OffscreenRigSlot.ProfitQuotaPanel, 256f, 192f),
                Place(OffscreenRigSlot.DeadlinePanel, 256f, 192f),
                Place(OffscreenRigSlot.CctvVanillaMonitor, 1408f, 216f),
                Place(OffscreenRigSlot.BatteryWarning, 256f, 128f),
                Place(OffscreenRigSlot.FuelChuteThruster, 2f, 2f)
            };
        }

        private static OffscreenRigPlacement Place(
            OffscreenRigSlot slot,
            float halfWidth,
            float halfHeight)
        {
            return new OffscreenRigPlacement(
                slot.ToString(),
                SlotX(slot),
                ParkingHeight,
                halfWidth,
                halfHeight);
        }

        internal static bool TryFindConflict(
            IReadOnlyList<OffscreenRigPlacement> placements,
            float minimumClearance,
            out string detail)
        {
            detail = null;
            if (placements == null)
            {
                return false;
            }
            // Each unordered pair is checked once, and the method stops at the first overlap in
            // list order; null or fewer than two placements give false with detail left null.
            for (int left = 0; left < placements.Count; left++)
            {
                for (int right = left + 1; right < placements.Count; right++)
                {
                    OffscreenRigPlacement a = placements[left];
                    OffscreenRigPlacement b = placements[right];
                    float needWidth = a.HalfWidth + b.HalfWidth + minimumClearance;
                    float needHeight = a.HalfHeight + b.HalfHeight + minimumClearance;
                    float gapWidth = Math.Abs(a.CenterX - b.CenterX);
                    float gapHeight = Math.Abs(a.CenterY - b.CenterY);
                    // Two boxes are apart when either axis gap meets its need. Example: half
                    // widths 256 and 416 with clearance 1024 need an x gap of 1696; centres one
                    // pitch apart give 4096 and pass, while two placements for the same slot have
                    // gap 0 and conflict.
                    if (gapWidth >= needWidth || gapHeight >= needHeight)
                    {
                        continue;
                    }
                    detail = "'" + a.Name + "' and '" + b.Name + "' are not separated: "
                        + string.Format(
                            "x gap {0:0.###} needs {1:0.###}, ",
                            gapWidth,
                            needWidth)
                        + string.Format(
                            "y gap {0:0.###} needs {1:0.###}",
                            gapHeight,
                            needHeight);
                    return true;
                }
            }
            return false;
        }
    }
}

/*
 * Describes the space a room fixture needs on a tile: its facing axes, box size, gap from the back
 * wall, height above the floor, clear space in front and the height at which it is used. The
 * constructor cleans every input, so placement code can rely on unit axes and positive sizes.
 * Fixed factories supply preset sizes for three named fixtures, and two more take sizes from the
 * caller.
 */
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Volume requested by a placed room fixture. Axes use the fixture's local convention
    /// and are projected onto the tile plane after rotation around the normal.
    /// </summary>
    public readonly struct FixtureFootprint
    {
        public readonly Vector3 LocalFront;
        public readonly Vector3 LocalBack;
        public readonly Vector3 LocalUp;
        public readonly Vector3 Size;
        /// <summary>
        /// Clamped to zero or more, while BottomOffset is kept as given and may be negative.
        /// </summary>
        public readonly float BackPlaneOffset;
        public readonly float BottomOffset;
        public readonly float FrontClearance;
        public readonly float InteractionHeight;

        public FixtureFootprint(
            Vector3 localFront,
            Vector3 localBack,
            Vector3 localUp,
            Vector3 size,
            float backPlaneOffset,
            float bottomOffset,
            float frontClearance,
            float interactionHeight)
        {
            // An axis shorter than 0.001 (squared length below 0.000001) falls back to the default
            // direction; any other axis is scaled to length one.
            LocalFront = SafeAxis(localFront, Vector3.forward);
            LocalBack = SafeAxis(localBack, Vector3.back);
            LocalUp = SafeAxis(localUp, Vector3.up);
            // Sizes are made non-negative, so a negated size still gives the same box.
            Size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            BackPlaneOffset = Mathf.Max(0f, backPlaneOffset);
            BottomOffset = bottomOffset;
            // The floors keep at least 0.35 m of front clearance and 0.2 m of interaction height,
            // even when a caller passes zero or less.
            FrontClearance = Mathf.Max(0.35f, frontClearance);
            InteractionHeight = Mathf.Max(0.2f, interactionHeight);
        }

        public static FixtureFootprint Mainframe(float backOffset)
        {
            // Unlike the other presets, front and back are swapped here, so this fixture faces
            // local back.
            return new FixtureFootprint(
                Vector3.back, Vector3.forward, Vector3.up,
                new Vector3(1.55f, 2.2f, 0.82f), backOffset,
                bottomOffset: 0f, frontClearance: 1.35f, interactionHeight: 1.15f);
        }

        public static FixtureFootprint Alarm(float backOffset)
        {
            // The only preset raised off the floor, by 0.85 m.
            return new FixtureFootprint(
                Vector3.forward, Vector3.back, Vector3.up,
                new Vector3(0.72f, 1f, 0.36f), backOffset,
                bottomOffset: 0.85f, frontClearance: 1.05f, interactionHeight: 1.2f);
        }

        public static FixtureFootprint Vault(float backOffset)
        {
            return new FixtureFootprint(
                Vector3.forward, Vector3.back, Vector3.up,
                new Vector3(1f, 1.45f, 0.86f), backOffset,
                bottomOffset: 0f, frontClearance: 1.15f, interactionHeight: 0.95f);
        }

        public static FixtureFootprint LargeBackWall(
            float width, float height, float depth, float backOffset, float frontClearance, float interactionHeight)
        {
            return new FixtureFootprint(
                Vector3.forward, Vector3.back, Vector3.up,
                new Vector3(width, height, depth), backOffset,
                bottomOffset: 0f, frontClearance: frontClearance, interactionHeight: interactionHeight);
        }

        public static FixtureFootprint FreeStanding(float width, float height, float depth)
        {
            // Clearance grows with depth: a depth of 0.8 gives 1.3 m in front.
            return new FixtureFootprint(
                Vector3.forward, Vector3.back, Vector3.up,
                new Vector3(width, height, depth), backPlaneOffset: 0f,
                bottomOffset: 0f, frontClearance: Mathf.Abs(depth) + 0.5f, interactionHeight: 0.6f);
        }

        private static Vector3 SafeAxis(Vector3 value, Vector3 fallback)
        {
            if (value.sqrMagnitude < 0.000001f)
            {
                return fallback;
            }

            return value.normalized;
        }
    }
}

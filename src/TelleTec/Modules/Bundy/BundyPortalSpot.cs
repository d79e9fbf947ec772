/*
 * An immutable value that holds a portal's position, yaw in degrees, width in meters and three
 * surface flags. The provider's spot lookup produces it, and the summon call takes it back.
 */
using UnityEngine;

namespace TelleTec.Modules.Bundy
{
    /// <summary>
    /// A resolved place for a summon portal: where it stands, which way it faces,
    /// how wide it is and what kind of surface it sits on.
    /// </summary>
    public readonly struct BundyPortalSpot
    {
        public readonly Vector3 Position;
        public readonly float YawDegrees;
        public readonly float WidthMeters;
        public readonly bool OnWall;
        public readonly bool Walks;
        public readonly bool Outside;

        /// <summary>
        /// All fields are readonly, so a spot can only be set here or left as
        /// default(BundyPortalSpot).
        /// </summary>
        public BundyPortalSpot(Vector3 position, float yawDegrees, float widthMeters, bool onWall, bool walks, bool outside)
        {
            Position = position;
            YawDegrees = yawDegrees;
            WidthMeters = widthMeters;
            OnWall = onWall;
            Walks = walks;
            Outside = outside;
        }
    }
}

/*
 * What a summon-capable assembly registers with BundySummonRegistry: whether a bundy is active on
 * the moon, where a portal could stand near a point, and starting a summon at such a spot.
 */
using UnityEngine;

namespace TelleTec.Modules.Bundy
{
    public interface IBundySummonProvider
    {
        bool IsBundyActiveOnMoon();

        bool TryResolvePortalSpotNear(Vector3 origin, GameNetcodeStuff.PlayerControllerB activator, out BundyPortalSpot spot);

        bool TrySummonBundyAtPortal(BundyPortalSpot spot, GameNetcodeStuff.PlayerControllerB huntedTarget);
    }
}

/*
 * Holds at most one summon provider in a static slot and forwards three queries to it: whether a
 * bundy is active, where a portal could stand near a point, and whether a summon starts at a given
 * spot. Each forwarder reads the slot once, answers false when it is empty, and turns any provider
 * exception into a warning and false, so callers only ever get a bool. The spot that the resolve
 * call yields is the input the summon call takes.
 */
using UnityEngine;

namespace TelleTec.Modules.Bundy
{
    /// <summary>
    /// Which summon provider is loaded. A summon-capable assembly registers an
    /// <see cref="IBundySummonProvider"/> here and callers reach it through the
    /// registry. No provider registered → every query answers false. Registration
    /// is last-load-wins.
    /// </summary>
    public static class BundySummonRegistry
    {
        private static IBundySummonProvider _provider;

        public static IBundySummonProvider Provider
        {
            get { return _provider; }
        }

        public static void Register(IBundySummonProvider provider)
        {
            // Overwrites any earlier provider without notice; passing null empties the slot just
            // as ResetForTests does.
            _provider = provider;
        }

        /// <summary>
        /// Drops the registration only if it is this same provider instance—a host
        /// calling this on teardown must never evict a newer registration.
        /// </summary>
        public static void Unregister(IBundySummonProvider provider)
        {
            // Uses reference identity rather than Equals, so only the exact instance that
            // registered can clear itself; an older instance passed here leaves a newer one in
            // place.
            if (ReferenceEquals(_provider, provider))
                _provider = null;
        }

        /// <summary>
        /// Asks the provider whether a bundy is active on the moon. Provider
        /// exceptions are isolated here (one warn-once line) and read as false.
        /// </summary>
        public static bool IsBundyActiveOnMoon()
        {
            // Reading the field once means a Register or Unregister between the null check and the
            // call cannot swap the provider under this call.
            IBundySummonProvider provider = _provider;
            if (provider == null) return false;
            try
            {
                return provider.IsBundyActiveOnMoon();
            }
            catch (System.Exception exception)
            {
                ModuleDiagnostics.WarnOnce(
                    "bundy.summonRegistry.active",
                    "[BundySummonRegistry] IsBundyActiveOnMoon threw: " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// False when no provider is registered, the provider throws, or it finds
        /// no spot near <paramref name="origin"/>. Provider exceptions are isolated
        /// here (one warn-once line).
        /// </summary>
        public static bool TryResolvePortalSpotNear(Vector3 origin, GameNetcodeStuff.PlayerControllerB activator, out BundyPortalSpot spot)
        {
            // C# requires the out value on every path; with no provider the caller gets
            // default(BundyPortalSpot).
            spot = default(BundyPortalSpot);
            IBundySummonProvider provider = _provider;
            if (provider == null) return false;
            try
            {
                // The provider writes straight into the caller's out slot, so after a throw the
                // spot holds whatever the provider had set by then.
                return provider.TryResolvePortalSpotNear(origin, activator, out spot);
            }
            catch (System.Exception exception)
            {
                ModuleDiagnostics.WarnOnce(
                    "bundy.summonRegistry.resolve",
                    "[BundySummonRegistry] TryResolvePortalSpotNear threw: " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// False when no provider is registered, the provider throws, or the summon
        /// cannot start now.
        /// </summary>
        public static bool TrySummonBundyAtPortal(BundyPortalSpot spot, GameNetcodeStuff.PlayerControllerB huntedTarget)
        {
            IBundySummonProvider provider = _provider;
            if (provider == null) return false;
            try
            {
                return provider.TrySummonBundyAtPortal(spot, huntedTarget);
            }
            catch (System.Exception exception)
            {
                ModuleDiagnostics.WarnOnce(
                    "bundy.summonRegistry.summon",
                    "[BundySummonRegistry] TrySummonBundyAtPortal threw: " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>Test seam only—drops the registration.</summary>
        public static void ResetForTests()
        {
            _provider = null;
        }
    }
}

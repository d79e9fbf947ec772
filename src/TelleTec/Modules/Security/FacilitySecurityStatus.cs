/*
 * Reads facility security through the registered status port, answering false with both outputs
 * false when no port is registered.
 */
namespace TelleTec.Modules.Security
{
    /// <summary>
    /// Reads the facility security state through the neutral status port, without a
    /// dependency on the facility security presentation.
    /// </summary>
    public static class FacilitySecurityStatus
    {
        /// <summary>Reads the facility security state through the neutral status port.</summary>
        public static bool TryGetStatus(out bool known, out bool active)
        {
            // Outputs start false so they are set even when the lookup fails; once the port is
            // called, its own values replace them.
            known = false;
            active = false;
            return ModuleCapabilityRegistry.TryGet("zenririx.facility.security", out IFacilitySecurityStatus status)
                && status.TryGetStatus(out known, out active);
        }
    }
}

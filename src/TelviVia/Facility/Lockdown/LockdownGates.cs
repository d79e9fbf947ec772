/*
 * Whether the facility lockdown is on: while it is, the containment patches keep every entrance
 * from teleporting and the main entrance from opening. The lockdown sets it when its gates shut
 * and clears it when they open.
 */
namespace TelviVia.Facility.Lockdown
{
    internal static class LockdownGates
    {
        internal static bool Active { get; set; }
    }
}

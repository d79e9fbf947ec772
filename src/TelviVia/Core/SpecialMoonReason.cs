/*
 * Each reason is a distinct bit, so reasons combine with |. NoInterior | Configured is 10, and
 * None carries no reason.
 */
namespace TelviVia.Core
{
    // Why a candidate surface is not an ordinary host moon. One moon can carry more than one
    // reason.
    [System.Flags]
    public enum SpecialMoonReason
    {
        None         = 0,
        NonSpawning  = 1 << 0,
        NoInterior   = 1 << 1,
        DropOffDesk  = 1 << 2,
        Configured   = 1 << 3
    }
}

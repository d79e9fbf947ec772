/*
 * Declares internal candidate tiers, with Rejected last, and two interior selection profiles.
 */
namespace TelviVia.Facility.Interior;

internal enum InteriorCandidateTier
{
    RoomStrict,
    RoomRelaxed,
    TransitStrict,
    TransitRelaxed,
    Rejected
}

internal enum InteriorSelectionProfile
{
    Generic,
    ShadowRaid
}

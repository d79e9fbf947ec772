/*
 * Candidate tiers run from RoomStrict to TransitRelaxed, with Rejected last. Their underlying
 * values rise in that order, from 0 to 4.
 */
using TelviVia.Core;
using TelviVia.Facility;
using BepInEx.Logging;
using DunGen;
using UnityEngine;
using GameNetcodeStuff;

namespace TelviVia.Facility.Interior
{
    internal enum InteriorCandidateTier
    {
        RoomStrict,
        RoomRelaxed,
        TransitStrict,
        TransitRelaxed,
        Rejected
    }
}

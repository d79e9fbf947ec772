/*
 * Two profiles interior selection can run under: Generic and ShadowRaid.
 */
using TelviVia.Core;
using TelviVia.Facility;
using DunGen;
using UnityEngine;
using GameNetcodeStuff;

namespace TelviVia.Facility.Interior
{
    internal enum InteriorSelectionProfile
    {
        Generic,
        ShadowRaid
    }
}

/*
 * Scan line phases: a barcode can be absent, swapping or owned, and text can be absent, decoding,
 * scrambling or settled.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    internal enum HudScanBarcodePhase
    {
        None,
        Swap,
        Own
    }
    internal enum HudScanTextPhase
    {
        None,
        Decode,
        Scramble,
        Settled
    }
}

/*
 * Keeps the most recent quota status published by core in static fields and hands it to readers as
 * plain values. Publish stores clamped, null-free values and marks the snapshot published. Clear
 * resets everything to the unpublished defaults. TryRead copies whatever is stored and returns
 * whether a publish has happened since the last clear.
 */
using System;
using System.Linq;

namespace TelleTec.Modules.Quota;

/// <summary>
/// Update the version and widen <see cref="TryRead"/> when a quota-status consumer needs a new
/// parsed shape; TryRead's out-parameters are a frozen consumer ABI (MODULE-API.md §8.9.1).
/// </summary>
public static class QuotaStatusSnapshot
{
    public const int ProtocolVersion = 1;
    private static bool _published;
    private static int _quota;
    private static string _quotaName = string.Empty;
    private static bool _showsNext;
    private static int _unlockCount;
    private static string _unlocks = string.Empty;
    private static int _grantCount;
    private static string _grants = string.Empty;

    public static bool TryRead(
        out int quota,
        out string quotaName,
        out bool showsNext,
        out int unlockCount,
        out string unlocks,
        out int grantCount,
        out string grants)
    {
        quota = _quota;
        quotaName = _quotaName;
        showsNext = _showsNext;
        unlockCount = _unlockCount;
        unlocks = _unlocks;
        grantCount = _grantCount;
        grants = _grants;
        // After Clear, the out values are 0, empty or false alongside the false return; a
        // published quota is never below 1.
        return _published;
    }

    internal static void Publish(
        int quota,
        string quotaName,
        bool showsNext,
        int unlockCount,
        string unlocks,
        int grantCount,
        string grants)
    {
        // Example: Publish with quota 0, a null name and unlock count -3 stores quota 1, an empty
        // name and an unlock count of 0.
        _quota = Math.Max(1, quota);
        _quotaName = quotaName ?? string.Empty;
        _showsNext = showsNext;
        _unlockCount = Math.Max(0, unlockCount);
        _unlocks = unlocks ?? string.Empty;
        _grantCount = Math.Max(0, grantCount);
        _grants = grants ?? string.Empty;
        _published = true;
    }

    internal static void Clear()
    {
        _published = false;
        _quota = 0;
        _quotaName = string.Empty;
        _showsNext = false;
        _unlockCount = 0;
        _unlocks = string.Empty;
        _grantCount = 0;
        _grants = string.Empty;
    }
}

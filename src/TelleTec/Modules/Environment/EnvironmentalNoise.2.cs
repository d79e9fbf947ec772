namespace TelleTec.Modules.Environment;

/// <summary>
/// The machine-event taxonomy the base-game noise model is calibrated for. A producer reports
/// WHICH event happened; the interface holds no magnitude table and no threat formula.
/// </summary>
public static class EnvironmentalNoiseKinds
{
    public const string ShipTeleporter = "ship_teleporter";
    public const string BreakerFlip = "breaker_flip";
    public const string BigDoorOpen = "big_door_open";
    public const string ShipHorn = "ship_horn";
    public const string TurretFire = "turret_fire";
    public const string TerminalUse = "terminal_use";
    public const string ScanPing = "scan_ping";
    public const string WalkieTransmit = "walkie_transmit";
    public const string CctvStationUse = "cctv_station_use";
    public const string ShipTurretFire = "ship_turret_fire";

    /// <summary>
    /// Battery service noise, not a calibrated vanilla event.
    /// </summary>
    public const string BatteryRestore = "battery_restore";
    public const string BatteryRepair = "battery_repair";
}

/// <summary>A pure context-to-decision function with no consequence of its own.</summary>
public interface IEnvironmentalNoiseService
{
    /// <summary>True only when at least one enemy type accepted a positive decision.</summary>
    bool Report(EnvironmentalNoiseEvent noise);
}

namespace TelleTec.Lifecycle;

/// <summary>
/// Named ascending execution ranks for shared Core tick actions.
/// </summary>
public static class ModuleTickOrder
{
    /// <summary>
    /// Establishes the one-shot companion-plugin handshake after other load-time plugin state exists and
    /// before any progression or transport consumer can need its result.
    /// </summary>
    public const int ModuleHandshake = 50;

    /// <summary>Quota progression, ordered before ship/UI actions that present the applied state.</summary>
    public const int QuotaProgression = 100;

    /// <summary>Runs after the quota transaction and before ship-owned connection-topology actions.</summary>
    public const int StorePurchaseNetwork = 200;

    /// <summary>
    /// Runs the ship-system batch, starting with side-effect-free battery-status detection before
    /// battery, UI, and backstop consumers.
    /// </summary>
    public const int ShipSystems = 300;

    /// <summary>Runs after the gameplay observers that feed battery/sabotage and terminal UI state.</summary>
    public const int GameplayUiVisibility = 400;

    /// <summary>Late gameplay safeguard after all ordinary consumers.</summary>
    public const int BundyForcedCriticalBackstop = 500;

    /// <summary>Local input watchdog, after every named game-facing action.</summary>
    public const int LocalInputStateWatchdog = 1000;
}

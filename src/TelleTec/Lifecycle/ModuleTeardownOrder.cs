namespace TelleTec.Lifecycle;

/// <summary>
/// Named teardown orders for every Core-owned app component.
/// </summary>
public static class ModuleTeardownOrder
{
    /// <summary>Ship systems, after deliberately lifting terminal/audio observer suppression.</summary>
    public const int ShipSystems = 100;

    /// <summary>Store purchase/network command owner.</summary>
    public const int StorePurchaseNetwork = 150;

    /// <summary>Terminal renderer/input reference pool.</summary>
    public const int Terminal = 200;

    /// <summary>Optional theme frame watcher and remaining observer state.</summary>
    public const int ThemeObservers = 300;

    /// <summary>Vanilla-surface UI polish.</summary>
    public const int VanillaUiThemePolish = 400;

    /// <summary>ZENRIRIX-owned HUD surface saved states.</summary>
    public const int GameplayHudSurfaces = 450;

    /// <summary>Continuous gameplay HUD motion.</summary>
    public const int GameplayHudMotion = 500;

    /// <summary>Narrow gameplay UI visibility through later named suppression owners.</summary>
    public const int GameplayUiVisibility = 600;

    /// <summary>Local sprint/jump InputAction disable and history.</summary>
    public const int LocalInputStateWatchdog = 700;
}

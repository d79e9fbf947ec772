namespace TelviVia.Facility.Stash;

public enum CompanyStashKeypadDisplayState
{
    Normal,
    Denied,
    Granted
}

/// <summary>
/// Presentation contract for a physical keypad whose authority, remote procedures, cooldown, and
/// authorization outcomes are owned elsewhere. The display/button methods must not replace a server grant or
/// deny arbiter with client-local prediction.
/// </summary>
public interface ICompanyStashKeypadClient
{
    /// <summary>Whether local input currently targets presses on the primary locked keypad.</summary>
    bool IsKeypadInteractable();

    /// <summary>Whether this client has local keypad input.</summary>
    bool HasLocalKeypadInput { get; }

    /// <summary>Returns the state-specific tip for the prompted button. Empty means no tip is reserved.</summary>
    string GetKeypadButtonTip(int button);

    /// <summary>Returns a transient tip for a prompted button that is presently unavailable.</summary>
    string GetKeypadDisabledTip();

    /// <summary>
    /// Adds a visual/audio press to the immediately responding surface.
    /// </summary>
    void PressKeypadButtonLocally(int button, GameNetcodeStuff.PlayerControllerB player);

    /// <summary>Non-empty result replaces the locked monitor's default header text.</summary>
    string GetKeypadLockedDisplayText();

    /// <summary>Returns an explicit denied/granted display state, or <see cref="CompanyStashKeypadDisplayState.Normal"/>.</summary>
    CompanyStashKeypadDisplayState GetKeypadLockedDisplayState();

    /// <summary>False when a missing-client-contract diagnostic must replace vanilla header text.</summary>
    bool AllowsFallbackDisplayText { get; }

    /// <summary>False when a missing-client-contract diagnostic must not add fallback button tints.</summary>
    bool AllowsFallbackButtonVisuals { get; }

    /// <summary>The implementation-owned diagnostic identity and rate policy. Empty disables logging.</summary>
    string MissingButtonVisualsWarning { get; }
}

namespace TelviVia.Facility.Stash
{
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// The stash keypad its buttons belong to: it asks the keypad client whether presses are taken and
/// which tips to show, and hands each press to the client. With no client the keypad is locked.
/// </summary>
public sealed class CompanyStashKeypadInteractor : MonoBehaviour
{
    public ICompanyStashKeypadClient Client;

    internal bool IsButtonInteractable()
    {
        return Client != null && Client.HasLocalKeypadInput && Client.IsKeypadInteractable();
    }

    internal string GetButtonTip(int button)
    {
        string tip = Client?.GetKeypadButtonTip(button);
        return string.IsNullOrEmpty(tip) ? "Press keypad" : tip;
    }

    internal string GetDisabledTip()
    {
        string tip = Client?.GetKeypadDisabledTip();
        return string.IsNullOrEmpty(tip) ? "[ Keypad unavailable ]" : tip;
    }

    internal void RequestButtonPress(int button, PlayerControllerB player, Transform visual)
    {
        if (IsButtonInteractable())
        {
            Client.PressKeypadButtonLocally(button, player);
        }
    }
}
}

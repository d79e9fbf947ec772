/*
 * Turns a GameObject into one pressable keypad key. It attaches or reuses an InteractTrigger,
 * routes that trigger's interact event to OnInteract, and passes the key number, the player and
 * the visual transform on to Owner. Owner decides whether keys are usable and which tips to show,
 * and RefreshState copies that onto the trigger after setup and after every press.
 */
namespace TelviVia.Facility.Stash
{
using BepInEx;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Interactable keypad button that forwards presses to its owning stash keypad.
/// </summary>
public sealed class CompanyStashKeypadButton : MonoBehaviour
{
    /// <summary>
    /// Set by whoever builds the keypad. Button is passed back to Owner unchanged.
    /// </summary>
    public CompanyStashKeypadInteractor Owner;

    public int Button;

    public Transform Visual;

    private InteractTrigger _trigger;

    private Collider _collider;

    // Start runs once whoever built the keypad has set Owner and Button.
    private void Start()
    {
        ConfigureTrigger();
    }

    /// <summary>
    /// Safe to call again, because OnInteract is removed before it is added, which leaves one
    /// listener however many times this runs. ConfigureCommonTrigger must come first, since it
    /// creates onInteract when that is null.
    /// </summary>
    internal void ConfigureTrigger()
    {
        _collider = GetComponent<Collider>();
        _trigger = GetComponent<InteractTrigger>();
        if (_trigger == null)
        {
            _trigger = gameObject.AddComponent<InteractTrigger>();
        }

        ConfigureCommonTrigger(_trigger);
        _trigger.onInteract.RemoveListener(OnInteract);
        _trigger.onInteract.AddListener(OnInteract);
        RefreshState();
    }

    internal void RefreshState()
    {
        if (_trigger == null)
        {
            return;
        }

        // Without an Owner, the key stays disabled and shows the fallback tips.
        bool interactable = Owner != null && Owner.IsButtonInteractable();
        _trigger.interactable = interactable;
        _trigger.hoverTip = Owner != null ? Owner.GetButtonTip(Button) : "Press keypad";
        _trigger.disabledHoverTip = Owner != null ? Owner.GetDisabledTip() : "[ Keypad unavailable ]";
        ApplyInteractionIcons(_trigger);

        if (_collider != null)
        {
            // The collider is switched back on at every refresh.
            _collider.enabled = true;
        }
    }

    /// <summary>
    /// Forwards a press of this button to the owning keypad.
    /// </summary>
    public void OnInteract(PlayerControllerB player)
    {
        Owner?.RequestButtonPress(Button, player, Visual);
        // Refreshing after the press lets the tip and the interactable flag reflect Owner's new
        // state.
        RefreshState();
    }

    private static void ApplyInteractionIcons(InteractTrigger trigger)
    {
        // Icons that are already set are left alone. If no local player exists yet, they stay
        // unset and a later refresh tries again.
        if (trigger == null || trigger.hoverIcon != null)
        {
            return;
        }

        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController ?? StartOfRound.Instance?.localPlayerController;
        if (player?.grabItemIcon == null)
        {
            return;
        }

        trigger.hoverIcon = player.grabItemIcon;
        trigger.disabledHoverIcon = player.grabItemIcon;
    }

    private static void ConfigureCommonTrigger(InteractTrigger trigger)
    {
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = false;
        trigger.timeToHold = 0.1f;
        trigger.timeToHoldSpeedMultiplier = 1f;
        trigger.interactCooldown = true;
        // The short cooldown limits how often one key can fire.
        trigger.cooldownTime = 0.08f;
        trigger.disableTriggerMesh = true;
        trigger.hoverTip ??= string.Empty;
        trigger.disabledHoverTip ??= string.Empty;
        ApplyInteractionIcons(trigger);

        // Each null event is replaced with an empty one, so the listener calls in ConfigureTrigger
        // always have an event to work on.
        if (trigger.onInteract == null)
        {
            trigger.onInteract = new InteractEvent();
        }

        if (trigger.onInteractEarly == null)
        {
            trigger.onInteractEarly = new InteractEvent();
        }

        if (trigger.onInteractEarlyOtherClients == null)
        {
            trigger.onInteractEarlyOtherClients = new InteractEvent();
        }

        if (trigger.onStopInteract == null)
        {
            trigger.onStopInteract = new InteractEvent();
        }

        if (trigger.onCancelAnimation == null)
        {
            trigger.onCancelAnimation = new InteractEvent();
        }

        if (trigger.holdingInteractEvent == null)
        {
            trigger.holdingInteractEvent = new InteractEventFloat();
        }
    }
}
}

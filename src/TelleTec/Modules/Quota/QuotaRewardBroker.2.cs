/*
 * Carries reward grants from the quota ledger to whichever provider the capability registry holds
 * for the grant's kind, and tells listeners when such a provider arrives. QuotaRewardGrant
 * normalizes its kind and trims its ids at construction. Offer checks payability, looks up the
 * provider by the kind's capability key and calls TryGrant, turning a missing provider or an
 * exception into Deferred. Registration goes through the same registry. The broker keeps one
 * subscription to the registry's CapabilityRegistered event, filters it down to reward-kind
 * capabilities and relays each through RewardProviderAvailable, with every subscriber isolated.
 */
using System;

namespace TelleTec.Modules.Quota;

/// <summary>
/// One payable end-of-quota payment, handed to a reward provider.
/// </summary>
public readonly struct QuotaRewardGrant
{
    /// <summary>
    /// These fields are null in default(QuotaRewardGrant); the properties read null as empty, so a
    /// default grant is never payable.
    /// </summary>
    private readonly string _rewardKind;
    private readonly string _actionId;
    private readonly string _targetId;

    /// <summary>The quota number the payment belongs to.</summary>
    public readonly int Quota;

    /// <summary>The amount to settle.</summary>
    public readonly double Amount;

    /// <summary>
    /// True when this grant is a repeated offer of an action id that was offered before
    /// (see <see cref="AsReplay"/>). Providers must still report the outcome truthfully.
    /// </summary>
    public readonly bool IsReplay;

    /// <summary>Normalized reward kind; empty when absent.</summary>
    public string RewardKind => _rewardKind ?? string.Empty;

    /// <summary>
    /// The grant's stable action identity, trimmed; the token that ties a landed reward to its grant.
    /// Empty when none was given, in which case the grant is not payable.
    /// </summary>
    public string ActionId => _actionId ?? string.Empty;

    /// <summary>
    /// Optional identity of the target the grant was credited for, trimmed; empty when there is none.
    /// </summary>
    public string TargetId => _targetId ?? string.Empty;

    /// <summary>
    /// The shorter constructors chain down, filling isReplay with false and the target id with an
    /// empty string.
    /// </summary>
    public QuotaRewardGrant(string rewardKind, string actionId, int quota, double amount)
        : this(rewardKind, actionId, quota, amount, isReplay: false)
    {
    }

    public QuotaRewardGrant(string rewardKind, string actionId, int quota, double amount, bool isReplay)
        : this(rewardKind, actionId, quota, amount, isReplay, targetId: string.Empty)
    {
    }

    public QuotaRewardGrant(string rewardKind, string actionId, int quota, double amount, bool isReplay,
        string targetId)
    {
        _rewardKind = ModuleCapabilityRegistry.Normalize(rewardKind);
        _actionId = (actionId ?? string.Empty).Trim();
        _targetId = (targetId ?? string.Empty).Trim();
        Quota = quota;
        Amount = amount;
        IsReplay = isReplay;
    }

    /// <summary>True when there is something to pay: a kind and an action identity and a real amount.</summary>
    public bool IsPayable
    {
        get
        {
            // Example: a grant with a kind, an action id and amount 0.4 counts as payable here;
            // the provider still decides, and the credits provider defers any amount below one.
            return RewardKind.Length > 0 && ActionId.Length > 0
                   && Amount > 0.0 && !double.IsNaN(Amount);
        }
    }

    /// <summary>
    /// The same grant, with the same action identity and target, marked as a replay.
    /// </summary>
    public QuotaRewardGrant AsReplay() => new QuotaRewardGrant(RewardKind, ActionId, Quota, Amount, true, TargetId);
}

/// <summary>
/// Core's boundary between the end-of-quota reward ledger and whatever module provides the
/// reward kind: providers are looked up through the capability registry.
///
/// Every failure degrades the same way: an absent capability, a throwing provider, or a
/// provider that cannot land the grant all yield Deferred, so the grant stays pending.
/// </summary>
public static class QuotaRewardBroker
{
    /// <summary>
    /// Raised (from the capability registry's CapabilityRegistered edge) when a reward-kind
    /// provider becomes available, with the reward kind as argument. Each subscriber is invoked
    /// in isolation; a throwing handler is logged and does not stop the others.
    /// </summary>
    public static event Action<string> RewardProviderAvailable;

    // Forwards the capability registry's own arrival edge. The wiring is idempotent and is
    // re-established on every provider registration and on ResetForTests.
    static QuotaRewardBroker()
    {
        // The type initializer wires the forward before any member runs, so an arrival raised by
        // the registry is relayed even if no provider was registered through this class.
        EnsureBridged();
    }

    /// <summary>
    /// Registers the active provider of a reward kind. Returns false for a null provider or
    /// when the registry refuses the registration.
    /// </summary>
    public static bool RegisterProvider(IQuotaRewardProvider provider)
    {
        if (provider == null)
        {
            return false;
        }

        // Rewiring here never stacks, because EnsureBridged removes before adding; it keeps
        // exactly one forward in place before this registration can raise its arrival.
        EnsureBridged();
        return ModuleCapabilityRegistry.Register(
            ModuleCapabilities.ForRewardKind(provider.RewardKind), provider);
    }

    /// <summary>Releases <paramref name="provider"/> from the registry for its kind.</summary>
    public static bool UnregisterProvider(IQuotaRewardProvider provider)
    {
        // Short-circuits on null; otherwise the registry receives this provider instance together
        // with the capability key of its kind.
        return provider != null
               && ModuleCapabilityRegistry.Unregister(
                   ModuleCapabilities.ForRewardKind(provider.RewardKind), provider);
    }

    /// <summary>True when a provider of <paramref name="rewardKind"/> is currently active.</summary>
    public static bool IsProviderAvailable(string rewardKind)
    {
        return ModuleCapabilityRegistry.IsAvailable(ModuleCapabilities.ForRewardKind(rewardKind));
    }

    /// <summary>
    /// Offers a grant to its kind's provider and folds every failure shape into Deferred, so the
    /// grant stays pending for a later redelivery.
    /// </summary>
    public static QuotaRewardResult Offer(QuotaRewardGrant grant)
    {
        if (!grant.IsPayable)
        {
            return QuotaRewardResult.Deferred;
        }

        // The lookup key is built from the normalized kind, the same way RegisterProvider builds
        // it from provider.RewardKind.
        if (!ModuleCapabilityRegistry.TryGet(
                ModuleCapabilities.ForRewardKind(grant.RewardKind), out IQuotaRewardProvider provider))
        {
            return QuotaRewardResult.Deferred;
        }

        try
        {
            // A provider's own result, including NoHeadroom, is returned unchanged; only
            // exceptions are rewritten here.
            return provider.TryGrant(grant);
        }
        catch (Exception exception)
        {
            ModuleDiagnostics.Warn(
                $"[QuotaRewards] Provider for '{grant.RewardKind}' threw on action '{grant.ActionId}': "
                + $"{exception.GetType().Name}: {exception.Message}. Treating the grant as deferred so "
                + "it stays pending.");
            return QuotaRewardResult.Deferred;
        }
    }

    /// <summary>
    /// Subscribes this class to the registry's arrival edge (removing first, so repeated wiring
    /// never stacks subscriptions).
    /// </summary>
    private static void EnsureBridged()
    {
        // Removing before adding leaves one subscription no matter how many times this runs.
        ModuleCapabilityRegistry.CapabilityRegistered -= OnCapabilityRegistered;
        ModuleCapabilityRegistry.CapabilityRegistered += OnCapabilityRegistered;
    }

    /// <summary>
    /// Clears the arrival subscribers and re-establishes the registry forward.
    /// </summary>
    public static void ResetForTests()
    {
        // Only this class's subscribers are dropped; the registry forward is then restored, so a
        // test starts with a bridged but silent broker.
        RewardProviderAvailable = null;
        EnsureBridged();
    }

    private static void OnCapabilityRegistered(string capability)
    {
        // Capabilities that are not reward kinds map to an empty kind and are ignored.
        string kind = ModuleCapabilities.RewardKindOf(capability);
        if (kind.Length == 0)
        {
            return;
        }

        // Copying the delegate first gives a fixed invocation list, even if handlers subscribe or
        // unsubscribe while it runs.
        Action<string> handlers = RewardProviderAvailable;
        if (handlers == null)
        {
            return;
        }

        // Each handler is called separately, so an exception in one is logged and the others still
        // receive the kind.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<string>)handler)(kind);
            }
            catch (Exception exception)
            {
                ModuleDiagnostics.Warn(
                    $"[QuotaRewards] Deferred-replay handler for '{kind}' failed: "
                    + $"{exception.GetType().Name}: {exception.Message}");
            }
        }
    }
}

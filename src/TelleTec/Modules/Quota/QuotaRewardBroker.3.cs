/*
 * Routes quota reward grants to whichever provider has registered for the grant's reward kind,
 * using the shared module capability registry as the store. Providers are keyed by
 * ModuleCapabilities.ForRewardKind of their RewardKind. Offer looks one up for each grant and
 * turns an unpayable grant, a missing provider or a throwing provider into Deferred. The
 * registry's CapabilityRegistered event is bridged into RewardProviderAvailable, so callers
 * holding deferred grants can replay them when a provider for that kind appears.
 */
using System;

namespace TelleTec.Modules.Quota
{
    public interface IQuotaRewardProvider
    {
        /// <summary>
        /// Read both when registering and when unregistering to build the capability key, so a
        /// provider should report the same kind for as long as it is registered.
        /// </summary>
        string RewardKind { get; }
        QuotaRewardResult TryGrant(QuotaRewardGrant grant);
    }

    /// <summary>
    /// Static facade over provider registration. This broker owns the grant contract and the provider-available
    /// retry signal.
    /// </summary>
    public static class QuotaRewardBroker
    {
        public static event Action<string> RewardProviderAvailable;

        /// <summary>
        /// Hooks the registry bridge on first use of the type, so RewardProviderAvailable can fire
        /// even for providers that did not register through this class.
        /// </summary>
        static QuotaRewardBroker()
        {
            EnsureBridged();
        }

        /// <summary>
        /// A null provider returns false without touching the registry; otherwise the registry's
        /// own result is returned. The bridge is ensured first so the availability event is wired
        /// before this registration can raise it.
        /// </summary>
        public static bool RegisterProvider(IQuotaRewardProvider provider)
        {
            if (provider == null) return false;
            EnsureBridged();
            return ModuleCapabilityRegistry.Register(ModuleCapabilities.ForRewardKind(provider.RewardKind), provider);
        }

        public static bool UnregisterProvider(IQuotaRewardProvider provider)
        {
            if (provider == null) return false;
            return ModuleCapabilityRegistry.Unregister(ModuleCapabilities.ForRewardKind(provider.RewardKind), provider);
        }

        /// <summary>
        /// True while a provider is registered for rewardKind. This is only a transient probe; a later provider must be observable via
        /// RewardProviderAvailable instead of trusting any one construction or load snapshot.
        /// </summary>
        public static bool IsProviderAvailable(string rewardKind)
        {
            return ModuleCapabilityRegistry.IsAvailable(ModuleCapabilities.ForRewardKind(rewardKind));
        }

        public static QuotaRewardResult Offer(QuotaRewardGrant grant)
        {
            // Unpayable grants never reach a provider and stay pending as Deferred.
            if (!grant.IsPayable) return QuotaRewardResult.Deferred;

            IQuotaRewardProvider provider;
            if (!ModuleCapabilityRegistry.TryGet(ModuleCapabilities.ForRewardKind(grant.RewardKind), out provider))
                return QuotaRewardResult.Deferred;

            // The provider's result passes through unchanged; a throw is logged with Warn on every
            // occurrence, not just once.
            try { return provider.TryGrant(grant); }
            catch (Exception ex)
            {
                ModuleDiagnostics.Warn("[QuotaRewards] Provider for '" + grant.RewardKind + "' threw on action '" + grant.ActionId + "': " +
                    ex.GetType().Name + ": " + ex.Message + ". Treating the grant as deferred so it stays pending.");
                return QuotaRewardResult.Deferred;
            }
        }

        /// <summary>
        /// Removing before adding leaves a single subscription from this method however often it
        /// runs, so one registration raises RewardProviderAvailable once.
        /// </summary>
        static void EnsureBridged()
        {
            // Dedupe (+= duplicates).
            ModuleCapabilityRegistry.CapabilityRegistered -= OnCapabilityRegistered;
            ModuleCapabilityRegistry.CapabilityRegistered += OnCapabilityRegistered;
        }

        public static void ResetForTests()
        {
            // Drops every subscriber, then re-attaches the bridge so the broker keeps listening to
            // the registry.
            RewardProviderAvailable = null;
            EnsureBridged();
        }

        static void OnCapabilityRegistered(string capability)
        {
            string rewardKind = ModuleCapabilities.RewardKindOf(capability);
            // Capabilities that map to no reward kind give an empty kind and are ignored.
            if (rewardKind.Length == 0) return;

            // The delegate is copied before its invocation list is walked, and each handler runs
            // in its own try, so one failing replay does not stop the rest from being told.
            Action<string> handlers = RewardProviderAvailable;
            if (handlers == null) return;

            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { ((Action<string>)handler)(rewardKind); }
                catch (Exception ex)
                {
                    ModuleDiagnostics.Warn("[QuotaRewards] Deferred-replay handler for '" + rewardKind + "' failed: " +
                        ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}

/*
 * Routes reward grants to the provider registered on the shared capability registry for their
 * reward kind. It also relays registrations of reward-kind capabilities to RewardProviderAvailable
 * listeners. Offer does not let a provider fault escape: an unpayable grant, a missing provider or
 * a provider exception all come back as Deferred, so callers keep the action pending. The registry
 * subscription is made in the static constructor and again on each RegisterProvider and test
 * reset. Unsubscribing first keeps a single handler attached.
 */
using System;

namespace TelleTec.Modules.Quota
{
    public static class QuotaRewardBroker
    {
        /// <summary>Raised when a reward kind gains a provider.</summary>
        public static event Action<string>? RewardProviderAvailable;

        static QuotaRewardBroker() => EnsureBridged();

        public static bool RegisterProvider(IQuotaRewardProvider? provider)
        {
            if (provider == null) return false;
            EnsureBridged();
            // The provider is stored under the capability derived from its own RewardKind, which
            // is how Offer finds it through the grant's RewardKind.
            return ModuleCapabilityRegistry.Register(ModuleCapabilities.ForRewardKind(provider.RewardKind), provider);
        }

        public static bool UnregisterProvider(IQuotaRewardProvider? provider)
        {
            if (provider == null) return false;
            return ModuleCapabilityRegistry.Unregister(ModuleCapabilities.ForRewardKind(provider.RewardKind), provider);
        }

        public static bool IsProviderAvailable(string? rewardKind)
            => ModuleCapabilityRegistry.IsAvailable(ModuleCapabilities.ForRewardKind(rewardKind));

        public static QuotaRewardResult Offer(QuotaRewardGrant grant)
        {
            if (!grant.IsPayable)
                return QuotaRewardResult.Deferred;
            // The provider is looked up on every offer, so one registered or replaced later is
            // used from the next call.
            if (!ModuleCapabilityRegistry.TryGet(ModuleCapabilities.ForRewardKind(grant.RewardKind), out IQuotaRewardProvider? provider))
                return QuotaRewardResult.Deferred;

            try
            {
                return provider!.TryGrant(grant);
            }
            catch (Exception e)
            {
                // A crashing provider must not mark the action id as paid; the grant stays pending.
                ModuleDiagnostics.Warn($"[QuotaRewards] Provider for '{grant.RewardKind}' threw on action '{grant.ActionId}': {e.GetType().Name}: {e.Message}. " +
                    "Treating the grant as deferred so it stays pending.");
                return QuotaRewardResult.Deferred;
            }
        }

        private static void EnsureBridged()
        {
            // Idempotent: unsubscribe before subscribing.
            ModuleCapabilityRegistry.CapabilityRegistered -= OnCapabilityRegistered;
            ModuleCapabilityRegistry.CapabilityRegistered += OnCapabilityRegistered;
        }

        /// <summary>Tests only: clears the <see cref="RewardProviderAvailable"/> handlers and
        /// re-establishes the bridge to the registry.</summary>
        public static void ResetForTests()
        {
            RewardProviderAvailable = null;
            EnsureBridged();
        }

        private static void OnCapabilityRegistered(string capability)
        {
            string kind = ModuleCapabilities.RewardKindOf(capability);
            // A registration whose capability maps to an empty reward kind raises nothing.
            if (kind.Length == 0)
                return;
            // Copying the delegate to a local fixes the handler list for this dispatch. Handlers
            // added or removed meanwhile take effect on the next registration.
            Action<string>? handlers = RewardProviderAvailable;
            if (handlers == null)
                return;
            // Iterate by hand rather than Invoke(): one crashing handler must not starve the rest.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<string>)handler)(kind);
                }
                catch (Exception e)
                {
                    ModuleDiagnostics.Warn($"[QuotaRewards] Deferred-replay handler for '{kind}' failed: {e.GetType().Name}: {e.Message}");
                }
            }
        }
    }
}

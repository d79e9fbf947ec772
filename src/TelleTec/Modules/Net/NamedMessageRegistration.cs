using System;
using Unity.Netcode;
using UnityEngine;

namespace TelleTec.Modules.Net
{
    /// <summary>
    /// Pure latch rule for named-message registration. Re-registers only when the
    /// live <see cref="CustomMessagingManager"/> differs from the one the
    /// handlers are currently wired to: a stable manager returns false, a
    /// replaced one returns true so its handlers can be re-wired.
    /// </summary>
    public static class NamedMessageLatch
    {
        public static bool ShouldRelatch(object liveMessagingManager, object latchedMessagingManager)
        {
            return liveMessagingManager != null && !ReferenceEquals(liveMessagingManager, latchedMessagingManager);
        }
    }

    /// <summary>
    /// One named-message handler: the netcode message id and the delegate
    /// Netcode invokes for it on message arrival.
    /// </summary>
    public readonly struct NamedMessageHandler
    {
        private readonly string _messageName;

        public readonly CustomMessagingManager.HandleNamedMessageDelegate Handler;

        /// <summary>The message id, with any surrounding whitespace trimmed.</summary>
        public string MessageName
        {
            get { return _messageName ?? string.Empty; }
        }

        public NamedMessageHandler(string messageName, CustomMessagingManager.HandleNamedMessageDelegate handler)
        {
            _messageName = (messageName ?? string.Empty).Trim();
            Handler = handler;
        }

        /// <summary>True when both the message id and the handler are usable.</summary>
        public bool IsValid
        {
            get { return MessageName.Length > 0 && Handler != null; }
        }
    }

    /// <summary>
    /// Owns one service's named-message handlers and latch.
    /// </summary>
    public sealed class NamedMessageRegistration
    {
        private readonly string _label;
        private readonly NamedMessageHandler[] _handlers;

        private CustomMessagingManager _registeredMessaging;
        private NetworkManager _registeredNetworkManager;

        public NamedMessageRegistration(string label, params NamedMessageHandler[] handlers)
        {
            _label = string.IsNullOrWhiteSpace(label) ? "named messages" : label.Trim();
            _handlers = handlers ?? new NamedMessageHandler[0];
        }

        public event Action<NetworkManager> Registered;
        public event Action<NetworkManager> Unregistering;

        /// <summary>True while handlers are wired to the live messaging manager.</summary>
        public bool IsRegistered
        {
            get { return VerifyLatch(); }
        }

        /// <summary>
        /// The network manager the handlers are currently latched to, or null
        /// when nothing is registered.
        /// </summary>
        public NetworkManager RegisteredNetworkManager
        {
            get { return VerifyLatch() ? _registeredNetworkManager : null; }
        }

        private bool VerifyLatch()
        {
            if (_registeredMessaging == null)
            {
                return false;
            }
            NetworkManager held = _registeredNetworkManager;
            if (held == null || !held.IsListening || !ReferenceEquals(held.CustomMessagingManager, _registeredMessaging))
            {
                ReleaseStaleLatch();
                return false;
            }
            return true;
        }

        private void ReleaseStaleLatch()
        {
            NetworkManager held = _registeredNetworkManager;
            _registeredMessaging = null;
            _registeredNetworkManager = null;
            if (held != null)
            {
                Raise(Unregistering, held, "Unregistering");
            }
        }

        /// <summary>
        /// Wire the handlers to the live network if they are not already. Fires
        /// <see cref="Registered"/> once per newly latched manager and
        /// <see cref="Unregistering"/> before any previously latched one is
        /// released.
        /// </summary>
        /// <returns>True when a fresh registration happened this call.</returns>
        public bool EnsureRegistered()
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || network.CustomMessagingManager == null)
            {
                return false;
            }
            CustomMessagingManager messaging = network.CustomMessagingManager;
            if (!NamedMessageLatch.ShouldRelatch(messaging, _registeredMessaging))
            {
                return false;
            }
            DetachPrevious();
            try
            {
                for (int i = 0; i < _handlers.Length; i++)
                {
                    NamedMessageHandler entry = _handlers[i];
                    if (entry.IsValid)
                    {
                        messaging.RegisterNamedMessageHandler(entry.MessageName, entry.Handler);
                    }
                }
                _registeredMessaging = messaging;
                _registeredNetworkManager = network;
            }
            catch (Exception ex)
            {
                _registeredMessaging = null;
                _registeredNetworkManager = null;
                ModuleDiagnostics.Warn("[NamedMessages] Registering '" + _label + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            Raise(Registered, network, "Registered");
            return true;
        }

        /// <summary>
        /// Unwire the handlers from whatever manager they are latched to.
        /// </summary>
        public void Detach()
        {
            DetachPrevious();
        }

        private void DetachPrevious()
        {
            if (_registeredMessaging == null && _registeredNetworkManager == null)
            {
                return;
            }
            NetworkManager owner = _registeredNetworkManager;
            CustomMessagingManager messaging = _registeredMessaging;
            _registeredMessaging = null;
            _registeredNetworkManager = null;
            if (owner != null)
            {
                Raise(Unregistering, owner, "Unregistering");
            }
            if (messaging == null)
            {
                return;
            }
            for (int i = 0; i < _handlers.Length; i++)
            {
                NamedMessageHandler entry = _handlers[i];
                if (!entry.IsValid)
                {
                    continue;
                }
                try
                {
                    messaging.UnregisterNamedMessageHandler(entry.MessageName);
                }
                catch
                {
                }
            }
        }

        private void Raise(Action<NetworkManager> handlers, NetworkManager network, string channel)
        {
            Action<NetworkManager> local = handlers;
            if (local == null)
            {
                return;
            }
            // Isolate subscribers from one another: a throwing listener must not
            // skip the rest for the same transition.
            Delegate[] subscribers = local.GetInvocationList();
            for (int i = 0; i < subscribers.Length; i++)
            {
                try
                {
                    ((Action<NetworkManager>)subscribers[i]).Invoke(network);
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.Warn("[NamedMessages] '" + _label + "' " + channel + " handler failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}

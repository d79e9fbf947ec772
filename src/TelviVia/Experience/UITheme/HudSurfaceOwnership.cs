/*
 * Decides, for each HUD surface, whether the stock game, ZenririxUi or a registered third-party
 * add-on draws it, and caches the answer per surface. Third-party candidates are registered per
 * surface with an optional loaded check. The active theme, the renderer set and an optional
 * per-surface mode provider feed ResolveOwners, which fills the Owners and ThirdPartyOwners
 * arrays. Lookups resolve lazily without notifying; Resolve, theme changes, renderer changes and
 * later registrations re-resolve and raise OwnershipChanged when any slot changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Equality compares Kind and OwnerId ordinally, so third-party ids that differ only in case
    /// are distinct owners, although RegisterKnownOwner rejects such duplicates case-insensitively.
    /// </summary>
    public readonly struct HudSurfaceOwner : IEquatable<HudSurfaceOwner>
    {
        /// <summary>
        /// The default struct, so Owners and ThirdPartyOwners slots read as Stock before resolution
        /// and after Array.Clear.
        /// </summary>
        public static HudSurfaceOwner Stock => default;

        public static HudSurfaceOwner ZenririxUi =>
            new HudSurfaceOwner(HudSurfaceOwnerKind.ZenririxUi, null);

        public HudSurfaceOwnerKind Kind { get; }
        public string OwnerId { get; }

        private HudSurfaceOwner(HudSurfaceOwnerKind kind, string ownerId)
        {
            Kind = kind;
            OwnerId = ownerId;
        }

        public static HudSurfaceOwner ThirdParty(string ownerId)
        {
            return new HudSurfaceOwner(HudSurfaceOwnerKind.ThirdParty, ownerId);
        }

        public bool Equals(HudSurfaceOwner other)
        {
            return Kind == other.Kind
                && string.Equals(OwnerId, other.OwnerId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is HudSurfaceOwner owner && Equals(owner);
        }

        public override int GetHashCode()
        {
            // Built from the same Kind and ordinal OwnerId that Equals compares, so equal owners
            // hash alike; a null OwnerId contributes 0.
            return ((int)Kind * 397) ^ (OwnerId == null
                ? 0
                : StringComparer.Ordinal.GetHashCode(OwnerId));
        }

        public static bool operator ==(HudSurfaceOwner left, HudSurfaceOwner right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HudSurfaceOwner left, HudSurfaceOwner right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return Kind switch
            {
                HudSurfaceOwnerKind.ZenririxUi => "ZenririxUi",
                HudSurfaceOwnerKind.ThirdParty => "ThirdParty(" + OwnerId + ")",
                _ => "Stock",
            };
        }
    }

    public static class HudSurfaceOwnership
    {
        // One slot per HudSurface value.
        private const int SurfaceCount = 29;

        /// <summary>
        /// Per surface, the candidate third parties in registration order, each with an optional
        /// loaded check; null until the first registration on that surface.
        /// </summary>
        private static readonly List<(HudSurfaceOwner Owner, Func<bool> IsLoaded)>[] KnownOwners =
            new List<(HudSurfaceOwner Owner, Func<bool> IsLoaded)>[SurfaceCount];
        private static readonly HudSurfaceOwner[] Owners =
            new HudSurfaceOwner[SurfaceCount];
        private static readonly HudSurfaceOwner[] ThirdPartyOwners =
            new HudSurfaceOwner[SurfaceCount];
        /// <summary>
        /// Per-surface flag that logs a throwing ModeProvider only once until it next succeeds,
        /// instead of on every resolve.
        /// </summary>
        private static readonly bool[] ModeFailing = new bool[SurfaceCount];
        private static HudTheme _theme = HudTheme.Vanilla;
        /// <summary>
        /// False until the first resolve. Until then, re-resolves after registration or a theme
        /// change are skipped, because the first lookup resolves with the latest state anyway.
        /// </summary>
        private static bool _resolved;

        public static event Action OwnershipChanged;

        public static Func<HudSurface, HudSurfaceMode> ModeProvider { get; set; }

        /// <summary>
        /// Host-owned plugin-load probe, consulted for known owners that
        /// registered no loaded-flag of their own. Leaving it unset treats
        /// those owners as not loaded.
        /// </summary>
        public static Func<string, bool> PluginLoadedProbe { get; set; }

        public static bool RegisterKnownOwner(
            HudSurface surface,
            string ownerId,
            Func<bool> isLoaded = null)
        {
            // The uint cast rejects negative values and values past the last slot in one
            // comparison.
            if ((uint)surface >= SurfaceCount || string.IsNullOrWhiteSpace(ownerId))
            {
                return false;
            }

            var index = (int)surface;
            var owners = KnownOwners[index];
            if (owners == null)
            {
                owners = new List<(HudSurfaceOwner, Func<bool>)>();
                KnownOwners[index] = owners;
            }
            else
            {
                for (var i = 0; i < owners.Count; i++)
                {
                    var known = owners[i];
                    if (string.Equals(
                        known.Owner.OwnerId,
                        ownerId,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // Duplicate registration is a no-op.
                        return false;
                    }
                }
            }

            owners.Add((HudSurfaceOwner.ThirdParty(ownerId), isLoaded));
            if (_resolved)
            {
                // Already resolved: re-resolve so the new owner is considered.
                Resolve();
            }

            return true;
        }

        public static HudSurfaceOwner OwnerOf(HudSurface surface)
        {
            if ((uint)surface >= SurfaceCount)
            {
                return HudSurfaceOwner.Stock;
            }

            if (!_resolved)
            {
                // A first lookup resolves without raising OwnershipChanged, so reading an owner
                // never triggers subscribers.
                ResolveOwners(notify: false);
            }

            return Owners[(int)surface];
        }

        public static bool IsOwnedByZenririxUi(HudSurface surface)
        {
            return OwnerOf(surface).Kind == HudSurfaceOwnerKind.ZenririxUi;
        }

        /// <summary>
        /// The third-party owner of <paramref name="surface"/>, or
        /// <see cref="HudSurfaceOwner.Stock"/> when none resolved.
        /// </summary>
        public static HudSurfaceOwner ThirdPartyOwnerOf(HudSurface surface)
        {
            if ((uint)surface >= SurfaceCount)
            {
                return HudSurfaceOwner.Stock;
            }

            if (!_resolved)
            {
                ResolveOwners(notify: false);
            }

            return ThirdPartyOwners[(int)surface];
        }

        public static void Resolve()
        {
            ResolveOwners(notify: true);
        }

        internal static void OnThemeChanged(HudTheme active)
        {
            _theme = active;
            if (_resolved)
            {
                Resolve();
            }
        }

        internal static void OnRenderersChanged()
        {
            // Only the Immersive theme depends on which surfaces have renderers, so other themes
            // skip the re-resolve.
            if (_resolved && _theme == HudTheme.Immersive)
            {
                Resolve();
            }
        }

        private static void ResolveOwners(bool notify)
        {
            var changed = false;
            for (var i = 0; i < SurfaceCount; i++)
            {
                var surface = (HudSurface)i;
                var themed = IsThemed(surface);
                // Example: under Vanilla every surface is Stock-owned, yet ThirdPartyOwners still
                // lists the first loaded third party for it.
                var owner = themed
                    ? ResolveOwner(surface)
                    : HudSurfaceOwner.Stock;
                if (Owners[i] != owner)
                {
                    Owners[i] = owner;
                    changed = true;
                }

                // An unthemed surface reports the first loaded third party;
                // a themed one reports its resolved owner only when that is
                // a third party.
                var thirdParty = !themed
                    ? FirstLoadedThirdParty(surface)
                    : owner.Kind == HudSurfaceOwnerKind.ThirdParty
                        ? owner
                        : HudSurfaceOwner.Stock;
                if (ThirdPartyOwners[i] != thirdParty)
                {
                    ThirdPartyOwners[i] = thirdParty;
                    changed = true;
                }
            }

            // Set before notifying, so a subscriber that calls OwnerOf reads the new arrays
            // instead of resolving again.
            _resolved = true;
            // Copied to a local so the event cannot become null between the check and the loop.
            var ownershipChanged = OwnershipChanged;
            if (!notify || !changed || ownershipChanged == null)
            {
                return;
            }

            foreach (var subscriber in ownershipChanged.GetInvocationList())
            {
                try
                {
                    ((Action)subscriber)();
                }
                catch (Exception exception)
                {
                    // One failing subscriber must not keep the remaining
                    // subscribers from being notified.
                    Debug.LogWarning($"[TelleTec] HUD surface ownership handler failed: {exception.Message}");
                }
            }
        }

        private static bool IsThemed(HudSurface surface)
        {
            // Vanilla themes no surface, Immersive themes only surfaces that have a renderer, and
            // any other theme themes every surface.
            return _theme != HudTheme.Vanilla
                && (_theme != HudTheme.Immersive
                    || HudThemePackages.RendererFor(surface) != null);
        }

        private static HudSurfaceOwner ResolveOwner(HudSurface surface)
        {
            // Off hands the surface to the stock game and On forces ZenririxUi. Auto, or any other
            // mode, prefers the first loaded third party and falls back to ZenririxUi.
            var mode = ModeOf(surface);
            if (mode == HudSurfaceMode.Off)
            {
                return HudSurfaceOwner.Stock;
            }

            if (mode == HudSurfaceMode.On)
            {
                return HudSurfaceOwner.ZenririxUi;
            }

            var thirdParty = FirstLoadedThirdParty(surface);
            if (thirdParty.Kind != HudSurfaceOwnerKind.ThirdParty)
            {
                return HudSurfaceOwner.ZenririxUi;
            }

            return thirdParty;
        }

        private static HudSurfaceOwner FirstLoadedThirdParty(HudSurface surface)
        {
            var known = KnownOwners[(int)surface];
            if (known == null)
            {
                return HudSurfaceOwner.Stock;
            }

            for (var i = 0; i < known.Count; i++)
            {
                var entry = known[i];
                bool loaded;
                try
                {
                    // A registered check wins; otherwise PluginLoadedProbe decides, and a null
                    // result counts as not loaded.
                    loaded = entry.IsLoaded != null
                        ? entry.IsLoaded()
                        : PluginLoadedProbe?.Invoke(entry.Owner.OwnerId) == true;
                }
                catch (Exception)
                {
                    // A faulting probe is treated as absent.
                    loaded = false;
                }

                if (!loaded)
                {
                    continue;
                }

                // First match wins, in registration order.
                return entry.Owner;
            }

            return HudSurfaceOwner.Stock;
        }

        private static HudSurfaceMode ModeOf(HudSurface surface)
        {
            var provider = ModeProvider;
            if (provider == null)
            {
                // With no provider, every surface is Auto.
                return HudSurfaceMode.Auto;
            }

            var index = (int)surface;
            try
            {
                var mode = provider(surface);
                // Cleared on success so a later failure logs again.
                ModeFailing[index] = false;
                return mode;
            }
            catch (Exception exception)
            {
                if (!ModeFailing[index])
                {
                    ModeFailing[index] = true;
                    Debug.LogWarning(
                        "[TelleTec] HUD surface mode for " + surface
                            + " failed; treating it as Auto: "
                            + exception.Message);
                }

                return HudSurfaceMode.Auto;
            }
        }

        /// <summary>
        /// Returns every static to its starting state, including dropping all registered owners and
        /// OwnershipChanged subscribers.
        /// </summary>
        public static void ResetForTests()
        {
            Array.Clear(KnownOwners, 0, KnownOwners.Length);
            Array.Clear(Owners, 0, Owners.Length);
            Array.Clear(ThirdPartyOwners, 0, ThirdPartyOwners.Length);
            Array.Clear(ModeFailing, 0, ModeFailing.Length);
            ModeProvider = null;
            PluginLoadedProbe = null;
            OwnershipChanged = null;
            _theme = HudTheme.Vanilla;
            _resolved = false;
        }
    }
}

/*
 * Holds the restore fade duration and a vitals HUD surface built from a prefab.
 * HudVitalsPrefabRenderer creates one HudVitalsPrefabAttachment per binding. Each attachment
 * resolves its named roles once in its constructor and keeps them in fields; the IHudVitalsView
 * setters then write to those components. It maps motion cues to animator triggers or the "blink"
 * bool. While the prefab has a Mic role, it hides the game's push-to-talk prompt, and a static
 * holder list keeps the prompt hidden until no listed attachment still holds it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The HUD theme transition fade's settings.
    /// </summary>
    public static class HudTransitionFade
    {
        /// <summary>The restore fade's duration in seconds; zero makes every wave restore instant.</summary>
        public static float Seconds { get; set; } = 0.35f;
    }

    /// <summary>
    /// The prefab renderer for the vitals surface.
    /// </summary>
    public sealed class HudVitalsPrefabRenderer : HudPrefabRenderer
    {
        public HudVitalsPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base("Vitals", source, parent)
        {
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
        {
            // Each binding gets its own attachment, so the last-written values below are kept per
            // instance.
            return new HudVitalsPrefabAttachment(binding);
        }
    }

    /// <summary>
    /// One bound vitals prefab instance: the binding resolves the roles, the view methods write
    /// their inputs, motion cues drive the animator, and the stock push-to-talk prompt stays
    /// hidden while the prefab has its own mic.
    /// </summary>
    internal sealed class HudVitalsPrefabAttachment : HudPrefabAttachment, IHudVitalsView
    {
        /// <summary>
        /// Health below this shows the tick image: SetHealth(99) enables it and SetHealth(100)
        /// hides it.
        /// </summary>
        private const int FullHealth = 100;
        /// <summary>
        /// Shared by all instances: every attachment currently suppressing a push-to-talk prompt,
        /// so a release can tell whether another still needs the same object hidden.
        /// </summary>
        private static readonly List<HudVitalsPrefabAttachment> PushToTalkHolders = new List<HudVitalsPrefabAttachment>();

        private readonly Image _ring;
        private readonly Image _damage;
        private readonly TextMeshProUGUI _hpText;
        private readonly Image _hpTick;
        private readonly TextMeshProUGUI _weight;
        private readonly CanvasGroup _battery;
        private readonly Image _batteryMeter;
        private readonly TextMeshProUGUI _batteryPct;
        private readonly CanvasGroup _utility;
        private readonly Image _utilityIcon;
        private readonly Image _mic;

        // Last-written values: the surface never writes unchanged text, fills, or sprites.
        private int _hp = int.MinValue;
        private float _sprintFill = float.NaN;
        private float _damageFill = float.NaN;
        private string _weightText;
        private float _batteryFill = float.NaN;
        private string _batteryText;
        private Sprite _utilitySprite;
        private bool _utilitySpriteKnown;
        private int _micShown = -1;
        /// <summary>
        /// The prompt object this instance suppresses, or null while it holds none.
        /// </summary>
        private GameObject _pushToTalk;

        internal HudVitalsPrefabAttachment(HudPrefabBinding binding) : base(binding)
        {
            // Silhouette, HitFlash and the Battery/Utility RectTransforms are resolved but not
            // stored. Mic is the only optional role kept, and its absence disables the prompt
            // takeover in ClaimOtherStock.
            _ring = binding.Require<Image>("Ring");
            binding.Require<Image>("Silhouette");
            _damage = binding.Require<Image>("SilhouetteFill");
            binding.Optional<Image>("HitFlash");
            _mic = binding.Optional<Image>("Mic");
            _hpText = binding.RequireText("HpText");
            _hpTick = binding.Require<Image>("HpTick");
            _weight = binding.RequireText("WeightText");
            binding.Require<RectTransform>("Battery");
            _battery = binding.Require<CanvasGroup>("Battery");
            _batteryMeter = binding.Require<Image>("Battery/Meter");
            _batteryPct = binding.RequireText("Battery/Pct");
            binding.Require<RectTransform>("Utility");
            _utility = binding.Require<CanvasGroup>("Utility");
            _utilityIcon = binding.Require<Image>("Utility/Icon");
        }

        // ---- The vitals contract ---------------------------------------------------------------

        public void SetHealth(int hp)
        {
            // _hp starts at int.MinValue, so the first real value always writes. After that, an
            // unchanged value or an attachment that is no longer Alive writes nothing.
            if (hp == _hp || !Alive)
            {
                return;
            }

            _hp = hp;
            // Invariant culture keeps the text locale-independent, e.g. 85 becomes "85 HP".
            _hpText.text = hp.ToString(System.Globalization.CultureInfo.InvariantCulture) + " HP";
            _hpTick.enabled = hp < FullHealth;
        }

        public void SetSprint(float fill)
        {
            WriteFill(_ring, ref _sprintFill, fill);
        }

        public void SetDamage(float missing)
        {
            WriteFill(_damage, ref _damageFill, missing);
        }

        public void SetWeight(string text)
        {
            WriteText(_weight, ref _weightText, text);
        }

        public void SetBattery(bool shown, float fill, string pct)
        {
            // Hiding is done through CanvasGroup alpha, so the meter and text are still written
            // while the battery is invisible.
            WriteAlpha(_battery, shown ? 1f : 0f);
            WriteFill(_batteryMeter, ref _batteryFill, fill);
            WriteText(_batteryPct, ref _batteryText, pct);
        }

        public void SetUtility(bool shown, Sprite icon)
        {
            WriteAlpha(_utility, shown ? 1f : 0f);
            WriteSprite(_utilityIcon, ref _utilitySprite, ref _utilitySpriteKnown, icon);
        }

        public void SetMic(bool on)
        {
            WriteEnabled(_mic, ref _micShown, on);
        }

        // ---- Interactive motion ----------------------------------------------------------------

        protected override void Drive(HudMotionCue cue)
        {
            switch (cue)
            {
                // Damage shares the SmallHit trigger. Any cue not listed makes no animator call.
                case HudMotionCue.Damage:
                case HudMotionCue.SmallHit:
                    Trigger("SmallHit");
                    break;
                case HudMotionCue.CriticalHit:
                    Trigger("CriticalHit");
                    break;
                case HudMotionCue.HealFromCritical:
                    Trigger("HealFromCritical");
                    break;
                case HudMotionCue.GetItem:
                    Trigger("GetItem");
                    break;
                case HudMotionCue.BlinkOn:
                    SetBool("blink", true);
                    break;
                case HudMotionCue.BlinkOff:
                    SetBool("blink", false);
                    break;
            }
        }

        // ---- Layout overlap: the push-to-talk prompt -------------------------------------------

        protected override void ClaimOtherStock(Transform root)
        {
            // ReferenceEquals bypasses Unity's destroyed-object equality, so only a prefab with no
            // Mic role at all skips the takeover.
            if (ReferenceEquals(_mic, null))
            {
                return;
            }

            // A dead attachment gives back whatever prompt it holds instead of claiming one.
            if (!Alive)
            {
                ReleaseOtherStock();
                return;
            }

            // Unity's == treats a destroyed HUD or icon as null, so nothing is claimed while
            // either is gone.
            var hud = HUDManager.Instance;
            var prompt = hud != null ? hud.PTTIcon : null;
            if (prompt == null)
            {
                return;
            }

            var obj = prompt.gameObject;
            // A different prompt object: drop the old claim first, then register as a holder and
            // suppress the new object under the "prefab-theme" key.
            if (!ReferenceEquals(obj, _pushToTalk))
            {
                ReleaseOtherStock();
                _pushToTalk = obj;
                PushToTalkHolders.Add(this);
                HudSuppressionRegistry.SuppressObject(obj, "prefab-theme");
            }
            else if (obj.activeSelf)
            {
                // The stock handler may re-reveal the prompt after its own event; keep it hidden.
                HudSuppressionRegistry.SuppressObject(obj, "prefab-theme");
            }
        }

        protected override void ReleaseOtherStock()
        {
            var obj = _pushToTalk;
            // Reference comparison separates never holding a prompt from holding one that has
            // since been destroyed; the destroyed case must still run the cleanup below.
            if (ReferenceEquals(obj, null))
            {
                return;
            }

            _pushToTalk = null;
            // This instance is removed before the scan, so only other holders can keep the prompt
            // suppressed.
            PushToTalkHolders.Remove(this);
            for (int i = 0; i < PushToTalkHolders.Count; i++)
            {
                if (ReferenceEquals(PushToTalkHolders[i]._pushToTalk, obj))
                {
                    // Another live instance still holds the prompt.
                    return;
                }
            }

            // Unity's != null is false for a destroyed prompt, so only a live object is released
            // directly here.
            if (obj != null)
            {
                HudSuppressionRegistry.ReleaseObject(obj, "prefab-theme");
                return;
            }

            // The destroyed prompt was the last reference: clear its orphaned grant, then let
            // every surviving holder suppress its own prompt once more.
            HudSuppressionRegistry.ReleaseAllObjects("prefab-theme");
            // Holders whose own prompt is also destroyed are skipped by the null check.
            for (int i = 0; i < PushToTalkHolders.Count; i++)
            {
                var holder = PushToTalkHolders[i]._pushToTalk;
                if (holder != null)
                {
                    HudSuppressionRegistry.SuppressObject(holder, "prefab-theme");
                }
            }
        }
    }
}

/*
 * Provides the vitals renderer, which only supplies its attachment type to the base prefab
 * renderer, and that attachment. The attachment writes health, sprint, damage, weight, battery,
 * utility and mic readouts into named prefab nodes, and maps motion cues to named triggers and a
 * bool. Each setter keeps the last value it wrote, so repeated equal writes are skipped. While it
 * is alive and has a Mic node, it also suppresses the stock push-to-talk icon through
 * HudSuppressionRegistry. A static holder list shares that claim between attachments, so the icon
 * returns only when its last holder lets go.
 */
using System.Collections.Generic;
using System.Globalization;
using Debug = UnityEngine.Debug;
using Image = UnityEngine.UI.Image;
using Sprite = UnityEngine.Sprite;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using Transform = UnityEngine.Transform;

namespace TelviVia.Experience.UITheme
{
    // The vitals stub: the same readbacks, written as a ring, a wash of the silhouette,
    // and text. Every fill and string crossing SetSprint/SetDamage/SetBattery is the stock
    // source's job, so vanilla still owns what the prefab now shows.
    public sealed class HudVitalsPrefabRenderer : HudPrefabRenderer
    {
        public HudVitalsPrefabRenderer(IHudPrefabSource source, System.Func<Transform> parent)
            : base("Vitals", source, parent)
        {
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
        {
            // Every attach builds a fresh attachment; the only state shared between them is the
            // static push-to-talk holder list.
            return new HudVitalsPrefabAttachment(binding);
        }
    }

    internal sealed class HudVitalsPrefabAttachment : HudPrefabAttachment, IHudVitalsView
    {
        /// <summary>
        /// Health below this shows the tick; for example, 99 shows it, while 100 and 150 hide it.
        /// </summary>
        const int FullHealth = 100;
        /// <summary>
        /// The tag this attachment's claims carry in HudSuppressionRegistry, which
        /// ReleaseAllObjects drops as a group.
        /// </summary>
        const string SuppressionSource = "prefab-theme";

        private readonly Image _ring;
        private readonly Image _damage;
        private readonly TextMeshProUGUI _hpText;
        private readonly Image _hpTick;
        private readonly TextMeshProUGUI _weight;
        private readonly UnityEngine.CanvasGroup _battery;
        private readonly Image _batteryMeter;
        private readonly TextMeshProUGUI _batteryPct;
        private readonly UnityEngine.CanvasGroup _utility;
        private readonly Image _utilityIcon;
        private readonly Image _mic;

        private string _weightText;
        private string _batteryText;
        private Sprite _utilitySprite;
        private bool _utilitySpriteKnown;
        private UnityEngine.GameObject _pushToTalk;
        // Every attachment holding the stock PTT icon, so one releasing it cannot hand it
        // back while another still holds it.
        private static readonly List<HudVitalsPrefabAttachment> PushToTalkHolders =
            new List<HudVitalsPrefabAttachment>();

        /// <summary>
        /// int.MinValue makes the first SetHealth write through. The NaN fills and the -1 mic state
        /// likewise stand for nothing written yet, and NaN equals no value.
        /// </summary>
        private int _hp = int.MinValue;
        private float _sprintFill = float.NaN;
        private float _damageFill = float.NaN;
        private float _batteryFill = float.NaN;
        private int _micShown = -1;

        internal HudVitalsPrefabAttachment(HudPrefabBinding binding)
            : base(binding)
        {
            _ring = binding.Require<Image>("Ring");
            // Looked up without keeping the result, like HitFlash below; only the stored nodes are
            // written later.
            binding.Require<Image>("Silhouette");
            _damage = binding.Require<Image>("SilhouetteFill");
            binding.Optional<Image>("HitFlash");
            _mic = binding.Optional<Image>("Mic");
            _hpText = binding.RequireText("HpText");
            _hpTick = binding.Require<Image>("HpTick");
            _weight = binding.RequireText("WeightText");
            // Battery is fetched both as a RectTransform and as a CanvasGroup, but only the
            // CanvasGroup is kept, and its alpha shows or hides the whole group.
            binding.Require<UnityEngine.RectTransform>("Battery");
            _battery = binding.Require<UnityEngine.CanvasGroup>("Battery");
            _batteryMeter = binding.Require<Image>("Battery/Meter");
            _batteryPct = binding.RequireText("Battery/Pct");
            binding.Require<UnityEngine.RectTransform>("Utility");
            _utility = binding.Require<UnityEngine.CanvasGroup>("Utility");
            _utilityIcon = binding.Require<Image>("Utility/Icon");
        }

        public void SetHealth(int hp)
        {
            // Skips equal values and a dead attachment; for example, 75 after 75 writes nothing,
            // while 75 after 80 writes "75 HP".
            if (hp == _hp || !Alive) return;
            _hp = hp;
            // The invariant culture keeps the digits independent of the process culture.
            _hpText.text = string.Concat(
                hp.ToString(CultureInfo.InvariantCulture), " HP");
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
            // Fill and text are written even while the battery is hidden, so showing it again
            // shows current values.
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

        protected override void Drive(HudMotionCue cue)
        {
            switch (cue)
            {
                // Damage and SmallHit share one trigger; cues not listed here are ignored.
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

        protected override void ClaimOtherStock(Transform root)
        {
            // Without a Mic node the prefab has nothing standing in for the stock icon, so that
            // icon is left alone.
            if ((object)_mic == null) return;

            // The prefab's mic stands in for the stock push-to-talk icon, which stays
            // suppressed only while this attachment is alive.
            if (!Alive)
            {
                ReleaseOtherStock();
                return;
            }

            var hud = HUDManager.Instance;
            var ptt = hud != null ? hud.PTTIcon : null;
            // A missing HUD manager or a missing icon skips this pass without touching any claim
            // already held.
            if (ptt == null) return;

            var go = ptt.gameObject;
            // Unity's != is used here, so a previously held icon that has since been destroyed
            // compares as different from the live one.
            if (go != _pushToTalk)
            {
                // A new icon object: give up the old one before taking this one.
                ReleaseOtherStock();
                _pushToTalk = go;
                // An attachment is in the holder list exactly while its _pushToTalk is set;
                // ReleaseOtherStock keeps the same pairing.
                PushToTalkHolders.Add(this);
                HudSuppressionRegistry.SuppressObject(go, SuppressionSource);
                return;
            }

            // The stock code may re-enable the icon after this last ran, so a reassert that
            // finds it active again must restamp.
            if (go.activeSelf)
            {
                HudSuppressionRegistry.SuppressObject(go, SuppressionSource);
            }
        }

        protected override void ReleaseOtherStock()
        {
            var go = _pushToTalk;
            // The cast to object tests for a plain C# null, so a held icon that Unity has since
            // destroyed still goes through the release below.
            if ((object)go == null) return;
            _pushToTalk = null;
            PushToTalkHolders.Remove(this);

            // Another holder of the same object keeps it suppressed.
            for (var i = 0; i < PushToTalkHolders.Count; i++)
            {
                // Example: if A and B both hold the icon, A releasing returns here, and the icon
                // stays hidden until B releases too.
                if (ReferenceEquals(PushToTalkHolders[i]._pushToTalk, go)) return;
            }

            // Unity's overloaded check, true only while the icon object still exists.
            if (go != null)
            {
                HudSuppressionRegistry.ReleaseObject(go, SuppressionSource);
                return;
            }

            // The destroyed path has no object left to address: drop this source's
            // suppressions wholesale and restamp every live holder.
            HudSuppressionRegistry.ReleaseAllObjects(SuppressionSource);
            // Other holders whose icons are still alive are restamped, because ReleaseAllObjects
            // just dropped their suppressions too.
            for (var i = 0; i < PushToTalkHolders.Count; i++)
            {
                var held = PushToTalkHolders[i]._pushToTalk;
                if (held != null) HudSuppressionRegistry.SuppressObject(held, SuppressionSource);
            }
        }
    }
}

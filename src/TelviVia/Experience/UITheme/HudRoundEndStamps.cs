/*
 * Crops the all-players-dead overlay picture on the round report according to the active theme, by
 * switching the image to vertical Filled mode. After the game fills the report, the overlay and
 * its row count are held and the cut is applied, and theme or ownership change events reapply the
 * cut to the held overlay. When the round ends the saved stock settings are written back and the
 * held state is dropped. Stock settings are saved only on the first cut, so any number of recuts
 * still restore the image's own settings.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TelleTec;

namespace TelviVia.Experience.UITheme
{
    public static class HudRoundEndStamps
    {
        /// <summary>
        /// With vertical fill, FromTop at 0.68 shows the upper 68 percent of the picture and
        /// FromBottom at 0.32 shows the lower 32 percent.
        /// </summary>
        private const float NoSurvivorsFill = 0.68f;
        private const float ScrapLostFill = 0.32f;

        /// <summary>
        /// These values are Unity's vertical fill origins: 0 is bottom and 1 is top.
        /// </summary>
        private const int FromTop = 1;
        private const int FromBottom = 0;

        private static Image _overlay;
        private static int _rows;

        /// <summary>
        /// True while the stock fields hold the overlay's uncut settings; Restore and Forget clear
        /// it.
        /// </summary>
        private static bool _cut;
        private static Image.Type _stockType;
        private static Image.FillMethod _stockMethod;
        private static int _stockOrigin;
        private static float _stockAmount;

        /// <summary>
        /// When set, the scrap-lost cut is skipped under every theme.
        /// </summary>
        public static bool ScrapLostOwned { get; set; }

        internal static HudTheme Theme
        {
            get { return HudThemePackages.Active?.Theme ?? HudTheme.Vanilla; }
        }

        internal static bool NoSurvivors(HudTheme theme)
        {
            return theme == HudTheme.Vanilla;
        }

        internal static bool ScrapLost(HudTheme theme)
        {
            return !ScrapLostOwned && theme != HudTheme.Immersive;
        }

        internal static void Subscribe()
        {
            // Removing each handler before adding it keeps a single subscription however often
            // Subscribe is called.
            HudThemePackages.Changed -= Reapply;
            HudThemePackages.Changed += Reapply;
            HudSurfaceOwnership.OwnershipChanged -= Reapply;
            HudSurfaceOwnership.OwnershipChanged += Reapply;
        }

        internal static void OnReportFilled(HUDManager hud)
        {
            Image overlay = Overlay(hud);
            // A different overlay than the held one drops the held state without writing anything
            // back to the old image.
            if (overlay == null || !ReferenceEquals(overlay, _overlay)) Forget();
            if (overlay == null) return;
            // A disabled overlay gets any cut undone and is not held, so later theme changes leave
            // it alone.
            if (!overlay.enabled)
            {
                Restore(overlay);
                Forget();
                return;
            }

            _overlay = overlay;
            _rows = HudRoundEndVanillaSource.FilledRows(hud);
            Apply(overlay);
        }

        internal static void EndRound()
        {
            Image overlay = Held();
            if (overlay != null) Restore(overlay);
            Forget();
        }

        private static void Reapply()
        {
            Image overlay = Held();
            if (overlay != null) Apply(overlay);
        }

        private static Image Held()
        {
            // ReferenceEquals catches a field that was never set; Unity's overloaded == then also
            // treats a destroyed image as null, and a HUD that now shows another overlay drops the
            // held one too.
            if (ReferenceEquals(_overlay, null)) return null;
            if (_overlay == null || !ReferenceEquals(_overlay, Overlay(HUDManager.Instance)))
            {
                Forget();
                return null;
            }

            return _overlay;
        }

        private static Image Overlay(HUDManager hud)
        {
            if (hud == null) return null;
            EndOfGameStatUIElements statsUI = hud.statsUIElements;
            return statsUI == null ? null : statsUI.allPlayersDeadOverlay;
        }

        private static void Apply(Image overlay)
        {
            HudTheme theme = Theme;
            bool cutNoSurvivors = NoSurvivors(theme);
            // The scrap-lost cut also requires a vanilla-owned report, or a row count that is
            // handed back to the stock report.
            bool cutScrapLost = ScrapLost(theme)
                && (HudSurfaceOwnership.OwnerOf(HudSurface.RoundReport).Kind == HudSurfaceOwnerKind.Stock
                    || HudRoundEndVanillaSource.HandsToStock(_rows));

            // Both cuts at once restore the whole picture. The vanilla theme alone keeps the upper
            // part, the other case keeps the lower part, and neither case uses fill 0, which hides
            // the picture while the image stays enabled.
            if (cutNoSurvivors && cutScrapLost)
            {
                Restore(overlay);
                return;
            }
            if (cutNoSurvivors)
            {
                Cut(overlay, FromTop, NoSurvivorsFill);
                return;
            }
            if (cutScrapLost)
            {
                Cut(overlay, FromBottom, ScrapLostFill);
                return;
            }
            Cut(overlay, FromTop, 0f);
        }

        private static void Cut(Image overlay, int origin, float amount)
        {
            if (!_cut)
            {
                // The original settings are captured before the first write so that Restore can
                // bring them back.
                _stockType = overlay.type;
                _stockMethod = overlay.fillMethod;
                _stockOrigin = overlay.fillOrigin;
                _stockAmount = overlay.fillAmount;
                _cut = true;
            }

            Write(overlay, Image.Type.Filled, Image.FillMethod.Vertical, origin, amount);
        }

        private static void Restore(Image overlay)
        {
            if (!_cut) return;

            // The flag is cleared before writing, so a second Restore does nothing.
            _cut = false;
            Write(overlay, _stockType, _stockMethod, _stockOrigin, _stockAmount);
        }

        private static void Forget()
        {
            _overlay = null;
            _rows = 0;
            _cut = false;
        }

        private static void Write(Image overlay, Image.Type type, Image.FillMethod method, int origin, float amount)
        {
            overlay.type = type;
            overlay.fillMethod = method;
            overlay.fillOrigin = origin;
            overlay.fillAmount = amount;
        }
    }
}

/*
 * Edits the fill settings of the HUD's all-dead overlay after each round report fill, so only the
 * part the active theme allows is shown. It writes the saved stock settings back when the round
 * ends or the overlay changes. OnReportFilled takes hold of the overlay and the row count and
 * applies the cut. Theme and ownership events reapply the cut to the overlay already held, and
 * EndRound restores and releases it. All state is static and tracks one overlay at a time.
 */
using UnityEngine;
using UnityEngine.UI;
using DunGen;


namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Crops vanilla's all-dead overlay at the end of the round according to the active theme.
    /// </summary>
    /// <remarks>
    /// The overlay image is edited in place, never replaced, and its stock fill settings are
    /// saved on the first cut and restored when the round ends. <see cref="Theme"/> decides the
    /// all-dead clause; the scrap-lost clause is also gated by <see cref="ScrapLostOwned"/> and by
    /// who owns the round report.
    /// </remarks>
    public static class HudRoundEndStamps
    {
        // Vertical fill amounts for the two clauses.
        private const float NoSurvivorsFill = 0.68f;     // top 68% shown
        private const float ScrapLostFill = 0.32f;       // bottom 32% shown

        private const int FromTop = (int)Image.OriginVertical.Top;       // 1 — shown = top slice
        private const int FromBottom = (int)Image.OriginVertical.Bottom; // 0 — shown = bottom slice

        // The overlay image being edited. Held only while a stamp applies and released when it
        // restores, so a scene unload cannot leave it pointing at a destroyed object.
        private static Image _overlay;
        /// <summary>
        /// Filled row count from the last report fill; it decides whether scrap is handed to the
        /// stock report.
        /// </summary>
        private static int _rows;
        /// <summary>
        /// True while the stock fields below hold saved values that have not yet been written back.
        /// </summary>
        private static bool _cut;
        private static Image.Type _stockType;
        private static Image.FillMethod _stockMethod;
        private static int _stockOrigin;
        private static float _stockAmount;

        /// <summary>
        /// Whether another surface owns the scrap-lost clause; when set, that clause is not drawn.
        /// </summary>
        public static bool ScrapLostOwned { get; set; }

        internal static HudTheme Theme => HudThemePackages.Active?.Theme ?? HudTheme.Vanilla;

        /// <summary>
        /// The all-dead clause applies under the <b>Vanilla</b> theme only.
        /// </summary>
        internal static bool NoSurvivors(HudTheme theme) => theme == HudTheme.Vanilla;

        internal static bool ScrapLost(HudTheme theme) => !ScrapLostOwned && theme != HudTheme.Immersive;

        // A theme change or an ownership change reapplies the stamp on the held overlay.
        internal static void Subscribe()
        {
            HudThemePackages.Changed -= Reapply;
            HudThemePackages.Changed += Reapply;
            HudSurfaceOwnership.OwnershipChanged -= Reapply;
            HudSurfaceOwnership.OwnershipChanged += Reapply;
        }

        internal static void OnReportFilled(HUDManager hud)
        {
            var observed = Overlay(hud);
            // A different overlay from the held one drops the old hold without restoring, since
            // the saved stock values describe the old image, not this one.
            if (observed == null || observed != _overlay) Forget();
            if (observed == null) return;

            // A disabled overlay gets its stock settings back and is released, so nothing stays
            // cut while it is hidden.
            if (!observed.enabled)
            {
                Restore(observed);
                Forget();
                return;
            }

            _overlay = observed;
            _rows = HudRoundEndVanillaSource.FilledRows(hud);
            Apply(observed);
        }

        internal static void EndRound()
        {
            var held = Held();
            if (held != null) Restore(held);
            Forget();
        }

        private static void Reapply()
        {
            var held = Held();
            if (held != null) Apply(held);
        }

        private static Image Held()
        {
            var held = _overlay;
            // ReferenceEquals tells a never-held overlay from a destroyed one, which Unity's
            // overloaded == also treats as null. Only the destroyed or replaced case goes on to
            // clear the state.
            if (ReferenceEquals(held, null)) return null;
            if (held == null || held != Overlay(HUDManager.Instance))
            {
                Forget();
                return null;
            }
            return held;
        }

        private static Image Overlay(HUDManager hud)
        {
            if (hud == null) return null;
            var stats = hud.statsUIElements;
            return stats == null ? null : stats.allPlayersDeadOverlay;
        }

        private static void Apply(Image overlay)
        {
            var theme = Theme;
            bool noSurvivors = NoSurvivors(theme);
            // Without a round-report owner the scrap-lost clause stands; otherwise only when the
            // filled rows hand scrap to the stock report.
            bool scrapLost = ScrapLost(theme) && (
                HudSurfaceOwnership.OwnerOf(HudSurface.RoundReport).Kind == HudSurfaceOwnerKind.Absent ||
                HudRoundEndVanillaSource.HandsToStock(_rows));

            // Both clauses give the untouched stock picture; the all-dead clause alone shows the
            // top 68%; the scrap-lost clause alone shows the bottom 32%; neither gives fill 0,
            // which hides the overlay. Under Immersive, for instance, neither clause holds.
            if (noSurvivors && scrapLost) { Restore(overlay); return; }
            if (noSurvivors) { Cut(overlay, FromTop, NoSurvivorsFill); return; }
            if (scrapLost) { Cut(overlay, FromBottom, ScrapLostFill); return; }
            Cut(overlay, FromTop, 0f);
        }

        private static void Cut(Image overlay, int origin, float amount)
        {
            // Stock values are saved on the first cut only, so a reapply never saves an earlier
            // cut as if it were stock.
            if (!_cut)
            {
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

/*
 * Exercises the static facades that modules call: monitor leases, environmental noise, moon
 * exclusion, entrance caching, saves, player lookup, possession drivers, quota notices and unlock
 * gates, finale routes, objectives, presentation, ship power, keypads, JSON, audio loading, enemy
 * pulses, lockdown and several HUD services. Many tests register a small test implementation in
 * ModuleCapabilityRegistry under a capability key, drive the facade, then unregister the same
 * instance. A recurring pattern gives that class a Throws flag, so the test can show the facade
 * falls back to its default answer when the provider throws. The facades keep static state, so
 * tests reset or clear it first and remove what they registered at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TelleTec.Modules;
using TelleTec.Modules.Bundy;
using TelleTec.Modules.Environment;
using TelleTec.Modules.Layout;
using TelleTec.Modules.Monitor;
using TelleTec.Modules.Objectives;
using TelleTec.Modules.Possession;
using TelleTec.Modules.Presentation;
using TelleTec.Modules.Routes;
using TelleTec.Modules.Security;
using TelleTec.Modules.ShipSystems;
using TelleTec.Moons;
using TelleTec.Players;
using TelleTec.Saves;
using UnityEngine;
using Xunit;

namespace TelleTec.Tests
{
    /// <summary>
    /// Shares the CoreScene collection fixture with the other classes marked this way; xUnit runs
    /// one collection's tests serially, so their static registries are not touched concurrently.
    /// </summary>
    [Collection(CoreScene.Collection)]
    public class ModulesTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test here adds another CorePlugin
        /// object once the CoreScene fixture exists.
        /// </summary>
        public ModulesTests(CoreScene scene)
        {
            new GameObject("TelleTec").AddComponent<CorePlugin>();
        }

        [Fact]
        public void MonitorWallLayoutChange_ReappliesTheWinningLease()
        {
            // Reset first so surfaces and leases from other tests take no part, then subscribe so
            // layout notices reach the arbiter.
            MonitorArbiter.ResetForTests();
            MonitorArbiter.SubscribeToShipLayout();
            var surface = new CountingSurface();
            MonitorArbiter.RegisterSurface("layout.monitor", surface);
            MonitorArbiter.Acquire(new MonitorLeaseRequest("layout.owner", "layout.monitor", MonitorPriority.Banner), out _);
            // The baseline is taken after Acquire, since granting the lease already applies it to
            // the surface.
            int applied = surface.Applied;

            // A props-only change is still published, yet the surface is not applied again; only
            // the MonitorWall scope reapplies the winning lease.
            Assert.True(ShipLayoutNotifications.Publish(new ShipLayoutChange("wall rebuilt", ShipLayoutChangeScope.Props)));
            Assert.Equal(applied, surface.Applied);
            Assert.True(ShipLayoutNotifications.Publish(new ShipLayoutChange("wall rebuilt", ShipLayoutChangeScope.MonitorWall)));
            Assert.True(surface.Applied > applied);
            // A change with scope None is refused, and Publish returns false.
            Assert.False(ShipLayoutNotifications.Publish(new ShipLayoutChange("nothing", ShipLayoutChangeScope.None)));
        }

        [Fact]
        public void EnvironmentalNoise_ReachesTheRegisteredListener_AndDropsBlankKinds()
        {
            var listener = new NoiseListener();
            // This passes unless a report succeeds while no listener exists, so it holds whether
            // or not an earlier test left a listener registered.
            Assert.False(EnvironmentalNoise.Report(EnvironmentalNoiseKinds.ShipHorn, 1f, 2f, 3f) && !EnvironmentalNoise.HasListener);
            ModuleCapabilityRegistry.Register(ModuleCapabilities.EnvironmentalNoise, listener);

            // The kind is trimmed and lower-cased before reaching the listener, which therefore
            // records ship_horn; the blank kind is dropped and adds nothing.
            Assert.True(EnvironmentalNoise.Report(" Ship_Horn ", 1f, 2f, 3f));
            Assert.False(EnvironmentalNoise.Report("  ", 1f, 2f, 3f));

            Assert.Equal(new[] { "ship_horn" }, listener.Kinds);
            // Unregistering the same instance keeps later tests from feeding this listener.
            ModuleCapabilityRegistry.Unregister(ModuleCapabilities.EnvironmentalNoise, listener);
        }

        [Fact]
        public void MoonExclusion_ExcludesCompanyMoonsByName_AndSpecialMoonsOnlyWhenAsked()
        {
            // Each level gets one interior flow entry, so only the name and the spawn flag differ
            // between cases.
            SelectableLevel Level(string name, bool spawns)
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.PlanetName = name;
                level.spawnEnemiesAndScrap = spawns;
                level.dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 100 } };
                return level;
            }

            // 71 Gordion is excluded by name even when special moons are not asked for, while 41
            // Experimentation stays in even when they are.
            Assert.True(MoonExclusionRule.IsExcluded(Level("71 Gordion", true), false));
            Assert.False(MoonExclusionRule.IsExcluded(Level("41 Experimentation", true), true));
            // A moon that spawns neither enemies nor scrap is excluded only when the second
            // argument is true; a null level is never excluded.
            Assert.False(MoonExclusionRule.IsExcluded(Level("Quiet Moon", false), false));
            Assert.True(MoonExclusionRule.IsExcluded(Level("Quiet Moon", false), true));
            Assert.False(MoonExclusionRule.IsExcluded(null, true));
        }

        [Fact]
        public void RoundEntrances_StayCachedUntilTheShipGetsReadyToLand_OrOneIsDestroyed()
        {
            // Entrances from other tests may still be in the scene, so counts are compared with
            // the first scan rather than fixed numbers.
            RoundEntranceCache.Clear();
            var first = new GameObject("CachedEntrance").AddComponent<EntranceTeleport>();
            int scanned = RoundEntranceCache.GetOrScan().Length;
            // An entrance made after the first scan stays unseen until the cache is dropped.
            new GameObject("LaterEntrance").AddComponent<EntranceTeleport>();
            Assert.Equal(scanned, RoundEntranceCache.GetOrScan().Length);

            // Getting the ship ready to land clears the cache, so the next call scans again and
            // finds LaterEntrance.
            StartOfRound.Instance.SetShipReadyToLand();
            Assert.Equal(scanned + 1, RoundEntranceCache.GetOrScan().Length);
            new GameObject("ThirdEntrance").AddComponent<EntranceTeleport>();
            // Destroying a cached entrance makes the next call scan again: ThirdEntrance takes the
            // destroyed one's place, so the count stays scanned + 1, whereas only dropping the
            // destroyed entry would give scanned.
            UnityEngine.Object.Destroy(first.gameObject);
            Assert.Equal(scanned + 1, RoundEntranceCache.GetOrScan().Length);
            Assert.DoesNotContain(first, RoundEntranceCache.GetOrScan());
        }

        [Fact]
        public void SaveFiles_RoundTripInTheCurrentSave_AndFallBackToTheDefault()
        {
            // The save name is derived from the game's current save file name, and values are
            // written and read under it.
            GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile2";
            string save = SaveFiles.CurrentSaveName();

            Assert.True(SaveFiles.TrySave("zenririx.quota", 3, save, out _));
            Assert.True(SaveFiles.TryLoad("zenririx.quota", save, 0, out int value, out _));
            Assert.Equal(3, value);
            // A key that was never written still loads successfully and returns the given default,
            // 7.
            Assert.True(SaveFiles.TryLoad("zenririx.absent", save, 7, out int absent, out _));
            Assert.Equal(7, absent);
            // Reading the stored int as a string fails, hands back the supplied default and
            // reports an exception.
            Assert.False(SaveFiles.TryLoad("zenririx.quota", save, "x", out string wrongType, out Exception error));
            Assert.Equal("x", wrongType);
            Assert.NotNull(error);
        }

        [Fact]
        public void PlayerLookup_FindsAPlayerByClientIdAndSlot()
        {
            var first = new GameObject("P0").AddComponent<GameNetcodeStuff.PlayerControllerB>();
            var second = new GameObject("P1").AddComponent<GameNetcodeStuff.PlayerControllerB>();
            // first keeps actualClientId at its default of 0, so only second answers to 5.
            second.actualClientId = 5;
            StartOfRound.Instance.allPlayerScripts = new[] { first, second };

            Assert.Same(second, PlayerLookup.ByActualClientId(5));
            Assert.Null(PlayerLookup.ByActualClientId(9));
            Assert.Same(first, PlayerLookup.BySlot(0));
            // Slot 2 lies past the two-element array and gives null rather than throwing.
            Assert.Null(PlayerLookup.BySlot(2));
        }

        [Fact]
        public void PossessionRegistry_RoutesToTheEnemyTypesDriver_AndRefusesOneWithoutATick()
        {
            // Reset clears drivers registered by other tests before this one adds its own.
            ExternalPossessionRegistry.ResetForTests();
            var ticks = new List<float>();
            // A descriptor with no tick callback is refused when it is constructed; ThrowsAny also
            // accepts subclasses such as ArgumentNullException.
            Assert.ThrowsAny<ArgumentException>(() => new ExternalPossessionDriverDescriptor("Spider", "Spider", null));
            // The tick records only its x value, and canPossess casts the enemy object to string,
            // so the test passes plain strings as enemies.
            Assert.True(ExternalPossessionRegistry.Register(new ExternalPossessionDriverDescriptor(
                "Spider", "Bunker Spider",
                (enemy, id, client, x, y, yaw, pitch, flags, aux, lethal, now, dt) => ticks.Add(x),
                canPossess: enemy => (string)enemy == "calm")));

            // CanPossessEnemy forwards to the driver's predicate: calm passes, angry does not.
            Assert.True(ExternalPossessionRegistry.CanPossessEnemy("Spider", "calm"));
            Assert.False(ExternalPossessionRegistry.CanPossessEnemy("Spider", "angry"));
            ExternalPossessionRegistry.InvokePossessionTick("Spider", "calm", 1, 2, 0.5f, 0f, 0f, 0f, 0, 0, false, 1f, 0.1f);
            // A tick for Hoarder, which has no driver, is dropped, so only the Spider tick's 0.5
            // is recorded.
            ExternalPossessionRegistry.InvokePossessionTick("Hoarder", "calm", 1, 2, 0.7f, 0f, 0f, 0f, 0, 0, false, 1f, 0.1f);
            Assert.Equal(new[] { 0.5f }, ticks);
        }

        [Fact]
        public void BundySummons_AnswerFalseWithoutAProvider_AndIsolateOneThatThrows()
        {
            // Registering null leaves no provider, and the query answers false.
            BundySummonRegistry.Register(null);
            Assert.False(BundySummonRegistry.IsBundyActiveOnMoon());

            var provider = new ThrowingBundy();
            BundySummonRegistry.Register(provider);
            // The provider's exception is caught, and the query still answers false.
            Assert.False(BundySummonRegistry.IsBundyActiveOnMoon());
            // Unregistering another instance of the same type leaves the registered provider in
            // place; only the same instance removes it.
            BundySummonRegistry.Unregister(new ThrowingBundy());
            Assert.Same(provider, BundySummonRegistry.Provider);
            BundySummonRegistry.Unregister(provider);
            Assert.Null(BundySummonRegistry.Provider);
        }

        [Fact]
        public void SecurityLine_ReplacesItsOwnRow_WithoutStackingOrBlankRows()
        {
            // once appends the status row after the two existing lines; twice replaces that row
            // with the inactive one instead of adding a second.
            string once = FacilitySecurityText.WithStatus("Moon: Rend\nWeather: Snow", FacilitySecurityText.Active);
            string twice = FacilitySecurityText.WithStatus(once, FacilitySecurityText.Inactive);

            Assert.Equal("Moon: Rend\nWeather: Snow\nFACILITY SECURITY: INACTIVE", twice);
            // Removing the status row from CRLF text keeps the CRLF separators and leaves no blank
            // line where the row was.
            Assert.Equal("Moon: Rend\r\nWeather: Snow", FacilitySecurityText.WithoutStatus("Moon: Rend\r\nFACILITY SECURITY: ACTIVE\r\nWeather: Snow"));
            // Dropping the weather line leaves Moon: Rend followed by the status row; a blank
            // status then removes the row and its line break.
            Assert.Equal("Moon: Rend", FacilitySecurityText.WithStatus(once.Replace("\nWeather: Snow", ""), ""));
            // A line with more text after ACTIVE is not taken as the status row and comes back
            // unchanged.
            Assert.Equal("FACILITY SECURITY: ACTIVE (soon)", FacilitySecurityText.WithoutStatus("FACILITY SECURITY: ACTIVE (soon)"));
        }

        [Fact]
        public void QuotaPresentation_NotifiesEachChangeOnce_PastAThrowingSubscriber()
        {
            // Reset first so subscribers and the last state from earlier tests do not count.
            ShipPresentationScopes.ResetForTests();
            var seen = new List<bool>();
            Action<bool> throws = _ => throw new InvalidOperationException("subscriber fault");
            Action<bool> records = active => seen.Add(active);
            // The throwing subscriber is added first, so the recording one shows that later
            // subscribers are still called after it throws.
            ShipPresentationScopes.QuotaPresentationChanged += throws;
            ShipPresentationScopes.QuotaPresentationChanged += records;

            // Turning on with quota 3 notifies true, and moving the quota to 4 notifies true
            // again. Repeating (true, 4) notifies nothing, and turning off notifies false, which
            // gives true, true, false.
            ShipPresentationScopes.SetQuotaPresentation(true, 3);
            ShipPresentationScopes.SetQuotaPresentation(true, 4);
            Assert.Equal(4, ShipPresentationScopes.QuotaPresentationQuota);
            ShipPresentationScopes.SetQuotaPresentation(true, 4);
            ShipPresentationScopes.SetQuotaPresentation(false, 0);

            Assert.Equal(new[] { true, true, false }, seen);
            // Turning off also puts the quota back to 0.
            Assert.Equal(0, ShipPresentationScopes.QuotaPresentationQuota);
            ShipPresentationScopes.QuotaPresentationChanged -= throws;
            ShipPresentationScopes.QuotaPresentationChanged -= records;
        }

        [Fact]
        public void QuotaRollover_PublishesEachNewCompletedCountOnce_AndUnlockGatesStayOpenWithoutAGateOrWhenItFaults()
        {
            // Reset clears handlers and the last published count left by other tests.
            TelleTec.Modules.Quota.QuotaRolloverNotifications.ResetForTests();
            var heard = new List<int>();
            TelleTec.Modules.Quota.QuotaRolloverNotifications.QuotaRolloverFinalized += _ => throw new InvalidOperationException("subscriber fault");
            TelleTec.Modules.Quota.QuotaRolloverNotifications.QuotaRolloverFinalized += rollover => heard.Add(rollover.CompletedQuotaCount);
            // Of 2, 2, 1, 3 only 2 and 3 are heard: the repeated 2 and the lower 1 are not newer
            // than the last count, and the throwing handler does not stop the other one.
            foreach (int completed in new[] { 2, 2, 1, 3 })
                TelleTec.Modules.Quota.QuotaRolloverNotifications.PublishQuotaRolloverFinalized(new TelleTec.Modules.Quota.QuotaRolloverFinalized(completed, 0, 0, 0, 0, 0, false));
            Assert.Equal(new[] { 2, 3 }, heard);
            // Reset again so these handlers do not hear rollovers published by later tests.
            TelleTec.Modules.Quota.QuotaRolloverNotifications.ResetForTests();

            // With no gate registered, a feature counts as unlocked.
            Assert.True(TelleTec.Modules.Quota.QuotaUnlockGates.IsFeatureUnlocked("Ship_Upgrade", "teleporter", 0));
            var gate = new UnlockGate();
            ModuleCapabilityRegistry.Register("zenririx.quota.unlocks", gate);
            // Category and id are trimmed and lower-cased before reaching the gate, which unlocks
            // only from 2 completed quotas, so 1 gives false.
            Assert.False(TelleTec.Modules.Quota.QuotaUnlockGates.IsFeatureUnlocked(" Ship_Upgrade ", " teleporter ", 1));
            Assert.Equal(("ship_upgrade", "teleporter"), gate.Asked);
            // A blank stable id is answered as unlocked.
            Assert.True(TelleTec.Modules.Quota.QuotaUnlockGates.IsFeatureUnlocked("ship_upgrade", "  ", 1));
            gate.Throws = true;
            // A gate that throws leaves the feature unlocked, while TryGetUnlockQuota fails with
            // quota 0 even though the gate set 2 before throwing.
            Assert.True(TelleTec.Modules.Quota.QuotaUnlockGates.IsFeatureUnlocked("ship_upgrade", "teleporter", 1));
            Assert.False(TelleTec.Modules.Quota.QuotaUnlockGates.TryGetUnlockQuota("ship_upgrade", "teleporter", out int quota));
            Assert.Equal(0, quota);
            ModuleCapabilityRegistry.Unregister("zenririx.quota.unlocks", gate);
        }

        /// <summary>
        /// Records the last category and id it was asked, unlocks from 2 completed quotas, and
        /// throws from both methods once Throws is set.
        /// </summary>
        private sealed class UnlockGate : TelleTec.Modules.Quota.IQuotaUnlockGate
        {
            public bool Throws;
            public (string, string) Asked;
            public bool IsFeatureUnlocked(string category, string stableId, int completedQuotas)
            {
                Asked = (category, stableId);
                return Throws ? throw new InvalidOperationException("gate") : completedQuotas >= 2;
            }
            public bool TryGetUnlockQuota(string category, string stableId, out int quota)
            {
                quota = 2;
                return Throws ? throw new InvalidOperationException("gate") : true;
            }
        }

        [Fact]
        public void HudCanvasHost_SitsBeneathThePauseMenu_OrJustAboveTheHudWithoutOne()
        {
            // HUDContainer sits inside HudRoot rather than directly on the canvas, and the test
            // expects the host to be placed after that direct child.
            var canvas = new GameObject("HostCanvas").AddComponent<Canvas>();
            GameObject Child(string name)
            {
                var child = new GameObject(name);
                child.transform.SetParent(canvas.transform, false);
                return child;
            }
            var hud = new GameObject("HostHud").AddComponent<HUDManager>();
            hud.HUDContainer = new GameObject("HudInner");
            hud.HUDContainer.transform.SetParent(Child("HudRoot").transform, false);
            Child("Scoreboard");
            var player = new GameObject("HostPlayer").AddComponent<GameNetcodeStuff.PlayerControllerB>();
            GameNetworkManager.Instance.localPlayerController = player;
            // Lists the canvas's direct children in sibling order as one comma-separated string.
            string Order() => string.Join(",", Enumerable.Range(0, canvas.transform.childCount).Select(i => canvas.transform.GetChild(i).name));

            Transform anchor = null;
            // With no pause menu, the host goes just after HudRoot.
            TelleTec.Modules.Hud.VanillaHudCanvasHost.CreateHost("NoMenuHost", canvas, ref anchor);
            Assert.Equal("HudRoot,NoMenuHost,Scoreboard", Order());

            player.quickMenuManager = new GameObject("HostQuickMenu").AddComponent<QuickMenuManager>();
            // The pause menu container is added as a canvas child after Scoreboard, followed by
            // Overlay.
            player.quickMenuManager.menuContainer = Child("PauseMenu");
            Child("Overlay");
            // With a menu present, the new host goes directly before PauseMenu in sibling order,
            // and the ref anchor is set to the pause menu.
            TelleTec.Modules.Hud.VanillaHudCanvasHost.CreateHost("MenuHost", canvas, ref anchor);
            Assert.Equal("HudRoot,NoMenuHost,Scoreboard,MenuHost,PauseMenu,Overlay", Order());
            Assert.Equal("PauseMenu", anchor.name);
        }

        [Fact]
        public void BindingLabel_NamesTheBoundKey_AndSaysUnboundForNoAction()
        {
            // A Use action bound to the left mouse button in the KeyboardAndMouse group becomes
            // the whole project-wide action asset.
            var use = new UnityEngine.InputSystem.InputAction("Use");
            use.bindings.Add(new UnityEngine.InputSystem.InputBinding { path = "<Mouse>/leftButton", groups = "KeyboardAndMouse" });
            UnityEngine.InputSystem.InputSystem.actions = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
            UnityEngine.InputSystem.InputSystem.actions.Actions.Add(use);

            // The lower-case lookup use still finds the Use action, while Jump has no action and
            // yields the Unbound label.
            Assert.Equal("Left Mouse", TelleTec.Bindings.BindingLabel.Of(TelleTec.Bindings.BindingLabel.Vanilla("use")));
            Assert.Equal(TelleTec.Bindings.BindingLabel.Unbound, TelleTec.Bindings.BindingLabel.Of(TelleTec.Bindings.BindingLabel.Vanilla("Jump")));
        }

        /// <summary>
        /// Counts Apply calls so the test can see when a lease is applied again; its snapshot holds
        /// only a fixed string.
        /// </summary>
        private sealed class CountingSurface : IMonitorSurfaceBinding
        {
            public int Applied;
            public object CaptureSnapshot() => "stock";
            public void RestoreSnapshot(object snapshot) { }
            public void Apply(MonitorLease lease) => Applied++;
            public bool IsAvailable => true;
            public MonitorSurfaceInfo Info => new MonitorSurfaceInfo("layout.monitor", MonitorSurfaceBacking.OwnedTexture);
        }

        [Fact]
        public void FinaleRoutes_AnswerAsNoFinale_WithoutAPolicyOrWhenItThrows_AndForwardOtherwise()
        {
            // Without a policy every route is visible and none is blocked. There is no forced
            // route, which is reported as -1 with an empty name.
            Assert.True(FinaleRoutes.IsRouteVisibleInCatalogue(3, null));
            Assert.False(FinaleRoutes.ShouldBlockRouteAttempt(3));
            Assert.False(FinaleRoutes.TryGetForcedRoute(out int route, out string constellation));
            Assert.Equal((-1, ""), (route, constellation));

            var policy = new FinalePolicy { ForcedRoute = 7 };
            // The policy is reached through the capability key zenririx.quota.finale_routes.
            ModuleCapabilityRegistry.Register("zenririx.quota.finale_routes", policy);
            Assert.True(FinaleRoutes.TryGetForcedRoute(out route, out constellation));
            Assert.Equal((7, "Rend"), (route, constellation));
            // Route 2 differs from the forced 7, so the attempt is blocked; the policy's null
            // denial text comes back as an empty string.
            Assert.True(FinaleRoutes.ShouldBlockRouteAttempt(2));
            Assert.Equal("", FinaleRoutes.GetRouteDenialText(2));
            // A negative forced route counts as none, even though the policy still returns true.
            policy.ForcedRoute = -1;
            Assert.False(FinaleRoutes.TryGetForcedRoute(out route, out _));
            // Once the policy throws, the catalogue answer falls back to visible and the finale
            // counts as inactive.
            policy.Throws = true;
            Assert.True(FinaleRoutes.IsRouteVisibleInCatalogue(3, null));
            Assert.False(FinaleRoutes.IsFinaleActive);
            ModuleCapabilityRegistry.Unregister("zenririx.quota.finale_routes", policy);
        }

        [Fact]
        public void Objectives_ComeFromTheRegisteredDirectory_SignalsAskedByNormalisedId_FaultsGiveNothing()
        {
            // One test class serves both the objective and the escalation capability keys.
            var directory = new Objectives();
            // Nothing is registered yet, so the list is empty.
            Assert.Empty(ObjectiveDirectory.GetActiveObjectives());
            ModuleCapabilityRegistry.Register("zenririx.objectives", directory);
            ModuleCapabilityRegistry.Register("zenririx.escalations", directory);

            ObjectiveDescriptor objective = Assert.Single(ObjectiveDirectory.GetActiveObjectives());
            // Progress 1 of 3 is not complete, and an incomplete objective with that total
            // projects to the Tally kind.
            Assert.Equal(("Collect samples", false, ObjectiveKinds.Tally), (objective.Text, objective.IsComplete, ObjectiveKinds.Project(false, objective.Total)));
            Assert.Equal(4, ObjectiveDirectory.GetObjectiveRevision());
            // The signal id is trimmed and lower-cased, which matches the exact alarm_on check in
            // the test class; a blank id is refused.
            Assert.True(ObjectiveDirectory.HasEscalationSignal(" Alarm_On "));
            Assert.False(ObjectiveDirectory.HasEscalationSignal("  "));
            // With the directory throwing, objectives come back empty and the escalation inactive,
            // instead of the exception reaching the caller.
            directory.Throws = true;
            Assert.Empty(ObjectiveDirectory.GetActiveObjectives());
            Assert.False(ObjectiveDirectory.GetActiveEscalation().IsActive);
            ModuleCapabilityRegistry.Unregister("zenririx.objectives", directory);
            ModuleCapabilityRegistry.Unregister("zenririx.escalations", directory);
        }

        [Fact]
        public void HudSuppression_HidesAGroupWhileAnyHolderHoldsIt_AndHandsBackItsAlpha()
        {
            // Two holders suppress the same group: alpha drops to 0 and the holder count is 2.
            var group = new GameObject("SuppressedHud").AddComponent<CanvasGroup>();
            group.alpha = 0.8f;

            TelviVia.Experience.UITheme.HudSuppressionRegistry.Suppress(group, "theme");
            TelviVia.Experience.UITheme.HudSuppressionRegistry.Suppress(group, "station");
            Assert.Equal((0f, 2), (group.alpha, TelviVia.Experience.UITheme.HudSuppressionRegistry.HolderCount(group)));
            // Release reports false while another holder remains, and alpha stays 0; the last
            // release returns true and restores the 0.8 held before suppression.
            Assert.False(TelviVia.Experience.UITheme.HudSuppressionRegistry.Release(group, "theme"));
            Assert.Equal(0f, group.alpha);
            Assert.True(TelviVia.Experience.UITheme.HudSuppressionRegistry.Release(group, "station"));
            Assert.Equal(0.8f, group.alpha);
            Assert.False(TelviVia.Experience.UITheme.HudSuppressionRegistry.IsSuppressed(group));

            // An emergency restore keeps a theme's claim, and its fade runs on to the held alpha.
            var themed = new GameObject("ThemedHud").AddComponent<CanvasGroup>();
            themed.alpha = 1f;
            TelviVia.Experience.UITheme.HudSuppressionRegistry.Suppress(themed, "prefab-theme", null, 1f);
            TelviVia.Experience.UITheme.HudSuppressionRegistry.AdvanceFades(0.5f);
            TelviVia.Experience.UITheme.HudSuppressionRegistry.ForceRestoreAll("test");
            TelviVia.Experience.UITheme.HudSuppressionRegistry.AdvanceFades(1f);
            Assert.Equal(0f, themed.alpha);
            // Releasing the theme's claim at the end keeps it from holding the group into later
            // tests.
            TelviVia.Experience.UITheme.HudSuppressionRegistry.Release(themed, "prefab-theme");
        }

        [Fact]
        public void Presentation_RejectsEmptyRequests_AnswersNoSurfaceWithoutAProvider_AndForwardsNormalisedIds()
        {
            // The surface id carries spaces and mixed case so that normalisation is exercised.
            var request = new PresentationRequest("alert-1", " HUD.Center_Alert ", "example", "Power restored");
            // An empty body is rejected, and with no provider registered a valid request reports
            // NoSurface.
            Assert.Equal(PresentationOutcome.Rejected, PresentationBroker.Present(new PresentationRequest("alert-1", "hud.center_alert", "example", "")));
            Assert.Equal(PresentationOutcome.NoSurface, PresentationBroker.Present(request));

            var provider = new Presenter();
            ModuleCapabilityRegistry.Register("zenririx.presentation", provider);
            // IsPresenting is asked with the same padded id, and the provider matches surface ids
            // exactly, so the stored and the asked ids must come through in the same form.
            Assert.Equal(PresentationOutcome.Presented, PresentationBroker.Present(request));
            Assert.True(PresentationBroker.IsPresenting(" HUD.Center_Alert "));
            // Dismissing by request id removes the entry, so the center alert surface no longer
            // reports as presenting.
            PresentationBroker.Dismiss("alert-1");
            Assert.False(PresentationBroker.IsPresenting(PresentationSurfaces.CenterAlert));
            ModuleCapabilityRegistry.Unregister("zenririx.presentation", provider);
        }

        [Fact]
        public void SplitConfigImport_CopiesMappedLegacyValuesOnce_AndLetsDestinationValuesWin()
        {
            // Both files live in BepInEx's config folder, and the destination already holds
            // BonusCredits = 80.
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            string legacy = Path.Combine(BepInEx.Paths.ConfigPath, "Legacy.Import.cfg");
            string destination = Path.Combine(BepInEx.Paths.ConfigPath, "Split.Import.cfg");
            File.WriteAllText(legacy, "[Quota]\nRolloverDays = 4\nBonusCredits = 50\n[Other]\nUnrelated = 1\n");
            File.WriteAllText(destination, "[Quota]\nBonusCredits = 80\n");
            // Keys in the Quota section map to the same section and key, every other section maps
            // to null, and the filter passes only Quota.
            var source = new TelleTec.Configuration.SplitConfigImportSource("Legacy.Import.cfg",
                (section, key) => section == "Quota" ? new TelleTec.Configuration.SplitConfigTarget("Quota", key) : null,
                section => section == "Quota");

            // The first import copies RolloverDays = 4, keeps the destination's 80 over the legacy
            // 50, and leaves out the Other section.
            TelleTec.Configuration.SplitConfigImporter.ImportOnceSafely(null, null, "test", "Split.Import.cfg", source);
            string imported = File.ReadAllText(destination);
            // Changing the legacy file and importing again leaves the destination as it was,
            // because the import runs once.
            File.WriteAllText(legacy, "[Quota]\nRolloverDays = 9\n");
            TelleTec.Configuration.SplitConfigImporter.ImportOnceSafely(null, null, "test", "Split.Import.cfg", source);

            Assert.Contains("RolloverDays = 4", imported);
            Assert.Contains("BonusCredits = 80", imported);
            Assert.DoesNotContain("BonusCredits = 50", imported);
            Assert.DoesNotContain("Unrelated", imported);
            Assert.Equal(imported, File.ReadAllText(destination));
        }

        private sealed class Presenter : IPresentationProvider
        {
            /// <summary>
            /// Maps each request id to its surface id, so Dismiss removes by request while
            /// IsPresenting searches by surface.
            /// </summary>
            private readonly Dictionary<string, string> _shown = new Dictionary<string, string>();
            public PresentationOutcome Present(PresentationRequest request)
            {
                _shown[request.RequestId] = request.SurfaceId;
                return PresentationOutcome.Presented;
            }
            public void Dismiss(string requestId) => _shown.Remove(requestId);
            public bool IsPresenting(string surfaceId) => _shown.ContainsValue(surfaceId);
        }

        [Fact]
        public void ShipPower_IsOnlineWithoutAPowerRuntime_FollowsOneThatIsInstalled_AndStaysOnlineWhenItFaults()
        {
            // With no power runtime, the ship reads as online with an unbroken battery.
            Assert.Equal((true, false), (ShipSystemsServices.IsShipPowerOnline, ShipSystemsServices.IsBatteryBroken));
            var power = new ShipPower();
            ModuleCapabilityRegistry.Register("zenririx.shipsystems.power", power);
            // An installed runtime's answers are passed through: offline and broken.
            Assert.Equal((false, true), (ShipSystemsServices.IsShipPowerOnline, ShipSystemsServices.IsBatteryBroken));
            power.Throws = true;
            // When the runtime throws, both readings fall back to online and not broken.
            Assert.Equal((true, false), (ShipSystemsServices.IsShipPowerOnline, ShipSystemsServices.IsBatteryBroken));
            ModuleCapabilityRegistry.Unregister("zenririx.shipsystems.power", power);
        }

        private sealed class ShipPower : IShipPowerStatusProvider
        {
            public bool Throws;
            public bool IsRestoreObjectiveActive => true;
            public bool IsBatteryBroken => Throws ? throw new InvalidOperationException("battery") : true;
            public bool IsShipPowerOnline => Throws ? throw new InvalidOperationException("power") : false;
            public bool IsRestoreRecoveryActionableInOrbit => false;
            public string RestoreRecoveryObjectiveText => "";
            public bool IsAnyPlayerHoldingRestoreItem => false;
        }

        [Fact]
        public void HudVisibility_FollowsTheLiveProbe_FallsBackToThePublishedReading_AndResetsToVisible()
        {
            // Reset before subscribing so earlier state does not change the events heard.
            TelleTec.Modules.Hud.GameplayUiVisibilitySignal.ResetForTests();
            var heard = new List<bool>();
            TelleTec.Modules.Hud.GameplayUiVisibilitySignal.Changed += heard.Add;

            // The second identical Set raises no event, so only one false is heard.
            TelleTec.Modules.Hud.GameplayUiVisibilitySignal.Set(false);
            TelleTec.Modules.Hud.GameplayUiVisibilitySignal.Set(false);
            // A live probe overrides the published false, and reading it raises no event.
            TelleTec.Modules.Hud.GameplayUiVisibilitySignal.InstallLiveProbe(() => true);
            Assert.True(TelleTec.Modules.Hud.GameplayUiVisibilitySignal.IsVisible);
            // A probe that throws falls back to the published reading, false.
            TelleTec.Modules.Hud.GameplayUiVisibilitySignal.InstallLiveProbe(() => throw new InvalidOperationException("probe"));
            Assert.False(TelleTec.Modules.Hud.GameplayUiVisibilitySignal.IsVisible);
            // Reset returns the signal to visible and announces true, giving false, true in all.
            TelleTec.Modules.Hud.GameplayUiVisibilitySignal.Reset();

            Assert.True(TelleTec.Modules.Hud.GameplayUiVisibilitySignal.IsVisible);
            Assert.Equal(new[] { false, true }, heard);
            TelleTec.Modules.Hud.GameplayUiVisibilitySignal.ResetForTests();
        }

        /// <summary>
        /// Forces a configurable route on Rend and blocks every other index. It gives a null denial
        /// text and throws from the finale and catalogue queries once Throws is set.
        /// </summary>
        private sealed class FinalePolicy : IFinaleRoutePolicy
        {
            public int ForcedRoute;
            public bool Throws;
            public bool IsFinaleActive => Throws ? throw new InvalidOperationException("finale") : true;
            public void EnsureCatalogueFilterInstalled() { }
            public bool TryGetForcedRoute(out int routeIndex, out string constellationName)
            {
                (routeIndex, constellationName) = (ForcedRoute, "Rend");
                return true;
            }
            public bool IsRouteVisibleInCatalogue(int routeIndex, object level) => Throws ? throw new InvalidOperationException("catalogue") : false;
            public bool IsHiddenConstellationName(string displayName) => false;
            public bool IsHiddenMoonName(string moonName) => false;
            public bool ShouldBlockRouteAttempt(int requestedLevelIndex) => requestedLevelIndex != ForcedRoute;
            public string GetRouteDenialText(int requestedLevelIndex) => null;
        }

        /// <summary>
        /// Serves one incomplete objective, a fixed revision of 4 and an active alarm escalation,
        /// and throws from both queries once Throws is set; HasSignal compares exactly with
        /// alarm_on.
        /// </summary>
        private sealed class Objectives : IObjectiveDirectory, IEscalationDirectory
        {
            public bool Throws;
            public IReadOnlyList<ObjectiveDescriptor> GetActiveObjectives() =>
                Throws ? throw new InvalidOperationException("objectives") : new[] { new ObjectiveDescriptor(" samples ", "Collect samples", 1, 3) };
            public int ObjectiveRevision => 4;
            public EscalationDescriptor GetActiveEscalation() => Throws ? throw new InvalidOperationException("escalation") : new EscalationDescriptor("alarm", "Alarm", true);
            public bool HasSignal(string signalId) => signalId == "alarm_on";
        }

        /// <summary>
        /// Records the kind of each noise it receives and accepts it.
        /// </summary>
        private sealed class NoiseListener : IEnvironmentalNoiseService
        {
            public readonly List<string> Kinds = new List<string>();
            public bool Report(EnvironmentalNoiseEvent noise)
            {
                Kinds.Add(noise.NoiseKind);
                return true;
            }
        }

        /// <summary>
        /// Throws from every member, so the registry's handling of a throwing provider can be
        /// checked.
        /// </summary>
        private sealed class ThrowingBundy : IBundySummonProvider
        {
            public bool IsBundyActiveOnMoon() => throw new InvalidOperationException("no moon");
            public bool TryResolvePortalSpotNear(Vector3 origin, GameNetcodeStuff.PlayerControllerB activator, out BundyPortalSpot spot) => throw new InvalidOperationException();
            public bool TrySummonBundyAtPortal(BundyPortalSpot spot, GameNetcodeStuff.PlayerControllerB huntedTarget) => throw new InvalidOperationException();
        }
    }
}

namespace TelleTec.Tests
{
    using GameNetcodeStuff;
    using TelviVia.Facility.Stash;

    [Collection(CoreScene.Collection)]
    public class StashKeypadTests
    {
        [Fact]
        public void KeypadButton_ForwardsPressesOnlyWhileTheClientTakesThem()
        {
            // The client takes presses until Locked is set and supplies the hover tip text.
            var client = new KeypadClient();
            var keypad = new GameObject("Keypad").AddComponent<CompanyStashKeypadInteractor>();
            keypad.Client = client;
            var buttonObject = new GameObject("Button7");
            buttonObject.AddComponent<BoxCollider>();
            var button = buttonObject.AddComponent<CompanyStashKeypadButton>();
            button.Owner = keypad;
            button.Button = 7;
            // One frame of 1/60 s passes before the trigger is fetched, and the test expects the
            // button to have added an InteractTrigger to its object by then.
            Time.Advance(1f / 60f);
            var trigger = buttonObject.GetComponent<InteractTrigger>();
            var player = new GameObject("Presser").AddComponent<PlayerControllerB>();

            // Interacting forwards button 7 to the client, and the hover tip comes from the
            // client's tip for that button.
            trigger.Interact(player.transform);
            Assert.Equal(new[] { 7 }, client.Pressed);
            Assert.Equal("Enter 7", trigger.hoverTip);

            // After locking, RefreshState makes the trigger ignore the press, and the disabled tip
            // shows the fixed unavailable text because the client's disabled tip is blank.
            client.Locked = true;
            button.RefreshState();
            trigger.Interact(player.transform);
            Assert.Equal(new[] { 7 }, client.Pressed);
            Assert.Equal("[ Keypad unavailable ]", trigger.disabledHoverTip);
        }

        /// <summary>
        /// Reports itself interactable until Locked, records each press and gives blank texts apart
        /// from the button tip.
        /// </summary>
        private sealed class KeypadClient : ICompanyStashKeypadClient
        {
            public readonly List<int> Pressed = new List<int>();
            public bool Locked;
            public bool IsKeypadInteractable() => !Locked;
            public bool HasLocalKeypadInput => true;
            public string GetKeypadButtonTip(int button) => "Enter " + button;
            public string GetKeypadDisabledTip() => string.Empty;
            public void PressKeypadButtonLocally(int button, PlayerControllerB player) => Pressed.Add(button);
            public string GetKeypadLockedDisplayText() => string.Empty;
            public CompanyStashKeypadDisplayState GetKeypadLockedDisplayState() => CompanyStashKeypadDisplayState.Normal;
            public bool AllowsFallbackDisplayText => true;
            public bool AllowsFallbackButtonVisuals => true;
            public string MissingButtonVisualsWarning => string.Empty;
        }
    }
}

namespace TelleTec.Tests
{
    using TelviVia.Core;

    public class ZENRIRIXJsonTests
    {
        [Fact]
        public void ParseThenWrite_KeepsKeyOrderAndValues_AndRejectsNonObjectsAndBrokenText()
        {
            // Keys b then a are written back in that order, not sorted, and the escaped quotes
            // inside the name survive the round trip.
            ZENRIRIXJsonObject root = ZENRIRIXJson.Parse("{ \"b\": [1, 2.5, true, null], \"a\": { \"name\": \"Rend \\\"7\\\"\" } }");

            Assert.Equal("{\"b\":[1,2.5,true,null],\"a\":{\"name\":\"Rend \\\"7\\\"\"}}", ZENRIRIXJson.Write(root, prettyPrint: false));
            // Pretty printing uses four-space indentation, newline separators and a space after
            // each colon, with one array element per line.
            Assert.Equal("{\n    \"b\": [\n        1,\n        2.5,\n        true,\n        null\n    ],\n    \"a\": {\n        \"name\": \"Rend \\\"7\\\"\"\n    }\n}", ZENRIRIXJson.Write(root));
            // An array root parses as JSON yet is refused with that message, and truncated text
            // makes Parse return null.
            Assert.False(ZENRIRIXJson.TryParse("[1, 2]", out _, out string notObject));
            Assert.Equal("document root is not a JSON object", notObject);
            Assert.Null(ZENRIRIXJson.Parse("{ \"a\": "));
        }
    }
}

namespace TelleTec.Tests
{
    using System.IO;
    using TelviVia.Facility.Shared;

    [Collection(CoreScene.Collection)]
    public class FacilityAudioTests
    {
        [Fact]
        public void AudioRequest_LoadsTheFileBesideThePlugin_ThenAnswersFromTheCache()
        {
            new GameObject("TelleTec").AddComponent<CorePlugin>();
            // The file is written to an Audio folder beside the test assembly, where the loader is
            // expected to find it.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(FacilityAudioTests).Assembly.Location), "Audio");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "test-alarm.ogg"), new byte[] { 1, 2, 3 });
            var owner = new GameObject("AudioOwner").AddComponent<OwnerBehaviour>();
            var clips = new List<AudioClip>();

            // Both requests for the same file are answered with one cached clip, named ZENRIRIX_
            // plus the file name without extension. The missing file gives no callback, only a log
            // line, so two clips arrive in all.
            FacilityAudioClipLoader.Request(owner, "test-alarm.ogg", clips.Add);
            FacilityAudioClipLoader.Request(owner, "test-alarm.ogg", clips.Add);
            FacilityAudioClipLoader.Request(owner, "test-missing.ogg", clips.Add);

            Assert.Equal(2, clips.Count);
            Assert.Equal("ZENRIRIX_test-alarm", clips[0].name);
            Assert.Same(clips[0], clips[1]);
            Assert.Contains(Logger.Lines, l => l.Contains("Missing facility audio 'test-missing.ogg'"));
        }

        private sealed class OwnerBehaviour : MonoBehaviour
        {
        }
    }
}

namespace TelleTec.Tests
{
    using GameNetcodeStuff;
    using TelviVia.Facility.Lockdown;

    [Collection(CoreScene.Collection)]
    public class SecurityPulseTests
    {
        [Fact]
        public void Pulse_AimsInteriorMonstersAtTheNearestPlayerInside_OncePerCooldown_UnlessAimedAtASpot()
        {
            // The test makes sure a NetworkManager is running as server, starting a host only when
            // none is.
            if (!(Unity.Netcode.NetworkManager.Singleton?.IsServer ?? false))
                new GameObject("PulseHost").AddComponent<Unity.Netcode.NetworkManager>().StartHost();
            StartOfRound round = StartOfRound.Instance ?? new GameObject("PulseRound").AddComponent<StartOfRound>();
            // The round's player list is saved here and put back at the end.
            PlayerControllerB[] before = round.allPlayerScripts;
            PlayerControllerB Player(float x, bool inside)
            {
                var player = new GameObject("PulsePlayer").AddComponent<PlayerControllerB>();
                player.transform.position = new Vector3(x, -300f, 0f);
                (player.isPlayerControlled, player.isInsideFactory) = (true, inside);
                return player;
            }
            // Inside players stand at x = 50 and 20 and an outside one at 5. Seen from the monster
            // at the origin, the outside player is nearest, but only inside players count, so the
            // pulse aims at 20.
            round.allPlayerScripts = new[] { Player(50f, true), Player(5f, false), Player(20f, true) };
            var monster = new GameObject("Monster").AddComponent<EnemyAI>();
            var outside = new GameObject("OutsideMonster").AddComponent<EnemyAI>();
            outside.isOutside = true;
            TelviVia.Facility.Security.EnemyLocationPulseService.ResetRunState();

            TelviVia.Facility.Security.EnemyLocationPulseService.PulseEnemies(new[] { monster, outside }, 100f);
            Assert.Equal(new Vector3(20f, -300f, 0f), monster.destination);
            // The monster marked isOutside is not sent anywhere.
            Assert.False(outside.moveTowardsDestination);
            // At t = 110, 10 s later and with the x = 20 player now outside, the target stays put,
            // so the cooldown is still running. At t = 120 it has ended, and the monster is
            // re-aimed at the only inside player, x = 50.
            round.allPlayerScripts[2].isInsideFactory = false;
            TelviVia.Facility.Security.EnemyLocationPulseService.PulseEnemies(new[] { monster }, 110f);
            Assert.Equal(new Vector3(20f, -300f, 0f), monster.destination);
            TelviVia.Facility.Security.EnemyLocationPulseService.PulseEnemies(new[] { monster }, 120f);
            Assert.Equal(new Vector3(50f, -300f, 0f), monster.destination);

            // Aiming at a spot moves only the interior monster, so one is counted; a plain pulse
            // at t = 150, 29 s later, leaves the spot destination in place.
            Assert.Equal(1, TelviVia.Facility.Security.EnemyLocationPulseService.PulseEnemiesToward(new[] { monster, outside }, Vector3.zero, 121f, 60f));
            TelviVia.Facility.Security.EnemyLocationPulseService.PulseEnemies(new[] { monster }, 150f);
            Assert.Equal(Vector3.zero, monster.destination);
            round.allPlayerScripts = before;
        }
    }

    public class ContainmentTests
    {
        [Fact]
        public void Lockdown_BlocksEntranceTeleports_UntilItEnds()
        {
            new GameObject("TelleTec").AddComponent<CorePlugin>();
            var player = new GameObject("Walker").AddComponent<PlayerControllerB>();
            (GameNetworkManager.Instance ?? new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>()).localPlayerController = player;
            var entrance = new GameObject("MainEntrance").AddComponent<EntranceTeleport>();
            entrance.isEntranceToBuilding = true;
            entrance.entrancePoint = new GameObject("Inside").transform;
            entrance.entrancePoint.position = new Vector3(0f, -200f, 0f);

            // While lockdown is active, the entrance teleport leaves the player outside; once it
            // ends, the player arrives inside at the entrance point's height, y = -200.
            LockdownGates.Active = true;
            entrance.TeleportPlayer();
            Assert.False(player.isInsideFactory);

            LockdownGates.Active = false;
            entrance.TeleportPlayer();
            Assert.True(player.isInsideFactory);
            Assert.Equal(-200f, player.transform.position.y);
        }
    }
}

namespace TelleTec.Tests
{
    using TelviVia.Experience.UITheme;

    [Collection(CoreScene.Collection)]
    public class RoundEndRankTests
    {
        [Fact]
        public void LevelUpDuringTheRoundEnd_IsRecordedForTheReport_AndClearedWhenTheShipLeaves()
        {
            new GameObject("TelleTec").AddComponent<CorePlugin>();
            var hud = new GameObject("RankHud").AddComponent<HUDManager>();
            hud.playerLevels = new[]
            {
                new PlayerLevel { levelName = "Intern", XPMin = 0, XPMax = 50 },
                new PlayerLevel { levelName = "Part-timer", XPMin = 50, XPMax = 100 },
                new PlayerLevel { levelName = "Employee", XPMin = 100, XPMax = 200 },
            };
            // Starting at 40 XP in Intern (0 to 50), a smooth gain of 25 ends at 65 in Part-timer,
            // index 1. The next level, Employee, starts at 100, leaving 100 - 65 = 35, and the
            // change of level counts as a promotion.
            hud.localPlayerXP = 40;

            hud.SetPlayerLevelSmoothly(25);
            HudRoundEndRank.Read("Part-timer", out int gain, out int tier, out string next, out int remaining, out bool promoted);
            Assert.Equal((25, 1, "Employee", 35, true), (gain, tier, next, remaining, promoted));

            // Leaving the ship clears the recorded change, so the read gives its empty values.
            StartOfRound.Instance.ShipLeave();
            HudRoundEndRank.Read("Part-timer", out gain, out tier, out next, out remaining, out promoted);
            Assert.Equal((0, -1, null, -1, false), (gain, tier, next, remaining, promoted));

            // A plain level update with no gain reports no promotion, and Intern gives index 0.
            hud.SetPlayerLevel(false, false, false);
            HudRoundEndRank.Read("Intern", out gain, out tier, out _, out _, out promoted);
            Assert.Equal((0, 0, false), (gain, tier, promoted));
        }

        [Fact]
        public void ReportRows_PackPastBlankSlots_WithTheirStateAndNotesWithoutHeadings()
        {
            TMPro.TextMeshProUGUI Label(string text)
            {
                var label = new GameObject("ReportLabel").AddComponent<TMPro.TextMeshProUGUI>();
                label.text = text;
                return label;
            }
            var hud = new GameObject("ReportHud").AddComponent<HUDManager>();
            // Slot 0 has a blank name and is skipped; slot 1 shows the deceased sprite and so
            // reads as dead.
            var stats = hud.statsUIElements = new EndOfGameStatUIElements { deceasedIcon = new Sprite() };
            stats.playerNamesText = new[] { Label(" "), Label("Crewmate") };
            // The notes' heading line is dropped and the leading * and > markers are stripped,
            // leaving Unknown and Drowned; the trailing line break adds no row.
            stats.playerNotesText = new[] { Label(""), Label("Cause of Death:\n* Unknown\n> Drowned\n") };
            stats.playerStates = new[] { new GameObject("A").AddComponent<UnityEngine.UI.Image>(), new GameObject("B").AddComponent<UnityEngine.UI.Image>() };
            stats.playerStates[1].sprite = stats.deceasedIcon;

            var report = new HudRoundEndVanillaSource();
            report.ReadReport(hud);

            // Rows is a buffer longer than its filled part, so only the first RowCount entries are
            // examined.
            HudRoundEndRow row = Assert.Single(report.Current.Rows.Take(report.Current.RowCount));
            Assert.Equal((1, "Crewmate", HudRoundEndState.StateDead), (row.Slot, row.Name, row.StateName));
            Assert.Equal(new[] { "Unknown", "Drowned" }, row.NoteLines.Select(line => line.Text));
        }
    }

    public class HudDecodeTests
    {
        [Fact]
        public void DecodeLine_ScramblesUntilItsLockStep_ThenSettlesToTheEscapedSource()
        {
            var text = new GameObject("DecodeText").AddComponent<TMPro.TextMeshProUGUI>();
            var target = new HudDecodeText(text);
            var line = new HudDecodeLine(64);
            // The source text holds a < that TextMeshPro could otherwise read as the start of a
            // tag.
            line.Begin("SCRAP<40", 1f);

            // While decoding before its lock step, the written text does not yet contain SCRAP.
            Assert.True(line.Decode(0, 2, 8, 7, false, 1f));
            target.Write(line);
            string early = text.text;
            // Settling writes the source with < wrapped in noparse; a second Settle reports no
            // change and leaves Version as it was.
            Assert.True(line.Settle());
            target.Write(line);
            int version = line.Version;

            Assert.DoesNotContain("SCRAP", early);
            Assert.Contains("SCRAP<noparse><</noparse>40", text.text);
            Assert.False(line.Settle());
            Assert.Equal(version, line.Version);
        }

        [Fact]
        public void DeathLog_NamesTheCauseOrItsNumber_CountsTheLootValue_AndFoldsItemsPastFourIntoOneRow()
        {
            var log = new HudDeathLog();
            // Rows 4 to 6 give the moon name upper-cased with its space turned into a dash, the
            // formatted clock, and the cause number 4 since no cause name is given.
            log.Begin("Crewmate", 3, "41 Experimentation", HudDeathLog.FormatClock(0.5f, 18f), 4, null);
            var lost = new[]
            {
                HudDeathItem.From("Large axle", true, 40, false, null), HudDeathItem.From("Flashlight", false, 0, false, null),
                HudDeathItem.From("Gold bar", true, 115, false, null), HudDeathItem.From("Brass bell", true, 12, false, null),
                HudDeathItem.From("Toy robot", true, 30, false, null), HudDeathItem.From(null, false, 0, true, "Host"),
            };
            // Six items are counted; the values of the four entries flagged true, 40 + 115 + 12 +
            // 30 = 197, make the total, and the two flagged false add nothing.
            log.SettleItems(lost, lost.Length);

            Assert.Equal(("41-EXPERIMENTATION", "3:00 PM", "[CAUSE 4]"), (log.Value(4), log.Value(5), log.Value(6)));
            Assert.Equal("6 · $197", log.Value(7));
            // Item rows start at 8 and stop at the fourth: row 8 shows the axle's value as #0040,
            // row 9 the flashlight as #----, and row 11 folds the three items not listed into [+3
            // MORE].
            Assert.Equal(HudDeathLog.FixedLines + HudDeathLog.MaxItemRows, log.LineCount);
            Assert.EndsWith("#0040", log.Value(8));
            Assert.EndsWith("#----", log.Value(9));
            Assert.Equal("[+3 MORE]", log.Value(11));
        }

        [Fact]
        public void ScanNodeMotion_ScramblesUntilTheBoxIsIn_ThenDecodesAndSwaps_ThenSettlesOnItsOwnBarcode()
        {
            // Starting at 0, the text scrambles at 0.02 with no barcode and the tag hidden. At
            // 0.11 it is on decode step 1 with the barcode swapping, and by 0.36 both have
            // settled.
            var motion = new HudScanNodeMotion();
            motion.Appear(0f);

            HudScanNodeDraw early = motion.Evaluate(0.02f), decoding = motion.Evaluate(0.11f), settled = motion.Evaluate(0.36f);

            Assert.Equal((HudScanTextPhase.Scramble, HudScanBarcodePhase.None, 0f), (early.TextPhase, early.BarcodePhase, early.TagAlpha));
            Assert.Equal((HudScanTextPhase.Decode, 1, HudScanBarcodePhase.Swap), (decoding.TextPhase, decoding.TextStep, decoding.BarcodePhase));
            Assert.Equal((HudScanTextPhase.Settled, HudScanBarcodePhase.Own), (settled.TextPhase, settled.BarcodePhase));
        }

        [Fact]
        public void ClockTheme_BindsTheWholePrefabOverTheStockClock_AndDeclinesAPrefabWithoutItsTimeText()
        {
            // The stock clock is a child of the HUD transform, which is also the parent the
            // package's renderer is given for its prefab copy.
            var hud = new GameObject("ThemedHud").transform;
            var stock = new GameObject("StockClock").transform;
            stock.SetParent(hud, false);
            // With the package registered and Hairline published, binding the clock slot attaches
            // the prefab's clock view.
            var full = new ClockPackage(true, hud);
            HudThemePackages.Register(full);
            UiThemeState.PublishHudTheme(HudTheme.Hairline);
            var slot = new HudSurfaceSlot(HudSurface.Clock);
            slot.Bind(stock);
            var view = (IHudClockView)slot.Attachment;
            // The view writes the time to the Time text and the heading to the compass tape's
            // uvRect.x, both inside the copy found at Clock(Clone).
            view.SetTime("9:15 AM");
            view.SetHeading(0.75f);

            Transform container = hud.Find("Clock(Clone)/Container");
            Assert.Equal("9:15 AM", container.Find("Time").GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.Equal(0.75f, container.Find("Compass/Tape").GetComponent<UnityEngine.UI.RawImage>().uvRect.x);

            HudThemePackages.Unregister(full);
            // A package whose prefab lacks the Time text is declined on Sync, leaving the slot
            // unthemed.
            HudThemePackages.Register(new ClockPackage(false, hud));
            slot.Sync();
            Assert.False(slot.IsThemed);
            // Publishing Vanilla and resetting the packages keeps this theme from reaching later
            // tests.
            UiThemeState.PublishHudTheme(HudTheme.Vanilla);
            HudThemePackages.ResetForTests();
        }

        /// <summary>
        /// Builds a clock prefab with Container, Compass/Tape and ShipLeaving, plus Time only when
        /// withTime is true. It lends itself as the prefab lease and gives a renderer only for the
        /// Clock surface.
        /// </summary>
        private sealed class ClockPackage : HudThemePackage, IHudPrefabSource, IHudPrefabLease
        {
            private readonly HudSurfaceRenderer _renderer;

            public ClockPackage(bool withTime, Transform parent) : base(HudTheme.Hairline, "Test clock")
            {
                _renderer = new HudClockPrefabRenderer(this, () => parent);
                Prefab = new GameObject("Clock", typeof(RectTransform), typeof(Animator), typeof(CanvasGroup));
                var container = new GameObject("Container", typeof(RectTransform), typeof(CanvasGroup));
                var compass = new GameObject("Compass", typeof(RectTransform), typeof(UnityEngine.UI.RectMask2D));
                container.transform.SetParent(Prefab.transform, false);
                compass.transform.SetParent(container.transform, false);
                new GameObject("Tape", typeof(UnityEngine.UI.RawImage)).transform.SetParent(compass.transform, false);
                new GameObject("ShipLeaving", typeof(UnityEngine.UI.Image), typeof(CanvasGroup)).transform.SetParent(container.transform, false);
                if (withTime) new GameObject("Time", typeof(TMPro.TextMeshProUGUI)).transform.SetParent(container.transform, false);
            }

            public override bool IsAvailable => true;
            public GameObject Prefab { get; }
            public override HudSurfaceRenderer GetRenderer(HudSurface surface) => surface == HudSurface.Clock ? _renderer : null;
            public IHudPrefabLease Rent() => this;
            public void Dispose() { }
        }
    }
}

// The start: does the host's part (BepInEx's chainloader inside the game) in a stand-in host.
// It creates the plug-in's GameObject so that CorePlugin.Awake runs, then calls the game's methods
// in a round's order so that the plug-in's patches and modules run. Like another plug-in, it
// subscribes to the core's round events and offers quota rewards through the core's public API,
// and prints what comes back; the plug-in's own log goes to the console.
using System;
using System.Linq;
using TelleTec;
using TelleTec.Diagnostics;
using TelleTec.Bindings;
using TelleTec.Lifecycle;
using TelleTec.Modules;
using TelleTec.Modules.Bundy;
using TelleTec.Modules.Environment;
using TelleTec.Modules.Hud;
using TelleTec.Modules.Layout;
using TelleTec.Modules.Monitor;
using TelleTec.Modules.Net;
using TelleTec.Modules.Objectives;
using TelleTec.Modules.Possession;
using TelleTec.Modules.Presentation;
using TelleTec.Modules.Quota;
using TelleTec.Modules.Routes;
using TelleTec.Modules.Security;
using TelleTec.Modules.ShipSystems;
using UnityEngine;
using UnityEngine.SceneManagement;

var network = new GameObject("NetworkManager").AddComponent<Unity.Netcode.NetworkManager>();
network.StartHost();
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
var terminalObject = new GameObject("Terminal");
Terminal terminal = terminalObject.AddComponent<Terminal>();
terminalObject.AddComponent<Unity.Netcode.NetworkObject>().Spawn();
terminal.groupCredits = 60;
EntranceTeleport entrance = new GameObject("EntranceTeleport").AddComponent<EntranceTeleport>();
new GameObject("RoundManager").AddComponent<RoundManager>();
GameNetworkManager.Instance.isHostingGame = true;

// The ship: an elevator, its inner room (a trigger) and a floor on the game's floor layer, and
// one item the quota's next-landing reward can spawn.
round.elevatorTransform = new GameObject("Elevator").transform;
var room = new GameObject("ShipInnerRoom").AddComponent<BoxCollider>();
room.isTrigger = true;
room.size = new Vector3(4f, 3f, 4f);
round.shipInnerRoomBounds = room;
var floor = new GameObject("ShipFloor") { layer = 11 };
floor.transform.position = new Vector3(0f, -1.5f, 0f);
floor.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
var flashlight = ScriptableObject.CreateInstance<Item>();
flashlight.itemName = "Flashlight";
flashlight.spawnPrefab = new GameObject("FlashlightPrefab");
flashlight.spawnPrefab.AddComponent<GrabbableObject>().itemProperties = flashlight;
flashlight.spawnPrefab.AddComponent<Unity.Netcode.NetworkObject>();
round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
round.allItemsList.itemsList.Add(flashlight);

new GameObject("TelleTec").AddComponent<CorePlugin>();
SceneManager.LoadScene("SampleSceneRelay");

foreach (RoundEvent moment in Enum.GetValues<RoundEvent>())
{
    RoundEvents.Subscribe(moment, "example.host", 0, "print", () => Console.WriteLine($"host: round event {moment}"));
}

void Offer(string kind, string action, double amount, string target = "")
{
    QuotaRewardResult result = QuotaRewardBroker.Offer(new QuotaRewardGrant(kind, action, 1, amount, false, target));
    Console.WriteLine($"host: offer {kind} '{action}' {amount} -> {result}; terminal credits {terminal.groupCredits}");
}

round.Start();
Console.WriteLine($"host: log gate first 'demo' in round {LogGate.Once("demo", LogScope.Round)}, again {LogGate.Once("demo", LogScope.Round)}");
round.SetShipReadyToLand();
Console.WriteLine($"host: log gate 'demo' after ship-ready-to-land {LogGate.Once("demo", LogScope.Round)}");
round.shipHasLanded = true;
round.inShipPhase = false;
Offer("credits", "milestone-1", 150);
Offer("credits", "milestone-1", 150);
Offer("next_landing_item", "milestone-2", 2, "Flashlight");
Console.WriteLine($"host: {UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Length - 1} item(s) in the ship");

// A scan with two scan elements and four nodes ahead: three items, then a creature farthest away.
var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
hud.scanElements = new[] { new GameObject("Scan0").AddComponent<RectTransform>(), new GameObject("Scan1").AddComponent<RectTransform>() };
var player = new GameObject("Player").AddComponent<GameNetcodeStuff.PlayerControllerB>();
player.gameplayCamera = new GameObject("PlayerEye").AddComponent<Camera>();
player.gameplayCamera.transform.position = new Vector3(0f, 50f, 0f);
for (int i = 0; i < 4; i++)
{
    var node = new GameObject(i == 3 ? "Creature" : "Item" + i) { layer = 22 };
    node.transform.position = new Vector3(0f, 50f, 5f + 5f * i);
    node.AddComponent<BoxCollider>();
    node.AddComponent<ScanNodeProperties>().nodeType = i == 3 ? 1 : 2;
}

hud.AssignNewNodes(player);
Console.WriteLine($"host: scan shows {string.Join(", ", hud.nodesOnScreen.ConvertAll(n => n.name))}");

round.ShipLeave();
round.EndOfGame(0, 1, 0);

// The game fills its end-of-round screen: two crew rows with their state icons and notes, the
// quota counters and the level-up it plays (25 XP into the next rank). A theme reads that screen through the core's round-end source, as a theme
// plug-in does, and gets the report rows its card lays out.
var stats = hud.statsUIElements = new EndOfGameStatUIElements { aliveIcon = new Sprite(), deceasedIcon = new Sprite() };
TMPro.TextMeshProUGUI Label(string text)
{
    var label = new GameObject("Label").AddComponent<TMPro.TextMeshProUGUI>();
    label.text = text;
    return label;
}
stats.playerNamesText = new[] { Label("Host"), Label(""), Label("Crewmate") };
stats.playerNotesText = new[] { Label("Notes: \n* Most profitable\n"), Label(""), Label("Cause of Death:\n* Unknown\n") };
stats.playerStates = new UnityEngine.UI.Image[3];
for (int i = 0; i < 3; i++)
{
    stats.playerStates[i] = new GameObject("State" + i).AddComponent<UnityEngine.UI.Image>();
    stats.playerStates[i].sprite = i == 2 ? stats.deceasedIcon : stats.aliveIcon;
}
stats.quotaNumerator = Label("150");
stats.quotaDenominator = Label("130");
stats.gradeLetter = Label("B");
PlayerLevel Rank(string name, int from, int to) => new PlayerLevel { levelName = name, XPMin = from, XPMax = to };
hud.playerLevels = new[] { Rank("Intern", 0, 50), Rank("Part-timer", 50, 100), Rank("Employee", 100, 200) };
hud.localPlayerXP = 40;
hud.SetPlayerLevelSmoothly(25);
hud.playerLevelText = Label("Part-timer");
hud.FillEndGameStats();
var report = new TelviVia.Experience.UITheme.HudRoundEndVanillaSource();
report.ReadReport(hud);
foreach (var row in report.Current.Rows.Take(report.Current.RowCount))
{
    Console.WriteLine($"host: report row {row.Name} ({row.StateName}): {string.Join(" | ", row.NoteLines.Select(line => line.Text))}");
}
Console.WriteLine($"host: report grade {report.Current.EffectiveGrade}, {string.Join(", ", report.Current.FooterCells.Select(cell => cell.Label + " " + cell.Value))}");
Console.WriteLine($"host: report rank {report.Current.RankLabel} +{report.Current.RankGain} XP, next {report.Current.RankNext} in {report.Current.RankRemaining}");
round.SetShipReadyToLand();
round.shipHasLanded = true;
round.inShipPhase = false;
round.ShipLeaveAutomatically();
round.EndOfGame(0, 1, 0);
round.ResetShip();
Offer("credits", "milestone-1", 150);
terminal.buyableItemsList = new[] { flashlight, flashlight, flashlight };
terminal.buyableVehicles = new[] { new BuyableVehicle { vehicleDisplayName = "Cruiser" } };
terminal.SetItemSales();
Console.WriteLine($"host: terminal sale slots {terminal.itemSalesPercentages.Length}");
entrance.isEntranceToBuilding = true;
entrance.entrancePoint = new GameObject("FacilityInside").transform;
entrance.entrancePoint.position = new Vector3(2f, -100f, -3f);
GameNetworkManager.Instance.localPlayerController = player;
entrance.StartOpeningEntrance();
entrance.TeleportPlayer();
Console.WriteLine($"host: player inside the facility {player.isInsideFactory}");
Console.WriteLine($"host: entrances this round {string.Join(", ", TelleTec.Moons.RoundEntranceCache.GetOrScan().Select(e => e.name))}");

// A monster inside the facility; the security pulse, as a suite member drives it, aims it at the
// nearest player inside.
round.allPlayerScripts = new[] { player };
player.isPlayerControlled = true;
var monster = new GameObject("Monster").AddComponent<EnemyAI>();
TelviVia.Facility.Security.EnemyLocationPulseService.PulseEnemies(new[] { monster }, Time.realtimeSinceStartup);
Console.WriteLine($"host: monster heads for {monster.destination} (player at {player.transform.position})");

// The module handshake: a suite member publishes its module on the host; a client whose copy of it
// is an older revision connects and announces its manifest; the host's verdict comes back.
ModuleHandshakeService.Publish("zenririx.example", 2, "2.0.0");
Time.Advance(1f / 60f);
var client = new GameObject("ClientNetworkManager").AddComponent<Unity.Netcode.NetworkManager>();
client.StartClient(network);
client.CustomMessagingManager.RegisterNamedMessageHandler(ModuleHandshakeMessages.VerdictMessage, (sender, reader) =>
{
    reader.ReadValueSafe(out int length);
    var bytes = new byte[length];
    reader.ReadBytesSafe(ref bytes, length);
    ModuleHandshakeEnvelope.TryDecode(System.Text.Encoding.UTF8.GetString(bytes), out int code, out _, out string text, out _);
    Console.WriteLine($"host: client got verdict {(code == ModuleHandshakeEnvelope.CodeReject ? "reject" : "ok")}: {text}");
});
byte[] manifest = System.Text.Encoding.UTF8.GetBytes(ModuleManifest.Create(new[] { new ModuleManifestEntry("zenririx.example", 1, "1.0.0") }).Encode());
var announce = new Unity.Netcode.FastBufferWriter(4 + manifest.Length, Unity.Collections.Allocator.Temp);
announce.WriteValueSafe(manifest.Length);
announce.WriteBytesSafe(manifest);
client.CustomMessagingManager.SendNamedMessage(ModuleHandshakeMessages.AnnounceMessage, Unity.Netcode.NetworkManager.ServerClientId, announce);
Console.WriteLine($"host: client still connected {client.IsConnectedClient}");

// Another plug-in of the suite loads beside the core and offers its capabilities; the core answers
// whoever asks for them, as the other plug-ins and the theme do.
var suite = new GameObject("ExampleSuite").AddComponent<ExampleSuite>();
foreach (string capability in new[] { ModuleCapabilities.FinaleRoutePolicy, "zenririx.objectives", "zenririx.escalations",
    "zenririx.presentation", ModuleCapabilities.ShipPowerStatus, ModuleCapabilities.EnvironmentalNoise, ModuleCapabilities.FacilitySecurity })
{
    ModuleCapabilityRegistry.Register(capability, suite);
}
BundySummonRegistry.Register(suite);
FinaleRoutes.TryGetForcedRoute(out int route, out string constellation);
Console.WriteLine($"host: finale route {route} to {constellation}; route 3 blocked {FinaleRoutes.ShouldBlockRouteAttempt(3)}: {FinaleRoutes.GetRouteDenialText(3)}");
ModuleCapabilityRegistry.Register("zenririx.quota.unlocks", suite);
QuotaRolloverNotifications.QuotaRolloverFinalized += rollover => Console.WriteLine(
    $"host: quota {rollover.CompletedQuotaCount} met, next {rollover.ProfitQuotaAfter}; teleporter unlocked {QuotaUnlockGates.IsFeatureUnlocked(QuotaUnlockCategories.ShipUpgrade, " teleporter ", rollover.CompletedQuotaCount)}");
for (int completed = 1; completed <= 2; completed++)
{
    QuotaRolloverNotifications.PublishQuotaRolloverFinalized(new QuotaRolloverFinalized(completed, 130, 150, 130 + 106 * completed, 3, 0, false));
}
Console.WriteLine($"host: quota 2 published again {QuotaRolloverNotifications.PublishQuotaRolloverFinalized(new QuotaRolloverFinalized(2, 130, 150, 236, 3, 0, false))}");
ObjectiveDescriptor objective = ObjectiveDirectory.GetActiveObjectives()[0];
Console.WriteLine($"host: objective {objective.Text} {objective.Complete}/{objective.Total}, escalation {ObjectiveDirectory.GetActiveEscalation().Title}, signal Alarm_On {ObjectiveDirectory.HasEscalationSignal(" Alarm_On ")}");
PresentationBroker.Present(new PresentationRequest("alert-1", " HUD.Center_Alert ", "zenririx.example", "Battery low"));
Console.WriteLine($"host: center alert up {PresentationBroker.IsPresenting(PresentationSurfaces.CenterAlert)}; ship power online {ShipSystemsServices.IsShipPowerOnline}: {ShipSystemsServices.RestoreRecoveryObjectiveText}");
ShipPresentationScopes.QuotaPresentationChanged += active => Console.WriteLine($"host: quota presentation {(active ? "on" : "off")} for {ShipPresentationScopes.QuotaPresentationQuota}");
ShipSystemsServices.SetQuotaPresentationActive(true, 130);
EnvironmentalNoise.Report(" Ship_Horn ", 1f, 2f, 3f);
if (BundySummonRegistry.IsBundyActiveOnMoon() && BundySummonRegistry.TryResolvePortalSpotNear(player.transform.position, player, out BundyPortalSpot spot))
{
    BundySummonRegistry.TrySummonBundyAtPortal(spot, player);
}
Console.WriteLine($"host: weather screen {FacilitySecurityText.WithStatus("Moon: Rend\nWeather: Snow", FacilitySecurityText.Current).Replace("\n", " | ")}");
// The suite's ship monitor: an ambient lease, then the quota's announcement outranks it; a rebuilt
// monitor wall repaints the winner.
MonitorArbiter.RegisterSurface("example.monitor", suite);
MonitorArbiter.Acquire(new MonitorLeaseRequest("zenririx.example", "example.monitor", MonitorPriority.Ambient, "the weather"));
MonitorArbiter.Acquire(new MonitorLeaseRequest("zenririx.quota", "example.monitor", MonitorPriority.QuotaAnnouncement, "quota met"));
ShipLayoutNotifications.Publish(new ShipLayoutChange("monitor wall rebuilt", ShipLayoutChangeScope.MonitorWall));
ExternalPossessionRegistry.Register(new ExternalPossessionDriverDescriptor("Spider", "Bunker Spider",
    (enemy, id, client, x, y, yaw, pitch, flags, aux, lethal, now, dt) => Console.WriteLine($"suite: {enemy} steered by client {client} to ({x}, {y})")));
ExternalPossessionRegistry.InvokePossessionTick("Spider", monster.name, 1, 2, 0.5f, 1f, 0f, 0f, 0, 0, false, Time.time, Time.deltaTime);
// The game's HUD canvas holds the HUD, then the pause menu; the suite hosts its own HUD on it.
var canvas = new GameObject("Canvas").AddComponent<Canvas>();
hud.HUDContainer = new GameObject("HUDContainer");
hud.HUDContainer.transform.SetParent(canvas.transform, false);
player.quickMenuManager = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
player.quickMenuManager.menuContainer = new GameObject("PauseMenu");
player.quickMenuManager.menuContainer.transform.SetParent(canvas.transform, false);
Transform pauseMenu = null;
VanillaHudCanvasHost.CreateHost("ExampleSuiteHud", VanillaHudCanvasHost.ResolveCanvas(), ref pauseMenu);
Console.WriteLine($"host: HUD canvas draws {string.Join(", ", Enumerable.Range(0, canvas.transform.childCount).Select(i => canvas.transform.GetChild(i).name))}");
GameplayUiVisibilitySignal.Changed += visible => Console.WriteLine($"host: gameplay HUD visible {visible}");
GameplayUiVisibilitySignal.Set(false);
// The game's input actions: Use is bound to E; a plug-in names the key in its prompts.
var use = new UnityEngine.InputSystem.InputAction("Use");
use.bindings.Add(new UnityEngine.InputSystem.InputBinding { path = "<Keyboard>/e", groups = "KeyboardAndMouse" });
UnityEngine.InputSystem.InputSystem.actions = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
UnityEngine.InputSystem.InputSystem.actions.Actions.Add(use);
Console.WriteLine($"host: use is bound to {BindingLabel.Of(BindingLabel.Vanilla("Use"))}, jump to {BindingLabel.Of(BindingLabel.Vanilla("Jump"))}");

// A theme plug-in themes the clock: it registers its package and picks its theme, the clock slot binds
// over the stock clock, and the theme feeds the clock view. A package whose prefab lacks Container/Time
// is declined, and the stock clock stays.
hud.Clock = new HUDElement { canvasGroup = new GameObject("ClockUI").AddComponent<CanvasGroup>() };
hud.Clock.canvasGroup.transform.SetParent(hud.HUDContainer.transform, false);
var clockTheme = new ExampleClockTheme(true, () => hud.HUDContainer.transform);
TelviVia.Experience.UITheme.HudThemePackages.Register(clockTheme);
TelviVia.Experience.UITheme.UiThemeState.PublishHudTheme(TelviVia.Experience.UITheme.HudTheme.Hairline);
var clockSlot = new TelviVia.Experience.UITheme.HudSurfaceSlot(TelviVia.Experience.UITheme.HudSurface.Clock);
clockSlot.Bind(hud.Clock.canvasGroup.transform);
var clockView = (TelviVia.Experience.UITheme.IHudClockView)clockSlot.Attachment;
Transform themed = hud.HUDContainer.transform.Find("ExampleClock(Clone)/Container");
foreach (var (time, heading) in new[] { ("8:00 AM", 0.25f), ("11:30 AM", 0.5f) })
{
    clockView.SetTime(time);
    clockView.SetHeading(heading);
    Console.WriteLine($"host: themed clock shows {themed.Find("Time").GetComponent<TMPro.TextMeshProUGUI>().text}, tape at {themed.Find("Compass/Tape").GetComponent<UnityEngine.UI.RawImage>().uvRect.x}");
}
TelviVia.Experience.UITheme.HudThemePackages.Unregister(clockTheme);
TelviVia.Experience.UITheme.HudThemePackages.Register(new ExampleClockTheme(false, () => hud.HUDContainer.transform));
clockSlot.Sync();
Console.WriteLine($"host: clock themed without Container/Time {clockSlot.IsThemed}");

// The suite's stash keypad with one button, a tick whose owner faults, then one frame: the button
// starts and the faulty tick is reported under the suite's log source; the player presses the button.
var keypad = new GameObject("StashKeypad").AddComponent<TelviVia.Facility.Stash.CompanyStashKeypadInteractor>();
keypad.Client = suite;
var key = new GameObject("StashKey7");
key.AddComponent<BoxCollider>();
var keyButton = key.AddComponent<TelviVia.Facility.Stash.CompanyStashKeypadButton>();
(keyButton.Owner, keyButton.Button) = (keypad, 7);
ModuleTickRegistry.RegisterTick("zenririx.example", 0, "weather sweep", () => throw new InvalidOperationException("no weather yet"));
Time.Advance(1f / 60f);
key.GetComponent<InteractTrigger>().Interact(player.transform);

GameNetworkManager.Instance.ResetSavedGameValues();
GameNetworkManager.Instance.Disconnect();

// The facility interior: the host's generator lays out a small dungeon of three tiles (an entrance
// hall, a corridor and a storage room, each with a floor and four walls, joined by doorways), and a
// suite member asks the core's interior placement for a wall spot for a safe, as another plug-in does.
var dungeon = new GameObject("Dungeon").AddComponent<DunGen.Dungeon>();
DunGen.Tile Room(string name, float x, float length)
{
    var tile = new GameObject(name).AddComponent<DunGen.Tile>();
    tile.transform.position = new Vector3(x, -100f, 0f);
    tile.Bounds = new Bounds(new Vector3(x, -98.5f, 0f), new Vector3(length, 3f, 8f));
    tile.Placement.Position = tile.transform.position;
    tile.Dungeon = dungeon;
    void Slab(Vector3 center, Vector3 size)
    {
        var slab = new GameObject(name + "Slab").AddComponent<BoxCollider>();
        slab.transform.position = center;
        slab.size = size;
    }
    Slab(new Vector3(x, -100.1f, 0f), new Vector3(length, 0.2f, 8.4f));
    Slab(new Vector3(x, -98.5f, 4.1f), new Vector3(length, 3f, 0.2f));
    Slab(new Vector3(x, -98.5f, -4.1f), new Vector3(length, 3f, 0.2f));
    dungeon.AllTiles.Add(tile);
    return tile;
}
DunGen.Tile hall = Room("EntranceHall", 0f, 8f), corridor = Room("Corridor", 8f, 8f), storage = Room("StorageRoom", 16f, 8f);
void Join(DunGen.Tile a, DunGen.Tile b)
{
    var from = new GameObject(a.name + "Door").AddComponent<DunGen.Doorway>();
    var to = new GameObject(b.name + "Door").AddComponent<DunGen.Doorway>();
    from.transform.position = to.transform.position = (a.Bounds.center + b.Bounds.center) * 0.5f + Vector3.down * 1.5f;
    (from.Tile, to.Tile, from.ConnectedDoorway, to.ConnectedDoorway) = (a, b, to, from);
    a.UsedDoorways.Add(from);
    b.UsedDoorways.Add(to);
}
Join(hall, corridor);
Join(corridor, storage);
var inside = new GameObject("MainEntranceInside").AddComponent<EntranceTeleport>();
inside.transform.position = new Vector3(-3f, -100f, 0f);
RoundManager.Instance.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<DunGen.RuntimeDungeon>();
RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon = dungeon;
var safe = new TelviVia.Facility.Interior.Placement.InteriorPlacementRequest
{
    Role = TelviVia.Facility.Interior.Placement.InteriorPlacementRole.VaultWallOrFloorSafe,
    Footprint = TelviVia.Facility.Interior.Placement.FixtureFootprint.Vault(0.05f),
    MinEntranceDistance = 6f,
    DebugLabel = "example-safe",
};
bool placed = TelviVia.Facility.Interior.Placement.InteriorPlacementService.TryBuildPlan(safe, out var plan);
Console.WriteLine(placed
    ? $"host: safe placed in {plan.Pose.TileName} at {plan.Pose.Position} facing {plan.Pose.Forward} ({plan.FallbackTier})"
    : "host: safe not placed");
RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon = new GameObject("EmptyDungeon").AddComponent<DunGen.Dungeon>();
Console.WriteLine($"host: safe placed in an empty dungeon {TelviVia.Facility.Interior.Placement.InteriorPlacementService.TryBuildPlan(safe, out _)}");

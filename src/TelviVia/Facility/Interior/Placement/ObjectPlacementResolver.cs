/*
 * Declares shared placement, monitor, quota, route, sales, security and ship contracts
 * as enums, flag sets, ordering constants, delegates and interfaces, with no behaviour of its own.
 * Modules depend on these names and numbers rather than on each other's classes. Enum member
 * values and constant strings are the shared vocabulary, so renumbering or renaming changes what
 * every module sees. The placement namespace at the top imports the rendering namespace declared
 * further down in this same file.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelviVia.ShipSystems.Rendering;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Members have implicit values 0 through 6 in declaration order, so inserting or reordering a
    /// member shifts the number of every member after it.
    /// </summary>
    internal enum TileRoomKind
    {
        Room,
        Hallway,
        Junction,
        Stair,
        Catwalk,
        Connector,
        Entrance,
        LargeOpenRoom
    }

    /// <summary>
    /// Implicit values run 0 through 3, and Name is the default of a zero-initialised field.
    /// </summary>
    internal enum TileRoomVerdictSource
    {
        Name,
        TileSet,
        Archetype,
        Shape
    }

    /// <summary>
    /// Resolves a saved, ship-scoped pose for an object.
    /// </summary>
    public delegate bool ShipScopedSavedPoseResolver(
        string objectKind,
        string objectId,
        out Vector3 worldPosition,
        out Quaternion worldRotation);

    /// <summary>
    /// Placement invariant checks, combinable as flags.
    /// </summary>
    [Flags]
    internal enum PlacementCheck : int
    {
        /// <summary>
        /// Zero means no checks. Because None has no bits, a test such as (value &amp; None) != 0
        /// is always false, so test for no checks by equality with None. Each other member owns one
        /// bit, so, for example, Tile | Request equals 3.
        /// </summary>
        None = 0,
        Tile = 1 << 0,
        Request = 1 << 1,
        DifferentRoom = 1 << 2,
        RoomBounds = 1 << 3,
        Facing = 1 << 4,
        DoorwayBlocking = 1 << 5,
        EntranceRoom = 1 << 6,
        EntranceDistance = 1 << 7,
        ReservationConflict = 1 << 8,
        FloorContact = 1 << 9,
        InteractionBounds = 1 << 10,
        WallContact = 1 << 11,
        FrontClearance = 1 << 12,
        BodyClearance = 1 << 13,
        CctvLineOfSight = 1 << 14,
        FloorSupport = 1 << 15,
        Reachability = 1 << 16,
        AuthoredFloorSnap = 1 << 17,
        AuthoredRoomBounds = 1 << 18,
        AuthoredBodyClearance = 1 << 19,
        StructuralWallPatch = 1 << 20,
        DoorwayApproachPath = 1 << 21,
        FreeStandingClearance = 1 << 22,
        /// <summary>
        /// PlayerRoute is bit 23, value 8388608. The int backing holds single bits through bit 30;
        /// a flag at 1 &lt;&lt; 31 would be negative.
        /// </summary>
        PlayerRoute = 1 << 23,
        ControlVisibility = 1 << 24
    }

    /// <summary>
    /// Per-cell tile-shell scan states.
    /// </summary>
    internal enum TileClearanceCellState : byte
    {
        /// <summary>
        /// The byte backing keeps each cell at one byte, with values 0 through 255 available. Clear
        /// is 0, so a freshly allocated array of these states starts with every cell Clear.
        /// </summary>
        Clear         = 0,
        OutsideTile   = 1,
        NoFloor       = 2,
        FloorPlane    = 3,
        Ceiling       = 4,
        Clutter       = 5,
        /// <summary>
        /// The last value is 6. A new state needs an explicit value that does not collide with the
        /// ones above.
        /// </summary>
        NavMesh       = 6,
    }
}

namespace TelleTec.Diagnostics
{
    /// <summary>Lifecycle state of a single module's content bundle.</summary>
    public enum BundleState
    {
        /// <summary>The bundle loaded.</summary>
        Loaded,
        /// <summary>No bundle was found to load.</summary>
        Missing,
        /// <summary>
        /// Later has an implicit value of 2, so Failed after it is 3. Moving Later would renumber
        /// Failed.
        /// </summary>
        Later,
        /// <summary>The bundle was found but failed to load.</summary>
        Failed,
    }
}

namespace TelleTec.Diagnostics
{
    /// <summary>
    /// Round is 0, so an unset field of this type reads as Round.
    /// </summary>
    public enum LogScope
    {
        /// <summary>Just the actions of the current round.</summary>
        Round,
        /// <summary>Every round of this session.</summary>
        Session,
    }
}

namespace TelleTec
{
    /// <summary>
    /// These are const fields, so their values are copied into every assembly that references them
    /// at compile time. Changing one takes effect there only after those assemblies are rebuilt.
    /// PLUGIN_GUID and PLUGIN_NAME hold the same string.
    /// </summary>
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "TelleTec";
        public const string PLUGIN_NAME = "TelleTec";
        public const string PLUGIN_VERSION = "1.0.18";
    }
}

namespace TelleTec.Modules.Environment
{
    /// <summary>
    /// Each kind is a const lowercase snake_case string. Its value is copied into callers at
    /// compile time, so code holding the old text keeps it until it is rebuilt.
    /// </summary>
    public static class EnvironmentalNoiseKinds
    {
        public const string ShipTeleporter = "ship_teleporter";
        public const string BreakerFlip = "breaker_flip";
        public const string BigDoorOpen = "big_door_open";
        public const string ShipHorn = "ship_horn";
        public const string TurretFire = "turret_fire";
        public const string TerminalUse = "terminal_use";
        public const string ScanPing = "scan_ping";
        public const string WalkieTransmit = "walkie_transmit";
        public const string CctvStationUse = "cctv_station_use";
        public const string ShipTurretFire = "ship_turret_fire";
        public const string BatteryRestore = "battery_restore";
        public const string BatteryRepair = "battery_repair";
    }
}

namespace TelleTec.Modules.Environment
{
    public interface IEnvironmentalNoiseService
    {
        /// <summary>
        /// Takes one event object and answers with a bool.
        /// </summary>
        bool Report(EnvironmentalNoiseEvent noise);
    }
}

namespace TelleTec.Modules.Layout
{
    /// <summary>
    /// A scope is a bit set, so several areas can change in one notification.
    /// </summary>
    [Flags]
    public enum ShipLayoutChangeScope
    {
        None = 0,
        MonitorWall = 1 << 0,
        Bounds = 1 << 1,
        Props = 1 << 2,
        /// <summary>
        /// All is 1 | 2 | 4, which is 7. A new scope bit must be added here as well, or All will
        /// not include it.
        /// </summary>
        All = MonitorWall | Bounds | Props
    }

    public static class ShipLayoutOrders
    {
        /// <summary>
        /// MonitorOwners has the smallest value, MonitorArbitration sits at 50 and ShipBounds has
        /// the largest at 100.
        /// </summary>
        public const int MonitorOwners = 0;
        public const int MonitorArbitration = 50;
        public const int ShipBounds = 100;
    }
}

namespace TelleTec.Modules.Monitor
{
    /// <summary>
    /// A monitor component that a module may write through.
    /// </summary>
    public interface IMonitorSurfaceBinding
    {
        /// <summary>
        /// A snapshot is typed only as object, so a caller treats it as opaque and passes it back
        /// to RestoreSnapshot unchanged.
        /// </summary>
        object CaptureSnapshot();
        void RestoreSnapshot(object snapshot);

        /// <summary>
        /// Paint the surface for the given lease.
        /// </summary>
        void Apply(MonitorLease lease);

        // Whether the component is worth leasing.
        bool IsAvailable { get; }
        MonitorSurfaceInfo Info { get; }
    }
    /// <summary>
    /// Granted is 0, so a zero-initialised outcome reads as Granted.
    /// </summary>
    public enum MonitorLeaseOutcome
    {
        Granted,
        Deferred,
        Rejected,
        NoSurface,
    }
    /// <summary>
    /// Values start at 1, so default(MonitorPriority) is 0 and matches no named member. Safety has
    /// the smallest number and Ambient the largest.
    /// </summary>
    public enum MonitorPriority
    {
        Safety = 1,
        PerformanceReport = 2,
        QuotaTakeover = 3,
        QuotaAnnouncement = 4,
        Banner = 5,
        Ambient = 6,
    }
}

namespace TelleTec.Modules.Net
{
    /// <summary>
    /// Outcome of comparing two modules' wire contracts.
    /// </summary>
    public enum ModuleHandshakeVerdict
    {
        /// <summary>
        /// Compatible is 0, so a zero-initialised verdict reads as Compatible.
        /// </summary>
        Compatible,
        RemoteMissingModule,
        LocalMissingModule,
        ProtocolMismatch,
    }
}

namespace TelleTec.Modules.Quota
{
    using System.Collections.Generic;

    /// <summary>
    /// Cross-module contract for quota unlock producers.
    /// </summary>
    public interface IExternalQuotaUnlockSource
    {
        /// <summary>
        /// Returns the string ids for one category, given the number of quotas completed so far.
        /// </summary>
        IReadOnlyList<string> GetUnlockedAtQuota(string category, int completedQuotas);
    }
}

namespace TelleTec.Modules.Quota
{
    /// <summary>
    /// Reading and writing the balance each report success as a bool, and credits is only
    /// meaningful when TryGetBalance returns true.
    /// </summary>
    internal interface IQuotaCreditPurse
    {
        int SessionGeneration { get; }
        bool TryGetBalance(out int credits);
        bool TrySetBalance(int credits);
    }
}

namespace TelleTec.Modules.Quota
{
    /// <summary>
    /// Consumer-facing presentation state. RewardsCeremonyEnabled reports whether the
    /// cutscene-and-summary layer should run when quota is met.
    /// </summary>
    public interface IQuotaPresentationPolicy
    {
        bool RewardsCeremonyEnabled { get; }
    }
}

namespace TelleTec.Modules.Quota
{
    /// <summary>Stable reward result kinds consumed by presentation providers.</summary>
    public static class QuotaRewardKinds
    {
        public const string Credits = "credits";
        public const string Tokens = "tokens";
        public const string ShipFuel = "ship_fuel";
        public const string ShipUpgrade = "ship_upgrade";
        public const string NextLandingItem = "next_landing_item";
    }

    /// <summary>
    /// Granted is 0, so a zero-initialised result reads as Granted.
    /// </summary>
    public enum QuotaRewardResult
    {
        Granted,
        NoHeadroom,
        Deferred,
    }

    /// <summary>Cross-module reward contract.</summary>
    public interface IQuotaRewardProvider
    {
        string RewardKind { get; }
        /// <summary>
        /// Returning the enum rather than a bool lets a caller tell NoHeadroom apart from Deferred.
        /// </summary>
        QuotaRewardResult TryGrant(QuotaRewardGrant grant);
    }
}

namespace TelleTec.Modules.Quota
{
    /// <summary>Stable category keys.</summary>
    public static class QuotaUnlockCategories
    {
        public const string Assignment = "assignment";
        public const string ShipUpgrade = "ship_upgrade";
        public const string Constellation = "constellation";
        public const string Suit = "suit";
        public const string StoreItem = "store_item";
        public const string Moon = "moon";
    }

    /// <summary>
    /// Answers whether a feature is unlocked and at which quota.
    /// </summary>
    public interface IQuotaUnlockGate
    {
        /// <summary>
        /// IsFeatureUnlocked takes the completed quota count. TryGetUnlockQuota instead returns the
        /// quota at which the same category and id unlock.
        /// </summary>
        bool IsFeatureUnlocked(string category, string stableId, int completedQuotas);
        bool TryGetUnlockQuota(string category, string stableId, out int quota);
    }
}

namespace TelleTec.Modules.Quota
{
    /// <summary>
    /// Reward is 0, so it is the default direction.
    /// </summary>
    public enum ContractEffectDirection
    {
        Reward,
        Penalty,
    }

    /// <summary>
    /// Implicit values run 0 through 5 in declaration order, and QuotaPercent is the default.
    /// </summary>
    public enum ContractEffectKind
    {
        QuotaPercent,
        QuotaFlat,
        Credits,
        NextLandingItem,
        ShipUpgrade,
        Xp,
    }

    /// <summary>
    /// Applied is 0, so a zero-initialised status reads as Applied.
    /// </summary>
    public enum ContractEffectStatus
    {
        Applied,
        Owed,
        Suppressed,
        Rejected,
    }

    public static class QuotaSaveKeys
    {
        /// <summary>
        /// The string values are the key text itself. Changing one makes the code look under a
        /// different key.
        /// </summary>
        public const string MaskManFired = "ZENRIRIX_MaskManFired";
        public const string FinalEndingArmed = "ZENRIRIX_FinalEndingArmed";
    }

    /// <summary>
    /// Because reason is an out parameter, every handler must assign it before returning, including
    /// when it returns true.
    /// </summary>
    internal delegate bool SpawnInShipHandler(string name, int count, out string reason);
}

namespace TelleTec.Modules.Routes
{
    /// <summary>
    /// Route contract for the finale: forced route, hidden catalogue entries and denial text.
    /// </summary>
    public interface IFinaleRoutePolicy
    {
        bool IsFinaleActive { get; }
        void EnsureCatalogueFilterInstalled();
        /// <summary>
        /// Both the index and the constellation name come back through out parameters, valid only
        /// when the method returns true.
        /// </summary>
        bool TryGetForcedRoute(out int routeIndex, out string constellationName);
        bool IsRouteVisibleInCatalogue(int routeIndex, object level);
        bool IsHiddenConstellationName(string displayName);
        bool IsHiddenMoonName(string moonName);
        bool ShouldBlockRouteAttempt(int requestedLevelIndex);
        string GetRouteDenialText(int requestedLevelIndex);
    }
}

namespace TelleTec.Modules.Sales
{
    /// <summary>
    /// Capacity of the terminal sales rows.
    /// </summary>
    public interface ISalesCapacityService
    {
        int CurrentCapacity { get; }
        /// <summary>
        /// Takes item and vehicle counts. The appended-item variant takes the new item's index
        /// instead of an item count.
        /// </summary>
        bool EnsureCapacity(int itemCount, int vehicleCount);
        bool EnsureCapacityForAppendedItem(int newItemIndex, int vehicleCount);
    }
}

namespace TelleTec.Modules.Security
{
    public interface IFacilitySecurityStatus
    {
        /// <summary>
        /// known and active come back separately, so a caller can tell an unknown state apart from
        /// a known inactive one.
        /// </summary>
        bool TryGetStatus(out bool known, out bool active);
        /// <summary>
        /// Action carries no arguments, so a handler has to call TryGetStatus again to read the new
        /// state.
        /// </summary>
        event Action Changed;
    }
}

namespace TelleTec.Modules.Security
{
    public interface IMoonSecurityDirectory
    {
        bool TryGet(int levelId, out MoonSecurity info);
    }
}

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// Optional cross-module contract for steering an enemy towards the ship battery.
    /// </summary>
    public interface IBatterySabotageCoordinator
    {
        /// <summary>
        /// The enemy is typed only as object, so the interface does not tie callers to one enemy
        /// class.
        /// </summary>
        bool TryForceTarget(object enemy);

        bool IsTargetActive(object enemy);

        /// <summary>
        /// The destination comes back as three floats rather than a vector, and is only meaningful
        /// when the method returns true.
        /// </summary>
        bool TryGetDestination(object enemy, out float x, out float y, out float z);

        object TryGetInterruptTarget(object enemy);

        bool ShouldReleaseInterrupt(object enemy, object player);

        void ClearInterrupt(object enemy);
    }
}

namespace TelleTec.Modules.ShipSystems
{
    // Optional capability for a standalone module that shows a monitor takeover.
    public interface IExternalMonitorTakeoverSink
    {
        /// <summary>
        /// The texture is passed as object. UpdateTakeoverTexture and EndTakeover act on the same
        /// takeover that BeginTakeover started.
        /// </summary>
        void BeginTakeover(object takeoverTexture);
        void UpdateTakeoverTexture(object takeoverTexture);
        void EndTakeover();
    }
}

namespace TelleTec.Modules.ShipSystems
{
    public interface IShipPowerStatusProvider
    {
        bool IsRestoreObjectiveActive { get; }
        bool IsBatteryBroken { get; }
        bool IsShipPowerOnline { get; }
        bool IsRestoreRecoveryActionableInOrbit { get; }
        string RestoreRecoveryObjectiveText { get; }
        bool IsAnyPlayerHoldingRestoreItem { get; }
    }
}

namespace TelleTec.Modules.ShipSystems
{
    public interface IShipPresentationCoordinator
    {
        bool IsPrimaryMonitorTakeoverActive { get; }
        bool IsExternalMonitorTakeoverActive { get; }
        bool IsFuelSystemEnabled { get; }

        /// <summary>
        /// One call carries both the active flag and the quota value.
        /// </summary>
        void SetQuotaPresentationActive(bool active, int quota);
        void SetPrimaryMonitorTakeoverActive(bool active);
        string DescribeMonitorRow();
        string DescribeMonitorFaceMap();
    }
}

namespace TelleTec.Modules.ShipSystems
{
    public interface IShipUpgradeStateProvider
    {
        /// <summary>
        /// An upgrade is looked up by a string key and returns an int level.
        /// </summary>
        int GetUpgradeLevel(string upgradeKey);
        string CurrentLayoutName { get; }
    }
}

namespace TelviVia.ShipSystems.Rendering
{
    /// <summary>
    /// What the shared interior camera is rendering right now.
    /// None is the default.
    /// </summary>
    internal enum CameraRenderRole
    {
        /// <summary>
        /// None is 0, so it is the role of any unset field.
        /// </summary>
        None       = 0,
        Unlit      = 1,
        UiCompositor = 2,
        Feed       = 3,
    }
}

namespace TelviVia.ShipSystems.Rendering.Outlines
{
    /// <summary>
    /// Outcome of the most recent outline composite.
    /// </summary>
    internal enum OutlineCompositeStatus
    {
        /// <summary>
        /// None is 0 and reads as no composite recorded. Every other status is a distinct nonzero
        /// value.
        /// </summary>
        None          = 0,
        Drawn         = 1,
        Inactive      = 2,
        NoLease       = 3,
        NoTargets     = 4,
        NoDepth       = 5,
        NoResources   = 6,
    }
}

namespace TelviVia.ShipSystems.Rendering
{
    internal enum OffscreenRigSlot
    {
        /// <summary>
        /// Slots run 0 through 7 with no gaps, so each slot value can serve directly as an index
        /// into an eight-entry collection.
        /// </summary>
        PowerFuel        = 0,
        MonitorRowCard   = 1,
        QuotaAnnouncement = 2,
        ProfitQuotaPanel = 3,
        DeadlinePanel    = 4,
        CctvVanillaMonitor = 5,
        BatteryWarning   = 6,
        FuelChuteThruster = 7,
    }
}

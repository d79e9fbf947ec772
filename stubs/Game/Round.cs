// Stand-in for the game's own round classes (StartOfRound, GameNetworkManager, RoundManager, Terminal,
// EntranceTeleport): the fields the plug-in reads and the methods it patches, with plain bodies.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public AllItemsList allItemsList;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public bool shipLeftAutomatically;
    public bool allPlayersDead;
    public bool localPlayerUsingController;
    public ManualCameraRenderer mapScreen;
    public bool shipHasLanded;
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public int collidersAndRoomMaskAndDefault = ~0;

    private void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
    }

    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipHasLanded = false;
        shipLeftAutomatically = false;
    }

    public void ShipLeave()
    {
        shipIsLeaving = true;
    }

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        shipLeftAutomatically = true;
        ShipLeave();
    }

    public void EndOfGame(int bodiesInsured = 0, int connectedPlayersOnServer = 0, int scrapCollected = 0)
    {
        shipIsLeaving = false;
        shipHasLanded = false;
    }

    public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvived, int connectedPlayersOnServer, int scrapCollectedOnServer)
    {
        EndOfGame(bodiesInsured, connectedPlayersOnServer, scrapCollectedOnServer);
    }

    public void ResetShip()
    {
    }
}

public partial class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }

    public PlayerControllerB localPlayerController;
    public bool isDisconnecting;
    public bool isHostingGame;
    public string disconnectionReasonMessage;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake()
    {
        Instance = this;
    }

    public void Disconnect()
    {
        isDisconnecting = true;
        NetworkManager.Singleton?.Shutdown();
        isDisconnecting = false;
    }

    public void ResetSavedGameValues()
    {
    }
}

public partial class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public int[] itemSalesPercentages = new int[0];
    public Item[] buyableItemsList = new Item[0];
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public int numberOfItemsInDropship;

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    // Every buyable item starts at full price (100 percent); the array must hold one per item.
    public void SetItemSales()
    {
        for (int i = 0; i < buyableItemsList.Length; i++)
        {
            itemSalesPercentages[i] = 100;
        }
    }
}

public partial class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;

    /// <summary>Moves the local player to the entrance point (the other side of the door).</summary>
    public void TeleportPlayer()
    {
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        if (player != null && entrancePoint != null)
        {
            player.transform.position = entrancePoint.position;
            player.isInsideFactory = isEntranceToBuilding;
        }
    }

    public void StartOpeningEntrance()
    {
    }
}

public partial class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int creditsWorth;
    public int minValue;
    public int maxValue;
    public float verticalOffset;
    public Vector3 restingRotation;
}

public partial class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public partial class BuyableVehicle
{
    public string vehicleDisplayName;
    public int creditsWorth;
}

public partial class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }

    public float scrapValueMultiplier = 1f;
    public SelectableLevel currentLevel;
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public DunGen.RuntimeDungeon dungeonGenerator;
    public DungeonFlowType[] dungeonFlowTypes = new DungeonFlowType[0];
    public MineshaftElevatorController currentMineshaftElevator;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Where the facility's main entrance (id 0) stands, inside or outside, at its door or where it lets players out.</summary>
    public static Vector3 FindMainEntrancePosition(bool atEntrancePoint, bool outside)
    {
        foreach (EntranceTeleport entrance in FindObjectsOfType<EntranceTeleport>())
        {
            if (entrance.entranceId == 0 && entrance.isEntranceToBuilding == outside)
            {
                return atEntrancePoint && entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
            }
        }

        return Vector3.zero;
    }

    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        // Only the level is stored: no dungeon is generated and nothing spawns, unlike the game's
        // level loading.
        currentLevel = newLevel;
    }
}

public partial class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public bool spawnEnemiesAndScrap = true;
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
}

public partial class IntWithRarity
{
    public int id;
    public int rarity;
}

public partial class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public partial class EnemyType : ScriptableObject
{
    public string enemyName;
}

public partial class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool isInFactory = true;
    public bool scrapPersistedThroughRounds;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public Transform radarIcon;

    public void SetScrapValue(int setValueTo)
    {
        // Only the field changes; the game's version also updates the item's scan node text with
        // the value.
        scrapValue = setValueTo;
    }
}

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public ulong playerClientId;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public ulong actualClientId;
        public Camera gameplayCamera;
        public QuickMenuManager quickMenuManager;
        public Sprite grabItemIcon;
        public bool isPlayerControlled;
    }
}

public partial class QuickMenuManager : MonoBehaviour
{
    public GameObject menuContainer;
}

public partial class ManualCameraRenderer : NetworkBehaviour
{
    public MeshRenderer mesh;
    public int materialIndex;
}

public partial class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public bool isInsidePlayerShip;
    public bool moveTowardsDestination;
    public Vector3 destination;

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        // The checkForPath argument is ignored and the result is always true, so a destination
        // with no path is still accepted.
        destination = position;
        moveTowardsDestination = true;
        return true;
    }
}

public partial class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; set; }

    public float normalizedTimeOfDay;
    public int numberOfHours = 18;

    private void Awake()
    {
        Instance = this;
    }
}

[System.Serializable]
public partial class InteractEvent
{
    private readonly List<System.Action<PlayerControllerB>> _listeners = new List<System.Action<PlayerControllerB>>();

    public void AddListener(System.Action<PlayerControllerB> call) => _listeners.Add(call);
    public void RemoveListener(System.Action<PlayerControllerB> call) => _listeners.Remove(call);
    public void Invoke(PlayerControllerB player) => _listeners.ForEach(listener => listener(player));
}

[System.Serializable]
public partial class InteractEventFloat
{
}

/// <summary>The game's interactable trigger: a press runs onInteract while interactable.</summary>
public partial class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip;
    public string disabledHoverTip;
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public bool oneHandedItemAllowed;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold;
    public float timeToHoldSpeedMultiplier;
    public bool interactCooldown;
    public float cooldownTime;
    public bool disableTriggerMesh;
    public InteractEvent onInteract;
    public InteractEvent onInteractEarly;
    public InteractEvent onInteractEarlyOtherClients;
    public InteractEvent onStopInteract;
    public InteractEvent onCancelAnimation;
    public InteractEventFloat holdingInteractEvent;

    public void Interact(Transform playerTransform)
    {
        if (interactable)
        {
            onInteract?.Invoke(playerTransform.GetComponent<PlayerControllerB>());
        }
    }
}

public partial class AdjacentRoomCullingModified : MonoBehaviour
{
    public Dictionary<DunGen.Tile, List<Renderer>> tileRenderers = new Dictionary<DunGen.Tile, List<Renderer>>();
}

public partial class DungeonFlowType
{
    public DunGen.Graph.DungeonFlow dungeonFlow;
}

public partial class MineshaftElevatorController : MonoBehaviour
{
    public Transform elevatorTopPoint;
    public Transform elevatorBottomPoint;
}

public partial class TerminalAccessibleObject : MonoBehaviour
{
}

public partial class DoorLock : MonoBehaviour
{
}

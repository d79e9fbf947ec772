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
    public bool shipHasLanded;
    public bool inShipPhase = true;
    public bool shipIsLeaving;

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
    }

    public void ShipLeave()
    {
        shipIsLeaving = true;
    }

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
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

    private void Awake()
    {
        Instance = this;
    }

    public void Disconnect()
    {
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

    public void SetItemSales()
    {
    }
}

public partial class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;

    public void TeleportPlayer()
    {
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
}

public partial class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
}

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public ulong playerClientId;
        public bool isPlayerDead;
        public bool isInsideFactory;
    }
}

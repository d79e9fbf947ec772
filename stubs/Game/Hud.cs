// Stand-in for the game's HUD and scan classes (HUDManager, ScanNodeProperties): the fields the
// plug-in reads and the methods it patches, with plain bodies.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; set; }

    public GameObject HUDContainer;
    public RawImage playerScreenTexture;
    public RectTransform[] scanElements = new RectTransform[0];
    public Dictionary<RectTransform, ScanNodeProperties> scanNodes = new Dictionary<RectTransform, ScanNodeProperties>();
    public List<ScanNodeProperties> nodesOnScreen = new List<ScanNodeProperties>();
    public RaycastHit[] scanNodesHit = new RaycastHit[13];
    public HUDElement Inventory, Chat, PlayerInfo, Tooltips, InstabilityCounter, Clock, Compass;
    public EndOfGameStatUIElements statsUIElements;
    public Animator endgameStatsAnimator;
    public Animator playersFiredAnimator;
    public Animator gameOverAnimator;
    public TextMeshProUGUI chatText;
    public TMP_InputField chatTextField;
    public Image PTTIcon;
    public PlayerLevel[] playerLevels = new PlayerLevel[0];
    public int localPlayerLevel;
    public int localPlayerXP;
    public Image playerLevelMeter;
    public TextMeshProUGUI playerLevelText;
    public TextMeshProUGUI playerLevelXPCounter;
    public TextMeshProUGUI EndOfRunStatsText;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>One scan pass: the nodes a sphere cast along the player's view finds take free scan elements.</summary>
    public void AssignNewNodes(PlayerControllerB playerScript)
    {
        Transform eye = playerScript.gameplayCamera.transform;
        int count = Physics.SphereCastNonAlloc(new Ray(eye.position, eye.forward), 20f, scanNodesHit, 80f, 4194304);
        for (int i = 0; i < count && nodesOnScreen.Count < scanElements.Length; i++)
        {
            ScanNodeProperties node = scanNodesHit[i].transform.GetComponent<ScanNodeProperties>();
            if (MeetsScanNodeRequirements(node, playerScript))
            {
                AssignNodeToUIElement(node);
            }
        }
    }

    private bool MeetsScanNodeRequirements(ScanNodeProperties node, PlayerControllerB playerScript)
    {
        // Only null and death are checked; the game's own check, as far as known, also weighs the
        // node's minRange, maxRange and requiresLineOfSight, which are unused here.
        return node != null && !playerScript.isPlayerDead;
    }

    private void AssignNodeToUIElement(ScanNodeProperties node)
    {
        if (nodesOnScreen.Contains(node))
        {
            return;
        }

        foreach (RectTransform element in scanElements)
        {
            if (!scanNodes.ContainsKey(element))
            {
                scanNodes[element] = node;
                nodesOnScreen.Add(node);
                return;
            }
        }
    }

    public void SetPlayerLevel(bool isDead, bool mostProfitable, bool allPlayersDead)
    {
    }

    public void SetPlayerLevelSmoothly(int XPGain)
    {
        localPlayerXP += XPGain;
    }

    public void FillEndGameStats(int scrapCollected = 0)
    {
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // The tip only goes to the log; no HUD panel is shown and useSave and prefsKey are
        // ignored.
        Debug.Log($"[HUD tip] {headerText}: {bodyText}");
    }
}

public partial class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int maxRange;
    public int minRange;
    public bool requiresLineOfSight;
    public int nodeType;
    public int creatureScanID;
}

[System.Serializable]
public partial class HUDElement
{
    public CanvasGroup canvasGroup;
    public float targetAlpha = 1f;
}

public partial class EndOfGameStatUIElements
{
    public Image allPlayersDeadOverlay;
    public TextMeshProUGUI[] playerNamesText = new TextMeshProUGUI[0];
    public TextMeshProUGUI[] playerNotesText = new TextMeshProUGUI[0];
    public Image[] playerStates = new Image[0];
    public TextMeshProUGUI quotaNumerator;
    public TextMeshProUGUI quotaDenominator;
    public TextMeshProUGUI gradeLetter;
    public TextMeshProUGUI penaltyAddition;
    public TextMeshProUGUI penaltyTotal;
    public Sprite aliveIcon;
    public Sprite deceasedIcon;
    public Sprite missingIcon;
}

[System.Serializable]
public partial class PlayerLevel
{
    public string levelName;
    public int XPMin;
    public int XPMax;
}

// Stand-in for the game's HUD and scan classes (HUDManager, ScanNodeProperties): the fields the
// plug-in reads and the methods it patches, with plain bodies.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; set; }

    public GameObject HUDContainer;
    public RawImage playerScreenTexture;
    public RectTransform[] scanElements = new RectTransform[0];
    public HUDElement Inventory, Chat, PlayerInfo, Tooltips, InstabilityCounter, Clock, Compass;
    public EndOfGameStatUIElements statsUIElements;
    public Animator endgameStatsAnimator;
    public Animator playersFiredAnimator;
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

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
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

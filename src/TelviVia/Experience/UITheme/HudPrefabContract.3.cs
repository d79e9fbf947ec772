// The HUD prefab contract: the paths, components, fill settings, fonts and Animator
// parameters every HUD prefab must carry. The loader calls Check once it has loaded a
// prefab as a GameObject; each failure names the key and what is missing.
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Declares the bind points, required Animator parameters and pooled roots of each
    /// HUD prefab key, and checks a loaded prefab snapshot against them.
    /// </summary>
    public static class HudPrefabContract
    {
        /// <summary>
        /// Public key constants for callers; each spells the same name as the matching KeyNames
        /// entry. Lookups through FindKey ignore case, so these spellings only decide how keys
        /// appear in messages when they are passed through TryNormalizeKey or Check.
        /// </summary>
        public const string Vitals = "Vitals";
        public const string Hotbar = "Hotbar";
        public const string Clock = "Clock";
        /// <summary>
        /// Every node carrying TextMeshProUGUI must report a font whose name starts with this text.
        /// The prefix match is ordinal and case-sensitive, so a font named "Plain SDF" or one
        /// spelled with different capitals fails.
        /// </summary>
        public const string FontPrefix = "IBMPlexMono";
        /// <summary>
        /// Fill method names that bind points may demand. Check compares them ordinally with
        /// node.FillMethod, so the snapshot must report fill methods in exactly these spellings.
        /// </summary>
        public const string FillRadial360 = "Radial360";
        public const string FillHorizontal = "Horizontal";
        public const string FillVertical = "Vertical";
        /// <summary>
        /// Key constants for the remaining panels. Their values must stay identical, ignoring case,
        /// to the KeyNames entries, because every lookup goes through FindKey against KeyNames.
        /// </summary>
        public const string Scan = "Scan";
        public const string Notifications = "Notifications";
        public const string ControlTips = "ControlTips";
        public const string ContractCard = "ContractCard";
        public const string Chat = "Chat";
        public const string RoundEnd = "RoundEnd";
        public const string QuotaBanners = "QuotaBanners";
        public const string DeskSale = "DeskSale";
        public const string PlanetCard = "PlanetCard";
        public const string Loading = "Loading";
        public const string PickupRows = "PickupRows";
        public const string DeathScreen = "DeathScreen";

        /// <summary>
        /// Index order here is the contract's spine: the key at index i selects row i of
        /// DeclaredTable, ParameterTable and the two expanded tables. Adding or moving a key means
        /// adding or moving the row at the same index in both DeclaredTable and ParameterTable, or
        /// keys silently get another panel's rules. These strings are also the canonical spellings
        /// that TryNormalizeKey returns and Check prints.
        /// </summary>
        private static readonly IReadOnlyList<string> KeyNames =
        [
            "Vitals",
            "Hotbar",
            "Clock",
            "Scan",
            "Notifications",
            "ControlTips",
            "ContractCard",
            "Chat",
            "RoundEnd",
            "QuotaBanners",
            "DeskSale",
            "PlanetCard",
            "Loading",
            "PickupRows",
            "DeathScreen"
        ];

        /// <summary>
        /// Namespaces a prefab component may come from. IsAllowedNamespace needs an exact match of
        /// the whole namespace, so a type in a nested namespace such as UnityEngine.UI.Extensions
        /// is rejected even though it starts with UnityEngine.UI.
        /// </summary>
        private static readonly IReadOnlyList<string> NamespaceNames = [
            "UnityEngine",
            "UnityEngine.UI",
            "TMPro"
        ];

        // component full type names
        private const string RectTransform = "UnityEngine.RectTransform";
        /// <summary>
        /// Components are named by full type name because Check looks for these exact strings in
        /// node.Components. ShortName trims them to the class name only when building messages.
        /// </summary>
        private const string CanvasGroup = "UnityEngine.CanvasGroup";
        /// <summary>
        /// The only Animator name Check counts when it enforces one Animator per node and limits
        /// Animators to the root and pooled roots.
        /// </summary>
        private const string Animator = "UnityEngine.Animator";
        private const string Image = "UnityEngine.UI.Image";
        private const string RawImage = "UnityEngine.UI.RawImage";
        /// <summary>
        /// Besides being required on some nodes, LayoutElement and CanvasGroup gate the
        /// ignore-layout and ignore-parent-groups checks. Those checks run only when the node
        /// actually has the component, so a missing component is reported once, as "lacks".
        /// </summary>
        private const string LayoutElement = "UnityEngine.UI.LayoutElement";
        private const string Mask = "UnityEngine.UI.Mask";
        private const string RectMask2D = "UnityEngine.UI.RectMask2D";
        private const string VerticalLayoutGroup = "UnityEngine.UI.VerticalLayoutGroup";
        private const string HorizontalLayoutGroup = "UnityEngine.UI.HorizontalLayoutGroup";
        private const string ContentSizeFitter = "UnityEngine.UI.ContentSizeFitter";
        /// <summary>
        /// TextMeshProUGUI also picks the nodes that get the font-prefix check, wherever they sit,
        /// not only at bind points.
        /// </summary>
        private const string TextMeshProUGUI = "TMPro.TextMeshProUGUI";
        /// <summary>
        /// Show, Hide and Warning triggers required on every notification card's own Animator. This
        /// must be declared above DeclaredTable: static field initializers run in text order, so
        /// placed below it the pools would capture null and ExpandPooledRoots would throw while the
        /// type initializes.
        /// </summary>
        private static readonly IReadOnlyList<HudPrefabParameter> CardParameters = [
            new("Show", HudPrefabParameterType.Trigger),
            new("Hide", HudPrefabParameterType.Trigger),
            new("Warning", HudPrefabParameterType.Trigger)
        ];
        /// <summary>
        /// A repeated subtree: Count members whose paths come from Member, each expected to contain
        /// every Template point. When Parameters is non-empty, each member root is also a pooled
        /// root that must carry its own Animator with those parameters.
        /// </summary>
        private sealed class Pool(
            Func<int, string> member,
            int count,
            IReadOnlyList<HudPrefabParameter> parameters,
            params HudPrefabBindPoint[] template)
        {
            /// <summary>
            /// Maps a member index from 0 to Count-1 to the member's path from the prefab root. For
            /// example, NotificationPath.Tip(2) gives "Tips/Tip2".
            /// </summary>
            internal readonly Func<int, string> Member = member;
            /// <summary>
            /// How many members ExpandBindPoints and ExpandPooledRoots generate. Zero would add no
            /// points and no roots.
            /// </summary>
            internal readonly int Count = count;
            /// <summary>
            /// An empty list means members are not pooled roots, so any Animator on them is
            /// reported as not allowed. The list is shared, not copied, by every
            /// HudPrefabPooledRoot the pool produces.
            /// </summary>
            internal readonly IReadOnlyList<HudPrefabParameter> Parameters = parameters;
            /// <summary>
            /// Template paths are relative to each member; the "" entry stands for the member node
            /// itself. ExpandBindPoints turns each one into a member-specific point with At.
            /// </summary>
            internal readonly HudPrefabBindPoint[] Template = template;
        }
        /// <summary>
        /// The per-key declarations, one row per KeyNames index, mixing plain bind points with Pool
        /// entries that ExpandBindPoints unrolls. Any other entry type makes the cast in
        /// ExpandBindPoints throw during type initialization. Most pool counts are literals, not
        /// the *Count constants, so changing ScanPath.NodeCount alone does not change how many Node
        /// paths Check requires. For example, the Scan row gives 1 + 16×8 + 8×1 + 4×9 + 3 = 176
        /// points.
        /// </summary>
        private static readonly object[][] DeclaredTable =
        [
            [
                new HudPrefabBindPoint("", null, RectTransform),
                new HudPrefabBindPoint("Ring", HudPrefabContract.FillRadial360, Image),
                new HudPrefabBindPoint("Silhouette", null, Image),
                new HudPrefabBindPoint("SilhouetteFill", HudPrefabContract.FillVertical, 0, false, false, false, Image),
                OptionalPoint("HitFlash", Image),
                OptionalPoint("Mic", Image),
                new HudPrefabBindPoint("HpText", null, TextMeshProUGUI),
                new HudPrefabBindPoint("HpTick", null, Image),
                new HudPrefabBindPoint("WeightText", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Battery", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Battery/Meter", HudPrefabContract.FillHorizontal, Image),
                new HudPrefabBindPoint("Battery/Pct", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Utility", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Utility/Icon", null, Image)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform),
                new HudPrefabContract.Pool(
                    HudPrefabContract.HotbarPath.Slot, 8, [],
                    new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                    new HudPrefabBindPoint("Frame", null, Image, CanvasGroup),
                    new HudPrefabBindPoint("Selected", null, Image, CanvasGroup),
                    new HudPrefabBindPoint("Index", null, TextMeshProUGUI, CanvasGroup),
                    new HudPrefabBindPoint("Icon", null, Image)),
                new HudPrefabBindPoint("HandsFull", null, true, TextMeshProUGUI, CanvasGroup, LayoutElement)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Container", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Container/Compass", null, RectTransform, RectMask2D),
                new HudPrefabBindPoint("Container/Compass/Tape", null, RawImage),
                new HudPrefabBindPoint("Container/Time", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Container/ShipLeaving", null, Image, CanvasGroup)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform),
                new HudPrefabContract.Pool(
                    HudPrefabContract.ScanPath.Node, 16, [],
                    new HudPrefabBindPoint("", null, RectTransform),
                    new HudPrefabBindPoint("Box", null, RectTransform, CanvasGroup),
                    new HudPrefabBindPoint("Box/Threat", null, RectTransform, CanvasGroup),
                    new HudPrefabBindPoint("Tag", null, RectTransform, CanvasGroup),
                    new HudPrefabBindPoint("Tag/Name", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Tag/Sub", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Tag/Tick", null, Image),
                    new HudPrefabBindPoint("Barcode", null, Image)),
                new HudPrefabContract.Pool(
                    HudPrefabContract.ScanPath.BarcodeSprite, 8, [],
                    new HudPrefabBindPoint("", null, Image)),
                new HudPrefabContract.Pool(
                    HudPrefabContract.ScanPath.Pin, 4, [],
                    new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                    new HudPrefabBindPoint("Corners", null, RectTransform),
                    new HudPrefabBindPoint("Dot", null, Image),
                    new HudPrefabBindPoint("Chevron", null, RectTransform),
                    new HudPrefabBindPoint("Tag", null, RectTransform, CanvasGroup),
                    new HudPrefabBindPoint("Tag/Name", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Tag/Sub", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Tag/Tick", null, Image),
                    new HudPrefabBindPoint("Barcode", null, Image)),
                OptionalPoint("Total", TextMeshProUGUI, CanvasGroup),
                OptionalPoint("Total/RuleUpper", RectTransform),
                OptionalPoint("Total/RuleLower", RectTransform)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform),
                new HudPrefabBindPoint("Tips", null, RectTransform, VerticalLayoutGroup),
                new HudPrefabContract.Pool(
                    HudPrefabContract.NotificationPath.Tip,
                    HudPrefabContract.NotificationPath.CardCount, CardParameters,
                    new HudPrefabBindPoint("", null, RectTransform, CanvasGroup, Animator),
                    new HudPrefabBindPoint("Header", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Body", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Badge", null, Image, CanvasGroup),
                    new HudPrefabBindPoint("Rule", null, Image)),
                new HudPrefabBindPoint("Globals", null, RectTransform, VerticalLayoutGroup),
                new HudPrefabContract.Pool(
                    HudPrefabContract.NotificationPath.Global,
                    HudPrefabContract.NotificationPath.CardCount, CardParameters,
                    new HudPrefabBindPoint("", null, RectTransform, CanvasGroup, Animator),
                    new HudPrefabBindPoint("Body", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("RuleL", null, Image),
                    new HudPrefabBindPoint("RuleR", null, Image)),
                new HudPrefabBindPoint("Statuses", null, RectTransform, VerticalLayoutGroup),
                new HudPrefabContract.Pool(
                    HudPrefabContract.NotificationPath.Status,
                    HudPrefabContract.NotificationPath.CardCount, CardParameters,
                    new HudPrefabBindPoint("", null, RectTransform, CanvasGroup, Animator),
                    new HudPrefabBindPoint("Header", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Body", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Tick", null, Image))
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform),
                new HudPrefabBindPoint("Lines", null, RectTransform, VerticalLayoutGroup),
                new HudPrefabContract.Pool(
                    HudPrefabContract.ControlTipsPath.Line,
                    HudPrefabContract.ControlTipsPath.LineCount, [],
                    new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                    new HudPrefabBindPoint("Text", null, TextMeshProUGUI)),
                new HudPrefabBindPoint("Cursor", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Cursor/Ring", null, Image),
                new HudPrefabBindPoint("Cursor/Hold", HudPrefabContract.FillRadial360, Image),
                new HudPrefabBindPoint("Cursor/Text", null, TextMeshProUGUI)
            ],
            [
                new HudPrefabBindPoint("", null, default(int?), false, true, false, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Plate", null, RectTransform, Image),
                new HudPrefabBindPoint("Frame", null, RectTransform, Image),
                new HudPrefabBindPoint("HeaderDock", null, RectTransform),
                new HudPrefabBindPoint("HeaderDock/Header", null, RectTransform, HorizontalLayoutGroup, ContentSizeFitter),
                new HudPrefabBindPoint("HeaderDock/Header/Icon", null, Image),
                new HudPrefabBindPoint("HeaderDock/Header/Title", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Rows", null, RectTransform, VerticalLayoutGroup, ContentSizeFitter),
                new HudPrefabContract.Pool(
                    HudPrefabContract.ContractCardPath.Objective, 4, [],
                    new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                    new HudPrefabBindPoint("Box", null, Image),
                    new HudPrefabBindPoint("Done", null, Image, CanvasGroup),
                    new HudPrefabBindPoint("Failed", null, Image, CanvasGroup),
                    new HudPrefabBindPoint("Text", null, TextMeshProUGUI)),
                new HudPrefabBindPoint(HudPrefabContract.ContractCardPath.Side, null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint(Child(HudPrefabContract.ContractCardPath.Side, "Box"), null, Image),
                new HudPrefabBindPoint(Child(HudPrefabContract.ContractCardPath.Side, "Done"), null, Image, CanvasGroup),
                new HudPrefabBindPoint(Child(HudPrefabContract.ContractCardPath.Side, "Failed"), null, Image, CanvasGroup),
                new HudPrefabBindPoint(Child(HudPrefabContract.ContractCardPath.Side, "Text"), null, TextMeshProUGUI),
                new HudPrefabBindPoint(Child(HudPrefabContract.ContractCardPath.Side, "Label"), null, TextMeshProUGUI),
                new HudPrefabBindPoint(HudPrefabContract.ContractCardPath.Fault, null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint(Child(HudPrefabContract.ContractCardPath.Fault, "Text"), null, TextMeshProUGUI),
                new HudPrefabBindPoint(HudPrefabContract.ContractCardPath.Result, null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint(Child(HudPrefabContract.ContractCardPath.Result, "Text"), null, TextMeshProUGUI),
                new HudPrefabBindPoint("BeltDock", null, RectTransform, CanvasGroup)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Plate", null, Image),
                new HudPrefabBindPoint("Rule", null, Image),
                new HudPrefabBindPoint("Log", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Hint", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Input", null, TextMeshProUGUI)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Report", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Report/Title", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Report/Outcome", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Report/Rows", null, RectTransform),
                new HudPrefabContract.Pool(
                    HudPrefabContract.RoundEndPath.Row, 4, [],
                    new HudPrefabBindPoint("", null, RectTransform),
                    new HudPrefabBindPoint("Name", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("State", null, Image),
                    new HudPrefabBindPoint("Notes", null, TextMeshProUGUI),
                    OptionalPoint("Total", TextMeshProUGUI)),
                new HudPrefabBindPoint("Report/Meters", null, RectTransform, HorizontalLayoutGroup),
                new HudPrefabContract.Pool(
                    HudPrefabContract.RoundEndPath.MeterCell, 6, [],
                    new HudPrefabBindPoint("", null, RectTransform),
                    new HudPrefabBindPoint("Label", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Value", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Qualifier", null, TextMeshProUGUI)),
                new HudPrefabBindPoint("Report/Rows/AllDead", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Report/Rows/AllDead/Survivors", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Report/Rows/AllDead/Scrap", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Fines", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Fines/Title", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Fines/Line", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Fines/Total", null, TextMeshProUGUI),
                new HudPrefabBindPoint("XpRank", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("XpRank/Rank", null, TextMeshProUGUI),
                new HudPrefabBindPoint("XpRank/Value", null, TextMeshProUGUI),
                new HudPrefabBindPoint("XpRank/Fill", FillHorizontal, 0, false, false, false, Image),
                OptionalPoint("XpRank/Next", TextMeshProUGUI),
                OptionalPoint("XpRank/Gain", TextMeshProUGUI),
                new HudPrefabBindPoint("Fired", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Fired/Title", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Fired/Body", null, TextMeshProUGUI)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("DaysLeft", null, RectTransform, CanvasGroup, VerticalLayoutGroup),
                new HudPrefabBindPoint("DaysLeft/Value", null, TextMeshProUGUI),
                new HudPrefabBindPoint("DaysLeft/Label", null, TextMeshProUGUI),
                new HudPrefabBindPoint("NewQuota", null, RectTransform, CanvasGroup, VerticalLayoutGroup),
                new HudPrefabBindPoint("NewQuota/Met", null, TextMeshProUGUI),
                new HudPrefabBindPoint("NewQuota/Label", null, TextMeshProUGUI),
                new HudPrefabBindPoint("NewQuota/Value", null, TextMeshProUGUI),
                new HudPrefabBindPoint("NewQuota/Overtime", null, TextMeshProUGUI)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Heading", null, TextMeshProUGUI),
                new HudPrefabBindPoint("ScrollHint", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Rows", null, RectTransform, RectMask2D),
                new HudPrefabBindPoint("Rows/List", null, RectTransform, VerticalLayoutGroup, ContentSizeFitter),
                new HudPrefabContract.Pool(
                    HudPrefabContract.DeskSalePath.Row, 16, [],
                    new HudPrefabBindPoint("", null, RectTransform),
                    new HudPrefabBindPoint("Name", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Value", null, TextMeshProUGUI)),
                new HudPrefabBindPoint("Total/Label", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Total/Value", null, TextMeshProUGUI)
            ],
            [
                new HudPrefabBindPoint(
                    "", null, RectTransform, CanvasGroup, VerticalLayoutGroup, ContentSizeFitter),
                new HudPrefabBindPoint("Header/Label", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Header/Name", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Summary", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Security", null, TextMeshProUGUI, CanvasGroup),
                new HudPrefabBindPoint("Risk/Label", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Risk/Value", null, TextMeshProUGUI)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("TopBand", null, Image),
                new HudPrefabBindPoint("BottomBand", null, Image),
                new HudPrefabBindPoint("TopBand/Moon", null, TextMeshProUGUI),
                new HudPrefabBindPoint("TopBand/Weather", null, TextMeshProUGUI),
                new HudPrefabBindPoint("TopBand/Contract", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Hint", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Status", null, TextMeshProUGUI)
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform),
                new HudPrefabBindPoint("Rows", null, RectTransform),
                new HudPrefabContract.Pool(
                    HudPrefabContract.PickupRowsPath.Row, 5, [],
                    new HudPrefabBindPoint("", null, RectTransform),
                    new HudPrefabBindPoint("Reveal", null, Image, Mask),
                    new HudPrefabBindPoint("Reveal/Head", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Reveal/Name", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Reveal/Barcode", null, Image),
                    new HudPrefabBindPoint("Reveal/Number", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Blocks", null, Image)),
                new HudPrefabContract.Pool(
                    HudPrefabContract.PickupRowsPath.BarcodeSprite, 8, [],
                    new HudPrefabBindPoint("", null, Image)),
                new HudPrefabContract.Pool(
                    HudPrefabContract.PickupRowsPath.MaskSprite, 3, [],
                    new HudPrefabBindPoint("", null, Image)),
                new HudPrefabContract.Pool(
                    HudPrefabContract.PickupRowsPath.BlocksSprite, 3, [],
                    new HudPrefabBindPoint("", null, Image))
            ],
            [
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint("Field", null, Image),
                new HudPrefabBindPoint("Log", null, RectTransform),
                new HudPrefabBindPoint("Log/Prompt", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Log/Cursor", null, TextMeshProUGUI),
                new HudPrefabContract.Pool(
                    HudPrefabContract.DeathScreenPath.Line, 16, [],
                    new HudPrefabBindPoint("", null, RectTransform),
                    new HudPrefabBindPoint("Key", null, TextMeshProUGUI),
                    new HudPrefabBindPoint("Value", null, TextMeshProUGUI)),
                new HudPrefabContract.Pool(
                    HudPrefabContract.DeathScreenPath.Rule, 2, [],
                    new HudPrefabBindPoint("", null, Image)),
                new HudPrefabBindPoint("Cause/Label", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Cause/Word", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Cause/Where", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Figure", null, RectTransform, RectMask2D),
                new HudPrefabBindPoint("Figure/Art", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Figure/ScanLine", null, Image),
                new HudPrefabBindPoint("Tag/Barcode", null, Image),
                new HudPrefabBindPoint("Tag/Name", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Band", null, Image),
                new HudPrefabBindPoint("Headline", null, TextMeshProUGUI),
                new HudPrefabBindPoint("Sub", null, TextMeshProUGUI),
                new HudPrefabContract.Pool(
                    HudPrefabContract.DeathScreenPath.BarcodeSprite, 8, [],
                    new HudPrefabBindPoint("", null, Image))
            ]
        ];
        /// <summary>
        /// Must stay declared after DeclaredTable, since ExpandBindPoints reads it during the same
        /// text-ordered static initialization. A null there would throw in the type initializer.
        /// </summary>
        private static readonly IReadOnlyList<HudPrefabBindPoint>[] BindPointTable = ExpandBindPoints();
        /// <summary>
        /// Animator parameters required on each prefab root's controller, one row per KeyNames
        /// index. The names are compared ordinally, so the Vitals "blink" and Clock "visible" must
        /// appear in lowercase in the controller. Pool members' parameters live on their Pool
        /// entries, not here.
        /// </summary>
        private static readonly IReadOnlyList<HudPrefabParameter>[] ParameterTable =
        [
            [
                new("SmallHit", HudPrefabParameterType.Trigger),
                new("CriticalHit", HudPrefabParameterType.Trigger),
                new("HealFromCritical", HudPrefabParameterType.Trigger),
                new("GetItem", HudPrefabParameterType.Trigger),
                new("blink", HudPrefabParameterType.Bool)
            ],
            [],
            [ new(Param.Visible, HudPrefabParameterType.Bool) ],
            [],
            [],
            [],
            [
                new(Param.Intro, HudPrefabParameterType.Trigger),
                new(Param.Hide, HudPrefabParameterType.Trigger)
            ],
            [
                new(Param.Show, HudPrefabParameterType.Trigger),
                new(Param.Hide, HudPrefabParameterType.Trigger)
            ],
            [
                new(Param.Show, HudPrefabParameterType.Trigger),
                new(Param.Advance, HudPrefabParameterType.Trigger),
                new(Param.Hide, HudPrefabParameterType.Trigger)
            ],
            [
                new(Param.Show, HudPrefabParameterType.Trigger),
                new(Param.Advance, HudPrefabParameterType.Trigger),
                new(Param.Hide, HudPrefabParameterType.Trigger),
                new(Param.Urgent, HudPrefabParameterType.Bool)
            ],
            [
                new(Param.Show, HudPrefabParameterType.Trigger),
                new(Param.Hide, HudPrefabParameterType.Trigger)
            ],
            [
                new(Param.Show, HudPrefabParameterType.Trigger),
                new(Param.Hide, HudPrefabParameterType.Trigger)
            ],
            [
                new(Param.Show, HudPrefabParameterType.Trigger),
                new(Param.Hide, HudPrefabParameterType.Trigger)
            ],
            [],
            []
        ];
        /// <summary>
        /// Pooled roots whose Animator controllers must declare their pool's
        /// parameters, ordered by root then pool.
        /// </summary>
        private static readonly IReadOnlyList<HudPrefabPooledRoot>[] PooledRootTable = ExpandPooledRoots();
        /// <summary>
        /// Both fill-origin constants are 0 because the horizontal and vertical origin numberings
        /// each start at 0; which one applies depends on the point's fill method.
        /// </summary>
        public const int FillOriginLeft = 0;
        public const int FillOriginBottom = 0;
        /// <summary>
        /// Exposes the canonical key list in the same index order as every table.
        /// </summary>
        public static IReadOnlyList<string> Keys => KeyNames;

        public static IReadOnlyList<string> AllowedNamespaces => NamespaceNames;

        /// <summary>
        /// Maps any casing of a known key to its canonical spelling, for example "vitals" to
        /// "Vitals". On failure, including a null name, it sets key to null and returns false.
        /// </summary>
        public static bool TryNormalizeKey(string name, out string key)
        {
            int index = FindKey(name);
            key = index < 0 ? null : KeyNames[index];
            return index >= 0;
        }

        /// <summary>
        /// Returns the expanded bind points for a key in any casing: pooled members already
        /// unrolled, in DeclaredTable order. Returns null, not an empty list, for an unknown key.
        /// </summary>
        public static IReadOnlyList<HudPrefabBindPoint> BindPoints(string key)
        {
            int index = FindKey(key);
            return index >= 0 ? BindPointTable[index] : null;
        }

        /// <summary>
        /// Returns only the root controller's required parameters; pooled-root parameters come from
        /// PooledRoots. Returns null for an unknown key.
        /// </summary>
        public static IReadOnlyList<HudPrefabParameter> RequiredParameters(string key)
        {
            int index = FindKey(key);
            return index >= 0 ? ParameterTable[index] : null;
        }

        /// <summary>
        /// Empty for every key whose pools declare no parameters; of the declared rows only
        /// Notifications has entries. Returns null for an unknown key.
        /// </summary>
        public static IReadOnlyList<HudPrefabPooledRoot> PooledRoots(string key)
        {
            int index = FindKey(key);
            return index >= 0 ? PooledRootTable[index] : null;
        }

        /// <summary>
        /// Appends a message for each contract breach to failures and returns true only if this
        /// call added none; entries already in the list do not count. Steps run in a fixed order:
        /// bind points, root Animator and controller, per-node component and Animator rules, then
        /// fonts. One call can report many failures.
        /// </summary>
        public static bool Check(string key, HudPrefabSnapshot snapshot, List<string> failures)
        {
            // Matching ignores case, so "hotbar" is accepted. An unknown or null key is reported
            // with the key as given; a null concatenates as empty text.
            int index = FindKey(key);
            if (index < 0)
            {
                failures.Add(key + ": no bind-point contract");
                return false;
            }
            // From here messages use the canonical spelling, so "hotbar" is reported as "Hotbar:
            // ...".
            key = KeyNames[index];
            // A null snapshot means the prefab did not load as a GameObject; nothing can be
            // inspected, so the check stops after one message.
            if (snapshot == null)
            {
                failures.Add(key + ": prefab did not load as a GameObject");
                return false;
            }

            // Remembers the list's length so the result reflects only failures this call adds.
            int before = failures.Count;
            foreach (HudPrefabBindPoint point in BindPointTable[index])
            {
                // A missing node ends this point's checks. A missing required point gives one
                // "missing" message and no further messages about its components or fill.
                HudPrefabNode node = snapshot.Find(point.Path);
                if (node == null)
                {
                    // Optional points, such as Vitals HitFlash, may be absent; when present they
                    // still face every component and fill rule below.
                    if (!point.Optional)
                        failures.Add(key + ": missing " + DisplayPath(point.Path));
                    continue;
                }

                string display = DisplayPath(point.Path);
                // Each required component missing from the node is listed separately. For example,
                // a Battery node with only a RectTransform gives "Vitals: Battery lacks
                // CanvasGroup".
                foreach (string component in point.Components)
                {
                    if (!node.Components.Contains(component))
                        failures.Add(key + ": " + display + " lacks " + ShortName(component));
                }

                // The fill-origin check runs only when no fill method is demanded or the method
                // already matches, so a wrong method yields one message, not two. The origin
                // comparison is on nullable ints, so a node reporting no origin fails against any
                // expected value.
                if (point.FillMethod != null && !string.Equals(node.FillMethod, point.FillMethod, StringComparison.Ordinal))
                    failures.Add(key + ": " + display + " Image is not Filled " + point.FillMethod);
                else if (point.FillOrigin.HasValue && node.FillOrigin != point.FillOrigin)
                    failures.Add(string.Format("{0}: {1} Image fill origin is not {2}", key, display, point.FillOrigin.Value));

                // GetValueOrDefault treats an unknown IgnoreLayout as false, so an unreadable
                // setting fails. Without a LayoutElement the check is skipped, because the
                // component rule above already reports the lack.
                if (point.RequiresIgnoreLayout && node.Components.Contains(LayoutElement) && !node.IgnoreLayout.GetValueOrDefault())
                    failures.Add(key + ": " + display + " LayoutElement does not ignore layout");
                // Same pattern for CanvasGroup.ignoreParentGroups: it is enforced only when the
                // point demands it and the node has a CanvasGroup, and a null reading counts as
                // not ignoring.
                if (point.RequiresIgnoreParentGroups && node.Components.Contains(CanvasGroup) && !node.IgnoreParentGroups.GetValueOrDefault())
                    failures.Add(key + ": " + display + " CanvasGroup does not ignore parent groups");
            }

            // The prefab root must always have an Animator, whatever its key.
            if (!snapshot.HasAnimator)
                failures.Add(key + ": (root) lacks Animator");
            // The root controller is checked against the key's ParameterTable row even when the
            // root Animator is absent, so that case can also add controller messages.
            CheckController(key, "", snapshot.HasController, snapshot.Parameters, ParameterTable[index], failures);

            IReadOnlyList<HudPrefabPooledRoot> pooledRoots = PooledRootTable[index];
            // This pass covers every node in the snapshot, not only bind points, so stray objects
            // are also screened for missing scripts, foreign namespaces and extra Animators.
            foreach (HudPrefabNode node in snapshot.Nodes)
            {
                // Counts exact Animator entries only; a null entry or an entry from another
                // namespace is reported instead of being counted.
                int animators = 0;
                foreach (string component in node.Components)
                {
                    // A null component entry is reported as a missing script. It is tested before
                    // the namespace check, which would otherwise dereference it.
                    if (component == null)
                        failures.Add(key + ": " + DisplayPath(node.Path) + " has a missing script");
                    else if (!IsAllowedNamespace(component))
                        failures.Add(key + ": " + DisplayPath(node.Path) + " has disallowed " + component);
                    else if (component == Animator)
                        animators++;
                }
                // Nodes without an Animator need no further checks in this pass.
                if (animators == 0)
                    continue;

                // The root ("") is never looked up as a pooled root. Its controller was already
                // checked above, so only its Animator count is checked here.
                HudPrefabPooledRoot pooled = node.Path == "" ? null : FindPooledRoot(pooledRoots, node.Path);
                // Below the root, an Animator is allowed only at a pooled root's exact path. For
                // example, in Notifications, "Tips/Tip1" passes, but "Tips" or "Tips/Tip1/Header"
                // gives "has an Animator; only the root may", and its count check is skipped.
                if (node.Path != "" && pooled == null)
                {
                    failures.Add(key + ": " + DisplayPath(node.Path) + " has an Animator; only the root may");
                    continue;
                }
                // For example, a root with two Animator components gives "(root) has 2 Animators;
                // exactly one allowed".
                if (animators > 1)
                    failures.Add(string.Format("{0}: {1} has {2} Animators; exactly one allowed", key, DisplayPath(node.Path), animators));
                // Each pooled root's own controller must declare its pool's parameters, such as
                // Show, Hide and Warning triggers on every notification card.
                if (pooled != null)
                    CheckController(key, node.Path, node.HasController, node.Parameters, pooled.Parameters, failures);
            }

            // A separate pass after the Animator rules, so font messages always come last for a
            // key.
            foreach (HudPrefabNode node in snapshot.Nodes)
            {
                if (!node.Components.Contains(TextMeshProUGUI))
                    continue;
                // A null font name is reported as "has no font", not compared with the prefix.
                if (node.FontName == null)
                    failures.Add(key + ": " + DisplayPath(node.Path) + " text has no font");
                else if (!node.FontName.StartsWith(FontPrefix, StringComparison.Ordinal))
                    failures.Add(key + ": " + DisplayPath(node.Path) + " font " + node.FontName + " is not " + FontPrefix + "*");
            }

            // True only if this call appended nothing, whatever the list held before.
            return failures.Count == before;
        }

        /// <summary>
        /// Gives the root node, whose path is the empty string, a readable "(root)" label in
        /// messages.
        /// </summary>
        public static string DisplayPath(string path) => path == "" ? "(root)" : path;

        /// <summary>
        /// Shared by the root and the pooled roots: path only labels messages, and
        /// requiredParameters is the list the caller chose for that Animator.
        /// </summary>
        private static void CheckController(
            string key,
            string path,
            bool hasController,
            List<HudPrefabParameter> parameters,
            IReadOnlyList<HudPrefabParameter> requiredParameters,
            List<string> failures)
        {
            string display = DisplayPath(path);
            // A missing controller is reported, but checking continues, since the snapshot may
            // still have read the parameters.
            if (!hasController)
                failures.Add(key + ": " + display + " Animator has no controller");
            // Unreadable parameters make per-parameter checks impossible, so one message replaces
            // them all.
            if (parameters == null)
            {
                failures.Add(key + ": " + display + " Animator parameters could not be read");
                return;
            }

            // Each required parameter gives at most one message: either it is missing or it has
            // the wrong type. Extra parameters on the controller are allowed.
            foreach (HudPrefabParameter expected in requiredParameters)
            {
                // Names match ordinally and case-sensitively, so "Blink" does not satisfy "blink".
                // With duplicate names, Find returns the first, and only that one's type is
                // judged.
                HudPrefabParameter found = parameters.Find(
                    parameter => string.Equals(parameter.Name, expected.Name, StringComparison.Ordinal));
                // For example, a card lacking the Warning trigger gives "Notifications: Tips/Tip0
                // Animator lacks Trigger Warning".
                if (found == null)
                    failures.Add(string.Format("{0}: {1} Animator lacks {2} {3}", key, display, expected.Type, expected.Name));
                else if (found.Type != expected.Type)
                    failures.Add(string.Format("{0}: {1} Animator {2} is {3}, expected {4}", key, display, expected.Name, found.Type, expected.Type));
            }
        }

        /// <summary>
        /// Linear search by exact ordinal path; at most nine roots per key are generated, so a scan
        /// is enough. Returns null when the path is not a pooled root.
        /// </summary>
        private static HudPrefabPooledRoot FindPooledRoot(IReadOnlyList<HudPrefabPooledRoot> pooledRoots, string path)
        {
            foreach (HudPrefabPooledRoot pooledRoot in pooledRoots)
            {
                if (string.Equals(pooledRoot.Path, path, StringComparison.Ordinal))
                    return pooledRoot;
            }
            return null;
        }

        /// <summary>
        /// Joins table paths the same way the path helpers do, with one "/" and no check for empty
        /// parts.
        /// </summary>
        private static string Child(string parent, string child) => parent + "/" + child;

        /// <summary>
        /// Keeps the text after the last dot, so "TMPro.TextMeshProUGUI" becomes "TextMeshProUGUI".
        /// A name without a dot is returned whole, because LastIndexOf gives -1.
        /// </summary>
        private static string ShortName(string fullName) => fullName.Substring(fullName.LastIndexOf('.') + 1);

        /// <summary>
        /// Splits off the namespace at the last dot and requires it to equal an allowed namespace
        /// exactly.
        /// </summary>
        private static bool IsAllowedNamespace(string fullName)
        {
            // For "UnityEngine.UI.Image" this gives 14, the length of "UnityEngine.UI". A type
            // with no namespace gives -1, which no allowed length equals, so it is rejected.
            int length = fullName.LastIndexOf('.');
            foreach (string allowed in NamespaceNames)
            {
                // The length test must come first: it makes the prefix comparison an exact match,
                // so "UnityEngine.UIX.Foo" or a deeper namespace never passes on a shared prefix.
                if (allowed.Length == length && string.CompareOrdinal(fullName, 0, allowed, 0, length) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the KeyNames index that all the parallel tables share, or -1.
        /// </summary>
        private static int FindKey(string name)
        {
            for (int index = 0; index < KeyNames.Count; index++)
            {
                // OrdinalIgnoreCase is why any casing of a key works everywhere. string.Equals
                // with a null name returns false, so null yields -1.
                if (string.Equals(name, KeyNames[index], StringComparison.OrdinalIgnoreCase))
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Builds a point with no fill method, no fill origin and only the final flag set; its
        /// listed components are still required whenever the node exists.
        /// </summary>
        private static HudPrefabBindPoint OptionalPoint(string path, params string[] components) =>
            new HudPrefabBindPoint(path, null, default(int?), false, false, true, components);

        /// <summary>
        /// Unrolls DeclaredTable into flat per-key lists, keeping declaration order. For example,
        /// the Hotbar row becomes the root, Slot0 through Slot7 with five points each, then
        /// HandsFull: 42 points.
        /// </summary>
        private static IReadOnlyList<HudPrefabBindPoint>[] ExpandBindPoints()
        {
            var tables = new IReadOnlyList<HudPrefabBindPoint>[DeclaredTable.Length];
            for (int root = 0; root < DeclaredTable.Length; root++)
            {
                var points = new List<HudPrefabBindPoint>();
                // Entries are either Pool or HudPrefabBindPoint; any other type fails the cast and
                // aborts static initialization.
                foreach (object entry in DeclaredTable[root])
                {
                    if (entry is Pool pool)
                    {
                        // Members are expanded in index order, each with its whole template, so
                        // Slot0's points all come before Slot1's.
                        for (int member = 0; member < pool.Count; member++)
                        {
                            string prefix = pool.Member(member);
                            foreach (HudPrefabBindPoint point in pool.Template)
                                points.Add(point.At(prefix));
                        }
                    }
                    else
                    {
                        points.Add((HudPrefabBindPoint)entry);
                    }
                }
                // Read-only wrappers, so callers of BindPoints cannot change the contract.
                tables[root] = points.AsReadOnly();
            }
            return tables;
        }

        /// <summary>
        /// Builds, per key, the exact paths where a non-root Animator is permitted, together with
        /// the parameters it must declare. Only pools with a non-empty parameter list contribute.
        /// </summary>
        private static IReadOnlyList<HudPrefabPooledRoot>[] ExpandPooledRoots()
        {
            var tables = new IReadOnlyList<HudPrefabPooledRoot>[DeclaredTable.Length];
            for (int root = 0; root < DeclaredTable.Length; root++)
            {
                var roots = new List<HudPrefabPooledRoot>();
                foreach (object entry in DeclaredTable[root])
                {
                    // Pools with empty Parameters add no roots, so an Animator on their members is
                    // reported as not allowed. Notifications gives 3 pools × CardCount 3 = 9
                    // roots, from "Tips/Tip0" to "Statuses/Status2".
                    if (entry is Pool pool && pool.Parameters.Count != 0)
                    {
                        for (int member = 0; member < pool.Count; member++)
                            roots.Add(new HudPrefabPooledRoot(pool.Member(member), pool.Parameters));
                    }
                }
                tables[root] = roots.AsReadOnly();
            }
            return tables;
        }

        /// <summary>
        /// Path helpers for code that binds Hotbar nodes. Check uses only Slot, through the pool
        /// delegate, and reads the DeclaredTable literals for everything else, so any rename must
        /// be made in both places.
        /// </summary>
        public static class HotbarPath
        {
            /// <summary>
            /// Matches the literal 8 in the Hotbar pool; changing one does not change the other.
            /// </summary>
            public const int SlotCount = 8;

            public const string HandsFull = "HandsFull";
            public const string Frame = "Frame";
            public const string Selected = "Selected";
            public const string Index = "Index";
            public const string Icon = "Icon";

            /// <summary>
            /// Member paths sit directly under the root: index 3 gives "Slot3".
            /// </summary>
            public static string Slot(int index) => "Slot" + index;

            /// <summary>
            /// For example, SlotChild(3, Icon) gives "Slot3/Icon", the path that the Hotbar
            /// template's "Icon" point has for member 3.
            /// </summary>
            public static string SlotChild(int index, string child) => Slot(index) + "/" + child;
        }

        /// <summary>
        /// Scan panel paths. The three *Count constants match the literals 16, 4 and 8 in the Scan
        /// pools but do not drive them.
        /// </summary>
        public static class ScanPath
        {
            public const int NodeCount = 16;
            public const int PinCount = 4;
            public const int BarcodeCount = 8;

            public const string Box = "Box";
            public const string Threat = "Box/Threat";
            public const string Tag = "Tag";
            public const string Name = "Tag/Name";
            public const string Sub = "Tag/Sub";
            public const string Tick = "Tag/Tick";
            public const string Barcode = "Barcode";
            public const string Corners = "Corners";
            public const string Dot = "Dot";
            public const string Chevron = "Chevron";
            public const string Total = "Total";
            public const string RuleUpper = "Total/RuleUpper";
            public const string RuleLower = "Total/RuleLower";

            /// <summary>
            /// Nodes sit directly under the root, "Node0" to "Node15". The constants above are
            /// relative to each node or pin.
            /// </summary>
            public static string Node(int index) => "Node" + index;

            /// <summary>
            /// Pins are nested one level down, for example "Pins/Pin2", so the "Pins" container is
            /// implied by the member paths but has no bind point of its own.
            /// </summary>
            public static string Pin(int index) => "Pins/Pin" + index;

            /// <summary>
            /// Gives "Sprites/Barcode0" and up. PickupRowsPath and DeathScreenPath build the same
            /// paths under their own keys.
            /// </summary>
            public static string BarcodeSprite(int index) => "Sprites/Barcode" + index;
        }

        /// <summary>
        /// Notification container and card paths. CardCount is the only count here that actually
        /// drives DeclaredTable, and it does so for all three card pools.
        /// </summary>
        public static class NotificationPath
        {
            /// <summary>
            /// Changing this changes both the card bind points and the number of pooled roots whose
            /// Animators must carry CardParameters.
            /// </summary>
            public const int CardCount = 3;

            public const string Tips = "Tips";
            public const string Globals = "Globals";
            public const string Statuses = "Statuses";

            public const string Header = "Header";
            public const string Body = "Body";
            public const string Badge = "Badge";
            public const string Rule = "Rule";
            public const string RuleL = "RuleL";
            public const string RuleR = "RuleR";
            public const string Tick = "Tick";

            /// <summary>
            /// Cards nest under their container: index 0 gives "Tips/Tip0". Header, Body and the
            /// other constants are relative to a card.
            /// </summary>
            public static string Tip(int index) => Tips + "/Tip" + index;

            public static string Global(int index) => Globals + "/Global" + index;

            public static string Status(int index) => Statuses + "/Status" + index;
        }

        /// <summary>
        /// Control-tip paths; LineCount drives the Lines pool directly.
        /// </summary>
        public static class ControlTipsPath
        {
            public const int LineCount = 12;

            public const string Lines = "Lines";
            public const string Text = "Text";
            public const string Cursor = "Cursor";
            public const string CursorRing = "Cursor/Ring";
            public const string CursorHold = "Cursor/Hold";
            public const string CursorText = "Cursor/Text";

            /// <summary>
            /// For example, index 11, the last with LineCount 12, gives "Lines/Line11".
            /// </summary>
            public static string Line(int index) => Lines + "/Line" + index;
        }

        /// <summary>
        /// Contract card paths. Side, Fault and Result are read by DeclaredTable through Child, so
        /// changing them moves the required nodes.
        /// </summary>
        public static class ContractCardPath
        {
            /// <summary>
            /// Matches the literal 4 in the Objective pool; the two are independent.
            /// </summary>
            public const int ObjectiveCount = 4;

            public const string Plate = "Plate";
            public const string Frame = "Frame";
            public const string HeaderDock = "HeaderDock";
            public const string Header = "HeaderDock/Header";
            public const string Icon = "HeaderDock/Header/Icon";
            public const string Title = "HeaderDock/Header/Title";
            public const string Rows = "Rows";
            /// <summary>
            /// Composed at compile time from Rows, giving "Rows/Side". Its children in the table
            /// are built with Child, for example "Rows/Side/Box".
            /// </summary>
            public const string Side = Rows + "/Side";
            public const string Fault = Rows + "/Fault";
            public const string Result = Rows + "/Result";
            public const string Box = "Box";
            public const string Done = "Done";
            public const string Failed = "Failed";
            public const string Text = "Text";
            public const string Label = "Label";
            public const string BeltDock = "BeltDock";

            /// <summary>
            /// Objective rows share the Rows parent with Side, Fault and Result: "Rows/Objective0"
            /// to "Rows/Objective3".
            /// </summary>
            public static string Objective(int index) => Rows + "/Objective" + index;
        }

        /// <summary>
        /// Round-end report paths. The relative names Name through Qualifier apply inside a row or
        /// meter cell.
        /// </summary>
        public static class RoundEndPath
        {
            public const int RowCount = 4;
            public const int MeterCellCount = 6;
            /// <summary>
            /// An index inside the 0 to 5 range that the six meter cells use, so it names
            /// "Report/Meters/Cell5" through MeterCell.
            /// </summary>
            public const int GradeCell = 5;

            public const string Report = "Report";
            public const string Title = "Report/Title";
            public const string Outcome = "Report/Outcome";
            public const string Rows = "Report/Rows";
            public const string Name = "Name";
            public const string State = "State";
            public const string Notes = "Notes";
            public const string Total = "Total";
            public const string Meters = "Report/Meters";
            public const string Label = "Label";
            public const string Value = "Value";
            public const string Qualifier = "Qualifier";
            public const string AllDead = "Report/Rows/AllDead";
            public const string Survivors = "Report/Rows/AllDead/Survivors";
            public const string Scrap = "Report/Rows/AllDead/Scrap";
            public const string Fines = "Fines";
            public const string FinesTitle = "Fines/Title";
            public const string FinesLine = "Fines/Line";
            public const string FinesTotal = "Fines/Total";
            public const string XpRank = "XpRank";
            public const string Rank = "XpRank/Rank";
            public const string XpValue = "XpRank/Value";
            public const string XpFill = "XpRank/Fill";
            public const string XpNext = "XpRank/Next";
            public const string XpGain = "XpRank/Gain";
            public const string Fired = "Fired";
            public const string FiredTitle = "Fired/Title";
            public const string FiredBody = "Fired/Body";

            /// <summary>
            /// For example, Row(2) gives "Report/Rows/Row2", a sibling of the AllDead node under
            /// the same Rows parent.
            /// </summary>
            public static string Row(int index) => Rows + "/Row" + index;

            /// <summary>
            /// Cells are named "Cell" plus the index, not "MeterCell", for example
            /// "Report/Meters/Cell0".
            /// </summary>
            public static string MeterCell(int index) => Meters + "/Cell" + index;
        }

        /// <summary>
        /// Round-end Animator parameter names. Check requires only Show, Advance and Hide for
        /// RoundEnd, so none of these is enforced by the contract.
        /// </summary>
        public static class RoundEndParam
        {
            public const string Revealing = "Revealing";
            public const string XpShow = "XpShow";
            public const string Promote = "Promote";

            /// <summary>
            /// Six names per list, indexed 0 to 5 in the same range as the meter cells.
            /// </summary>
            public static readonly IReadOnlyList<string> Reveal =
                ["Reveal0", "Reveal1", "Reveal2", "Reveal3", "Reveal4", "Reveal5"];

            public static readonly IReadOnlyList<string> Confirm =
                ["Confirm0", "Confirm1", "Confirm2", "Confirm3", "Confirm4", "Confirm5"];
        }

        /// <summary>
        /// Desk sale paths. Rows are nested under the masked "Rows/List" group, not directly under
        /// "Rows".
        /// </summary>
        public static class DeskSalePath
        {
            public const int RowCount = 16;

            public const string Heading = "Heading";
            public const string ScrollHint = "ScrollHint";
            public const string Rows = "Rows";
            public const string List = "Rows/List";
            public const string Name = "Name";
            public const string Value = "Value";
            public const string Total = "Total";
            public const string TotalLabel = "Total/Label";
            public const string TotalValue = "Total/Value";

            /// <summary>
            /// For example, Row(15), the last of 16, gives "Rows/List/Row15".
            /// </summary>
            public static string Row(int index) => List + "/Row" + index;
        }

        /// <summary>
        /// Pickup row and sprite paths. StageCount matches the count 3 of the mask and blocks
        /// sprite pools.
        /// </summary>
        public static class PickupRowsPath
        {
            public const int RowCount = 5;
            public const int BarcodeCount = 8;
            public const int StageCount = 3;

            public const string Rows = "Rows";
            public const string Reveal = "Reveal";
            public const string Head = "Reveal/Head";
            public const string Name = "Reveal/Name";
            public const string Barcode = "Reveal/Barcode";
            public const string Number = "Reveal/Number";
            public const string Blocks = "Blocks";

            /// <summary>
            /// Rows sit under "Rows", for example "Rows/Row4", the last of RowCount 5.
            /// </summary>
            public static string Row(int index) => Rows + "/Row" + index;

            public static string BarcodeSprite(int index) => "Sprites/Barcode" + index;

            /// <summary>
            /// Mask and blocks sprites share the "Sprites" parent with the barcodes, each numbered
            /// from 0.
            /// </summary>
            public static string MaskSprite(int index) => "Sprites/Mask" + index;

            public static string BlocksSprite(int index) => "Sprites/Blocks" + index;
        }

        /// <summary>
        /// Death screen paths. Lines and rules are numbered separately under the same "Log" parent.
        /// </summary>
        public static class DeathScreenPath
        {
            public const int LineCount = 16;
            public const int RuleCount = 2;
            public const int BarcodeCount = 8;

            public const string Field = "Field";
            public const string Log = "Log";
            public const string Prompt = "Log/Prompt";
            public const string Cursor = "Log/Cursor";
            public const string Key = "Key";
            public const string Value = "Value";
            public const string CauseLabel = "Cause/Label";
            public const string CauseWord = "Cause/Word";
            public const string CauseWhere = "Cause/Where";
            public const string Figure = "Figure";
            public const string Art = "Figure/Art";
            public const string ScanLine = "Figure/ScanLine";
            public const string TagBarcode = "Tag/Barcode";
            public const string TagName = "Tag/Name";
            public const string Band = "Band";
            public const string Headline = "Headline";
            public const string Sub = "Sub";

            /// <summary>
            /// For example, Line(0) gives "Log/Line0" and Rule(1) gives "Log/Rule1"; the two
            /// sequences do not clash.
            /// </summary>
            public static string Line(int index) => Log + "/Line" + index;

            public static string Rule(int index) => Log + "/Rule" + index;

            public static string BarcodeSprite(int index) => "Sprites/Barcode" + index;
        }

        /// <summary>
        /// Chat paths, all direct children of the root and matching the Chat row of DeclaredTable.
        /// </summary>
        public static class ChatPath
        {
            public const string Plate = "Plate";
            public const string Rule = "Rule";
            public const string Log = "Log";
            public const string Hint = "Hint";
            public const string Input = "Input";
        }

        /// <summary>
        /// Clock paths, all under "Container"; the compass tape sits beneath the masked
        /// "Container/Compass".
        /// </summary>
        public static class ClockPath
        {
            public const string Container = "Container";
            public const string Compass = "Container/Compass";
            public const string CompassTape = "Container/Compass/Tape";
            public const string Time = "Container/Time";
            public const string ShipLeaving = "Container/ShipLeaving";
        }

        /// <summary>
        /// Loading screen paths. The moon, weather and contract texts are children of the top band
        /// image.
        /// </summary>
        public static class LoadingPath
        {
            public const string TopBand = "TopBand";
            public const string BottomBand = "BottomBand";
            public const string Moon = "TopBand/Moon";
            public const string Weather = "TopBand/Weather";
            public const string Contract = "TopBand/Contract";
            public const string Hint = "Hint";
            public const string Status = "Status";
        }

        /// <summary>
        /// Animator parameter names used by the HUD prefabs' controllers.
        /// </summary>
        public static class Param
        {
            public const string SmallHit = "SmallHit";
            public const string CriticalHit = "CriticalHit";
            public const string HealFromCritical = "HealFromCritical";
            public const string GetItem = "GetItem";
            /// <summary>
            /// Lowercase on purpose to match the Vitals row of ParameterTable; the ordinal
            /// comparison makes case significant.
            /// </summary>
            public const string Blink = "blink";
            public const string Select = "Select";
            /// <summary>
            /// Also lowercase; the Clock controller must declare a Bool named exactly "visible".
            /// </summary>
            public const string Visible = "visible";
            public const string Show = "Show";
            public const string Hide = "Hide";
            public const string Warning = "Warning";
            public const string Intro = "Intro";
            public const string Advance = "Advance";
            public const string Urgent = "Urgent";
        }

        /// <summary>
        /// Planet card paths. "Header" and "Risk" appear only as parents; the table requires their
        /// children, not the containers.
        /// </summary>
        public static class PlanetCardPath
        {
            public const string HeaderLabel = "Header/Label";
            public const string Name = "Header/Name";
            public const string Summary = "Summary";
            public const string Security = "Security";
            public const string RiskLabel = "Risk/Label";
            public const string RiskValue = "Risk/Value";
        }

        /// <summary>
        /// Quota banner paths; each banner root needs a CanvasGroup and a VerticalLayoutGroup in
        /// the contract.
        /// </summary>
        public static class QuotaBannersPath
        {
            /// <summary>The days-left banner: the panel to reveal and its two text fields.</summary>
            public const string DaysLeft = "DaysLeft";
            public const string DaysLabel = "DaysLeft/Label";
            public const string DaysValue = "DaysLeft/Value";

            /// <summary>The new-quota banner: the panel to reveal and its text fields.</summary>
            public const string NewQuota = "NewQuota";
            public const string QuotaLabel = "NewQuota/Label";
            public const string QuotaValue = "NewQuota/Value";
            public const string Overtime = "NewQuota/Overtime";
            public const string Met = "NewQuota/Met";
        }

        /// <summary>
        /// Vitals paths. HitFlash and Mic are the only optional points in this panel; the rest are
        /// required whenever Check runs for Vitals.
        /// </summary>
        public static class VitalsPath
        {
            public const string Ring = "Ring";
            public const string Silhouette = "Silhouette";
            public const string SilhouetteFill = "SilhouetteFill";

            public const string HpText = "HpText";
            public const string HpTick = "HpTick";

            public const string WeightText = "WeightText";

            public const string Battery = "Battery";
            public const string BatteryMeter = "Battery/Meter";
            public const string BatteryPct = "Battery/Pct";

            public const string Utility = "Utility";
            public const string UtilityIcon = "Utility/Icon";

            public const string HitFlash = "HitFlash";
            public const string Mic = "Mic";
        }
    }
}

/*
 * Declares, for each HUD key, the child paths, component type names, image fill settings and
 * Animator parameters that a replacement prefab must carry, and checks a HudPrefabSnapshot against
 * that contract. Pool declarations (a path generator, a count and a template of relative bind
 * points) are flattened once, at type initialization, into per-key bind-point and pooled-root
 * tables indexed in KeyNames order. Check resolves the key case-insensitively and walks the bind
 * points. It then audits every snapshot node for missing scripts, components outside the allowed
 * namespaces, Animator placement and text fonts, appending "Key: details" lines to a list the
 * caller owns. A round-end prefab built in the tree shape PreviousReportTree lists is excused from
 * the newer report subtrees.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.UITheme
{
    // Unity-shaped strings rather than the real types on purpose: this file avoids
    // engine references, and a Type would drag one in. The names match Unity's.
    //
    // FONT PREFIX: IBMPlexMono* is a family prefix, not an exact name.
    public static class HudPrefabContract
    {
        /// <summary>
        /// Key names for the HUD groups. FindKey matches them case-insensitively, but Check
        /// rewrites the caller's key to the exact spelling here before building any message, so
        /// reports always use this casing.
        /// </summary>
        public const string Vitals = "Vitals";
        public const string Hotbar = "Hotbar";
        public const string Clock = "Clock";
        /// <summary>
        /// Compared with StartsWith using ordinal rules, so the check is case-sensitive and exact
        /// at the front: "IBMPlexMono-Bold SDF" passes, while "ibmplexmono-Bold" and "Plex
        /// IBMPlexMono" fail.
        /// </summary>
        public const string FontPrefix = "IBMPlexMono";

        /// <summary>
        /// Values for the fill-method part of a bind point, compared ordinally against the snapshot
        /// node's FillMethod string. They spell the member names of Unity's Image.FillMethod, so
        /// any other casing or spelling counts as a mismatch.
        /// </summary>
        public const string FillRadial360 = "Radial360";
        public const string FillHorizontal = "Horizontal";
        public const string FillVertical = "Vertical";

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
        /// Both origins are 0 because Unity numbers Image.OriginHorizontal and Image.OriginVertical
        /// separately, each starting at zero. Which one applies depends on the fill method paired
        /// with it in the bind point.
        /// </summary>
        public const int FillOriginLeft = 0;
        public const int FillOriginBottom = 0;

        /// <summary>
        /// Paths inside a hotbar prefab. Slot names come from Slot, and the child names are
        /// relative to each slot, because the Pool template joins them with every member path.
        /// </summary>
        public static class HotbarPath
        {
            /// <summary>
            /// Gives the number of pooled slots, so the Pool expands Slot0 through Slot7. Raising
            /// it adds eight template points per extra slot to the Hotbar bind-point table.
            /// </summary>
            public const int SlotCount = 8;
            public const string HandsFull = "HandsFull";

            public const string Frame = "Frame";
            public const string Selected = "Selected";
            public const string Index = "Index";
            public const string Icon = "Icon";

            /// <summary>
            /// Gives the pool member path for a slot index, e.g. Slot(3) returns "Slot3". It is
            /// handed to Pool as the Member function, so the names run from 0 to SlotCount - 1.
            /// </summary>
            public static string Slot(int index) { return "Slot" + index; }

            /// <summary>
            /// Joins a slot with one of its children, e.g. SlotChild(2, Icon) gives "Slot2/Icon",
            /// the same path the expanded pool template yields for that slot's Icon.
            /// </summary>
            public static string SlotChild(int index, string child) { return "Slot" + index + "/" + child; }
        }

        public static class ScanPath
        {
            /// <summary>
            /// Member counts for the three Scan pools: Node0..Node15, Pins/Pin0..Pin3 and
            /// Sprites/Barcode0..Barcode7.
            /// </summary>
            public const int NodeCount = 16;
            public const int PinCount = 4;
            public const int BarcodeCount = 8;

            /// <summary>
            /// These paths are relative to a node or pin member. Both the node and pin templates
            /// reuse Tag, Name, Sub, Tick and Barcode, so after expansion, for example,
            /// "Node4/Tag/Name" and "Pins/Pin1/Tag/Name" are each required.
            /// </summary>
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

            // Roots of the TOTAL block's two rules. Optional.
            public const string RuleUpper = "Total/RuleUpper";
            public const string RuleLower = "Total/RuleLower";

            /// <summary>
            /// Node(0) gives "Node0", which sits directly under the prefab root, while Pin(2) gives
            /// "Pins/Pin2" under a Pins container.
            /// </summary>
            public static string Node(int index) { return "Node" + index; }

            public static string Pin(int index) { return "Pins/Pin" + index; }

            /// <summary>
            /// BarcodeSprite(5) gives "Sprites/Barcode5". Each member's template holds only a root
            /// Image, so the pool requires eight bare images under Sprites.
            /// </summary>
            public static string BarcodeSprite(int index) { return "Sprites/Barcode" + index; }
        }

        public static class NotificationPath
        {
            /// <summary>
            /// The same count sizes all three card pools, so there are three Tips, three Globals
            /// and three Statuses members. Each member becomes a pooled root whose Animator must
            /// carry CardParameters.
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
            /// Tip(1) gives "Tips/Tip1". The card template's "" entry names that member itself, and
            /// it must hold RectTransform, CanvasGroup and Animator.
            /// </summary>
            public static string Tip(int index) { return "Tips/Tip" + index; }

            public static string Global(int index) { return "Globals/Global" + index; }

            public static string Status(int index) { return "Statuses/Status" + index; }
        }

        public static class ControlTipsPath
        {
            /// <summary>
            /// Sets the number of Lines/LineN members, each needing a RectTransform, a CanvasGroup
            /// and a Text child.
            /// </summary>
            public const int LineCount = 12;

            public const string Lines = "Lines";
            public const string Text = "Text";
            public const string Cursor = "Cursor";
            public const string CursorRing = "Cursor/Ring";
            public const string CursorHold = "Cursor/Hold";
            public const string CursorText = "Cursor/Text";

            /// <summary>
            /// Line(0) gives "Lines/Line0", and its Text child expands to "Lines/Line0/Text".
            /// </summary>
            public static string Line(int index) { return "Lines/Line" + index; }
        }

        public static class ContractCardPath
        {
            /// <summary>
            /// Sets the number of Rows/ObjectiveN members. Box, Done, Failed and Text are relative
            /// to each objective, and they are also joined onto Rows/Side through Child.
            /// </summary>
            public const int ObjectiveCount = 4;

            public const string Plate = "Plate";
            public const string Frame = "Frame";
            public const string HeaderDock = "HeaderDock";
            public const string Header = "HeaderDock/Header";
            public const string Icon = "HeaderDock/Header/Icon";
            public const string Title = "HeaderDock/Header/Title";

            public const string Rows = "Rows";
            public const string Side = "Rows/Side";
            public const string Fault = "Rows/Fault";
            public const string Result = "Rows/Result";

            public const string Box = "Box";
            public const string Done = "Done";
            public const string Failed = "Failed";
            public const string Text = "Text";
            public const string Label = "Label";

            public const string BeltDock = "BeltDock";

            /// <summary>
            /// Objective(3) gives "Rows/Objective3", a sibling of Rows/Side, Rows/Fault and
            /// Rows/Result under the same Rows container.
            /// </summary>
            public static string Objective(int index) { return "Rows/Objective" + index; }
        }

        public static class RoundEndPath
        {
            /// <summary>
            /// RowCount rows sit in each of the three crew columns. Wide rows carry WideLineCount
            /// stat lines each, and Left and Right rows carry one. CellCount sizes the Report/Cells
            /// pool.
            /// </summary>
            public const int RowCount = 4;
            public const int WideLineCount = 3;
            public const int CellCount = 4;

            /// <summary>
            /// MeterCellCount sizes the meter cells listed by PreviousReportTree
            /// (Report/Meters/Cell0..Cell5), which are the cells a round-end prefab in the older
            /// report shape must have.
            /// </summary>
            public const int MeterCellCount = 6;
            public const int GradeCell = 5;

            /// <summary>
            /// Report paths are relative to the prefab root. NotesHead and XpHead are relative to a
            /// crew column and are joined with Child, e.g. "Report/Crew/Wide/Heads/Notes".
            /// </summary>
            public const string Report = "Report";
            public const string Title = "Report/Title";
            public const string Outcome = "Report/Outcome";
            public const string Crew = "Report/Crew";
            public const string Wide = "Report/Crew/Wide";
            public const string Left = "Report/Crew/Left";
            public const string Right = "Report/Crew/Right";
            public const string NotesHead = "Heads/Notes";
            public const string XpHead = "Heads/Xp";

            // Per-row (`Wide/RowN` and `Left|Right/RowN`; code supplies both paths).
            public const string Name = "Name";
            public const string Alive = "State/Alive";
            public const string Dead = "State/Dead";
            public const string Missing = "State/Missing";
            public const string Label = "Label";
            public const string Leader = "Leader";
            public const string Xp = "Xp";
            public const string Value = "Value";

            public const string Cells = "Report/Cells";

            /// <summary>
            /// Row(Wide, 2) gives "Report/Crew/Wide/Row2". The column argument must be a full path
            /// such as Wide, Left or Right, not a bare name.
            /// </summary>
            public static string Row(string column, int index) { return column + "/Row" + index; }

            /// <summary>
            /// Relative to a row: Line(1) gives "Lines/Line1", and RoundEndRow then appends Label,
            /// Leader or Xp to it.
            /// </summary>
            public static string Line(int index) { return "Lines/Line" + index; }

            /// <summary>
            /// Cell(2) gives "Report/Cells/Cell2", so the cell pool's Label and Value expand to
            /// "Report/Cells/Cell2/Label" and "Report/Cells/Cell2/Value".
            /// </summary>
            public static string Cell(int index) { return Cells + "/Cell" + index; }

            /// <summary>
            /// AllDead is under Report/Crew, so IsCurrentReportNode treats it, along with Survivors
            /// and Scrap, as part of the crew subtree. The older-shape report is therefore not
            /// asked for these nodes.
            /// </summary>
            public const string AllDead = "Report/Crew/AllDead";
            public const string Survivors = AllDead + "/Survivors";
            public const string Scrap = AllDead + "/Scrap";
            public const string FinesRow = "Report/FinesRow";
            public const string FinesRowText = FinesRow + "/Text";
            public const string FinesRule = "Report/FinesRule";
            public const string Fines = "Fines";
            public const string FinesTitle = Fines + "/Title";
            public const string FinesLine = Fines + "/Line";
            public const string FinesTotal = Fines + "/Total";
            public const string XpRank = "XpRank";
            public const string Rank = XpRank + "/Rank";
            public const string XpValue = XpRank + "/Value";
            public const string XpFill = XpRank + "/Fill";
            public const string XpNext = XpRank + "/Next";
            public const string XpGain = XpRank + "/Gain";
            public const string Fired = "Fired";
            public const string FiredTitle = Fired + "/Title";
            public const string FiredBody = Fired + "/Body";
        }

        public static class RoundEndParam
        {
            /// <summary>
            /// Root-level names in this file's naming style. The Confirm list is wrapped by
            /// Array.AsReadOnly, so callers can read the four names but cannot replace entries in
            /// the backing array.
            /// </summary>
            public const string XpShow = "XpShow";
            public const string Promote = "Promote";
            public static readonly IReadOnlyList<string> Confirm = Array.AsReadOnly(new[]
                { "Confirm0", "Confirm1", "Confirm2", "Confirm3" });
        }

        public static class DeskSalePath
        {
            /// <summary>
            /// Sets the number of Rows/List/RowN members, each a RectTransform with Name and Value
            /// texts. The list itself must carry a vertical layout and a size fitter, and Rows must
            /// carry RectMask2D.
            /// </summary>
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
            /// Row(15) gives "Rows/List/Row15", the last member for the current RowCount of 16.
            /// </summary>
            public static string Row(int index) { return "Rows/List/Row" + index; }
        }

        public static class PickupRowsPath
        {
            /// <summary>
            /// RowCount sizes Rows/Row0..Row4. BarcodeCount sizes Sprites/Barcode0..7. StageCount
            /// sizes both Sprites/Mask0..2 and Sprites/Blocks0..2, so changing it moves both pools
            /// together.
            /// </summary>
            public const int RowCount = 5;
            public const int BarcodeCount = 8;
            public const int StageCount = 3;

            public const string Rows = "Rows";
            /// <summary>
            /// Relative to a pickup row. Reveal must hold an Image together with a Mask, and Head,
            /// Name, Barcode and Number are its children.
            /// </summary>
            public const string Reveal = "Reveal";
            public const string Head = "Reveal/Head";
            public const string Name = "Reveal/Name";
            public const string Barcode = "Reveal/Barcode";
            public const string Number = "Reveal/Number";
            public const string Blocks = "Blocks";

            public static string Row(int index) { return "Rows/Row" + index; }

            public static string BarcodeSprite(int index) { return "Sprites/Barcode" + index; }

            public static string MaskSprite(int index) { return "Sprites/Mask" + index; }

            public static string BlocksSprite(int index) { return "Sprites/Blocks" + index; }
        }

        public static class DeathScreenPath
        {
            /// <summary>
            /// LineCount sizes the Log/Line pool, RuleCount the Log/Rule pool and BarcodeCount the
            /// Sprites/Barcode pool. Key and Value are relative to each log line.
            /// </summary>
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
            /// Line(0) gives "Log/Line0", placing the lines beside Log/Prompt and Log/Cursor inside
            /// the same Log container.
            /// </summary>
            public static string Line(int index) { return "Log/Line" + index; }

            /// <summary>
            /// Rule(1) gives "Log/Rule1". Each rule member needs only an Image on itself.
            /// </summary>
            public static string Rule(int index) { return "Log/Rule" + index; }

            public static string BarcodeSprite(int index) { return "Sprites/Barcode" + index; }
        }

        public static class ChatPath
        {
            public const string Plate = "Plate";
            public const string Rule = "Rule";
            public const string Log = "Log";
            public const string Hint = "Hint";
            public const string Input = "Input";
        }

        /// <summary>
        /// Clock paths are all under Container. The compass needs RectMask2D, and its Tape must be
        /// a RawImage rather than an Image.
        /// </summary>
        public static class ClockPath
        {
            public const string Container = "Container";
            public const string Compass = "Container/Compass";
            public const string CompassTape = "Container/Compass/Tape";
            public const string Time = "Container/Time";
            public const string ShipLeaving = "Container/ShipLeaving";
        }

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
        /// Animator parameter names. CheckController matches them ordinally, so case is part of the
        /// name: Blink and Visible are lower-case on purpose, and a controller with "Blink" would
        /// fail the "blink" requirement.
        /// </summary>
        public static class Param
        {
            public const string SmallHit = "SmallHit";
            public const string CriticalHit = "CriticalHit";
            public const string HealFromCritical = "HealFromCritical";
            public const string GetItem = "GetItem";
            public const string Blink = "blink";
            public const string Select = "Select";
            public const string Visible = "visible";
            public const string Show = "Show";
            public const string Hide = "Hide";
            public const string Warning = "Warning";
            public const string Intro = "Intro";
            public const string Advance = "Advance";
            public const string Urgent = "Urgent";
        }

        public static class PlanetCardPath
        {
            public const string HeaderLabel = "Header/Label";
            public const string Name = "Header/Name";
            public const string Summary = "Summary";
            public const string Security = "Security";
            public const string RiskLabel = "Risk/Label";
            public const string RiskValue = "Risk/Value";
        }

        public static class QuotaBannersPath
        {
            public const string DaysLeft = "DaysLeft";
            public const string DaysLabel = "DaysLeft/Label";
            public const string DaysValue = "DaysLeft/Value";
            public const string NewQuota = "NewQuota";
            public const string QuotaLabel = "NewQuota/Label";
            public const string QuotaValue = "NewQuota/Value";
            public const string Overtime = "NewQuota/Overtime";
            public const string Met = "NewQuota/Met";
        }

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

        /// <summary>
        /// Both properties return the same read-only wrappers each time, so callers share one list
        /// and cannot change its entries. Keys order matches the internal per-key tables.
        /// </summary>
        public static IReadOnlyList<string> Keys { get { return KeyNames; } }

        public static IReadOnlyList<string> AllowedNamespaces { get { return NamespaceNames; } }

        /// <summary>
        /// Maps the empty root path to "(root)" so messages stay readable, e.g. ": (root) lacks
        /// Animator". Every other path, including null, is returned unchanged.
        /// </summary>
        public static string DisplayPath(string path) { return path == "" ? "(root)" : path; }

        /// <summary>
        /// Accepts a component name only when everything before its last dot equals one of
        /// NamespaceNames exactly. "UnityEngine.UI.Image" has its last dot at 14 and matches
        /// "UnityEngine.UI" (length 14). "UnityEngine.UI.Extensions.Foo" has dot 25, matches no
        /// length, and fails, so sub-namespaces are not covered.
        /// </summary>
        static bool IsAllowedNamespace(string fullName)
        {
            // With no dot, LastIndexOf returns -1. No name has length -1, so the short-circuit
            // skips CompareOrdinal and the name is rejected. A null fullName would throw here;
            // Check sends null entries to the missing-script branch first.
            int dot = fullName.LastIndexOf('.');
            for (int i = 0; i < NamespaceNames.Count; i++)
            {
                string name = NamespaceNames[i];
                // The length test runs first, so CompareOrdinal only compares equal-length
                // prefixes. This rules out "UnityEngineX.Foo" matching "UnityEngine", since its
                // dot is at 12, not 11.
                if (name.Length == dot && string.CompareOrdinal(fullName, 0, name, 0, dot) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the text after the last dot for messages, e.g. "TMPro.TextMeshProUGUI" becomes
        /// "TextMeshProUGUI". With no dot, LastIndexOf gives -1, the start index becomes 0, and the
        /// whole name comes back.
        /// </summary>
        static string ShortName(string fullName) { return fullName.Substring(fullName.LastIndexOf('.') + 1); }

        /// <summary>
        /// Builds nested paths from constants, e.g. Child("Rows/Side", "Box") gives
        /// "Rows/Side/Box". It does not special-case an empty parent, so it is only used with
        /// non-empty ones.
        /// </summary>
        static string Child(string parent, string child) { return parent + "/" + child; }

        /// <summary>
        /// Linear, case-insensitive ordinal search over the fifteen key names. It returns the index
        /// shared by DeclaredTable, ParameterTable and the expanded tables, or -1. A null name
        /// never equals a key, so it also yields -1.
        /// </summary>
        static int FindKey(string name)
        {
            for (int i = 0; i < KeyNames.Count; i++)
            {
                if (string.Equals(name, KeyNames[i], StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Snapshot-contract key for a HUD id path (`Vitals`, `Chat`, ...). The
        /// matching is case-insensitive.
        /// </summary>
        public static bool TryNormalizeKey(string name, out string key)
        {
            int index = FindKey(name);
            // For "chat", index 7 is found and key becomes "Chat". For an unknown name, key is
            // null and the method returns false.
            key = index < 0 ? null : KeyNames[index];
            return index >= 0;
        }

        /// <summary>
        /// Returns the shared expanded list for the key, pools already flattened, or null when the
        /// key is unknown. Callers must test for null before iterating.
        /// </summary>
        public static IReadOnlyList<HudPrefabBindPoint> BindPoints(string key)
        {
            int index = FindKey(key);
            return index >= 0 ? BindPointTable[index] : null;
        }

        /// <summary>
        /// Returns the parameters the root Animator must have. Several keys map to an empty list,
        /// which still means a root Animator with a controller is required, only with no named
        /// parameters. Unknown keys give null.
        /// </summary>
        public static IReadOnlyList<HudPrefabParameter> RequiredParameters(string key)
        {
            int index = FindKey(key);
            return index >= 0 ? ParameterTable[index] : null;
        }

        /// <summary>
        /// Lists the pool members allowed to own their own Animator. It is empty for every key
        /// whose pools declare no parameters, meaning any non-root Animator in those prefabs is a
        /// failure.
        /// </summary>
        public static IReadOnlyList<HudPrefabPooledRoot> PooledRoots(string key)
        {
            int index = FindKey(key);
            return index >= 0 ? PooledRootTable[index] : null;
        }

        /// <summary>
        /// Check a snapshot of the HUD prefab instance against its contract: every
        /// declared path, the declared components on it, Image fills, the root-only
        /// Animator rule, and that each pooled instance's Animator owns its declared
        /// parameters. Appends one message per failure as "Key: details".
        /// </summary>
        public static bool Check(string key, HudPrefabSnapshot snapshot, List<string> failures)
        {
            // An unknown key adds one line and stops, so the caller's list is changed even though
            // nothing was checked. A null key produces ": no bind-point contract".
            int index = FindKey(key);
            if (index < 0)
            {
                failures.Add(key + ": no bind-point contract");
                return false;
            }
            // Replaces the caller's spelling with the canonical one, so "roundend" reports as
            // "RoundEnd: ...".
            key = KeyNames[index];

            // A null snapshot is reported as a load failure and stops the check. Every later step
            // dereferences the snapshot.
            if (snapshot == null)
            {
                failures.Add(key + ": prefab did not load as a GameObject");
                return false;
            }

            // Records the list length so the result reflects only this call's failures. The caller
            // may pass a list that already holds messages from other keys.
            int before = failures.Count;
            IReadOnlyList<HudPrefabBindPoint> points = BindPointTable[index];
            // Only evaluated for the RoundEnd key. For other keys the && short-circuits, so
            // IsPreviousRoundEndReport and its 45 path lookups never run.
            bool previousReport = index == FindKey(RoundEnd) && IsPreviousRoundEndReport(snapshot);

            for (int point = 0; point < points.Count; point++)
            {
                HudPrefabBindPoint bind = points[point];
                if (previousReport && IsCurrentReportNode(bind.Path))
                {
                    // The retired round-end tree has no crew, fines or cells nodes;
                    // their absence is not a failure there.
                    continue;
                }
                // Bind paths are relative to the prefab root, with "" for the root itself. A null
                // result from Find counts as absent.
                HudPrefabNode node = snapshot.Find(bind.Path);
                if (node == null)
                {
                    // An optional point that is absent is skipped quietly. When one is present,
                    // its components and fills are checked like any required point.
                    if (!bind.Optional)
                    {
                        failures.Add(key + ": missing " + DisplayPath(bind.Path));
                    }
                    continue;
                }

                for (int i = 0; i < bind.Components.Count; i++)
                {
                    string component = bind.Components[i];
                    // Components are compared by full type name, but the message shortens them,
                    // e.g. "Hotbar: Slot0/Frame lacks CanvasGroup". Each missing component adds
                    // its own line.
                    if (!node.Components.Contains(component))
                    {
                        failures.Add(key + ": " + DisplayPath(bind.Path) + " lacks " + ShortName(component));
                    }
                }

                // The origin is only checked when the fill method passes or no method is declared.
                // A node with the wrong method gets one message, not two.
                if (bind.FillMethod != null
                    && !string.Equals(node.FillMethod, bind.FillMethod, StringComparison.Ordinal))
                {
                    failures.Add(key + ": " + DisplayPath(bind.Path) + " Image is not Filled " + bind.FillMethod);
                }
                else if (bind.FillOrigin != null && node.FillOrigin != bind.FillOrigin.Value)
                {
                    failures.Add(key + ": " + DisplayPath(bind.Path) + " Image fill origin is not " + bind.FillOrigin.Value);
                }

                // Only checked when the node actually has a LayoutElement; a missing LayoutElement
                // is reported by the component loop instead. A null IgnoreLayout counts as false
                // and fails.
                if (bind.RequiresIgnoreLayout && node.Components.Contains(LayoutElement)
                    && !node.IgnoreLayout.GetValueOrDefault())
                {
                    failures.Add(key + ": " + DisplayPath(bind.Path) + " LayoutElement does not ignore layout");
                }

                // Same pattern for CanvasGroup: the flag is only tested when the component is
                // present, and a null value is treated as not ignoring parent groups.
                if (bind.RequiresIgnoreParentGroups && node.Components.Contains(CanvasGroup)
                    && !node.IgnoreParentGroups.GetValueOrDefault())
                {
                    failures.Add(key + ": " + DisplayPath(bind.Path) + " CanvasGroup does not ignore parent groups");
                }
            }

            // The root owns an Animator with every declared parameter; pooled roots
            // declare their own.
            if (!snapshot.HasAnimator)
            {
                // Required for every key, even those whose ParameterTable entry is empty. The root
                // bind points do not list Animator among their components.
                failures.Add(key + ": (root) lacks Animator");
            }
            // Runs even when the root Animator is missing, so such a prefab also gets controller
            // and parameter messages, from whatever the snapshot reports for the root.
            CheckController(key, "", snapshot.HasController, snapshot.Parameters, ParameterTable[index], failures);

            // Second pass over every node in the snapshot, not just the declared paths, so extra
            // nodes are audited as well.
            IReadOnlyList<HudPrefabPooledRoot> pooledRoots = PooledRootTable[index];
            for (int i = 0; i < snapshot.Nodes.Count; i++)
            {
                HudPrefabNode node = snapshot.Nodes[i];
                int animators = 0;

                for (int j = 0; j < node.Components.Count; j++)
                {
                    string component = node.Components[j];
                    // A null component entry stands for a script that could not be resolved. It is
                    // tested before IsAllowedNamespace, which would throw on null.
                    if (component == null)
                    {
                        failures.Add(key + ": " + DisplayPath(node.Path) + " has a missing script");
                    }
                    else if (!IsAllowedNamespace(component))
                    {
                        failures.Add(key + ": " + DisplayPath(node.Path) + " has disallowed " + component);
                    }
                    else if (component == Animator)
                    {
                        animators++;
                    }
                }

                // Nodes without an Animator need no placement check. Only allowed-namespace
                // components reach the Animator counter, so a disallowed one is never counted.
                if (animators == 0)
                {
                    continue;
                }
                // The root path "" never looks up a pooled root. Its parameters were already
                // checked above against ParameterTable.
                HudPrefabPooledRoot pooledRoot = node.Path == "" ? null : FindPooledRoot(pooledRoots, node.Path);
                // A non-root Animator is allowed only on a declared pooled root, such as
                // "Tips/Tip0" for Notifications. Elsewhere it is reported and the node's count and
                // controller are not checked further.
                if (node.Path != "" && pooledRoot == null)
                {
                    failures.Add(key + ": " + DisplayPath(node.Path) + " has an Animator; only the root may");
                    continue;
                }
                // Applies to the root and to pooled roots alike, e.g. two Animators on the root
                // give "Key: (root) has 2 Animators; exactly one allowed".
                if (animators > 1)
                {
                    failures.Add(key + ": " + DisplayPath(node.Path) + " has " + animators + " Animators; exactly one allowed");
                }
                // Pooled roots are checked against their pool's parameter list. For Notifications
                // cards that is Show, Hide and Warning.
                if (pooledRoot != null)
                {
                    CheckController(key, node.Path, node.HasController, node.Parameters, pooledRoot.Parameters, failures);
                }
            }

            // Third pass: every node carrying TextMeshProUGUI must name a font in the allowed
            // family, whether or not a bind point declares that node.
            for (int i = 0; i < snapshot.Nodes.Count; i++)
            {
                HudPrefabNode node = snapshot.Nodes[i];
                if (!node.Components.Contains(TextMeshProUGUI))
                {
                    continue;
                }
                // A null FontName is reported separately from a wrong family, so a text with no
                // font asset does not trigger a StartsWith call on null.
                if (node.FontName == null)
                {
                    failures.Add(key + ": " + DisplayPath(node.Path) + " text has no font");
                }
                else if (!node.FontName.StartsWith(FontPrefix, StringComparison.Ordinal))
                {
                    failures.Add(key + ": " + DisplayPath(node.Path) + " font " + node.FontName + " is not " + FontPrefix + "*");
                }
            }

            // True only if this call added nothing. Messages already in the list before the call
            // do not affect the result.
            return failures.Count == before;
        }

        /// <summary>
        /// Checks one Animator's controller and parameters. path is only used for messages.
        /// required is always a non-null list from ParameterTable or a pool, while parameters may
        /// be null.
        /// </summary>
        static void CheckController(string key, string path, bool hasController, List<HudPrefabParameter> parameters, IReadOnlyList<HudPrefabParameter> required, List<string> failures)
        {
            string where = DisplayPath(path);
            // A missing controller is reported without returning, so a snapshot that still lists
            // parameters is checked against them too.
            if (!hasController)
            {
                failures.Add(key + ": " + where + " Animator has no controller");
            }
            // Unreadable parameters stop this Animator's check after one message, rather than
            // reporting every required parameter as absent.
            if (parameters == null)
            {
                failures.Add(key + ": " + where + " Animator parameters could not be read");
                return;
            }

            for (int i = 0; i < required.Count; i++)
            {
                HudPrefabParameter need = required[i];
                HudPrefabParameter have = null;
                // Takes the first parameter with an exactly matching name. A later duplicate is
                // ignored, and parameters not in required are never reported.
                for (int j = 0; j < parameters.Count; j++)
                {
                    HudPrefabParameter candidate = parameters[j];
                    if (string.Equals(candidate.Name, need.Name, StringComparison.Ordinal))
                    {
                        have = candidate;
                        break;
                    }
                }
                // Absence and wrong type give different messages, e.g. a bool "Show" where a
                // trigger is needed reports the type found and the type expected.
                if (have == null)
                {
                    failures.Add(key + ": " + where + " Animator lacks " + need.Type + " " + need.Name);
                }
                else if (have.Type != need.Type)
                {
                    failures.Add(key + ": " + where + " Animator " + need.Name + " is " + have.Type + ", expected " + need.Type);
                }
            }
        }

        /// <summary>A declared pooled root at this snapshot path; null for anything else.</summary>
        static HudPrefabPooledRoot FindPooledRoot(IReadOnlyList<HudPrefabPooledRoot> pooledRoots, string path)
        {
            // Exact ordinal match on the whole path, so "Tips/Tip0" matches but "Tips/Tip0/Header"
            // and "tips/tip0" do not. The table is empty for most keys, so the lookup returns null
            // there.
            for (int i = 0; i < pooledRoots.Count; i++)
            {
                if (string.Equals(pooledRoots[i].Path, path, StringComparison.Ordinal))
                {
                    return pooledRoots[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a point with no fill method and no fill origin whose last flag is set. The
        /// components arrive through params, so callers list them without building an array.
        /// </summary>
        static HudPrefabBindPoint OptionalPoint(string path, params string[] components)
        {
            return new HudPrefabBindPoint(path, null, null, false, false, true, components);
        }

        /// <summary>
        /// True only when Report/Crew is absent and all 45 paths from PreviousReportTree exist. A
        /// tree missing Crew but not matching the older shape fully is checked normally and reports
        /// every missing node.
        /// </summary>
        static bool IsPreviousRoundEndReport(HudPrefabSnapshot snapshot)
        {
            // The presence of Crew decides the matter at once. A prefab with Crew is always held
            // to the current report contract, even if the older paths also exist.
            if (snapshot.Find(RoundEndPath.Crew) != null)
            {
                return false;
            }
            // Stops at the first missing path. Each lookup goes through snapshot.Find, so the full
            // cost of 45 lookups is paid only for a matching tree.
            for (int i = 0; i < PreviousReportPaths.Length; i++)
            {
                if (snapshot.Find(PreviousReportPaths[i]) == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the older report shape: 5 fixed paths, 4 rows times 4 suffixes (16), and
        /// MeterCellCount (6) cells times 4 suffixes (24), 45 in all. The empty suffix puts the row
        /// or cell itself in the list.
        /// </summary>
        static string[] PreviousReportTree()
        {
            var paths = new List<string>
            {
                "Report/Rows", "Report/Rows/AllDead", "Report/Rows/AllDead/Survivors", "Report/Rows/AllDead/Scrap", "Report/Meters",
            };
            // The row count is the literal 4 and is not tied to RoundEndPath.RowCount, so changing
            // RowCount leaves this older shape unchanged.
            for (int row = 0; row < 4; row++)
            {
                foreach (string suffix in new[] { "", "/Name", "/State", "/Notes" })
                {
                    paths.Add("Report/Rows/Row" + row + suffix);
                }
            }
            for (int cell = 0; cell < RoundEndPath.MeterCellCount; cell++)
            {
                foreach (string suffix in new[] { "", "/Label", "/Value", "/Qualifier" })
                {
                    paths.Add("Report/Meters/Cell" + cell + suffix);
                }
            }
            return paths.ToArray();
        }

        /// <summary>
        /// Marks the bind points excused in the older report shape: the Crew subtree (including
        /// AllDead), FinesRow, FinesRule and the Cells subtree. Fines, XpRank and Fired are
        /// root-level paths and stay required.
        /// </summary>
        static bool IsCurrentReportNode(string path)
        {
            return IsUnder(path, RoundEndPath.Crew) || IsUnder(path, RoundEndPath.FinesRow)
                || IsUnder(path, RoundEndPath.FinesRule) || IsUnder(path, RoundEndPath.Cells);
        }

        /// <summary>
        /// Matches the node itself or anything below it. "Report/Crew/Wide/Row0" is under
        /// "Report/Crew", while "Report/CrewX" is not, because the character after the prefix must
        /// be '/'.
        /// </summary>
        static bool IsUnder(string path, string node)
        {
            return path.StartsWith(node, StringComparison.Ordinal)
                && (path.Length == node.Length || path[node.Length] == '/');
        }

        /// <summary>
        /// Builds the template for one crew row, relative to the row member. There are 5 fixed
        /// points plus 4 per stat line, so lines = 3 gives 17 points (Wide) and lines = 1 gives 9
        /// (Left, Right).
        /// </summary>
        static HudPrefabBindPoint[] RoundEndRow(int lines)
        {
            // The capacity is set to the exact final size so the list never grows while being
            // filled.
            var points = new List<HudPrefabBindPoint>(5 + 4 * lines)
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform }),
                new HudPrefabBindPoint(RoundEndPath.Name, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.Alive, null, new[] { Image }),
                new HudPrefabBindPoint(RoundEndPath.Dead, null, new[] { Image }),
                new HudPrefabBindPoint(RoundEndPath.Missing, null, new[] { Image }),
            };
            // For i = 0 this adds "Lines/Line0" and its "Lines/Line0/Label", "Lines/Line0/Leader"
            // and "Lines/Line0/Xp" children. Each name is a separate TextMeshProUGUI.
            for (int i = 0; i < lines; i++)
            {
                string line = RoundEndPath.Line(i);
                points.Add(new HudPrefabBindPoint(line, null, new[] { RectTransform }));
                points.Add(new HudPrefabBindPoint(line + "/" + RoundEndPath.Label, null, new[] { TextMeshProUGUI }));
                points.Add(new HudPrefabBindPoint(line + "/" + RoundEndPath.Leader, null, new[] { TextMeshProUGUI }));
                points.Add(new HudPrefabBindPoint(line + "/" + RoundEndPath.Xp, null, new[] { TextMeshProUGUI }));
            }
            return points.ToArray();
        }

        /// <summary>
        /// Runs once during type initialization and flattens each key's pieces in declaration
        /// order. A plain bind point is copied as is, and a Pool is expanded member by member into
        /// Template.Length points each.
        /// </summary>
        static IReadOnlyList<HudPrefabBindPoint>[] ExpandBindPoints()
        {
            var tables = new IReadOnlyList<HudPrefabBindPoint>[DeclaredTable.Length];
            for (int key = 0; key < DeclaredTable.Length; key++)
            {
                var points = new List<HudPrefabBindPoint>();
                foreach (object piece in DeclaredTable[key])
                {
                    // Anything that is not a Pool is cast to HudPrefabBindPoint. Any other object
                    // in DeclaredTable would throw during type initialization and make the whole
                    // class unusable.
                    if (!(piece is Pool))
                    {
                        points.Add((HudPrefabBindPoint)piece);
                        continue;
                    }
                    var pool = (Pool)piece;
                    // Expands member-major: all template points for Slot0, then all for Slot1, and
                    // so on. Hotbar yields 1 + 8 × 5 + 1 = 42 points, and Scan yields 1 + 16 × 8 +
                    // 8 × 1 + 4 × 9 + 3 = 176.
                    for (int i = 0; i < pool.Count; i++)
                    {
                        string member = pool.Member(i);
                        for (int p = 0; p < pool.Template.Length; p++)
                        {
                            points.Add(pool.Template[p].At(member));
                        }
                    }
                }
                // Wrapped read-only and stored at the same index as the key, so BindPointTable[i]
                // belongs to KeyNames[i].
                tables[key] = points.AsReadOnly();
            }
            return tables;
        }

        /// <summary>
        /// Builds, per key, the pool members allowed their own Animator, from the same
        /// DeclaredTable walk as ExpandBindPoints. Plain bind points are skipped.
        /// </summary>
        static IReadOnlyList<HudPrefabPooledRoot>[] ExpandPooledRoots()
        {
            IReadOnlyList<HudPrefabPooledRoot>[] tables = new IReadOnlyList<HudPrefabPooledRoot>[DeclaredTable.Length];
            for (int key = 0; key < DeclaredTable.Length; key++)
            {
                var roots = new List<HudPrefabPooledRoot>();
                foreach (object piece in DeclaredTable[key])
                {
                    if (!(piece is Pool))
                    {
                        continue;
                    }
                    var pool = (Pool)piece;
                    // A pool whose parameter list is empty contributes no pooled roots, so its
                    // members may not hold an Animator. This is the case for every pool except the
                    // three Notifications card pools.
                    if (pool.Parameters.Count == 0)
                    {
                        continue;
                    }
                    for (int i = 0; i < pool.Count; i++)
                    {
                        // Each member path gets the pool's shared parameter list. Notifications
                        // yields nine roots: Tips/Tip0..2, Globals/Global0..2 and
                        // Statuses/Status0..2.
                        roots.Add(new HudPrefabPooledRoot(pool.Member(i), pool.Parameters));
                    }
                }
                tables[key] = roots.AsReadOnly();
            }
            return tables;
        }

        /// <summary>
        /// Full type names checked against node.Components and against NamespaceNames. ShortName
        /// turns them into messages such as "lacks RectMask2D".
        /// </summary>
        const string RectTransform = "UnityEngine.RectTransform";
        const string CanvasGroup = "UnityEngine.CanvasGroup";
        const string Animator = "UnityEngine.Animator";
        const string Image = "UnityEngine.UI.Image";
        const string RawImage = "UnityEngine.UI.RawImage";
        const string LayoutElement = "UnityEngine.UI.LayoutElement";
        const string Mask = "UnityEngine.UI.Mask";
        const string RectMask2D = "UnityEngine.UI.RectMask2D";
        const string VerticalLayoutGroup = "UnityEngine.UI.VerticalLayoutGroup";
        const string HorizontalLayoutGroup = "UnityEngine.UI.HorizontalLayoutGroup";
        const string ContentSizeFitter = "UnityEngine.UI.ContentSizeFitter";
        const string TextMeshProUGUI = "TMPro.TextMeshProUGUI";

        /// <summary>
        /// The index of each name here is the index into DeclaredTable and ParameterTable. All
        /// three must keep the same order and length of 15, or FindKey's index will pick another
        /// key's contract or run past a table's end.
        /// </summary>
        static readonly IReadOnlyList<string> KeyNames = Array.AsReadOnly(new[]
        {
            Vitals, Hotbar, Clock, Scan, Notifications, ControlTips, ContractCard, Chat, RoundEnd, QuotaBanners,
            DeskSale, PlanetCard, Loading, PickupRows, DeathScreen,
        });

        /// <summary>
        /// Exact namespaces only. IsAllowedNamespace compares the full text before a component's
        /// last dot, so "UnityEngine.UI" is listed separately from "UnityEngine".
        /// </summary>
        static readonly IReadOnlyList<string> NamespaceNames = Array.AsReadOnly(new[]
        {
            "UnityEngine", "UnityEngine.UI", "TMPro",
        });

        /// <summary>
        /// Static initializers run in textual order, so this must stay above DeclaredTable. Moved
        /// below it, the Notifications pools would capture null, and ExpandPooledRoots would throw
        /// on Parameters.Count. The literals equal Param.Show, Param.Hide and Param.Warning.
        /// </summary>
        static readonly IReadOnlyList<HudPrefabParameter> CardParameters = Array.AsReadOnly(new[]
        {
            new HudPrefabParameter("Show", HudPrefabParameterType.Trigger),
            new HudPrefabParameter("Hide", HudPrefabParameterType.Trigger),
            new HudPrefabParameter("Warning", HudPrefabParameterType.Trigger),
        });

        // One entry per key, in KeyNames order.
        static readonly object[][] DeclaredTable = new object[][]
        {
            // Vitals
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform }),
                new HudPrefabBindPoint("Ring", FillRadial360, new[] { Image }),
                new HudPrefabBindPoint("Silhouette", null, new[] { Image }),
                new HudPrefabBindPoint(
                    "SilhouetteFill", FillVertical, FillOriginBottom, false, false, false,
                    new[] { Image }),
                OptionalPoint(VitalsPath.HitFlash, Image),
                OptionalPoint(VitalsPath.Mic, Image),
                new HudPrefabBindPoint("HpText", null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint("HpTick", null, new[] { Image }),
                new HudPrefabBindPoint("WeightText", null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint("Battery", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(VitalsPath.BatteryMeter, FillHorizontal, new[] { Image }),
                new HudPrefabBindPoint("Battery/Pct", null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint("Utility", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(VitalsPath.UtilityIcon, null, new[] { Image }),
            },
            // Hotbar
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform }),
                new HudPrefabContract.Pool(
                    HotbarPath.Slot, HotbarPath.SlotCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                    new HudPrefabBindPoint(HotbarPath.Frame, null, new[] { Image, CanvasGroup }),
                    new HudPrefabBindPoint(HotbarPath.Selected, null, new[] { Image, CanvasGroup }),
                    new HudPrefabBindPoint(HotbarPath.Index, null, new[] { TextMeshProUGUI, CanvasGroup }),
                    new HudPrefabBindPoint(HotbarPath.Icon, null, new[] { Image })),
                new HudPrefabBindPoint(HotbarPath.HandsFull, null, true,
                    new[] { TextMeshProUGUI, CanvasGroup, LayoutElement }),
            },
            // Clock
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint("Container", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint("Container/Compass", null, new[] { RectTransform, RectMask2D }),
                new HudPrefabBindPoint("Container/Compass/Tape", null, new[] { RawImage }),
                new HudPrefabBindPoint("Container/Time", null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint("Container/ShipLeaving", null, new[] { Image, CanvasGroup }),
            },
            // Scan: 16 node boxes, the barcode sprites, 4 pins, and the TOTAL block.
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform }),
                new HudPrefabContract.Pool(
                    ScanPath.Node, ScanPath.NodeCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { RectTransform }),
                    new HudPrefabBindPoint(ScanPath.Box, null, new[] { RectTransform, CanvasGroup }),
                    new HudPrefabBindPoint(ScanPath.Threat, null, new[] { RectTransform, CanvasGroup }),
                    new HudPrefabBindPoint(ScanPath.Tag, null, new[] { RectTransform, CanvasGroup }),
                    new HudPrefabBindPoint(ScanPath.Name, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(ScanPath.Sub, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(ScanPath.Tick, null, new[] { Image }),
                    new HudPrefabBindPoint(ScanPath.Barcode, null, new[] { Image })),
                new HudPrefabContract.Pool(
                    ScanPath.BarcodeSprite, ScanPath.BarcodeCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { Image })),
                new HudPrefabContract.Pool(
                    ScanPath.Pin, ScanPath.PinCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                    new HudPrefabBindPoint(ScanPath.Corners, null, new[] { RectTransform }),
                    new HudPrefabBindPoint(ScanPath.Dot, null, new[] { Image }),
                    new HudPrefabBindPoint(ScanPath.Chevron, null, new[] { RectTransform }),
                    new HudPrefabBindPoint(ScanPath.Tag, null, new[] { RectTransform, CanvasGroup }),
                    new HudPrefabBindPoint(ScanPath.Name, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(ScanPath.Sub, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(ScanPath.Tick, null, new[] { Image }),
                    new HudPrefabBindPoint(ScanPath.Barcode, null, new[] { Image })),
                OptionalPoint(ScanPath.Total, TextMeshProUGUI, CanvasGroup),
                OptionalPoint(ScanPath.RuleUpper, RectTransform),
                OptionalPoint(ScanPath.RuleLower, RectTransform),
            },
            // Notifications
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform }),
                new HudPrefabBindPoint(NotificationPath.Tips, null, new[] { RectTransform, VerticalLayoutGroup }),
                new HudPrefabContract.Pool(
                    NotificationPath.Tip, NotificationPath.CardCount, CardParameters,
                    new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup, Animator }),
                    new HudPrefabBindPoint(NotificationPath.Header, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(NotificationPath.Body, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(NotificationPath.Badge, null, new[] { Image, CanvasGroup }),
                    new HudPrefabBindPoint(NotificationPath.Rule, null, new[] { Image })),
                new HudPrefabBindPoint(NotificationPath.Globals, null, new[] { RectTransform, VerticalLayoutGroup }),
                new HudPrefabContract.Pool(
                    NotificationPath.Global, NotificationPath.CardCount, CardParameters,
                    new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup, Animator }),
                    new HudPrefabBindPoint(NotificationPath.Body, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(NotificationPath.RuleL, null, new[] { Image }),
                    new HudPrefabBindPoint(NotificationPath.RuleR, null, new[] { Image })),
                new HudPrefabBindPoint(NotificationPath.Statuses, null, new[] { RectTransform, VerticalLayoutGroup }),
                new HudPrefabContract.Pool(
                    NotificationPath.Status, NotificationPath.CardCount, CardParameters,
                    new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup, Animator }),
                    new HudPrefabBindPoint(NotificationPath.Header, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(NotificationPath.Body, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(NotificationPath.Tick, null, new[] { Image })),
            },
            // ControlTips
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform }),
                new HudPrefabBindPoint(ControlTipsPath.Lines, null, new[] { RectTransform, VerticalLayoutGroup }),
                new HudPrefabContract.Pool(
                    ControlTipsPath.Line, ControlTipsPath.LineCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                    new HudPrefabBindPoint(ControlTipsPath.Text, null, new[] { TextMeshProUGUI })),
                new HudPrefabBindPoint(ControlTipsPath.Cursor, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(ControlTipsPath.CursorRing, null, new[] { Image }),
                new HudPrefabBindPoint(ControlTipsPath.CursorHold, FillRadial360, new[] { Image }),
                new HudPrefabBindPoint(ControlTipsPath.CursorText, null, new[] { TextMeshProUGUI }),
            },
            // ContractCard
            new object[]
            {
                new HudPrefabBindPoint("", null, null, false, true, false, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(ContractCardPath.Plate, null, new[] { RectTransform, Image }),
                new HudPrefabBindPoint(ContractCardPath.Frame, null, new[] { RectTransform, Image }),
                new HudPrefabBindPoint(ContractCardPath.HeaderDock, null, new[] { RectTransform }),
                new HudPrefabBindPoint(ContractCardPath.Header, null, new[] { RectTransform, HorizontalLayoutGroup, ContentSizeFitter }),
                new HudPrefabBindPoint(ContractCardPath.Icon, null, new[] { Image }),
                new HudPrefabBindPoint(ContractCardPath.Title, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(ContractCardPath.Rows, null, new[] { RectTransform, VerticalLayoutGroup, ContentSizeFitter }),
                new HudPrefabContract.Pool(
                    ContractCardPath.Objective, ContractCardPath.ObjectiveCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                    new HudPrefabBindPoint(ContractCardPath.Box, null, new[] { Image }),
                    new HudPrefabBindPoint(ContractCardPath.Done, null, new[] { Image, CanvasGroup }),
                    new HudPrefabBindPoint(ContractCardPath.Failed, null, new[] { Image, CanvasGroup }),
                    new HudPrefabBindPoint(ContractCardPath.Text, null, new[] { TextMeshProUGUI })),
                new HudPrefabBindPoint(ContractCardPath.Side, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Box), null, new[] { Image }),
                new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Done), null, new[] { Image, CanvasGroup }),
                new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Failed), null, new[] { Image, CanvasGroup }),
                new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Text), null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Label), null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(ContractCardPath.Fault, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(Child(ContractCardPath.Fault, ContractCardPath.Text), null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(ContractCardPath.Result, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(Child(ContractCardPath.Result, ContractCardPath.Text), null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(ContractCardPath.BeltDock, null, new[] { RectTransform, CanvasGroup }),
            },
            // Chat
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(ChatPath.Plate, null, new[] { Image }),
                new HudPrefabBindPoint(ChatPath.Rule, null, new[] { Image }),
                new HudPrefabBindPoint(ChatPath.Log, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(ChatPath.Hint, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(ChatPath.Input, null, new[] { TextMeshProUGUI }),
            },
            // RoundEnd
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(RoundEndPath.Report, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(RoundEndPath.Title, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.Outcome, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.Crew, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(RoundEndPath.Wide, null, new[] { RectTransform }),
                new HudPrefabBindPoint(Child(RoundEndPath.Wide, RoundEndPath.NotesHead), null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(Child(RoundEndPath.Wide, RoundEndPath.XpHead), null, new[] { TextMeshProUGUI }),
                new HudPrefabContract.Pool(
                    i => RoundEndPath.Row(RoundEndPath.Wide, i), RoundEndPath.RowCount, Array.Empty<HudPrefabParameter>(),
                    RoundEndRow(RoundEndPath.WideLineCount)),
                new HudPrefabBindPoint(RoundEndPath.Left, null, new[] { RectTransform }),
                new HudPrefabBindPoint(Child(RoundEndPath.Left, RoundEndPath.NotesHead), null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(Child(RoundEndPath.Left, RoundEndPath.XpHead), null, new[] { TextMeshProUGUI }),
                new HudPrefabContract.Pool(
                    i => RoundEndPath.Row(RoundEndPath.Left, i), RoundEndPath.RowCount, Array.Empty<HudPrefabParameter>(),
                    RoundEndRow(1)),
                new HudPrefabBindPoint(RoundEndPath.Right, null, new[] { RectTransform }),
                new HudPrefabBindPoint(Child(RoundEndPath.Right, RoundEndPath.NotesHead), null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(Child(RoundEndPath.Right, RoundEndPath.XpHead), null, new[] { TextMeshProUGUI }),
                new HudPrefabContract.Pool(
                    i => RoundEndPath.Row(RoundEndPath.Right, i), RoundEndPath.RowCount, Array.Empty<HudPrefabParameter>(),
                    RoundEndRow(1)),
                new HudPrefabBindPoint(RoundEndPath.FinesRow, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(RoundEndPath.FinesRowText, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.FinesRule, null, new[] { RectTransform }),
                new HudPrefabBindPoint(RoundEndPath.Cells, null, new[] { RectTransform }),
                new HudPrefabContract.Pool(
                    RoundEndPath.Cell, RoundEndPath.CellCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { RectTransform }),
                    new HudPrefabBindPoint(RoundEndPath.Label, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(RoundEndPath.Value, null, new[] { TextMeshProUGUI })),
                new HudPrefabBindPoint(RoundEndPath.AllDead, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(RoundEndPath.Survivors, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.Scrap, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.Fines, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(RoundEndPath.FinesTitle, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.FinesLine, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.FinesTotal, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.XpRank, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(RoundEndPath.Rank, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.XpValue, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.XpFill, FillHorizontal, FillOriginLeft, false, false, false, new[] { Image }),
                OptionalPoint(RoundEndPath.XpNext, TextMeshProUGUI),
                OptionalPoint(RoundEndPath.XpGain, TextMeshProUGUI),
                new HudPrefabBindPoint(RoundEndPath.Fired, null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(RoundEndPath.FiredTitle, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(RoundEndPath.FiredBody, null, new[] { TextMeshProUGUI }),
            },
            // QuotaBanners
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(QuotaBannersPath.DaysLeft, null, new[] { RectTransform, CanvasGroup, VerticalLayoutGroup }),
                new HudPrefabBindPoint(QuotaBannersPath.DaysValue, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(QuotaBannersPath.DaysLabel, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(QuotaBannersPath.NewQuota, null, new[] { RectTransform, CanvasGroup, VerticalLayoutGroup }),
                new HudPrefabBindPoint(QuotaBannersPath.Met, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(QuotaBannersPath.QuotaLabel, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(QuotaBannersPath.QuotaValue, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(QuotaBannersPath.Overtime, null, new[] { TextMeshProUGUI }),
            },
            // DeskSale
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(DeskSalePath.Heading, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeskSalePath.ScrollHint, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeskSalePath.Rows, null, new[] { RectTransform, RectMask2D }),
                new HudPrefabBindPoint(DeskSalePath.List, null, new[] { RectTransform, VerticalLayoutGroup, ContentSizeFitter }),
                new HudPrefabContract.Pool(
                    DeskSalePath.Row, DeskSalePath.RowCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { RectTransform }),
                    new HudPrefabBindPoint(DeskSalePath.Name, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(DeskSalePath.Value, null, new[] { TextMeshProUGUI })),
                new HudPrefabBindPoint(DeskSalePath.TotalLabel, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeskSalePath.TotalValue, null, new[] { TextMeshProUGUI }),
            },
            // PlanetCard
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup, VerticalLayoutGroup, ContentSizeFitter }),
                new HudPrefabBindPoint(PlanetCardPath.HeaderLabel, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(PlanetCardPath.Name, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(PlanetCardPath.Summary, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(PlanetCardPath.Security, null, new[] { TextMeshProUGUI, CanvasGroup }),
                new HudPrefabBindPoint(PlanetCardPath.RiskLabel, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(PlanetCardPath.RiskValue, null, new[] { TextMeshProUGUI }),
            },
            // Loading
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(LoadingPath.TopBand, null, new[] { Image }),
                new HudPrefabBindPoint(LoadingPath.BottomBand, null, new[] { Image }),
                new HudPrefabBindPoint(LoadingPath.Moon, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(LoadingPath.Weather, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(LoadingPath.Contract, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(LoadingPath.Hint, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(LoadingPath.Status, null, new[] { TextMeshProUGUI }),
            },
            // PickupRows
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform }),
                new HudPrefabBindPoint(PickupRowsPath.Rows, null, new[] { RectTransform }),
                new HudPrefabContract.Pool(
                    PickupRowsPath.Row, PickupRowsPath.RowCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { RectTransform }),
                    new HudPrefabBindPoint(PickupRowsPath.Reveal, null, new[] { Image, Mask }),
                    new HudPrefabBindPoint(PickupRowsPath.Head, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(PickupRowsPath.Name, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(PickupRowsPath.Barcode, null, new[] { Image }),
                    new HudPrefabBindPoint(PickupRowsPath.Number, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(PickupRowsPath.Blocks, null, new[] { Image })),
                new HudPrefabContract.Pool(
                    PickupRowsPath.BarcodeSprite, PickupRowsPath.BarcodeCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { Image })),
                new HudPrefabContract.Pool(
                    PickupRowsPath.MaskSprite, PickupRowsPath.StageCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { Image })),
                new HudPrefabContract.Pool(
                    PickupRowsPath.BlocksSprite, PickupRowsPath.StageCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { Image })),
            },
            // DeathScreen
            new object[]
            {
                new HudPrefabBindPoint("", null, new[] { RectTransform, CanvasGroup }),
                new HudPrefabBindPoint(DeathScreenPath.Field, null, new[] { Image }),
                new HudPrefabBindPoint(DeathScreenPath.Log, null, new[] { RectTransform }),
                new HudPrefabBindPoint(DeathScreenPath.Prompt, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeathScreenPath.Cursor, null, new[] { TextMeshProUGUI }),
                new HudPrefabContract.Pool(
                    DeathScreenPath.Line, DeathScreenPath.LineCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { RectTransform }),
                    new HudPrefabBindPoint(DeathScreenPath.Key, null, new[] { TextMeshProUGUI }),
                    new HudPrefabBindPoint(DeathScreenPath.Value, null, new[] { TextMeshProUGUI })),
                new HudPrefabContract.Pool(
                    DeathScreenPath.Rule, DeathScreenPath.RuleCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { Image })),
                new HudPrefabBindPoint(DeathScreenPath.CauseLabel, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeathScreenPath.CauseWord, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeathScreenPath.CauseWhere, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeathScreenPath.Figure, null, new[] { RectTransform, RectMask2D }),
                new HudPrefabBindPoint(DeathScreenPath.Art, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeathScreenPath.ScanLine, null, new[] { Image }),
                new HudPrefabBindPoint(DeathScreenPath.TagBarcode, null, new[] { Image }),
                new HudPrefabBindPoint(DeathScreenPath.TagName, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeathScreenPath.Band, null, new[] { Image }),
                new HudPrefabBindPoint(DeathScreenPath.Headline, null, new[] { TextMeshProUGUI }),
                new HudPrefabBindPoint(DeathScreenPath.Sub, null, new[] { TextMeshProUGUI }),
                new HudPrefabContract.Pool(
                    DeathScreenPath.BarcodeSprite, DeathScreenPath.BarcodeCount, Array.Empty<HudPrefabParameter>(),
                    new HudPrefabBindPoint("", null, new[] { Image })),
            },
        };

        /// <summary>
        /// Declared after DeclaredTable so that table is already filled when ExpandBindPoints reads
        /// it. The result is shared by BindPoints and Check for the life of the process.
        /// </summary>
        static readonly IReadOnlyList<HudPrefabBindPoint>[] BindPointTable = ExpandBindPoints();

        // The root Animator's required parameters, one entry per key, in KeyNames order.
        static readonly IReadOnlyList<HudPrefabParameter>[] ParameterTable = new IReadOnlyList<HudPrefabParameter>[]
        {
            Array.AsReadOnly(new[]
            {
                new HudPrefabParameter(Param.SmallHit, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.CriticalHit, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.HealFromCritical, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.GetItem, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Blink, HudPrefabParameterType.Bool),
            }),
            Array.Empty<HudPrefabParameter>(),
            Array.AsReadOnly(new[]
            {
                new HudPrefabParameter(Param.Visible, HudPrefabParameterType.Bool),
            }),
            Array.Empty<HudPrefabParameter>(),
            Array.Empty<HudPrefabParameter>(),
            Array.Empty<HudPrefabParameter>(),
            Array.AsReadOnly(new[]
            {
                new HudPrefabParameter(Param.Intro, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
            }),
            Array.AsReadOnly(new[]
            {
                new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
            }),
            Array.AsReadOnly(new[]
            {
                new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Advance, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
            }),
            Array.AsReadOnly(new[]
            {
                new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Advance, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Urgent, HudPrefabParameterType.Bool),
            }),
            Array.AsReadOnly(new[]
            {
                new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
            }),
            Array.AsReadOnly(new[]
            {
                new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
            }),
            Array.AsReadOnly(new[]
            {
                new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
                new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
            }),
            Array.Empty<HudPrefabParameter>(),
            Array.Empty<HudPrefabParameter>(),
        };

        /// <summary>
        /// Also depends on DeclaredTable being initialized above it, with one entry per key, in the
        /// same order as KeyNames.
        /// </summary>
        static readonly IReadOnlyList<HudPrefabPooledRoot>[] PooledRootTable = ExpandPooledRoots();

        /// <summary>
        /// Built once and used by IsPreviousRoundEndReport on each RoundEnd check. It relies only
        /// on constants, so its position among the initializers does not matter.
        /// </summary>
        static readonly string[] PreviousReportPaths = PreviousReportTree();

        /// <summary>
        /// Describes a repeated group inside DeclaredTable. It exists only during expansion and
        /// never leaves this class.
        /// </summary>
        sealed class Pool
        {
            /// <summary>
            /// Maps an index from 0 to Count - 1 to a member path relative to the prefab root. A
            /// lambda can close over a column path, as with the round-end crew rows.
            /// </summary>
            public readonly Func<int, string> Member;
            public readonly int Count;
            public readonly IReadOnlyList<HudPrefabParameter> Parameters;
            /// <summary>
            /// Paths in the template are relative to a member, and "" stands for the member itself.
            /// Each entry is expanded for every member through At.
            /// </summary>
            public readonly HudPrefabBindPoint[] Template;

            public Pool(Func<int, string> member, int count, IReadOnlyList<HudPrefabParameter> parameters, params HudPrefabBindPoint[] template)
            {
                Member = member;
                Count = count;
                Parameters = parameters;
                Template = template;
            }
        }
    }
}

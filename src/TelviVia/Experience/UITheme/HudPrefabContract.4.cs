/*
 * Checks a loaded HUD prefab snapshot against a fixed contract for each key and appends a readable
 * message for every mismatch. The contract covers node paths, required component type names, Image
 * fill settings, layout flags, Animator parameters and fonts. A key resolves, ignoring case, to an
 * index into KeyNames, and that same index selects a row in BindPointTable, ParameterTable and
 * PooledRootTable, so all three tables must stay in KeyNames order. DeclaredTable lists each
 * prefab compactly, with Pool entries standing for repeated children; during type initialization
 * ExpandBindPoints unrolls the pools into flat lists, and ExpandPooledRoots records which pool
 * members may carry their own Animator. Check walks the bind points, then the root Animator, then
 * every node's components and Animators, then every text node's font.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Named bind points in the editor-shipped HUD prefabs, with the components,
/// fill settings and Animator parameters each prefab is expected to carry.
/// </summary>
public static class HudPrefabContract
{
    /// <summary>
    /// Prefab keys. FindKey matches them ignoring case, and Check reports them in this exact
    /// spelling. A key is recognized only if it also appears in KeyNames, whose order fixes the
    /// table rows.
    /// </summary>
    public const string Vitals = "Vitals";
    public const string Hotbar = "Hotbar";
    public const string Clock = "Clock";
    /// <summary>
    /// Check requires the font name of every TextMeshProUGUI node to start with this text. The
    /// comparison is ordinal, so case matters.
    /// </summary>
    public const string FontPrefix = "IBMPlexMono";

    /// <summary>
    /// Expected Image fill method names. Check compares them ordinally with the node's FillMethod
    /// string, so spelling and case must match exactly.
    /// </summary>
    public const string FillRadial360 = "Radial360";
    public const string FillHorizontal = "Horizontal";
    public const string FillVertical = "Vertical";

    /// <summary>
    /// Further keys. FindKey recognizes only the thirteen names listed in KeyNames.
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

    /// <summary>
    /// Read-only views over the private arrays. Callers can enumerate the supported keys and the
    /// namespaces whose component types Check allows, but cannot change them.
    /// </summary>
    public static IReadOnlyList<string> Keys => KeyNames;
    public static IReadOnlyList<string> AllowedNamespaces => NamespaceNames;

    /// <summary>
    /// Maps any casing of a known key to its canonical spelling, e.g. "vitals" gives "Vitals" and
    /// true. For an unknown or null name it returns false and sets key to null, despite the
    /// non-nullable signature.
    /// </summary>
    public static bool TryNormalizeKey(string? name, out string key)
    {
        int index = FindKey(name);
        key = index < 0 ? null! : KeyNames[index];
        return index >= 0;
    }

    /// <summary>
    /// Returns the bind points for a key with the pools already unrolled. An unknown key yields
    /// null rather than an empty list, so resolve the key first with TryNormalizeKey.
    /// </summary>
    public static IReadOnlyList<HudPrefabBindPoint> BindPoints(string key)
    {
        int index = FindKey(key);
        return index >= 0 ? BindPointTable[index] : null!;
    }

    /// <summary>
    /// Returns the parameters the root Animator must declare, or null for an unknown key. The
    /// parameters that pooled members' Animators need come from PooledRoots instead.
    /// </summary>
    public static IReadOnlyList<HudPrefabParameter> RequiredParameters(string key)
    {
        int index = FindKey(key);
        return index >= 0 ? ParameterTable[index] : null!;
    }

    /// <summary>
    /// Returns the pool members that may have their own Animator, each with its required
    /// parameters. An unknown key gives null; a key without such pools gives an empty list.
    /// </summary>
    public static IReadOnlyList<HudPrefabPooledRoot> PooledRoots(string key)
    {
        int index = FindKey(key);
        return index >= 0 ? PooledRootTable[index] : null!;
    }

    /// <summary>
    /// Appends one message per violation to failures. It returns true only when this call added
    /// none, so a list shared across several keys that already holds messages does not make the
    /// result false. The passes run in a fixed order: declared bind points, the root Animator and
    /// its parameters, every node's components and Animators, then fonts. One node can therefore
    /// contribute several messages.
    /// </summary>
    public static bool Check(
        string key, HudPrefabSnapshot snapshot, List<string> failures)
    {
        int index = FindKey(key);
        // An unknown key stops at once with a single message that uses the caller's spelling.
        if (index < 0)
        {
            failures.Add($"{key}: no bind-point contract");
            return false;
        }
        // From here on, messages use the canonical spelling, so "vitals" is reported as "Vitals".
        key = KeyNames[index];
        // A null snapshot yields one message and skips every other check.
        if (snapshot == null)
        {
            failures.Add($"{key}: prefab did not load as a GameObject");
            return false;
        }
        // Recorded so that the result reflects only the messages added by this call.
        int before = failures.Count;
        var points = BindPointTable[index];
        for (int i = 0; i < points.Count; i++)
        {
            HudPrefabBindPoint point = points[i];
            // Find resolves the point's relative path within the snapshot; null means there is no
            // such node.
            HudPrefabNode node = snapshot.Find(point.Path);
            // A missing optional point adds no message, while a missing required point is
            // reported. In both cases the component and fill checks are skipped, because there is
            // no node to inspect.
            if (node == null)
            {
                if (!point.Optional)
                    failures.Add($"{key}: missing {DisplayPath(point.Path)}");
                continue;
            }
            // Each required component is looked up by its exact full type name. The message
            // shortens the name, e.g. "UnityEngine.UI.Image" becomes "Image".
            for (int j = 0; j < point.Components.Count; j++)
            {
                string component = point.Components[j];
                if (!node.Components.Contains(component))
                    failures.Add($"{key}: {DisplayPath(point.Path)} lacks {ShortName(component)}");
            }
            // The fill origin is checked only when the contract sets no fill method or the method
            // matched, so a wrong method produces one message, not two. Origins are compared only
            // for points that set one, such as SilhouetteFill, the Scan Line and XpFill.
            if (point.FillMethod != null &&
                !string.Equals(node.FillMethod, point.FillMethod, StringComparison.Ordinal))
                failures.Add($"{key}: {DisplayPath(point.Path)} Image is not Filled {point.FillMethod}");
            else if (point.FillOrigin.HasValue && node.FillOrigin != point.FillOrigin)
                failures.Add($"{key}: {DisplayPath(point.Path)} Image fill origin is not {point.FillOrigin.Value}");
            // Both flag checks apply only when the node actually has the component; a required
            // component that is absent was already reported by the component loop. A null flag on
            // the node counts as not set.
            if (point.RequiresIgnoreLayout &&
                node.Components.Contains(LayoutElement) &&
                node.IgnoreLayout != true)
                failures.Add($"{key}: {DisplayPath(point.Path)} LayoutElement does not ignore layout");
            if (point.RequiresIgnoreParentGroups &&
                node.Components.Contains(CanvasGroup) &&
                node.IgnoreParentGroups != true)
                failures.Add($"{key}: {DisplayPath(point.Path)} CanvasGroup does not ignore parent groups");
        }
        // A missing root Animator is reported on its own. The controller check below still runs,
        // so it can add further messages for the same root.
        if (!snapshot.HasAnimator)
            failures.Add($"{key}: (root) lacks Animator");
        // Checks the root's controller and parameters against the key's ParameterTable row. An
        // empty row only requires that a controller exists and that its parameters could be read.
        CheckController(key, "", snapshot.HasController, snapshot.Parameters, ParameterTable[index], failures);
        var pooledRoots = PooledRootTable[index];
        // Walks every node in the snapshot, not only the declared bind points, so extra children
        // are also subject to the component and Animator rules.
        for (int i = 0; i < snapshot.Nodes.Count; i++)
        {
            HudPrefabNode node = snapshot.Nodes[i];
            // Counted per node so that duplicate Animators can be reported below.
            int animators = 0;
            for (int j = 0; j < node.Components.Count; j++)
            {
                string component = node.Components[j];
                // The null test must come first: a null entry marks a component whose script could
                // not be resolved, and IsAllowedNamespace would throw on it. Because the else
                // chain stops at the first match, a disallowed component is never counted as an
                // Animator.
                if (component == null)
                    failures.Add($"{key}: {DisplayPath(node.Path)} has a missing script");
                else if (!IsAllowedNamespace(component))
                    failures.Add($"{key}: {DisplayPath(node.Path)} has disallowed {component}");
                else if (component == Animator)
                    animators++;
            }
            // A node without an Animator needs no further checks in this pass.
            if (animators == 0)
                continue;
            // The root, with its empty path, is always allowed an Animator. Any other node must be
            // a registered pooled root, e.g. "Node3" in the Scan prefab. Hotbar slots are not
            // registered because their pool declares no parameters, so an Animator on a slot is
            // rejected.
            HudPrefabPooledRoot pooled = node.Path == "" ? null : FindPooledRoot(pooledRoots, node.Path);
            // A non-root node that is not a pooled root gets one message and skips the count and
            // parameter checks.
            if (node.Path != "" && pooled == null)
            {
                failures.Add($"{key}: {DisplayPath(node.Path)} has an Animator; only the root may");
                continue;
            }
            // Applies to the root and to pooled roots alike; two Animators on "Tips/Tip1" produce
            // a "has 2 Animators" message.
            if (animators > 1)
                failures.Add($"{key}: {DisplayPath(node.Path)} has {animators} Animators; exactly one allowed");
            // A pooled root is checked against its pool's parameters, e.g. Scan nodes need Appear
            // and Hide rather than the root's Show and Hide.
            if (pooled != null)
                CheckController(key, node.Path, node.HasController, node.Parameters, pooled.Parameters, failures);
        }
        // This separate pass puts all font messages after the component messages in the list. A
        // node without TextMeshProUGUI is skipped even if it reports a font name.
        for (int i = 0; i < snapshot.Nodes.Count; i++)
        {
            HudPrefabNode node = snapshot.Nodes[i];
            if (!node.Components.Contains(TextMeshProUGUI))
                continue;
            // Font names are compared ordinally by prefix, so a name that starts with FontPrefix
            // in a different case fails.
            if (node.FontName == null)
                failures.Add($"{key}: {DisplayPath(node.Path)} text has no font");
            else if (!node.FontName.StartsWith(FontPrefix, StringComparison.Ordinal))
                failures.Add($"{key}: {DisplayPath(node.Path)} font {node.FontName} is not {FontPrefix}*");
        }
        return failures.Count == before;
    }

    /// <summary>
    /// Used in every message so that the empty root path prints as "(root)"; all other paths pass
    /// through unchanged.
    /// </summary>
    public static string DisplayPath(string path)
        => path == "" ? "(root)" : path;

    /// <summary>
    /// Shared by the root and pooled-root Animator checks. A missing controller is reported but
    /// does not stop the parameter check. Null parameters end the check after one message. Each
    /// required parameter is matched by exact, case-sensitive name against the first parameter of
    /// that name, then compared by type, so "blink" and "Blink" are different parameters. Extra
    /// parameters on the Animator are ignored.
    /// </summary>
    private static void CheckController(
        string key, string path, bool hasController, List<HudPrefabParameter> parameters,
        IReadOnlyList<HudPrefabParameter> required, List<string> failures)
    {
        string display = DisplayPath(path);
        if (!hasController)
            failures.Add($"{key}: {display} Animator has no controller");
        if (parameters == null)
        {
            failures.Add($"{key}: {display} Animator parameters could not be read");
            return;
        }
        for (int i = 0; i < required.Count; i++)
        {
            HudPrefabParameter expected = required[i];
            HudPrefabParameter found = null;
            for (int j = 0; j < parameters.Count; j++)
            {
                if (string.Equals(parameters[j].Name, expected.Name, StringComparison.Ordinal))
                {
                    found = parameters[j];
                    break;
                }
            }
            // An absent parameter and a mistyped one produce different messages, and a parameter
            // is never reported for both.
            if (found == null)
                failures.Add($"{key}: {display} Animator lacks {expected.Type} {expected.Name}");
            else if (found.Type != expected.Type)
                failures.Add($"{key}: {display} Animator {expected.Name} is {found.Type}, expected {expected.Type}");
        }
    }

    /// <summary>
    /// Linear ordinal search that returns null when the path is not a pooled root. Each list holds
    /// at most sixteen entries.
    /// </summary>
    private static HudPrefabPooledRoot FindPooledRoot(IReadOnlyList<HudPrefabPooledRoot> pooledRoots, string path)
    {
        for (int i = 0; i < pooledRoots.Count; i++)
        {
            if (string.Equals(pooledRoots[i].Path, path, StringComparison.Ordinal))
                return pooledRoots[i];
        }
        return null;
    }

    /// <summary>
    /// Joins two relative paths with the hierarchy separator, e.g. Side and Box give
    /// "Rows/Side/Box".
    /// </summary>
    private static string Child(string parent, string child)
        => parent + "/" + child;

    /// <summary>
    /// Returns the text after the last dot. A name without dots is returned whole, because
    /// LastIndexOf gives -1 and the substring then starts at 0.
    /// </summary>
    private static string ShortName(string fullName)
        => fullName.Substring(fullName.LastIndexOf('.') + 1);

    /// <summary>
    /// The component's namespace must equal an allowed name exactly, not merely start with it. For
    /// "UnityEngine.UI.Image" the namespace part is 14 characters long and matches only
    /// "UnityEngine.UI". A name with no dot gives a length of -1, which no allowed name has, so it
    /// is rejected. The length test also keeps CompareOrdinal from running with a negative length.
    /// </summary>
    private static bool IsAllowedNamespace(string fullName)
    {
        int length = fullName.LastIndexOf('.');
        for (int i = 0; i < NamespaceNames.Count; i++)
        {
            string allowed = NamespaceNames[i];
            if (allowed.Length == length && string.CompareOrdinal(fullName, 0, allowed, 0, length) == 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive ordinal search over KeyNames; the returned index selects the matching row
    /// in every per-key table. A null name matches nothing and yields -1.
    /// </summary>
    private static int FindKey(string? name)
    {
        for (int i = 0; i < KeyNames.Count; i++)
        {
            if (string.Equals(name, KeyNames[i], StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Shorthand for each bind point the contract lets a prefab omit. It sets no fill method or
    /// origin.
    /// </summary>
    private static HudPrefabBindPoint OptionalPoint(string path, params string[] components)
        => new HudPrefabBindPoint(path, null, null, false, false, true, components);

    /// <summary>
    /// Unrolls DeclaredTable into one flat list per key and keeps the declaration order. A Pool
    /// contributes Count times its template length in points, member by member. For example, Scan's
    /// 16 nodes times 9 template entries give 144, plus the root and Total for 146 in all. An entry
    /// that is neither a Pool nor a bind point would fail the cast during type initialization.
    /// </summary>
    private static IReadOnlyList<HudPrefabBindPoint>[] ExpandBindPoints()
    {
        var tables = new IReadOnlyList<HudPrefabBindPoint>[DeclaredTable.Length];
        for (int i = 0; i < DeclaredTable.Length; i++)
        {
            var points = new List<HudPrefabBindPoint>();
            object[] declared = DeclaredTable[i];
            for (int j = 0; j < declared.Length; j++)
            {
                if (declared[j] is Pool pool)
                {
                    for (int k = 0; k < pool.Count; k++)
                    {
                        // Members are numbered from zero, so Hotbar yields Slot0 through Slot7. At
                        // derives each template point for that member.
                        string member = pool.Member(k);
                        for (int t = 0; t < pool.Template.Length; t++)
                            points.Add(pool.Template[t].At(member));
                    }
                }
                else
                {
                    points.Add((HudPrefabBindPoint)declared[j]);
                }
            }
            // Wrapped as read-only so that callers of BindPoints cannot alter the shared contract.
            tables[i] = points.AsReadOnly();
        }
        return tables;
    }

    /// <summary>
    /// Registers each member of a pool that declares Animator parameters. For example,
    /// Notifications gets Tips/Tip0 to Tip2, Globals/Global0 to Global2 and Statuses/Status0 to
    /// Status2, nine in all. A pool with no parameters registers nothing, so its members may not
    /// carry an Animator. Keys with no such pool get an empty list rather than null.
    /// </summary>
    private static IReadOnlyList<HudPrefabPooledRoot>[] ExpandPooledRoots()
    {
        var tables = new IReadOnlyList<HudPrefabPooledRoot>[DeclaredTable.Length];
        for (int i = 0; i < DeclaredTable.Length; i++)
        {
            var roots = new List<HudPrefabPooledRoot>();
            foreach (object entry in DeclaredTable[i])
            {
                if (entry is Pool pool && pool.Parameters.Count != 0)
                {
                    for (int k = 0; k < pool.Count; k++)
                        roots.Add(new HudPrefabPooledRoot(pool.Member(k), pool.Parameters));
                }
            }
            tables[i] = roots.AsReadOnly();
        }
        return tables;
    }

    /// <summary>
    /// Full type names in the form Check expects in node component lists. Every one lies in a
    /// namespace listed in NamespaceNames, so components that match them also pass the namespace
    /// rule.
    /// </summary>
    private const string RectTransform = "UnityEngine.RectTransform";
    private const string CanvasGroup = "UnityEngine.CanvasGroup";
    private const string Animator = "UnityEngine.Animator";
    private const string Image = "UnityEngine.UI.Image";
    private const string RawImage = "UnityEngine.UI.RawImage";
    private const string LayoutElement = "UnityEngine.UI.LayoutElement";
    private const string RectMask2D = "UnityEngine.UI.RectMask2D";
    private const string VerticalLayoutGroup = "UnityEngine.UI.VerticalLayoutGroup";
    private const string HorizontalLayoutGroup = "UnityEngine.UI.HorizontalLayoutGroup";
    private const string ContentSizeFitter = "UnityEngine.UI.ContentSizeFitter";
    private const string TextMeshProUGUI = "TMPro.TextMeshProUGUI";
    // Unity's fill origins: left for horizontal, bottom for vertical.
    public const int FillOriginLeft = 0;
    public const int FillOriginBottom = 0;

    /// <summary>
    /// The order here defines each key's index. DeclaredTable and ParameterTable must list their
    /// thirteen rows in the same order.
    /// </summary>
    private static readonly IReadOnlyList<string> KeyNames = Array.AsReadOnly(new[]
    { Vitals, Hotbar, Clock, Scan, Notifications, ControlTips, ContractCard, Chat, RoundEnd, QuotaBanners, DeskSale, PlanetCard, Loading });
    /// <summary>
    /// Namespaces a component type must belong to exactly; see IsAllowedNamespace.
    /// </summary>
    private static readonly IReadOnlyList<string> NamespaceNames = Array.AsReadOnly(new[]
    { "UnityEngine", "UnityEngine.UI", "TMPro" });

    /// <summary>
    /// Shared by the three Notifications pools. It must stay declared above DeclaredTable: static
    /// initializers run in textual order, so a later position would leave it null when
    /// DeclaredTable is built.
    /// </summary>
    private static readonly IReadOnlyList<HudPrefabParameter> CardParameters = Array.AsReadOnly(new[]
    { new HudPrefabParameter("Show", HudPrefabParameterType.Trigger),
      new HudPrefabParameter("Hide", HudPrefabParameterType.Trigger),
      new HudPrefabParameter("Warning", HudPrefabParameterType.Trigger) });

    /// <summary>
    /// Per-key contract in KeyNames order, with each row starting at the root's empty path. Entries
    /// are bind points or Pool objects that stand for repeated children. Only the two expanders
    /// read this table.
    /// </summary>
    private static readonly object[][] DeclaredTable = new object[][]
    {
        // Vitals
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform),
            new HudPrefabBindPoint(VitalsPath.Ring, FillRadial360, Image),
            new HudPrefabBindPoint(VitalsPath.Silhouette, null, Image),
            new HudPrefabBindPoint(VitalsPath.SilhouetteFill, FillVertical, FillOriginBottom, false, false, false, Image),
            OptionalPoint(VitalsPath.HitFlash, Image),
            OptionalPoint(VitalsPath.Mic, Image),
            new HudPrefabBindPoint(VitalsPath.HpText, null, TextMeshProUGUI),
            new HudPrefabBindPoint(VitalsPath.HpTick, null, Image),
            new HudPrefabBindPoint(VitalsPath.WeightText, null, TextMeshProUGUI),
            new HudPrefabBindPoint(VitalsPath.Battery, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(VitalsPath.BatteryMeter, FillHorizontal, Image),
            new HudPrefabBindPoint(VitalsPath.BatteryPct, null, TextMeshProUGUI),
            new HudPrefabBindPoint(VitalsPath.Utility, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(VitalsPath.UtilityIcon, null, Image),
        },
        // Hotbar
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform),
            new Pool(HotbarPath.Slot, HotbarPath.SlotCount, Array.Empty<HudPrefabParameter>(),
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint(HotbarPath.Frame, null, Image, CanvasGroup),
                new HudPrefabBindPoint(HotbarPath.Selected, null, Image, CanvasGroup),
                new HudPrefabBindPoint(HotbarPath.Index, null, TextMeshProUGUI, CanvasGroup),
                new HudPrefabBindPoint(HotbarPath.Icon, null, Image)),
            new HudPrefabBindPoint(HotbarPath.HandsFull, null, true, TextMeshProUGUI, CanvasGroup, LayoutElement),
        },
        // Clock
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(ClockPath.Container, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(ClockPath.Compass, null, RectTransform, RectMask2D),
            new HudPrefabBindPoint(ClockPath.CompassTape, null, RawImage),
            new HudPrefabBindPoint(ClockPath.Time, null, TextMeshProUGUI),
            new HudPrefabBindPoint(ClockPath.ShipLeaving, null, Image, CanvasGroup),
        },
        // Scan
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform),
            new Pool(ScanPath.Node, ScanPath.NodeCount,
                Array.AsReadOnly(new[]
                {
                    new HudPrefabParameter(Param.Appear, HudPrefabParameterType.Trigger),
                    new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
                }),
                new HudPrefabBindPoint("", null, RectTransform, Animator),
                new HudPrefabBindPoint(ScanPath.Line, FillHorizontal, FillOriginLeft, false, false, false, Image),
                new HudPrefabBindPoint(ScanPath.Stem, null, Image),
                new HudPrefabBindPoint(ScanPath.Dot, null, Image),
                new HudPrefabBindPoint(ScanPath.Tag, null, RectTransform, VerticalLayoutGroup, ContentSizeFitter),
                new HudPrefabBindPoint(ScanPath.Plate, null, true, Image, LayoutElement),
                new HudPrefabBindPoint(ScanPath.Edge, null, true, Image, LayoutElement),
                new HudPrefabBindPoint(ScanPath.Name, null, TextMeshProUGUI, LayoutElement),
                new HudPrefabBindPoint(ScanPath.Value, null, TextMeshProUGUI)),
            OptionalPoint(ScanPath.Total, TextMeshProUGUI, CanvasGroup),
        },
        // Notifications
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform),
            new HudPrefabBindPoint(NotificationPath.Tips, null, RectTransform, VerticalLayoutGroup),
            new Pool(NotificationPath.Tip, NotificationPath.CardCount, CardParameters,
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup, Animator),
                new HudPrefabBindPoint(NotificationPath.Header, null, TextMeshProUGUI),
                new HudPrefabBindPoint(NotificationPath.Body, null, TextMeshProUGUI),
                new HudPrefabBindPoint(NotificationPath.Badge, null, Image, CanvasGroup),
                new HudPrefabBindPoint(NotificationPath.Rule, null, Image)),
            new HudPrefabBindPoint(NotificationPath.Globals, null, RectTransform, VerticalLayoutGroup),
            new Pool(NotificationPath.Global, NotificationPath.CardCount, CardParameters,
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup, Animator),
                new HudPrefabBindPoint(NotificationPath.Body, null, TextMeshProUGUI),
                new HudPrefabBindPoint(NotificationPath.RuleL, null, Image),
                new HudPrefabBindPoint(NotificationPath.RuleR, null, Image)),
            new HudPrefabBindPoint(NotificationPath.Statuses, null, RectTransform, VerticalLayoutGroup),
            new Pool(NotificationPath.Status, NotificationPath.CardCount, CardParameters,
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup, Animator),
                new HudPrefabBindPoint(NotificationPath.Header, null, TextMeshProUGUI),
                new HudPrefabBindPoint(NotificationPath.Body, null, TextMeshProUGUI),
                new HudPrefabBindPoint(NotificationPath.Tick, null, Image)),
        },
        // ControlTips
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform),
            new HudPrefabBindPoint(ControlTipsPath.Lines, null, RectTransform, VerticalLayoutGroup),
            new Pool(ControlTipsPath.Line, ControlTipsPath.LineCount, Array.Empty<HudPrefabParameter>(),
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint(ControlTipsPath.Text, null, TextMeshProUGUI)),
            new HudPrefabBindPoint(ControlTipsPath.Cursor, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(ControlTipsPath.CursorRing, null, Image),
            new HudPrefabBindPoint(ControlTipsPath.CursorHold, FillRadial360, Image),
            new HudPrefabBindPoint(ControlTipsPath.CursorText, null, TextMeshProUGUI),
        },
        // ContractCard
        new object[]
        {
            new HudPrefabBindPoint("", null, null, false, true, false, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(ContractCardPath.Plate, null, RectTransform, Image),
            new HudPrefabBindPoint(ContractCardPath.Frame, null, RectTransform, Image),
            new HudPrefabBindPoint(ContractCardPath.HeaderDock, null, RectTransform),
            new HudPrefabBindPoint(ContractCardPath.Header, null, RectTransform, HorizontalLayoutGroup, ContentSizeFitter),
            new HudPrefabBindPoint(ContractCardPath.Icon, null, Image),
            new HudPrefabBindPoint(ContractCardPath.Title, null, TextMeshProUGUI),
            new HudPrefabBindPoint(ContractCardPath.Rows, null, RectTransform, VerticalLayoutGroup, ContentSizeFitter),
            new Pool(ContractCardPath.Objective, ContractCardPath.ObjectiveCount, Array.Empty<HudPrefabParameter>(),
                new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
                new HudPrefabBindPoint(ContractCardPath.Box, null, Image),
                new HudPrefabBindPoint(ContractCardPath.Done, null, Image, CanvasGroup),
                new HudPrefabBindPoint(ContractCardPath.Failed, null, Image, CanvasGroup),
                new HudPrefabBindPoint(ContractCardPath.Text, null, TextMeshProUGUI)),
            new HudPrefabBindPoint(ContractCardPath.Side, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Box), null, Image),
            new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Done), null, Image, CanvasGroup),
            new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Failed), null, Image, CanvasGroup),
            new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Text), null, TextMeshProUGUI),
            new HudPrefabBindPoint(Child(ContractCardPath.Side, ContractCardPath.Label), null, TextMeshProUGUI),
            new HudPrefabBindPoint(ContractCardPath.Fault, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(Child(ContractCardPath.Fault, ContractCardPath.Text), null, TextMeshProUGUI),
            new HudPrefabBindPoint(ContractCardPath.Result, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(Child(ContractCardPath.Result, ContractCardPath.Text), null, TextMeshProUGUI),
            new HudPrefabBindPoint(ContractCardPath.BeltDock, null, RectTransform, CanvasGroup),
        },
        // Chat
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(ChatPath.Plate, null, Image),
            new HudPrefabBindPoint(ChatPath.Rule, null, Image),
            new HudPrefabBindPoint(ChatPath.Log, null, TextMeshProUGUI),
            new HudPrefabBindPoint(ChatPath.Hint, null, TextMeshProUGUI),
            new HudPrefabBindPoint(ChatPath.Input, null, TextMeshProUGUI),
        },
        // RoundEnd
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(RoundEndPath.Report, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(RoundEndPath.Title, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.Outcome, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.Rows, null, RectTransform),
            new Pool(RoundEndPath.Row, RoundEndPath.RowCount, Array.Empty<HudPrefabParameter>(),
                new HudPrefabBindPoint("", null, RectTransform),
                new HudPrefabBindPoint(RoundEndPath.Name, null, TextMeshProUGUI),
                new HudPrefabBindPoint(RoundEndPath.State, null, Image),
                new HudPrefabBindPoint(RoundEndPath.Notes, null, TextMeshProUGUI),
                OptionalPoint(RoundEndPath.Total, TextMeshProUGUI)),
            new HudPrefabBindPoint(RoundEndPath.Meters, null, RectTransform, HorizontalLayoutGroup),
            new Pool(RoundEndPath.MeterCell, RoundEndPath.MeterCellCount, Array.Empty<HudPrefabParameter>(),
                new HudPrefabBindPoint("", null, RectTransform),
                new HudPrefabBindPoint(RoundEndPath.Label, null, TextMeshProUGUI),
                new HudPrefabBindPoint(RoundEndPath.Value, null, TextMeshProUGUI),
                new HudPrefabBindPoint(RoundEndPath.Qualifier, null, TextMeshProUGUI)),
            new HudPrefabBindPoint(RoundEndPath.AllDead, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(RoundEndPath.Survivors, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.Scrap, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.Fines, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(RoundEndPath.FinesTitle, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.FinesLine, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.FinesTotal, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.XpRank, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(RoundEndPath.Rank, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.XpValue, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.XpFill, FillHorizontal, FillOriginLeft, false, false, false, Image),
            OptionalPoint(RoundEndPath.XpNext, TextMeshProUGUI),
            OptionalPoint(RoundEndPath.XpGain, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.Fired, null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(RoundEndPath.FiredTitle, null, TextMeshProUGUI),
            new HudPrefabBindPoint(RoundEndPath.FiredBody, null, TextMeshProUGUI),
        },
        // QuotaBanners
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(QuotaBannersPath.DaysLeft, null, RectTransform, CanvasGroup, VerticalLayoutGroup),
            new HudPrefabBindPoint(QuotaBannersPath.DaysValue, null, TextMeshProUGUI),
            new HudPrefabBindPoint(QuotaBannersPath.DaysLabel, null, TextMeshProUGUI),
            new HudPrefabBindPoint(QuotaBannersPath.NewQuota, null, RectTransform, CanvasGroup, VerticalLayoutGroup),
            new HudPrefabBindPoint(QuotaBannersPath.Met, null, TextMeshProUGUI),
            new HudPrefabBindPoint(QuotaBannersPath.QuotaLabel, null, TextMeshProUGUI),
            new HudPrefabBindPoint(QuotaBannersPath.QuotaValue, null, TextMeshProUGUI),
            new HudPrefabBindPoint(QuotaBannersPath.Overtime, null, TextMeshProUGUI),
        },
        // DeskSale
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(DeskSalePath.Heading, null, TextMeshProUGUI),
            new HudPrefabBindPoint(DeskSalePath.ScrollHint, null, TextMeshProUGUI),
            new HudPrefabBindPoint(DeskSalePath.Rows, null, RectTransform, RectMask2D),
            new HudPrefabBindPoint(DeskSalePath.List, null, RectTransform, VerticalLayoutGroup, ContentSizeFitter),
            new Pool(DeskSalePath.Row, DeskSalePath.RowCount, Array.Empty<HudPrefabParameter>(),
                new HudPrefabBindPoint("", null, RectTransform),
                new HudPrefabBindPoint(DeskSalePath.Name, null, TextMeshProUGUI),
                new HudPrefabBindPoint(DeskSalePath.Value, null, TextMeshProUGUI)),
            new HudPrefabBindPoint(DeskSalePath.TotalLabel, null, TextMeshProUGUI),
            new HudPrefabBindPoint(DeskSalePath.TotalValue, null, TextMeshProUGUI),
        },
        // PlanetCard
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform, CanvasGroup, VerticalLayoutGroup, ContentSizeFitter),
            new HudPrefabBindPoint(PlanetCardPath.HeaderLabel, null, TextMeshProUGUI),
            new HudPrefabBindPoint(PlanetCardPath.Name, null, TextMeshProUGUI),
            new HudPrefabBindPoint(PlanetCardPath.Summary, null, TextMeshProUGUI),
            new HudPrefabBindPoint(PlanetCardPath.RiskLabel, null, TextMeshProUGUI),
            new HudPrefabBindPoint(PlanetCardPath.RiskValue, null, TextMeshProUGUI),
        },
        // Loading
        new object[]
        {
            new HudPrefabBindPoint("", null, RectTransform, CanvasGroup),
            new HudPrefabBindPoint(LoadingPath.TopBand, null, Image),
            new HudPrefabBindPoint(LoadingPath.BottomBand, null, Image),
            new HudPrefabBindPoint(LoadingPath.Moon, null, TextMeshProUGUI),
            new HudPrefabBindPoint(LoadingPath.Weather, null, TextMeshProUGUI),
            new HudPrefabBindPoint(LoadingPath.Hint, null, TextMeshProUGUI),
            new HudPrefabBindPoint(LoadingPath.Status, null, TextMeshProUGUI),
        },
    };

    /// <summary>
    /// Must be declared after DeclaredTable, because ExpandBindPoints reads that table during the
    /// same static initialization.
    /// </summary>
    private static readonly IReadOnlyList<HudPrefabBindPoint>[] BindPointTable = ExpandBindPoints();

    /// <summary>
    /// Root Animator parameters per key, aligned by index with KeyNames. An empty array requires a
    /// controller but no parameters. Names are compared case-sensitively, so Blink must appear on
    /// the controller as lowercase "blink".
    /// </summary>
    private static readonly IReadOnlyList<HudPrefabParameter>[] ParameterTable = new IReadOnlyList<HudPrefabParameter>[]
    {
        // Vitals
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.SmallHit, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.CriticalHit, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.HealFromCritical, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.GetItem, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Blink, HudPrefabParameterType.Bool),
        }),
        // Hotbar
        Array.Empty<HudPrefabParameter>(),
        // Clock
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.Visible, HudPrefabParameterType.Bool),
        }),
        // Scan
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
        }),
        // Notifications
        Array.Empty<HudPrefabParameter>(),
        // ControlTips
        Array.Empty<HudPrefabParameter>(),
        // ContractCard
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.Intro, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
        }),
        // Chat
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
        }),
        // RoundEnd
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Advance, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
        }),
        // QuotaBanners
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Advance, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Urgent, HudPrefabParameterType.Bool),
        }),
        // DeskSale
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
        }),
        // PlanetCard
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
        }),
        // Loading
        Array.AsReadOnly(new[]
        {
            new HudPrefabParameter(Param.Show, HudPrefabParameterType.Trigger),
            new HudPrefabParameter(Param.Hide, HudPrefabParameterType.Trigger),
        }),
    };

    /// <summary>
    /// Also relies on textual order: it reads DeclaredTable, which is already set by this point.
    /// </summary>
    private static readonly IReadOnlyList<HudPrefabPooledRoot>[] PooledRootTable = ExpandPooledRoots();

    /// <summary>
    /// Relative paths inside the Hotbar prefab. Slot members are built from an index, and template
    /// children sit beneath each slot.
    /// </summary>
    public static class HotbarPath
    {
        /// <summary>
        /// Slots are numbered 0 through 7.
        /// </summary>
        public const int SlotCount = 8;
        public const string HandsFull = "HandsFull";
        public const string Frame = "Frame";
        public const string Selected = "Selected";
        public const string Index = "Index";
        public const string Icon = "Icon";

        /// <summary>
        /// Slot(5) gives "Slot5"; the Hotbar pool uses this as its member path.
        /// </summary>
        public static string Slot(int index) => "Slot" + index.ToString();

        /// <summary>
        /// Builds the path of a child under a slot, e.g. SlotChild(3, Icon) gives "Slot3/Icon".
        /// </summary>
        public static string SlotChild(int index, string child) => "Slot" + index.ToString() + "/" + child;
    }

    public static class ScanPath
    {
        /// <summary>
        /// The Scan pool has sixteen members, Node0 through Node15.
        /// </summary>
        public const int NodeCount = 16;
        public const string Line = "Line";
        public const string Stem = "Stem";
        public const string Dot = "Dot";
        public const string Tag = "Tag";
        /// <summary>
        /// Tag children nest below the Tag node, and Name and Value sit under an intermediate Label
        /// node.
        /// </summary>
        public const string Plate = "Tag/Plate";
        public const string Edge = "Tag/Edge";
        public const string Name = "Tag/Label/Name";
        public const string Value = "Tag/Label/Value";
        public const string Total = "Total";

        public static string Node(int index) => "Node" + index.ToString();
    }

    public static class NotificationPath
    {
        /// <summary>
        /// One count sizes all three Notifications pools, so Tip, Global and Status each run from 0
        /// to 2.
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
        /// Member paths include their container, e.g. Tip(2) gives "Tips/Tip2". Child names such as
        /// Header and Body are shared across the three pools.
        /// </summary>
        public static string Tip(int index) => "Tips/Tip" + index.ToString();

        public static string Global(int index) => "Globals/Global" + index.ToString();

        public static string Status(int index) => "Statuses/Status" + index.ToString();
    }

    public static class ControlTipsPath
    {
        /// <summary>
        /// Twelve Line members, from Lines/Line0 through Lines/Line11.
        /// </summary>
        public const int LineCount = 12;
        public const string Lines = "Lines";
        public const string Text = "Text";
        public const string Cursor = "Cursor";
        public const string CursorRing = "Cursor/Ring";
        public const string CursorHold = "Cursor/Hold";
        public const string CursorText = "Cursor/Text";

        public static string Line(int index) => "Lines/Line" + index.ToString();
    }

    public static class ContractCardPath
    {
        /// <summary>
        /// Four objectives, from Rows/Objective0 to Rows/Objective3.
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
        /// <summary>
        /// Box, Done, Failed, Text and Label are relative names. They are reused under each
        /// objective and, through Child, under Side, Fault and Result.
        /// </summary>
        public const string Box = "Box";
        public const string Done = "Done";
        public const string Failed = "Failed";
        public const string Text = "Text";
        public const string Label = "Label";
        public const string BeltDock = "BeltDock";

        public static string Objective(int index) => "Rows/Objective" + index.ToString();
    }

    public static class RoundEndPath
    {
        /// <summary>
        /// Four report rows and six meter cells, from Report/Meters/Cell0 through Cell5.
        /// </summary>
        public const int RowCount = 4;
        public const int MeterCellCount = 6;
        /// <summary>
        /// An index within the MeterCellCount range: the last of the six cells.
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
        /// <summary>
        /// AllDead sits under Report/Rows alongside the Row members, and its own children are
        /// declared as full paths.
        /// </summary>
        public const string AllDead = "Report/Rows/AllDead";
        public const string Survivors = "Report/Rows/AllDead/Survivors";
        public const string Scrap = "Report/Rows/AllDead/Scrap";
        /// <summary>
        /// Fines, XpRank and Fired are siblings of Report at the top of the prefab, not children of
        /// it.
        /// </summary>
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

        public static string Row(int index) => "Report/Rows/Row" + index.ToString();

        /// <summary>
        /// MeterCell(0) gives "Report/Meters/Cell0".
        /// </summary>
        public static string MeterCell(int index) => "Report/Meters/Cell" + index.ToString();
    }

    /// <summary>
    /// Parameter names that Check never requires. Reveal and Confirm each hold six names, the same
    /// as MeterCellCount.
    /// </summary>
    public static class RoundEndParam
    {
        public const string Revealing = "Revealing";
        public const string XpShow = "XpShow";
        public const string Promote = "Promote";

        public static readonly IReadOnlyList<string> Reveal = Array.AsReadOnly(new[]
        { "Reveal0", "Reveal1", "Reveal2", "Reveal3", "Reveal4", "Reveal5" });

        public static readonly IReadOnlyList<string> Confirm = Array.AsReadOnly(new[]
        { "Confirm0", "Confirm1", "Confirm2", "Confirm3", "Confirm4", "Confirm5" });
    }

    public static class DeskSalePath
    {
        /// <summary>
        /// Sixteen rows, from Rows/List/Row0 to Row15.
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

        public static string Row(int index) => "Rows/List/Row" + index.ToString();
    }

    /// <summary>
    /// One repeated child group in DeclaredTable. Member maps an index to the member's path, Count
    /// sets the number of members, and Template lists the bind points each member repeats.
    /// Parameters are the ones each member's own Animator must declare; an empty list keeps the
    /// members out of PooledRootTable.
    /// </summary>
    private sealed class Pool
    {
        internal readonly Func<int, string> Member;
        internal readonly int Count;
        internal readonly IReadOnlyList<HudPrefabParameter> Parameters;
        internal readonly HudPrefabBindPoint[] Template;

        internal Pool(Func<int, string> member, int count,
            IReadOnlyList<HudPrefabParameter> parameters, params HudPrefabBindPoint[] template)
        {
            Member = member;
            Count = count;
            Parameters = parameters;
            Template = template;
        }
    }

    /// <summary>
    /// Chat paths are direct children of the prefab root.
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
    /// All clock parts nest under Container, and the compass tape sits one level deeper.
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
    /// Moon and Weather sit inside TopBand.
    /// </summary>
    public static class LoadingPath
    {
        public const string TopBand = "TopBand";
        public const string BottomBand = "BottomBand";
        public const string Moon = "TopBand/Moon";
        public const string Weather = "TopBand/Weather";
        public const string Hint = "Hint";
        public const string Status = "Status";
    }

    /// <summary>
    /// Animator parameter names, compared case-sensitively, so Blink and Visible must be declared
    /// in lowercase on controllers.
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
        public const string Appear = "Appear";
        public const string Show = "Show";
        public const string Hide = "Hide";
        public const string Warning = "Warning";
        public const string Intro = "Intro";
        public const string Advance = "Advance";
        public const string Urgent = "Urgent";
    }

    /// <summary>
    /// Header and Risk are grouping nodes with no bind point of their own in the contract.
    /// </summary>
    public static class PlanetCardPath
    {
        public const string HeaderLabel = "Header/Label";
        public const string Name = "Header/Name";
        public const string Summary = "Summary";
        public const string RiskLabel = "Risk/Label";
        public const string RiskValue = "Risk/Value";
    }

    /// <summary>
    /// DaysLeft and NewQuota are groups with their own bind points, and their children carry the
    /// text.
    /// </summary>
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

    /// <summary>
    /// HitFlash and Mic are the only optional Vitals points; every other one must be present.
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

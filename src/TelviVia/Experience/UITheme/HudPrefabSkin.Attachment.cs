/*
 * Suppresses stock HUD canvas groups while a themed prefab instance stands in for them, and gives
 * concrete members gated writers for animator parameters and UI fields. A member is built either
 * from a binding, which supplies an instance and its Animator, or from a carrier predicate. Adopt
 * then records the root, lease and owner and claims stock, and Refresh and HoldStock later
 * reconcile and reassert those claims. Claims from every member share one static list, so a group
 * claimed twice stays suppressed until its last claim lets go. Dispose forgets the member at its
 * owner, returns borrowed nodes, releases claims, destroys the instance and disposes the lease, in
 * that order, then refreshes the carrier-driven followers.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

internal abstract class HudPrefabAttachment : HudSurfaceAttachment
{

    /// <summary>
    /// ClaimChildren skips any child whose name starts with this prefix, compared ordinally.
    /// </summary>
    const string OwnPrefix = "ZENRIRIX_";
    // A root group at or below this alpha reads as undrawn.
    internal const float UndrawnRootAlpha = 0.02f;
    /// <summary>
    /// Every live claim across all members. Release scans it to learn whether another claim still
    /// holds the same group, and PurgeDeadClaims rebuilds suppression from it.
    /// </summary>
    static readonly List<StockClaim> Claims = new List<StockClaim>();
    /// <summary>
    /// Carrier-driven members, added in Adopt and removed in Dispose; FollowCarriers refreshes each
    /// in list order.
    /// </summary>
    static readonly List<HudPrefabAttachment> Followers = new List<HudPrefabAttachment>();
    /// <summary>
    /// Compared against shortNameHash on layer 0, so they match only states with exactly these
    /// names.
    /// </summary>
    static readonly int HiddenHash = Animator.StringToHash("Hidden");
    static readonly int HideHash = Animator.StringToHash("Hide");
    static readonly int ShowHash = Animator.StringToHash("Show");
    static readonly int ShownHash = Animator.StringToHash("Shown");
    static readonly int AdvanceHash = Animator.StringToHash("Advance");

    readonly Animator _animator;
    /// <summary>
    /// Null for binding-built members, which makes Carried always true for them.
    /// </summary>
    readonly Func<bool> _carrier;
    /// <summary>
    /// Fixed at construction: the claim objects are reused across refreshes and only their Group,
    /// Element, Added and Refused fields change.
    /// </summary>
    readonly StockClaim[] _stock;
    readonly string[] _childParents;
    /// <summary>
    /// Grows as ClaimChildren finds new children, loses entries in DropDeadClaims once a child is
    /// destroyed, and is cleared by ReleaseStock.
    /// </summary>
    readonly List<StockClaim> _childClaims = new List<StockClaim>();
    /// <summary>
    /// Reset at the start of every HoldStock and set by the first successful HoldClaim, declared
    /// paths before children; FirstHeldGroup reads it.
    /// </summary>
    StockClaim _firstHeld;
    float _firstHeldAlpha;
    /// <summary>
    /// Animator parameter names, filled by the first CanDrive call on an active animator and reused
    /// on every later call.
    /// </summary>
    string[] _parameters;
    GameObject _instance;
    /// <summary>
    /// Disposed last in Dispose, after the instance has been destroyed.
    /// </summary>
    IHudPrefabLease _lease;
    HudPrefabRenderer _owner;
    Transform _root;
    bool _disposed;

    /// <summary>
    /// Called by Play only while the instance is alive.
    /// </summary>
    protected abstract void Drive(HudMotionCue cue);

    // A root-only member: a null stock list claims the instance root itself.
    protected HudPrefabAttachment(HudPrefabBinding binding) : this(binding, null) { }

    // The stock touch is explicit, not discovered: a patch names the plates it owns, one root
    // path each, found under the instance at bind and held across every renew.  A plate absent
    // from the instance is simply not touched; a name nobody gave is never read.  A null list
    // claims the root itself.
    protected HudPrefabAttachment(HudPrefabBinding binding, IReadOnlyList<string> stockPaths)
        : this(binding, stockPaths, null) { }

    // `childGroupParents`, when given, also claims the direct children of each named path,
    // found at adopt and — unlike stockPaths — looked up again on every refresh, since rebuilds
    // recreate those nodes fresh.
    protected HudPrefabAttachment(HudPrefabBinding binding, IReadOnlyList<string> stockPaths,
        IReadOnlyList<string> childGroupParents)
    {
        _instance = binding.Instance;
        _stock = StockClaims(stockPaths);
        _childParents = ChildParents(childGroupParents);
        // The Animator returned here is the one that Trigger, ResetTrigger, SetBool and Declares
        // gate on.
        binding.Require<RectTransform>();
        _animator = binding.Require<Animator>();
    }

    // A member with no instance of its own: it claims while its carrier holds and follows
    // carrier changes through FollowCarriers.
    protected HudPrefabAttachment(Func<bool> carrier)
    {
        // With no binding, _instance and _animator stay null, so Alive is false and Play never
        // calls Drive; the null list yields a single root claim.
        _carrier = carrier;
        _stock = StockClaims(null);
        _childParents = Array.Empty<string>();
    }

    // False once the instance is destroyed underneath.
    internal bool Alive => _instance != null;
    /// <summary>
    /// For carrier members the predicate is evaluated on every read, so the answer can change
    /// between calls.
    /// </summary>
    internal bool Carried => _carrier == null || _carrier();

    // The bound instance, for a concrete member that reads it rather than holding its own handle.
    protected GameObject Instance => _instance;

    // Drives the cue while the instance is alive; reports no duration.
    public sealed override float Play(HudMotionCue cue)
    {
        if (Alive) Drive(cue);
        return 0f;
    }

    // Reconciles the claims after the stock instance has rebuilt: an uncarried member releases
    // everything, destroyed groups are dropped, unclaimed paths are claimed and held ones
    // reasserted, and new children are picked up.
    public sealed override void Refresh()
    {
        if (_disposed) return;
        if (!Carried) { ReleaseStock(); return; }
        // Destroyed groups are released first; when any was, suppression under the shared key is
        // rebuilt from the remaining live claims.
        if (DropDeadClaims()) PurgeDeadClaims();
        for (int i = 0; i < _stock.Length; i++)
        {
            var claim = _stock[i];
            // A released claim has a null reference and is looked up again by path; a Refused
            // claim stays unclaimed because Claim returns at once.
            if ((object)claim.Group == null) Claim(claim);
            else Reassert(claim, out _);
        }
        for (int i = 0; i < _childClaims.Count; i++)
        {
            var claim = _childClaims[i];
            // A group-less claim whose child still exists is claimed again on the same node rather
            // than allocating a new claim.
            if ((object)claim.Group != null) Reassert(claim, out _);
            else if (claim.Child != null) ClaimNode(claim, claim.Child); // re-warm a group-less child
        }
        ClaimChildren();
        ClaimOtherStock(_root); // late arrivals: a child belonging to `_root`'s stock added after the last refresh
    }

    // Reasserts every claim for a hold and counts the ones held.
    internal int HoldStock()
    {
        // Cleared before the early return so a disposed or uncarried member reports no first held
        // group.
        _firstHeld = null;
        if (_disposed || !Carried) return 0;
        int held = 0;
        for (int i = 0; i < _stock.Length; i++) held += HoldClaim(_stock[i]);
        for (int i = 0; i < _childClaims.Count; i++) held += HoldClaim(_childClaims[i]);
        // Example: two declared plates still held plus one held child gives 3, plus whatever
        // HoldOtherStock counts.
        return held + HoldOtherStock();
    }

    public sealed override void Dispose()
    {
        if (_disposed) return;
        // Set first so a second call, including one reached through owner.Forget, returns at once.
        _disposed = true;
        var owner = _owner;
        _owner = null;
        // The owner field is cleared before Forget runs, so this member no longer refers to its
        // owner during that call.
        owner?.Forget(this);
        if (_carrier != null) Followers.Remove(this);
        try
        {
            try
            {
                // ReturnBorrowed runs while the instance still exists; the finally below still
                // releases stock and destroys the instance if it throws.
                if (_instance != null) ReturnBorrowed(_root);
            }
            finally
            {
                ReleaseStock();
                _root = null;
                var instance = _instance;
                _instance = null;
                if (instance != null) UnityEngine.Object.DestroyImmediate(instance);
            }
        }
        finally
        {
            var lease = _lease;
            _lease = null;
            // The outer finally disposes the lease even when release or destruction throws.
            lease?.Dispose();
        }
        // Runs only for a member that had an owner, letting the remaining followers react to this
        // member going away.
        if (owner != null) FollowCarriers();
    }

    internal static void FollowCarriers()
    {
        // Each follower's Refresh releases its stock when its carrier no longer holds, otherwise
        // claims and reasserts it.
        for (int i = 0; i < Followers.Count; i++) Followers[i].Refresh();
    }

    /// <summary>
    /// A false answer from Claim marks the claim Refused, and Refused is never cleared, so the node
    /// is not offered again.
    /// </summary>
    protected virtual bool ClaimsStockNode(Transform node) => true;

    /// <summary>
    /// A refused child gets no claim and is offered again on the next ClaimChildren pass.
    /// </summary>
    protected virtual bool ClaimsStockChild(Transform child, string parent, string name) => ClaimsStockNode(child);

    /// <summary>
    /// Called with _root at the end of ClaimStock and Refresh; the root is null before Adopt and
    /// after Dispose.
    /// </summary>
    protected virtual void ClaimOtherStock(Transform root) { }

    /// <summary>
    /// Added to the count HoldStock returns.
    /// </summary>
    protected virtual int HoldOtherStock() => 0;

    // Reasserts one claim for a hold and records the first held group with its alpha.
    int HoldClaim(StockClaim claim)
    {
        // Reassert fails when the group is gone or sits at zero alpha with no visible target, and
        // such a claim is not counted.
        if (!Reassert(claim, out var alpha)) return 0;
        if (_firstHeld == null) { _firstHeld = claim; _firstHeldAlpha = alpha; }
        return 1;
    }

    // The member's first held group in instance-relative form: a path claim is its path, the
    // root claim its group's name, a child claim "Parent/ChildName".  Null when nothing is held.
    protected string FirstHeldGroup(out float alpha)
    {
        var claim = _firstHeld;
        alpha = _firstHeldAlpha;
        if (claim == null) return null;
        // A child claim always keeps its Child reference; once that child is destroyed the Unity
        // null check fails and only the parent path is returned. Example: parent "NewQuota" with
        // child "Met" gives "NewQuota/Met".
        if ((object)claim.Child != null)
            return claim.Child != null ? claim.Parent + "/" + claim.Child.name : claim.Parent;
        if (claim.Path != null) return claim.Path;
        var group = claim.Group;
        // A root claim whose group was destroyed returns an empty string.
        return group ? group.name : string.Empty;
    }

    // Whether the member holds the plate it declared for `path`: its claim was not refused and
    // still holds a group.
    protected bool HoldsStock(string path)
    {
        if (_disposed) return false;
        for (var i = 0; i < _stock.Length; i++)
        {
            var claim = _stock[i];
            // Matched ordinally; the first claim with this path decides the answer.
            if (!string.Equals(claim.Path, path, StringComparison.Ordinal)) continue;
            return !claim.Refused && claim.Group != null;
        }
        return false;
    }

    // A member that claimed stock through ClaimOtherStock hands it back here, on every release.
    protected virtual void ReleaseOtherStock() { }

    // A member that published onto instances it does not own hands them back here on dispose,
    // while its instance is still alive.
    protected virtual void ReturnBorrowed(Transform root) { }

    internal void Adopt(Transform root, IHudPrefabLease lease, HudPrefabRenderer owner)
    {
        _lease = lease;
        _owner = owner;
        _root = root;
        // Registered before claiming, so a later FollowCarriers reaches this member even when its
        // carrier does not hold yet.
        if (_carrier != null) Followers.Add(this);
        if (Carried) ClaimStock();
    }

    // Claims every declared path, the children of the declared parents, and any other stock the
    // member names.
    void ClaimStock()
    {
        for (int i = 0; i < _stock.Length; i++) Claim(_stock[i]);
        ClaimChildren();
        ClaimOtherStock(_root);
    }

    void Claim(StockClaim claim)
    {
        var root = _root;
        // A null root means the member has not been adopted or was disposed.
        if (root == null || claim.Refused) return;
        var node = root;
        if (claim.Path != null)
        {
            // Transform.Find resolves the path relative to the root, for example "NewQuota/Label".
            node = root.Find(claim.Path);
            if (node == null) return;              // rolled back, or not this layout's node
            // A path that resolves to the root itself is refused, as is any node the filter
            // rejects.
            if (node == root || !ClaimsStockNode(node)) { claim.Refused = true; return; }
        }
        ClaimNode(claim, node);
    }

    static void ClaimNode(StockClaim claim, Transform node)
    {
        var group = node.GetComponent<CanvasGroup>();
        // Added marks a group created here, so the last Release on it destroys that group.
        claim.Added = group == null;
        if (claim.Added) group = node.gameObject.AddComponent<CanvasGroup>();
        claim.Group = group;
        // An added group belongs to no stock HUD element.
        claim.Element = claim.Added ? null : ElementFor(group);
        // Listed before suppressing, so Release and PurgeDeadClaims can see the claim.
        Claims.Add(claim);
        HudSuppressionRegistry.Suppress(group, "prefab-theme", claim.Element);
    }

    // Direct children of each declared parent below the instance root, skipping nodes already
    // held and the mod's own prefixed nodes.
    void ClaimChildren()
    {
        var root = _root;
        if (_childParents.Length == 0 || root == null) return;
        for (int p = 0; p < _childParents.Length; p++)
        {
            string parent = _childParents[p];
            // Looked up on every call, so a rebuilt parent is found again.
            var panel = root.Find(parent);
            if (panel == null) continue;
            for (int i = 0; i < panel.childCount; i++)
            {
                var child = panel.GetChild(i);
                if (HoldsNode(child)) continue;
                string childName = child.name;
                if (childName.StartsWith(OwnPrefix, StringComparison.Ordinal)) continue;
                if (!ClaimsStockChild(child, parent, childName)) continue;
                var claim = new StockClaim(parent, child);
                _childClaims.Add(claim);
                ClaimNode(claim, child);
            }
        }
    }

    // Whether `node` is already claimed by THIS member — inside Refresh's loop over
    // `_childClaims`, a rebuilt child must not be claimed a second time (it would allocate
    // a second `StockClaim` on every refresh forever).
    bool HoldsNode(Transform node)
    {
        // Unity's equality is used here, so a destroyed child matches nothing.
        for (int i = 0; i < _childClaims.Count; i++) if (_childClaims[i].Child == node) return true;
        // A declared stock node is not claimed again as a child.
        for (int i = 0; i < _stock.Length; i++)
        {
            var group = _stock[i].Group;
            if (group != null && group.transform == node) return true;
        }
        return false;
    }

    // Releases claims whose group was destroyed underneath, and forgets children that are gone.
    bool DropDeadClaims()
    {
        bool dropped = false;
        for (int i = 0; i < _stock.Length; i++)
        {
            var group = _stock[i].Group;
            // A non-null reference that compares equal to null under Unity's operator is a group
            // destroyed while this claim still pointed at it.
            if ((object)group != null && group == null) dropped |= Release(_stock[i]);
        }
        for (int i = _childClaims.Count - 1; i >= 0; i--)
        {
            var claim = _childClaims[i];
            var group = claim.Group;
            if ((object)group != null && group == null) dropped |= Release(claim);
            // Walking backwards keeps the remaining indices valid across RemoveAt.
            if (claim.Child == null) _childClaims.RemoveAt(i);
        }
        return dropped;
    }

    // Re-suppresses a held group.  A group at zero alpha counts only while its stock element
    // still targets a visible alpha.
    static bool Reassert(StockClaim claim, out float alpha)
    {
        alpha = 0f;
        var group = claim.Group;
        if (group == null) return false;
        alpha = group.alpha;
        var element = claim.Element;
        if (alpha == 0f)
        {
            // Example: a group at alpha 0 whose element targets 1 still counts and is
            // re-suppressed; one with no element, or an element that also targets 0, is neither
            // counted nor re-suppressed.
            if (element == null || element.targetAlpha == 0f) return false;
        }
        HudSuppressionRegistry.Suppress(group, "prefab-theme", element);
        return true;
    }

    // Fires a trigger only when the animator is active and declares it.
    protected bool Trigger(string name)
    {
        if (!CanDrive(_animator, ref _parameters, name)) return false;
        // CanDrive has already confirmed the animator is active and declares this name.
        _animator.SetTrigger(name);
        return true;
    }

    // A queued trigger left behind by a cue the animator is not checked for silently changes
    // the next cue's target state.
    protected void ResetTrigger(string name)
    {
        if (CanDrive(_animator, ref _parameters, name)) _animator.ResetTrigger(name);
    }

    // Whether the contract declares this parameter — the single enabled-plus-name gate
    // every verb shares, so a method that writes nothing never claims it wrote.
    protected bool Declares(string name) => CanDrive(_animator, ref _parameters, name);

    // Settles the member for a round-end hide and reports how: an active animator plays or snaps
    // to Hidden, and its root group is zeroed once the machine rests there while still drawn; a
    // member without an active animator zeroes its root group directly.
    protected HudRoundEndHold KeepRootHidden(CanvasGroup rootGroup)
    {
        var instance = _instance;
        if (_animator != null)
        {
            // The disabled-animator case zeroes the root group directly, as the no-animator case
            // below does.
            if (!_animator.isActiveAndEnabled)
            {
                // A disabled animator: hold the root group directly.
                if (instance == null || !instance.activeInHierarchy || rootGroup == null ||
                    rootGroup.alpha <= UndrawnRootAlpha) return HudRoundEndHold.None;
                WriteAlpha(rootGroup, 0f);
                // Zeroed only when the write landed; WriteAlpha skips a suppressed group, which
                // then stays above the threshold and reports None.
                return rootGroup.alpha <= UndrawnRootAlpha ? HudRoundEndHold.Zeroed : HudRoundEndHold.None;
            }
            if (!Declares("Hide")) return HudRoundEndHold.None;
            // Any transition on layer 0 is treated as a hide already under way.
            if (_animator.IsInTransition(0)) return HudRoundEndHold.Hiding;
            int state = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (state == HideHash) return HudRoundEndHold.Hiding;
            if (state == HiddenHash)
            {
                // The machine rests on Hidden while the root group may still be drawn: zero it
                // rather than queue another Hide.
                if (rootGroup == null || rootGroup.alpha <= UndrawnRootAlpha) return HudRoundEndHold.Hiding;
                WriteAlpha(rootGroup, 0f);
                return rootGroup.alpha <= UndrawnRootAlpha ? HudRoundEndHold.Zeroed : HudRoundEndHold.Hiding;
            }
            // Any other current state triggers nothing and reports None.
            if (state != ShowHash && state != ShownHash && state != AdvanceHash) return HudRoundEndHold.None;
            // A drawn Show, Shown or Advance: clear the pending show triggers, then snap to Hidden
            // when the root group is already clear, else trigger the Hide.
            ResetTrigger("Show");
            ResetTrigger("Advance");
            // Normalized time 1 puts the machine at the end of Hidden at once, without playing
            // Hide over an already clear root.
            if (rootGroup != null && rootGroup.alpha <= UndrawnRootAlpha && _animator.HasState(0, HiddenHash))
            {
                // Clears a queued Hide so it cannot fire again from Hidden.
                ResetTrigger("Hide");
                _animator.Play(HiddenHash, 0, 1f);
                return HudRoundEndHold.Snapped;
            }
            // Reasserted only when the Hide trigger was actually set.
            return Trigger("Hide") ? HudRoundEndHold.Reasserted : HudRoundEndHold.None;
        }
        // No animator at all: the root group is zeroed directly, with the same threshold checks.
        if (instance == null || !instance.activeInHierarchy || rootGroup == null ||
            rootGroup.alpha <= UndrawnRootAlpha) return HudRoundEndHold.None;
        WriteAlpha(rootGroup, 0f);
        return rootGroup.alpha <= UndrawnRootAlpha ? HudRoundEndHold.Zeroed : HudRoundEndHold.None;
    }

    // Whether the member's own root group has landed on its clearing frame: an animated
    // instance is settled when its machine rests on Hidden, a disabled-animator instance when
    // its root group shows the hold.
    protected bool RootSettledHidden(CanvasGroup rootGroup)
    {
        // A root group above the threshold is never settled, whatever the machine reports.
        if (rootGroup == null || rootGroup.alpha > UndrawnRootAlpha) return false;
        var animator = _animator;
        if (animator == null || !animator.isActiveAndEnabled) return true;
        return !animator.IsInTransition(0) && animator.GetCurrentAnimatorStateInfo(0).shortNameHash == HiddenHash;
    }

    // Fires a trigger on another animator the member drives, against that animator's own
    // parameter cache.
    protected void TriggerPooled(Animator animator, ref string[] parameters, string name)
    {
        // The parameters array belongs to the caller, one cache per driven animator, and is filled
        // on first use.
        if ((object)animator == null || !Alive) return;
        if (!CanDrive(animator, ref parameters, name)) return;
        animator.SetTrigger(name);
    }

    // A bool under the same gate as Trigger: a disabled animator or an undeclared parameter
    // declines and reports false.
    protected bool SetBool(string name, bool value)
    {
        if (!CanDrive(_animator, ref _parameters, name)) return false;
        _animator.SetBool(name, value);
        return true;
    }

    // Writes a group's alpha clamped to 0..1, unless it is unchanged or the group is suppressed.
    protected void WriteAlpha(CanvasGroup group, float alpha)
    {
        alpha = Unit(alpha);
        // A value already on the group is not written again.
        if ((object)group == null || !Alive || group.alpha == alpha) return;
        if (HudSuppressionRegistry.IsSuppressed(group)) return;
        group.alpha = alpha;
    }

    /// <summary>
    /// The caller's cache, not the Image, decides whether a write is redundant; a NaN cache from
    /// UnsetCaches makes the first write land.
    /// </summary>
    protected void WriteFill(Image image, ref float cache, float fill)
    {
        fill = Unit(fill);
        if ((object)image == null || fill == cache || !Alive) return;
        cache = fill;
        image.fillAmount = fill;
    }

    protected bool WriteText(TMP_Text text, ref string cache, string value)
    {
        // A null value is written as an empty string; with a null cache, that first empty write
        // still lands because null and "" differ.
        value = value ?? string.Empty;
        if ((object)text == null || string.Equals(value, cache, StringComparison.Ordinal) || !Alive) return false;
        cache = value;
        text.text = value;
        return true;
    }

    /// <summary>
    /// known tells whether the cache holds a written sprite, so a first null sprite still writes
    /// and disables the image; afterwards the same sprite reference is skipped.
    /// </summary>
    protected bool WriteSprite(Image image, ref Sprite cache, ref bool known, Sprite sprite)
    {
        // Sprites are compared by reference, not by Unity equality.
        if ((object)image == null || (known && (object)sprite == cache) || !Alive) return false;
        known = true;
        cache = sprite;
        image.sprite = sprite;
        image.enabled = sprite != null;
        return true;
    }

    protected bool WriteActive(GameObject node, ref int cache, bool active)
    {
        int value = active ? 1 : 0;
        // A cache of -1 matches neither 0 nor 1, so the first write lands.
        if ((object)node == null || value == cache || !Alive) return false;
        cache = value;
        node.SetActive(active);
        return true;
    }

    protected void WriteEnabled(Behaviour behaviour, ref int cache, bool enabled)
    {
        int value = enabled ? 1 : 0;
        if ((object)behaviour == null || value == cache || !Alive) return;
        cache = value;
        behaviour.enabled = enabled;
    }

    protected void WriteColor(Graphic graphic, ref Color cache, Color color)
    {
        // Compared component by component; a NaN cache from UnsetColor never matches.
        if ((object)graphic == null || !Alive ||
            (color.r == cache.r && color.g == cache.g && color.b == cache.b && color.a == cache.a)) return;
        cache = color;
        graphic.color = color;
    }

    // Leaning to the driven Graphic's own Color as cache is circular: that Color IS the
    // write being guarded, so a live skin repaint that moves it looks indistinguishable
    // from an echo of this writer and the cue is skipped.  NaN components never compare
    // equal, so the first write always lands.
    protected static Color UnsetColor => new Color(float.NaN, float.NaN, float.NaN, float.NaN);

    protected static float Unit(float value)
    {
        // The negated comparison sends NaN and negatives to 0; example: 1.4 becomes 1, -0.2
        // becomes 0, 0.35 stays.
        if (!(value > 0f)) return 0f;
        return value < 1f ? value : 1f;
    }

    // NaN never compares equal, so the first write of every cache always lands.
    protected static float[] UnsetCaches(int length)
    {
        var caches = new float[length];
        for (int i = 0; i < caches.Length; i++) caches[i] = float.NaN;
        return caches;
    }

    // -1 compares unequal to every 0/1 write, so the first write always lands.
    protected static int[] UnsetStates(int length)
    {
        var states = new int[length];
        for (int i = 0; i < states.Length; i++) states[i] = -1;
        return states;
    }

    static bool CanDrive(Animator animator, ref string[] parameters, string name)
    {
        // An inactive or disabled animator declines before its parameters are read.
        if (!animator.isActiveAndEnabled) return false;
        // The names are read once into the caller's cache and reused on every later call.
        if (parameters == null) parameters = ParameterNames(animator);
        for (int i = 0; i < parameters.Length; i++)
        {
            if (string.Equals(parameters[i], name, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    void ReleaseStock()
    {
        bool dropped = false;
        // Release returns true only for a group destroyed underneath, which is what triggers the
        // purge below.
        for (int i = 0; i < _stock.Length; i++) dropped |= Release(_stock[i]);
        for (int i = 0; i < _childClaims.Count; i++) dropped |= Release(_childClaims[i]);
        // Children are forgotten entirely, so a later ClaimChildren builds fresh claims for them.
        _childClaims.Clear();
        if (dropped) PurgeDeadClaims();
        // Called on every release path: an uncarried Refresh and Dispose.
        ReleaseOtherStock();
    }

    static bool Release(StockClaim claim)
    {
        var group = claim.Group;
        // A null reference means the claim holds nothing, so there is nothing to release.
        if ((object)group == null) return false;
        claim.Group = null;
        Claims.Remove(claim);
        if (group == null) return true;   // destroyed underneath; nothing left to un-suppress
        for (int i = 0; i < Claims.Count; i++)
        {
            // Another live claim on the same group keeps it suppressed and takes over the added
            // flag, so the last claim out removes an added group.
            if ((object)Claims[i].Group != group) continue;
            Claims[i].Added |= claim.Added;
            return false;
        }
        HudSuppressionRegistry.Release(group, "prefab-theme");
        // An added group is destroyed only when no other key still suppresses it.
        if (claim.Added && !HudSuppressionRegistry.IsSuppressed(group)) UnityEngine.Object.DestroyImmediate(group);
        return false;
    }

    // Rebuilds the suppression from scratch: release everything under this key, then suppress
    // every claim that still holds a live group.
    static void PurgeDeadClaims()
    {
        HudSuppressionRegistry.ReleaseAll("prefab-theme");
        for (int i = 0; i < Claims.Count; i++)
        {
            var claim = Claims[i];
            // Unity's null check skips groups destroyed while still referenced.
            if (claim.Group != null)
                HudSuppressionRegistry.Suppress(claim.Group, "prefab-theme", claim.Element);
        }
    }

    // Normalises the constructor's stock list into one-to-one claims: null claims the root
    // group itself (the single-plate members), an empty list claims nothing, and null or empty
    // entries inside a list are treated as absent rather than resolved against the root.
    static StockClaim[] StockClaims(IReadOnlyList<string> paths)
    {
        if (paths == null) return new[] { new StockClaim(null) };
        int count = 0;
        // Two passes size the array exactly; example: ["DaysLeft", "", null, "NewQuota"] gives two
        // claims.
        for (int i = 0; i < paths.Count; i++) if (!string.IsNullOrEmpty(paths[i])) count++;
        var claims = new StockClaim[count];
        count = 0;
        for (int i = 0; i < paths.Count; i++)
            if (!string.IsNullOrEmpty(paths[i])) claims[count++] = new StockClaim(paths[i]);
        return claims;
    }

    // Same empty-entry rule as StockClaims: null claims nothing and keeps traversal silent.
    static string[] ChildParents(IReadOnlyList<string> paths)
    {
        if (paths == null) return Array.Empty<string>();
        var list = new List<string>(paths.Count);
        for (int i = 0; i < paths.Count; i++) if (!string.IsNullOrEmpty(paths[i])) list.Add(paths[i]);
        return list.ToArray();
    }

    static HUDElement ElementFor(CanvasGroup group)
    {
        var hud = HUDManager.Instance;
        if (hud == null) return null;
        // The first element, in this order, whose canvasGroup is this group; null when there is no
        // HUDManager.Instance or no element matches.
        return Owns(hud.Inventory, group) ?? Owns(hud.Chat, group) ?? Owns(hud.PlayerInfo, group)
            ?? Owns(hud.Tooltips, group) ?? Owns(hud.InstabilityCounter, group) ?? Owns(hud.Clock, group)
            ?? Owns(hud.Compass, group);
    }

    static HUDElement Owns(HUDElement element, CanvasGroup group) => element != null && element.canvasGroup == group ? element : null;

    static string[] ParameterNames(Animator animator)
    {
        // An animator with no parameters yields an empty list, so CanDrive declines every name.
        if (animator == null) return Array.Empty<string>();
        var parameters = animator.parameters;
        if (parameters == null || parameters.Length == 0) return Array.Empty<string>();
        var names = new string[parameters.Length];
        for (int i = 0; i < parameters.Length; i++) names[i] = parameters[i].name;
        return names;
    }

    /// <summary>
    /// Either a path claim, with Path set or null for the root, or a child claim, with Parent and
    /// Child set; the kind is fixed at construction.
    /// </summary>
    sealed class StockClaim
    {
        internal readonly string Path;
        internal readonly string Parent;
        internal readonly Transform Child;
        internal CanvasGroup Group;
        internal HUDElement Element;
        internal bool Added;
        internal bool Refused;

        internal StockClaim(string path)
        {
            Path = path;
        }

        internal StockClaim(string parent, Transform child)
        {
            Parent = parent;
            Child = child;
        }
    }
}

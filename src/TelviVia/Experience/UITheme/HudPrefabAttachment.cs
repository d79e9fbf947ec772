/*
 * Puts a themed prefab instance in place of stock HUD nodes. On adoption it hides the stock nodes
 * it claims by suppressing their CanvasGroups, adding a CanvasGroup where a node has none; on
 * dispose it releases them and destroys any group it added that nothing else still suppresses.
 * Claims from all attachments live in one static list, so two attachments on the same group hand
 * ownership over instead of unsuppressing it early. An attachment built from a carrier function
 * has no instance and holds its root claim only while the carrier returns true; the static
 * follower list lets FollowCarriers re-check all such attachments. Derived adapters react to
 * motion cues through Drive and push values through the Write helpers, which skip a value that
 * matches the caller-held cache and do nothing once the instance is gone.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// A prefab instance attached to one HUD surface, and the base of every prefab adapter: it suppresses the stock nodes it
/// replaces through their CanvasGroups, drives the instance's animator, and writes values through caching writers.
/// </summary>
internal abstract class HudPrefabAttachment : HudSurfaceAttachment
{
    /// <summary>
    /// Lease kind under which every claim's suppression is recorded, so the whole kind can be
    /// released or rebuilt at once.
    /// </summary>
    private const string ClaimLeaseKind = "prefab-theme";

    /// <summary>
    /// Every claim currently holding a group, across all attachments; Release scans it to find
    /// another holder of the same group.
    /// </summary>
    private static readonly List<StockClaim> Claims = new();
    /// <summary>
    /// Carried attachments that have been adopted and not yet disposed.
    /// </summary>
    private static readonly List<HudPrefabAttachment> Followers = new();

    private readonly Animator _animator;
    private readonly Func<bool>? _carrier;
    private readonly StockClaim[] _stock;
    /// <summary>
    /// Animator parameter names, filled on the first call that finds the animator active and
    /// enabled, then reused.
    /// </summary>
    private string?[] _parameters = null!;
    private GameObject? _instance;
    private IHudPrefabLease? _lease;
    private HudPrefabRenderer? _owner;
    private Transform? _root;
    private bool _disposed;

    protected HudPrefabAttachment(HudPrefabBinding binding) : this(binding, null) { }

    /// <summary>
    /// A required component missing from the root is recorded in the binding's failures rather than
    /// thrown, so the renderer can decline the whole prefab.
    /// </summary>
    protected HudPrefabAttachment(HudPrefabBinding binding, IReadOnlyList<string>? stockPaths)
    {
        _instance = binding.Instance;
        _stock = StockClaims(stockPaths);
        binding.Require<RectTransform>(string.Empty);
        _animator = binding.Require<Animator>(string.Empty);
    }

    /// <summary>
    /// There is no instance and no animator, so Alive stays false and Play and every writer do
    /// nothing; the single null-path claim covers the surface root itself.
    /// </summary>
    protected HudPrefabAttachment(Func<bool> carrier)
    {
        _carrier = carrier;
        _stock = StockClaims(null);
    }

    internal bool Alive => _instance != null;
    /// <summary>
    /// An attachment with no carrier always counts as carried.
    /// </summary>
    internal bool Carried => _carrier == null || _carrier();

    /// <summary>The pooled instance this attachment drives. Null once disposed; <see cref="Alive"/> says whether calls do anything.</summary>
    protected GameObject? Instance => _instance;

    protected abstract void Drive(HudMotionCue cue);

    /// <summary>
    /// Returns 0 in every case; the cue reaches Drive only while the instance exists.
    /// </summary>
    public sealed override float Play(HudMotionCue cue)
    {
        if (Alive)
            Drive(cue);
        return 0f;
    }

    /// <summary>
    /// When the carrier says no, everything is released. Otherwise each claim not yet holding a
    /// group is tried again, so a path that was not found earlier is retried here, and a held group
    /// that is still alive but visible again, by its own alpha or its element's target alpha, is
    /// suppressed again.
    /// </summary>
    public sealed override void Refresh()
    {
        if (_disposed)
            return;
        if (!Carried)
        {
            ReleaseStock();
            return;
        }
        for (var i = 0; i < _stock.Length; i++)
        {
            var claim = _stock[i];
            var group = claim.Group;
            // `is null` is true only for a claim that never got a group; a destroyed group fails
            // Unity's `!= null` instead and is left alone here.
            if (group is null)
            {
                Claim(claim);
            }
            else if (group != null && (group.alpha != 0f || (claim.Element is not null && claim.Element.targetAlpha != 0f)))
            {
                HudSuppressionRegistry.Suppress(group, ClaimLeaseKind, claim.Element);
            }
        }
        // This runs on every carried refresh, so overrides must tolerate being called repeatedly.
        ClaimOtherStock(_root!);
    }

    public sealed override void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
            return;
        _disposed = true;
        var owner = _owner;
        _owner = null;
        // Removing this attachment from its owner first keeps HasLiveAttachment from counting it
        // while it tears down.
        owner?.Forget(this);
        if (_carrier != null)
            Followers.Remove(this);
        // The nested finally blocks still release the stock, destroy the instance and return the
        // lease when ReturnBorrowed or a destroy call throws.
        try
        {
            try
            {
                if (_instance != null)
                    ReturnBorrowed(_root!);
            }
            finally
            {
                ReleaseStock();
                _root = null;
                var instance = _instance;
                _instance = null;
                if (instance != null)
                    UnityEngine.Object.DestroyImmediate(instance);
            }
        }
        finally
        {
            var lease = _lease;
            _lease = null;
            lease?.Dispose();
        }
        // Only an adopted attachment reaches this. Its claims are now released, so the remaining
        // carried attachments refresh and apply their own suppression again.
        if (owner != null)
            FollowCarriers();
    }

    /// <summary>Refreshes every carried attachment, so each claims or releases its stock nodes as its carrier now says.</summary>
    internal static void FollowCarriers()
    {
        for (var i = 0; i < Followers.Count; i++)
            Followers[i].Refresh();
    }

    /// <summary>Whether a stock node may be claimed; a refused node is not tried again.</summary>
    protected virtual bool ClaimsStockNode(Transform node) => true;

    /// <summary>Claims stock nodes beyond the attachment's paths; runs after the path claims.</summary>
    protected virtual void ClaimOtherStock(Transform root) { }

    /// <summary>Releases what <see cref="ClaimOtherStock"/> claimed; runs after the path claims are released.</summary>
    protected virtual void ReleaseOtherStock() { }

    /// <summary>Returns what the adapter borrowed from the stock tree; runs on dispose while the instance still lives.</summary>
    protected virtual void ReturnBorrowed(Transform root) { }

    /// <summary>
    /// From here on the lease is owned here and disposed in Dispose. A carried attachment whose
    /// carrier is still false claims nothing now; a later Refresh through FollowCarriers claims
    /// once the carrier turns true.
    /// </summary>
    internal void Adopt(Transform root, IHudPrefabLease lease, HudPrefabRenderer owner)
    {
        _lease = lease;
        _owner = owner;
        _root = root;
        if (_carrier != null)
            Followers.Add(this);
        if (Carried)
            ClaimStock();
    }

    private void ClaimStock()
    {
        for (var i = 0; i < _stock.Length; i++)
            Claim(_stock[i]);
        ClaimOtherStock(_root!);
    }

    /// <summary>
    /// A path that is not found returns without refusing, so the claim is retried on the next
    /// carried Refresh. A path that resolves to the root, or a node the adapter declines, is
    /// refused for good.
    /// </summary>
    private void Claim(StockClaim claim)
    {
        var root = _root;
        if (root == null || claim.Refused)
            return;
        Transform node = root;
        if (claim.Path != null)
        {
            node = root.Find(claim.Path);
            if (node == null)
                return;
            if (node == root || !ClaimsStockNode(node))
            {
                claim.Refused = true;
                return;
            }
        }
        var group = node.GetComponent<CanvasGroup>();
        // Added records that this claim created the group, which later decides whether Release
        // destroys it.
        claim.Added = group == null;
        if (claim.Added)
            group = node.gameObject.AddComponent<CanvasGroup>();
        claim.Group = group;
        // A group that was just added cannot be any HUD element's canvasGroup, so the lookup is
        // skipped.
        claim.Element = claim.Added ? null : ElementFor(group);
        Claims.Add(claim);
        HudSuppressionRegistry.Suppress(group, ClaimLeaseKind, claim.Element);
    }

    /// <summary>
    /// Returns false and sets nothing when the animator is inactive or has no parameter with
    /// exactly that name, so a prefab without the trigger is tolerated.
    /// </summary>
    protected bool Trigger(string name)
    {
        if (!CanDrive(_animator, ref _parameters, name))
            return false;
        _animator.SetTrigger(name);
        return true;
    }

    protected void ResetTrigger(string name)
    {
        if (CanDrive(_animator, ref _parameters, name))
            _animator.ResetTrigger(name);
    }

    /// <summary>
    /// False while the animator is inactive, even when the parameter exists.
    /// </summary>
    protected bool Declares(string name) => CanDrive(_animator, ref _parameters, name);

    /// <summary>Sets a trigger on another animator, checked against that animator's own parameter list.</summary>
    protected void TriggerPooled(Animator animator, ref string?[] parameters, string name)
    {
        if (animator is not null && Alive && CanDrive(animator, ref parameters, name))
            animator.SetTrigger(name);
    }

    protected bool SetBool(string name, bool value)
    {
        if (!CanDrive(_animator, ref _parameters, name))
            return false;
        _animator.SetBool(name, value);
        return true;
    }

    /// <summary>
    /// Compares with the group's live alpha rather than a cache, and leaves a suppressed group
    /// untouched so the write does not undo the suppression.
    /// </summary>
    protected void WriteAlpha(CanvasGroup group, float alpha)
    {
        alpha = Unit(alpha);
        if (group is null || !Alive || group.alpha == alpha || HudSuppressionRegistry.IsSuppressed(group))
            return;
        group.alpha = alpha;
    }

    /// <summary>
    /// The value is clamped before the comparison, so writing 1.2 after 1.0 writes nothing. A NaN
    /// cache from UnsetCaches forces the first write, because NaN equals nothing.
    /// </summary>
    protected void WriteFill(Image image, ref float cache, float fill)
    {
        fill = Unit(fill);
        if (image is null || fill == cache || !Alive)
            return;
        cache = fill;
        image.fillAmount = fill;
    }

    /// <summary>
    /// Null is written as empty. A null cache still lets a first empty value through, because ""
    /// and null differ under ordinal comparison.
    /// </summary>
    protected bool WriteText(TMP_Text text, ref string? cache, string? value)
    {
        value = value ?? string.Empty;
        if (text is null || string.Equals(value, cache, StringComparison.Ordinal) || !Alive)
            return false;
        cache = value;
        text.text = value;
        return true;
    }

    /// <summary>
    /// The known flag is needed because null is a legal sprite: with only a null cache, a first
    /// null sprite would be skipped. The image stays disabled while no sprite is set.
    /// </summary>
    protected bool WriteSprite(Image image, ref Sprite? cache, ref bool known, Sprite? sprite)
    {
        if (image is null || (known && ReferenceEquals(sprite, cache)) || !Alive)
            return false;
        known = true;
        cache = sprite;
        image.sprite = sprite;
        image.enabled = sprite != null;
        return true;
    }

    /// <summary>Cache -1/0/1 unknown/off/on.</summary>
    protected bool WriteActive(GameObject? node, ref int cache, bool active)
    {
        // Seed the cache with -1 (UnsetStates) so the first call always writes. Returns false when
        // the state already matches or there is no node or instance.
        var state = active ? 1 : 0;
        if (node is null || state == cache || !Alive)
            return false;
        cache = state;
        node.SetActive(active);
        return true;
    }

    protected void WriteEnabled(Behaviour? behaviour, ref int cache, bool enabled)
    {
        var state = enabled ? 1 : 0;
        if (behaviour is null || state == cache || !Alive)
            return;
        cache = state;
        behaviour.enabled = enabled;
    }

    /// <summary>
    /// Compares channel by channel, so any NaN channel in the cache fails the comparison and the
    /// color is written.
    /// </summary>
    protected void WriteColor(Graphic? graphic, ref Color cache, Color color)
    {
        if (graphic is null || !Alive || (color.r == cache.r && color.g == cache.g && color.b == cache.b && color.a == cache.a))
            return;
        cache = color;
        graphic.color = color;
    }

    /// <summary>NaN matches no float, so it seeds a WriteColor cache whose first value always writes.</summary>
    protected static Color UnsetColor => new(float.NaN, float.NaN, float.NaN, float.NaN);

    /// <summary>
    /// Clamps to 0..1, and NaN goes to 0 because `NaN &gt; 0` is false: Unit(1.5) is 1, Unit(-0.2)
    /// is 0, Unit(0.4) is 0.4.
    /// </summary>
    protected static float Unit(float value) => value > 0f ? (value < 1f ? value : 1f) : 0f;

    protected static float[] UnsetCaches(int length)
    {
        var caches = new float[length];
        for (var i = 0; i < length; i++)
            caches[i] = float.NaN;
        return caches;
    }

    protected static int[] UnsetStates(int length)
    {
        var states = new int[length];
        for (var i = 0; i < length; i++)
            states[i] = -1;
        return states;
    }

    /// <summary>
    /// Names are read once per cache and compared ordinally, which is case-sensitive.
    /// </summary>
    private static bool CanDrive(Animator? animator, ref string?[] parameters, string name)
    {
        if (!animator!.isActiveAndEnabled)
            return false;
        parameters ??= ParameterNames(animator);
        for (var i = 0; i < parameters.Length; i++)
        {
            if (string.Equals(parameters[i], name, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Path claims are released first, then the registry is rebuilt if any group had been
    /// destroyed, then the adapter's own releases run.
    /// </summary>
    private void ReleaseStock()
    {
        var removed = false;
        for (var i = 0; i < _stock.Length; i++)
            removed |= Release(_stock[i]);
        if (removed)
            PurgeDeadClaims();
        ReleaseOtherStock();
    }

    /// <summary>Drops one claim and reports whether its group had been destroyed. A group another claim still holds stays
    /// suppressed and passes on ownership; otherwise it is released, and destroyed when this claim added it and nothing else
    /// keeps it suppressed.</summary>
    private static bool Release(StockClaim claim)
    {
        var group = claim.Group;
        if (group is null)
            return false;
        claim.Group = null;
        Claims.Remove(claim);
        // A destroyed group is reported so the caller rebuilds the lease kind from the live claims
        // instead of releasing this one.
        if (group == null)
            return true;
        for (var i = 0; i < Claims.Count; i++)
        {
            if (ReferenceEquals(Claims[i].Group, group))
            {
                // Example: A added the group on a node, and B later claimed the same node and
                // found it there (Added false). When A releases, B inherits Added, so B's own
                // release destroys the group.
                Claims[i].Added |= claim.Added;
                return false;
            }
        }
        HudSuppressionRegistry.Release(group, ClaimLeaseKind);
        // A group that another lease kind still suppresses stays in place, even when this claim
        // added it.
        if (claim.Added && !HudSuppressionRegistry.IsSuppressed(group))
            UnityEngine.Object.DestroyImmediate(group);
        return false;
    }

    /// <summary>Releases the whole lease kind and suppresses every live claim again.</summary>
    private static void PurgeDeadClaims()
    {
        HudSuppressionRegistry.ReleaseAll(ClaimLeaseKind);
        for (var i = 0; i < Claims.Count; i++)
        {
            var claim = Claims[i];
            if (claim.Group != null)
                HudSuppressionRegistry.Suppress(claim.Group, ClaimLeaseKind, claim.Element);
        }
    }

    /// <summary>
    /// Null and empty paths are skipped, and the array is sized in two passes: ["A", "", "B"] gives
    /// two claims. A null list gives one root claim.
    /// </summary>
    private static StockClaim[] StockClaims(IReadOnlyList<string>? paths)
    {
        if (paths == null)
            return new[] { new StockClaim(null) };
        var count = 0;
        for (var i = 0; i < paths.Count; i++)
            if (!string.IsNullOrEmpty(paths[i]))
                count++;
        var claims = new StockClaim[count];
        var index = 0;
        for (var i = 0; i < paths.Count; i++)
            if (!string.IsNullOrEmpty(paths[i]))
                claims[index++] = new StockClaim(paths[i]);
        return claims;
    }

    /// <summary>The HUDElement whose canvasGroup is this group, if an element owns it, so the suppression binds to it.</summary>
    private static HUDElement? ElementFor(CanvasGroup group)
    {
        // Without a HUD manager no element is bound, and the suppression is recorded against the
        // group alone.
        var hud = HUDManager.Instance;
        if (hud == null)
            return null;
        // Elements are checked in this fixed order, and the first whose canvasGroup is this exact
        // object wins.
        return Owns(hud.Inventory, group) ?? Owns(hud.Chat, group) ?? Owns(hud.PlayerInfo, group)
            ?? Owns(hud.Tooltips, group) ?? Owns(hud.InstabilityCounter, group) ?? Owns(hud.Clock, group) ?? Owns(hud.Compass, group);
    }

    private static HUDElement? Owns(HUDElement? element, CanvasGroup group) =>
        element is not null && ReferenceEquals(element.canvasGroup, group) ? element : null;

    /// <summary>
    /// Returns an empty array for a missing animator or parameter list, so CanDrive finds no match.
    /// </summary>
    private static string?[] ParameterNames(Animator? animator)
    {
        if (animator == null)
            return Array.Empty<string>();
        var parameters = animator.parameters;
        if (parameters == null || parameters.Length <= 0)
            return Array.Empty<string>();
        var names = new string?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
            names[i] = parameters[i].name;
        return names;
    }

    /// <summary>One stock node's suppression, by path under the surface root; a null path is the root itself.</summary>
    private sealed class StockClaim
    {
        internal readonly string? Path;
        /// <summary>
        /// Null until the claim succeeds, and null again after release.
        /// </summary>
        internal CanvasGroup? Group;
        internal HUDElement? Element;
        internal bool Added;
        /// <summary>
        /// Set once a path resolves to the root or the adapter declines the node; never cleared.
        /// </summary>
        internal bool Refused;

        internal StockClaim(string? path) => Path = path;
    }
}

/*
 * Lets a renderer swap a stock HUD element for an instanced replacement prefab, after checking
 * that the prefab has every piece the renderer declares. HudPrefabRenderer.Attach rents a prefab,
 * instantiates it and builds a HudPrefabBinding. The renderer's CreateAttachment resolves its
 * members through that binding, and any failure destroys the instance and leaves the renderer
 * incomplete. A bound HudPrefabAttachment then claims stock nodes by putting a CanvasGroup on them
 * and registering them with HudSuppressionRegistry under the "prefab-theme" tag, keeps a static
 * list of claims shared by all attachments, and writes to its members through cached,
 * alive-guarded setters. Dispose gives everything back in a fixed order. The bind-point, node,
 * snapshot and scan types are plain data carriers.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    // Declares one bind point of a redrawn-HUD prefab: the path a renderer
    // looks up, which components it expects there, and how it is laid out.
    // A path of "" names the prefab root itself; segments join with "/".
    public sealed class HudPrefabBindPoint
    {
        /// <summary>
        /// Shorthand for a required bind point whose layout is not ignored. It chains to the next
        /// constructor with requiresIgnoreLayout false.
        /// </summary>
        public HudPrefabBindPoint(
            string path,
            string fillMethod,
            params string[] components)
            : this(
                  path,
                  fillMethod,
                  requiresIgnoreLayout: false,
                  components)
        {
        }

        /// <summary>
        /// Chains to the full constructor with no fill origin, parent groups not ignored and the
        /// point required.
        /// </summary>
        public HudPrefabBindPoint(
            string path,
            string fillMethod,
            bool requiresIgnoreLayout,
            params string[] components)
            : this(
                  path,
                  fillMethod,
                  fillOrigin: null,
                  requiresIgnoreLayout,
                  requiresIgnoreParentGroups: false,
                  optional: false,
                  components)
        {
        }

        /// <summary>
        /// The full constructor, which the two shorter ones end in. The components array comes from
        /// params, so a caller passing none gets an empty list.
        /// </summary>
        public HudPrefabBindPoint(
            string path,
            string fillMethod,
            int? fillOrigin,
            bool requiresIgnoreLayout,
            bool requiresIgnoreParentGroups,
            bool optional,
            params string[] components)
        {
            Path = path;
            FillMethod = fillMethod;
            FillOrigin = fillOrigin;
            RequiresIgnoreLayout = requiresIgnoreLayout;
            RequiresIgnoreParentGroups = requiresIgnoreParentGroups;
            Optional = optional;
            // Wraps the caller's array rather than copying it, so later writes to that array show
            // through Components.
            Components = Array.AsReadOnly(components);
        }

        /// <summary>
        /// Used only by At. It copies every setting except the path and shares the same read-only
        /// Components list.
        /// </summary>
        private HudPrefabBindPoint(HudPrefabBindPoint template, string path)
        {
            Path = path;
            FillMethod = template.FillMethod;
            FillOrigin = template.FillOrigin;
            RequiresIgnoreLayout = template.RequiresIgnoreLayout;
            RequiresIgnoreParentGroups = template.RequiresIgnoreParentGroups;
            Optional = template.Optional;
            Components = template.Components;
        }

        public string Path { get; }
        public IReadOnlyList<string> Components { get; }
        public string FillMethod { get; }
        public int? FillOrigin { get; }
        public bool RequiresIgnoreLayout { get; }
        public bool RequiresIgnoreParentGroups { get; }
        public bool Optional { get; }

        // The same point nested under a named child object of the prefab.
        internal HudPrefabBindPoint At(string member)
        {
            // Prefixes the member to the path. For example, Path "Bar/Fill" at "Health" gives
            // "Health/Bar/Fill", and a root point (Path "") at "Health" gives just "Health".
            return new HudPrefabBindPoint(
                this,
                path: Path.Length == 0 ? member : member + "/" + Path);
        }
    }

    /// <summary>
    /// A name paired with its parameter type, immutable once built.
    /// </summary>
    public sealed class HudPrefabParameter
    {
        public HudPrefabParameter(string name, HudPrefabParameterType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public HudPrefabParameterType Type { get; }
    }

    /// <summary>
    /// A mutable record of what was found at one path. The nullable flags stay null when the
    /// setting was not recorded, which is different from false.
    /// </summary>
    public sealed class HudPrefabNode
    {
        public HudPrefabNode(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public List<string> Components { get; } = new List<string>();
        public string FontName { get; set; }
        public string FillMethod { get; set; }
        public int? FillOrigin { get; set; }
        public bool? IgnoreLayout { get; set; }
        public bool? IgnoreParentGroups { get; set; }
        public bool HasController { get; set; }
        public List<HudPrefabParameter> Parameters { get; set; }
    }

    /// <summary>
    /// An immutable path plus the parameter list found under it.
    /// </summary>
    public sealed class HudPrefabPooledRoot
    {
        public HudPrefabPooledRoot(string path, IReadOnlyList<HudPrefabParameter> parameters)
        {
            Path = path;
            Parameters = parameters;
        }

        public string Path { get; }
        public IReadOnlyList<HudPrefabParameter> Parameters { get; }
    }

    /// <summary>
    /// A flat list of nodes gathered from one prefab, with root-level animator and parameter facts
    /// alongside.
    /// </summary>
    public sealed class HudPrefabSnapshot
    {
        public List<HudPrefabNode> Nodes { get; } = new List<HudPrefabNode>();
        public bool HasAnimator { get; set; }
        public bool HasController { get; set; }
        public List<HudPrefabParameter> Parameters { get; set; }

        /// <summary>
        /// Linear, ordinal, case-sensitive search that returns the first node whose path matches
        /// exactly, or null when none does.
        /// </summary>
        public HudPrefabNode Find(string path)
        {
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (string.Equals(Nodes[i].Path, path, StringComparison.Ordinal))
                    return Nodes[i];
            }
            return null;
        }
    }

    /// <summary>
    /// Holds one prefab source and the attachments made from it. Every Attach either yields a fully
    /// bound attachment or leaves nothing behind.
    /// </summary>
    public abstract class HudPrefabRenderer : HudSurfaceRenderer
    {
        /// <summary>
        /// Attachments currently adopted by this renderer. An attachment removes itself through
        /// Forget when it is disposed.
        /// </summary>
        private readonly List<HudPrefabAttachment> _attachments
            = new List<HudPrefabAttachment>();
        private readonly IHudPrefabSource _source;
        private readonly Func<Transform> _parent;
        /// <summary>
        /// Makes sure the "optional members absent" message is logged once per renderer, not once
        /// per Attach.
        /// </summary>
        private bool _absentLogged;

        // Once a prefab fails its contract the renderer stays incomplete and
        // never attaches again.
        public bool IsComplete { get; private set; } = true;

        /// <summary>
        /// Instances go under whatever transform the parent function returns at each Attach, so the
        /// target can change between attaches.
        /// </summary>
        protected HudPrefabRenderer(string key, IHudPrefabSource source, Func<Transform> parent)
            : this(key, source)
        {
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        }

        /// <summary>
        /// Without a parent function, instances are created directly under the root passed to
        /// Attach.
        /// </summary>
        protected HudPrefabRenderer(string key, IHudPrefabSource source)
        {
            // The key must normalize through the contract, or construction fails at once. Key
            // stores the normalized form, not the caller's string.
            if (!HudPrefabContract.TryNormalizeKey(key, out string normalized))
                throw new ArgumentException(
                    "No HUD prefab contract for '" + key + "'.",
                    nameof(key));
            Key = normalized;
            _source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public string Key { get; }

        // True while any attachment is still alive.
        public bool HasLiveAttachment
        {
            // Uses Alive, which turns false once an attachment's instance has been destroyed, even
            // if the attachment is still in the list.
            get
            {
                for (int i = 0; i < _attachments.Count; i++)
                {
                    if (_attachments[i].Alive)
                        return true;
                }
                return false;
            }
        }

        // Rents, instantiates under the declared parent, binds the contract,
        // and either keeps the instance or destroys it whole: a missing path
        // logs every failure and keeps vanilla.
        public sealed override HudSurfaceAttachment Attach(Transform root)
        {
            // An incomplete renderer returns null here for the rest of its life, so a prefab that
            // failed its contract is never instantiated again.
            if (!IsComplete || root == null)
                return null;

            // The parent function is evaluated on every call. A null result skips this attach
            // without marking the renderer incomplete.
            Transform parent = _parent != null ? _parent() : root;
            if (parent == null)
                return null;

            // A null lease is treated like a missing parent: nothing to clean up, and the renderer
            // stays complete.
            IHudPrefabLease lease = _source.Rent();
            if (lease == null)
                return null;

            GameObject instance = null;
            HudPrefabAttachment attachment = null;
            try
            {
                GameObject prefab = lease.Prefab;
                if (prefab == null)
                    return null;

                // worldPositionStays false keeps the prefab's authored local layout under the new
                // parent.
                instance = UnityEngine.Object.Instantiate(
                    prefab,
                    parent,
                    worldPositionStays: false);
                // The subclass resolves all its members through this binding. Every missing
                // required piece is recorded rather than thrown, so one attempt reports them all.
                var binding = new HudPrefabBinding(instance);
                HudPrefabAttachment created = CreateAttachment(binding);

                // Any required failure rejects the instance. attachment is still null here, so the
                // finally block destroys the instance and returns the lease.
                if (binding.Failures != null)
                {
                    RejectIncomplete(binding.Failures);
                    return null;
                }

                // Only adopted after a clean bind. Adopt hands over ownership of the lease and, if
                // carried, claims the stock nodes.
                created.Adopt(root, lease, owner: this);
                _attachments.Add(created);
                attachment = created;

                // Missing optional members still attach. They are only reported, and only on the
                // first attach of this renderer.
                if (binding.Absent != null && !_absentLogged)
                {
                    _absentLogged = true;
                    UnityEngine.Debug.Log(
                        "[TelleTec] HUD prefab " + Key
                        + ": optional " + string.Join(", ", binding.Absent)
                        + " absent; their setters do nothing.");
                }
            }
            finally
            {
                // Covers every exit that did not produce an attachment, including a null prefab, a
                // rejected contract and an exception thrown by Instantiate or CreateAttachment.
                // The lease is always disposed on those paths.
                if (attachment == null)
                {
                    if (instance != null)
                        UnityEngine.Object.DestroyImmediate(instance);
                    lease.Dispose();
                }
            }

            // Runs only after a successful attach, so every carried follower refreshes its claims
            // now that a new attachment may own stock.
            HudPrefabAttachment.FollowCarriers();
            return attachment;
        }

        /// <summary>
        /// Called from HudPrefabAttachment.Dispose. It only drops the reference and does not touch
        /// the instance.
        /// </summary>
        internal void Forget(HudPrefabAttachment attachment)
        {
            _attachments.Remove(attachment);
        }

        /// <summary>
        /// Flips IsComplete for good and logs one warning per recorded failure.
        /// </summary>
        private void RejectIncomplete(List<string> failures)
        {
            IsComplete = false;
            for (int i = 0; i < failures.Count; i++)
            {
                UnityEngine.Debug.LogWarning(
                    "[TelleTec] HUD prefab " + Key + ": " + failures[i]
                    + "; keeping vanilla.");
            }
        }

        // The renderer's members bound against the instance: a member bound
        // as optional stays null when its component is absent.
        internal abstract HudPrefabAttachment CreateAttachment(HudPrefabBinding binding);
    }

    // Resolves the renderer's declaration against one instance. Failures
    // accumulate rather than aborting, so one enable reports every missing
    // piece of the prefab.
    internal sealed class HudPrefabBinding
    {
        private readonly Transform _root;
        private string _path;
        private Transform _node;

        /// <summary>
        /// The binding starts with no failures and no absences. Both lists are created lazily on
        /// the first problem, so null means none.
        /// </summary>
        internal HudPrefabBinding(GameObject instance)
        {
            Instance = instance;
            _root = instance.transform;
        }

        internal GameObject Instance { get; }

        // Every failure, named with its path and component; null while the
        // prefab satisfied the contract.
        internal List<string> Failures { get; private set; }

        // Optional member paths that resolved to nothing; their setters are
        // no-ops. Null when every optional member resolved.
        internal List<string> Absent { get; private set; }

        /// <summary>
        /// Returns null on failure, and the failure goes into Failures. The caller keeps a null
        /// member that Attach never adopts, because the whole instance is rejected.
        /// </summary>
        internal T Require<T>(string path) where T : Component
        {
            T component = Find<T>(path);
            if (component != null)
                return component;

            if (Failures == null)
                Failures = new List<string>();
            // Each entry names the display form of the path and the missing component type, for
            // example "<path> lacks Image".
            Failures.Add(HudPrefabContract.DisplayPath(path) + " lacks " + typeof(T).Name);
            return null;
        }

        // A missing path or component is recorded as absent and the caller
        // keeps a null member.
        internal T Optional<T>(string path) where T : Component
        {
            // Records the absence in Absent instead of Failures, so a missing optional member
            // never rejects the prefab.
            T component = Find<T>(path);
            if (component != null)
                return component;

            if (Absent == null)
                Absent = new List<string>();
            Absent.Add(HudPrefabContract.DisplayPath(path) + " " + typeof(T).Name);
            return null;
        }

        // Every bound text member renders rich text.
        internal TMPro.TextMeshProUGUI RequireText(string path)
        {
            TMPro.TextMeshProUGUI text = Require<TMPro.TextMeshProUGUI>(path);
            if (text != null)
                text.richText = true;
            return text;
        }

        internal TMPro.TextMeshProUGUI OptionalText(string path)
        {
            TMPro.TextMeshProUGUI text = Optional<TMPro.TextMeshProUGUI>(path);
            if (text != null)
                text.richText = true;
            return text;
        }

        private T Find<T>(string path) where T : Component
        {
            // Lookups recur at a steady path, so the last one is cached.
            if (!string.Equals(path, _path, StringComparison.Ordinal))
            {
                _path = path;
                // An empty path means the instance root itself. Other paths go through
                // Transform.Find relative to that root, and a missing node is cached as null.
                _node = path.Length == 0 ? _root : _root.Find(path);
            }
            return _node != null ? _node.GetComponent<T>() : null;
        }
    }

    // One instanced prefab: over it the renderer poses typed members while the
    // prefab animates itself. Alpha, fill, sprite and text writers live here
    // (cache plus alive guard); a member bound absent makes its setter a no-op.
    internal abstract class HudPrefabAttachment : HudSurfaceAttachment
    {
        /// <summary>
        /// Child objects whose names start with this prefix are never claimed by ClaimChildren.
        /// </summary>
        private const string OwnPrefix = "ZENRIRIX_";
        /// <summary>
        /// Every live claim across all attachments. Release uses it to tell when another claim
        /// still holds the same group, and PurgeDeadClaims uses it to rebuild suppressions.
        /// </summary>
        private static readonly List<StockClaim> Claims = new List<StockClaim>();
        /// <summary>
        /// Carrier-based attachments that FollowCarriers refreshes. They join in Adopt and leave in
        /// Dispose.
        /// </summary>
        private static readonly List<HudPrefabAttachment> Followers = new List<HudPrefabAttachment>();

        private readonly UnityEngine.Animator _animator;
        private readonly Func<bool> _carrier;
        // Stock members hidden while the attachment is carried. A null path
        // claims the attached root itself.
        private readonly StockClaim[] _stock;
        /// <summary>
        /// Names of stock groups whose direct children are each claimed separately. Null or empty
        /// entries from the constructor are dropped.
        /// </summary>
        private readonly string[] _childParents;
        /// <summary>
        /// Claims made for individual children, found by ClaimChildren and trimmed by
        /// DropDeadClaims and ReleaseStock.
        /// </summary>
        private readonly List<StockClaim> _childClaims = new List<StockClaim>();
        /// <summary>
        /// Set by HoldStock to the first claim that reasserted, and read back by FirstHeldGroup.
        /// Cleared at the start of every HoldStock.
        /// </summary>
        private StockClaim _firstHeld;
        private float _firstHeldAlpha;
        private string[] _parameters;
        private UnityEngine.GameObject _instance;
        private IHudPrefabLease _lease;
        private HudPrefabRenderer _owner;
        private Transform _root;
        private bool _disposed;

        /// <summary>
        /// Exactly one of Path (or null for the root) and Parent/Child describes the target. Group
        /// is null while the claim is not holding anything.
        /// </summary>
        private sealed class StockClaim
        {
            internal readonly string Path;
            internal readonly string Parent;
            internal readonly Transform Child;
            internal CanvasGroup Group;
            internal HUDElement Element;
            /// <summary>
            /// True when the claim added the CanvasGroup itself. The last release of that group
            /// destroys it, so the stock node ends up as it was.
            /// </summary>
            internal bool Added;
            /// <summary>
            /// Set when the path resolved to the root or ClaimsStockNode declined it. A refused
            /// claim is never tried again.
            /// </summary>
            internal bool Refused;

            internal StockClaim(string path) { Path = path; }
            internal StockClaim(string parent, Transform child)
            {
                Parent = parent;
                Child = child;
            }
        }

        protected HudPrefabAttachment(HudPrefabBinding binding)
            : this(binding, stockPaths: null)
        {
        }

        protected HudPrefabAttachment(
            HudPrefabBinding binding,
            IReadOnlyList<string> stockPaths)
            : this(binding, stockPaths, childGroupParents: null)
        {
        }

        // Every direct child object of each named group is claimed too.
        protected HudPrefabAttachment(
            HudPrefabBinding binding,
            IReadOnlyList<string> stockPaths,
            IReadOnlyList<string> childGroupParents)
        {
            // Stock and child-parent lists are built before the root checks run, so a failed
            // Require does not stop construction. The failure only lands in the binding.
            _instance = binding.Instance;
            _stock = StockClaims(stockPaths);
            _childParents = ChildParents(childGroupParents);
            // The root must carry a RectTransform and an Animator. Either missing adds a contract
            // failure that rejects the whole instance.
            binding.Require<RectTransform>(string.Empty);
            _animator = binding.Require<UnityEngine.Animator>(string.Empty);
        }

        /// <summary>
        /// This form has no instance, so Alive stays false and Play never calls Drive. It claims
        /// the attached root, because StockClaims(null) yields one root claim, whenever the carrier
        /// returns true.
        /// </summary>
        protected HudPrefabAttachment(System.Func<bool> carrier)
        {
            _carrier = carrier;
            _stock = StockClaims(null);
            _childParents = Array.Empty<string>();
        }

        protected abstract void Drive(HudMotionCue cue);

        internal bool Alive { get { return _instance != null; } }
        /// <summary>
        /// With no carrier function the attachment counts as always carried.
        /// </summary>
        internal bool Carried { get { return _carrier == null || _carrier(); } }
        protected UnityEngine.GameObject Instance { get { return _instance; } }

        public sealed override float Play(HudMotionCue cue)
        {
            if (Alive)
                Drive(cue);
            return 0f; // the prefab animates its own bars and text
        }

        // Re-claims and reasserts the stock while carried; a carrier that
        // leaves lets go of the stock at once.
        public sealed override void Refresh()
        {
            // A disposed attachment has released everything, and Refresh must not claim again.
            if (_disposed)
                return;
            // Losing the carrier releases all stock in the same call, instead of waiting for
            // disposal.
            if (!Carried)
            {
                ReleaseStock();
                return;
            }
            // If a claimed group was destroyed, the registry entries under the tag are rebuilt
            // from the live claims before any reassertion.
            if (DropDeadClaims())
                PurgeDeadClaims();
            for (int i = 0; i < _stock.Length; i++)
            {
                StockClaim claim = _stock[i];
                // A null group means the claim was never made or was released, so it is tried
                // again. A held group only has its suppression reasserted.
                if (claim.Group is null)
                    Claim(claim);
                else
                    Reassert(claim, out _);
            }
            // A child claim released because its group died, but whose child object still exists,
            // is claimed again on the same node with a fresh group.
            for (int i = 0; i < _childClaims.Count; i++)
            {
                StockClaim claim = _childClaims[i];
                if (!(claim.Group is null))
                    Reassert(claim, out _);
                else if (claim.Child != null)
                    ClaimNode(claim, claim.Child);
            }
            // Picks up children added to the named groups since the last pass. HoldsNode skips
            // those already held.
            ClaimChildren();
            ClaimOtherStock(_root);
        }

        // Reasserts every claim and returns the held count; the first held
        // claim and its alpha are kept for FirstHeldGroup.
        internal int HoldStock()
        {
            // Cleared before the early return, so FirstHeldGroup reports nothing after a disposed
            // or uncarried pass.
            _firstHeld = null;
            if (_disposed || !Carried)
                return 0;
            int held = 0;
            for (int i = 0; i < _stock.Length; i++)
                held += HoldClaim(_stock[i]);
            for (int i = 0; i < _childClaims.Count; i++)
                held += HoldClaim(_childClaims[i]);
            // For example, two stock claims where one group has alpha 0 and no element, plus one
            // held child claim, give 1 + 1 + HoldOtherStock().
            return held + HoldOtherStock();
        }

        /// <summary>
        /// Runs once. Later calls return at once because _disposed is set before any other work.
        /// </summary>
        public sealed override void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // The owner is detached first, so the renderer stops counting this attachment even if
            // a later step throws.
            HudPrefabRenderer owner = _owner;
            _owner = null;
            owner?.Forget(this);
            if (_carrier != null)
                Followers.Remove(this);
            try
            {
                try
                {
                    // Borrowed objects go back to the stock root before the instance is destroyed,
                    // while they still exist.
                    if (_instance != null)
                        ReturnBorrowed(_root);
                }
                finally
                {
                    // Stock is released and the instance destroyed even if ReturnBorrowed throws.
                    ReleaseStock();
                    _root = null;
                    UnityEngine.GameObject instance = _instance;
                    _instance = null;
                    if (instance != null)
                        UnityEngine.Object.DestroyImmediate(instance);
                }
            }
            finally
            {
                // The lease is always disposed last, after the instance it produced is gone,
                // whatever threw above.
                IHudPrefabLease lease = _lease;
                _lease = null;
                lease?.Dispose();
            }
            // Only attachments that were adopted trigger a follower refresh. A never-adopted
            // attachment held no claims that could affect others.
            if (owner != null)
                FollowCarriers();
        }

        /// <summary>
        /// Refreshes each carrier-based attachment, so each one claims or releases stock according
        /// to its carrier's current state.
        /// </summary>
        internal static void FollowCarriers()
        {
            for (int i = 0; i < Followers.Count; i++)
                Followers[i].Refresh();
        }

        /// <summary>
        /// The default accepts every node. Subclasses can decline stock nodes, and a declined node
        /// makes its claim permanently refused.
        /// </summary>
        protected virtual bool ClaimsStockNode(Transform node)
        {
            return true;
        }

        /// <summary>
        /// The default defers to ClaimsStockNode. Subclasses also get the parent group name and
        /// child name to filter on.
        /// </summary>
        protected virtual bool ClaimsStockChild(Transform child, string parent, string name)
        {
            return ClaimsStockNode(child);
        }

        /// <summary>
        /// Hook called after the standard claims on each claim pass, with the attached root, which
        /// may be null.
        /// </summary>
        protected virtual void ClaimOtherStock(Transform root)
        {
        }

        protected virtual int HoldOtherStock()
        {
            return 0;
        }

        // What HoldStock last kept: the claim's path, or "Parent/Child" for
        // child claims; null while nothing is held.
        protected string FirstHeldGroup(out float alpha)
        {
            // Reads the alpha recorded by the last HoldStock even when nothing was held. In that
            // case the returned value is stale.
            StockClaim claim = _firstHeld;
            alpha = _firstHeldAlpha;
            if (claim == null)
                return null;
            // ReferenceEquals tests whether this is a child claim at all. The Unity == then tells
            // whether that child was destroyed, in which case only the parent name is given.
            if (!ReferenceEquals(claim.Child, null))
                return claim.Child == null ? claim.Parent : claim.Parent + "/" + claim.Child.name;
            if (claim.Path != null)
                return claim.Path;
            // A root claim has no path, so the group object's own name stands in. It is empty once
            // the group is gone.
            CanvasGroup rooted = claim.Group;
            return rooted != null ? rooted.name : string.Empty;
        }

        // Whether the claim for this declared stock path currently holds its
        // group; a path outside the declared stock is not held.
        protected bool HoldsStock(string path)
        {
            // Only declared stock paths count. Child claims are never matched here.
            if (_disposed)
                return false;
            for (int i = 0; i < _stock.Length; i++)
            {
                StockClaim claim = _stock[i];
                if (!string.Equals(claim.Path, path, StringComparison.Ordinal))
                    continue;
                // The first claim with a matching path decides the answer: refused claims and
                // claims without a group are not held.
                return !claim.Refused && claim.Group != null;
            }
            return false;
        }

        protected virtual void ReleaseOtherStock()
        {
        }

        protected virtual void ReturnBorrowed(Transform root)
        {
        }

        /// <summary>
        /// Called by HudPrefabRenderer.Attach only after a clean bind. It takes ownership of the
        /// lease and links the renderer for Forget.
        /// </summary>
        internal void Adopt(
            Transform root,
            IHudPrefabLease lease,
            HudPrefabRenderer owner)
        {
            _lease = lease;
            _owner = owner;
            _root = root;
            // Carrier-based attachments join the followers even when not yet carried, so later
            // FollowCarriers passes can claim for them.
            if (_carrier != null)
                Followers.Add(this);
            // An attachment that is not carried at adoption claims nothing until a later Refresh.
            if (Carried)
                ClaimStock();
        }

        /// <summary>
        /// The first claim pass: declared stock, then children of the named groups, then the
        /// subclass hook.
        /// </summary>
        private void ClaimStock()
        {
            for (int i = 0; i < _stock.Length; i++)
                Claim(_stock[i]);
            ClaimChildren();
            ClaimOtherStock(_root);
        }

        /// <summary>
        /// The claim's path resolves from the attached root, not from the prefab instance.
        /// </summary>
        private void Claim(StockClaim claim)
        {
            Transform root = _root;
            if (root == null || claim.Refused)
                return;
            Transform node = root;
            if (claim.Path != null)
            {
                // A path not found now is left unrefused, so a later Refresh can claim it once the
                // node exists.
                node = root.Find(claim.Path);
                if (node == null)
                    return;
                // A path that resolves back to the root itself is refused, so only the null-path
                // claim can take the root.
                if (node == root || !ClaimsStockNode(node))
                {
                    claim.Refused = true;
                    return;
                }
            }
            ClaimNode(claim, node);
        }

        /// <summary>
        /// Every claim ends here, whether it is a stock, root or child claim.
        /// </summary>
        private static void ClaimNode(StockClaim claim, Transform node)
        {
            CanvasGroup group = node.GetComponent<CanvasGroup>();
            // Adding a CanvasGroup when none exists gives the registry something to suppress, and
            // the claim remembers to remove it again.
            claim.Added = group == null;
            if (claim.Added)
                group = node.gameObject.AddComponent<CanvasGroup>();
            claim.Group = group;
            // An added group is new and belongs to no stock HUD element, so the element lookup is
            // only done for groups that already existed.
            claim.Element = claim.Added ? null : ElementFor(group);
            // Registered globally before suppression, so Release can see shared groups.
            Claims.Add(claim);
            HudSuppressionRegistry.Suppress(group, "prefab-theme", claim.Element);
        }

        // Direct children of each named group are claimed; the mod's own
        // objects are left alone.
        private void ClaimChildren()
        {
            Transform root = _root;
            if (_childParents.Length == 0 || root == null)
                return;
            for (int i = 0; i < _childParents.Length; i++)
            {
                string parentName = _childParents[i];
                Transform parent = root.Find(parentName);
                if (parent == null)
                    continue;
                for (int j = 0; j < parent.childCount; j++)
                {
                    Transform child = parent.GetChild(j);
                    // Skips nodes already held by this attachment, whether as a child claim or as
                    // the group of a declared stock claim, so repeated passes never claim the same
                    // child twice.
                    if (HoldsNode(child))
                        continue;
                    string name = child.name;
                    // Objects named with the own prefix belong to this mod and are skipped. The
                    // ordinal check is case-sensitive.
                    if (name.StartsWith(OwnPrefix, StringComparison.Ordinal)
                        || !ClaimsStockChild(child, parentName, name))
                    {
                        continue;
                    }
                    StockClaim claim = new StockClaim(parentName, child);
                    _childClaims.Add(claim);
                    ClaimNode(claim, child);
                }
            }
        }

        private bool HoldsNode(Transform node)
        {
            for (int i = 0; i < _childClaims.Count; i++)
            {
                if (_childClaims[i].Child == node)
                    return true;
            }
            for (int i = 0; i < _stock.Length; i++)
            {
                CanvasGroup group = _stock[i].Group;
                if (group != null && group.transform == node)
                    return true;
            }
            return false;
        }

        // Releases claims whose group was destroyed and drops child claims
        // whose node is gone; true when a released group was dead.
        private bool DropDeadClaims()
        {
            // Stock claims stay in _stock once released, so Refresh can retry them. Child claims
            // are removed when their child object no longer exists.
            bool dead = false;
            for (int i = 0; i < _stock.Length; i++)
            {
                CanvasGroup group = _stock[i].Group;
                // "is null" is a true reference test and "== null" also catches destroyed Unity
                // objects. Together they pick claims whose group was assigned but then destroyed.
                if (!(group is null) && group == null)
                    dead |= Release(_stock[i]);
            }
            for (int i = _childClaims.Count - 1; i >= 0; i--)
            {
                StockClaim claim = _childClaims[i];
                CanvasGroup group = claim.Group;
                if (!(group is null) && group == null)
                    dead |= Release(claim);
                // The child check runs whether or not the group was live, so a vanished child
                // always drops its claim.
                if (claim.Child == null)
                    _childClaims.RemoveAt(i);
            }
            return dead;
        }

        /// <summary>
        /// Counts 1 only when Reassert succeeds, and remembers only the first such claim of the
        /// pass.
        /// </summary>
        private int HoldClaim(StockClaim claim)
        {
            if (!Reassert(claim, out float alpha))
                return 0;
            if (_firstHeld == null)
            {
                _firstHeld = claim;
                _firstHeldAlpha = alpha;
            }
            return 1;
        }

        /// <summary>
        /// Reports the group's alpha through the out parameter and reasserts suppression on the
        /// group under the tag.
        /// </summary>
        private static bool Reassert(StockClaim claim, out float alpha)
        {
            alpha = 0f;
            CanvasGroup group = claim.Group;
            if (group == null)
                return false;
            alpha = group.alpha;
            HUDElement element = claim.Element;
            // A group already at alpha 0 counts as not held when no element owns it or its element
            // also targets 0. For example, alpha 0 with targetAlpha 0.8 is still held and
            // suppressed.
            if (alpha == 0f && (element == null || element.targetAlpha == 0f))
                return false;
            HudSuppressionRegistry.Suppress(group, "prefab-theme", element);
            return true;
        }

        /// <summary>
        /// Fires only when the root animator is active and enabled and declares a parameter of that
        /// name. Otherwise it returns false and does nothing.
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

        protected bool Declares(string name)
        {
            return CanDrive(_animator, ref _parameters, name);
        }

        /// <summary>
        /// Same check for another animator, using a caller-held parameter cache, so each pooled
        /// animator keeps its own name list.
        /// </summary>
        protected void TriggerPooled(
            UnityEngine.Animator animator,
            ref string[] parameters,
            string name)
        {
            // Skips a missing animator and a dead attachment before consulting its parameters.
            if (!(animator is null) && Alive && CanDrive(animator, ref parameters, name))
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
        /// A group that HudSuppressionRegistry reports as suppressed is not written. This setter
        /// keeps no cache and compares against the live alpha.
        /// </summary>
        protected void WriteAlpha(CanvasGroup group, float alpha)
        {
            // Unit clamps the value to 0..1 before it is compared. For example, 1.3 becomes 1, so
            // an alpha already at 1 skips the write.
            alpha = Unit(alpha);
            if (group is null || !Alive || group.alpha == alpha
                || HudSuppressionRegistry.IsSuppressed(group))
            {
                return;
            }
            group.alpha = alpha;
        }

        /// <summary>
        /// The cache is the caller's field. Seeding it with NaN from UnsetCaches makes the first
        /// write land, because the clamped fill is never NaN.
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
        /// Null becomes the empty string, so null and "" count as the same text. The return value
        /// tells the caller whether the text actually changed.
        /// </summary>
        protected bool WriteText(TMP_Text text, ref string cache, string value)
        {
            value ??= string.Empty;
            if (text is null || string.Equals(value, cache, StringComparison.Ordinal) || !Alive)
                return false;
            cache = value;
            text.text = value;
            return true;
        }

        // The image is enabled only while it has a sprite.
        protected bool WriteSprite(
            UnityEngine.UI.Image image,
            ref UnityEngine.Sprite cache,
            ref bool known,
            UnityEngine.Sprite sprite)
        {
            // Null is a valid sprite, so a cache of null alone cannot mean "unset". The known flag
            // makes the very first write land even when the sprite is null.
            if (image is null || (known && ReferenceEquals(sprite, cache)) || !Alive)
                return false;
            known = true;
            cache = sprite;
            image.sprite = sprite;
            image.enabled = sprite != null;
            return true;
        }

        /// <summary>
        /// The cache holds 1 or 0. Seeding it with -1 from UnsetStates forces the first write
        /// whichever way it goes.
        /// </summary>
        protected bool WriteActive(GameObject node, ref int cache, bool active)
        {
            // Same tri-state cache as WriteEnabled: -1 unset, 0 off, 1 on.
            int state = active ? 1 : 0;
            if (node is null || state == cache || !Alive)
                return false;
            cache = state;
            node.SetActive(active);
            return true;
        }

        protected void WriteEnabled(
            UnityEngine.Behaviour behaviour,
            ref int cache,
            bool enabled)
        {
            int state = enabled ? 1 : 0;
            if (behaviour is null || state == cache || !Alive)
                return;
            cache = state;
            behaviour.enabled = enabled;
        }

        /// <summary>
        /// Compares channel by channel with float ==, so a NaN cache from UnsetColor never matches
        /// and the next color is always written.
        /// </summary>
        protected void WriteColor(UnityEngine.UI.Graphic graphic, ref UnityEngine.Color cache, UnityEngine.Color color)
        {
            if (graphic is null || !Alive || (color.r == cache.r && color.g == cache.g
                && color.b == cache.b && color.a == cache.a)) return;
            cache = color;
            graphic.color = color;
        }

        // A sentinel cache color: NaN never compares equal, so the first
        // write always lands.
        protected static UnityEngine.Color UnsetColor
        {
            get { return new UnityEngine.Color(float.NaN, float.NaN, float.NaN, float.NaN); }
        }

        /// <summary>
        /// Clamps to 0..1. Because NaN &gt; 0 is false, NaN maps to 0. For example, -0.2 gives 0,
        /// 0.4 gives 0.4 and 2 gives 1.
        /// </summary>
        protected static float Unit(float value)
        {
            return value > 0f ? (value < 1f ? value : 1f) : 0f;
        }

        /// <summary>
        /// NaN-filled caches for WriteFill, so the first fill for each slot is always written.
        /// </summary>
        protected static float[] UnsetCaches(int length)
        {
            float[] caches = new float[length];
            for (int index = 0; index < length; index++)
                caches[index] = float.NaN;
            return caches;
        }

        /// <summary>
        /// -1-filled state caches for WriteActive and WriteEnabled, so the first change for each
        /// slot always lands.
        /// </summary>
        protected static int[] UnsetStates(int length)
        {
            int[] states = new int[length];
            for (int index = 0; index < length; index++)
                states[index] = -1;
            return states;
        }

        /// <summary>
        /// Tests that the animator is active and enabled and that it declares the named parameter.
        /// </summary>
        private static bool CanDrive(
            UnityEngine.Animator animator,
            ref string[] parameters,
            string name)
        {
            // Checked before the name cache is filled, so an inactive animator neither drives nor
            // caches its parameters.
            if (!animator.isActiveAndEnabled)
                return false;
            // Parameter names are read once and cached in the caller's array, which assumes the
            // controller's parameters do not change afterwards.
            if (parameters == null)
                parameters = ParameterNames(animator);
            for (int index = 0; index < parameters.Length; index++)
            {
                if (string.Equals(parameters[index], name, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Stock claims keep their slots with a null group, so a later Refresh can claim again.
        /// Child claims are discarded outright.
        /// </summary>
        private void ReleaseStock()
        {
            bool dead = false;
            for (int i = 0; i < _stock.Length; i++)
                dead |= Release(_stock[i]);
            for (int i = 0; i < _childClaims.Count; i++)
                dead |= Release(_childClaims[i]);
            // Cleared after the releases, so every child claim is released before the list goes.
            _childClaims.Clear();
            if (dead)
                PurgeDeadClaims();
            ReleaseOtherStock();
        }

        // A group another claim still holds stays suppressed; returns true
        // when the released group was already destroyed.
        private static bool Release(StockClaim claim)
        {
            // Releasing a claim that holds nothing is a no-op and reports nothing dead.
            CanvasGroup group = claim.Group;
            if (group is null)
                return false;
            claim.Group = null;
            Claims.Remove(claim);
            // A destroyed group has no state to restore. Returning true tells the caller to
            // rebuild the registry through PurgeDeadClaims.
            if (group == null)
                return true;
            // When another claim, from any attachment, holds the same group, suppression stays in
            // place and only this claim lets go.
            for (int i = 0; i < Claims.Count; i++)
            {
                if (ReferenceEquals(Claims[i].Group, group))
                {
                    // Passes the added-by-us flag on to the surviving claim, so whichever claim
                    // releases the group last still removes the CanvasGroup that was added.
                    Claims[i].Added |= claim.Added;
                    return false;
                }
            }
            // The last claim on this group drops the tag's suppression.
            HudSuppressionRegistry.Release(group, "prefab-theme");
            // An added CanvasGroup is destroyed only once no suppression of any tag remains on it.
            // Otherwise it is left in place.
            if (claim.Added && !HudSuppressionRegistry.IsSuppressed(group))
                UnityEngine.Object.DestroyImmediate(group);
            return false;
        }

        /// <summary>
        /// Rebuilds this tag's registry state from the shared claim list after one or more claimed
        /// groups were destroyed.
        /// </summary>
        private static void PurgeDeadClaims()
        {
            // Every suppression under the tag is dropped first, which clears entries for destroyed
            // groups. Live claims are then registered again.
            HudSuppressionRegistry.ReleaseAll("prefab-theme");
            for (int i = 0; i < Claims.Count; i++)
            {
                StockClaim claim = Claims[i];
                if (claim.Group != null)
                {
                    HudSuppressionRegistry.Suppress(
                        claim.Group,
                        "prefab-theme",
                        claim.Element);
                }
            }
        }

        /// <summary>
        /// The declared paths become claims in order. Null or empty entries are skipped.
        /// </summary>
        private static StockClaim[] StockClaims(IReadOnlyList<string> paths)
        {
            // Null means "claim the attached root", which is a single claim with a null path.
            if (paths == null)
                return new[] { new StockClaim(null) };
            // Counted first to size the array exactly. For example, {"A", "", "B"} gives two
            // claims, and a list of only empty strings gives none rather than a root claim.
            int count = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                if (!string.IsNullOrEmpty(paths[i]))
                    count++;
            }
            var claims = new StockClaim[count];
            count = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                if (!string.IsNullOrEmpty(paths[i]))
                    claims[count++] = new StockClaim(paths[i]);
            }
            return claims;
        }

        /// <summary>
        /// Drops null and empty names. A null list gives no child groups.
        /// </summary>
        private static string[] ChildParents(IReadOnlyList<string> paths)
        {
            if (paths == null)
                return Array.Empty<string>();
            var managed = new List<string>(paths.Count);
            for (int i = 0; i < paths.Count; i++)
            {
                if (!string.IsNullOrEmpty(paths[i]))
                    managed.Add(paths[i]);
            }
            return managed.ToArray();
        }

        // The HUD element that owns this group, if any.
        private static HUDElement ElementFor(CanvasGroup group)
        {
            // Without a HUD manager no group can be matched to an element, so claims carry a null
            // element.
            HUDManager hud = HUDManager.Instance;
            if (hud == null)
                return null;
            // The first element whose canvasGroup is this very group object wins, checked in this
            // fixed order.
            return Owns(hud.Inventory, group)
                ?? Owns(hud.Chat, group)
                ?? Owns(hud.PlayerInfo, group)
                ?? Owns(hud.Tooltips, group)
                ?? Owns(hud.InstabilityCounter, group)
                ?? Owns(hud.Clock, group)
                ?? Owns(hud.Compass, group);
        }

        /// <summary>
        /// Matches by reference, not by Unity equality, and returns null for a missing element.
        /// </summary>
        private static HUDElement Owns(HUDElement element, CanvasGroup group)
        {
            return (element != null && ReferenceEquals(element.canvasGroup, group)) ? element : null;
        }

        /// <summary>
        /// Copies the controller's parameter names. A null animator or a controller without
        /// parameters gives an empty array, so every name lookup fails.
        /// </summary>
        private static string[] ParameterNames(UnityEngine.Animator animator)
        {
            if (animator == null)
                return Array.Empty<string>();
            UnityEngine.AnimatorControllerParameter[] parameters = animator.parameters;
            if (parameters == null || parameters.Length == 0)
                return Array.Empty<string>();
            var names = new string[parameters.Length];
            for (int index = 0; index < parameters.Length; index++)
                names[index] = parameters[index].name;
            return names;
        }
    }

    /// <summary>
    /// Immutable per-node values, set only through the constructor. Nothing here validates the
    /// ranges.
    /// </summary>
    public readonly struct HudScanNode
    {
        public HudScanNode(
            Vector2 centre,
            Vector2 size,
            string header,
            int headerTail,
            string sub,
            int accentStart,
            int accentEnd,
            int barcode,
            bool visible,
            bool merged,
            float distance)
        {
            Centre = centre;
            Size = size;
            Header = header;
            HeaderTail = headerTail;
            Sub = sub;
            AccentStart = accentStart;
            AccentEnd = accentEnd;
            Barcode = barcode;
            Visible = visible;
            Merged = merged;
            Distance = distance;
        }

        public Vector2 Centre { get; }
        public Vector2 Size { get; }
        public string Header { get; }
        public int HeaderTail { get; }
        public string Sub { get; }
        public int AccentStart { get; }
        public int AccentEnd { get; }
        public int Barcode { get; }
        public bool Visible { get; }
        public bool Merged { get; }
        public float Distance { get; }
    }

    /// <summary>
    /// Immutable per-pin values, set only through the constructor. Nothing here validates the
    /// ranges.
    /// </summary>
    public readonly struct HudScanPin
    {
        /// <summary>
        /// Fixed pin limit exposed to other code. Nothing in this struct enforces it.
        /// </summary>
        public const int MaxCount = 4;

        public HudScanPin(
            Vector2 point,
            string name,
            string sub,
            int accentStart,
            int accentEnd,
            int barcode,
            float alpha,
            bool edge,
            float angle)
        {
            Point = point;
            Name = name;
            Sub = sub;
            AccentStart = accentStart;
            AccentEnd = accentEnd;
            Barcode = barcode;
            Alpha = alpha;
            Edge = edge;
            Angle = angle;
        }

        public Vector2 Point { get; }
        public string Name { get; }
        public string Sub { get; }
        public int AccentStart { get; }
        public int AccentEnd { get; }
        public int Barcode { get; }
        public float Alpha { get; }
        public bool Edge { get; }
        public float Angle { get; }
    }
}

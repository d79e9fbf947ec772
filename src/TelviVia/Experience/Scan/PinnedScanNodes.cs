/*
 * Keeps selected scan nodes on the HUD scanner, and reorders scan hits so creature nodes claim the
 * limited display elements first. PinnedScanNodes wraps a ScanNodePinSet with Unity's unscaled
 * clock. It adds a last-priority postfix on HUDManager.AssignNewNodes that, after vanilla rebuilds
 * its lists, hands the set a HudPinHost aimed at that pass's HUD and camera. ScanCreaturesFirst
 * splices a call into the same method right after its Physics.SphereCastNonAlloc, so ScanHitOrder
 * can reorder the hit buffer in place before vanilla reads it. Both Install methods resolve every
 * vanilla member by reflection before patching anything, and each reports a runtime fault only
 * once.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TelleTec;

namespace TelviVia.Experience.Scan;

/// <summary>
/// Keeps chosen <see cref="ScanNodeProperties"/> on the scanner for a while, even when vanilla's own
/// scan pass would drop them.
///
/// How it works: every <see cref="HUDManager.AssignNewNodes(PlayerControllerB)"/> call rebuilds the
/// display list. We listen to that pass and, after it finishes, re-add anything we have pinned that is
/// still alive and in front of the camera, giving it a display element from vanilla's own pool when it
/// has none. We never write a node's <c>headerText</c> ourselves.
///
/// Members used: <c>scanNodes</c> dictionary, <c>nodesOnScreen</c>, <c>AssignNodeToUIElement</c>, the
/// <c>StartOfRound.ShipLeave</c> reset, and the scan pass <c>AssignNewNodes(PlayerControllerB)</c>. If
/// any of them is missing, this feature turns off with a warning and vanilla scanning carries on.
/// Pins are cleared when the ship leaves and when a scene unloads.
/// </summary>
public static class PinnedScanNodes
{
	/// <summary>Most scan nodes pinned at once.</summary>
	public const int Capacity = 4;
	private const string LogPrefix = "[ScanPins]";

	/// <summary>
	/// Non-null once Install has run, even if that run failed, which is what makes Install a
	/// one-shot.
	/// </summary>
	private static Harmony _harmony;
	/// <summary>
	/// Set only after every patch succeeded. While it is false both Pin overloads refuse, so the
	/// set stays empty and the postfix returns at its first comparison.
	/// </summary>
	private static bool _enabled;
	/// <summary>
	/// Lets the postfix log only its first exception; later faults stay silent for the rest of the
	/// process.
	/// </summary>
	private static bool _faultReported;
	/// <summary>
	/// This accessor, the one below and the delegate are bound in Install before _enabled is set,
	/// and are only called through HudPinHost during a pass.
	/// </summary>
	private static AccessTools.FieldRef<HUDManager, System.Collections.Generic.Dictionary<
		UnityEngine.RectTransform, ScanNodeProperties>> _scanNodes;
	private static AccessTools.FieldRef<HUDManager, System.Collections.Generic.List<ScanNodeProperties>> _nodesOnScreen;
	private static System.Action<HUDManager, ScanNodeProperties> _assignNodeToUIElement;

	// The whole machine - fixed array, expiry rules, owner rules, reassert - lives in ScanNodePinSet<T>.
	// Here the element type is the vanilla ScanNodeProperties, the clock is Time.unscaledTime, and the
	// host is the HUD the current pass belongs to.
	private static readonly ScanNodePinSet<ScanNodeProperties> Pins =
		new ScanNodePinSet<ScanNodeProperties>( Capacity );

	// One instance, reassigned before each reassert, so the per-pass call does not allocate -
	// this runs on every vanilla AssignNewNodes postfix.
	private static readonly HudPinHost Host = new HudPinHost();

	/// <summary>
	/// Host wiring for <see cref="ScanNodePinSet{T}.Reassert"/>, aimed at whichever HUD and camera the
	/// current vanilla pass belongs to. <c>Hud</c>/<c>Camera</c> are only valid while a pass is running.
	/// </summary>
	private sealed class HudPinHost : IScanNodePinHost<ScanNodeProperties>
	{
		/// <summary>
		/// Set by AssignNewNodesPostfix immediately before Reassert and nulled in its finally
		/// block, so the shared instance holds no HUD or camera between passes.
		/// </summary>
		internal HUDManager Hud;
		internal UnityEngine.Camera Camera;

		/// <summary>
		/// Reassert calls this before InView, so a destroyed node is removed before its transform
		/// is read.
		/// </summary>
		public bool IsAlive( ScanNodeProperties node ) => node != null; // Unity fake-null included

		/// <summary>
		/// A positive viewport z means the node lies in front of the camera; only depth is tested
		/// here, not x or y. With no camera every node counts as out of view.
		/// </summary>
		public bool InView( ScanNodeProperties node ) =>
			Camera != null && Camera.WorldToViewportPoint( node.transform.position ).z > 0f;

		/// <summary>
		/// Linear List.Contains, which Reassert may call twice per pinned row each pass.
		/// </summary>
		public bool IsOnScreen( ScanNodeProperties node ) => _nodesOnScreen( Hud ).Contains( node );

		public void AddOnScreen( ScanNodeProperties node ) => _nodesOnScreen( Hud ).Add( node );

		// O(n) over the display dictionary.
		public bool IsAssigned( ScanNodeProperties node ) => _scanNodes( Hud ).ContainsValue( node );

		/// <summary>
		/// Vanilla's own assignment takes the element from vanilla's pool; Reassert only calls this
		/// when IsAssigned is false, so an already assigned node keeps its element.
		/// </summary>
		public void Assign( ScanNodeProperties node ) => _assignNodeToUIElement( Hud, node );
	}

	/// <summary>
	/// Keep <paramref name="node"/> visible for about <paramref name="seconds"/>. Takes effect on the next
	/// vanilla scan pass. Returns false if the node is null, <paramref name="seconds"/> is not positive
	/// (which releases the pin), or the feature is disabled. When the set is full, the oldest pin makes room.
	/// </summary>
	public static bool Pin( ScanNodeProperties node, float seconds ) =>
		_enabled && node != null && Pins.Pin( node, UnityEngine.Time.unscaledTime, seconds );

	/// <summary>Release a pin early. Cheap; returns false if it was not pinned.</summary>
	public static bool Unpin( ScanNodeProperties node ) => Pins.Unpin( node );

	/// <summary>Drop every pin.</summary>
	public static void Clear() => Pins.Clear();

	/// <summary>
	/// Goes through IsLive rather than IsPinned, so a row past its expiry that no pass has dropped
	/// yet already reads false. While the feature is off nothing can be pinned, so this reads
	/// false.
	/// </summary>
	public static bool IsPinned( ScanNodeProperties node ) =>
		node != null && Pins.IsLive( node, UnityEngine.Time.unscaledTime );

	/// <summary>
	/// Owner-keyed form: a node held by someone else is left alone, and an owner pinning the same node
	/// again replaces only its own hold.
	/// </summary>
	public static bool Pin( ScanNodeProperties node, float seconds, System.Object owner ) =>
		_enabled && node != null && owner != null
			? Pins.Pin( node, UnityEngine.Time.unscaledTime, seconds, owner )
			: false;

	/// <summary>
	/// A null node or owner answers false before the set is consulted. Owners are compared by
	/// reference, so a plain pin or another owner's stake on the node reads false.
	/// </summary>
	public static bool IsPinnedBy( ScanNodeProperties node, System.Object owner ) =>
		node != null && owner != null && Pins.IsPinnedBy( node, UnityEngine.Time.unscaledTime, owner );

	/// <summary>
	/// True while a live pin is display-only: its node was missing from vanilla's on-screen list at a
	/// pass since it was last pinned.
	/// </summary>
	public static bool IsPinOnly( ScanNodeProperties node ) =>
		node != null && Pins.IsLive( node, UnityEngine.Time.unscaledTime ) && Pins.IsPinOnly( node );

	// ---------------- install ----------------

	internal static void Install()
	{
		// Any later call returns here, including one after a failed install, because _harmony is
		// assigned before the try.
		if( _harmony != null )
			return;

		_harmony = new Harmony( "com.zenririx.core.scanpins" );

		// Every needed member is looked up and checked before anything is patched, so a missing
		// one leaves the game unpatched rather than half-patched.
		try
		{
			// Matched by exact parameter list at any visibility; GetMethod returns null when no
			// overload matches, which the checks below turn into a warning.
			var pass = typeof( HUDManager ).GetMethod( "AssignNewNodes",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.NonPublic, null,
				new[] { typeof( PlayerControllerB ) }, null );
			var assign = typeof( HUDManager ).GetMethod( "AssignNodeToUIElement",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.NonPublic, null, new[] { typeof( ScanNodeProperties ) }, null );
			var shipLeave = typeof( StartOfRound ).GetMethod( "ShipLeave",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null );
			var scanNodesField = typeof( HUDManager ).GetField( "scanNodes",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.NonPublic );
			var onScreenField = typeof( HUDManager ).GetField( "nodesOnScreen",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.NonPublic );

			// One combined message for everything missing: a rejected member turns scan pins off, says
			// so, and leaves vanilla scanning running.
			string missing = null;

			if( pass == null )
				missing = AddMissing( missing, "HUDManager.AssignNewNodes(PlayerControllerB)" );

			// The return type is checked because the method is bound below to an Action delegate,
			// which a value-returning method would not fit.
			if( assign == null || assign.ReturnType != typeof( void ) )
				missing = AddMissing( missing, "HUDManager.AssignNodeToUIElement(ScanNodeProperties)" );

			if( shipLeave == null )
				missing = AddMissing( missing, "StartOfRound.ShipLeave()" );

			// An exact type match is required because FieldRefAccess below is typed to this
			// dictionary, and in the next check to the list.
			if( scanNodesField == null || scanNodesField.FieldType !=
					typeof( System.Collections.Generic.Dictionary<UnityEngine.RectTransform, ScanNodeProperties> ) )
				missing = AddMissing( missing, "HUDManager.scanNodes" );

			if( onScreenField == null || onScreenField.FieldType !=
					typeof( System.Collections.Generic.List<ScanNodeProperties> ) )
				missing = AddMissing( missing, "HUDManager.nodesOnScreen" );

			// missing gathers every absent member, so a single warning lists them all and the
			// feature stays off.
			if( missing != null )
			{
				CorePlugin.Log?.LogWarning( $"{LogPrefix} Vanilla scan members not found ({missing}); " +
					$"scan-node pins are disabled." );
				return;
			}

			_scanNodes = AccessTools.FieldRefAccess<HUDManager,
				System.Collections.Generic.Dictionary<UnityEngine.RectTransform, ScanNodeProperties>>( scanNodesField );
			_nodesOnScreen = AccessTools.FieldRefAccess<HUDManager, System.Collections.Generic.List<ScanNodeProperties>>( onScreenField );
			_assignNodeToUIElement = AccessTools.MethodDelegate<System.Action<HUDManager, ScanNodeProperties>>( assign );

			// The ShipLeave patch comes first, and the scene hook and _enabled come last, so a
			// throw midway leaves _enabled false and Pin refusing.
			_harmony.Patch( shipLeave, postfix: new HarmonyMethod( AccessTools.Method( typeof( PinnedScanNodes ),
				nameof( ShipLeavePostfix ) ) ) );
			// Priority.Last orders this postfix after other postfixes on the pass, so it works on
			// the lists as they finally stand.
			_harmony.Patch( pass, postfix: new HarmonyMethod( AccessTools.Method( typeof( PinnedScanNodes ),
				nameof( AssignNewNodesPostfix ) ) ) { priority = Priority.Last } );
			UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
			_enabled = true;
			CorePlugin.Log?.LogInfo( $"{LogPrefix} Scan-node pins active." );
		}
		catch( System.Exception e )
		{
			CorePlugin.Log?.LogWarning( $"{LogPrefix} Scan-node pins could not be installed " +
				$"({e.GetType().Name}: {e.Message}); scan-node pins are disabled." );
		}
	}

	/// <summary>
	/// Example: AddMissing(null, "A") gives "A", and AddMissing("A", "B") gives "A, B".
	/// </summary>
	private static string AddMissing( string list, string member ) => list == null ? member : list + ", " + member;

	// ---------------- re-assertion ----------------

	private static void AssignNewNodesPostfix( HUDManager __instance, PlayerControllerB playerScript )
	{
		// Also the per-frame pass - the hot path - so while nothing is pinned this must stay
		// a single comparison.
		if( Pins.Count == 0 )
			return;

		// Reassert uses the same unscaled clock as Pin, so a change to Time.timeScale does not
		// stretch or shorten a hold.
		try
		{
			// The two values the shared routine needs.
			Host.Hud = __instance;
			// A null player gives a null camera, which makes every InView false: rows are still
			// pruned and marked display-only, but nothing is re-added.
			Host.Camera = playerScript != null ? playerScript.gameplayCamera : null;

			Pins.Reassert( UnityEngine.Time.unscaledTime, Host );
		}
		catch( System.Exception e )
		{
			// The exception is swallowed so it never leaves the postfix into vanilla's pass; only
			// the first one is logged.
			if( !_faultReported )
			{
				_faultReported = true;
				CorePlugin.Log?.LogWarning( $"{LogPrefix} Re-asserting pinned scan nodes failed; vanilla scanning continues. {e}" );
			}
		}
		finally
		{
			Host.Hud = null;
			Host.Camera = null;
		}
	}

	// A pin must not outlive the ship leaving.
	private static void ShipLeavePostfix() => Pins.Clear();

	/// <summary>
	/// The scene argument is not inspected: any unload drops every pin.
	/// </summary>
	private static void OnSceneUnloaded( UnityEngine.SceneManagement.Scene scene ) => Pins.Clear();
}

/// <summary>
/// Moves raycast hits that are creature scan nodes to the front of vanilla's scan buffer, right after
/// vanilla fills it and before anything reads it, so creatures win the limited scan elements. The
/// partition is stable: relative order is kept in both halves, and leftover capacity still falls
/// through to vanilla's order.
///
/// Members used: scanNodesHit plus the same node type and requirement check vanilla evaluates.
/// </summary>
internal static class ScanCreaturesFirst
{
	private const string LogPrefix = "[ScanCreaturesFirst]";
	/// <summary>
	/// The same value as ScanNodePolicy.Danger; nodes of any other type keep vanilla's order.
	/// </summary>
	private const int CreatureNodeType = 1;

	private static Harmony _harmony;
	/// <summary>
	/// Set by Transpiler while Harmony patches inside Install, so its value is already final when
	/// Install checks it right after the Patch call.
	/// </summary>
	private static bool _spliced;
	private static bool _faultReported;
	private static AccessTools.FieldRef<HUDManager,
		UnityEngine.RaycastHit[]> _scanNodesHit;
	/// <summary>
	/// Bound to vanilla's MeetsScanNodeRequirements, so only creature nodes that vanilla would
	/// accept for this player are moved forward.
	/// </summary>
	private static System.Func<HUDManager, ScanNodeProperties, PlayerControllerB, bool> _meets;
	/// <summary>
	/// One reused host; PrioritizeCreatures fills its fields before each reorder and clears them
	/// afterwards.
	/// </summary>
	private static readonly CreatureHost Host = new CreatureHost();

	internal static void Install()
	{
		// As in PinnedScanNodes.Install, the early _harmony assignment makes this run once,
		// whether or not it succeeds.
		if( _harmony != null )
			return;

		_harmony = new Harmony( "com.zenririx.core.scancreatures" );

		try
		{
			var pass = typeof( HUDManager ).GetMethod( "AssignNewNodes",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.NonPublic, null,
				new[] { typeof( PlayerControllerB ) }, null );
			var meets = typeof( HUDManager ).GetMethod( "MeetsScanNodeRequirements",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.NonPublic, null,
				new[] { typeof( ScanNodeProperties ), typeof( PlayerControllerB ) }, null );
			var hit = typeof( HUDManager ).GetField( "scanNodesHit",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.NonPublic );
			var cast = SphereCast();

			// One combined message for everything missing: a rejected member turns the reorder off,
			// says so, and vanilla's own order carries on.
			string missing = null;

			if( pass == null )
				missing = Need( missing, "HUDManager.AssignNewNodes(PlayerControllerB)" );

			// A bool return is required for the Func delegate bound below.
			if( meets == null || meets.ReturnType != typeof( bool ) )
				missing = Need( missing, "HUDManager.MeetsScanNodeRequirements(ScanNodeProperties, PlayerControllerB)" );

			// The raycast buffer the reorder works on in place.
			if( hit == null || hit.FieldType != typeof( UnityEngine.RaycastHit[] ) )
				missing = Need( missing, "HUDManager.scanNodesHit" );

			// The call the hit count comes from; it is also the transpiler's anchor.
			if( cast == null || cast.ReturnType != typeof( int ) )
				missing = Need( missing, "Physics.SphereCastNonAlloc(Ray, float, RaycastHit[], float, int)" );

			if( missing != null )
			{
				CorePlugin.Log?.LogWarning( LogPrefix +
					" Vanilla scan members not found (" + missing + "); creature-first scans are off." );
				return;
			}

			_scanNodesHit = AccessTools.FieldRefAccess<HUDManager, UnityEngine.RaycastHit[]>( hit );
			_meets = AccessTools.MethodDelegate<System.Func<HUDManager, ScanNodeProperties,
				PlayerControllerB, bool>>( meets );

			// After the call, with the count still on the stack. The count is passed through unchanged;
			// the array is reordered in place.
			_harmony.Patch( pass, transpiler: new HarmonyMethod( AccessTools.Method(
				typeof( ScanCreaturesFirst ), nameof( Transpiler ) ) ) );

			// Only claim success when the transpiler actually spliced.
			if( _spliced )
				CorePlugin.Log?.LogInfo( LogPrefix + " Creature-first scans active." );
		}
		catch( System.Exception e )
		{
			// A broken reorder that nobody notices is worse than none - say so, then run vanilla.
			CorePlugin.Log?.LogWarning( LogPrefix + " Creature-first scans could not be installed (" +
				e.GetType().Name + ": " + e.Message + "); creature-first scans are off." );
		}
	}

	// The exact overload vanilla passes its reusable buffer to; MethodInfo identity also pins the
	// call the transpiler anchors on, so the two can never disagree.
	private static System.Reflection.MethodInfo SphereCast() => typeof( UnityEngine.Physics ).GetMethod(
		"SphereCastNonAlloc", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
		null, new[]
		{
			typeof( UnityEngine.Ray ), typeof( float ), typeof( UnityEngine.RaycastHit[] ), typeof( float ),
			typeof( int )
		}, null );

	/// <summary>
	/// The same joining as AddMissing: Need("A", "B") gives "A, B".
	/// </summary>
	private static string Need( string list, string member ) => list == null ? member : list + ", " + member;

	private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
		System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions )
	{
		// Copied into a list so the calls can be counted first and the new instructions then
		// inserted by index.
		var code = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>( instructions );
		var cast = SphereCast();
		int at = -1, count = 0;

		// Counts every call to the exact overload and keeps the last position; with a count of
		// one, that is the only call.
		for( int i = 0; i < code.Count; i++ )
		{
			if( code[i].Calls( cast ) )
			{
				at = i;
				count++;
			}
		}

		// Exactly one cast is expected; with any other number, do not guess which one fills the buffer.
		if( count != 1 )
		{
			// The untouched list leaves vanilla's method as it was, and _spliced stays false, so
			// Install logs no success.
			CorePlugin.Log?.LogWarning( $"{LogPrefix} HUDManager.AssignNewNodes has {count} " +
				"Physics.SphereCastNonAlloc calls instead of 1; creature-first scans are off." );
			return code;
		}

		// Right after the call the count is on the stack; push this and the player so
		// PrioritizeCreatures(count, hud, player) leaves the count in its place.
		code.InsertRange( at + 1, new[]
		{
			new HarmonyLib.CodeInstruction( System.Reflection.Emit.OpCodes.Ldarg_0 ),
			new HarmonyLib.CodeInstruction( System.Reflection.Emit.OpCodes.Ldarg_1 ),
			new HarmonyLib.CodeInstruction( System.Reflection.Emit.OpCodes.Call, AccessTools.Method(
				typeof( ScanCreaturesFirst ), nameof( PrioritizeCreatures ) ) )
		} );
		_spliced = true;

		return code;
	}

	/// <summary>
	/// Runs once per vanilla AssignNewNodes and does nothing while the hits fit the scan elements.
	/// Everything else happens in <see cref="Host"/> over the shared
	/// <see cref="ScanHitOrder.MovePriorityFirst{T}"/>; the host clears its references so none outlives
	/// a pass.
	/// </summary>
	private static int PrioritizeCreatures( int count, HUDManager hud, PlayerControllerB player )
	{
		// Nothing to reorder when there is no player or every hit already gets an element; for
		// example, 5 hits with 6 scanElements return straight away.
		if( player == null || count <= hud.scanElements.Length )
			return count;

		try
		{
			Host.Hud = hud;
			Host.Player = player;
			// keep is the element count because vanilla only reads that many hits; the number
			// moved to the front is not needed here.
			ScanHitOrder.MovePriorityFirst( _scanNodesHit( hud ), count, hud.scanElements.Length, Host );
		}
		catch( System.Exception e )
		{
			// An exception escaping here would break vanilla's pass: report once and return the count
			// unchanged.
			if( !_faultReported )
			{
				_faultReported = true;
				CorePlugin.Log?.LogWarning( $"{LogPrefix} Ordering creature scan nodes first failed; vanilla's order continues. {e}" );
			}
		}
		finally
		{
			Host.Hud = null;
			Host.Player = null;
		}

		// Always the count it was given, so the stack vanilla resumes with is the same as without
		// the splice.
		return count;
	}

	/// <summary>
	/// Classifies one raw hit against the per-pass captures (see <see cref="PrioritizeCreatures"/>): a
	/// hit with no transform or no ScanNodeProperties is not a priority; a creature node is, if vanilla's
	/// own requirement check passes for the current player. Node type is tested before the requirement.
	/// </summary>
	private sealed class CreatureHost : IScanHitPriority<UnityEngine.RaycastHit>
	{
		internal HUDManager Hud;
		internal PlayerControllerB Player;

		public bool IsPriority( UnityEngine.RaycastHit hit )
		{
			// A hit with no collider yields a null transform here; Unity's overloaded equality
			// also treats a destroyed one as null.
			var transform = hit.transform;
			if( transform == null )
				return false;

			var node = transform.GetComponent<ScanNodeProperties>(); // NodeProperties are direct components
			// The && chain short-circuits, so vanilla's requirement check runs only for nodes of
			// the creature type.
			return node != null && node.nodeType == CreatureNodeType
				&& ScanCreaturesFirst._meets( Hud, node, Player );
		}
	}
}

/// <summary>
/// The reorder's policy, host-testable: move priority-satisfying hits to the front of the window the
/// caller will read while keeping relative order in both halves.
/// </summary>
internal static class ScanHitOrder
{
	/// <summary>
	/// Move the first <paramref name="count"/> entries' priority-satisfying hits to the front, but cap the
	/// moves at <paramref name="keep"/> - once the caller reads the first <paramref name="keep"/> entries,
	/// later moves are dead work. Returns how many matches reached the front.
	/// </summary>
	internal static int MovePriorityFirst<T>( T[] hits, int count, int keep, IScanHitPriority<T> host )
	{
		// Every hit already fits the caller's window, so order does not matter and nothing moves.
		if( count <= keep )
			return 0;

		int front = 0;
		// Stops once keep priority hits sit at the front; later hits stay where they are.
		for( int i = 0; i < count && front < keep; i++ )
		{
			if( host.IsPriority( hits[i] ) )
			{
				// Example with keep 2 over [A, c1, B, c2, C], where c marks a priority hit: c1
				// shifts A right to give [c1, A, B, c2, C]; c2 then shifts A and B right to give
				// [c1, c2, A, B, C], and the loop ends with front = 2.
				if( i != front )
				{
					// The hit is saved before the copy overwrites index i; Array.Copy moves an
					// overlapping run within one array correctly.
					T hit = hits[i];
					System.Array.Copy( hits, front, hits, front + 1, i - front ); // keep everyone's order
					hits[front] = hit;
				}
				front++;
			}
		}

		// At most keep, and fewer when the first count entries held fewer priority hits.
		return front;
	}
}

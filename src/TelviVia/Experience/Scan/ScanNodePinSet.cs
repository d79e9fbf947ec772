/*
 * A fixed-capacity set of pinned nodes. Each row holds a node, an expiry time on the caller's
 * clock, an optional owner and a display-only flag, kept in four parallel arrays. New or re-pinned
 * rows are appended at _count, and removals shift later rows left, so index 0 is always the oldest
 * row. Pin, Unpin and Clear change the rows; Reassert, driven by the host's scan pass, prunes them
 * and pushes the survivors back into the host's lists.
 */
using System;

namespace TelviVia.Experience.Scan;

/// <summary>
/// A small fixed set of <i>pinned</i> scan-node entries with expiry rules - the machine
/// <see cref="PinnedScanNodes"/> runs. The vanilla members it touches are abstracted behind
/// <see cref="IScanNodePinHost{T}"/>, so the whole rule set - cap, expiry, refresh, owner identity -
/// can run against a fake host.
///
/// A plain pin (<see cref="Pin(T,float,float)"/>) replaces any existing hold on the same node, and when
/// the set is full the oldest entry makes room. An owner pin (<see cref="Pin(T,float,float,object)"/>)
/// is refused for a node someone else holds, and when the set is full only the owner's own oldest entry
/// makes room.
///
/// <see cref="Reassert"/> is the single maintenance pass: it drops dead or expired entries, marks rows
/// missing from the on-screen list as display-only, re-adds in-view rows to the on-screen list, and
/// assigns an element only when the node has none.
/// </summary>
/// <typeparam name="T">The vanilla node type (<see cref="PinnedScanNodes"/>: ScanNodeProperties).</typeparam>
public sealed class ScanNodePinSet<T> where T : class
{
	/// <summary>Default capacity.</summary>
	public const int DefaultCapacity = 4;

	/// <summary>
	/// Rows 0 to _count - 1 are valid in all four arrays, and every read stops at _count.
	/// </summary>
	private readonly T[] _nodes;
	private readonly float[] _expiresAt;
	private readonly object[] _owners; // parallel to _nodes; null for a plain pin
	private readonly bool[] _pinOnly;  // parallel: true = the row was missing from the on-screen list
	private int _count;

	/// <param name="capacity">Most holds at once; at least one.</param>
	public ScanNodePinSet( int capacity = DefaultCapacity )
	{
		if( capacity < 1 )
			throw new ArgumentOutOfRangeException( nameof( capacity ), capacity, "A scan pin set holds at least one node." );

		_nodes = new T[capacity];
		_expiresAt = new float[capacity];
		_owners = new object[capacity];
		_pinOnly = new bool[capacity];
	}

	public int Count => _count;

	/// <summary>
	/// Keep <paramref name="node"/> for about <paramref name="seconds"/> starting at <paramref name="now"/>;
	/// <paramref name="seconds"/> is relative, <paramref name="now"/> the caller's clock. Re-pinning a held
	/// node (plain or owned) replaces its hold instead of taking a second slot. A new node takes an empty
	/// slot, else evicts the oldest entry. Non-positive <paramref name="seconds"/> releases. Returns false
	/// for a null node or a release.
	/// </summary>
	public bool Pin( T node, float now, float seconds )
	{
		if( node == null )
			return false;

		if( !( seconds > 0f ) )
		{
			Unpin( node ); // non-positive (NaN included) is a release, never a second list state
			return false;
		}

		// Expired rows are dropped first, so they never force the eviction of a live row.
		DropExpired( now );

		// IndexOf ignores owners, so a plain pin replaces an owner's stake and the row becomes
		// plain. Example with capacity 4 holding [A, B, C, D]: Pin(E) evicts A to give [B, C, D,
		// E], and then re-pinning C gives [B, D, E, C].
		int existing = IndexOf( node );
		if( existing >= 0 )
			RemoveAt( existing );
		else if( _count == _nodes.Length )
			RemoveAt( 0 );

		_nodes[_count] = node;
		// An infinite seconds value gives a row that only a release, Clear or a dead node removes.
		_expiresAt[_count] = now + seconds;
		_owners[_count] = null;
		_pinOnly[_count] = false;
		_count++;
		return true;
	}

	/// <summary>
	/// Owner-keyed stake. A node held by someone else (another owner or a plain pin) is refused; the
	/// owner's own hold on it is replaced. A non-positive <paramref name="seconds"/> releases only what
	/// this owner holds. When the set is full, the owner's own oldest row makes room; with no row of its
	/// own, the stake is refused.
	/// </summary>
	public bool Pin( T node, float now, float seconds, object owner )
	{
		// A null owner throws, unlike a null node which returns false, because an owner pin needs
		// an identity to compare by reference.
		if( owner == null )
			throw new ArgumentNullException( nameof( owner ) );

		if( node == null )
			return false;

		DropExpired( now );

		int existing = IndexOf( node );
		// existing is looked up before the release check, so a release can confirm that the hold
		// is this owner's.
		if( !( seconds > 0f ) )
		{
			if( existing >= 0 && _owners[existing] == owner )
				RemoveAt( existing ); // releases only this owner's hold
			return false;
		}

		if( existing >= 0 )
		{
			// A plain row has a null owner, so it also counts as someone else's.
			if( _owners[existing] != owner )
				return false; // someone else holds it
			RemoveAt( existing );
		}
		else if( _count == _nodes.Length )
		{
			// Example with capacity 2 holding [X by P, Y plain]: P pinning Z removes X to give [Y,
			// Z by P]. Q pinning Z is then refused, and Q pinning a new node W is refused as well,
			// because Q has no row to age out.
			int own = -1; // the owner ages its own oldest row out when the set is full
			for( int i = 0; i < _count; i++ )
				if( _owners[i] == owner )
					{ own = i; break; }
			if( own < 0 )
				return false; // full of other owners'/plain rows: none of ours to age out
			RemoveAt( own );
		}

		_nodes[_count] = node;
		_expiresAt[_count] = now + seconds;
		_owners[_count] = owner;
		_pinOnly[_count] = false; // a claim always earns the full row back; the next pass judges it
		_count++;
		return true;
	}

	/// <summary>Release a hold early (any owner). Returns false if it was not pinned.</summary>
	public bool Unpin( T node )
	{
		int index = IndexOf( node );
		if( index < 0 )
			return false;

		RemoveAt( index );
		return true;
	}

	/// <summary>Drop every hold.</summary>
	public void Clear()
	{
		// Only node and owner references are cleared; expiry and flag values left beyond _count
		// are never read, and Pin overwrites them when a slot is reused.
		Array.Clear( _nodes, 0, _count );
		Array.Clear( _owners, 0, _count );
		_count = 0;
	}

	/// <summary>
	/// Ignores expiry, unlike IsLive: a row past its time still counts until a Pin or Reassert
	/// drops it.
	/// </summary>
	public bool IsPinned( T node ) => IndexOf( node ) >= 0;

	/// <summary>True while the node is pinned and its entry has not expired at <paramref name="now"/>.</summary>
	public bool IsLive( T node, float now )
	{
		int index = IndexOf( node );
		// Strict less-than, so at exactly the expiry time the row is no longer live; DropExpired
		// and Reassert use the same boundary.
		return index >= 0 && now < _expiresAt[index];
	}

	/// <summary>Owner form of <see cref="IsLive"/>: pinned, unexpired, and staked by exactly <paramref name="owner"/>.</summary>
	public bool IsPinnedBy( T node, float now, object owner )
	{
		int index = IndexOf( node );
		return index >= 0 && owner != null && now < _expiresAt[index] && _owners[index] == owner;
	}

	/// <summary>
	/// True while a pinned row is display-only: its node was missing from the on-screen list at a
	/// <see cref="Reassert"/> since it was last pinned. False for an unpinned node.
	/// </summary>
	public bool IsPinOnly( T node )
	{
		int index = IndexOf( node );
		return index >= 0 && _pinOnly[index];
	}

	/// <summary>
	/// The single maintenance pass, against the host's live HUD and camera: drop entries that expired or
	/// whose node was destroyed; mark entries missing from the on-screen list as display-only; re-add
	/// in-view nodes to the on-screen list and assign an element only when there is none.
	/// </summary>
	public void Reassert( float now, IScanNodePinHost<T> host )
	{
		if( host == null )
			throw new ArgumentNullException( nameof( host ) );

		// Runs backwards so that RemoveAt's left shift does not skip the row after a removed one.
		// Liveness is settled here, so the loop below never reads a destroyed node's transform.
		for( int i = _count - 1; i >= 0; i-- )
		{
			if( !( now < _expiresAt[i] ) || !host.IsAlive( _nodes[i] ) )
				RemoveAt( i );
		}

		// _pinOnly is set only in this loop and reset only by Pin, so a row stays display-only for
		// the rest of its hold.
		for( int i = 0; i < _count; i++ )
		{
			T node = _nodes[i];

			// Missing from vanilla's list this pass: the row is display-only from here on.
			if( !host.IsOnScreen( node ) )
				_pinOnly[i] = true;

			if( !host.InView( node ) )
				continue;

			// Checked again after the marking, so a row that this pass adds back still keeps its
			// display-only flag.
			if( !host.IsOnScreen( node ) )
				host.AddOnScreen( node ); // in view: back on vanilla's on-screen list

			if( !host.IsAssigned( node ) )
				host.Assign( node ); // no display element: take one from vanilla's pool
		}
	}

	private void DropExpired( float now )
	{
		for( int i = _count - 1; i >= 0; i-- )
		{
			if( !( now < _expiresAt[i] ) )
				RemoveAt( i );
		}
	}

	private int IndexOf( T node )
	{
		if( node == null )
			return -1;

		for( int i = 0; i < _count; i++ )
		{
			// Reference identity, so an overridden Equals on the node type can never match a
			// different node.
			if( ReferenceEquals( _nodes[i], node ) )
				return i;
		}

		return -1;
	}

	private void RemoveAt( int index )
	{
		// Example, removing index 1 from [A, B, C]: C moves to index 1 in all four arrays, _count
		// becomes 2, and slot 2 drops its node and owner references.
		_count--;
		for( int i = index; i < _count; i++ )
		{
			_nodes[i] = _nodes[i + 1];
			_expiresAt[i] = _expiresAt[i + 1];
			_owners[i] = _owners[i + 1];
			_pinOnly[i] = _pinOnly[i + 1];
		}
		_nodes[_count] = null;
		_owners[_count] = null; // beyond the logical end - stale owner must not linger in the array
	}
}

/*
 * Keeps a set that iterates in insertion order. A linked list records the order, and a dictionary
 * maps each item to its list node. Add, Contains and Remove therefore use the dictionary, while
 * enumeration walks the list. The two collections always hold the same items.
 */
using System.Collections;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Rendering.Outlines;

/// <summary>
/// Set that iterates in registration order; membership and removal go through a dictionary rather than
/// <see cref="List{T}.Contains"/>/<see cref="List{T}.Remove(T)"/>.
/// </summary>
public sealed class LinkedSet<T> : IEnumerable<T>
{
    public int Count => _list.Count;

    public bool Add(T item)
    {
        // A duplicate is rejected and the item keeps its original position.
        if (_dictionary.ContainsKey(item))
        {
            return false;
        }

        var node = _list.AddLast(item);
        _dictionary.Add(item, node);
        return true;
    }

    public bool Remove(T item)
    {
        if (!_dictionary.TryGetValue(item, out var node))
        {
            return false;
        }

        _dictionary.Remove(item);
        // Removing by node unlinks it directly, with no search along the list.
        _list.Remove(node);
        return true;
    }

    public bool Contains(T item) => _dictionary.ContainsKey(item);

    /// <summary>
    /// The struct enumerator lets a foreach over the set avoid allocating.
    /// </summary>
    public LinkedList<T>.Enumerator GetEnumerator() => _list.GetEnumerator();

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => _list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();

    private readonly LinkedList<T> _list = new();
    private readonly Dictionary<T, LinkedListNode<T>> _dictionary = new();
}

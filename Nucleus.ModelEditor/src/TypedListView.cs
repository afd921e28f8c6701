/*
 * Presents a List<TItem> as an IList<TBase> by keeping a reference to that same list, so reads and
 * writes go straight to it and no items are copied. Writes downcast each incoming TBase to TItem.
 * Lookups never match an argument of any other type.
 */
using System.Collections;

namespace Nucleus.ModelEditor;

/// <summary>
/// Using this container, a typed list of Attachments for example,
/// can be viewed as a constant type list (base class) without
/// converting all of the contents somewhere else.
/// </summary>
/// <typeparam name="TItem"></typeparam>
/// <typeparam name="TBase"></typeparam>
class TypedListView<TItem, TBase> : IList<TBase>
  where TItem : class, TBase
{
    List<TItem> sr;

    public TypedListView(List<TItem> inner)
    {
        this.sr = inner;
    }

    public TBase this[int index]
    {
        get => sr[index];
        // The cast throws InvalidCastException when the value is a TBase that is not a TItem; null
        // passes the cast.
        set => sr[index] = (TItem)value;
    }

    public int Count => sr.Count;

    public bool IsReadOnly => false;

    public void Add(TBase item)
    {
        sr.Add((TItem)item);
    }

    public void Clear()
    {
        sr.Clear();
    }

    public bool Contains(TBase item)
    {
        // A null or non-TItem argument fails the pattern, so this returns false without searching;
        // Remove and IndexOf behave the same way.
        return item is TItem m && sr.Contains(m);
    }

    public void CopyTo(TBase[] array, int arrayIndex)
    {
        for (var i = 0; i < sr.Count; i++)
        {
            // There is no bounds check here: a too-short array throws from its indexer after the
            // earlier slots have been written.
            array[arrayIndex + i] = sr[i];
        }
    }

    public IEnumerator<TBase> GetEnumerator()
    {
        return sr.Cast<TBase>().GetEnumerator();
    }

    public int IndexOf(TBase item)
    {
        if (item is not TItem t)
        {
            return -1;
        }
        return sr.IndexOf(t);
    }

    public void Insert(int index, TBase item)
    {
        sr.Insert(index, (TItem)item);
    }

    public bool Remove(TBase item)
    {
        return item is TItem m && sr.Remove(m);
    }

    public void RemoveAt(int index)
    {
        sr.RemoveAt(index);
    }

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}

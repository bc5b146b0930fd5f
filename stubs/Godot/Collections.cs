// Stand-in for the engine's C# API (Godot): Godot.Collections.Array and Array<T>.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

// Slots hold plain objects (the engine's Variant); a new slot is null.
public sealed partial class Array : IEnumerable<object>
{
    private readonly List<object> _items = new();

    public int Count => _items.Count;

    public object this[int index] { get => _items[index]; set => _items[index] = value; }

    public void Add(object item) => _items.Add(item);

    public void Resize(int newSize)
    {
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(null);
    }

    public IEnumerator<object> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed partial class Array<T> : IEnumerable<T>
{
    private readonly List<T> _items;

    /// <summary>
    /// Only internal here, so game code cannot build one; Godot's Array&lt;T&gt; has public
    /// constructors, including an empty one.
    /// </summary>
    internal Array(IEnumerable<T> items) { _items = new(items); }

    public int Count => _items.Count;

    public T this[int index] { get => _items[index]; set => _items[index] = value; }

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

namespace Alvavel.Vector.Geometry;

public sealed partial class GeometryData
{
    /// <summary>The scalar kind stored in an attribute layer.</summary>
    public enum AttributeBaseType
    {
        Int,
        Float,
    }

    /// <summary>The type of an attribute layer.</summary>
    public readonly record struct AttributeType(AttributeBaseType BaseType);

    /// <summary>
    /// One named attribute layer of vertices, edges, loops or faces. Elements that hold no value
    /// under the name read as the layer's zero.
    /// </summary>
    public sealed record AttributeDefinition(string Name, AttributeType Type);

    /// <summary>A value of one element in one attribute layer.</summary>
    public abstract class AttributeValue
    {
        /// <summary>A deep copy: the clone shares no array with this value.</summary>
        internal abstract AttributeValue Clone();
    }

    public sealed class FloatAttributeValue : AttributeValue
    {
        public float[] Data { get; set; } = [];

        internal override AttributeValue Clone() => new FloatAttributeValue { Data = (float[])Data.Clone() };
    }

    public sealed class IntAttributeValue : AttributeValue
    {
        public int[] Data { get; set; } = [];

        internal override AttributeValue Clone() => new IntAttributeValue { Data = (int[])Data.Clone() };
    }

    /// <summary>
    /// The vertices, edges or faces of a mesh in the order they were added. Contains is a set
    /// lookup, so it stays cheap inside loops over the mesh.
    /// </summary>
    public sealed class ElementList<T> : IReadOnlyList<T> where T : class
    {
        private readonly List<T> _items = [];
        private readonly HashSet<T> _set = [];

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public bool Contains(T item) => _set.Contains(item);

        /// <summary>
        /// Drops the element from the list only; callers remove a vertex this way once nothing
        /// refers to it any more.
        /// </summary>
        public void RemoveAt(int index)
        {
            _set.Remove(_items[index]);
            _items.RemoveAt(index);
        }

        internal void Add(T item)
        {
            if (_set.Add(item)) _items.Add(item);
        }

        internal void Remove(T item)
        {
            if (_set.Remove(item)) _items.Remove(item);
        }

        internal void RemoveWhere(Func<T, bool> match)
        {
            _items.RemoveAll(item => match(item) && _set.Remove(item));
        }

        internal void Clear()
        {
            _items.Clear();
            _set.Clear();
        }

        public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

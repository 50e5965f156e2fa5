// Stand-in for the interop wrappers of the game's corlib (Il2CppSystem.*): not the real assembly.
// Collections hold their items in managed lists behind a native object block.
namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public class ValueType : Object { }

    /// <summary>A slice of an array: the array object, the first index and the length.</summary>
    public sealed class Memory<T> : ValueType
    {
        public Object _object { get; set; }
        public int _index { get; set; }
        public int _length { get; set; }
    }

    public sealed class Tuple<T1, T2, T3> : Object
    {
        public Tuple(T1 item1, T2 item2, T3 item3) { Item1 = item1; Item2 = item2; Item3 = item3; }
        public T1 Item1 { get; }
        public T2 Item2 { get; }
        public T3 Item3 { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public sealed class List<T> : Object
    {
        readonly System.Collections.Generic.List<T> items = new();
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
    }

    public sealed class Dictionary<TKey, TValue> : Object
    {
        readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public ValueCollection Values => new(this);

        public sealed class ValueCollection : Object
        {
            readonly Dictionary<TKey, TValue> owner;
            public ValueCollection(Dictionary<TKey, TValue> owner) { this.owner = owner; }
            /// <summary>
            /// Values are copied to an array when enumeration starts, so later changes to the
            /// dictionary are neither seen nor detected; unlike the corlib Dictionary, where
            /// MoveNext throws after such a change.
            /// </summary>
            public Enumerator GetEnumerator() => new(owner.items.Values.ToArray());

            public sealed class Enumerator : Object
            {
                readonly TValue[] values;
                int index = -1;
                public Enumerator(TValue[] values) { this.values = values; }
                public TValue Current => values[index];
                public bool MoveNext() => ++index < values.Length;
            }
        }
    }
}

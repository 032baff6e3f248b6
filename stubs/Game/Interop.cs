// Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime, Il2CppSystem) as the game's interop
// assemblies show it to mods: wrapper base with a native pointer, fixed-length reference arrays,
// the runtime's generic list. Plain managed objects here; each wrapper gets a pointer of its own.
using System.Collections;

namespace Il2CppInterop.Runtime
{
    /// <summary>The interop runtime's helpers; nothing of it is called by the mod beyond its namespace.</summary>
    public static class Il2CppType { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x1000;
        /// <summary>The native object's address; the same object always has the same one.</summary>
        public IntPtr Pointer { get; internal set; } = NewPointer();
        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref _nextPointer, 16);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array of references: fixed length, set by index.</summary>
    public class Il2CppReferenceArray<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IEnumerable<T>, UnityEngine.ICopiedWithObject where T : class
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(long size) { _items = new T[size]; }
        public Il2CppReferenceArray(T[] items) { _items = (T[])items.Clone(); }
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);

        object UnityEngine.ICopiedWithObject.CopyFor(Func<object, object> remap)
            => new Il2CppReferenceArray<T>(_items.Select(x => (T)remap(x)).ToArray());
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The game runtime's List&lt;T&gt;.</summary>
    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IEnumerable<T>, UnityEngine.ICopiedWithObject
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        object UnityEngine.ICopiedWithObject.CopyFor(Func<object, object> remap)
        {
            var copy = new List<T>();
            foreach (var x in _items) copy.Add((T)remap(x));
            return copy;
        }
    }
}

// Stand-in for Il2CppInterop (the real runtime bridge cannot be had here): the wrapper base of every
// Unity and game object, the Il2Cpp array wrappers over plain managed arrays, and Il2CppType.Of.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer;

        /// <summary>
        /// Each object gets the next value of a counter as its Pointer in this stub, not the
        /// address of a native object as in Il2CppInterop.
        /// </summary>
        public IntPtr Pointer { get; internal set; } = NewPointer();

        public bool WasCollected { get; internal set; }

        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Increment(ref _nextPointer));

        public T Cast<T>() where T : Il2CppObjectBase
        {
            return this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
        }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IList<T>
    {
        internal T[] Items;

        protected Il2CppArrayBase(T[] items)
        {
            Items = items;
        }

        public int Length => Items.Length;

        public int Count => Items.Length;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array.Items.Clone();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public int IndexOf(T item) => Array.IndexOf(Items, item);

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);

        public void Add(T item) => throw new NotSupportedException();

        public void Clear() => throw new NotSupportedException();

        public void Insert(int index, T item) => throw new NotSupportedException();

        public bool Remove(T item) => throw new NotSupportedException();

        public void RemoveAt(int index) => throw new NotSupportedException();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size])
        {
        }

        public Il2CppStructArray(T[] items) : base(items)
        {
        }

        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new Il2CppStructArray<T>(array);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items)
        {
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>
        /// In this stub Of only wraps the managed System.Type in Managed, with no lookup of an
        /// Il2Cpp runtime type as Il2CppInterop does.
        /// </summary>
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Type : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        internal Type(System.Type managed)
        {
            Managed = managed;
        }

        public System.Type Managed { get; }
    }
}

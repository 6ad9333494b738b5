// Stand-in for Il2CppInterop, the runtime layer through which the game's IL2CPP objects are
// reached from .NET. A stand-in: managed objects with a stable pointer each, casts and the
// fixed-length arrays the interop hands out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long last;

        /// <summary>A unique, stable address for this object.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref last));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException(GetType().Name + " is not a " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;

        protected Il2CppArrayBase(T[] items) { this.items = items ?? Array.Empty<T>(); }

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long length) : base(new T[length]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long length) : base(new T[length]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}

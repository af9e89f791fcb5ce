// Stand-in for Il2CppInterop's wrappers of IL2CPP arrays.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : IEnumerable<T>
{
    /// <summary>
    /// A managed array holds the items here, unlike Il2CppInterop, whose arrays wrap the IL2CPP
    /// engine's native memory.
    /// </summary>
    readonly T[] items;
    protected Il2CppArrayBase(T[] items) => this.items = items;
    public int Length => items.Length;
    public T this[int index] { get => items[index]; set => items[index] = value; }
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
{
    public Il2CppReferenceArray(long size) : base(new T[size]) { }
    public Il2CppReferenceArray(T[] items) : base(items) { }
}

public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
{
    public Il2CppStructArray(long size) : base(new T[size]) { }
}

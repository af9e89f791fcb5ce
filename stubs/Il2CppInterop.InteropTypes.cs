// Stand-in for Il2CppInterop, the runtime bridge between the mod and the game's IL2CPP engine.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    static long lastPointer;
    public Il2CppObjectBase() : this(NextPointer()) { }
    public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
    /// <summary>
    /// A fresh native address, as the engine hands one to each object it creates.
    /// </summary>
    public static IntPtr NextPointer() => (IntPtr)Interlocked.Increment(ref lastPointer);
    public IntPtr Pointer { get; }
    public T TryCast<T>() where T : Il2CppObjectBase => this as T;
}

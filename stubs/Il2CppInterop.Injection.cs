// Stand-in for Il2CppInterop's class injector, which makes a managed type known to the IL2CPP engine.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    public static readonly HashSet<Type> RegisteredTypes = new();
    public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisteredTypes.Add(typeof(T));
}

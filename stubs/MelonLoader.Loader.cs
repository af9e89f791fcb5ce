// Stand-in for MelonLoader's loading and calling of mods, run by the host in place of the game.
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader;

public static class Loader
{
    static readonly HashSet<Assembly> patched = new();
    public static readonly List<MelonMod> Mods = new();

    /// <summary>
    /// Loads a mod assembly as the game's start does: its MelonInfo names the mod, its Harmony
    /// patches are applied once, then the mod initializes. Returns null for an assembly with no MelonInfo.
    /// </summary>
    public static MelonMod Load(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        if (info == null) return null;
        MelonPreferences.Unload();
        var mod = (MelonMod)System.Activator.CreateInstance(info.SystemType);
        mod.Info = info;
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        if (patched.Add(assembly)) new Harmony(assembly.FullName).PatchAll(assembly);
        Mods.Add(mod);
        mod.OnInitializeMelon();
        return mod;
    }

    public static void Update() { foreach (var mod in Mods.ToArray()) mod.OnUpdate(); }
    public static void FixedUpdate() { foreach (var mod in Mods.ToArray()) mod.OnFixedUpdate(); }

    /// <summary>
    /// The game's end: every mod deinitializes and is unloaded.
    /// </summary>
    public static void Quit()
    {
        foreach (var mod in Mods.ToArray()) mod.OnDeinitializeMelon();
        Mods.Clear();
    }
}

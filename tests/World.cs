using System;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NpcPhysics.Tests;

/// <summary>
/// The host's part, as the example does it: a cleared scene, the mod loaded through the loader,
/// a floor, spawned NPCs and frames of one physics step each. The log is what the mod printed.
/// </summary>
public abstract class World : IDisposable
{
    /// <summary>
    /// Muscle indexes of the spawned rig.
    /// </summary>
    protected const int Hips = 0, Chest = 1, Head = 2, LeftArm = 3, RightArm = 4, LeftHand = 5, RightHand = 6, LeftLeg = 7, RightLeg = 8, LeftFoot = 9, RightFoot = 10;
    readonly StringWriter log = new();
    protected string Log => log.ToString();

    protected World(bool keepSettings = false)
    {
        Loader.Quit();
        UnityEngine.Object.DestroyAll();
        Page.Root = null; Player.Head = null; Player.LeftHand = Player.RightHand = null; Player.RigManager = null;
        Notifier.Sent.Clear();
        if (!keepSettings && File.Exists(MelonPreferences.FilePath)) File.Delete(MelonPreferences.FilePath);
        Console.SetOut(log);
    }

    public void Dispose() { Loader.Quit(); Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }

    protected static void Load() => Loader.Load(typeof(MainMod).Assembly);

    protected static Collider Box(Vector3 center, Vector3 size, string name = "Floor")
    {
        var box = new GameObject(name).AddComponent<Collider>();
        box.transform.position = center; box.size = size;
        return box;
    }

    /// <summary>
    /// Loads the mod, lays a floor and stands one walking NPC on it 2 m in front of the player.
    /// </summary>
    protected static PuppetMaster Scene()
    {
        Load();
        Box(new Vector3(0, -0.5f, 0), new Vector3(40, 1, 40));
        Player.Head = new GameObject("Player head").transform;
        Player.Head.position = new Vector3(0, 1.7f, 2);
        return NpcSpawner.Spawn(Vector3.zero);
    }

    protected static void Step(float seconds = 0.02f)
    {
        for (int i = 0; i < Math.Round(seconds / Time.fixedDeltaTime); i++)
        {
            Time.time = Time.unscaledTime += Time.fixedDeltaTime;
            foreach (var pm in UnityEngine.Object.FindObjectsOfType<PuppetMaster>()) pm.FixedUpdate();
            Loader.FixedUpdate();
            Loader.Update();
        }
    }

    protected static void Menu() { Page.Root = new Page("Root"); Step(); }
    protected static PuppetMaster Ready() { var pm = Scene(); Menu(); return pm; }
    /// <summary>
    /// A user's picks on the mod's page.
    /// </summary>
    protected static void Set(string name, bool value) => ModPage.Find<ValueElement<bool>>(name).Choose(value);
    protected static void Do(string name) => ModPage.Find<FunctionElement>(name).Choose();
    /// <summary>
    /// What choosing "Show status" logged: the notified counts, then a line per tracked NPC.
    /// </summary>
    protected string Status() { var from = Log.Length; Do("Show status"); return Log[from..]; }
    protected static void Hit(PuppetMaster pm, int muscle, float damage, Vector3 direction = default)
        => Nav(pm).health.TakeDamage(muscle, new Attack { damage = damage, direction = direction });
    protected static Page ModPage => Page.Root.Find<Page>("NPC Physics Overhaul");
    protected static BehaviourBaseNav Nav(PuppetMaster pm) => (BehaviourBaseNav)pm.behaviours[0];
    protected static Rigidbody Body(PuppetMaster pm, int muscle) { pm.muscles[muscle].marrowBody.TryGetRigidbody(out var body); return body; }
    protected static ConfigurableJoint Joint(PuppetMaster pm, int muscle) { pm.muscles[muscle].marrowJoint.TryGetConfigurableJoint(out var joint); return joint; }
    protected static string LastNotification => Notifier.Sent.LastOrDefault()?.Message;
}

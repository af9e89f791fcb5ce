// Example host: does the game's part on the stand-ins, loads the mod and runs it for three seconds.
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

Loader.Load(typeof(NpcPhysics.MainMod).Assembly);
Page.Root = new Page("Root");
var floor = new GameObject("Floor").AddComponent<Collider>();
floor.center = new Vector3(0, -0.5f, 0); floor.size = new Vector3(40, 1, 40);
var npc = NpcSpawner.Spawn(Vector3.zero);
Player.Head = new GameObject("Player head").transform;
Player.Head.position = new Vector3(0, 1.7f, 2);

Run(2);
// A hit from the player's side, dealt as the game deals damage.
((BehaviourBaseNav)npc.behaviours[0]).health.TakeDamage(1, new Attack { damage = 2, direction = new Vector3(0, 0, -1) });
Run(1);
Page.Root.Find<Page>("NPC Physics Overhaul").Find<FunctionElement>("Show status").Choose();
Loader.Quit();

// One physics step a frame: the puppet's muscle update, then the mod's fixed update and frame update.
void Run(float seconds)
{
    for (int i = 0; i < seconds / Time.fixedDeltaTime; i++)
    {
        Time.time = Time.unscaledTime += Time.fixedDeltaTime;
        npc.FixedUpdate();
        Loader.FixedUpdate();
        Loader.Update();
    }
}

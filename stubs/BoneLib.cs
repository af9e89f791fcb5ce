// Stand-in for BoneLib, the game's modding library: the player, the game's hooks and level info.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace BoneLib;

/// <summary>
/// The host sets the player's parts; all are null until a level is loaded.
/// </summary>
public static class Player
{
    public static Transform Head { get; set; }
    public static Hand LeftHand { get; set; }
    public static Hand RightHand { get; set; }
    public static RigManager RigManager { get; set; }
    public static GameObject GetObjectInHand(Hand hand) => hand != null ? hand.heldObject : null;
}

public struct LevelInfo { }

/// <summary>
/// The game raises these through the host's Raise calls.
/// </summary>
public static class Hooking
{
    public static event Action<LevelInfo> OnLevelLoading;
    public static event Action<BehaviourBaseNav> OnNPCKillStart;
    public static event Action<AIBrain> OnNPCBrainResurrected;
    public static void RaiseLevelLoading(LevelInfo level) => OnLevelLoading?.Invoke(level);
    public static void RaiseNPCKillStart(BehaviourBaseNav nav) => OnNPCKillStart?.Invoke(nav);
    public static void RaiseNPCBrainResurrected(AIBrain brain) => OnNPCBrainResurrected?.Invoke(brain);
}

// Stand-in for the game's NPC brain.
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI;

public sealed class AIBrain : MonoBehaviour
{
    public PuppetMaster puppetMaster { get; set; }
}

// Stand-in for the game's player-rig types.
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public sealed class Hand : MonoBehaviour
{
    /// <summary>
    /// The grip the hand is attached through; null when the hand holds nothing by a grip.
    /// </summary>
    public Object AttachedReceiver { get; set; }
    public ConfigurableJoint joint { get; set; }
    public GameObject heldObject { get; set; }
}

public sealed class RigManager : MonoBehaviour { }

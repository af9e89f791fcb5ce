// Stand-in for the game's attack record.
using UnityEngine;

namespace Il2CppSLZ.Marrow.Combat;

public sealed class Attack
{
    public float damage { get; set; }
    public Vector3 direction { get; set; }
}

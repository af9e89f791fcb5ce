// Stand-in for the game's puppet ragdolls: the puppet, its muscles, its behaviours and their health.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow.PuppetMasta;

public sealed class PuppetMaster : MonoBehaviour
{
    public enum Mode { Active, Kinematic, Disabled }
    public bool initiated, isAlive, isKilling, isFrozen, hasBeenDespawned;
    public Mode mode;
    public Il2CppReferenceArray<Muscle> muscles;
    public Il2CppReferenceArray<BehaviourBase> behaviours;
    public Animator targetAnimator;
    public float muscleWeight = 1, muscleSpring = 100, muscleDamper = 5, mappingWeight = 1;
    public int GetMuscleIndex(HumanBodyBones bone)
    {
        var target = targetAnimator != null ? targetAnimator.GetBoneTransform(bone) : null;
        for (int i = 0; target != null && i < muscles.Length; i++) if (muscles[i].target == target) return i;
        return -1;
    }
    // The engine calls these three; the game's own work in them is not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnPoolSpawn() { isAlive = true; isKilling = hasBeenDespawned = false; }
    /// <summary>
    /// The game's physics step: maps every muscle and drives its joint with the puppet's own settings.
    /// </summary>
    public void FixedUpdate()
    {
        foreach (var muscle in muscles) { muscle.Map(mappingWeight); muscle.MusclePdDrive(muscleWeight, muscleSpring, muscleDamper); }
    }
}

public sealed class Muscle : Il2CppObjectBase
{
    public enum Group { Hips, Spine, Head, Arm, Hand, Leg, Foot }
    public sealed class Props { public Group group; public float muscleWeight = 1, muscleDamper = 1; }
    public sealed class State { public float muscleWeightMlp = 1, muscleDamperMlp = 1, muscleDamperAdd, maxForceMlp = 1; }
    public Props props = new();
    public State state = new();
    public MarrowBody marrowBody;
    public MarrowJoint marrowJoint;
    public Transform target;
    public float _maxForce = 100, _lastSlerpSpring = -1, mappingWeight = 1;
    /// <summary>
    /// Only stores the weight; PuppetMaster's Map also blends the target bone toward the muscle's
    /// ragdoll pose.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Map(float mappingWeight) => this.mappingWeight = mappingWeight;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MusclePdDrive(float muscleWeight, float muscleSpring, float muscleDamper)
    {
        if (marrowJoint == null || !marrowJoint.TryGetConfigurableJoint(out var joint)) return;
        float weight = props.muscleWeight * state.muscleWeightMlp, damper = props.muscleDamper * state.muscleDamperMlp, force = _maxForce * state.maxForceMlp;
        float spring = muscleSpring * muscleWeight * weight;
        // An unchanged spring is not written again.
        if (spring == _lastSlerpSpring) return;
        _lastSlerpSpring = spring;
        joint.slerpDrive = new JointDrive { positionSpring = spring, positionDamper = muscleDamper * damper + state.muscleDamperAdd, maximumForce = muscleWeight * weight * force };
    }
}

public class BehaviourBase : MonoBehaviour
{
    public PuppetMaster puppetMaster;
}

public sealed class BehaviourBaseNav : BehaviourBase
{
    public enum LocoState { Walk, Run, Fall, GetUp, Stagger }
    public LocoState locoState;
    public SubBehaviourHealth health;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SwitchLocoState(LocoState state, float time, bool force) => locoState = state;
}

public sealed class SubBehaviourHealth : Il2CppObjectBase
{
    public BehaviourBaseNav behaviour;
    public float cur_hp = 100;
    [MethodImpl(MethodImplOptions.NoInlining)] public void TakeDamage(int muscle, Attack attack) => cur_hp -= attack.damage;
}

public sealed class MuscleCollisionBroadcaster : MonoBehaviour
{
    public PuppetMaster puppetMaster;
    public int muscleIndex;
    // The engine and the game's weapons call these; the game's own work in them is not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter(Collision collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReceiveAttack(Attack attack) { }
}

// Stand-in for the game's NPC spawn: one plain humanoid puppet rig.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow.PuppetMasta;

public static class NpcSpawner
{
    record Part(string Name, Muscle.Group Group, HumanBodyBones Bone, Vector3 Offset, Vector3 Size, float Mass, int Parent);
    static readonly Part[] parts =
    {
        new("Hips", Muscle.Group.Hips, HumanBodyBones.Hips, new(0, 1, 0), new(0.32f, 0.2f, 0.2f), 10, -1),
        new("Chest", Muscle.Group.Spine, HumanBodyBones.Chest, new(0, 1.35f, 0), new(0.36f, 0.4f, 0.22f), 12, 0),
        new("Head", Muscle.Group.Head, HumanBodyBones.Head, new(0, 1.7f, 0), new(0.2f, 0.24f, 0.22f), 5, 1),
        new("LeftArm", Muscle.Group.Arm, HumanBodyBones.LeftUpperArm, new(-0.28f, 1.3f, 0), new(0.1f, 0.45f, 0.1f), 2, 1),
        new("RightArm", Muscle.Group.Arm, HumanBodyBones.RightUpperArm, new(0.28f, 1.3f, 0), new(0.1f, 0.45f, 0.1f), 2, 1),
        new("LeftHand", Muscle.Group.Hand, HumanBodyBones.LeftHand, new(-0.28f, 0.98f, 0), new(0.08f, 0.12f, 0.06f), 0.5f, 3),
        new("RightHand", Muscle.Group.Hand, HumanBodyBones.RightHand, new(0.28f, 0.98f, 0), new(0.08f, 0.12f, 0.06f), 0.5f, 4),
        new("LeftLeg", Muscle.Group.Leg, HumanBodyBones.LeftUpperLeg, new(-0.1f, 0.55f, 0), new(0.14f, 0.7f, 0.14f), 6, 0),
        new("RightLeg", Muscle.Group.Leg, HumanBodyBones.RightUpperLeg, new(0.1f, 0.55f, 0), new(0.14f, 0.7f, 0.14f), 6, 0),
        new("LeftFoot", Muscle.Group.Foot, HumanBodyBones.LeftFoot, new(-0.1f, 0.05f, 0.04f), new(0.1f, 0.1f, 0.24f), 1, 7),
        new("RightFoot", Muscle.Group.Foot, HumanBodyBones.RightFoot, new(0.1f, 0.05f, 0.04f), new(0.1f, 0.1f, 0.24f), 1, 8),
    };

    /// <summary>
    /// Spawns a walking, living puppet whose feet stand at the given point.
    /// </summary>
    public static PuppetMaster Spawn(Vector3 feet, string name = "Npc")
    {
        var root = new GameObject(name);
        root.transform.position = feet;
        var pm = root.AddComponent<PuppetMaster>();
        var nav = root.AddComponent<BehaviourBaseNav>();
        root.AddComponent<AIBrain>().puppetMaster = pm;
        var targets = new GameObject(name + " targets");
        targets.transform.parent = root.transform;
        var animator = targets.AddComponent<Animator>();
        animator.isHuman = true;
        var muscles = new Muscle[parts.Length];
        var bodies = new Rigidbody[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            var body = new GameObject(part.Name);
            body.transform.parent = root.transform;
            body.transform.position = feet + part.Offset;
            var rb = bodies[i] = body.AddComponent<Rigidbody>();
            Vector3 s = part.Size;
            rb.mass = part.Mass;
            // A solid box's inertia about its centre.
            rb.inertiaTensor = new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (part.Mass / 12);
            body.AddComponent<Collider>().size = s;
            body.AddComponent<ConfigurableJoint>().connectedBody = part.Parent >= 0 ? bodies[part.Parent] : null;
            var broadcaster = body.AddComponent<MuscleCollisionBroadcaster>();
            broadcaster.puppetMaster = pm; broadcaster.muscleIndex = i;
            var target = new GameObject(part.Name);
            target.transform.parent = targets.transform;
            target.transform.position = body.transform.position;
            animator.bones[part.Bone] = target.transform;
            muscles[i] = new Muscle { marrowBody = body.AddComponent<MarrowBody>(), marrowJoint = body.AddComponent<MarrowJoint>(), target = target.transform };
            muscles[i].props.group = part.Group;
        }
        pm.muscles = new(muscles);
        pm.behaviours = new(new BehaviourBase[] { nav });
        pm.targetAnimator = animator;
        pm.initiated = pm.isAlive = true;
        nav.puppetMaster = pm;
        nav.health = new SubBehaviourHealth { behaviour = nav };
        return pm;
    }
}

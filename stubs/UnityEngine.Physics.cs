// Stand-in for the Unity engine's physics: bodies, box colliders, queries, contacts and joints.
// Bodies are not integrated; the host moves them and their velocities are changed only by forces.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum RotationDriveMode { XYAndZ, Slerp }

public sealed class Rigidbody : Component
{
    public float mass { get; set; } = 1;
    /// <summary>
    /// A fixed (1, 1, 1) by default in this stub, whereas Unity computes the tensor from the body's
    /// colliders and mass until it is set.
    /// </summary>
    public Vector3 inertiaTensor { get; set; } = new(1, 1, 1);
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
    /// <summary>
    /// Always the transform's position here; Unity's worldCenterOfMass adds the body's
    /// centre-of-mass offset, so in this stub GetPointVelocity and anything reading this value
    /// measure about the pivot.
    /// </summary>
    public Vector3 worldCenterOfMass => transform.position;
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    { if (!isKinematic) velocity += Change(force, mode, mass); }
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        var i = inertiaTensor;
        // Each torque component is divided by the matching tensor component in world axes,
        // ignoring the body's rotation and inertiaTensorRotation, which Unity takes into account.
        angularVelocity += new Vector3(Change(torque, mode, i.x).x, Change(torque, mode, i.y).y, Change(torque, mode, i.z).z);
    }
    static Vector3 Change(Vector3 v, ForceMode mode, float inertia) => mode switch
    {
        ForceMode.Force => v / inertia * Time.fixedDeltaTime,
        ForceMode.Acceleration => v * Time.fixedDeltaTime,
        ForceMode.Impulse => v / inertia,
        _ => v
    };
    public Vector3 GetPointVelocity(Vector3 point) => velocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);
}

public sealed class PhysicMaterial
{
    public float dynamicFriction { get; set; } = 0.6f;
}

/// <summary>
/// A box along the world axes around its transform's position.
/// </summary>
public sealed class Collider : Component
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = new(1, 1, 1);
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicMaterial sharedMaterial { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal Vector3 Min => transform.position + center - size / 2;
    internal Vector3 Max => transform.position + center + size / 2;
    public Vector3 ClosestPoint(Vector3 point)
    {
        Vector3 min = Min, max = Max;
        return new(Mathf.Clamp(point.x, min.x, max.x), Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));
    }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
}

public struct ContactPoint
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
}

/// <summary>
/// The host fills a contact in and delivers it with GameObject.SendMessage, as the engine does.
/// </summary>
public sealed class Collision
{
    public Collider collider { get; set; }
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    public Vector3 relativeVelocity { get; set; }
    public Vector3 impulse { get; set; }
    public List<ContactPoint> contacts { get; } = new();
    public int contactCount => contacts.Count;
    public ContactPoint GetContact(int index) => contacts[index];
}

public static class Physics
{
    public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);

    static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        => UnityEngine.Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 &&
            !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var dir = direction.normalized;
        int count = 0;
        if (dir == Vector3.zero) return 0;
        foreach (var c in Candidates(layerMask, queryTriggerInteraction))
        {
            if (count >= results.Length) break;
            // Slab test: the ray enters the box where it has crossed the near plane of all three axes.
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1;
            Vector3 min = c.Min, max = c.Max;
            for (int a = 0; a < 3; a++)
            {
                float o = Get(origin, a), d = Get(dir, a), lo = Get(min, a), hi = Get(max, a);
                if (Math.Abs(d) < 1e-9f) { if (o < lo || o > hi) { exit = -1; break; } continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = a; }
                exit = Math.Min(exit, t2);
            }
            // A ray that starts inside a box does not hit it.
            if (axis < 0 || enter < 0 || enter > exit || enter > maxDistance) continue;
            var normal = Vector3.zero;
            Set(ref normal, axis, -Math.Sign(Get(dir, axis)));
            results[count++] = new RaycastHit { point = origin + dir * enter, normal = normal, distance = enter, collider = c };
        }
        return count;
    }

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        int count = 0;
        foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            if (count < results.Length && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[count++] = c;
        return count;
    }

    static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    static void Set(ref Vector3 v, int axis, float value) { if (axis == 0) v.x = value; else if (axis == 1) v.y = value; else v.z = value; }
}

public struct JointDrive
{
    public float positionSpring { get; set; }
    public float positionDamper { get; set; }
    public float maximumForce { get; set; }
}

public sealed class ConfigurableJoint : Component
{
    public JointDrive slerpDrive { get; set; }
    public JointDrive angularXDrive { get; set; }
    public JointDrive angularYZDrive { get; set; }
    public RotationDriveMode rotationDriveMode { get; set; } = RotationDriveMode.Slerp;
    public Rigidbody connectedBody { get; set; }
}

public enum HumanBodyBones
{
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
    LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand
}

public sealed class Animator : Behaviour
{
    public bool isHuman { get; set; }
    /// <summary>
    /// The humanoid avatar's bones, set by whoever builds the rig.
    /// </summary>
    public Dictionary<HumanBodyBones, Transform> bones { get; } = new();
    public Transform GetBoneTransform(HumanBodyBones bone) => isHuman && bones.TryGetValue(bone, out var t) ? t : null;
}

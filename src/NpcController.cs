/*
 * Drives physical reactions for one puppet rig: hits, pushes, stumbles, falls, get-up recovery,
 * balance forces, reactive steps and hand bracing, all layered on the rig's own muscle motors.
 * TryCreate finds the rigidbodies and picks hips, chest, head, feet and hands. Hit, Trip and
 * ObservePush feed events into the reaction, recovery, recoil and push models. Tick runs once per
 * physics step: it probes the ground, measures centre of mass and stability, and sets each body's
 * MotorInfluence. The drive hooks AdjustDrive, AdjustMapping and FinalizeDrive then limit that
 * muscle's drive, but only after Tick has set motorsAllowed. Suspend, Restore and Release undo
 * drive, mass and contact changes.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;

namespace NpcPhysics;

/// <summary>
/// Instances come only from TryCreate, because the constructor is private and expects roles that
/// TryCreate has already checked.
/// </summary>
internal sealed class NpcController
{
    /// <summary>
    /// One record per distinct rigidbody. It pairs the muscle with its body and its original muscle
    /// index, and keeps per-body reaction state plus the drive and mass values needed to put the
    /// body back.
    /// </summary>
    private sealed class BodySlot(Muscle muscle, Rigidbody body, int index)
    {
        internal readonly Muscle Muscle = muscle;
        internal readonly Rigidbody Body = body;
        internal readonly int Index = index;
        /// <summary>
        /// The instance id is the key shared by ownBodies, the contact relay's BodyId and every
        /// NpcRegistry.IsHeld check.
        /// </summary>
        internal readonly int Id = body.GetInstanceID();
        /// <summary>
        /// Holds only solid colliders whose attachedRigidbody is this body, so colliders on child
        /// rigidbodies are left out; NearSupport tests contact against this set.
        /// </summary>
        internal readonly Collider[] Colliders = body.GetComponentsInChildren<Collider>().Where(c => c != null && c.attachedRigidbody == body && !c.isTrigger).ToArray();
        internal PushContactRelay ContactRelay;
        /// <summary>
        /// Starts from the muscle's configured group, but TryCreate overwrites it for the hips,
        /// chest and head slots.
        /// </summary>
        internal Muscle.Group Group = muscle.props.group;
        /// <summary>
        /// LastHit starts at -10 so the first hit on a body is never inside the 0.08 s debounce
        /// window in Hit.
        /// </summary>
        internal float Shock, MotorInfluence, LastHit = -10;
        /// <summary>
        /// Holds the last arguments AdjustDrive received, whether or not they were changed, so
        /// Restore can replay them.
        /// </summary>
        private DriveArguments originalDrive;

        private bool driveChanged;
        private bool massInitialized;
        private bool massChanged;
        private float originalMass;
        private float appliedMass;
        private Vector3 originalInertia;
        private Vector3 appliedInertia;

        /// <summary>
        /// Tick calls this on every tick. The relay is created once and reused; BodyId and enabled
        /// are set each time because Suspend disables relays without removing them. Kinematic or
        /// inactive bodies get no relay.
        /// </summary>
        internal void EnableContacts()
        {
            if (!CanMove(Body)) return;
            if (ContactRelay == null) ContactRelay = Body.gameObject.AddComponent<PushContactRelay>();
            ContactRelay.BodyId = Id;
            ContactRelay.enabled = true;
        }

        /// <summary>
        /// Returns true only when DriveLimiter changed the arguments. Arm and hand share the Arms
        /// caps, and hips, legs and feet all fall through to the Legs caps. The limit uses the
        /// muscle's weight and damper multiplied by its state multipliers, the added damper, and
        /// the scaled max force.
        /// </summary>
        internal bool AdjustDrive(ref float weight, ref float spring, ref float damper)
        {
            if (MotorInfluence <= 0f || !CanMove(Body)) return false;
            var props = Muscle.props;
            var state = Muscle.state;
            var caps = Group == Muscle.Group.Arm || Group == Muscle.Group.Hand ? DriveLimiter.Arms :
                Group == Muscle.Group.Head ? DriveLimiter.Head :
                Group == Muscle.Group.Spine ? DriveLimiter.Spine : DriveLimiter.Legs;
            var original = new DriveArguments(weight, spring, damper);
            var factors = new DriveFactors(props.muscleWeight * state.muscleWeightMlp,
                props.muscleDamper * state.muscleDamperMlp, state.muscleDamperAdd,
                Muscle._maxForce * state.maxForceMlp);
            var limited = DriveLimiter.Limit(original, factors, caps, MotorInfluence);
            // The original drive is recorded, and driveChanged set, before the equality check, so
            // Restore replays the drive even when nothing was altered.
            originalDrive = original;
            driveChanged = true;
            if (limited == original) return false;
            weight = limited.Weight; spring = limited.Spring; damper = limited.Damper;
            return true;
        }

        /// <summary>
        /// A second pass on the joint's actual slerp drive. It runs only after AdjustDrive has run
        /// for this slot and only in Slerp mode, and it writes back only when spring, damper or
        /// force differ.
        /// </summary>
        internal void LimitFinalDrive()
        {
            if (!driveChanged || MotorInfluence <= 0f || !CanMove(Body) || Muscle.marrowJoint == null ||
                !Muscle.marrowJoint.TryGetConfigurableJoint(out var joint) || joint == null ||
                joint.rotationDriveMode != RotationDriveMode.Slerp) return;
            var caps = Group == Muscle.Group.Arm || Group == Muscle.Group.Hand ? DriveLimiter.Arms :
                Group == Muscle.Group.Head ? DriveLimiter.Head :
                Group == Muscle.Group.Spine ? DriveLimiter.Spine : DriveLimiter.Legs;
            // slerpDrive is a struct, so the edited copy has to be assigned back to the joint at
            // the end.
            var original = joint.slerpDrive;
            var limited = DriveLimiter.LimitFinal(new(original.positionSpring, original.positionDamper, original.maximumForce), caps, MotorInfluence);
            if (original.positionSpring == limited.Spring && original.positionDamper == limited.Damper &&
                original.maximumForce == limited.Force) return;
            original.positionSpring = limited.Spring; original.positionDamper = limited.Damper; original.maximumForce = limited.Force;
            joint.slerpDrive = original;
        }

        /// <summary>
        /// Always zeroes MotorInfluence, which stops the drive hooks from limiting this muscle. The
        /// pre-limit drive is replayed through MusclePdDrive once, after _lastSlerpSpring is set to
        /// -1.
        /// </summary>
        internal void Restore()
        {
            MotorInfluence = 0f;
            if (!driveChanged) return;
            driveChanged = false;
            if (Body != null && Muscle.marrowJoint != null)
            {
                Muscle._lastSlerpSpring = -1f;
                Muscle.MusclePdDrive(originalDrive.Weight, originalDrive.Spring, originalDrive.Damper);
            }
        }

        /// <summary>
        /// Scales mass once per slot until RestoreMass runs. massInitialized is set before the
        /// scale and validity checks, so a scale of 1 or a bad mass is not retried every tick.
        /// Example: 4 kg at scale 1.5 becomes 6 kg, and the inertia tensor is multiplied by the
        /// same 1.5.
        /// </summary>
        internal void ApplyMass()
        {
            if (massInitialized || !CanMove(Body)) return;
            massInitialized = true;

            float scale = Settings.MassScale;
            if (Mathf.Approximately(scale, 1f)) return;

            originalMass = Body.mass;
            originalInertia = Body.inertiaTensor;
            // A non-finite or non-positive mass, or a non-finite inertia, leaves the body
            // untouched and massChanged false.
            if (!float.IsFinite(originalMass) || originalMass <= 0f || !Finite(originalInertia)) return;

            appliedMass = originalMass * scale;
            appliedInertia = originalInertia * scale;
            massChanged = true;
            Body.mass = appliedMass;
            Body.inertiaTensor = appliedInertia;
        }

        /// <summary>
        /// Writes the originals back only while the body still carries the applied values, within
        /// 0.01 on inertia because 0.0001 is a squared distance, so a mass set elsewhere in the
        /// meantime is kept. The flags clear either way, so the next ApplyMass reads the mass
        /// afresh.
        /// </summary>
        internal void RestoreMass()
        {
            if (massChanged && Body != null && Mathf.Approximately(Body.mass, appliedMass) &&
                (Body.inertiaTensor - appliedInertia).sqrMagnitude < 0.0001f)
            {
                Body.mass = originalMass;
                Body.inertiaTensor = originalInertia;
            }
            massChanged = false;
            massInitialized = false;
        }
    }

    private readonly PuppetMaster puppet;
    private readonly BehaviourBaseNav behaviour;
    private readonly BodySlot[] bodies;
    /// <summary>
    /// Keyed by the muscle's Pointer so the per-muscle drive hooks can find their slot without a
    /// search.
    /// </summary>
    private readonly Dictionary<nint, BodySlot> bodyLookup;
    private readonly BodySlot hips, chest, head;
    /// <summary>
    /// Each array holds at most two entries and may hold fewer. ApplyStep needs exactly two feet.
    /// </summary>
    private readonly BodySlot[] feet, hands;
    /// <summary>
    /// Rigidbody ids of this rig. Collisions, overlaps and raycasts skip these so the NPC never
    /// reacts to or stands on itself.
    /// </summary>
    private readonly HashSet<int> ownBodies;
    /// <summary>
    /// Muscle count captured at creation; if it differs later, Tick treats the rig as rebuilt.
    /// </summary>
    private readonly int muscleCount;
    private readonly ReactionModel reaction = new();
    private readonly HitRecoil recoil = new();
    private readonly RecoveryPlanner recovery = new();
    private readonly PushDetector push = new();
    /// <summary>
    /// Preallocated buffers for the NonAlloc queries. A query that fills a buffer is treated as
    /// giving no result.
    /// </summary>
    private readonly Il2CppReferenceArray<Collider> nearby = new(32);
    private readonly Il2CppStructArray<RaycastHit> rayHits = new(16);
    internal string Status { get; private set; } = "Ready";
    /// <summary>
    /// support is the average ground point under grounded feet. supportVelocity is the average
    /// velocity of the ground at those points, so a moving platform is not read as the NPC's own
    /// motion.
    /// </summary>
    private Vector3 support, supportVelocity, impactDirection;
    private bool grounded, fallTriggered;
    private float airborneSeconds;
    private float nextGroundCheck;
    /// <summary>
    /// activeStep is the feet index of the foot in an ongoing step, or -1. stepFoot remembers the
    /// last chosen foot for StepPlanner.
    /// </summary>
    private int stepFoot = -1, activeStep = -1;
    private float nextStep, stepStartTime;
    private Vector3 stepStart, stepEnd;
    private Transform stepSurface;
    private Rigidbody stepPlatform;
    /// <summary>
    /// Step endpoints kept in the landing surface's local space so a moving surface carries the
    /// planned step with it.
    /// </summary>
    private Vector3 stepStartLocal, stepEndLocal;
    /// <summary>
    /// Gate for the three drive hooks. Tick sets it after all safety checks pass, and Suspend
    /// clears it.
    /// </summary>
    private bool motorsAllowed;
    private int motorCalls, motorChanges, recoilCount;
    private int mappingCalls;
    private BodySlot recoilBody;
    private Vector3 recoilDirection;
    private float testAt = -1f;
    /// <summary>
    /// Ground points under the first and second grounded foot. With one grounded foot, both hold
    /// the same point.
    /// </summary>
    private Vector3 firstSupport, secondSupport;
    /// <summary>
    /// The lowest dynamic friction among the supporting surfaces. ProbeSupport resets it to 1, and
    /// a surface without a physics material counts as 0.6.
    /// </summary>
    private float supportFriction = 0.6f;
    private int supportCount, stumbleCount, getUpCount;
    /// <summary>
    /// knockdownAt is -1 when no knockdown is pending. lastKnockdown starts at -10 so the first
    /// RequestFall is not blocked by its 1.2 s cooldown.
    /// </summary>
    private float nextStumble, knockdownAt = -1f, lastKnockdown = -10f;
    private float nextThreatScan, nextThreatReaction, balanceAuthority;
    private bool wasHeld, isHeld, recovering;
    private float totalMass;
    /// <summary>
    /// The most recent accepted push from ObservePush, taken up by Tick when push.Tick reports a
    /// pending severity.
    /// </summary>
    private int pushIndex, pushCount, contactSamples;
    private Vector3 pushDirection;
    internal PuppetMaster Puppet => puppet;
    /// <summary>
    /// The mass total includes kinematic bodies, unlike the total that Tick computes.
    /// </summary>
    internal string Description => $"{puppet.name} ({bodies.Length} bodies, {feet.Length} feet, {hands.Length} hands, {bodies.Where(b => b.Body != null).Sum(b => b.Body.mass):F1} kg)";
    internal IEnumerable<nint> MusclePointers => bodyLookup.Keys;
    internal IEnumerable<int> BodyIds => ownBodies;
    internal string MotorStatus => $"motor calls={motorCalls}; modified={motorChanges}; mapping calls={mappingCalls}; hit flinches={recoilCount}; contact samples={contactSamples}; pushes={pushCount}; stumbles={stumbleCount}; get-ups requested={getUpCount}; recovery={recovery.Phase}";
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a dead or dying puppet may always get up. Otherwise the
    /// GetUp setting must be on, the NPC must not be held, and the recovery planner must not block.
    /// </summary>
    internal bool AllowGetUp => !puppet.isAlive || puppet.isKilling || Settings.GetUp && !isHeld && !recovery.BlockGetUp;
    /// <summary>
    /// Reports the chest joint's real drive. For non-Slerp modes it also lists the X and YZ angular
    /// drives that the joint uses instead.
    /// </summary>
    internal string JointStatus
    {
        get
        {
            var chestJoint = chest.Muscle.marrowJoint;
            if (chestJoint == null || !chestJoint.TryGetConfigurableJoint(out var joint) || joint == null) return "torso joint unavailable";
            var d = joint.slerpDrive;
            var text = $"torso drive mode={joint.rotationDriveMode}; actual slerp spring={d.positionSpring:F1}; damping={d.positionDamper:F1}; force={d.maximumForce:F1}";
            if (joint.rotationDriveMode != RotationDriveMode.Slerp)
            {
                var x = joint.angularXDrive; var yz = joint.angularYZDrive;
                text += $"; X spring/damping={x.positionSpring:F1}/{x.positionDamper:F1}; YZ spring/damping={yz.positionSpring:F1}/{yz.positionDamper:F1}";
            }
            return text;
        }
    }
    internal bool CanTest => IsAvailable && puppet.isAlive && !puppet.isKilling && CanMove(hips.Body);
    internal bool IsAvailable => puppet != null && puppet.isActiveAndEnabled && !puppet.hasBeenDespawned;
    /// <summary>
    /// Uses the hips' centre of mass, or the puppet transform if the hips body is gone.
    /// </summary>
    internal Vector3 Position => hips.Body != null ? hips.Body.worldCenterOfMass : puppet.transform.position;

    private NpcController(PuppetMaster puppet, BehaviourBaseNav behaviour, BodySlot[] bodies, BodySlot hips, BodySlot chest, BodySlot head, BodySlot[] feet, BodySlot[] hands)
    {
        this.puppet = puppet; this.behaviour = behaviour; this.bodies = bodies; this.hips = hips; this.chest = chest; this.head = head; this.feet = feet; this.hands = hands;
        // Maps each muscle pointer to its slot and collects every slot's rigidbody id.
        bodyLookup = bodies.ToDictionary(b => b.Muscle.Pointer);
        muscleCount = puppet.muscles.Length;
        ownBodies = new(bodies.Select(b => b.Id));
    }

    /// <summary>
    /// Returns null with a reason while the rig is not ready or not supported. Only the first
    /// behaviour that casts to BehaviourBaseNav is used, and rigs with fewer than 5 or more than 64
    /// muscles are refused.
    /// </summary>
    internal static NpcController TryCreate(PuppetMaster pm, out string reason)
    {
        reason = "waiting for muscles and behaviours";
        BehaviourBaseNav behaviour = null;
        if (pm.behaviours == null || pm.muscles == null) return null;
        foreach (var behaviourAsset in pm.behaviours)
        {
            behaviour = behaviourAsset?.TryCast<BehaviourBaseNav>();
            if (behaviour != null) break;
        }
        if (behaviour == null) { reason = "not a navigation NPC"; return null; }
        if (pm.muscles.Length < 5 || pm.muscles.Length > 64) { reason = $"unsupported muscle count {pm.muscles.Length}"; return null; }

        var slots = new List<BodySlot>();
        for (int i = 0; i < pm.muscles.Length; i++)
        {
            var muscle = pm.muscles[i];
            // Skips muscles without props or a rigidbody, and any muscle whose rigidbody is
            // already claimed. Each rigidbody gets one slot, and Index keeps the muscle's position
            // in pm.muscles.
            if (muscle == null || muscle.props == null || muscle.marrowBody == null || !muscle.marrowBody.TryGetRigidbody(out var body) || body == null ||
                slots.Any(s => s.Id == body.GetInstanceID())) continue;
            slots.Add(new(muscle, body, i));
        }

        // Works only for humanoid target animators, and returns null if the mapped muscle was
        // skipped above.
        BodySlot Mapped(HumanBodyBones bone)
        {
            if (pm.targetAnimator == null || !pm.targetAnimator.isHuman) return null;
            int index = pm.GetMuscleIndex(bone);
            return slots.FirstOrDefault(s => s.Index == index);
        }
        BodySlot Named(CoreBone bone) => slots.FirstOrDefault(s => BoneNames.Identify(s.Body.name) == bone ||
            (s.Muscle.target != null && BoneNames.Identify(s.Muscle.target.name) == bone));

        // Each role is tried in order: humanoid bone mapping, then a bone-name match on the body
        // or muscle target, then the first slot of the matching muscle group.
        var hips = Mapped(HumanBodyBones.Hips) ?? Named(CoreBone.Hips) ?? slots.FirstOrDefault(s => s.Group == Muscle.Group.Hips);
        var chest = Mapped(HumanBodyBones.Chest) ?? Mapped(HumanBodyBones.Spine) ?? Named(CoreBone.Chest) ?? slots.FirstOrDefault(s => s.Group == Muscle.Group.Spine);
        var head = Mapped(HumanBodyBones.Head) ?? Named(CoreBone.Head) ?? slots.FirstOrDefault(s => s.Group == Muscle.Group.Head);
        var feet = slots.Where(s => s.Group == Muscle.Group.Foot).Take(2).ToArray();
        var hands = slots.Where(s => s.Group == Muscle.Group.Hand).Take(2).ToArray();
        // Feet use the first two Foot-group slots. If there are not exactly two, the left and
        // right humanoid mappings are tried, dropping nulls and duplicates, so the result can have
        // 0 or 1 entries.
        if (feet.Length != 2) feet = new[] { Mapped(HumanBodyBones.LeftFoot), Mapped(HumanBodyBones.RightFoot) }.OfType<BodySlot>().Distinct().ToArray();
        if (hands.Length != 2) hands = new[] { Mapped(HumanBodyBones.LeftHand), Mapped(HumanBodyBones.RightHand) }.OfType<BodySlot>().Distinct().ToArray();
        // The three torso roles must exist and be distinct bodies; DriveLimiter caps, reaction
        // scaling and balance all treat them separately.
        if (hips == null || chest == null || head == null || hips == chest || hips == head || chest == head)
        {
            reason = "missing distinct torso bones; bodies=" + string.Join(",", slots.Select(s => s.Body.name));
            return null;
        }

        // Forcing the groups means a fallback pick still gets the torso caps and reaction weights.
        hips.Group = Muscle.Group.Hips;
        chest.Group = Muscle.Group.Spine;
        head.Group = Muscle.Group.Head;
        // A body already used as hips, chest or head cannot also act as a foot or hand.
        feet = feet.Where(f => f != hips && f != chest && f != head).ToArray();
        hands = hands.Where(h => h != hips && h != chest && h != head).ToArray();
        reason = "ready";
        return new(pm, behaviour, slots.ToArray(), hips, chest, head, feet, hands);
    }

    /// <summary>
    /// Returns true only for a hit outside the debounce window. Foot hits below 0.25 are dropped
    /// before scaling. Severity is then scaled by Settings.Reaction, clamped to 0–1, and dropped at
    /// or below 0.02. A repeat hit within 0.08 s still raises the body's Shock, but reaches the
    /// reaction model only if it beats reaction.Shock, and it does not move LastHit.
    /// </summary>
    internal bool Hit(int index, float severity, Vector3 direction, bool addRecoil = false)
    {
        if (!puppet.isAlive || puppet.isKilling || !float.IsFinite(severity)) return false;
        var s = Array.Find(bodies, s => s.Index == index);
        if (s == null || !CanMove(s.Body)) return false;
        if (s.Group == Muscle.Group.Foot && severity < 0.25f) return false;
        severity = Mathf.Clamp01(severity * Settings.Reaction);
        if (severity <= 0.02f) return false;
        bool debounced = Time.time - s.LastHit < 0.08f;
        s.Shock = Mathf.Max(s.Shock, severity);
        if (!debounced || severity > reaction.Shock)
        {
            reaction.Hit(severity); recovery.Hit();
            if (!debounced) s.LastHit = Time.time;
            if (Settings.Stumbling)
            {
                // Example: raw severity 0.5 with Reaction 2 clamps to 1.0, which is at least 0.82
                // and marks a knockdown. During GetUp, 0.45 is enough. Tick acts on the mark only
                // within 0.15 s.
                if (severity >= 0.82f ||
                    severity >= 0.45f && behaviour.locoState == BehaviourBaseNav.LocoState.GetUp)
                    knockdownAt = Time.time;
            }
        }
        if (Finite(direction) && direction.sqrMagnitude > 0.001f) impactDirection = direction.normalized;
        if (addRecoil && recoil.Queue(severity, Time.time))
        {
            // Hip hits put the flinch on the chest instead of the hips.
            recoilBody = s.Group == Muscle.Group.Hips ? chest : s;
            recoilDirection = Finite(direction) ? direction : Vector3.zero;
        }
        return !debounced;
    }
    internal void TestReaction() { testAt = Time.time + 1f; }

    /// <summary>
    /// Called per collision by a body's contact relay; every call is counted, even rejected ones.
    /// Pushes are only read while grounded and walking or running, and contacts with the rig's own
    /// bodies are ignored. Severity uses the impulse across the gravity plane, the total mass from
    /// the last Tick, the relative speed, and how much the first contact normal faces up.
    /// </summary>
    internal void ObservePush(int bodyId, Collision collision)
    {
        contactSamples++;
        if (!motorsAllowed || !grounded || isHeld || !puppet.isAlive || puppet.isKilling ||
            (behaviour.locoState != BehaviourBaseNav.LocoState.Walk && behaviour.locoState != BehaviourBaseNav.LocoState.Run) ||
            collision.contactCount == 0) return;
        var body = collision.rigidbody;
        if (body != null && ownBodies.Contains(body.GetInstanceID())) return;
        var slot = Array.Find(bodies, b => b.Id == bodyId);
        if (slot == null || !CanMove(slot.Body)) return;
        Vector3 up = Physics.gravity.sqrMagnitude > 0.1f ? -Physics.gravity.normalized : Vector3.up;
        var tangential = Vector3.ProjectOnPlane(collision.impulse, up);
        float severity = PushDetector.Severity(tangential.magnitude, totalMass, Time.fixedDeltaTime,
            collision.relativeVelocity.magnitude, Vector3.Dot(collision.GetContact(0).normal, up));
        if (!push.Observe(severity)) return;
        pushIndex = slot.Index;
        // A later accepted push overwrites the index and direction until Tick takes them.
        pushDirection = tangential;
    }

    /// <summary>
    /// Only foot or leg slots can trip. Trips share the 0.7 s nextStumble cooldown with the
    /// stability stumbles in Tick, and they count only when Hit accepts them as new.
    /// </summary>
    internal void Trip(int index, float severity, Vector3 direction)
    {
        if (!Settings.Stumbling || !grounded || isHeld || Time.time < nextStumble ||
            behaviour.locoState != BehaviourBaseNav.LocoState.Walk && behaviour.locoState != BehaviourBaseNav.LocoState.Run) return;
        var slot = Array.Find(bodies, b => b.Index == index);
        if (slot == null || (slot.Group != Muscle.Group.Foot && slot.Group != Muscle.Group.Leg)) return;
        if (!Hit(index, severity, direction)) return;
        nextStumble = Time.time + 0.7f; stumbleCount++;
    }

    /// <summary>
    /// Per-muscle motor hook. Calls are always counted, and only the first modification is logged.
    /// </summary>
    internal void AdjustDrive(Muscle muscle, ref float weight, ref float spring, ref float damper)
    {
        motorCalls++;
        if (!motorsAllowed || !puppet.isAlive || puppet.isKilling ||
            !bodyLookup.TryGetValue(muscle.Pointer, out var slot)) return;
        float before = spring, beforeDamper = damper;
        if (!slot.AdjustDrive(ref weight, ref spring, ref damper)) return;
        motorChanges++;
        if (motorChanges == 1)
            MainMod.Log($"Motor response active on {slot.Group}: spring argument {before:F0} -> {spring:F1}, damping {beforeDamper:F0} -> {damper:F1}.");
    }

    /// <summary>
    /// Pulls the mapping toward 1 using influence times 3, so an influence of 1/3 or more gives
    /// full mapping. Example: mapping 0.4 with influence 0.1 gives t=0.3 and 0.4+0.6×0.3=0.58. The
    /// Max keeps a mapping above 1 from being lowered.
    /// </summary>
    internal void AdjustMapping(Muscle muscle, ref float mapping)
    {
        mappingCalls++;
        if (!motorsAllowed || !puppet.isAlive || puppet.isKilling || !bodyLookup.TryGetValue(muscle.Pointer, out var slot) ||
            slot.MotorInfluence <= 0f) return;
        mapping = Mathf.Max(mapping, Mathf.Lerp(mapping, 1f, Mathf.Clamp01(slot.MotorInfluence * 3f)));
    }

    /// <summary>
    /// Runs the LimitFinalDrive pass for this muscle under the same gates as AdjustDrive.
    /// </summary>
    internal void FinalizeDrive(Muscle muscle)
    {
        if (motorsAllowed && puppet.isAlive && !puppet.isKilling && bodyLookup.TryGetValue(muscle.Pointer, out var slot))
            slot.LimitFinalDrive();
    }

    /// <summary>
    /// Per-physics-step update. It bails out on rig change, death, a hold without grab reactions,
    /// bad core bodies, or bad timestep and geometry. It then senses ground, centre of mass and
    /// stability, raises reactions, runs recovery, sets motor influences, and applies recoil,
    /// balance, steps and hand forces in that order.
    /// </summary>
    internal void Tick()
    {
        if (puppet.muscles == null || puppet.muscles.Length != muscleCount || behaviour == null)
        {
            Status = "Rig changed; rediscovering";
            // The controller removes itself from the registry so the rig can be discovered again.
            NpcRegistry.Remove(puppet);
            return;
        }

        // The NPC counts as held if the registry reports any one of its bodies held.
        bool held = false;
        foreach (var b in bodies)
            if (b.Body != null) held |= NpcRegistry.IsHeld(b.Id);
        bool running = puppet.isAlive && !puppet.isKilling && !puppet.isFrozen &&
                      puppet.mode == PuppetMaster.Mode.Active && behaviour.health != null && behaviour.health.cur_hp > 0f;
        // Full Restore, including mass, whenever the puppet cannot act.
        if (!running) { Restore(); Status = "Dead, frozen, inactive, or no health"; return; }
        isHeld = held;
        if (held && !Settings.GrabReactions)
        {
            // Suspend clears isHeld, so it is set again afterwards for AllowGetUp and ObservePush.
            // Mass scaling is kept while held.
            Suspend();
            isHeld = true;
            Status = "Player is holding this NPC";
            return;
        }
        if (!CanMove(hips.Body) || !CanMove(head.Body)) { Restore(); Status = "Core rigidbody unavailable or kinematic"; return; }
        // Both calls are cheap to repeat: mass is applied once per slot, and relays are only
        // re-enabled.
        foreach (var b in bodies) { b.ApplyMass(); b.EnableContacts(); }
        motorsAllowed = true;
        // The first tick of a new hold gives a fixed 0.35 reaction, scaled by the setting.
        if (held && !wasHeld) reaction.Hit(0.35f * Settings.Reaction);
        wasHeld = held;
        if (recoil.Expire(Time.time)) recoilBody = null;

        // A test hit from TestReaction lands on the chest, aimed away from the player, with
        // recoil.
        if (testAt >= 0 && Time.time >= testAt)
        {
            testAt = -1f;
            var away = Vector3.ProjectOnPlane(Position - NpcRegistry.PlayerPosition, Vector3.up);
            Hit(chest.Index, ReactionModel.DamageSeverity(3.5f), away.normalized, true);
        }

        float dt = Time.fixedDeltaTime;
        // A timestep outside (0, 0.1] seconds skips the update and undoes all changes.
        if (!float.IsFinite(dt) || dt <= 0f || dt > 0.1f) { Restore(); return; }

        Vector3 up = Physics.gravity.sqrMagnitude > 0.1f ? -Physics.gravity.normalized : Vector3.up;
        var axis = head.Body.worldCenterOfMass - hips.Body.worldCenterOfMass;
        if (!Finite(axis) || axis.sqrMagnitude < 0.01f) { Restore(); return; }
        // 1 when the hips-to-head axis points straight up, 0 when it lies flat.
        float alignment = Vector3.Dot(axis.normalized, up);
        // The ground is probed at most every 0.065 s; grounded and the support values carry over
        // between probes.
        if (Time.time >= nextGroundCheck) { nextGroundCheck = Time.time + 0.065f; ProbeSupport(up); }
        if (grounded)
        {
            airborneSeconds = 0f; fallTriggered = false;
        }
        else
        {
            airborneSeconds += dt;
            // A fall reaction starts after 0.18 s airborne while dropping faster than 1.8 m/s.
            // While the drop continues, it is renewed with 0.3 whenever more than 0.4 s have
            // passed since the last hit.
            if (!fallTriggered && airborneSeconds > 0.18f && Vector3.Dot(hips.Body.velocity, up) < -1.8f)
            {
                reaction.Hit(Mathf.Clamp01(0.55f * Settings.Reaction));
                fallTriggered = true;
            }
            else if (fallTriggered && reaction.TimeSinceHit > 0.4f && Vector3.Dot(hips.Body.velocity, up) < -1.8f)
                reaction.Hit(0.3f * Settings.Reaction);
        }

        // Mass-weighted centre and velocity over non-kinematic bodies only.
        var com = Vector3.zero; var velocity = Vector3.zero; float total = 0;
        foreach (var b in bodies)
        {
            if (b.Body == null || b.Body.isKinematic) continue;
            float m = b.Body.mass; com += b.Body.worldCenterOfMass * m; velocity += b.Body.velocity * m; total += m;
        }
        if (total <= 0f || !float.IsFinite(total)) { Restore(); return; }
        totalMass = total;
        com /= total; velocity /= total;
        if (!Finite(com) || !Finite(velocity)) { Restore(); return; }

        var relativeVelocity = velocity - supportVelocity;
        var horizontalVelocity = Vector3.ProjectOnPlane(relativeVelocity, up);
        float horizontalSpeed = horizontalVelocity.magnitude;
        // Support error is measured at the centre of mass predicted 0.12 s ahead.
        float error = SupportError(com + horizontalVelocity * 0.12f, up);
        var stability = StabilityModel.Evaluate(grounded, alignment, error, horizontalSpeed, supportFriction);
        bool walking = behaviour.locoState == BehaviourBaseNav.LocoState.Walk ||
            behaviour.locoState == BehaviourBaseNav.LocoState.Run;
        float pushed = push.Tick(dt);
        if (Settings.Stumbling && walking && grounded && !held && pushed > 0f && Hit(pushIndex, pushed, pushDirection))
            pushCount++;
        if (Settings.Stumbling && walking && !held && Time.time >= nextStumble && stability.Risk > 0.65f)
        {
            // Only a severe loss of support becomes an animation reaction.
            reaction.Hit((0.3f + 0.35f * stability.Risk) * Settings.Reaction);
            stumbleCount++;
            nextStumble = Time.time + 0.7f;
        }
        // Falls come from a knockdown marked within 0.15 s, or from walking while grounded with
        // alignment below 0.42, a tilt of about 65 degrees from up.
        if (!held && Settings.Stumbling && ((knockdownAt >= 0f && Time.time - knockdownAt <= 0.15f) || (walking && grounded && alignment < 0.42f)))
            RequestFall();
        // A knockdown mark lasts for a single tick.
        knockdownAt = -1f;
        if (!Settings.GetUp && behaviour.locoState == BehaviourBaseNav.LocoState.GetUp) RequestFall();
        UpdateRecovery(dt, held, up);

        // Recomputed because RequestFall and UpdateRecovery may have switched the locomotion
        // state.
        walking = behaviour.locoState == BehaviourBaseNav.LocoState.Walk ||
            behaviour.locoState == BehaviourBaseNav.LocoState.Run;
        if (!held && Settings.Threats && Settings.Reaction > 0f) CheckMovingObjects();
        reaction.Tick(dt, running, grounded, false, alignment, Settings.Recovery);
        foreach (var b in bodies)
        {
            // Body shock starts decaying 0.2 s after its last hit, falling by dt/Recovery per
            // tick. Example: with Recovery 2, a shock of 1 takes 2 s to reach 0.
            if (Time.time - b.LastHit > 0.2f) b.Shock = Mathf.Max(0f, b.Shock - dt / Settings.Recovery);
            if (b.Body == null) continue;
            float passive = Settings.ActiveRagdoll && walking ? b.Group switch
            {
                Muscle.Group.Arm or Muscle.Group.Hand => 0.1f,
                Muscle.Group.Spine => 0.06f,
                Muscle.Group.Head => 0.035f,
                _ => 0f
            } : 0f;
            // While falling or staggering, limbs get at least 0.3, legs and feet 0.18, and hips
            // nothing.
            if (Settings.ActiveRagdoll && !held && (behaviour.locoState == BehaviourBaseNav.LocoState.Fall ||
                behaviour.locoState == BehaviourBaseNav.LocoState.Stagger))
                passive = Mathf.Max(passive, b.Group == Muscle.Group.Hips ? 0f :
                    b.Group is Muscle.Group.Leg or Muscle.Group.Foot ? 0.18f : 0.3f);
            // Influence is the largest of the passive value, the group-weighted reaction shock and
            // the body's own shock; legs and hips only react through their own shock. Recovering
            // arms get at least 0.6. Bodies with nothing active are restored.
            if (reaction.Shock > 0f || passive > 0f || recovering)
            {
                float reactionInfluence = b.Group switch
                {
                    Muscle.Group.Arm or Muscle.Group.Hand => reaction.Shock,
                    Muscle.Group.Head => reaction.Shock * 0.3f,
                    Muscle.Group.Spine => reaction.Shock * 0.45f,
                    _ => 0f
                };
                b.MotorInfluence = Mathf.Clamp01(Mathf.Max(passive, Mathf.Max(reactionInfluence, b.Shock)));
                if (recovering && (b.Group == Muscle.Group.Arm || b.Group == Muscle.Group.Hand))
                    b.MotorInfluence = Mathf.Max(b.MotorInfluence, 0.6f);
            }
            else b.Restore();
        }

        if (!held) ApplyHitRecoil(up);

        // Example: Authority 1 and shock 0.5 give 0.675 × max(1, …) = 0.675, and holding
        // multiplies that by 0.35. With no shock and ActiveRagdoll off, the result is 0, so no
        // balance force is applied.
        balanceAuthority = stability.Authority * (1f - reaction.Shock * 0.65f) *
            Mathf.Max(Mathf.Clamp01(reaction.Shock * 4f), Settings.ActiveRagdoll ? stability.Risk : 0f) *
            (held ? 0.35f : 1f);

        Status = $"{(held ? "Grab response" : recovery.Phase)}; shock={reaction.Shock:F2}; support={supportCount}; instability={stability.Risk:F2}";
        if (balanceAuthority > 0f && (walking || held))
        {
            ApplyBalance(up, axis.normalized, com, relativeVelocity);
            if (Settings.Steps && Settings.Stumbling && !held) ApplyStep(up, com, relativeVelocity);
            else activeStep = -1;
        }
        else activeStep = -1;
        // While getting up, hands reach for the ground; otherwise they brace against the impact.
        if (recovering && !held) ApplyRecoveryHands(up);
        else ApplyBrace(up, relativeVelocity);
        // Runs after the influence loop so the stepping leg's loosening is not overwritten within
        // this tick.
        if (activeStep >= 0 && activeStep < feet.Length) LoosenStepLeg(feet[activeStep]);
    }

    /// <summary>
    /// Takes the pending flinch once per tick. When the body or direction is unusable, NaN is
    /// passed so the recoil model still consumes it.
    /// </summary>
    private void ApplyHitRecoil(Vector3 up)
    {
        var slot = recoilBody;
        recoilBody = null;
        if (slot == null || !CanMove(slot.Body)) { recoil.Consume(float.NaN, 1f); return; }

        var impact = Vector3.ProjectOnPlane(recoilDirection, up);
        // With no usable hit direction, the flinch points away from the player.
        if (impact.sqrMagnitude < 0.001f)
            impact = Vector3.ProjectOnPlane(Position - NpcRegistry.PlayerPosition, up);
        if (!Finite(impact) || impact.sqrMagnitude < 0.001f) { recoil.Consume(float.NaN, 1f); return; }
        impact.Normalize();

        // Measure speed along the impact line.
        var velocity = slot.Body.velocity - (grounded ? supportVelocity : Vector3.zero);
        // The impulse depends on the body's speed along the impact line relative to the ground.
        // VelocityChange applies it regardless of the body's mass.
        float impulse = recoil.Consume(Vector3.Dot(velocity, impact), Settings.MassScale);
        if (impulse <= 0f) return;

        slot.Body.AddForce(impact * impulse, ForceMode.VelocityChange);
        recoilCount++;
    }

    /// <summary>
    /// Ignored while held, dead, already falling, or within 1.2 s of the last request.
    /// </summary>
    private void RequestFall()
    {
        if (isHeld || Time.time - lastKnockdown < 1.2f || !puppet.isAlive || puppet.isKilling ||
            behaviour.locoState == BehaviourBaseNav.LocoState.Fall) return;
        lastKnockdown = Time.time;
        recovery.Hit();
        behaviour.SwitchLocoState(BehaviourBaseNav.LocoState.Fall, 0.8f, true);
    }

    /// <summary>
    /// Outside Fall and GetUp, recovery ticks with no support or motion and recovering is cleared.
    /// </summary>
    private void UpdateRecovery(float dt, bool held, Vector3 up)
    {
        bool fallen = behaviour.locoState == BehaviourBaseNav.LocoState.Fall;
        bool animationGettingUp = behaviour.locoState == BehaviourBaseNav.LocoState.GetUp;
        if (!fallen && !animationGettingUp)
        {
            recovery.Tick(dt, puppet.isAlive && !puppet.isKilling, held, false, 0, false, false, Settings.GetUp, 0f);
            recovering = false;
            return;
        }

        bool nearSupport = false;
        Rigidbody platform = null;
        // Support is looked for under the hips first, then the chest, then any foot. The first hit
        // supplies the platform used to make speeds relative.
        if (NearSupport(hips, up, out var support) || NearSupport(chest, up, out support))
        {
            nearSupport = true;
            platform = support.rigidbody;
        }
        else
        {
            foreach (var foot in feet)
                if (NearSupport(foot, up, out support))
                {
                    nearSupport = true;
                    platform = support.rigidbody;
                    break;
                }
        }
        // Speeds are the worst of hips, chest and head relative to the platform, and become
        // infinite if any of them cannot move.
        float speed = 0f, angularSpeed = 0f;
        MeasureRecoveryMotion(hips, platform, ref speed, ref angularSpeed);
        MeasureRecoveryMotion(chest, platform, ref speed, ref angularSpeed);
        MeasureRecoveryMotion(head, platform, ref speed, ref angularSpeed);
        if (recovery.Tick(dt, puppet.isAlive && !puppet.isKilling, held, nearSupport, speed, fallen, animationGettingUp, Settings.GetUp, angularSpeed))
        {
            behaviour.SwitchLocoState(BehaviourBaseNav.LocoState.GetUp, 0.5f, true);
            getUpCount++;
        }
        // Hand-assisted recovery runs during GetUp, or while fallen once the body has settled and
        // 0.8 s have passed since the last hit.
        recovering = Settings.GetUp && nearSupport && !held &&
            (behaviour.locoState == BehaviourBaseNav.LocoState.GetUp ||
             fallen && RecoveryPlanner.IsSettled(speed, angularSpeed) && reaction.TimeSinceHit > 0.8f);
    }

    /// <summary>
    /// Casts from 0.1 m above the body's centre down 1.2 m. It counts as support only if one of the
    /// body's own colliders lies within 0.08 m of the hit point, since 0.0064 is 0.08 squared.
    /// </summary>
    private bool NearSupport(BodySlot body, Vector3 up, out RaycastHit hit)
    {
        hit = default;
        if (body.Body == null || !Ground(body.Body.worldCenterOfMass + up * 0.1f, up, 1.2f, out hit)) return false;
        foreach (var collider in body.Colliders)
            if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy &&
                (collider.ClosestPoint(hit.point) - hit.point).sqrMagnitude <= 0.0064f) return true;
        return false;
    }

    private static void MeasureRecoveryMotion(BodySlot body, Rigidbody platform, ref float speed, ref float angularSpeed)
    {
        if (!CanMove(body.Body)) { speed = angularSpeed = float.PositiveInfinity; return; }
        var rb = body.Body;
        var pointVelocity = platform != null ? platform.GetPointVelocity(rb.worldCenterOfMass) : Vector3.zero;
        var platformSpin = platform != null ? platform.angularVelocity : Vector3.zero;
        speed = Mathf.Max(speed, (rb.velocity - pointVelocity).magnitude);
        angularSpeed = Mathf.Max(angularSpeed, (rb.angularVelocity - platformSpin).magnitude);
    }

    /// <summary>
    /// Builds a horizontal 2D basis from world right, or from forward if up is nearly parallel to
    /// right, and hands the flattened points to StabilityModel.
    /// </summary>
    private float SupportError(Vector3 predicted, Vector3 up)
    {
        var right = Vector3.ProjectOnPlane(Vector3.right, up);
        if (right.sqrMagnitude < 0.01f) right = Vector3.ProjectOnPlane(Vector3.forward, up);
        right.Normalize();
        var forward = Vector3.Cross(right, up);
        System.Numerics.Vector2 Flat(Vector3 p) => new(Vector3.Dot(p, right), Vector3.Dot(p, forward));

        return StabilityModel.SupportError(Flat(predicted), Flat(firstSupport), Flat(secondSupport), supportCount);
    }

    /// <summary>
    /// Follows the joint chain up from the foot through connectedBody, for at most three bodies. It
    /// stops at the hips, at a non-leg body, or at a missing joint, and raises each body visited to
    /// influence 0.55.
    /// </summary>
    private void LoosenStepLeg(BodySlot foot)
    {
        var current = foot;
        for (int i = 0; i < 3 && current != null && current != hips; i++)
        {
            if (current.Group != Muscle.Group.Leg && current.Group != Muscle.Group.Foot) break;
            current.MotorInfluence = Mathf.Max(current.MotorInfluence, 0.55f);
            var joint = current.Muscle.marrowJoint;
            if (joint == null || !joint.TryGetConfigurableJoint(out var config) || config == null ||
                config.connectedBody == null) break;
            int parentId = config.connectedBody.GetInstanceID();
            current = bodies.FirstOrDefault(b => b.Id == parentId);
        }
    }

    /// <summary>
    /// Each free hand looking 0.65 m down from 0.25 m above itself is pulled to 4.5 cm above the
    /// ground, moving with the ground's velocity.
    /// </summary>
    private void ApplyRecoveryHands(Vector3 up)
    {
        foreach (var hand in hands)
            if (CanMove(hand.Body) && !NpcRegistry.IsHeld(hand.Id))
            {
                var origin = hand.Body.worldCenterOfMass + up * 0.25f;
                if (!Ground(origin, up, 0.65f, out var ground)) continue;
                var platformVelocity = ground.rigidbody != null ? ground.rigidbody.GetPointVelocity(ground.point) : Vector3.zero;
                PullLimb(hand.Body, chest.Body, ground.point + up * 0.045f, platformVelocity, 70f, 8f, 35f, Settings.Brace);
            }
    }

    /// <summary>
    /// Scans at most every 0.15 s, and not within 0.65 s of the last threat reaction. Bodies are
    /// skipped if they are the rig's own, lighter than 0.2 kg, part of another muscle rig, or part
    /// of the player. The mask leaves out layer 2. A threat must be approaching and not hidden
    /// behind a different body.
    /// </summary>
    private void CheckMovingObjects()
    {
        if (Time.time < nextThreatScan || Time.time < nextThreatReaction) return;
        nextThreatScan = Time.time + 0.15f;
        var chestCenter = chest.Body.worldCenterOfMass;
        int hits = Physics.OverlapSphereNonAlloc(chestCenter, 1.5f, nearby, ~(1 << 2), QueryTriggerInteraction.Ignore);
        if (hits >= nearby.Length) return;
        for (int i = 0; i < hits; i++)
        {
            var collider = nearby[i];
            if (collider == null) continue;
            var body = collider.attachedRigidbody;
            if (body == null || ownBodies.Contains(body.GetInstanceID()) || body.mass < 0.2f) continue;
            if (collider.GetComponentInParent<MuscleCollisionBroadcaster>() != null) continue;
            if (BoneLib.Player.RigManager != null && collider.transform.IsChildOf(BoneLib.Player.RigManager.transform)) continue;

            var toward = collider.ClosestPoint(chestCenter) - chestCenter;
            var relative = body.velocity - chest.Body.velocity;
            if (!ThreatPrediction.Approaching(new(toward.x, toward.y, toward.z), new(relative.x, relative.y, relative.z))) continue;
            // The line of sight is cast slightly past the closest point, with minimumDot -1 so any
            // surface can block it.
            if (EnvironmentRay(chestCenter, toward.normalized, toward.magnitude + 0.05f, out var blocker, Vector3.zero, -1f) && blocker.rigidbody != body) continue;

            impactDirection = -toward.normalized;
            reaction.Hit(0.4f * Settings.Reaction);
            nextThreatReaction = Time.time + 0.65f;
            return;
        }
    }

    /// <summary>
    /// Each foot casts 0.36 m down from 0.12 m above its centre. Support point, friction and
    /// platform velocity are averaged or minimised over the feet that hit.
    /// </summary>
    private void ProbeSupport(Vector3 up)
    {
        int contacts = 0; supportFriction = 1f;
        firstSupport = secondSupport = support = supportVelocity = Vector3.zero;
        foreach (var foot in feet)
            if (foot.Body != null && Ground(foot.Body.worldCenterOfMass + up * 0.12f, up, 0.36f, out var g))
            {
                if (contacts == 0) firstSupport = secondSupport = g.point; else secondSupport = g.point;
                contacts++; support += g.point;
                var material = g.collider.sharedMaterial; supportFriction = Mathf.Min(supportFriction, material != null ? material.dynamicFriction : 0.6f);
                if (g.rigidbody != null) supportVelocity += g.rigidbody.GetPointVelocity(g.point);
            }
        grounded = contacts > 0;
        supportCount = contacts;
        if (contacts > 0) { support /= contacts; supportVelocity /= contacts; }
    }

    /// <summary>
    /// Accepts only surfaces whose normal has a dot of at least 0.6 with up, about 53 degrees of
    /// slope or less.
    /// </summary>
    private bool Ground(Vector3 origin, Vector3 up, float distance, out RaycastHit ground)
    {
        return EnvironmentRay(origin, -up, distance, out ground, up, 0.6f);
    }

    /// <summary>
    /// Returns the nearest hit whose normal passes the dot test and is not the rig, another muscle
    /// rig or the player. A full buffer returns false rather than risk missing the nearest hit.
    /// </summary>
    private bool EnvironmentRay(Vector3 origin, Vector3 direction, float distance,
        out RaycastHit ground, Vector3 normalReference, float minimumDot)
    {
        ground = default;
        int hits = Physics.RaycastNonAlloc(origin, direction, rayHits, distance, ~(1 << 2), QueryTriggerInteraction.Ignore);
        if (hits >= rayHits.Length) return false;
        float best = float.PositiveInfinity; bool found = false;
        for (int i = 0; i < hits; i++)
        {
            var candidate = rayHits[i];
            if (candidate.collider == null || Vector3.Dot(candidate.normal, normalReference) < minimumDot ||
                candidate.distance >= best) continue;
            var body = candidate.rigidbody;
            if (body != null && ownBodies.Contains(body.GetInstanceID())) continue;
            if (candidate.collider.GetComponentInParent<MuscleCollisionBroadcaster>() != null) continue;
            if (BoneLib.Player.RigManager != null && candidate.collider.transform.IsChildOf(BoneLib.Player.RigManager.transform)) continue;
            ground = candidate; best = candidate.distance; found = true;
        }
        return found;
    }

    private void ApplyBalance(Vector3 up, Vector3 axis, Vector3 com, Vector3 velocity)
    {
        float scale = Settings.Balance * balanceAuthority;
        if (scale <= 0f) return;
        // The desired acceleration is 8 per metre of offset toward support minus 1.5 per m/s of
        // horizontal velocity, capped at 4. Example: 0.2 m offset and 0.4 m/s give 1.6 - 0.6 =
        // 1.0.
        var desired = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(support - com, up) * 8f - Vector3.ProjectOnPlane(velocity, up) * 1.5f, 4f);
        if (!NpcRegistry.IsHeld(hips.Id)) hips.Body.AddForce(desired * scale, ForceMode.Acceleration);
        // Cross(axis, up) turns the chest back toward upright, while horizontal spin is damped;
        // the torque is capped at 12 before scaling.
        var torque = Vector3.Cross(axis, up) * 12f - Vector3.ProjectOnPlane(chest.Body.angularVelocity, up) * 1.4f;
        if (CanMove(chest.Body) && !NpcRegistry.IsHeld(chest.Id) && Finite(torque)) chest.Body.AddTorque(Vector3.ClampMagnitude(torque, 12f) * scale, ForceMode.Acceleration);
    }

    /// <summary>
    /// A step starts only with two feet, after cooldown, with shock at least 0.2 and a hit within
    /// 1.2 s. It also needs the centre predicted 0.16 s ahead to be at least 0.16 m from support.
    /// </summary>
    private void ApplyStep(Vector3 up, Vector3 com, Vector3 velocity)
    {
        if (feet.Length < 2) { activeStep = -1; return; }
        if (activeStep < 0)
        {
            if (Time.time < nextStep || reaction.Shock < 0.2f || reaction.TimeSinceHit > 1.2f) return;
            var horizontalVelocity = Vector3.ProjectOnPlane(velocity, up);
            var target = com + horizontalVelocity * 0.16f;
            // horizontalVelocity is reused here to hold the offset from support to the predicted
            // centre, which sets the step direction.
            horizontalVelocity = Vector3.ProjectOnPlane(target - support, up);
            if (horizontalVelocity.magnitude < 0.16f) return;

            // Keep reaction steps on a simple local plane.
            var right = Vector3.ProjectOnPlane(Vector3.right, up);
            if (right.sqrMagnitude < 0.01f) right = Vector3.ProjectOnPlane(Vector3.forward, up);
            right.Normalize();
            var forward = Vector3.Cross(right, up);
            System.Numerics.Vector2 Flat(Vector3 p) => new(Vector3.Dot(p, right), Vector3.Dot(p, forward));

            bool leftDynamic = CanMove(feet[0].Body) && !NpcRegistry.IsHeld(feet[0].Id);
            bool rightDynamic = CanMove(feet[1].Body) && !NpcRegistry.IsHeld(feet[1].Id);
            if (!leftDynamic || !rightDynamic) return;

            bool leftGrounded = Ground(feet[0].Body.worldCenterOfMass + up * 0.12f, up, 0.36f, out _);
            bool rightGrounded = Ground(feet[1].Body.worldCenterOfMass + up * 0.12f, up, 0.36f, out _);
            int selected = StepPlanner.ChooseFoot(Flat(feet[0].Body.worldCenterOfMass), Flat(feet[1].Body.worldCenterOfMass),
                Flat(target), leftDynamic, rightDynamic, leftGrounded, rightGrounded, stepFoot);
            if (selected < 0) return;
            stepFoot = selected;
            var body = feet[stepFoot].Body;
            // The foot that is not stepping must still be on the ground.
            if (!CanMove(body) || !Ground(feet[(stepFoot + 1) % feet.Length].Body.worldCenterOfMass + up * 0.12f, up, 0.36f, out _)) return;
            stepStart = body.worldCenterOfMass;
            // Steps are at most 0.32 m long, and their landing is looked for 0.4 m above down to
            // 0.85 m.
            var desiredEnd = stepStart + Vector3.ClampMagnitude(horizontalVelocity, 0.32f);
            if (!Ground(desiredEnd + up * 0.4f, up, 0.85f, out var ground)) return;
            stepEnd = ground.point + up * 0.09f;
            // Steps that change height by more than 0.25 m are refused.
            if (Mathf.Abs(Vector3.Dot(stepEnd - stepStart, up)) > 0.25f) return;
            stepSurface = ground.collider.transform;
            stepPlatform = ground.rigidbody;
            stepStartLocal = stepSurface.InverseTransformPoint(stepStart);
            stepEndLocal = stepSurface.InverseTransformPoint(stepEnd);
            // A step lasts 0.3 s, and the next one cannot start until 0.65 s after this one began.
            activeStep = stepFoot; stepStartTime = Time.time; nextStep = Time.time + 0.65f;
        }
        float phase = (Time.time - stepStartTime) / 0.3f;
        if (phase >= 1f) { activeStep = -1; return; }
        var stepping = feet[activeStep].Body;
        var supportFoot = feet[(activeStep + 1) % feet.Length].Body;
        if (stepSurface == null || !stepSurface.gameObject.activeInHierarchy || !CanMove(stepping) ||
            !CanMove(supportFoot) || NpcRegistry.IsHeld(feet[activeStep].Id) || !Ground(supportFoot.worldCenterOfMass + up * 0.12f, up, 0.36f, out _)) { activeStep = -1; return; }
        stepStart = stepSurface.TransformPoint(stepStartLocal);
        stepEnd = stepSurface.TransformPoint(stepEndLocal);
        // The step is also abandoned if the foot is more than 0.6 m from the landing (0.36
        // squared) or the landing is no longer on the same surface.
        if (!Finite(stepEnd) || (stepEnd - stepping.worldCenterOfMass).sqrMagnitude > 0.36f ||
            !Ground(stepEnd + up * 0.15f, up, 0.32f, out var awayGround) ||
            awayGround.collider.transform != stepSurface) { activeStep = -1; return; }
        // The foot moves along a straight line with a sine lift peaking at 0.09 m mid-step.
        var footTarget = Vector3.Lerp(stepStart, stepEnd, phase) + up * (Mathf.Sin(phase * Mathf.PI) * 0.09f);
        var platformVelocity = stepPlatform != null ? stepPlatform.GetPointVelocity(footTarget) : Vector3.zero;
        PullLimb(stepping, hips.Body, footTarget, platformVelocity, 100f, 9f, 24f, balanceAuthority);
    }

    /// <summary>
    /// Strength is the brace setting times twice the shock, clamped. Hands face against the impact,
    /// or along travel while Bracing and moving faster than about 0.45 m/s, or else along the NPC's
    /// facing.
    /// </summary>
    private void ApplyBrace(Vector3 up, Vector3 velocity)
    {
        float scale = Settings.Brace * Mathf.Clamp01(reaction.Shock * 2f);
        if (scale <= 0f) return;
        var chestBody = chest.Body;
        var direction = Vector3.ProjectOnPlane(-impactDirection, up);
        if (reaction.Phase == ReactionPhase.Bracing && Vector3.ProjectOnPlane(velocity, up).sqrMagnitude > 0.2f)
            direction = Vector3.ProjectOnPlane(velocity, up);
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.ProjectOnPlane(behaviour.transform.forward, up);
        if (direction.sqrMagnitude < 0.01f) return;
        direction.Normalize();
        var lateral = Vector3.Cross(up, direction).normalized;
        foreach (var hand in hands)
        {
            var body = hand.Body;
            if (body == null || NpcRegistry.IsHeld(hand.Id)) continue;
            // Each hand keeps to its own side of the chest.
            float side = Vector3.Dot(body.worldCenterOfMass - chestBody.worldCenterOfMass, lateral) >= 0 ? 1f : -1f;
            var target = reaction.Phase == ReactionPhase.Bracing
                ? chestBody.worldCenterOfMass + direction * 0.35f + lateral * (side * 0.23f) - up * 0.1f
                : head.Body.worldCenterOfMass + direction * 0.22f + lateral * (side * 0.20f) - up * 0.10f;
            // If a near-vertical wall lies within 0.75 m, the hand is placed 6 cm off its surface
            // instead.
            if (Settings.Walls && EnvironmentRay(chestBody.worldCenterOfMass + lateral * (side * 0.2f), direction,
                0.75f, out var wall, up, -1f) && Mathf.Abs(Vector3.Dot(wall.normal, up)) < 0.5f)
                target = wall.point + wall.normal * 0.06f;
            PullLimb(body, chestBody, target, chestBody.velocity, 80f, 8f, 45f, scale);
        }
    }

    /// <summary>
    /// Spring-damper pull toward the target, capped at cap per unit mass, then scaled by the limb's
    /// mass and by strength clamped to 0–1.5. An equal and opposite force on the torso keeps the
    /// pair's total momentum. Example: 0.2 m away with spring 80 gives 16, times 1 kg gives 16 N.
    /// </summary>
    private static void PullLimb(Rigidbody limb, Rigidbody torso, Vector3 target, Vector3 targetVelocity, float spring, float damping, float cap, float strength)
    {
        if (!CanMove(limb) || !CanMove(torso) || NpcRegistry.IsHeld(limb.GetInstanceID()) || NpcRegistry.IsHeld(torso.GetInstanceID())) return;
        var force = (target - limb.worldCenterOfMass) * spring - (limb.velocity - targetVelocity) * damping;
        if (!Finite(force)) return;
        var delta = Vector3.ClampMagnitude(force, cap) * (limb.mass * Mathf.Clamp(strength, 0f, 1.5f));
        limb.AddForce(delta, ForceMode.Force);
        torso.AddForce(-delta, ForceMode.Force);
    }

    /// <summary>
    /// Movable means present, non-kinematic, active, and with finite velocities.
    /// </summary>
    private static bool CanMove(Rigidbody body) => body != null && !body.isKinematic && body.gameObject.activeInHierarchy && Finite(body.velocity) && Finite(body.angularVelocity);
    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    /// <summary>
    /// Resets all models, timers and step state, and restores each slot's drive. Mass scaling is
    /// left applied and contact relays are only disabled.
    /// </summary>
    private void Suspend()
    {
        motorsAllowed = false;
        reaction.Reset(); recovery.Reset(); recoil.Reset(); push.Reset();
        recoilBody = null; activeStep = -1; stepSurface = null; stepPlatform = null; testAt = -1f;
        grounded = false; wasHeld = isHeld = recovering = false; supportCount = 0;
        knockdownAt = -1f; fallTriggered = false; airborneSeconds = 0f; nextGroundCheck = 0f;
        foreach (var b in bodies)
        {
            b.Shock = 0f;
            b.Restore();
            if (b.ContactRelay != null) b.ContactRelay.enabled = false;
        }
    }

    /// <summary>
    /// Like Suspend, and also puts scaled masses back.
    /// </summary>
    internal void Restore()
    {
        Suspend();
        foreach (var b in bodies) b.RestoreMass();
    }

    /// <summary>
    /// The finally block removes the contact relays even if Restore throws.
    /// </summary>
    internal void Release()
    {
        try { Restore(); }
        finally
        {
            foreach (var b in bodies)
            {
                if (b.ContactRelay == null) continue;
                b.ContactRelay.enabled = false;
                b.ContactRelay.BodyId = 0;
                UnityEngine.Object.Destroy(b.ContactRelay);
                b.ContactRelay = null;
            }
        }
    }
}

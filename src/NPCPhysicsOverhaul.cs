/*
 * Adds physical hit reactions to ragdoll-driven NPCs through game hooks and Harmony patches.
 * Damage, attack and collision patches turn each event into a severity and pass it to NpcRegistry
 * as a hit or a trip. Muscle drive and mapping patches let the registry rewrite motor arguments,
 * with DriveLimiter supplying the capped values, and RecoveryPatch can hold back the GetUp state.
 * MainMod registers the injected type, loads settings and wires lifecycle hooks that clear or
 * remove registry entries. The disable, destroy and respawn patches remove a PuppetMaster's entry
 * the same way.
 */
using System;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(NpcPhysics.MainMod), "NPC Physics Overhaul", "1.1.0", null)]

namespace NpcPhysics;
/// <summary>
/// Strips every character that is not a letter or digit, lowercases the rest and removes at most
/// one rig prefix before matching, so "mixamorig:Spine1" becomes "spine1" and maps to Chest;
/// unmatched or blank names give Unknown.
/// </summary>
internal static class BoneNames { internal static CoreBone Identify(string name) { if (string.IsNullOrWhiteSpace(name)) return CoreBone.Unknown; string key = new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()); foreach (string p in new[] { "mixamorig", "bip001", "bip01" }) if (key.StartsWith(p, StringComparison.Ordinal)) { key = key[p.Length..]; break; } return key switch { "hips" or "hip" or "pelvis" or "pelvism" or "rootm" => CoreBone.Hips, "chest" or "chestm" or "upperchest" or "spine" or "spinem" or "spine1" or "spine2" or "spine01" or "spine02" => CoreBone.Chest, "head" or "headm" => CoreBone.Head, _ => CoreBone.Unknown }; } }
internal readonly record struct DriveArguments(float Weight, float Spring, float Damper);
internal readonly record struct DriveFactors(float Weight, float Damper, float AddedDamper, float Force);
internal readonly record struct DriveCaps(float Spring, float Damper, float Force);

internal static class DriveLimiter
{
    /// <summary>
    /// Presets rise from Arms to Legs, so lower-body drives may keep far stronger spring, damper
    /// and force than arms.
    /// </summary>
    internal static readonly DriveCaps Arms = new(12f, 1.5f, 5f), Head = new(30f, 3f, 15f), Spine = new(100f, 8f, 80f), Legs = new(180f, 14f, 100f);
    /// <summary>
    /// Lowers weight, spring and damper so that, once multiplied by the factors, they stay within
    /// the caps scaled by influence; each value is only ever reduced, never raised.
    /// </summary>
    internal static DriveArguments Limit(DriveArguments original, DriveFactors factors, DriveCaps caps, float influence)
    {
        // Any NaN, infinite or negative input, or a non-positive influence, returns the original
        // arguments unchanged.
        if (!float.IsFinite(influence) || influence <= 0f || !Valid(original.Weight) || !Valid(original.Spring) || !Valid(original.Damper) || !Valid(factors.Weight) || !Valid(factors.Damper) || !Valid(factors.AddedDamper) || !Valid(factors.Force)) return original;
        double blend = Math.Clamp(influence, 0f, 1f);
        // Influence above 1 is clamped, and smaller influence loosens the caps: with Arms at
        // influence 0.5 the spring cap becomes 12/0.25 = 48, the damper cap 3 and the force cap
        // 10.
        double springCap = caps.Spring / (blend * blend), damperCap = caps.Damper / blend, forceCap = caps.Force / blend;
        double strength = original.Weight, forceFactor = (double)factors.Weight * factors.Force;
        // Strength is cut so weight × factor weight × factor force fits the force cap; with force
        // cap 10, factor weight 2 and factor force 10, a weight of 1 drops to 0.5.
        if (forceFactor > 0) strength = Math.Min(strength, forceCap / forceFactor);
        double springFactor = strength * factors.Weight;
        double spring = springFactor > 0 ? Math.Min(original.Spring, springCap / springFactor) : original.Spring;
        // AddedDamper is taken out of the cap first; if it already exceeds the cap the damper
        // becomes 0.
        double damper = factors.Damper > 0f ? Math.Min(original.Damper, Math.Max(0, damperCap - factors.AddedDamper) / factors.Damper) : original.Damper;
        return new((float)strength, (float)spring, (float)damper);
    }
    static bool Valid(float value) => float.IsFinite(value) && value >= 0f;
    /// <summary>
    /// Applies the same influence-scaled caps to final drive values; only NaN or negative fields
    /// reject the input, so an infinite field is clamped to its cap.
    /// </summary>
    internal static DriveCaps LimitFinal(DriveCaps current, DriveCaps caps, float influence)
    {
        if (!float.IsFinite(influence) || influence <= 0f || float.IsNaN(current.Spring) || current.Spring < 0 || float.IsNaN(current.Damper) || current.Damper < 0 || float.IsNaN(current.Force) || current.Force < 0) return current;
        float blend = Math.Clamp(influence, 0f, 1f);
        return new(Math.Min(current.Spring, caps.Spring / (blend * blend)), Math.Min(current.Damper, caps.Damper / blend), Math.Min(current.Force, caps.Force / blend));
    }
}

/// <summary>
/// Holds at most one pending recoil severity, with spacing between queued hits and a short expiry.
/// </summary>
internal sealed class HitRecoil {
    float pending, lastQueued = float.NegativeInfinity;
    /// <summary>
    /// Hits within 0.2 s of the last accepted one are refused, and an accepted one replaces the
    /// pending value rather than adding to it; the negative-infinity start lets the first hit
    /// through.
    /// </summary>
    internal bool Queue(float severity, float now) { if (!float.IsFinite(severity) || severity <= 0f || !float.IsFinite(now) || now - lastQueued < .2f) return false; pending = Math.Clamp(severity, 0f, 1f); lastQueued = now; return true; }
    /// <summary>
    /// Reads and clears the pending value in one call; with severity 1, a divisor of 1 and speed 2,
    /// the result is min(0.8, 0.8, 0.5) = 0.5, and it is 0 once speed reaches 2.5.
    /// </summary>
    internal float Consume(float speed, float mass = 1f) { float s = pending; pending = 0; return s <= 0f || !float.IsFinite(speed) ? 0f : Math.Min(Math.Min((.15f + s * .65f) / ReactionModel.Safe(mass, 1f, .5f, 1.5f), .8f), Math.Max(0f, 2.5f - speed)); }
    internal void Reset() { pending = 0; lastQueued = float.NegativeInfinity; }
    /// <summary>
    /// Returns true only when it drops a pending value older than 0.15 s.
    /// </summary>
    internal bool Expire(float now) { if (pending <= 0f || now - lastQueued <= .15f) return false; pending = 0; return true; }
}

public sealed class MainMod : MelonMod
{
    /// <summary>
    /// Set in OnInitializeMelon; Log uses it, so logging before initialization would fail.
    /// </summary>
    internal static MainMod Instance = null!;
    internal const string Build = "2026-10-15"; private bool menuCreated;
    public override void OnInitializeMelon()
    {
        Instance = this;
        // Il2CppInterop needs an injected type registered before any instance of it is created.
        ClassInjector.RegisterTypeInIl2Cpp<PushContactRelay>();
        Settings.Initialize();
        Hooking.OnLevelLoading += OnLevelLoading;
        Hooking.OnNPCKillStart += OnKillStart;
        Hooking.OnNPCBrainResurrected += OnResurrected;
        Log($"Version 1.1.0, build {Build} ready. Enabled={Settings.Enabled}; weight={Settings.WeightPercent:F0}%; recovery={Settings.Recovery:F2}s. Open BoneMenu > NPC Physics Overhaul.");
        if (!Settings.Enabled) Log("The saved Enabled setting is OFF. Turn it on in BoneMenu for reactions.");
        if (Settings.Recovery < .8f) Log("Saved recovery is very short. Choose Use recommended settings in BoneMenu for a longer reaction.");
    }
    public override void OnUpdate()
    {
        // Retried every frame until the BoneMenu root page exists; a failed attempt also sets the
        // flag, so the warning is logged once and creation is not retried.
        if (!menuCreated && PageReady())
            try { Settings.CreateMenu(); menuCreated = true; }
            catch (Exception e) { LoggerInstance.Warning("Menu unavailable: " + e.Message); menuCreated = true; }
        try { NpcRegistry.UpdatePlayer(); } catch (Exception e) { NpcRegistry.ReportHookError(e); }
    }
    public override void OnFixedUpdate() => NpcRegistry.FixedUpdate();
    static bool PageReady()
    {
        return Page.Root != null;
    }
    /// <summary>
    /// A new level discards all registry state, and a kill or resurrection removes only that NPC's
    /// entry.
    /// </summary>
    static void OnLevelLoading(LevelInfo _) => NpcRegistry.Clear();
    static void OnKillStart(BehaviourBaseNav nav) { if (nav != null && nav.puppetMaster != null) NpcRegistry.Remove(nav.puppetMaster); }
    static void OnResurrected(AIBrain brain) { if (brain != null && brain.puppetMaster != null) NpcRegistry.Remove(brain.puppetMaster); }
    public override void OnDeinitializeMelon() { Hooking.OnLevelLoading -= OnLevelLoading; Hooking.OnNPCKillStart -= OnKillStart; Hooking.OnNPCBrainResurrected -= OnResurrected; NpcRegistry.Clear(); }
    internal static void Log(string text) => Instance.LoggerInstance.Msg(text);
}

[HarmonyPatch(typeof(PuppetMaster), "OnDisable")] internal static class DisablePatch { static void Prefix(PuppetMaster __instance) => NpcRegistry.Remove(__instance); }
[HarmonyPatch(typeof(PuppetMaster), "OnDestroy")] internal static class DestroyPatch { static void Prefix(PuppetMaster __instance) => NpcRegistry.Remove(__instance); }
[HarmonyPatch(typeof(PuppetMaster), "OnPoolSpawn")] internal static class RespawnPatch { static void Prefix(PuppetMaster __instance) => NpcRegistry.Remove(__instance); }
[HarmonyPatch(typeof(SubBehaviourHealth), "TakeDamage")]
internal static class DamagePatch
{
    /// <summary>
    /// Zero or negative damage is ignored; the reported direction is passed on as the hit
    /// direction.
    /// </summary>
    static void Prefix(SubBehaviourHealth __instance, int __0, Attack __1)
    { try { if (!Settings.Enabled || __1 is null || __1.damage <= 0) return; var master = __instance.behaviour?.puppetMaster; if (master != null) NpcRegistry.Hit(master, __0, ReactionModel.DamageSeverity(__1.damage), __1.direction, true); } catch (Exception e) { NpcRegistry.ReportHookError(e); } }
}
[HarmonyPatch(typeof(MuscleCollisionBroadcaster), "OnCollisionEnter")]
internal static class CollisionPatch
{
    /// <summary>
    /// Contacts with the NPC's own body parts are skipped. A fast, mostly sideways contact (normal
    /// within about 57° of horizontal, judged against gravity) is a trip, with severity 0.3 + 0.08
    /// × speed, so 0.7 at speed 5. A separate hit needs speed ≥ 1.4, and 4.4 gives 0.5; one
    /// collision can produce both.
    /// </summary>
    static void Postfix(MuscleCollisionBroadcaster __instance, UnityEngine.Collision __0)
    { try { if (!Settings.Enabled || __0 is null || __instance.puppetMaster == null) return; var other = __0.collider ? __0.collider.GetComponentInParent<MuscleCollisionBroadcaster>() : null; if (other != null && other.puppetMaster == __instance.puppetMaster) return; float speed = __0.relativeVelocity.magnitude; if (float.IsFinite(speed) && speed > .8f && __0.impulse.sqrMagnitude > .1f && __0.contactCount > 0) { Vector3 up = UnityEngine.Physics.gravity.sqrMagnitude > .1f ? -UnityEngine.Physics.gravity.normalized : Vector3.up; if (Mathf.Abs(Vector3.Dot(__0.GetContact(0).normal, up)) < .55f) NpcRegistry.Trip(__instance.puppetMaster, __instance.muscleIndex, Mathf.Clamp01(.3f + speed * .08f), __0.impulse); } if (!float.IsFinite(speed) || speed < 1.4f || __0.impulse.sqrMagnitude < .25f) return; NpcRegistry.Hit(__instance.puppetMaster, __instance.muscleIndex, Mathf.Clamp01((speed - 1.4f) / 6f), __0.impulse, false); } catch (Exception e) { NpcRegistry.ReportHookError(e); } }
}

[HarmonyPatch(typeof(MuscleCollisionBroadcaster), "ReceiveAttack")]
internal static class AttackPatch
{
    static void Prefix(MuscleCollisionBroadcaster __instance, Attack __0) { try { if (Settings.Enabled && __0 != null && __instance.puppetMaster != null) NpcRegistry.Hit(__instance.puppetMaster, __instance.muscleIndex, ReactionModel.DamageSeverity(__0.damage), __0.direction, true); } catch (Exception e) { NpcRegistry.ReportHookError(e); } }
}
[HarmonyPatch(typeof(Muscle), "MusclePdDrive")]
internal static class MotorPatch
{
    /// <summary>
    /// Last priority makes this prefix run after other prefixes, so the registry sees their
    /// arguments before the drive call.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Prefix(Muscle __instance, ref float __0, ref float __1, ref float __2) { try { NpcRegistry.AdjustDrive(__instance, ref __0, ref __1, ref __2); } catch (Exception e) { NpcRegistry.ReportHookError(e); } }
    /// <summary>
    /// Runs after the drive call so the registry can finish the muscle's drive for this step.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Muscle __instance) { try { NpcRegistry.FinalizeDrive(__instance); } catch (Exception e) { NpcRegistry.ReportHookError(e); } }
}
[HarmonyPatch(typeof(Muscle), "Map")]
internal static class MappingPatch
{
    /// <summary>
    /// Lets the registry change the mapping argument after other prefixes have run.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Prefix(Muscle __instance, ref float __0) { try { NpcRegistry.AdjustMapping(__instance, ref __0); } catch (Exception e) { NpcRegistry.ReportHookError(e); } }
}
[HarmonyPatch(typeof(BehaviourBaseNav), "SwitchLocoState")]
internal static class RecoveryPatch
{
    /// <summary>
    /// Only the GetUp state can be blocked; any other state, or an exception, lets the original
    /// switch run.
    /// </summary>
    static bool Prefix(BehaviourBaseNav __instance, BehaviourBaseNav.LocoState __0)
    { try { return __0 != BehaviourBaseNav.LocoState.GetUp || NpcRegistry.AllowGetUp(__instance); } catch (Exception e) { NpcRegistry.ReportHookError(e); return true; } }
}

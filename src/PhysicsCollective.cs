/*
 * Turns contacts, hits and body state into bounded reaction values. PushContactRelay forwards
 * collision-stay events, tagged with its BodyId, to the registry. PushDetector converts a contact
 * impulse into a severity and releases it only after sustained contact and outside a cooldown.
 * ReactionModel keeps a decaying shock and derives a phase and an assistance factor.
 * RecoveryPlanner decides when a fallen NPC may request to get up. Non-finite inputs are clamped
 * or rejected throughout.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace NpcPhysics;

public sealed class PushContactRelay : MonoBehaviour
{
    public PushContactRelay(IntPtr pointer) : base(pointer) { }
    internal int BodyId;
    private void OnCollisionStay(Collision collision)
    {
        if (!enabled || !Settings.Enabled || !Settings.Stumbling || collision == null) return;
        try { NpcRegistry.Push(BodyId, collision); }
        catch (Exception ex) { NpcRegistry.ReportHookError(ex); }
    }
}

internal sealed class PushDetector
{
    private float pending, duration, cooldown;
    /// <summary>
    /// The value is impulse divided by mass and dt. For example, impulse 0.5, mass 10 and dt 0.02
    /// give 2.5, so severity is 0.22 + 1.9 × 0.08 = 0.372. Contacts with a mostly vertical normal
    /// (|normalUp| &gt; 0.55), slow bodies and bad timesteps give 0.
    /// </summary>
    internal static float Severity(float lateralImpulse, float mass, float dt, float speed, float normalUp)
    {
        if (!float.IsFinite(lateralImpulse) || !float.IsFinite(mass) || !float.IsFinite(dt) || !float.IsFinite(speed) || !float.IsFinite(normalUp)
            || mass <= 0 || dt <= 0 || dt > 0.1f || lateralImpulse <= 0 || speed < 0.08f || Math.Abs(normalUp) > 0.55f) return 0;
        var velocityChange = lateralImpulse / mass / dt;
        if (!float.IsFinite(velocityChange) || velocityChange < 0.6f) return 0;
        return Math.Clamp(0.22f + (velocityChange - 0.6f) * 0.08f, 0.22f, 0.6f);
    }
    internal bool Observe(float severity)
    {
        // Only the strongest severity within a step is kept, capped at 0.6; true means the pending
        // value was raised.
        if (!float.IsFinite(severity) || severity <= pending || severity <= 0) return false;
        pending = Math.Min(severity, 0.6f); return true;
    }
    internal float Tick(float dt)
    {
        // Pending is consumed on every tick, so duration grows only across consecutive ticks that
        // each saw contact.
        var hit = pending; pending = 0;
        // An invalid timestep clears all state, including any cooldown.
        if (!float.IsFinite(dt) || dt <= 0 || dt > 0.1f) { Reset(); return 0; }
        cooldown = Math.Max(0, cooldown - dt);
        duration = hit > 0 ? Math.Min(1f, duration + dt) : 0;
        // With dt 0.02, the sixth consecutive contact tick reaches 0.12 and fires; the epsilon
        // absorbs float rounding in that sum. A 0.45 s cooldown follows.
        if (duration + 1e-5f < 0.12f || cooldown > 1e-5f) return 0;
        cooldown = 0.45f; return hit;
    }
    internal void Reset() { pending = duration = cooldown = 0; }
}

internal sealed class ReactionModel
{
    public static float Safe(float value, float fallback, float min, float max)
        => float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    /// <summary>
    /// For example, damage 2 gives 0.28 + 0.58 × 0.5 = 0.57; larger damage approaches 0.86.
    /// </summary>
    public static float DamageSeverity(float damage) => float.IsFinite(damage) && damage > 0 ? Math.Clamp(0.28f + 0.58f * (damage / (damage + 2f)), 0, 1) : 0;
    public float Shock { get; private set; }
    public ReactionPhase Phase { get; private set; }
    public float Assistance { get; private set; }
    public float TimeSinceHit { get; private set; } = 100;

    public void Hit(float severity)
    {
        if (!float.IsFinite(severity) || severity <= 0) return;
        // Shock takes the maximum and does not add, so repeated hits cannot exceed the strongest
        // one.
        Shock = Math.Clamp(Math.Max(Shock, severity), 0, 1); TimeSinceHit = 0;
    }

    public void Tick(float dt, bool alive, bool grounded, bool held, float upright, float recoverySeconds)
    {
        dt = Safe(dt, 0, 0, 0.1f);
        if (!alive || held) { Reset(); Phase = ReactionPhase.Inactive; return; }
        var before = TimeSinceHit; TimeSinceHit = Math.Min(TimeSinceHit + dt, 100);
        // Decay starts 0.2 s after a hit; only the part of this step past that point counts. With
        // recovery 1.6, a shock of 1 is gone 1.8 s after the hit.
        var recoveryElapsed = Math.Max(0, TimeSinceHit - 0.2f) - Math.Max(0, before - 0.2f);
        Shock = Math.Max(0, Shock - recoveryElapsed / Safe(recoverySeconds, 1.6f, 0.4f, 5f));
        upright = Safe(upright, 0, -1, 1);
        // Losing footing or tilting past upright 0.5 takes priority over the shock level.
        Phase = !grounded || upright < 0.5f ? ReactionPhase.Bracing : Shock > 0.12f ? ReactionPhase.Staggering : Shock > 0 ? ReactionPhase.Recovering : ReactionPhase.Calm;
        // For example, upright 1 with shock 0.5 gives 1 × (1 − 0.325) = 0.675.
        Assistance = grounded && upright > 0.5f && Shock > 0
            ? Math.Clamp((upright - 0.5f) * 2f, 0, 1) * (1f - Shock * 0.65f) : 0;
    }

    public void Reset() { Shock = 0; TimeSinceHit = 100; Assistance = 0; Phase = ReactionPhase.Calm; }
}

internal sealed class RecoveryPlanner
{
    /// <summary>
    /// quiet starts at 10, so an NPC that was never hit does not wait out the 0.8 s quiet period.
    /// </summary>
    private float quiet = 10, settled, retry;
    internal bool BlockGetUp { get; private set; }
    internal string Phase { get; private set; } = "Standing";
    internal void Hit() { quiet = 0; settled = 0; BlockGetUp = true; }
    internal static bool IsSettled(float speed, float angularSpeed) => float.IsFinite(speed) && float.IsFinite(angularSpeed) && speed >= 0 && angularSpeed >= 0 && speed <= 0.85f && angularSpeed <= 1.2f;
    /// <summary>
    /// This returns true once the NPC has been fallen, supported and nearly still for 0.6 s, at
    /// least 0.8 s after the last hit. Requests are at least 2 s apart. Whenever a request is not
    /// possible, BlockGetUp stays set.
    /// </summary>
    internal bool Tick(float dt, bool alive, bool held, bool supported, float speed, bool fallen, bool gettingUp, bool allowed, float angularSpeed = 0)
    {
        dt = ReactionModel.Safe(dt, 0, 0, 0.1f); quiet = Math.Min(10, quiet + dt); retry = Math.Max(0, retry - dt);
        if (!alive || held) { settled = 0; quiet = 0; BlockGetUp = true; Phase = alive ? "Held" : "Inactive"; return false; }
        if (!allowed && (fallen || gettingUp)) { settled = 0; BlockGetUp = true; Phase = "Recovery disabled"; return false; }
        if (!fallen) { settled = 0; BlockGetUp = false; Phase = gettingUp ? "Getting up" : "Standing"; return false; }
        BlockGetUp = true; Phase = "Settling";
        if (!supported || !IsSettled(speed, angularSpeed) || quiet < 0.8f) { settled = 0; return false; }
        settled += dt;
        if (settled < 0.6f || retry > 0) return false;
        settled = 0; retry = 2; BlockGetUp = false; Phase = "Requesting get-up"; return true;
    }
    internal void Reset() { quiet = 10; settled = retry = 0; BlockGetUp = false; Phase = "Standing"; }
}

/*
 * Balance math: how far a projected center of mass sits outside its support, and how that, tilt
 * and speed combine into a fall risk and a corrective authority.
 */
using System;
using System.Numerics;

namespace NpcPhysics;

internal static class StabilityModel
{
    internal static float MassScale(float slider)
    {
        return 0.5f + ReactionModel.Safe(slider, 50, 0, 100) / 100f;
    }

    /// <summary>
    /// Measures the distance from the projected center of mass to the nearest point on the segment
    /// between the contacts, or to first alone with one contact, minus 0.12 slack. For example, COM
    /// (0.3,0) over contacts (0,0) and (0,0.2) gives 0.18.
    /// </summary>
    internal static float SupportError(Vector2 projectedCom, Vector2 first, Vector2 second, int contacts)
    {
        if (contacts <= 0 || !Finite(projectedCom) || !Finite(first) || !Finite(second)) return 0;
        var edge = second - first;
        var ratio = contacts < 2 || edge.LengthSquared() < 0.0001f ? 0 : Math.Clamp(Vector2.Dot(projectedCom - first, edge) / edge.LengthSquared(), 0, 1);
        return Math.Max(0, Vector2.Distance(projectedCom, first + edge * ratio) - 0.12f);
    }

    internal static Stability Evaluate(bool supported, float upright, float error, float speed, float friction)
    {
        if (!supported || !float.IsFinite(upright) || !float.IsFinite(error) || !float.IsFinite(speed) || upright <= 0.5f) return default;
        var slip = Math.Clamp(ReactionModel.Safe(friction, 0.6f, 0, 2) / 0.5f, 0.05f, 1f);
        var uprightRisk = Math.Clamp((0.95f - upright) / 0.45f, 0, 1);
        var errorRisk = Math.Clamp((error - 0.08f) / 0.28f, 0, 1);
        // Friction of 0.5 or more makes slip 1, which removes all speed risk.
        var speedRisk = Math.Clamp((speed - 0.6f) / 2f, 0, 1) * (1f - slip);
        var risk = Math.Max(uprightRisk, Math.Max(errorRisk, speedRisk));
        var headroom = Math.Clamp((upright - 0.5f) * 2f, 0, 1);
        return new Stability(risk, headroom * slip);
    }

    static bool Finite(Vector2 v) => float.IsFinite(v.X) && float.IsFinite(v.Y);
}

internal readonly record struct Stability(float Risk, float Authority);

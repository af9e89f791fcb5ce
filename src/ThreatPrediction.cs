/*
 * Reports a near-collision course: within 1.5 units, closing at 1.5 units per second or faster,
 * with closest approach under 0.6 units before 0.45 seconds.
 */
using System.Numerics;

namespace NpcPhysics;

internal static class ThreatPrediction
{
    internal static bool Approaching(Vector3 relativePosition, Vector3 relativeVelocity)
    {
        if (!Finite(relativePosition) || !Finite(relativeVelocity)) return false;
        var speed = relativeVelocity.LengthSquared();
        if (speed < 2.25f || relativePosition.LengthSquared() > 2.25f) return false;
        // Time of closest approach; zero or negative means the object is not closing in.
        var time = -Vector3.Dot(relativePosition, relativeVelocity) / speed;
        if (time <= 0 || time >= 0.45f) return false;
        return (relativePosition + relativeVelocity * time).LengthSquared() < 0.36f;
    }

    static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}

/*
 * Picks which foot should step toward a target, returning 0 for first, 1 for second, or -1 when
 * inputs are not finite or no foot can move while the other stays supported.
 */
using System;
using System.Numerics;

namespace NpcPhysics;

internal static class StepPlanner
{
    internal static int ChooseFoot(Vector2 first,Vector2 second,Vector2 target,bool firstMovable,bool secondMovable,bool firstSupported,bool secondSupported,int previous)
    {
        if(!Finite(first)||!Finite(second)||!Finite(target)) return -1;
        var firstCandidate=firstMovable&&secondSupported;var secondCandidate=secondMovable&&firstSupported;
        if(!firstCandidate&&!secondCandidate) return -1;if(!secondCandidate) return 0;if(!firstCandidate) return 1;
        var firstError=Vector2.DistanceSquared(first,target);var secondError=Vector2.DistanceSquared(second,target);
        // Near-equal distances alternate away from the previous foot.
        if(Math.Abs(firstError-secondError)<0.0001f) return previous==0?1:0;
        return firstError<secondError?0:1;
    }
    static bool Finite(Vector2 v)=>float.IsFinite(v.X)&&float.IsFinite(v.Y);
}

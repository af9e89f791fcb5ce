/*
 * Unit tests for the mod's pure rule classes, called directly with System.Numerics vectors and no
 * scene: stability scoring, foot choice, threat prediction, push detection, hit shock, get-up
 * timing, drive limiting, hit recoil and bone-name matching. Many cases feed NaN, negative or
 * out-of-range input and expect a neutral result such as zero, -1, default or the unchanged
 * argument. The numeric cases pin exact values to three or four decimals, so a changed constant in
 * any rule shows up here.
 */
using System.Numerics;
using Xunit;

namespace NpcPhysics.Tests;

public class StabilityModelRuleTests
{
    [Theory]
    [InlineData(100f, 1.5f)]
    [InlineData(-10f, 0.5f)]
    [InlineData(float.NaN, 1f)]
    public void MassScaleMapsClampsAndFallsBack(float slider, float expected) => Assert.Equal(expected, StabilityModel.MassScale(slider), 4);

    [Theory]
    [InlineData(1f, 0)]
    [InlineData(float.NaN, 2)]
    public void SupportErrorIsZeroWithoutContactsOrForInvalidInput(float x, int contacts)
        => Assert.Equal(0f, StabilityModel.SupportError(new(x, 0), Vector2.Zero, new(4, 0), contacts));

    /// <summary>
    /// Each expected value is the distance from the point to the support, the single foot or the
    /// segment between both, minus 0.12: √5 − 0.12 = 2.116 for one foot, 1 − 0.12 = 0.88 for two, 2
    /// − 0.12 = 1.88 past the far end, and 0.1 − 0.12 clamps to 0.
    /// </summary>
    [Theory]
    [InlineData(2f, 1f, 4f, 1, 2.116f)]
    [InlineData(2f, 1f, 4f, 2, 0.88f)]
    [InlineData(6f, 0f, 4f, 2, 1.88f)]
    [InlineData(1f, 0f, 0f, 2, 0.88f)]
    [InlineData(0.1f, 0f, 4f, 1, 0f)]
    public void SupportErrorMeasuresBeyondSupport(float x, float y, float secondX, int contacts, float expected)
        => Assert.Equal(expected, StabilityModel.SupportError(new(x, y), Vector2.Zero, new(secondX, 0), contacts), 3);

    [Theory]
    [InlineData(false, 1f, 0.5f)]
    [InlineData(true, 0.5f, 0.5f)]
    [InlineData(true, 1f, float.NaN)]
    public void UnsupportedTippedOrInvalidGivesDefault(bool supported, float upright, float error)
        => Assert.Equal(default, StabilityModel.Evaluate(supported, upright, error, 3, 1));

    [Fact]
    public void RiskIsWorstOfThreeAndAuthorityIsHeadroomTimesSlip()
    {
        // risks 0.2, 0.5, 0.25; headroom 0.72, slip 0.5
        var s = StabilityModel.Evaluate(true, 0.86f, 0.22f, 1.6f, 0.25f);
        Assert.Equal(0.5f, s.Risk, 3);
        Assert.Equal(0.36f, s.Authority, 3);
    }

    /// <summary>
    /// At speed 2.6, friction 0.5 leaves full authority and no risk, while friction 0 gives risk
    /// 0.95 and authority 0.05.
    /// </summary>
    [Theory]
    [InlineData(0.5f, 0f, 1f)]
    [InlineData(0f, 0.95f, 0.05f)]
    public void LowFrictionRaisesSpeedRiskAndLowersAuthority(float friction, float risk, float authority)
    {
        var s = StabilityModel.Evaluate(true, 1f, 0f, 2.6f, friction);
        Assert.Equal(risk, s.Risk, 3);
        Assert.Equal(authority, s.Authority, 3);
    }
}

public class StepPlannerRuleTests
{
    /// <summary>
    /// A and B are the two feet 1 m apart on x; ChooseFoot returns 0 for the first, 1 for the
    /// second and -1 for none.
    /// </summary>
    static readonly Vector2 A = new(0, 0), B = new(1, 0);

    /// <summary>
    /// A NaN target or no movable foot gives -1; with one movable foot that foot is chosen even
    /// when the other is nearer.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, true, true, -1)]
    [InlineData(0.2f, false, false, -1)]
    [InlineData(0.9f, true, false, 0)]
    [InlineData(0.2f, false, true, 1)]
    public void GuardsAndSingleCandidates(float targetX, bool firstMovable, bool secondMovable, int expected)
        => Assert.Equal(expected, StepPlanner.ChooseFoot(A, B, new(targetX, 0), firstMovable, secondMovable, true, true, 0));

    [Fact]
    public void PicksTheFootNearerTheTarget()
        => Assert.Equal(1, StepPlanner.ChooseFoot(A, B, new(0.9f, 0), true, true, true, true, 1));

    /// <summary>
    /// A target at (0.5, 3) is equally far from both feet, so the previous foot decides and the
    /// other one steps.
    /// </summary>
    [Theory]
    [InlineData(0, 1)]
    [InlineData(1, 0)]
    public void TieAlternatesAwayFromPrevious(int previous, int expected)
        => Assert.Equal(expected, StepPlanner.ChooseFoot(A, B, new(0.5f, 3), true, true, true, true, previous));
}

public class ThreatPredictionRuleTests
{
    /// <summary>
    /// Only a point 1 m away closing at 3 m/s, about 0.33 s out, counts; closing at 1 m/s from 1 m
    /// (1 s), at 3 m/s from 2 m (0.67 s) or at 2 m/s from 1.4 m (0.7 s), moving away, sitting 0.7 m
    /// off the line, or NaN do not.
    /// </summary>
    [Theory]
    [InlineData(1f, 0f, -1f, false)]
    [InlineData(2f, 0f, -3f, false)]
    [InlineData(1f, 0f, 3f, false)]
    [InlineData(1f, 0f, -3f, true)]
    [InlineData(1f, 0.7f, -3f, false)]
    [InlineData(1.4f, 0f, -2f, false)]
    [InlineData(float.NaN, 0f, -3f, false)]
    public void Approaching(float x, float y, float vx, bool expected)
        => Assert.Equal(expected, ThreatPrediction.Approaching(new(x, y, 0), new(vx, 0, 0)));
}

public class PushDetectorRuleTests
{
    [Fact]
    public void SeverityDocExample() => Assert.Equal(0.572f, PushDetector.Severity(0.5f, 5, 0.02f, 1, 0), 3);

    /// <summary>
    /// Each row breaks one condition of the doc example: zero mass, a 0.2 s step, negative impulse,
    /// speed 0.05, an up component of 0.6, NaN, an impulse of 0.05, and an impulse over mass that
    /// overflows.
    /// </summary>
    [Theory]
    [InlineData(0.5f, 0f, 0.02f, 1f, 0f)]
    [InlineData(0.5f, 5f, 0.2f, 1f, 0f)]
    [InlineData(-0.5f, 5f, 0.02f, 1f, 0f)]
    [InlineData(0.5f, 5f, 0.02f, 0.05f, 0f)]
    [InlineData(0.5f, 5f, 0.02f, 1f, 0.6f)]
    [InlineData(float.NaN, 5f, 0.02f, 1f, 0f)]
    [InlineData(0.05f, 5f, 0.02f, 1f, 0f)]
    [InlineData(3e38f, 1e-30f, 0.02f, 1f, 0f)]
    public void SeverityRejects(float impulse, float mass, float dt, float speed, float up)
        => Assert.Equal(0f, PushDetector.Severity(impulse, mass, dt, speed, up));

    [Fact]
    public void SeverityCapsAt06() => Assert.Equal(0.6f, PushDetector.Severity(50, 5, 0.02f, 1, 0), 4);

    /// <summary>
    /// Observe reports true only when a severity beats the frame's current maximum; 0.9 is stored
    /// as the 0.6 cap, NaN is refused, and the third tick of steady contact returns it.
    /// </summary>
    [Fact]
    public void ObserveKeepsOnlyStrongerCappedAt06()
    {
        var p = new PushDetector();
        Push(p); Push(p);
        Assert.True(p.Observe(0.3f));
        Assert.False(p.Observe(0.2f));
        Assert.True(p.Observe(0.9f));
        Assert.False(p.Observe(float.NaN));
        Assert.Equal(0.6f, p.Tick(0.05f), 4);
    }

    static float Push(PushDetector p, float dt = 0.05f) { p.Observe(0.3f); return p.Tick(dt); }

    /// <summary>
    /// With 0.05 s ticks a push fires on the third contact tick (0.15 s), then eight ticks (0.4 s)
    /// return nothing before the next one fires.
    /// </summary>
    [Fact]
    public void FiresAfterSteadyContactThenCoolsDown()
    {
        var p = new PushDetector();
        Assert.Equal(0f, Push(p)); Assert.Equal(0f, Push(p));
        Assert.Equal(0.3f, Push(p), 4);
        for (int i = 0; i < 8; i++) Assert.Equal(0f, Push(p));
        Assert.Equal(0.3f, Push(p), 4);
    }

    [Fact]
    public void GapResetsDuration()
    {
        var p = new PushDetector();
        Push(p); Push(p); p.Tick(0.05f);
        Assert.Equal(0f, Push(p)); Assert.Equal(0f, Push(p));
        Assert.Equal(0.3f, Push(p), 4);
    }

    [Fact]
    public void BadDtResets()
    {
        var p = new PushDetector();
        Push(p); Push(p);
        Assert.Equal(0f, Push(p, float.NaN));
        Assert.Equal(0f, Push(p)); Assert.Equal(0f, Push(p));
    }
}

public class ReactionModelRuleTests
{
    [Theory]
    [InlineData(2f, 0.57f)]
    [InlineData(0f, 0f)]
    [InlineData(float.NaN, 0f)]
    public void DamageSeverity(float damage, float expected) => Assert.Equal(expected, ReactionModel.DamageSeverity(damage), 3);

    /// <summary>
    /// NaN and negative hits leave shock at 0 and the time since hit at its idle 100; the larger of
    /// two hits is kept, and 3 clamps to 1.
    /// </summary>
    [Fact]
    public void HitKeepsMaxClampsAndIgnoresBad()
    {
        var m = new ReactionModel();
        m.Hit(float.NaN); m.Hit(-1);
        Assert.Equal(0f, m.Shock);
        Assert.Equal(100f, m.TimeSinceHit);
        m.Hit(0.7f); m.Hit(0.3f);
        Assert.Equal(0.7f, m.Shock, 4);
        m.Hit(3);
        Assert.Equal(1f, m.Shock);
    }

    /// <summary>
    /// Tick's arguments are step, alive, grounded, held, upright and recovery time: not grounded or
    /// upright 0.4 braces, shock 0.5 staggers, 0.1 recovers and 0 is calm.
    /// </summary>
    [Theory]
    [InlineData(0.5f, false, 1f, ReactionPhase.Bracing)]
    [InlineData(0.5f, true, 0.4f, ReactionPhase.Bracing)]
    [InlineData(0.5f, true, 1f, ReactionPhase.Staggering)]
    [InlineData(0.1f, true, 1f, ReactionPhase.Recovering)]
    [InlineData(0f, true, 1f, ReactionPhase.Calm)]
    public void TickPhases(float shock, bool grounded, float upright, object expected)
    {
        var m = new ReactionModel();
        m.Hit(shock);
        m.Tick(0.02f, true, grounded, false, upright, 1.6f);
        Assert.Equal(expected, m.Phase);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void DeadOrHeldIsInactiveAndResets(bool alive, bool held)
    {
        var m = new ReactionModel();
        m.Hit(0.8f);
        m.Tick(0.02f, true, true, false, 1, 1.6f);
        m.Tick(0.02f, alive, true, held, 1, 1.6f);
        Assert.Equal(ReactionPhase.Inactive, m.Phase);
        Assert.Equal(0f, m.Shock);
        Assert.Equal(0f, m.Assistance);
        Assert.Equal(100f, m.TimeSinceHit);
    }

    /// <summary>
    /// Shock holds at 1 for the first two 0.1 s ticks; the third fades it by 0.1 / 1.6 to 0.9375,
    /// while a 0.1 s recovery fades only as far as a 0.4 s one would, 1 − 0.1 / 0.4 = 0.75.
    /// </summary>
    [Theory]
    [InlineData(1.6f, 0.9375f)]
    [InlineData(0.1f, 0.75f)]
    public void ShockHoldsThenFadesOverRecovery(float recovery, float expected)
    {
        var m = new ReactionModel();
        m.Hit(1);
        m.Tick(0.1f, true, true, false, 1, recovery); m.Tick(0.1f, true, true, false, 1, recovery);
        Assert.Equal(1f, m.Shock, 4);
        m.Tick(0.1f, true, true, false, 1, recovery);
        Assert.Equal(expected, m.Shock, 3);
    }

    [Fact]
    public void AssistanceExample()
    {
        var m = new ReactionModel();
        m.Hit(0.5f);
        m.Tick(0.02f, true, true, false, 1, 1.6f);
        Assert.Equal(0.675f, m.Assistance, 3);
    }
}

public class RecoveryPlannerRuleTests
{
    static bool Fallen(RecoveryPlanner r, float dt = 0.09f, bool supported = true, float speed = 0, float angular = 0)
        => r.Tick(dt, true, false, supported, speed, true, false, true, angular);

    [Theory]
    [InlineData(true, true, true, true, "Held", true)]
    [InlineData(false, false, true, true, "Inactive", true)]
    [InlineData(true, false, true, false, "Recovery disabled", true)]
    [InlineData(true, false, false, true, "Standing", false)]
    public void NonSettlingStates(bool alive, bool held, bool fallen, bool allowed, string phase, bool block)
    {
        var r = new RecoveryPlanner();
        Assert.False(r.Tick(0.05f, alive, held, true, 0, fallen, false, allowed));
        Assert.Equal(phase, r.Phase);
        Assert.Equal(block, r.BlockGetUp);
    }

    [Fact]
    public void GettingUpPhase()
    {
        var r = new RecoveryPlanner();
        r.Hit();
        r.Tick(0.05f, true, false, true, 0, false, true, true);
        Assert.Equal("Getting up", r.Phase);
        Assert.False(r.BlockGetUp);
    }

    /// <summary>
    /// Six 0.09 s still ticks (0.54 s) only settle and block the game's get-up; the seventh (0.63
    /// s) requests it, then 22 more ticks (1.98 s) wait and the 23rd, past 2 s, requests again.
    /// </summary>
    [Fact]
    public void RequestsOnceAfterSettlingThenWaitsTwoSeconds()
    {
        var r = new RecoveryPlanner();
        for (int i = 0; i < 6; i++) Assert.False(Fallen(r));
        Assert.Equal("Settling", r.Phase);
        Assert.True(r.BlockGetUp);
        Assert.True(Fallen(r));
        Assert.Equal("Requesting get-up", r.Phase);
        Assert.False(r.BlockGetUp);
        for (int i = 0; i < 22; i++) Assert.False(Fallen(r));
        Assert.True(Fallen(r));
    }

    /// <summary>
    /// After a hit the first request comes on the 20th 0.07 s tick, 1.4 s in, instead of at 0.63 s.
    /// </summary>
    [Fact]
    public void NeedsQuietTimeAfterHit()
    {
        var r = new RecoveryPlanner();
        r.Hit();
        for (int i = 0; i < 19; i++) Assert.False(Fallen(r, 0.07f));
        Assert.True(Fallen(r, 0.07f));
    }

    /// <summary>
    /// Losing support, moving at 1 m/s or turning at 2 rad/s on what would be the seventh tick
    /// resets settling, so the following still tick does not request either.
    /// </summary>
    [Theory]
    [InlineData(false, 0f, 0f)]
    [InlineData(true, 1f, 0f)]
    [InlineData(true, 0f, 2f)]
    public void UnsupportedOrMovingResetsSettling(bool supported, float speed, float angular)
    {
        var r = new RecoveryPlanner();
        for (int i = 0; i < 6; i++) Fallen(r);
        Assert.False(Fallen(r, 0.09f, supported, speed, angular));
        Assert.False(Fallen(r));
    }
}

public class DriveLimiterRuleTests
{
    static readonly DriveArguments Big = new(50, 1000, 1000);
    static readonly DriveCaps Spine = DriveLimiter.Spine;

    /// <summary>
    /// Zero or NaN influence, or a negative or infinite weight factor, returns Big unchanged.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f)]
    [InlineData(float.NaN, 1f)]
    [InlineData(1f, -1f)]
    [InlineData(1f, float.PositiveInfinity)]
    public void InvalidInputOrZeroInfluenceReturnsOriginal(float influence, float factorWeight)
        => Assert.Equal(Big, DriveLimiter.Limit(Big, new(factorWeight, 1, 0, 1), Spine, influence));

    [Fact]
    public void WeightThenSpringCappedAgainstReducedStrength()
    {
        var d = DriveLimiter.Limit(Big, new(2, 0, 0, 4), Spine, 1);
        Assert.Equal(10f, d.Weight, 4);
        Assert.Equal(5f, d.Spring, 4);
        Assert.Equal(1000f, d.Damper);
    }

    [Theory]
    [InlineData(4f, 2f)]
    [InlineData(10f, 0f)]
    public void AddedDamperUsesBudget(float added, float expected)
        => Assert.Equal(expected, DriveLimiter.Limit(Big, new(0, 2, added, 0), Spine, 1).Damper, 4);

    /// <summary>
    /// Halving influence lets the spring reach 400 and the damper 16, the same bounds LimitFinal
    /// applies in the next test.
    /// </summary>
    [Fact]
    public void HalfInfluenceQuadruplesSpringCap()
    {
        var d = DriveLimiter.Limit(new(1, 1000, 1000), new(1, 1, 0, 1), Spine, 0.5f);
        Assert.Equal(new DriveArguments(1, 400, 16), d);
    }

    [Fact]
    public void LimitFinalClampsToBlendedCaps()
        => Assert.Equal(new DriveCaps(400, 16, 160), DriveLimiter.LimitFinal(new(1000, 1000, 1000), Spine, 0.5f));

    /// <summary>
    /// NaN and negative values come back as given, while infinite ones clamp to the spine caps
    /// themselves at influence 1.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 1f)]
    [InlineData(1000f, -1f)]
    public void LimitFinalLeavesNaNOrNegativeUntouched(float spring, float damper)
    {
        var c = new DriveCaps(spring, damper, 1000);
        Assert.Equal(c, DriveLimiter.LimitFinal(c, Spine, 1));
    }

    [Fact]
    public void LimitFinalClampsInfinite()
        => Assert.Equal(Spine, DriveLimiter.LimitFinal(new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), Spine, 1));
}

public class HitRecoilRuleTests
{
    /// <summary>
    /// After an accepted hit at 1 s, one at 1.1 s is dropped and one at 1.25 s is accepted; zero or
    /// NaN severity is never queued.
    /// </summary>
    [Fact]
    public void QueueDropsHitsWithinWindowAndBadSeverity()
    {
        var h = new HitRecoil();
        Assert.False(h.Queue(0, 1));
        Assert.False(h.Queue(float.NaN, 1));
        Assert.True(h.Queue(0.5f, 1));
        Assert.False(h.Queue(0.5f, 1.1f));
        Assert.True(h.Queue(0.5f, 1.25f));
    }

    [Fact]
    public void QueueClampsSeverity()
    {
        var h = new HitRecoil();
        h.Queue(3, 0);
        Assert.Equal(0.8f / 1.5f, h.Consume(0, 1.5f), 4);
    }

    [Fact]
    public void ConsumeDocExampleClearsAfterOneRead()
    {
        var h = new HitRecoil();
        h.Queue(1, 0);
        Assert.Equal(0.5f, h.Consume(2, 1), 4);
        Assert.Equal(0f, h.Consume(0, 1));
    }

    [Theory]
    [InlineData(0.1f, 0.43f)]
    [InlineData(10f, 0.1433f)]
    public void ConsumeClampsMass(float mass, float expected)
    {
        var h = new HitRecoil();
        h.Queue(0.1f, 0);
        Assert.Equal(expected, h.Consume(0, mass), 3);
    }

    [Fact]
    public void ExpireAfter015Seconds()
    {
        var h = new HitRecoil();
        h.Queue(1, 0);
        Assert.False(h.Expire(0.1f));
        Assert.True(h.Expire(0.2f));
        Assert.Equal(0f, h.Consume(0, 1));
    }
}

/// <summary>
/// Matching ignores case and the mixamorig, Bip01 and Bip001 prefixes and the _M suffix, null or
/// blank names give Unknown, and hand bones are not core bones.
/// </summary>
public class BoneNamesRuleTests
{
    [Theory]
    [InlineData("mixamorig:Spine_1", CoreBone.Chest)]
    [InlineData("Bip01 Spine1", CoreBone.Chest)]
    [InlineData("Bip001 Pelvis", CoreBone.Hips)]
    [InlineData("HIPS", CoreBone.Hips)]
    [InlineData("Head_M", CoreBone.Head)]
    [InlineData(null, CoreBone.Unknown)]
    [InlineData("  ", CoreBone.Unknown)]
    [InlineData("mixamorig:LeftHand", CoreBone.Unknown)]
    public void Identify(string name, object expected) => Assert.Equal(expected, BoneNames.Identify(name));
}

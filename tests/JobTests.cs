/*
 * Behaviour tests for the mod's per-NPC jobs and menu actions: balance, protective arms, get-up
 * recovery, grab handling, weight scaling and the menu buttons. Each test gets a rig from Ready
 * and switches settings by their menu labels through Set, ModPage or Do. It then moves or pushes
 * the rig's bodies directly, advances time with Step and checks body velocities, the loco state,
 * joint drives, the status text, the log or the last notification. The stub physics never
 * integrates bodies, so positions stay where a test puts them and the assertions read velocities.
 */
using System.IO;
using System.Text.Json;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using Xunit;
using static Il2CppSLZ.Marrow.PuppetMasta.BehaviourBaseNav.LocoState;

namespace NpcPhysics.Tests;

public class BalanceJobTests : World
{
    /// <summary>
    /// Both settings are run: the lean is toward +x, the NPC's right, so with recovery steps only
    /// the right foot gains +x velocity, and without them both feet keep exactly zero.
    /// </summary>
    [Theory, InlineData(true), InlineData(false)]
    public void AnUnstableHitNpcIsPushedBackOverItsFeetAndStepsOnlyWithRecoverySteps(bool steps)
    {
        var pm = Ready();
        Set("Recovery steps", steps);
        Hit(pm, Head, 2, Vector3.right);
        // Everything above the feet leans 0.3 m to the side and drifts further that way.
        for (int m = Hips; m <= RightLeg; m++) { var b = Body(pm, m); b.transform.position += new Vector3(0.3f, 0, 0); b.velocity = new Vector3(0.5f, 0, 0); }
        Step(0.1f);
        // The drift was set to 0.5 m/s, so anything below 0.45 means balance took at least 0.05
        // m/s off the hips within 0.1 s.
        Assert.True(Body(pm, Hips).velocity.x < 0.45f, "hips pulled back toward the feet");
        Assert.Equal(steps, Body(pm, RightFoot).velocity.x > 0.01f);
        Assert.Equal(Vector3.zero, Body(pm, LeftFoot).velocity);
        if (!steps) Assert.Equal(Vector3.zero, Body(pm, RightFoot).velocity);
    }
}

public class ArmJobTests : World
{
    [Theory, InlineData(true), InlineData(false)]
    public void AnObjectFlyingAtTheChestRaisesTheGuardOrBracesAHandOnTheWall(bool walls)
    {
        var pm = Ready();
        Set("Brace against walls", walls);
        // A wall 0.55 m in front, on the NPC's right side only.
        Box(new Vector3(0.6f, 1.2f, 0.6f), new Vector3(1, 2, 0.1f), "Wall");
        // The rock starts 1 m in front at 1.35 m height, closing at 5 m/s and so about 0.2 s out;
        // the stub never moves it, so the reaction checked below comes before any contact.
        var rock = new GameObject("Rock");
        rock.AddComponent<Collider>().size = new Vector3(0.1f, 0.1f, 0.1f);
        rock.transform.position = new Vector3(0, 1.35f, 1);
        rock.AddComponent<Rigidbody>().velocity = new Vector3(0, 0, -5);
        Step();
        Assert.Contains("shock=0.40", Status());
        var left = Body(pm, LeftHand).velocity; var right = Body(pm, RightHand).velocity;
        // The guard is up by the face, a little forward; the wall is ahead at chest height.
        Assert.True(left.y > 2 * left.z && left.z > 0, $"left hand to the guard: {left}");
        // With walls the right hand moves more forward than up, toward the wall 0.55 m ahead;
        // without them it matches the left hand's guard, mostly upward with a small forward part.
        Assert.True(walls ? right.z > right.y && right.y > 0 : right.y > 2 * right.z && right.z > 0, $"right hand: {right}");
    }

    [Fact]
    public void AFallingNpcReachesBothHandsAlongItsFall()
    {
        var pm = Ready();
        // The whole rig 3 m up, sinking and drifting to its right.
        var fall = new Vector3(1, -3, 0);
        for (int m = Hips; m <= RightFoot; m++) { var b = Body(pm, m); b.transform.position += new Vector3(0, 3, 0); b.velocity = fall; }
        Step(0.3f);
        Assert.Contains("shock=0.55", Status());
        // Along the fall at chest height, not up to the guard in front of the face.
        foreach (var hand in new[] { LeftHand, RightHand })
        {
            // Subtracting the shared fall velocity leaves only what the arm job added: +x follows
            // the drift, and a negative z rules out the forward guard, whose z is positive in the
            // previous test.
            var reach = Body(pm, hand).velocity - fall;
            Assert.True(reach.x > 0 && reach.z < 0, $"hand {hand}: {reach}");
        }
    }
}

public class RecoveryJobTests : World
{
    [Theory, InlineData(true), InlineData(false)]
    public void AFallenNpcGetsUpOnlyOnceSettledAndOnlyIfAllowed(bool getUp)
    {
        var pm = Ready();
        Set("NPCs can stand back up", getUp);
        var nav = Nav(pm);
        nav.SwitchLocoState(Fall, 0.8f, true);
        // Still tumbling for a second: neither the game nor the mod may get it up.
        Body(pm, Hips).velocity = new Vector3(0, -3, 0);
        Step(1);
        // After a second of tumbling this GetUp request is refused in both settings, so the block
        // does not depend on the get-up option.
        nav.SwitchLocoState(GetUp, 0.5f, true);
        Assert.Equal(Fall, nav.locoState);
        // Lying still on the floor.
        Body(pm, Hips).transform.position = new Vector3(0, 0.1f, 0);
        Body(pm, Chest).transform.position = new Vector3(0, 0.11f, 0.35f);
        Body(pm, Head).transform.position = new Vector3(0, 0.1f, 0.7f);
        Body(pm, Hips).velocity = Vector3.zero;
        // One second is longer than the 0.63 s of still ticks after which RecoveryPlannerRuleTests
        // sees the first get-up request.
        Step(1);
        Assert.Equal(getUp ? GetUp : Fall, nav.locoState);
        Assert.Contains(getUp ? "get-ups requested=1" : "get-ups requested=0; recovery=Recovery disabled", Status());
    }
}

public class GrabJobTests : World
{
    [Theory, InlineData(true), InlineData(false)]
    public void AGrabbedNpcRespondsOrIsLeftToTheGameAndCannotGetUpUntilReleased(bool react)
    {
        var pm = Ready();
        Set("React while grabbed", react);
        var hand = new GameObject("Player hand").AddComponent<Hand>();
        Player.LeftHand = hand; hand.heldObject = Body(pm, Chest).gameObject;
        Step(0.1f);
        Nav(pm).SwitchLocoState(GetUp, 0.5f, true);
        Assert.Equal(Walk, Nav(pm).locoState);
        Assert.Contains(react ? "Grab response" : "Player is holding this NPC", Status());
        var arm = Joint(pm, LeftArm).slerpDrive;
        // Reacting loosens the arm's slerp spring below 50; without a reaction the game's drive of
        // spring 100, damper 5 and force 100 is left as it was.
        if (react) Assert.True(arm.positionSpring < 50, $"arm loosened: {arm.positionSpring}");
        else Assert.Equal((100f, 5f, 100f), (arm.positionSpring, arm.positionDamper, arm.maximumForce));
        hand.heldObject = null;
        Step(0.1f);
        Nav(pm).SwitchLocoState(GetUp, 0.5f, true);
        Assert.Equal(GetUp, Nav(pm).locoState);
    }
}

public class WeightJobTests : World
{
    [Fact]
    public void FullWeightScalesEveryBodyAndAResetRestoresIt()
    {
        var pm = Ready();
        Step(0.1f);
        var mass = new float[pm.muscles.Length]; var inertia = new Vector3[mass.Length];
        for (int m = 0; m < mass.Length; m++) { mass[m] = Body(pm, m).mass; inertia[m] = Body(pm, m).inertiaTensor; }
        // A slider value of 100 maps to 1.5, the same result StabilityModel.MassScale(100) gives
        // in RuleTests, so every body's mass and inertia tensor must grow by half.
        ModPage.Find<ValueElement<float>>("NPC weight (50 = normal)").Choose(100);
        Step(0.1f);
        for (int m = 0; m < mass.Length; m++) { Assert.Equal(mass[m] * 1.5f, Body(pm, m).mass, 4); Assert.Equal(inertia[m] * 1.5f, Body(pm, m).inertiaTensor); }
        Do("Reset active reactions");
        for (int m = 0; m < mass.Length; m++) { Assert.Equal(mass[m], Body(pm, m).mass); Assert.Equal(inertia[m], Body(pm, m).inertiaTensor); }
    }
}

public class MenuJobTests : World
{
    [Fact]
    public void MenuActionsTestTheNearestNpcReportCopyAndApplyRecommendedSettings()
    {
        var pm = Ready();
        // The reaction is queued, not applied at once: the chest is still at rest after 0.9 s and
        // recoils only within the following 0.3 s.
        Do("Test nearest NPC");
        Assert.StartsWith("Normal-hit reaction queued", LastNotification);
        Step(0.9f);
        Assert.Equal(Vector3.zero, Body(pm, Chest).velocity);
        Step(0.3f);
        // The test hit recoils the chest away from the player, who stands on +z.
        Assert.True(Body(pm, Chest).velocity.z < -0.2f, $"recoil {Body(pm, Chest).velocity}");
        Assert.Contains("After hit: ", Log);
        Assert.Contains("hit flinches=1", Log);

        Player.Head.position = new Vector3(0, 1.7f, 12);
        Step();
        Do("Test nearest NPC");
        Assert.StartsWith("No ready NPC within 8 m. Found 1 rigs, tracking 1.", LastNotification);
        Do("Show status");
        Assert.Contains("Enabled=True; player=True; found=1; tracked=1;", LastNotification);

        GUIUtility.systemCopyBuffer = "";
        Do("Copy mod settings");
        var json = JsonDocument.Parse(GUIUtility.systemCopyBuffer).RootElement;
        Assert.Equal("NPC Physics Overhaul", json.GetProperty("Mod").GetString());
        // The copied JSON holds Balance as a percent (65), while the preferences file stores it as
        // a fraction, as SettingsPageTests shows with 0.4 for 40.
        Assert.Equal(65, json.GetProperty("Balance").GetSingle(), 3);
        Assert.Equal(50, json.GetProperty("WeightPercent").GetSingle());

        Set("Enabled", false);
        Do("Test nearest NPC");
        Assert.StartsWith("Turn Enabled ON first", LastNotification);

        Do("Use recommended settings");
        var saved = File.ReadAllLines(MelonPreferences.FilePath);
        foreach (var line in new[] { "Enabled = true", "ReactionStrength = 1.25", "BraceStrength = 1" }) Assert.Contains(line, saved);
        Assert.True(ModPage.Find<ValueElement<bool>>("Enabled").Value);
        Assert.Equal(1.25f, ModPage.Find<ValueElement<float>>("Hit reactions").Value);
        Assert.Equal(1f, ModPage.Find<ValueElement<float>>("Protective arms").Value);
    }
}

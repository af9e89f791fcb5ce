/*
 * Scene tests for the mod's wiring: the settings page and saved preferences, which rigs get
 * tracked, what a hit does, how arm drives are limited and restored, how contacts become pushes or
 * stumbles, how a controller finds the torso, and how hook errors are throttled. Tests drive it
 * through Load, Menu, Scene, Ready and Step and read results from the status text, the log, the
 * rig's bodies and joints, or the preferences file.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace NpcPhysics.Tests;

public class SettingsPageTests : World
{
    [Fact]
    public void PageIsBuiltOnceTheRootExistsAndAChoiceIsSavedAndReadBack()
    {
        // Load and a step come before Menu and another step after it, so the single root element
        // shows the page is added once the root exists and not again on later steps.
        Load();
        Step(0.1f);
        Menu();
        Step(0.1f);
        Assert.Single(Page.Root.Elements);
        ModPage.Find<ValueElement<float>>("Balance strength (%)").Choose(40);
        // The slider's 40 percent is saved as the fraction 0.4, and after Quit and Load the page
        // reads it back as 40.
        Assert.Contains("BalanceStrength = 0.4", File.ReadAllText(MelonPreferences.FilePath));

        Loader.Quit();
        Load();
        Menu();
        Assert.Equal(40, ModPage.Find<ValueElement<float>>("Balance strength (%)").Value, 3);
    }
}

public class TrackingTests : World
{
    [Fact]
    public void ScanTracksNearReadyRigsUpToTheMaximumAndDropsThemOnDisableAndLevelLoad()
    {
        // Four rigs are found, but only the near one and Second, 1 m away, are tracked; Far, 30 m
        // off, and Prop, which has no behaviours and is logged as not a navigation NPC, are not.
        var near = Scene();
        NpcSpawner.Spawn(new Vector3(0, 0, 30), "Far");
        NpcSpawner.Spawn(new Vector3(-1, 0, 0), "Second");
        NpcSpawner.Spawn(new Vector3(1, 0, 0), "Prop").behaviours = new Il2CppReferenceArray<BehaviourBase>(0);
        Menu();
        Assert.Contains("found=4; tracked=2", Status());
        Assert.Contains("NPC not ready: Prop: not a navigation NPC", Log);

        ModPage.Find<ValueElement<int>>("Maximum NPCs").Choose(1);
        Step();
        Assert.Contains("tracked=1", Status());

        ModPage.Find<ValueElement<int>>("Maximum NPCs").Choose(64);
        Step();
        near.OnDisable();
        Assert.Contains("tracked=1", Status());
        Hooking.RaiseLevelLoading(default);
        Assert.Contains("tracked=0", Status());
    }
}

public class HitReactionTests : World
{
    [Fact]
    public void DamageIsAcceptedWithRecoilAndASevereHitKnocksDown()
    {
        var pm = Scene();
        Step(0.1f);
        Hit(pm, Chest, 2, new Vector3(0, 0, -1));
        Step();
        // Damage 2 becomes strength 0.57, the same value ReactionModel.DamageSeverity(2) gives in
        // RuleTests, and this ordinary hit leaves the loco state at Walk.
        Assert.Contains("Reaction accepted: Npc (11 bodies, 2 feet, 2 hands, 46.0 kg), strength=0.57", Log);
        Assert.True(Body(pm, Chest).velocity.z < -0.3f);
        Assert.Equal(BehaviourBaseNav.LocoState.Walk, Nav(pm).locoState);

        Step(0.3f);
        Hit(pm, Hips, 50);
        Step();
        Assert.Equal(BehaviourBaseNav.LocoState.Fall, Nav(pm).locoState);
    }
}

public class MotorResponseTests : World
{
    [Fact]
    public void AfterAHitArmDrivesStayWithinTheCapsAndOnceCalmTheGamesDriveIsBack()
    {
        var pm = Ready();
        Set("Active ragdoll assist", false);
        Step(0.1f);
        var arm = Joint(pm, LeftArm);
        Assert.Equal(100, arm.slerpDrive.positionSpring);

        Hit(pm, Chest, 2);
        Step(0.04f);
        // Shock is still above 0.5, so the arm caps (12, 1.5, 5) divided by influence 0.5 bound the drive.
        var d = arm.slerpDrive;
        Assert.InRange(d.positionSpring, 0, 48);
        Assert.InRange(d.positionDamper, 0, 3);
        Assert.InRange(d.maximumForce, 0, 10);

        Step(3);
        d = arm.slerpDrive;
        Assert.Equal((100f, 5f, 100f), (d.positionSpring, d.positionDamper, d.maximumForce));
    }
}

public class StumblingTests : World
{
    [Fact]
    public void SteadySideContactIsAPushAndAHardFootContactTrips()
    {
        var pm = Ready();
        Step(0.1f);
        var crate = new GameObject("Crate");
        crate.AddComponent<Rigidbody>().mass = 20;
        var contact = new Collision { collider = crate.AddComponent<Collider>(), relativeVelocity = new Vector3(2, 0, 0), impulse = new Vector3(2, 0, 0) };
        contact.contacts.Add(new ContactPoint { normal = new Vector3(1, 0, 0) });
        // Both loops keep up one steady contact, so the count runs across them: five frames are
        // not yet a push, eight are.
        for (int i = 0; i < 5; i++) { Body(pm, Chest).gameObject.SendMessage("OnCollisionStay", contact); Step(); }
        Assert.Contains("pushes=0;", Status());
        for (int i = 0; i < 3; i++) { Body(pm, Chest).gameObject.SendMessage("OnCollisionStay", contact); Step(); }
        Assert.Contains("pushes=1;", Status());

        // The same contact entering on a foot counts as a stumble at once, with no step in
        // between.
        Body(pm, LeftFoot).gameObject.SendMessage("OnCollisionEnter", contact);
        Assert.Contains("stumbles=1;", Status());
    }
}

public class ControllerRuleTests : World
{
    /// <summary>
    /// Names every body and its target B0, B1 and so on, so no name matches a bone pattern unless a
    /// test sets one.
    /// </summary>
    static PuppetMaster Rig(bool humanoid)
    {
        var pm = NpcSpawner.Spawn(Vector3.zero);
        pm.targetAnimator.isHuman = humanoid;
        for (int i = 0; i < pm.muscles.Length; i++) Body(pm, i).name = pm.muscles[i].target.name = "B" + i;
        return pm;
    }

    [Fact]
    public void TorsoComesFromTheHumanoidMapThenNamesThenGroups()
    {
        var pm = Rig(true);
        // The humanoid map wins: pointing Hips at the left leg's target makes that body the torso
        // position.
        pm.targetAnimator.bones[HumanBodyBones.Hips] = pm.muscles[LeftLeg].target;
        Assert.Equal(Body(pm, LeftLeg).worldCenterOfMass, NpcController.TryCreate(pm, out _).Position);

        pm = Rig(false);
        Body(pm, RightLeg).name = "mixamorig:Hips";
        Assert.Equal(Body(pm, RightLeg).worldCenterOfMass, NpcController.TryCreate(pm, out _).Position);

        pm = Rig(false);
        var controller = NpcController.TryCreate(pm, out var reason);
        Assert.Equal((Body(pm, Hips).worldCenterOfMass, "ready"), (controller.Position, reason));
        Assert.Contains("2 feet, 2 hands", controller.Description);
    }

    [Fact]
    public void MissingTorsoIsRefusedWithTheBodyNames()
    {
        var pm = Rig(false);
        // Regrouping the chest as an arm leaves no distinct torso bones, and the refusal lists all
        // 11 body names.
        pm.muscles[Chest].props.group = Muscle.Group.Arm;
        Assert.Null(NpcController.TryCreate(pm, out var reason));
        Assert.Equal("missing distinct torso bones; bodies=" + string.Join(",", Enumerable.Range(0, 11).Select(i => "B" + i)), reason);
    }

    [Fact]
    public void HookErrorsWarnOncePerTenSeconds()
    {
        Load();
        // The first 10 s carry time past any window opened at load; the second warning falls
        // inside the first one's window and is dropped, and the third, 10 s later, is logged.
        Time.unscaledTime += 10;
        NpcRegistry.ReportHookError(new InvalidOperationException("first"));
        NpcRegistry.ReportHookError(new InvalidOperationException("second"));
        Time.unscaledTime += 10;
        NpcRegistry.ReportHookError(new InvalidOperationException("third"));
        Assert.Equal(new[] { "first", "third" }, Log.Split('\n').Where(l => l.Contains("[WARNING] An NPC reaction was skipped: InvalidOperationException:")).Select(l => l.Trim().Split(' ').Last()));
    }
}

/*
 * Registers the mod's preferences with MelonPreferences, exposes them as range-limited static
 * getters, and builds the BoneMenu page that edits them. Initialize must run first: every getter
 * except Enabled reads its entry directly and would throw on a null entry, while Enabled just
 * reads as false. CreateMenu takes its starting values from the getters. Each control callback
 * writes its entry and saves the category to file. Changes to enabling, weight, distance and NPC
 * count also clear NpcRegistry.
 */
using System;
using BoneLib.BoneMenu;
using MelonLoader;

namespace NpcPhysics;

internal static class Settings
{
    /// <summary>
    /// Entries are private raw values; the public getters below are the read path.
    /// </summary>
    static MelonPreferences_Category category;
    static MelonPreferences_Entry<bool> enabled;
    static MelonPreferences_Entry<float> reaction;
    static MelonPreferences_Entry<float> balance;
    static MelonPreferences_Entry<float> brace;
    static MelonPreferences_Entry<float> recovery;
    static MelonPreferences_Entry<float> range;
    static MelonPreferences_Entry<int> maxNpcs;
    static MelonPreferences_Entry<bool> steps;
    static MelonPreferences_Entry<float> npcWeight;
    static MelonPreferences_Entry<bool> getUp;
    static MelonPreferences_Entry<bool> stumbling;
    static MelonPreferences_Entry<bool> activeRagdoll;
    static MelonPreferences_Entry<bool> walls;
    static MelonPreferences_Entry<bool> threats;
    static MelonPreferences_Entry<bool> grabReactions;

    public static void Initialize()
    {
        // The category and entry identifiers are the keys under which values are saved, so
        // renaming one reads a fresh default instead of the stored value.
        category = MelonPreferences.CreateCategory("EuphoriaStyleNPCs");
        enabled = category.CreateEntry("Enabled", true);
        reaction = category.CreateEntry("ReactionStrength", 1.0f);
        balance = category.CreateEntry("BalanceStrength", 0.65f);
        brace = category.CreateEntry("BraceStrength", 0.7f);
        recovery = category.CreateEntry("RecoverySeconds", 1.6f);
        range = category.CreateEntry("ActiveDistance", 25.0f);
        maxNpcs = category.CreateEntry("MaxActiveNPCs", 16);
        steps = category.CreateEntry("RecoverySteps", true);
        npcWeight = category.CreateEntry("NpcWeightPercent", 50.0f);
        getUp = category.CreateEntry("AllowGetUp", true);
        stumbling = category.CreateEntry("DynamicStumbling", true);
        activeRagdoll = category.CreateEntry("ActiveRagdollAssist", true);
        walls = category.CreateEntry("WallBracing", true);
        threats = category.CreateEntry("MovingObjectReactions", true);
        grabReactions = category.CreateEntry("GrabReactions", true);
        // Saving right after creation writes any newly created entries with their defaults to the
        // preferences file.
        category.SaveToFile(false);
    }

    /// <summary>
    /// Null-safe so callers can check Enabled before Initialize has run; it then reports false.
    /// </summary>
    public static bool Enabled => enabled?.Value ?? false;
    /// <summary>
    /// Each float getter passes the stored value, a fallback, a minimum and a maximum to
    /// ReactionModel.Safe.
    /// </summary>
    public static float Reaction => ReactionModel.Safe(reaction.Value, 1.0f, 0, 2);
    public static float Balance => ReactionModel.Safe(balance.Value, 0.65f, 0, 1.5f);
    public static float Brace => ReactionModel.Safe(brace.Value, 0.7f, 0, 1.5f);
    public static float Recovery => ReactionModel.Safe(recovery.Value, 1.6f, 0.4f, 5);
    public static float Range => ReactionModel.Safe(range.Value, 25, 5, 60);
    /// <summary>
    /// Out-of-range counts are clamped: 0 reads as 1 and 100 as 64.
    /// </summary>
    public static int MaxNpcs => Math.Clamp(maxNpcs.Value, 1, 64);
    public static bool Steps => steps.Value;
    public static float WeightPercent => ReactionModel.Safe(npcWeight.Value, 50, 0, 100);
    /// <summary>
    /// Derived on each read: weight 50 gives a scale of 1.0, 0 gives 0.5 and 100 gives 1.5.
    /// </summary>
    public static float MassScale => StabilityModel.MassScale(WeightPercent);
    public static bool GetUp => getUp.Value;
    public static bool Stumbling => stumbling.Value;
    public static bool ActiveRagdoll => activeRagdoll.Value;
    public static bool Walls => walls.Value;
    public static bool Threats => threats.Value;
    public static bool GrabReactions => grabReactions.Value;

    public static void CreateMenu()
    {
        // Controls start from the getters, so Initialize must already have run.
        var page = Page.Root.CreatePage("NPC Physics Overhaul", new UnityEngine.Color(0.25f, 0.85f, 1));
        // Kept in locals so the recommended-settings button can update what these controls
        // display.
        var enabledControl = page.CreateBool("Enabled", UnityEngine.Color.white, Enabled, v =>
        {
            enabled.Value = v;
            NpcRegistry.Clear();
            Save();
        });
        // Balance is stored as a fraction but shown as a percent: a stored 0.65 displays as 65,
        // and a slider value of 65 writes 0.65. Stored values above 1.0 display as 100, and the
        // slider writes at most 1.0 of the getter's 1.5 limit.
        var balanceControl = page.CreateFloat("Balance strength (%)", UnityEngine.Color.white,
            Math.Clamp(Balance * 100f, 0, 100), 5, 0, 100, v =>
            {
                balance.Value = v / 100f;
                Save();
            });
        // Weight is stored as the raw 0 to 100 slider value; MassScale converts it when read.
        page.CreateFloat("NPC weight (50 = normal)", UnityEngine.Color.white,
            WeightPercent, 5, 0, 100, v =>
            {
                npcWeight.Value = v;
                NpcRegistry.Clear();
                Save();
            });
        page.CreateBool("NPCs can stand back up", UnityEngine.Color.white, GetUp, v =>
        {
            getUp.Value = v;
            Save();
        });
        page.CreateBool("Dynamic stumbling", UnityEngine.Color.white, Stumbling, v =>
        {
            stumbling.Value = v;
            Save();
        });
        page.CreateBool("Active ragdoll assist", UnityEngine.Color.white, ActiveRagdoll, v =>
        {
            activeRagdoll.Value = v;
            Save();
        });
        // These two buttons only forward to NpcRegistry and change no setting.
        page.CreateFunction("Test nearest NPC", UnityEngine.Color.cyan,
            () => NpcRegistry.TestNearest());
        page.CreateFunction("Show status", UnityEngine.Color.cyan,
            () => NpcRegistry.ShowStatus());
        var reactionControl = page.CreateFloat("Hit reactions", UnityEngine.Color.white,
            Reaction, 0.1f, 0, 2, v =>
            {
                reaction.Value = v;
                Save();
            });
        var braceControl = page.CreateFloat("Protective arms", UnityEngine.Color.white,
            Brace, 0.1f, 0, 1.5f, v =>
            {
                brace.Value = v;
                Save();
            });
        var recoveryControl = page.CreateFloat("Recovery seconds", UnityEngine.Color.white,
            Recovery, 0.2f, 0.4f, 5, v =>
            {
                recovery.Value = v;
                Save();
            });
        var stepsControl = page.CreateBool("Recovery steps", UnityEngine.Color.white,
            Steps, v =>
            {
                steps.Value = v;
                Save();
            });
        page.CreateBool("React while grabbed", UnityEngine.Color.white,
            GrabReactions, v =>
            {
                grabReactions.Value = v;
                Save();
            });
        page.CreateBool("Brace against walls", UnityEngine.Color.white,
            Walls, v =>
            {
                walls.Value = v;
                Save();
            });
        page.CreateBool("React to moving objects", UnityEngine.Color.white,
            Threats, v =>
            {
                threats.Value = v;
                Save();
            });
        page.CreateFloat("Active distance", UnityEngine.Color.white,
            Range, 5, 5, 60, v =>
            {
                range.Value = v;
                NpcRegistry.Clear();
                Save();
            });
        // The slider range 1 to 64 matches the clamp in MaxNpcs.
        page.CreateInt("Maximum NPCs", UnityEngine.Color.white,
            MaxNpcs, 1, 1, 64, v =>
            {
                maxNpcs.Value = v;
                NpcRegistry.Clear();
                Save();
            });
        page.CreateFunction("Reset active reactions", UnityEngine.Color.white,
            () => NpcRegistry.Clear());
        // The anonymous object's property names become the JSON keys. Values come from the
        // range-limited getters rather than the raw entries, with balance converted back to a
        // percent.
        page.CreateFunction("Copy mod settings", UnityEngine.Color.cyan, () =>
        {
            UnityEngine.GUIUtility.systemCopyBuffer = System.Text.Json.JsonSerializer.Serialize(new
            {
                Mod = "NPC Physics Overhaul",
                Version = "1.1.0",
                Build = MainMod.Build,
                Enabled,
                Balance = Balance * 100,
                WeightPercent,
                GetUp,
                Stumbling,
                ActiveRagdoll,
                Reaction,
                Brace,
                Recovery,
                Steps,
                GrabReactions,
                Walls,
                Threats,
                Range,
                MaxNpcs
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            NpcRegistry.Notify("Mod settings copied to your clipboard.");
        });
        // Applies six settings, writing each entry and setting the matching control so the page
        // shows the new values. Balance uses 65 because that control works in percent. Weight,
        // distance, NPC count and the remaining toggles keep their values.
        page.CreateFunction("Use recommended settings", UnityEngine.Color.cyan, () =>
        {
            enabled.Value = true;
            reaction.Value = 1.25f;
            balance.Value = 0.65f;
            brace.Value = 1f;
            recovery.Value = 1.6f;
            steps.Value = true;
            enabledControl.Value = true;
            reactionControl.Value = 1.25f;
            balanceControl.Value = 65f;
            braceControl.Value = 1f;
            recoveryControl.Value = 1.6f;
            stepsControl.Value = true;
            NpcRegistry.Clear();
            Save();
            NpcRegistry.Notify("Recommended settings applied: enabled, hit reactions 1.25, protective arms 1.0, recovery 1.6 seconds.");
        });
    }

    /// <summary>
    /// Writes the whole category to the preferences file; every setting callback calls it after
    /// changing a value.
    /// </summary>
    static void Save() => category.SaveToFile(false);
}

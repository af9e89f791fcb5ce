/*
 * Keeps one NpcController per PuppetMaster and routes game hooks to it. UpdatePlayer runs each
 * frame. It refreshes the player's head position and held rigidbody IDs, rescans the scene about
 * once per unscaled second, prints a delayed after-hit report, and every two seconds drops
 * controllers that are unavailable or out of range. FixedUpdate ticks each tracked controller. The
 * hook entry points find the owning controller through pointer and body-ID lookup tables. TryTrack
 * fills those tables, and Remove and Clear empty them together so the tables never disagree.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace NpcPhysics;

internal static class NpcRegistry
{
    /// <summary>
    /// Tracked controllers, keyed by the PuppetMaster's native pointer.
    /// </summary>
    private static readonly Dictionary<IntPtr, NpcController> controllers = new();
    /// <summary>
    /// Reverse lookups from a muscle pointer or rigidbody instance ID back to the controller that
    /// registered it, so per-muscle and per-body hooks need no search.
    /// </summary>
    private static readonly Dictionary<IntPtr, NpcController> muscleOwners = new();
    private static readonly Dictionary<int, NpcController> bodyOwners = new();
    /// <summary>
    /// Earliest unscaled time a puppet may be attempted again; a stale entry is pruned 4 s after
    /// its due time.
    /// </summary>
    private static readonly Dictionary<IntPtr, float> retryAt = new();
    /// <summary>
    /// Distinct not-ready messages already logged; at most 24 are ever logged.
    /// </summary>
    private static readonly HashSet<string> loggedReasons = new();
    /// <summary>
    /// Reused scratch lists, so entries can be removed without changing a dictionary while it is
    /// being enumerated.
    /// </summary>
    private static readonly List<NpcController> ticking = new();
    private static readonly List<IntPtr> stale = new();
    private static int leftHeld, rightHeld, discovered, receivedHits, acceptedHits, fixedTicks;
    /// <summary>
    /// A negative reactionReportAt means no after-hit report is pending.
    /// </summary>
    private static float nextScan, nextPrune, nextError, reactionReportAt = -1;
    private static NpcController reportController;
    private static bool firstTrack;
    internal static Vector3 PlayerPosition { get; private set; }
    internal static bool HasPlayer { get; private set; }
    internal static int Count => controllers.Count;

    internal static void UpdatePlayer()
    {
        var head = Player.Head;
        HasPlayer = head != null;
        if (head != null) PlayerPosition = head.position;
        // Held IDs are refreshed even while disabled, so IsHeld stays current.
        leftHeld = HeldBody(Player.LeftHand);
        rightHeld = HeldBody(Player.RightHand);
        // Turning the feature off releases every controller once; later frames find Count at 0 and
        // skip the work.
        if (!Settings.Enabled) { if (Count > 0) Clear(); return; }
        if (HasPlayer && Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + 1f; Scan(); }
        if (reactionReportAt >= 0 && Time.time >= reactionReportAt)
        {
            // The report is skipped if its controller is no longer available.
            reactionReportAt = -1; if (reportController?.IsAvailable == true) MainMod.Log($"After hit: {reportController.Status}; {reportController.MotorStatus}; {reportController.JointStatus}; physics ticks={fixedTicks}."); reportController = null;
        }
        if (Time.unscaledTime < nextPrune) return;
        // Keys are gathered into stale first because Remove mutates controllers, which must not
        // change during its own foreach.
        nextPrune = Time.unscaledTime + 2f; stale.Clear();
        foreach (var pair in controllers) if (!pair.Value.IsAvailable || !InRange(pair.Value.Position)) stale.Add(pair.Key);
        foreach (var p in stale) Remove(p); stale.Clear();
        // For example, a retry set at t=10 is due at 12 and is removed once unscaled time passes
        // 16.
        foreach (var pair in retryAt) if (pair.Value < Time.unscaledTime - 4f) stale.Add(pair.Key);
        foreach (var p in stale) retryAt.Remove(p);
    }

    private static void Scan()
    {
        var found = UnityEngine.Object.FindObjectsOfType<PuppetMaster>();
        discovered = found.Length;
        foreach (var pm in found)
        {
            // Each rig is isolated, so one failing PuppetMaster does not stop the rest of the
            // scan.
            try { TryTrack(pm); } catch (Exception ex) { ReportHookError(ex); }
        }
    }

    internal static void FixedUpdate()
    {
        // Physics ticks are counted even while disabled; the count only feeds status text.
        fixedTicks++;
        if (!Settings.Enabled) return;
        // The values are copied because Remove inside the loop would modify controllers.
        ticking.Clear(); ticking.AddRange(controllers.Values);
        foreach (var c in ticking)
        {
            try
            {
                if (!c.IsAvailable || !InRange(c.Position)) { Remove(c.Puppet); continue; }
                c.Tick();
            }
            catch (Exception ex) { Remove(c.Puppet); ReportHookError(ex); }
        }
    }

    /// <summary>
    /// This gets the rigidbody instance ID a hand holds. When the hand has an attached receiver and
    /// a joint with a connected body, that body is used. Otherwise the nearest parent Rigidbody of
    /// the held object is used. 0 means nothing is held.
    /// </summary>
    private static int HeldBody(Il2CppSLZ.Marrow.Hand hand)
    {
        if (hand == null) return 0;
        if (hand.AttachedReceiver != null && hand.joint != null && hand.joint.connectedBody != null)
            return hand.joint.connectedBody.GetInstanceID();
        var held = Player.GetObjectInHand(hand);
        if (held == null) return 0;
        var body = held.GetComponentInParent<Rigidbody>();
        return body != null ? body.GetInstanceID() : 0;
    }

    /// <summary>
    /// 0 is excluded because HeldBody uses it for an empty hand.
    /// </summary>
    internal static bool IsHeld(int bodyId) => bodyId != 0 && (bodyId == leftHeld || bodyId == rightHeld);
    /// <summary>
    /// Squared distances avoid a square root; with Range 10 anything within 100 squared units
    /// passes.
    /// </summary>
    internal static bool InRange(Vector3 position) => HasPlayer && (position - PlayerPosition).sqrMagnitude <= Settings.Range * Settings.Range;

    private static NpcController TryTrack(PuppetMaster pm)
    {
        if (pm == null || !Settings.Enabled || !HasPlayer) return null;
        // An existing controller is returned before any readiness or range check.
        if (controllers.TryGetValue(pm.Pointer, out var existing)) return existing;
        if (retryAt.TryGetValue(pm.Pointer, out var retryTime) && Time.unscaledTime < retryTime) return null;
        // The retry time is stamped before the readiness checks, so a puppet that is not ready is
        // re-examined at most every 2 s instead of on every scan or hit.
        retryAt[pm.Pointer] = Time.unscaledTime + 2f;
        if (!pm.initiated || !pm.isActiveAndEnabled || !pm.isAlive || pm.isKilling || Count >= Settings.MaxNpcs || !InRange(pm.transform.position))
            return null;
        var controller = NpcController.TryCreate(pm, out var reason);
        if (controller == null)
        {
            var entry = $"{pm.name}: {reason}";
            // Add returns false for a duplicate, so each name-and-reason pair is logged once.
            if (loggedReasons.Count < 24 && loggedReasons.Add(entry)) MainMod.Log($"NPC not ready: {entry}");
            return null;
        }
        controllers.Add(pm.Pointer, controller);
        // A later controller overwrites any shared muscle or body key.
        foreach (var p in controller.MusclePointers) muscleOwners[p] = controller;
        foreach (var id in controller.BodyIds) bodyOwners[id] = controller;
        retryAt.Remove(pm.Pointer);
        if (!firstTrack) MainMod.Log("NPC controller attached: " + controller.Description);
        firstTrack = true;
        return controller;
    }

    internal static void Hit(PuppetMaster pm, int muscleIndex, float severity, Vector3 direction, bool addRecoil = false)
    {
        if (!Settings.Enabled || pm == null) return;
        receivedHits++;
        // A hit can attach a controller on demand, subject to the same throttling and limits as a
        // scan.
        var controller = TryTrack(pm);
        if (controller != null && controller.Hit(muscleIndex, severity, direction, addRecoil))
        {
            acceptedHits++;
            // Only the first three accepted hits schedule a report, 0.15 s later in scaled time.
            if (acceptedHits <= 3)
            {
                MainMod.Log($"Reaction accepted: {controller.Description}, strength={severity:F2}");
                reportController = controller; reactionReportAt = Time.time + 0.15f;
            }
        }
    }

    internal static void Trip(PuppetMaster pm, int muscleIndex, float severity, Vector3 direction)
    {
        if (Settings.Enabled && Settings.Stumbling && pm != null) TryTrack(pm)?.Trip(muscleIndex, severity, direction);
    }
    internal static void Push(int bodyId, Collision collision)
    { if (Settings.Enabled && Settings.Stumbling && bodyOwners.TryGetValue(bodyId, out var c)) c.ObservePush(bodyId, collision); }
    internal static void AdjustDrive(Muscle muscle, ref float weight, ref float spring, ref float damper)
    { if (Settings.Enabled && muscle != null && muscleOwners.TryGetValue(muscle.Pointer, out var c)) c.AdjustDrive(muscle, ref weight, ref spring, ref damper); }
    internal static void AdjustMapping(Muscle muscle, ref float mapping)
    { if (Settings.Enabled && muscle != null && muscleOwners.TryGetValue(muscle.Pointer, out var c)) c.AdjustMapping(muscle, ref mapping); }
    internal static bool AllowGetUp(BehaviourBaseNav nav)
    {
        // Untracked or disabled puppets are never blocked from getting up.
        if (!Settings.Enabled || nav == null || nav.puppetMaster == null) return true;
        return !controllers.TryGetValue(nav.puppetMaster.Pointer, out var c) || c.AllowGetUp;
    }
    internal static void FinalizeDrive(Muscle muscle)
    { if (Settings.Enabled && muscle != null && muscleOwners.TryGetValue(muscle.Pointer, out var c)) c.FinalizeDrive(muscle); }

    internal static void TestNearest()
    {
        if (!Settings.Enabled) { Notify("Turn Enabled ON first. Your saved setting is OFF."); return; }
        if (!HasPlayer) { Notify("Load into a level first."); return; }
        // Retry timers are cleared so this scan re-attempts every rig immediately.
        retryAt.Clear();
        Scan();
        // 64 is the squared distance for 8 m, matching the notification text.
        NpcController best = null; var bestD = 64f;
        foreach (var c in controllers.Values)
        {
            var d = (c.Position - PlayerPosition).sqrMagnitude;
            if (c.CanTest && d < bestD) { bestD = d; best = c; }
        }
        if (best == null) { Notify($"No ready NPC within 8 m. Found {discovered} rigs, tracking {Count}. Spawn Ford/Nullbody, then Show status."); return; }
        best.TestReaction(); reportController = best; reactionReportAt = Time.time + 1.15f;
        Notify("Normal-hit reaction queued. Close BoneMenu to watch it. No damage is dealt.");
    }

    internal static void ShowStatus()
    {
        Notify($"Build={MainMod.Build}; Enabled={Settings.Enabled}; player={HasPlayer}; found={discovered}; tracked={Count}; hits={acceptedHits}/{receivedHits}; physics ticks={fixedTicks}.");
        foreach (var c in controllers.Values) MainMod.Log($"{c.Description}: {c.Status}; {c.MotorStatus}; {c.JointStatus}");
    }
    internal static void Notify(string message)
    {
        MainMod.Log(message);
        Notifier.Send(new Notification { Title = "NPC Physics Overhaul", Message = message, Type = NotificationType.Information, ShowTitleOnPopup = true, PopupLength = 6f });
    }

    internal static void Remove(PuppetMaster pm)
    { if (pm != null) { Remove(pm.Pointer); retryAt.Remove(pm.Pointer); } }

    private static void Remove(IntPtr pointer)
    {
        if (!controllers.Remove(pointer, out var c)) return;
        foreach (var p in c.MusclePointers) muscleOwners.Remove(p);
        foreach (var id in c.BodyIds) bodyOwners.Remove(id);
        // Release failures are reported after the lookup entries are already gone, so the
        // controller never stays half-registered.
        try { c.Release(); } catch (Exception ex) { ReportHookError(ex); }
    }

    internal static void Clear()
    {
        foreach (var c in controllers.Values) { try { c.Release(); } catch (Exception ex) { ReportHookError(ex); } }
        controllers.Clear(); muscleOwners.Clear(); bodyOwners.Clear(); retryAt.Clear(); loggedReasons.Clear();
        reportController = null; reactionReportAt = -1;
        // Counters and the first-attach flag are reset, and nextScan is zeroed so the next enabled
        // frame scans at once.
        discovered = fixedTicks = acceptedHits = receivedHits = 0; firstTrack = false; nextScan = 0;
    }

    internal static void ReportHookError(Exception ex)
    {
        // At most one warning is written per 10 unscaled seconds; errors in between are dropped.
        if (Time.unscaledTime < nextError) return; nextError = Time.unscaledTime + 10f;
        MainMod.Instance.LoggerInstance.Warning("An NPC reaction was skipped: " + ex.GetType().Name + ": " + ex.Message);
    }
}

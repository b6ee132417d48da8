/*
 * Sets how a ridden ground mount moves when the local player owns the ride. RideStats carries
 * optional handling numbers with range checks, and Resolve merges built-in defaults, chosen by
 * creature family or posture, with a per-species row from the mount document. Start resolves those
 * stats for one mount at a time and starts the helper modules, and Stop clears the shared state.
 * Input turns controls into a steady heading and the moving flag. Brain and Auto choose between
 * vanilla AI, passive control and saddle riding, and Walk swaps speed fields in for one
 * UpdateWalking call before restoring them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace RenbeNor;
/// <summary>
/// Null properties mean unset: Valid accepts them, and Resolve fills them from defaults.
/// </summary>
public sealed class RideStats
{
    public float? Jog { get; set; }
    public float? Sprint { get; set; }
    public float? Turn { get; set; }
    public float? Response { get; set; }
    public float? Acceleration { get; set; }
    public float? Brake { get; set; }
    public float? Climb { get; set; }
    public float? Steps { get; set; }
    public float? ProtectionMin { get; set; }
    public float? ProtectionMax { get; set; }

    private static bool Within(float? n, float lo, float hi) =>
        n == null || n >= lo && n <= hi;

    /// <summary>
    /// Each set value must lie in its range. Comparisons with a missing value are false, so the
    /// jog-below-sprint and min-below-max checks apply only when both values are set, and the two
    /// protection bounds must be both set or both unset.
    /// </summary>
    internal bool Valid() =>
        Within(Jog, 1f, 12f) && Within(Sprint, 1f, 22f) && !(Jog > Sprint) &&
        Within(Turn, 45f, 720f) && Within(Response, 1f, 60f) && Within(Acceleration, 1f, 60f) &&
        Within(Brake, 1f, 80f) && Within(Climb, 20f, 60f) && Within(Steps, 0f, 1f) &&
        (ProtectionMin == null) == (ProtectionMax == null) && Within(ProtectionMin, 0f, .6f) &&
        Within(ProtectionMax, 0f, .6f) && !(ProtectionMin > ProtectionMax);

    /// <summary>
    /// Family maps a variant to a shared key when it has one; otherwise the id itself is matched,
    /// and unlisted ids get a default chosen by posture.
    /// </summary>
    internal static RideStats Resolve(MountDocument doc, string id, string posture)
    {
        RideStats fallback;
        switch (Standalone.Family(id) ?? id)
        {
            case "Wolf": case "Ulv":
                fallback = Make(5.8f, 12f, 425f, 24f, 23f, 34f, 53f, .42f); break;
            case "Deer": case "RottingElk_TW":
                fallback = Make(6f, 13f, 320f, 17f, 19f, 26f, 48f, .54f); break;
            case "Fox_TW": fallback = Make(5f, 10f, 465f, 28f, 25f, 36f, 49f, .34f); break;
            case "Boar": fallback = Make(4.6f, 9f, 295f, 16f, 16f, 24f, 46f, .65f); break;
            case "Lox": fallback = Make(4.5f, 9f, 185f, 11f, 12f, 18f, 47f, .8f); break;
            case "Asksvin": fallback = Make(5.6f, 12f, 325f, 19f, 20f, 28f, 49f, .62f); break;
            case "Unbjorn": case "Bjorn":
                fallback = Make(4.8f, 10f, 245f, 13f, 14f, 21f, 50f, .82f); break;
            case "Troll": case "StoneGolem": case "ObsidianGolem_TW": case "GoblinBrute":
                fallback = Make(4f, 8f, 175f, 9f, 10f, 15f, 45f, 1f); break;
            case "Fenring": case "FenringMage_TW":
                fallback = Make(5.5f, 11f, 365f, 20f, 21f, 29f, 51f, .63f); break;
            case "Goblin": case "Greydwarf":
                fallback = Make(4.6f, 9f, 340f, 19f, 18f, 27f, 46f, .6f); break;
            default:
                fallback = posture == "Vertical" ? Make(4.5f, 9f, 265f, 14f, 15f, 22f, 46f, .78f) :
                    Make(5f, 10f, 285f, 16f, 17f, 25f, 47f, .75f);
                break;
        }
        // A matching row overrides only the fields it sets, except protection, which is taken from
        // the row as is and stays null when there is no row.
        if (doc.Handling != null && doc.Handling.TryGetValue(id, out RideStats row))
        {
            fallback.Jog = row.Jog ?? fallback.Jog;
            // Sprint never drops below jog: with the Wolf default, a row of Jog 8 and Sprint 6
            // yields sprint 8, and Jog 7 with no Sprint keeps sprint 12.
            fallback.Sprint = Math.Max(fallback.Jog.Value, (row.Sprint ?? fallback.Sprint).Value);
            fallback.Turn = row.Turn ?? fallback.Turn;
            fallback.Response = row.Response ?? fallback.Response;
            fallback.Acceleration = row.Acceleration ?? fallback.Acceleration;
            fallback.Brake = row.Brake ?? fallback.Brake;
            fallback.Climb = row.Climb ?? fallback.Climb;
            fallback.Steps = row.Steps ?? fallback.Steps;
            fallback.ProtectionMin = row.ProtectionMin;
            fallback.ProtectionMax = row.ProtectionMax;
        }
        return fallback;
    }

    /// <summary>
    /// Builds a row with every movement field set and no protection bounds.
    /// </summary>
    private static RideStats Make(float jog, float sprint, float turn, float response,
        float acceleration, float brake, float climb, float steps) =>
        new RideStats { Jog = jog, Sprint = sprint, Turn = turn, Response = response,
            Acceleration = acceleration, Brake = brake, Climb = climb, Steps = steps };

    /// <summary>
    /// Steps prints as a whole-number percentage, so 0.42 shows as about 42 percent.
    /// </summary>
    public override string ToString() =>
        $"Jog {Jog} / sprint {Sprint} m/s, turn {Turn} deg/s, response {Response}, acceleration {Acceleration}, brake {Brake}, climb {Climb} deg, steps {Steps:P0}";
}

internal static class RideHandling
{
    /// <summary>
    /// The single ride handled at a time, set by Start and cleared by Stop.
    /// </summary>
    private static GroundMount active;
    private static RideStats stats;
    /// <summary>
    /// True while steering input is being applied; Input sets it, and Control or a missing input
    /// clears it.
    /// </summary>
    private static bool moving;
    /// <summary>
    /// Smoothed yaw in degrees that Input feeds to the saddle as its facing.
    /// </summary>
    private static float heading;
    /// <summary>
    /// The character whose run speed factor is pinned to 1 during one UpdateWalking call while a
    /// training curve is active.
    /// </summary>
    private static Character trialWriter;
    internal static bool Steering => moving;
    internal static void Apply(RideStats next) { stats = next; }
    internal static void Install(Harmony h)
    {
        h.PatchAll(typeof(Input)); h.PatchAll(typeof(Brain)); h.PatchAll(typeof(Auto));
        RideMobility.Install(h);
        RideFooting.Install(h);
        RideView.Install(h);
        RiderProfile.Bind();
        h.PatchAll(typeof(RunFactor));
        h.PatchAll(typeof(Walk)); h.PatchAll(typeof(Climb)); h.PatchAll(typeof(Steps));
        h.PatchAll(typeof(RiderDamage));
    }
    internal static void Start(GroundMount m)
    {
        // Calling Stop first keeps a previous ride's helpers and flags from carrying over, and a
        // mount without placement counts as horizontal.
        Stop(); m.Profile(out MountPlacement placement);
        stats = RideStats.Resolve(MountRuntime.Policy, m.Species,
            placement?.Posture ?? "Horizontal"); active = m;
        RideMobility.Begin(m);
        RideTraining.Begin(m);
        RideFooting.Begin(m.Body);
        RideView.Begin(m);
    }
    internal static void Stop()
    {
        RideTraining.End(); RideFooting.Reset(); RideMobility.Reset(); active = null;
        // Clearing Automatic makes each ride start in manual mode.
        moving = false; Automatic = false; stats = null;
        RideView.Reset();
    }
    internal static bool Automatic { get; private set; }
    internal static GroundMount Current => active;
    /// <summary>
    /// Holds only while the local player's current doodad controller is this mount's saddle.
    /// </summary>
    internal static bool Mounted => active != null && active.Body && active.Controller &&
        Player.m_localPlayer && (Player.m_localPlayer.GetDoodadController() as Sadle) == active.Controller;
    internal static bool OwnsRide()
    {
        // Besides being mounted, the mount's ZDO must be locally owned and name the local player
        // as its user; a non-native ride also needs its stored ride tag to equal LocalRide.
        return Mounted && active.Data?.IsOwner() == true && active.Data.GetLong(ZDOVars.s_user, 0L) ==
            Player.m_localPlayer.GetZDOID().UserID &&
            (active.Native || active.LocalRide != null &&
            active.Data.GetString("KT.Ride.v1", "") == active.LocalRide);
    }
    /// <summary>
    /// 2 means steering input, 0 means automatic with no input, and 1 means manual with no input;
    /// Mode(true, true) gives 2.
    /// </summary>
    internal static int Mode(bool automatic, bool input) => input ? 2 : automatic ? 0 : 1;
    internal static int Control(MonsterAI ai)
    {
        // 0 leaves vanilla AI in charge, both for mounts not owned here and, through Mode, for
        // automatic riding with no input.
        if (active == null || ai != active.Brain || !OwnsRide()) return 0;
        // A stale moving flag is dropped once movement is no longer allowed.
        if (moving && !MountedControls.Movement()) moving = false;
        return Mode(Automatic, moving);
    }
    internal static void Toggle()
    {
        // Any running training is interrupted before the mode flips.
        RideTraining.Interrupt();
        Automatic = !Automatic; MountRuntime.Message(Automatic ? "Riding: Auto" : "Riding: Manual");
    }
    /// <summary>
    /// Fraction of the remaining gap closed over the elapsed time: 0.02 s at response 24 gives 1 −
    /// e^−0.48, about 0.38.
    /// </summary>
    internal static float Blend(float seconds, float response) =>
        (float)(1 - Math.Exp(-seconds * response));
    internal static bool CanSprint(float stamina) => stamina > 0f;
    /// <summary>
    /// A squared length over 0.04 means an input magnitude over 0.2; the forward-drive flag counts
    /// as input regardless.
    /// </summary>
    internal static bool HasInput(float x, float z, bool auto) => auto || x * x + z * z > 0.04f;
    /// <summary>
    /// Reused buffer for footstep sounds, cleared after each use.
    /// </summary>
    private static readonly List<ZSFX> sounds = new List<ZSFX>();

    /// <summary>Vanilla AI chooses Follow ahead of passive Idle, so it would path to
    /// the rider independently. Take over only the owner's live controlled mount.</summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI), typeof(float))]
    private static class Brain
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MonsterAI __instance, float __0, ref bool __result,
            ref Character ___m_targetCreature, ref StaticTarget ___m_targetStatic)
        {
            // Mode 0 runs the vanilla AI unchanged.
            int mode = Control(__instance);
            if (mode == 0) return true;
            __result = PassiveBrain.tick(__instance, __0);
            // When the passive tick reports false, vanilla is still skipped and false is returned.
            if (!__result) return false;
            if (!Automatic)
            {
                // Do not retain a patrol/combat hostile as a passive rider's target.
                ___m_targetCreature = null; ___m_targetStatic = null;
                ZDO z = active.Data;
                // The target flag is written only when it is set.
                if (z.GetBool(ZDOVars.s_haveTargetHash, false)) z.Set(ZDOVars.s_haveTargetHash, false);
            }
            // Travel cost is charged each tick in manual mode without input.
            if (mode == 1) MountedControls.TravelCost(active, __0);
            // Without steering input, or when the saddle's UpdateRiding reports false, the mount
            // stops and drops to walking.
            if (mode != 2 || !active.Controller.UpdateRiding(__0))
            {
                __instance.StopMoving();
                active.Body.SetRun(false);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateRiding), typeof(float))]
    private static class Auto
    {
        private static bool Prefix(Sadle __instance, float __0, ref bool __result)
        {
            // Applies only to automatic riding without steering input; vanilla riding is skipped
            // while travel cost is still charged.
            if (!Automatic || moving || active?.Controller != __instance || !OwnsRide())
                return true;
            MountedControls.TravelCost(active, __0);
            __result = false; return false;
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls), typeof(Vector3), typeof(Vector3),
        typeof(bool), typeof(bool), typeof(bool))]
    private static class Input
    {
        private static void Prefix(Sadle __instance, ref Vector3 __0, ref Vector3 __1,
            ref bool __2, bool __3, ref bool __4)
        {
            // The arguments are read by use: the first vector as movement input, the second as
            // facing, the first flag as run and the second as forward drive.
            if (active == null || __instance != active.Controller || !OwnsRide()) return;
            // Running is refused when the saddle has no stamina left.
            if (__2 && !CanSprint(__instance.GetStamina())) __2 = false;
            // Forward drive counts only while the input is not pulling back.
            Vector3 input = __0; bool sprint = __3 && input.z >= 0f;
            if (!HasInput(input.x, input.z, sprint) || !MountedControls.Movement())
            {
                // With no input, or with movement not allowed, steering stops and the saddle
                // receives a backward input with the mount's own forward as facing.
                moving = false; __0 = Vector3.back; __1 = active.Body.transform.forward;
                __2 = false; __4 = true; return;
            }
            // A near-zero horizontal facing falls back to the player's forward.
            Vector3 current = __1; if (current.x * current.x + current.z * current.z < .0001f)
                current = Player.m_localPlayer.transform.forward;
            // Intent adds the facing yaw to the input angle, and forward drive treats the input as
            // fully forward: facing along +z (0 degrees) with input x = 1, z = 0 gives 90 degrees.
            float intent = (Mathf.Atan2(current.x, current.z) +
                Mathf.Atan2(input.x, sprint ? 1f : input.z)) * Mathf.Rad2Deg;
            // The first steering frame snaps to the intent, and later frames ease toward it at the
            // species' response rate.
            heading = moving ? Mathf.LerpAngle(heading, intent, Blend(Time.deltaTime, stats.Response.Value)) : intent;
            moving = true;
            // Force surface-relative forward, independent of the camera-forward
            // damping and turn curves it feeds in vanilla StepControlls.
            __0 = Vector3.forward;
            __1 = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
        }
    }

    /// <summary>Trial-local attribution; no mount or global state is mutated.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetRunSpeedFactor))]
    private static class RunFactor
    {
        private static bool Prefix(Character __instance, ref float __result)
        {
            // Only the character that Walk recorded during a training trial is affected.
            if (trialWriter == null || trialWriter != __instance) return true;
            __result = 1f; return false;
        }
    }

    private struct Saved
    {
        /// <summary>
        /// Snapshot of the fields Walk overwrites; Applied tells the finalizer whether to restore
        /// them.
        /// </summary>
        internal bool Applied; internal float Jog, Run, Turn, RunTurn, Acceleration;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking), typeof(float))]
    private static class Walk
    {
        private static void Prefix(Character __instance, float __0, out Saved __state)
        {
            __state = default;
            if (active == null || __instance != active.Body || !OwnsRide()) return;
            Character c = __instance;
            // With no saddle stamina the mount is forced to walk.
            if (!CanSprint(active.Controller.GetStamina())) c.SetRun(false);
            // Automatic riding without input keeps vanilla speeds, and a load below 1 only scales
            // jog and run: a load of 0.5 halves them.
            bool idle = Automatic && !moving;
            float load = active.LoadFactor;
            if (idle && load >= 1f) return;  // untouched idle/restore path
            __state = new Saved { Applied = true, Jog = c.m_speed, Run = c.m_runSpeed,
                Turn = c.m_turnSpeed, RunTurn = c.m_runTurnSpeed,
                Acceleration = c.m_acceleration };
            if (idle) { c.m_speed *= load; c.m_runSpeed *= load; return; }
            // During an active training curve, the run speed factor is pinned to 1 for this call.
            if (RideTraining.Result?.Curve.Active == true) trialWriter = c;
            c.m_speed = stats.Jog.Value * load;
            c.m_runSpeed = stats.Sprint.Value * load; c.m_turnSpeed = stats.Turn.Value;
            // Run turning is 85 percent of turn speed.
            c.m_runTurnSpeed = c.m_turnSpeed * .85f;
            // Acceleration scales with the elapsed time, and braking uses half the brake value:
            // Brake 34 at 0.02 s gives 0.34.
            c.m_acceleration = (moving ? stats.Acceleration.Value : stats.Brake.Value * .5f) * __0;
        }
        /// <summary>
        /// As a finalizer, this restores the snapshot and clears trialWriter even if UpdateWalking
        /// throws.
        /// </summary>
        private static void Finalizer(Character __instance, Saved __state)
        {
            if (!__state.Applied) return;
            trialWriter = null;
            __instance.m_speed = __state.Jog; __instance.m_runSpeed = __state.Run;
            __instance.m_turnSpeed = __state.Turn; __instance.m_runTurnSpeed = __state.RunTurn;
            __instance.m_acceleration = __state.Acceleration;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetSlideAngle))]
    private static class Climb
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // The resolved climb angle replaces the slope limit for the owned mount.
            if (active != null && __instance == active.Body && OwnsRide()) __result = stats.Climb.Value;
        }
    }

    [HarmonyPatch(typeof(FootStep), nameof(FootStep.SetEffectCreator), typeof(GameObject))]
    private static class Steps
    {
        private static void Postfix(Character ___m_character, GameObject __0)
        {
            // Unlike the other patches, this one does not require ride ownership, and a Steps
            // value of 1 or more leaves volumes unchanged.
            if (active == null || ___m_character != active.Body || !__0 ||
                stats.Steps.Value >= 1f) return;
            __0.GetComponentsInChildren(sounds);
            foreach (ZSFX sound in sounds)
                if (sound) sound.SetVolumeModifier(sound.GetVolumeModifier() * stats.Steps.Value);
            sounds.Clear();
        }
    }
}

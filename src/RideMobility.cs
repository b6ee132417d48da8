/*
 * Replaces the mounted jump and adds mount swimming for the local ride, either standalone or with
 * modifier delegates bound by reflection from a bridge type. Bind resolves those delegates before
 * Install decides whether to patch. Begin records a GroundMount and its epoch, and Owns
 * re-validates that session on each use and calls Reset when it fails. The SetControls prefix
 * turns the jump input into a custom jump that spends saddle stamina and starts a Leap, which the
 * UpdateMotion postfix clamps until landing or expiry. The water patches temporarily enable
 * swimming and rescale swim values, restoring the originals in finalizers.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RenbeNor
{
    internal static class RideMobility
    {
        /// <summary>
        /// Species reads these four positional items into a MountProfile; they are called only
        /// while paired is true.
        /// </summary>
        private static Func<string, (float, float, float, float)> profile;
        private static Func<ZDO, long, (float, float, float)> jumpMods;
        /// <summary>
        /// Only the fourth item is read alone: the Water patch lets a mount with no profile swim
        /// speed swim when that item is positive.
        /// </summary>
        private static Func<ZDO, (float, float, float, float)> swimMods;
        private static Func<Sadle, float, float> effectiveCost;
        private static Func<bool> sprint;
        /// <summary>
        /// paired is set only after every bridge delegate resolved and the owner callback was
        /// registered; external is set when one specific outside plugin ID is loaded.
        /// </summary>
        private static bool paired, external;
        private static bool autoSprint;
        /// <summary>
        /// Frame of the last auto-sprint toggle, so repeated Sprint calls within one frame flip the
        /// toggle at most once.
        /// </summary>
        private static int sprintFrame;
        private static GroundMount ride;
        /// <summary>
        /// Ride epoch read from the ZDO at Begin; Owns drops the session as soon as the stored
        /// value differs.
        /// </summary>
        private static long epoch;
        private static Leap leap;

        internal static bool Linked => paired;

        /// <summary>
        /// A missing method leaves GetMethod returning null, so CreateDelegate throws; paired then
        /// stays false and only the warning is logged.
        /// </summary>
        internal static void Bind(Type bridge)
        {
            T E<T>(string name) where T : Delegate =>
                (T)Delegate.CreateDelegate(typeof(T), bridge.GetMethod(name));

            try
            {
                profile = E<Func<string, (float, float, float, float)>>("MobilityBaseV1");
                jumpMods = E<Func<ZDO, long, (float, float, float)>>("JumpModifiersV1");
                swimMods = E<Func<ZDO, (float, float, float, float)>>("SwimModifiersV1");
                effectiveCost = E<Func<Sadle, float, float>>("MountCostV1");
                sprint = E<Func<bool>>("SprintPressedV1");
                // Hands Owns to the bridge so it can ask whether this code currently controls a
                // given character's mobility.
                E<Action<Func<Character, bool>>>("SetMobilityOwnerV1").Invoke(Owns);
                paired = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Companions keeps jump and swim controls. Mobility v1 unavailable: " + e.Message);
            }
        }

        internal static void Install(Harmony h)
        {
            new Terminal.ConsoleCommand("kt_mobility",
                "Inspect current local ride authority and movement limits",
                args => { string report = Report(); args.Context.AddString(report); Plugin.Log.LogInfo(report); });

            external = Chainloader.PluginInfos.ContainsKey("balrond.astafaraios.BalrondMountJumping");
            // The console command is registered in every case, but no patches are applied when the
            // outside plugin is present or HasCompanions is set without a bound bridge.
            if (external || (Plugin.HasCompanions && !paired))
            {
                return;
            }

            h.PatchAll(typeof(JumpInput));
            h.PatchAll(typeof(Motion));
            h.PatchAll(typeof(Water));
            h.PatchAll(typeof(Swimming));
            Plugin.Log.LogInfo("KT mounted mobility v1 " + (paired ? "with Companions modifiers" : "standalone"));
        }

        private static string Report()
        {
            // Each early return names the first failed condition, checked in the same order that
            // Install and Owns use.
            if (!RideHandling.Mounted) return "No active local ride.";
            if (external) return "External mounted controls detected. KT defers jumping and swimming.";
            if (Plugin.HasCompanions && !paired) return "Companions fallback. Mobility v1 unavailable.";
            if (ride == null || !Owns(ride.Body)) return "No valid KT mobility session.";

            MountProfile profile = Profile();
            // Standalone leaves the modifiers at zero, so Height receives (0, 0, 0).
            var mods = paired ? jumpMods(ride.Data, Player.m_localPlayer.GetPlayerID()) : default;
            float height = profile.Height(mods.Item1, mods.Item2, mods.Item3);
            (float speed, float acceleration) swim = SwimmingInfo(profile, ride.Body.m_swimSpeed, ride.Data,
                RideTraining.Result?.WaterAcceleration ?? 1f);
            string owner = paired ? "KC modifiers" : "standalone";
            Character body = ride.Body;

            // The printed acceleration factor is 1 plus the additive change, matching how the
            // Swimming prefix multiplies m_swimAcceleration.
            return $"Scale {body.transform.lossyScale}, grounded {body.IsOnGround()}, speed {body.GetVelocity().magnitude:0.##} m/s. " +
                $"KT v1 {ride.Species} ({owner}) epoch {epoch}, auto sprint {autoSprint}, airborne limit {leap.Body != null}. " +
                $"Jump target {height:0.##} m (base {profile.JumpHeight:0.##}), forward cap {profile.JumpSpeed:0.##} m/s, reach {profile.JumpReach:0.##} m. " +
                $"Swim target {swim.speed:0.##} m/s, acceleration x{1f + swim.acceleration:0.##}.";
        }

        /// <summary>
        /// Example: no outside plugin, HasCompanions set but not linked gives false whatever native
        /// and fitted are; without companions, a native mount or a fitted mount suffices.
        /// </summary>
        internal static bool Eligible(bool externalControls, bool companions, bool linked, bool native, bool fitted) =>
            !externalControls && (!companions || linked) && (native || fitted);

        internal static void Begin(GroundMount m)
        {
            // A session is recorded only when the mount is eligible and has ZDO data; otherwise
            // ride and epoch are not touched.
            if (!Eligible(external, Plugin.HasCompanions, paired, m.Native,
                m.Fit != null && m.LocalRide != null) || m.Data == null) return;
            epoch = m.Data.GetLong("KT.RideEpoch.v1");
            ride = m;
        }

        internal static void Reset()
        {
            ride = null;
            autoSprint = false;
            sprintFrame = -1;
            leap = default;
        }

        /// <summary>
        /// Ownership holds only while this ride is RideHandling's current ride, the local player
        /// owns it, the saddle is valid, the epoch is unchanged and the mount is native or fitted;
        /// any failure clears the whole session, so later patch calls stop at ride == null.
        /// </summary>
        private static bool Owns(Character body)
        {
            if (ride == null || body != ride.Body) return false;
            if (RideHandling.Current == ride && RideHandling.OwnsRide() && ride.Controller.IsValid() &&
                ride.Data.GetLong("KT.RideEpoch.v1") == epoch && (ride.Native || ride.Fit != null)) return true;
            Reset();
            return false;
        }

        internal static bool External => external;
        internal static bool AutoSprint => autoSprint;

        internal static (float, float, float) JumpInfo(ZDO data, long rider) =>
            paired ? jumpMods(data, rider) : default;

        /// <summary>
        /// Turns the additive acceleration change into a factor, scales it and converts it back:
        /// acceleration 0.2 with scale 1.5 gives (1.2 × 1.5) − 1 = 0.8.
        /// </summary>
        internal static (float, float) SwimmingInfo(MountProfile p, float native, ZDO data, float scale)
        {
            (float speed, float acceleration) result = Swim(p, native, paired ? swimMods(data) : default);
            return (result.speed, (1f + result.acceleration) * scale - 1f);
        }

        /// <summary>
        /// Standalone rides pay the raw amount; paired rides let the bridge adjust it.
        /// </summary>
        internal static float Cost(Sadle saddle, float amount) =>
            paired ? effectiveCost(saddle, amount) : amount;

        /// <summary>
        /// A training result's Motion takes precedence over the species profile.
        /// </summary>
        private static MountProfile Profile() => RideTraining.Result?.Motion ?? Species(ride.Species);

        /// <summary>
        /// In paired mode the bridge profile fully replaces the MountProfiles entry, built from the
        /// tuple in positional order with the last argument false; either way the result passes
        /// through GroundJump.
        /// </summary>
        internal static MountProfile Species(string species)
        {
            MountProfile value = MountProfiles.For(species, null);
            if (paired)
            {
                (float height, float speed, float run, float swim) source = profile(species);
                value = new MountProfile(source.height, source.speed, source.run, source.swim, false);
            }
            return GroundJump(species, value);
        }

        /// <summary>
        /// Only profiles without a positive jump height are filled in: the family, or the species
        /// itself when Family returns null, picks a fixed height, and a missing forward speed or
        /// reach defaults to 3.5 or 1.8. Example: a Troll with no jump stats gets height 0.05,
        /// speed 3.5 and reach 1.8.
        /// </summary>
        internal static MountProfile GroundJump(string species, MountProfile stats)
        {
            if (stats.JumpHeight > 0f) return stats;
            float height;
            switch (Standalone.Family(species) ?? species)
            {
                case "Troll":
                    height = 0.05f;
                    break;
                case "StoneGolem":
                case "ObsidianGolem_TW":
                case "SeekerBrute":
                    height = 0.12f;
                    break;
                case "GoblinBrute":
                case "Greydwarf_Elite":
                case "Draugr_Elite":
                    height = 0.24f;
                    break;
                case "FenringMage":
                case "Fenring":
                case "FenringMage_TW":
                    height = 0.85f;
                    break;
                case "Skeleton":
                case "Draugr":
                case "Goblin":
                case "Greydwarf":
                    height = 0.45f;
                    break;
                default:
                    height = 0.32f;
                    break;
            }
            return new MountProfile(height, stats.SwimSpeed, stats.JumpSpeed > 0f ? stats.JumpSpeed : 3.5f,
                stats.JumpReach > 0f ? stats.JumpReach : 1.8f, stats.Aquatic);
        }

        /// <summary>
        /// Latches auto sprint on the bridge sprint input or, standalone, on R pressed; run is only
        /// ORed, so turning the toggle off never cancels sprint from other sources.
        /// </summary>
        internal static void Sprint(Player rider, ref bool run)
        {
            if (ride != null && Owns(ride.Body) && MountedControls.Movement() && !rider.IsDead() && !rider.IsTeleporting())
            {
                if (!MountAccess.InputBlocked && !InventoryGui.IsVisible() && sprintFrame != Time.frameCount &&
                    (paired ? sprint() : ZInput.GetKeyDown(KeyCode.R)))
                {
                    sprintFrame = Time.frameCount;
                    autoSprint = !autoSprint;
                }
                run |= autoSprint;
            }
        }

        /// <summary>
        /// Needs positive stamina and a positive cost it covers: 10 remaining against a cost of 12
        /// fails, and a zero cost fails too.
        /// </summary>
        internal static bool CanJump(float remaining, float required) => remaining > 0f && required > 0f && remaining >= required;

        private static void Jump(Player rider)
        {
            // A set leap.Body means a jump is still in flight, so a new jump waits for the
            // previous one to end.
            if (!MountedControls.Movement() || rider.IsDead() || rider.IsTeleporting() || leap.Body || rider.IsEncumbered()) return;
            Character mount = ride.Body;
            Sadle saddle = ride.Controller;
            if ((!mount.IsTamed() && !MountIdentity.Managed(ride.Data)) ||
                mount.IsDead() || mount.IsFlying() || ride.Brain.m_randomFly || !mount.IsOnGround() ||
                mount.IsSwimming() || mount.IsTeleporting() || rider.GetPlayerID() == 0) return;
            MountProfile profile = Profile();
            if (profile.JumpHeight <= 0f || !mount.TryGetComponent(out Rigidbody body)) return;
            // Without a training result the fraction comes from JumpFraction with zero inputs; the
            // stamina check uses Cost(amount), while spend receives amount itself.
            float fraction = RideTraining.Result?.JumpFraction ??
                MountProfile.JumpFraction(0f, 0f, 0f);
            float amount = saddle.GetMaxStamina() * fraction;
            float before = saddle.GetStamina();
            if (!CanJump(before, Cost(saddle, amount))) return;

            (float target, float horizontal, float reach) =
                paired ? jumpMods(ride.Data, rider.GetPlayerID()) : default;
            float upward = MountProfile.UpwardSpeed(profile.Height(target, horizontal, reach),
                Physics.gravity.y, Time.fixedDeltaTime);
            if (upward <= 0f) return;

            Vector3 current = body.linearVelocity;
            // Projecting onto the ground plane before normalizing keeps the mount's pitch from
            // tilting the jump direction.
            Vector3 direction = Vector3.ProjectOnPlane(mount.transform.forward, Vector3.up).normalized;
            (float X, float Z) momentum = profile.JumpMomentum(current.x, current.z, direction.x, direction.z, Time.fixedDeltaTime);

            // m_jumpForce is swapped only for this one call and restored in finally even if Jump
            // throws, so the game's own jumps keep the natural force.
            float natural = mount.m_jumpForce;
            try
            {
                mount.m_jumpForce = upward;
                mount.Jump(false);
            }
            finally
            {
                mount.m_jumpForce = natural;
            }

            // A mount still on the ground means the game did not jump, so nothing is spent and no
            // Leap starts; Owns is rechecked because the session may have been reset.
            if (mount.IsOnGround() || !Owns(mount)) return;

            RideTraining.Interrupt();
            MountedControls.spend(saddle, amount);
            // A training jump is recorded only when spending actually lowered the saddle's
            // stamina.
            if (saddle.GetStamina() < before)
            {
                RideTraining.RecordJump(ride);
            }
            // Replaces whatever velocity Jump applied with the precomputed momentum and the
            // derived upward speed.
            body.linearVelocity = new Vector3(momentum.X, upward, momentum.Z);
            // Expires uses unscaled time, so a leap that never lands is dropped after six real
            // seconds.
            leap = new Leap
            {
                Body = body,
                Origin = body.position,
                Direction = direction,
                Profile = profile,
                Expires = Time.unscaledTime + 6f
            };
        }

        /// <summary>
        /// A positive profile swim speed uses the profile's own curve; otherwise the native speed
        /// is adjusted, applying the multiplier only when the modifier acceleration is positive.
        /// The two acceleration changes add, e.g. 0.1 and 0.2 give 0.3.
        /// </summary>
        internal static (float speed, float acceleration) Swim(MountProfile p, float native, (float speed, float profileAcceleration, float multiplier, float acceleration) m) =>
            (p.SwimSpeed > 0f ? p.Swimming(m.speed) : MountProfile.NativeSwim(native, 0f, m.acceleration > 0f ? m.multiplier : 0f),
             m.profileAcceleration + m.acceleration);

        [HarmonyPatch(typeof(Player), "SetControls", typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool))]
        internal static class JumpInput
        {
            /// <summary>
            /// Runs first so the jump flag is consumed before other prefixes see it; the game then
            /// gets jump = false and only the custom jump runs.
            /// </summary>
            [HarmonyPriority(Priority.First), HarmonyBefore("blacks7ar.MagicPlugin")]
            private static void Prefix(Player __instance, ref bool jump)
            {
                if (!jump || ride == null || __instance != Player.m_localPlayer || !RideMobility.Owns(ride.Body)) return;
                jump = false;
                RideMobility.Jump(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion), typeof(float))]
        private static class Motion
        {
            private static void Postfix(Character __instance, float __0)
            {
                // Clamps forward speed along the jump direction to ForwardLimit at the distance
                // travelled so far, dropping the leap on landing, swimming, teleport, death, lost
                // ownership or expiry. Example: forward speed 6 against a limit of 4 removes 2
                // along Direction and leaves sideways and vertical velocity untouched.
                if (ride == null || __instance != ride.Body || !leap.Body) return;
                if (!RideMobility.Owns(__instance) || Time.unscaledTime >= leap.Expires ||
                    __instance.IsSwimming() || __instance.IsTeleporting() || __instance.IsDead())
                {
                    leap = default;
                    return;
                }
                if (__instance.IsOnGround())
                {
                    leap = default;
                    return;
                }

                Vector3 displacement = leap.Body.position - leap.Origin;
                Vector3 velocity = leap.Body.linearVelocity;
                float travelled = Vector3.Dot(displacement, leap.Direction);
                float overspeed = Vector3.Dot(velocity, leap.Direction) - leap.Profile.ForwardLimit(travelled, __0);
                if (overspeed > 0f)
                    leap.Body.linearVelocity = velocity - leap.Direction * overspeed;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateWater), typeof(float))]
        private static class Water
        {
            /// <summary>
            /// Enables m_canSwim only for an owned, normally non-swimming mount in liquid that has
            /// a profile swim speed or a positive fourth bridge modifier; __state records this so
            /// the finalizer turns it back off even if UpdateWater throws.
            /// </summary>
            private static void Prefix(Character __instance, out bool __state)
            {
                __state = false;
                if (ride == null || __instance.m_canSwim || !RideMobility.Owns(__instance) || !__instance.InLiquid()) return;
                if (RideMobility.Profile().SwimSpeed <= 0f && (!paired || swimMods(ride.Data).Item4 <= 0f)) return;
                __state = true;
                __instance.m_canSwim = true;
            }

            private static void Finalizer(Character __instance, bool __state)
            {
                if (__state) __instance.m_canSwim = false;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming), typeof(float))]
        private static class Swimming
        {
            /// <summary>
            /// Saves the original swim speed and acceleration, then sets speed to the computed
            /// value times LoadFactor and scales acceleration by 1 + change (a change of 0.3 turns
            /// 2 into 2.6); the finalizer restores both, so the values never build up across
            /// frames.
            /// </summary>
            private static void Prefix(Character __instance, out (bool, float, float) __state)
            {
                __state = default;
                if (!RideMobility.Owns(__instance)) return;
                (float speed, float acceleration) change = RideMobility.SwimmingInfo(RideMobility.Profile(),
                    __instance.m_swimSpeed, ride.Data, RideTraining.Result?.WaterAcceleration ?? 1f);
                __state = (true, __instance.m_swimSpeed, __instance.m_swimAcceleration);
                __instance.m_swimSpeed = change.speed * ride.LoadFactor;
                __instance.m_swimAcceleration *= 1f + change.acceleration;
            }

            private static void Finalizer(Character __instance, (bool Changed, float Speed, float Acceleration) __state)
            {
                if (!__state.Changed) return;
                __instance.m_swimSpeed = __state.Speed;
                __instance.m_swimAcceleration = __state.Acceleration;
            }
        }

        /// <summary>
        /// In-flight jump state; the default value, with a null Body, means no jump is active.
        /// </summary>
        private struct Leap
        {
            internal Rigidbody Body;
            internal Vector3 Origin, Direction;
            internal MountProfile Profile;
            internal float Expires;
        }
    }
}

/*
 * Tracks the local ride for riding-skill training and applies the resolved riding result to the
 * saddle's stamina rates. Begin saves the saddle's original rates and resolves a result. Tick
 * samples horizontal movement every quarter second, re-resolves when an input revision changes and
 * accumulates accepted centimetres and swim distance. Flush sends those totals and jump counts
 * through RideBridge delegates, and End flushes and restores the original rates. Interrupt, called
 * by jumps, spoils the next sample, because each sample needs the previous one to be valid.
 */
using UnityEngine;

namespace RenbeNor
{
    internal static class RideTraining
    {
        private static GroundMount current;
        private static MountDocument policy;
        private static Vector3 last;
        /// <summary>
        /// run, swim, fed and hungry hold the saddle's unscaled rates captured at Begin; sample and
        /// flush are the times of the last sample and the last flush.
        /// </summary>
        private static float sample, flush, run, swim, fed, hungry;
        private static int revision, pending, playerRevision;
        private static long gear, epoch;
        private static string aptitude;
        private static bool valid, automatic, eligible, wasSwimming;
        /// <summary>
        /// Fractional centimetres carried between samples, so short moves are not lost to integer
        /// truncation.
        /// </summary>
        private static double residual, swimResidual;
        private static int jumps, swimDistance;

        internal static RidingResult Result { get; private set; }

        internal static void RecordJump(GroundMount mount)
        {
            if (current == mount && eligible && RideBridge.Practice != null && RideBridge.Rules.Experience &&
                mount.Data?.IsOwner() == true && !RideBridge.Blocked(mount.Data)) jumps++;
        }
        internal static int Pending => pending;
        internal static int LastAccepted { get; private set; }
        internal static int Samples { get; private set; }
        internal static void Interrupt() => valid = false;

        /// <summary>
        /// For the tracked saddle this returns the stored originals rather than the scaled live
        /// fields, so calling Begin again on the same saddle does not stack the scaling.
        /// </summary>
        internal static (float run, float swim, float regen, float hungry) Rates(Sadle s) =>
            current != null && current.Controller == s ? (run, swim, fed, hungry) :
                (s.m_runStaminaDrain, s.m_swimStaminaDrain, s.m_staminaRegen, s.m_staminaRegenHungry);

        internal static void Begin(GroundMount m)
        {
            RideBridge.Ensure(m.Body, false);
            (run, swim, fed, hungry) = Rates(m.Controller);
            current = m;
            epoch = m.Data.GetLong("KT.RideEpoch.v1");
            eligible = MountIdentity.Safe(m.Body, m.Data) &&
                !m.Body.GetComponent<Growup>();
            Refresh();
            last = m.Body.transform.position;
            flush = sample = Time.time;
            swimDistance = jumps = pending = 0;
            residual = swimResidual = 0;
            valid = wasSwimming = false;
            LastAccepted = Samples = 0;
            Diagnostic = "Waiting for movement";
        }

        private static void Refresh()
        {
            GroundMount m = current;
            policy = MountRuntime.Policy;
            m.Profile(out MountPlacement placement);
            gear = m.Data.GetLong("KT.EquipmentRevision.v1");
            aptitude = m.Data.GetString("KT.RideAptitude.v1");
            revision = RideBridge.Revision?.Invoke(m.Data) ?? 0;
            RiderProfile rider = RiderProfile.Read(Player.m_localPlayer);
            playerRevision = rider.Revision;
            // Only the placement's posture is used, and a missing placement counts as Horizontal.
            Result = RideBridge.Resolve(m.Species, placement?.Posture ?? "Horizontal",
                m.Data, m.Data.GetString("KT.Saddle.v1"), rider);
            RideHandling.Apply(Result.Ground);
            Sadle s = m.Controller;
            // Each Refresh scales from the stored originals, so repeated refreshes replace rather
            // than compound: an original run drain of 10 with Result.Run 0.8 gives 8.
            s.m_runStaminaDrain = run * Result.Run;
            s.m_swimStaminaDrain = swim * Result.Swim;
            s.m_staminaRegen = fed * Result.Regen;
            s.m_staminaRegenHungry = hungry * Result.Regen;
        }

        internal static void End()
        {
            if (current == null) return;
            // Flushes before restoring and clearing, so pending progress is sent while the ride
            // data is still reachable.
            Flush();
            Sadle s = current.Controller;
            if (s)
            {
                s.m_runStaminaDrain = run;
                s.m_swimStaminaDrain = swim;
                s.m_staminaRegen = fed;
                s.m_staminaRegenHungry = hungry;
            }
            current = null;
            Result = null;
            policy = null;
        }

        internal static void Flush()
        {
            if (pending <= 0 && jumps <= 0 && swimDistance <= 0) return;
            int count = pending, landed = jumps, swimming = swimDistance;
            // Counters are zeroed before the ownership and experience checks, so progress gathered
            // without ZDO ownership or with experience off is discarded.
            swimDistance = jumps = pending = 0;
            flush = Time.time;
            if (current?.Data?.IsOwner() != true || !RideBridge.Rules.Experience) return;
            if (landed > 0 || swimming > 0) RideBridge.Practice?.Invoke(current.Data, landed, swimming);
            if (count <= 0) return;
            // A true return from the distance delegate marks acceptance; this call passes true,
            // while Tick's early check passes false.
            if (RideBridge.Distance?.Invoke(current.Data, count, true) == true)
            {
                LastAccepted = count;
                Diagnostic = $"Accepted {count} cm";
            }
            else Diagnostic = "Training unavailable or capped";
        }

        /// <summary>
        /// Accepts a sample only when the previous one was valid, the automatic mode is unchanged,
        /// the interval is 0.25 to 0.8 s, and the distance is at least 1 cm and at most 100 × (1.6
        /// × speed × seconds + 0.25) cm. Example: 10 m/s over 0.5 s allows up to 825 cm.
        /// </summary>
        internal static bool ValidSample(bool controlled, bool prior, bool sameMode, float seconds, double cm, float speed) =>
            controlled && prior && sameMode && seconds >= 0.25f && seconds <= 0.8f && cm >= 1d && speed > 0f &&
            speed <= 100f && cm <= 100f * (speed * 1.6f * seconds + 0.25f);

        internal static void Tick()
        {
            GroundMount m = current;
            if (m == null) return;
            float now = Time.time;
            float elapsed = now - sample;
            if (elapsed < .25f) return;
            sample = now;
            Character body = m.Body;
            // Losing ownership, an invalid saddle or a changed epoch ends tracking and restores
            // the stamina rates at once.
            if (!body || !RideHandling.OwnsRide() || !m.Controller.IsValid() || m.Data.GetLong("KT.RideEpoch.v1") != epoch)
            {
                End();
                return;
            }
            if (aptitude != m.Data.GetString("KT.RideAptitude.v1") ||
                playerRevision != RiderProfile.Read(Player.m_localPlayer).Revision ||
                policy != MountRuntime.Policy || gear != m.Data.GetLong("KT.EquipmentRevision.v1") ||
                revision != (RideBridge.Revision?.Invoke(m.Data) ?? 0))
                Refresh();
            if (!eligible || RideBridge.Distance == null || !RideBridge.Rules.Experience || RideBridge.Blocked(m.Data))
            {
                valid = false;
                return;
            }
            Samples++;
            Vector3 position = body.transform.position;
            Vector3 movement = position - last;
            last = position;
            // Only horizontal movement counts, so falls and climbs add no distance.
            movement.y = 0f;
            Collider ground = body.GetLastGroundCollider();
            Player rider = Player.m_localPlayer;
            bool swimming = body.IsSwimming();
            // Standing on a collider with an attached rigidbody does not count as controlled
            // ground locomotion.
            bool steering = RideHandling.Steering && !body.IsDead() &&
                (body.IsTamed() || MountIdentity.Managed(m.Data)) && !body.IsFlying() &&
                !body.IsTeleporting() && !rider.IsDead() && !rider.IsTeleporting() &&
                !body.IsKnockedBack() && !body.IsStaggering() &&
                (swimming || (body.IsOnGround() && (!ground || !ground.attachedRigidbody))) &&
                !MountAccess.InputBlocked;
            float expected = swimming ? Mathf.Max(body.m_swimSpeed, Result.Motion.SwimSpeed)
                : Result.Ground.Sprint.Value;
            double distance = movement.magnitude * 100d;
            // The movement must also point along both the velocity and the facing, which rejects
            // backing up and sideways pushes.
            if (ValidSample(steering, valid, automatic == RideHandling.Automatic, elapsed, distance, expected) &&
                Vector3.Dot(movement, body.GetVelocity()) > 0f && Vector3.Dot(movement, body.transform.forward) > 0f)
            {
                residual += distance;
                pending += (int)residual;
                residual -= (int)residual;
                // Swim distance needs two swimming samples in a row, so the sample that enters the
                // water counts only as riding distance.
                if (swimming && wasSwimming)
                {
                    swimResidual += distance;
                    swimDistance += (int)swimResidual;
                    swimResidual -= (int)swimResidual;
                }
            }
            else Diagnostic = steering ? "No qualifying displacement" : "No controlled locomotion";
            valid = steering;
            automatic = RideHandling.Automatic;
            wasSwimming = swimming;
            // Flushes after five seconds with pending distance or jumps, or sooner when the
            // distance delegate called with false returns true for the pending amount.
            if ((pending > 0 || jumps > 0) && (now - flush >= 5f || (pending > 0 &&
                RideBridge.Distance(m.Data, pending, false)))) Flush();
        }

        internal static string Diagnostic = "Idle";
    }
}

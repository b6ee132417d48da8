/*
 * Runs managed breeding for tamed creatures on top of the native game loop. Track queues
 * characters that have a custom biology profile, a created stage or a stored pregnancy. Tick,
 * called repeatedly, checks at most eight of them every half second. On the owning peer, Check
 * either requests a birth once a stored pregnancy is due, or lets an eligible female try to mate.
 * TryMate scans nearby colliders for an eligible male of the same group and enforces a cap on
 * related animals. It then writes an encoded Lineage record, a due time and cooldowns to the ZDOs.
 * Harmony prefixes block native procreation except where Native allows it, and they drive egg
 * incubation and young growth through the Due and Pending keys. They also stop pickup of hatching
 * eggs and attacks by young.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenbeNor
{
    internal static class Reproduction
    {
        /// <summary>
        /// These strings are ZDO keys, so changing one leaves values already stored under the old
        /// key unread.
        /// </summary>
        internal const string Pregnancy = "KT.Pregnancy.v1";
        internal const string Record = "KT.Lineage.v1";
        internal const string Index = "KT.LitterIndex.v1";
        internal const string Due = "KT.Due.v1";
        internal const string Stage = "KT.CreatedStage.v1";
        internal const string Pending = "KT.Pending.v1";
        internal const string Cooldown = "KT.NextMating.v1";
        /// <summary>
        /// schedule holds the tracked characters in order; nextCheck holds each one exactly once,
        /// mapped to the unscaledTime before which it is skipped, which also lets Track refuse
        /// duplicates.
        /// </summary>
        private static readonly Queue<Character> schedule = new Queue<Character>();
        private static readonly Dictionary<Character, float> nextCheck = new Dictionary<Character, float>();
        /// <summary>
        /// Both scan buffers are reused across scans, so results must be consumed before the next
        /// scan; the larger one is only used when the smaller fills.
        /// </summary>
        private static readonly Collider[] nearby = new Collider[256];
        private static readonly Collider[] crowded = new Collider[1024];
        /// <summary>
        /// One creature can own several colliders, so ZDO ids de-duplicate a scan and also show
        /// whether the mother herself was hit.
        /// </summary>
        private static readonly HashSet<ZDOID> seen = new HashSet<ZDOID>();
        private static int layers;
        private static float nextTick;
        /// <summary>
        /// CrowdedScans counts scans that filled the first buffer; SaturatedScans counts those that
        /// filled both and were abandoned.
        /// </summary>
        internal static int CrowdedScans, SaturatedScans;
        /// <summary>
        /// Bound once to EggGrow's CanGrow and UpdateEffects methods by reflection so each egg
        /// update avoids a lookup.
        /// </summary>
        private static readonly System.Func<EggGrow, bool> warm =
            AccessTools.MethodDelegate<System.Func<EggGrow, bool>>(
                AccessTools.DeclaredMethod(typeof(EggGrow), "CanGrow"));
        private static readonly System.Action<EggGrow, float> effects =
            AccessTools.MethodDelegate<System.Action<EggGrow, float>>(
                AccessTools.DeclaredMethod(typeof(EggGrow), "UpdateEffects"));

        /// <summary>
        /// World time in ticks of 100 ns, so After(60) adds 600,000,000 ticks; all Due and cooldown
        /// values use this scale.
        /// </summary>
        internal static long Now { get { return ZNet.instance.GetTime().Ticks; } }
        internal static long After(float seconds) { return Now + System.TimeSpan.FromSeconds(seconds).Ticks; }

        internal static void Install(Harmony h)
        {
            PrefabManager.OnVanillaPrefabsAvailable += ReproductionContent.Register;
            // One mask is shared by both overlap scans so the retry sees the same layers.
            layers = LayerMask.GetMask("character", "character_net", "character_ghost", "item");
            BirthTransactions.Install();
            OffspringProviders.Install();
            foreach (var t in new[]
            {
                typeof(NativeMating), typeof(NativeReady), typeof(Hatch), typeof(Grow),
                typeof(Pickup), typeof(YoungAttack)
            }) h.PatchAll(t);
        }

        /// <summary>
        /// Resets every static queue, map, buffer, counter and the tick gate, and also clears the
        /// birth transaction state.
        /// </summary>
        internal static void Clear()
        {
            schedule.Clear();
            nextCheck.Clear();
            seen.Clear();
            System.Array.Clear(nearby, 0, nearby.Length);
            System.Array.Clear(crowded, 0, crowded.Length);
            CrowdedScans = 0;
            SaturatedScans = 0;
            nextTick = 0;
            BirthTransactions.Clear();
        }

        internal static void Track(Character c)
        {
            var zdo = c.GetComponent<ZNetView>()?.GetZDO();
            // Without a ZDO there is nothing to read, and an entry already in nextCheck is already
            // queued.
            if (zdo == null || nextCheck.ContainsKey(c)) return;
            BiologyProfile profile;
            if ((!SpeciesRegistry.Biology.TryGetValue(zdo.GetPrefab(), out profile) ||
                    !profile.Custom) && zdo.GetInt(Stage, 0) == 0 &&
                    zdo.GetString(Pregnancy, "").Length == 0)
                return;
            // A next-check time of 0 makes the animal due on the first Tick.
            nextCheck.Add(c, 0);
            schedule.Enqueue(c);
        }

        internal static void Tick()
        {
            // unscaledTime keeps the half-second gate running even when Unity's time scale
            // changes.
            var now = Time.unscaledTime;
            if (now < nextTick || schedule.Count == 0) return;
            nextTick = now + 0.5f;
            // Large simulation distances can accumulate tracked animals; rate
            // limit native calls without bouncing them between queue entries.
            int count = System.Math.Min(8, schedule.Count);
            while (count-- > 0)
            {
                var c = schedule.Dequeue();
                // A destroyed Unity object tests false; dropping it from nextCheck lets the map
                // stay in step with the queue.
                if (!c) { nextCheck.Remove(c); continue; }
                // Distinct animals can become eligible on different ticks. Leave
                // unready entries queued so none wait behind unrelated animals.
                if (now < nextCheck[c]) { schedule.Enqueue(c); continue; }
                // The next check is set five seconds ahead before Check runs, so a kept animal is
                // revisited no sooner than that; a false result drops it until Track adds it
                // again.
                nextCheck[c] = now + 5;
                try { if (Check(c)) schedule.Enqueue(c); else nextCheck.Remove(c); }
                // A failing check keeps the animal queued and retries later.
                catch (System.Exception e)
                {
                    // The retry is deferred by 60 seconds instead of the usual five.
                    nextCheck[c] = now + 60;
                    schedule.Enqueue(c);
                    Plugin.Log.LogWarning("Deferred breeding check for " + c.name + ": " +
                        e.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Returns whether to keep tracking. A non-owner stays queued in case ownership changes; a
        /// non-custom animal stays only while it has a created stage that is not yet marked
        /// observed; a male is dropped.
        /// </summary>
        private static bool Check(Character c)
        {
            var zdo = c.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || c.IsDead()) return false;
            if (!zdo.IsOwner()) return true;
            if (zdo.GetInt(Stage, 0) != 0) OffspringProviders.Observe(c, zdo);
            BiologyProfile p;
            if (!SpeciesRegistry.Biology.TryGetValue(zdo.GetPrefab(), out p) || !p.Custom)
                return zdo.GetInt(Stage, 0) != 0 && !zdo.GetBool("KT.Observed.v1", false);
            if (LegacyGuard.Pregnancy(zdo)) return true;
            var due = zdo.GetLong(Due, 0);
            if (zdo.GetString(Pregnancy, "").Length > 0)
            {
                // A due pregnancy is only delivered while the mother is tamed and breeding is not
                // paused; otherwise it waits and the animal stays queued.
                if (due <= Now && c.IsTamed() && !OffspringProviders.BreedingPaused(zdo))
                    BirthTransactions.Request(zdo, LifeStage.Birth);
                return true;
            }
            if (BiologyRuntime.Read(c, true) == BiologicalSex.Male) return false;
            if (OffspringProviders.Available && Eligible(c, zdo, p, BiologicalSex.Female))
                TryMate(c, zdo, p);
            return true;
        }

        /// <summary>
        /// Every listed condition must pass: owned, tamed, not paused, dead or young (a Growup
        /// component), matching sex, past its cooldown, not pregnant under any scheme, awake and
        /// calm, at least Maturity seconds since spawning, at least Health on the health
        /// percentage, and finally not hungry.
        /// </summary>
        private static bool Eligible(Character c, ZDO d, BiologyProfile p, BiologicalSex sex)
        {
            var ai = c.GetBaseAI();
            if (!d.IsOwner() || !c.IsTamed() || OffspringProviders.BreedingPaused(d) ||
                c.IsDead() || c.GetComponent<Growup>() || !BiologyRuntime.Safe(c, d) ||
                BiologyRuntime.Read(c, true) != sex ||
                d.GetLong(Cooldown, 0) > Now || d.GetString(Pregnancy, "").Length > 0 ||
                d.GetLong(ZDOVars.s_pregnant, 0) != 0 || LegacyGuard.Pregnancy(d) ||
                !ai || ai.IsAlerted() || ai.IsSleeping() ||
                d.GetLong("KC.Activity.SleepSince", 0) != 0 || d.GetLong("KC.Activity.SleepOrder", 0) != 0 ||
                ai.GetTimeSinceSpawned().TotalSeconds < p.Maturity ||
                c.GetHealthPercentage() < p.Health) return false;
            Tameable tame;
            return c.TryGetComponent(out tame) && !tame.IsHungry();
        }

        private static void TryMate(Character mother, ZDO source, BiologyProfile p)
        {
            var colliders = nearby;
            var count = Physics.OverlapSphereNonAlloc(mother.transform.position, p.Radius,
                colliders, layers, QueryTriggerInteraction.Collide);
            if (count == 0) return;
            // A full buffer means the result may be cut short, so the scan is repeated with the
            // larger buffer; if that also fills, the related count cannot be trusted and mating is
            // skipped.
            if (count == colliders.Length)
            {
                CrowdedScans++;
                colliders = crowded;
                count = Physics.OverlapSphereNonAlloc(mother.transform.position, p.Radius,
                    colliders, layers, QueryTriggerInteraction.Collide);
                if (count == colliders.Length)
                {
                    SaturatedScans++;
                    return;
                }
            }
            int related = 0;
            seen.Clear();
            Character father = null;
            ZDO fatherZdo = null;
            // The loop stops once another litter would pass the cap, e.g. Cap 10, Count 3 and
            // related 8 gives 11, and the attempt ends at the final check.
            for (int i = 0; i < count && related + p.Count <= p.Cap; i++)
            {
                var netView = colliders[i].GetComponentInParent<ZNetView>();
                var zdo = netView ? netView.GetZDO() : null;
                if (zdo == null || !seen.Add(zdo.m_uid)) continue;
                BiologyProfile other;
                if (!SpeciesRegistry.Biology.TryGetValue(zdo.GetPrefab(), out other) || !other.Custom ||
                    other.Group != p.Group)
                {
                    // Animals outside the group only count if they are this species' offspring
                    // prefab or, for egg layers, the named egg prefab.
                    if (zdo.GetPrefab() == p.Offspring.GetStableHashCode() || p.Mode == BirthMode.EggLaying &&
                        zdo.GetPrefab() == "Dordetor_NeckEgg".GetStableHashCode())
                        related++;
                    continue;
                }
                // Same-group animals count, the mother included, since her own ZDO must appear in
                // the scan.
                related++;
                var pending = zdo.GetString(Pregnancy, "");
                if (pending.Length > 0)
                {
                    Lineage litter;
                    if (!Lineage.TryRead(pending, ZNet.instance.GetWorldUID(), out litter)) return;
                    // Unborn young of a pending litter also count, e.g. Count 4 with Index 1 adds
                    // 3; an unreadable record stops the whole attempt.
                    related += System.Math.Max(0, litter.Count - zdo.GetInt(Index, 0));
                }
                var candidate = netView.GetComponent<Character>();
                // A tamed animal in range owned by another peer stops the attempt.
                if (candidate && candidate.IsTamed() && !zdo.IsOwner()) return;
                // The first eligible male found becomes the father, and Eligible already requires
                // that this peer owns him.
                if (!father && candidate && Eligible(candidate, zdo, other, BiologicalSex.Male))
                {
                    father = candidate;
                    fatherZdo = zdo;
                }
            }
            // Mating needs a father, the mother in the scan and room under the cap for a full
            // litter.
            if (!father || !seen.Contains(source.m_uid) || related + p.Count > p.Cap) return;
            var record = new Lineage
            {
                Token = System.Guid.NewGuid().ToString("N"),
                World = ZNet.instance.GetWorldUID(),
                Species = ZNetScene.instance.GetPrefab(source.GetPrefab()).name,
                Child = p.Offspring,
                Adult = p.Adult,
                Mother = source.m_uid,
                Father = fatherZdo.m_uid,
                Count = p.Count,
                MaleChance = p.MaleChance,
                Sex = BiologicalSex.Female,
                Incubation = p.Incubation,
                Growth = p.Growth,
                Egg = p.Mode == BirthMode.EggLaying,
                Level = OffspringProviders.Level(mother, father),
                Traits = OffspringProviders.Capture(source, fatherZdo),
            }.Encode();
            // Direct offspring are due at once, so the next Check requests the birth; other modes
            // wait Gestation seconds.
            var due = p.Mode == BirthMode.DirectOffspring ? Now : After(p.Gestation);
            source.Set(Index, 0);
            source.Set(Due, due);
            // Each partner waits out its own species' mating interval.
            source.Set(Cooldown, System.Math.Max(due, After(p.Interval)));
            // Both cooldowns are at least the due time, so neither partner can mate again before
            // the birth; the father uses his own species' interval.
            fatherZdo.Set(Cooldown, System.Math.Max(due,
                After(SpeciesRegistry.Biology[fatherZdo.GetPrefab()].Interval)));
            // The pregnancy record is written last, after the index, due time and cooldowns it is
            // read together with.
            source.Set(Pregnancy, record);
        }

        /// <summary>
        /// Returns true when the native Procreation code may run. Unregistered species stay fully
        /// native; registered ones run natively only in NativeLitter mode or when a custom animal
        /// already carries a native pregnancy.
        /// </summary>
        private static bool Native(Component component)
        {
            var zdo = component.GetComponent<ZNetView>()?.GetZDO();
            if (!Plugin.Ready || zdo == null) return false;
            if (zdo.GetString(Pregnancy, "").Length > 0 || LegacyGuard.Pregnancy(zdo)) return false;
            BiologyProfile p;
            if (!SpeciesRegistry.Biology.TryGetValue(zdo.GetPrefab(), out p)) return true;
            return p.Mode == BirthMode.NativeLitter ||
                p.Custom && zdo.GetLong(ZDOVars.s_pregnant, 0) != 0;
        }

        [HarmonyPatch(typeof(Procreation), "Procreate"), HarmonyPriority(Priority.First)]
        private static class NativeMating
        {
            /// <summary>
            /// First priority lets this prefix decide before other prefixes on Procreate.
            /// </summary>
            private static bool Prefix(Procreation __instance) { return Native(__instance); }
        }

        [HarmonyPatch(typeof(Procreation), "ReadyForProcreation")]
        private static class NativeReady
        {
            private static bool Prefix(Procreation __instance, ref bool __result)
            {
                // When native breeding is not allowed, the original is skipped and the animal
                // reports not ready.
                if (Native(__instance)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(EggGrow), "GrowUpdate"), HarmonyPriority(Priority.First)]
        private static class Hatch
        {
            /// <summary>
            /// Handles only this module's eggs and never runs the native update for them.
            /// </summary>
            private static bool Prefix(EggGrow __instance)
            {
                var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) return false;
                if (!ReproductionContent.IsEgg(zdo.GetPrefab())) return true;
                // growStart is 0 while cold and the world time when warming began, which drives
                // the effects on every peer.
                effects(__instance, zdo.GetFloat(ZDOVars.s_growStart, 0));
                // Every peer updates the egg's effects; only the owner advances it.
                if (!Plugin.Ready || !zdo.IsOwner()) return false;
                // Pending 2 marks a hatch already requested, so it is retried without rereading
                // the egg.
                if (zdo.GetInt(Pending, 0) != 0)
                {
                    BirthTransactions.Request(zdo, LifeStage.Hatch);
                    return false;
                }
                var item = __instance.GetComponent<ItemDrop>();
                item.Load();
                string encoded; Lineage record;
                // Only a single egg carrying a readable egg lineage for this world incubates; a
                // stack never advances.
                if (item.m_itemData.m_stack != 1 ||
                    !item.m_itemData.m_customData.TryGetValue("RenbeNor.Lineage.v1", out encoded) ||
                    !Lineage.TryRead(encoded, ZNet.instance.GetWorldUID(), out record) || !record.Egg)
                    return false;
                var due = zdo.GetLong(Due, 0);
                // Cooling resets Due and growStart, so incubation restarts in full once the egg is
                // warm again; warming with no Due sets it Incubation seconds ahead.
                if (!warm(__instance))
                {
                    if (due != 0)
                    {
                        zdo.Set(Due, 0);
                        zdo.Set(ZDOVars.s_growStart, 0f);
                    }
                }
                else if (due == 0)
                {
                    zdo.Set(Due, After(record.Incubation));
                    zdo.Set(ZDOVars.s_growStart, (float)ZNet.instance.GetTimeSeconds());
                }
                else if (due <= Now)
                {
                    // The lineage is copied to the ZDO and Pending set to 2 before the request,
                    // which also blocks pickup through the Pickup prefix.
                    zdo.Set(Record, encoded);
                    zdo.Set(Pending, 2);
                    BirthTransactions.Request(zdo, LifeStage.Hatch);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Growup), "GrowUpdate"), HarmonyPriority(Priority.First)]
        private static class Grow
        {
            private static bool Prefix(Growup __instance)
            {
                var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) return false;
                // Native growth is only left to run for animals with no created stage that are not
                // one of this module's young prefabs.
                if (zdo.GetInt(Stage, 0) == 0 && !ReproductionContent.IsYoung(zdo.GetPrefab()))
                    return true;
                var due = zdo.GetLong(Due, 0);
                if (Plugin.Ready && zdo.IsOwner() && due > 0 && due <= Now)
                {
                    // A failed snapshot retries on the next update.
                    if (!OffspringProviders.SnapshotModifiers(
                            __instance.GetComponent<Character>(), zdo)) return false;
                    // Pending 3 marks a growth transition requested once the modifier snapshot has
                    // succeeded.
                    zdo.Set(Pending, 3);
                    BirthTransactions.Request(zdo, LifeStage.Growth);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "CanPickup", typeof(bool))]
        private static class Pickup
        {
            private static bool Prefix(ItemDrop __instance)
            {
                var view = __instance.GetComponent<ZNetView>();
                // A hatching egg (Pending 2) cannot be picked up; an item without a view is left
                // to the native check.
                return view == null || view.GetZDO()?.GetInt(Pending, 0) != 2;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack", typeof(Character), typeof(bool))]
        private static class YoungAttack
        {
            private static bool Prefix(Humanoid __instance)
            {
                // A missing view or ZDO passes prefab 0, and young prefabs never start an attack.
                return !ReproductionContent.IsYoung(__instance.GetComponent<ZNetView>()
                    ?.GetZDO()?.GetPrefab() ?? 0);
            }
        }
    }
}

/*
 * Picks which skill counts as taming, pays practice from watched taming progress, and shares the
 * local player's level with other clients. Register runs first and sets Id and Name. It adopts the
 * BesId skill when that API checks out and reports enabled. Otherwise it adopts an already
 * registered DordetorSkill only when the companions plugin reports itself as the writer, or
 * registers that skill itself and sets ownFallback. Level and PublishLocalLevel depend on that
 * choice. Observe samples one creature per call, keeps its samples in observations, pays progress
 * through EarnedPractice and records what was paid in the player's custom data so it is not paid
 * twice.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace RenbeNor
{
    /// <summary>Natural Dordetor practice and optional BES display integration.</summary>
    internal static partial class SkillProvider
    {
        internal const string BesId = "balrond.astafaraios.BalrondExtraSkills";
        internal const int BesSkill = 15008;
        internal const int DordetorSkill = 417915434;
        /// <summary>
        /// Zero means no skill was adopted, and Level then returns 0 for every player.
        /// </summary>
        internal static int Id { get; private set; }
        internal static string Name { get; private set; } = "Inactive";
        private static bool ownFallback;
        private static System.Func<bool> enabled;
        private static System.Func<Player, float> besLevel;
        private static float nextLevel;
        private static readonly int SharedLevel = "RenbeNor.TrainerLevel.v1".GetStableHashCode();
        private static readonly int SharedProvider = "RenbeNor.TrainerProvider.v1".GetStableHashCode();
        /// <summary>
        /// True only when this plugin registered the fallback skill and the BesId skill is either
        /// absent or reports itself disabled.
        /// </summary>
        internal static bool Awards => ownFallback && (enabled == null || !enabled());
        internal static void Register(bool fallbackWhenDisabled)
        {
            if (Chainloader.PluginInfos.TryGetValue(BesId, out var bes))
            {
                var type = bes.Instance?.GetType().Assembly.GetType("BalrondExtraSkills.TamingIntegrationApi");
                var immutableId = type?.GetField("SkillId")?.GetRawConstantValue();
                // The SkillId constant must equal BesSkill and both methods must bind; otherwise
                // Id stays 0, so no skill is used at all.
                if (!(immutableId is int id) || id != BesSkill || !Bind(type, "IsEnabled", Type.EmptyTypes, out enabled) ||
                    !Bind(type, "GetLevel", new[] { typeof(Player) }, out besLevel))
                {
                    Plugin.Log.LogWarning("BES Taming API is unknown. Skill integration disabled to avoid duplicate XP.");
                    return;
                }
                if (enabled()) { Name = "Balrond"; Id = BesSkill; return; }
                // When the BesId skill is disabled, moving on to the fallback skill happens only
                // if the caller asked for it.
                if (!fallbackWhenDisabled) return;
            }
            // An existing DordetorSkill is adopted only when the companions plugin's Provider
            // property reads 2; any other writer leaves Id at 0.
            if (SkillManager.Instance.GetSkill((Skills.SkillType)DordetorSkill) != null)
            {
                var kc = Chainloader.PluginInfos.TryGetValue("com.dordetor.companions", out var p) ? p.Instance?.GetType().Assembly.GetType("Dordetor.Companions.TamingExperience") : null;
                if (kc?.GetProperty("Provider", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) is int ownerId && ownerId == 2) { Name = "DordetorCompanions"; Id = DordetorSkill; return; }
                Plugin.Log.LogWarning("Fallback skill ID is already registered and its writer is unknown.");
                return;
            }
            // Registration must yield DordetorSkill, because Observe raises that ID directly; any
            // other ID stops startup with an exception.
            if ((int)SkillManager.Instance.AddSkill(new SkillConfig { Identifier = "dordetor_natural_taming", Name = "Taming", Description = "Domesticate creatures by feeding and taming them.", IncreaseStep = 1.0f }) != DordetorSkill) throw new InvalidOperationException("Unexpected Jötunn Taming skill ID.");
            ownFallback = true; Id = DordetorSkill; Name = "RenbeNor";
            if (Chainloader.PluginInfos.TryGetValue("com.dordetor.companions", out var companions))
            {
                var api = companions.Instance?.GetType().Assembly.GetType("Dordetor.Companions.RenbeNorIntegration");
                // Passes the companions plugin the skill ID and Level; a missing type, a failed
                // bind or a false result only logs a warning.
                if (api == null || !Bind(api, "UseFallbackSkill", new[] { typeof(int), typeof(int), typeof(Func<Player, float>) }, out Func<int, int, Func<Player, float>, bool> convert) || !convert(1, Id, Level))
                    Plugin.Log.LogWarning("KT owns fallback XP. This KC build has no external fallback-level adapter.");
            }
        }
        /// <summary>
        /// Binds a public static method with exactly these parameter types; false when it is
        /// missing or its signature does not fit T.
        /// </summary>
        private static bool Bind<T>(Type type, string name, Type[] parameters, out T method) where T : Delegate
        {
            var info = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, parameters, null);
            method = info == null ? null : Delegate.CreateDelegate(typeof(T), info, false) as T;
            return method != null;
        }
        internal static float Level(Player p)
        {
            if (!p || Id == 0) return 0;
            // Other players' levels come from their ZDO and count only when the published provider
            // matches this client's Id, so a client on a different skill reads 0.
            if (p != Player.m_localPlayer)
            {
                var z = p.GetComponent<ZNetView>()?.GetZDO();
                return z?.GetInt(SharedProvider, 0) == Id ? z.GetFloat(SharedLevel, 0) : 0;
            }
            if (Id == BesSkill) return enabled() ? besLevel(p) : 0;
            // For the fallback skill, 0 is returned while the BesId skill reports enabled.
            return enabled?.Invoke() == true ? 0 : ((Character)p).GetSkillLevel((Skills.SkillType)Id);
        }
        internal static void PublishLocalLevel()
        {
            // Runs at most once every 2 unscaled seconds; only the owner of the player's ZDO
            // writes, and each value is set only when it changed.
            if (Time.unscaledTime < nextLevel) return;
            nextLevel = Time.unscaledTime + 2;
            var p = Player.m_localPlayer; var view = p ? p.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            var z = view.GetZDO(); var level = Level(p);
            if (z.GetInt(SharedProvider, 0) != Id) z.Set(SharedProvider, Id);
            if (z.GetFloat(SharedLevel, 0) != level) z.Set(SharedLevel, level);
        }
        private sealed class Sample { internal Player Player; internal float Left; internal bool Tamed; }
        private static ConditionalWeakTable<Tameable, Sample> observations = new ConditionalWeakTable<Tameable, Sample>();
        internal static void ClearWorld() { observations = new ConditionalWeakTable<Tameable, Sample>(); nextLevel = 0; }
        internal static void Observe(Tameable tame)
        {
            var player = Player.m_localPlayer;
            // Skips creatures that start tamed, have no taming timer, unsummon, or are more than
            // 30 m away (900 is 30 squared); dropping the sample makes the next visit start fresh.
            if (!player || player.IsDead() || tame.m_startsTamed || tame.m_tamingTime <= 0 || tame.m_unsummonDistance > 0 ||
                tame.m_unsummonOnOwnerLogoutSeconds > 0 || (player.transform.position - tame.transform.position).sqrMagnitude > 900f)
            { observations.Remove(tame); return; }
            var view = tame.GetComponent<ZNetView>(); var z = view ? view.GetZDO() : null;
            // Instance-limited, event, summoned and staff-limited creatures, as marked on the ZDO,
            // are never sampled.
            if (z == null || z.GetInt(ZDOVars.s_maxInstances, 0) > 0 || z.GetBool(ZDOVars.s_eventCreature) ||
                z.GetLong(CreatureState.Summon) == 1L || z.GetInt(CreatureState.StaffLimit) > 0 ||
                !string.IsNullOrEmpty(z.GetString(CreatureState.SlsSummoned))) { observations.Remove(tame); return; }
            // A creature that is already tamed is handled once more only if it was being sampled,
            // so that its completion is caught.
            bool tamed = z.GetBool(ZDOVars.s_tamed); if (tamed && !observations.TryGetValue(tame, out _)) return;
            // Only the client whose player is closest within 30 m samples, so two nearby players
            // do not both earn from one creature.
            if (Player.GetClosestPlayer(tame.transform.position, 30f) != player) { observations.Remove(tame); return; }
            var left = Mathf.Clamp(z.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime), 0, tame.m_tamingTime);
            // A first sample, or one taken by a different player, only records the timer; Remove
            // comes before Add because Add throws on an existing key.
            if (!observations.TryGetValue(tame, out var prior) || prior.Player != player) { if (!tamed) { observations.Remove(tame); observations.Add(tame, new Sample { Player = player, Left = left }); } return; }
            // Delta is how far the taming timer dropped since the last call. Complete needs the
            // untamed-to-tamed change seen here with the timer at 0. Tamed creatures leave the
            // table after this step.
            var delta = Mathf.Max(0, prior.Left - left); var complete = !prior.Tamed && tamed && left <= 0; prior.Left = left; prior.Tamed = tamed; if (tamed) observations.Remove(tame);
            if (delta <= 0 && !complete) return;
            var key = "RenbeNor.Practice.v1." + ZNet.instance.GetWorldUID() + "." + z.m_uid;
            // Paid progress is kept in the player's custom data per world and creature; an
            // unparsable value stops payment instead of paying again from zero.
            var paid = 0f; if (player.m_customData.TryGetValue(key, out var text) && !float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out paid)) return;
            var fraction = 1 - left / tame.m_tamingTime;
            var reward = EarnedPractice(paid, fraction, delta / tame.m_tamingTime, complete);
            if (reward <= 0) return;
            // Stores the highest fraction paid, or 2 after completion, which makes any later
            // fraction minus paid negative and blocks a second bonus.
            player.m_customData[key] = (complete ? 2f : Mathf.Max(paid, fraction)).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            player.RaiseSkill((Skills.SkillType)DordetorSkill, reward);
        }
        /// <summary>
        /// Pays 15 per whole timer fraction newly observed, capped by progress not yet paid, plus
        /// 10 once on completion. Example: paid 0.3, fraction 0.5 and observedDelta 0.1 give
        /// min(0.1, 0.2) = 0.1, so 1.5; with complete set it is 11.5.
        /// </summary>
        internal static float EarnedPractice(float paid, float fraction, float observedDelta, bool complete)
        {
            var earned = Math.Min(Math.Max(0, observedDelta), Math.Max(0, fraction - paid));
            return 15 * earned + (complete && paid < 2 ? 10 : 0);
        }
    }
}

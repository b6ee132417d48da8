/*
 * Hooks creature taming at two points: the periodic taming update and the tamed-state RPC. The
 * update prefix decides per tick whether the game's own taming logic may run: it is skipped on
 * clients until the plugin is ready, for excluded creatures the mod added, and whenever a block
 * reason exists. The update postfix records the full taming duration once taming progress has
 * begun. The RPC patch switches the creature's diet when its tamed flag flips, and reports a
 * finished taming to the owner that saw the creature go from wild to tamed.
 */
using HarmonyLib;
using UnityEngine;

namespace RenbeNor;

[HarmonyPatch(typeof(Tameable), nameof(Tameable.TamingUpdate))]
internal static class TamingTick
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Tameable __instance)
    {
        // If ZNet.instance is missing this condition is false, so the update runs.
        if (!Plugin.Ready && ZNet.instance && !ZNet.instance.IsServer())
        {
            return false;
        }
        if (!CreatureSetup.TryGet(__instance, out CreatureState state))
        {
            if (SkillProvider.Awards)
            {
                SkillProvider.Observe(__instance);
            }
            return true;
        }
        ZDO zdo = state.View.GetZDO();
        if (state.Excluded(zdo))
        {
            // Excluded creatures keep vanilla taming unless the mod added them, in which case
            // taming is suppressed entirely.
            return !state.Added;
        }
        if (state.Tamed != state.WasTamed)
        {
            state.SetDiet(state.Tamed);
        }
        // A non-null block reason freezes taming progress for this tick.
        if (state.BlockReason(zdo) != null)
        {
            return false;
        }
        if (SkillProvider.Awards)
        {
            SkillProvider.Observe(__instance);
        }
        return true;
    }

    /// <summary>
    /// __runOriginal is false when any prefix skipped the update, so nothing progressed and nothing
    /// is recorded.
    /// </summary>
    private static void Postfix(Tameable __instance, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return;
        }
        if (CreatureSetup.TryGet(__instance, out CreatureState state) && state.View.IsValid() && state.View.IsOwner())
        {
            ZDO zdo = state.View.GetZDO();
            // Stores m_tamingTime only while DurationKey is still 0 and time left is below the
            // full time, e.g. taming time 1800 with 1790 left stores 1800 once; later ticks see a
            // non-zero key and skip.
            if (!state.Tamed && !state.Excluded(zdo) && zdo.GetFloat(CreatureSetup.DurationKey) == 0f && zdo.GetFloat(ZDOVars.s_tameTimeLeft, __instance.m_tamingTime) < __instance.m_tamingTime)
            {
                zdo.Set(CreatureSetup.DurationKey, __instance.m_tamingTime);
            }
        }
        if (SkillProvider.Awards)
        {
            SkillProvider.Observe(__instance);
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_SetTamed), new[] { typeof(long), typeof(bool) })]
internal static class TamedChange
{
    // __state is true only when this peer owns a creature that was still wild before the RPC ran.
    private static void Prefix(Character __instance, out bool __state)
    {
        MonsterAI ai = __instance.GetBaseAI() as MonsterAI;
        __state = ai && CreatureSetup.TryGet(ai, out CreatureState state)
            && state.View.IsValid() && state.View.IsOwner() && !state.Tamed;
    }

    private static void Postfix(Character __instance, bool __state)
    {
        if (Plugin.Ready && __instance.IsTamed())
        {
            RideBridge.Ensure(__instance, true);
        }
        MonsterAI ai = __instance.GetBaseAI() as MonsterAI;
        if (!ai || !CreatureSetup.TryGet(ai, out CreatureState state))
        {
            return;
        }
        ZDO zdo = state.View.GetZDO();
        if (state.Excluded(zdo))
        {
            return;
        }
        bool tamed = state.Tamed;
        if (state.WasTamed != tamed)
        {
            state.SetDiet(tamed);
        }
        // Completion is reported only for that wild-to-tamed transition, and only once no taming
        // time remains.
        if (__state && tamed && state.View.IsOwner() && zdo.GetFloat(ZDOVars.s_tameTimeLeft, state.Tame.m_tamingTime) <= 0f)
        {
            TamingApi.NotifyCompletion(zdo);
        }
    }
}

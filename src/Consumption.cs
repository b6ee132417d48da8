/*
 * Three Harmony patches steer feeding for managed creatures. The UpdateConsumeItem prefix stops
 * feeding on clients not yet ready and on non-owners. It also restores original values while a
 * creature is excluded, resyncs the diet, drops unsuitable targets and blocks wild creatures that
 * rules forbid. Its postfix falls back to FeedingTrough when the original ran, found nothing and
 * has no target. The CanConsume postfix narrows which items count as food, and the OnConsumedItem
 * prefix skips the vanilla callback for excluded creatures whose Tameable the mod added.
 */
using HarmonyLib;
using UnityEngine;

namespace RenbeNor;

[HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem",
    typeof(Humanoid), typeof(float))]
internal static class ConsumeUpdate
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        // A client whose plugin is not ready yet reports no feeding and skips the original.
        if (!Plugin.Ready && ZNet.instance && !ZNet.instance.IsServer())
        {
            __result = false;
            return false;
        }
        // Unmanaged creatures keep vanilla behaviour.
        if (!CreatureSetup.TryGet(__instance, out CreatureState state))
            return true;
        ZDO data = state.View.GetZDO();
        // Only the owning peer runs feeding.
        if (data == null || !state.View.IsOwner())
        {
            __result = false;
            return false;
        }
        if (state.Excluded(data))
        {
            // Restores once; Suspended stops this from repeating every update.
            if (!state.Suspended)
            {
                __instance.m_consumeItems = state.OriginalDiet;
                __instance.m_consumeSearchInterval = state.OriginalInterval;
                state.Tame.m_fedDuration = state.OriginalFed;
                state.Tame.m_tamingTime = state.OriginalDuration;
                CreatureSetup.Target(__instance) = null;
                if (state.Added)
                    CreatureSetup.AiTame(__instance) = null;
                state.Suspended = true;
            }
            return true;
        }
        // Back from exclusion, Bind reapplies rules and diet.
        if (state.Suspended)
        {
            state.Suspended = false;
            CreatureSetup.Bind(__instance);
        }

        bool tamed = data.GetBool(ZDOVars.s_tamed);
        // Resets the diet when the tamed flag changed or other code replaced the consume list.
        if (state.WasTamed != tamed ||
            !ReferenceEquals(__instance.m_consumeItems, state.ActiveDiet))
            state.SetDiet(tamed);
        ItemDrop current = CreatureSetup.Target(__instance);
        if (current)
        {
            // A target is kept only while the creature is hungry and the current diet accepts it.
            if (!state.Tame.IsHungry() ||
                !state.Accepts(current.m_itemData, tamed))
                CreatureSetup.Target(__instance) = null;
        }
        // A wild creature the rules block skips the original with no food found.
        if (!tamed && state.WildBlockReason() != null)
        {
            CreatureSetup.Target(__instance) = null;
            __result = false;
            return false;
        }
        return true;
    }

    /// <summary>
    /// __1 is the original's float argument. A zero search timer is passed to FeedingTrough as a
    /// flag. __runOriginal is false when the prefix skipped the original, so no fallback runs then.
    /// </summary>
    private static void Postfix(MonsterAI __instance, float __1,
        float ___m_consumeSearchTimer, bool __runOriginal, ref bool __result)
    {
        if (__runOriginal && !__result && Plugin.Ready &&
            !CreatureSetup.Target(__instance))
            __result = FeedingTrough.TryFeed(
                __instance,
                __1,
                ___m_consumeSearchTimer == 0f);
    }
}

[HarmonyPatch(typeof(MonsterAI), "CanConsume",
    typeof(ItemDrop.ItemData))]
internal static class ConsumeFilter
{
    [HarmonyPostfix]
    private static void Postfix(MonsterAI __instance,
        ItemDrop.ItemData __0, ref bool __result)
    {
        if (!Plugin.Ready && ZNet.instance && !ZNet.instance.IsServer())
        {
            __result = false;
            return;
        }
        // Only narrows a result the original already allowed.
        if (!__result ||
            !CreatureSetup.TryGet(__instance, out CreatureState state))
            return;
        ZDO data = state.View.GetZDO();
        // Excluded creatures keep the vanilla answer; blocked ones are refused; otherwise the
        // active diet decides.
        if (state.Excluded(data))
            return;
        if (state.BlockReason(data) != null)
            __result = false;
        else
            __result = state.Accepts(__0, state.Tamed);
    }
}

[HarmonyPatch(typeof(Tameable), "OnConsumedItem", typeof(ItemDrop))]
internal static class FeedCallback
{
    /// <summary>
    /// Returning false skips the vanilla callback only for a managed, mod-added, currently excluded
    /// creature.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(Tameable __instance) =>
        !CreatureSetup.TryGet(__instance, out CreatureState state) ||
        !state.Added || !state.Excluded(state.View.GetZDO());
}

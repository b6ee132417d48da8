/*
 * Binds each MonsterAI of a registered species to a CreatureState as its Awake begins, storing the
 * state in weak tables keyed by both the AI and its Tameable. Bind also runs again when a
 * suspended creature stops being excluded. The first call builds the state and captures originals;
 * every call then reapplies taming times and intervals for the "enable" policy and resets the
 * diet. Under that policy a creature without a Tameable gets one added.
 */
using HarmonyLib;
using Jotunn.Managers;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RenbeNor;

[HarmonyPatch(typeof(BaseAI), "Awake")]
internal static class CreatureSetup
{
    /// <summary>
    /// Per-record override for taming duration, read before the rules' value.
    /// </summary>
    internal static readonly int DurationKey =
        "RenbeNor.Duration.v1".GetStableHashCode();
    /// <summary>
    /// Reflective handles to private fields: the AI's current food target and its Tameable
    /// reference.
    /// </summary>
    internal static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> Target =
        AccessTools.FieldRefAccess<MonsterAI, ItemDrop>(
            "m_consumeTarget");
    internal static readonly AccessTools.FieldRef<BaseAI, Tameable> AiTame =
        AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");
    private static ConditionalWeakTable<MonsterAI, CreatureState> brains =
        new ConditionalWeakTable<MonsterAI, CreatureState>();
    private static ConditionalWeakTable<Tameable, CreatureState> tames =
        new ConditionalWeakTable<Tameable, CreatureState>();

    internal static bool TryGet(MonsterAI ai, out CreatureState state) =>
        brains.TryGetValue(ai, out state);

    internal static bool TryGet(Tameable tame, out CreatureState state) =>
        tames.TryGetValue(tame, out state);

    /// <summary>
    /// Replaces the tables outright, dropping every stored state.
    /// </summary>
    internal static void Clear()
    {
        brains = new ConditionalWeakTable<MonsterAI, CreatureState>();
        tames = new ConditionalWeakTable<Tameable, CreatureState>();
    }

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Prefix(BaseAI __instance)
    {
        if (Plugin.Ready && __instance is MonsterAI ai)
            Bind(ai);
    }

    /// <summary>
    /// Skips objects without a valid view, unregistered species and players.
    /// </summary>
    internal static void Bind(MonsterAI ai)
    {
        ZNetView view = ai.GetComponent<ZNetView>();
        if (!view || !view.IsValid())
            return;
        ZDO source = view.GetZDO();
        if (!SpeciesRegistry.TryGet(source.GetPrefab(), out SpeciesProfile profile))
        {
            // On the server an unregistered prefab may flag a later species retry when
            // FirstUnresolvedSpawn reports it.
            if (ZNet.instance && ZNet.instance.IsServer() &&
                SpeciesRegistry.FirstUnresolvedSpawn(source.GetPrefab()))
                Plugin.RetryLateSpecies = true;
            return;
        }
        Tameable tame = ai.GetComponent<Tameable>();
        Character character = ai.GetComponent<Character>();
        if (!character || character is Player)
            return;

        if (!brains.TryGetValue(ai, out CreatureState state))
        {
            state = new CreatureState
            {
                AI = ai,
                View = view,
                Tame = tame,
                Character = character,
                Profile = profile,
                OriginalDiet = ai.m_consumeItems,
                OriginalInterval = ai.m_consumeSearchInterval,
            };
            // An excluded creature gets no stored state, so the patches leave it to vanilla
            // behaviour until a later Bind.
            if (state.Excluded(source))
                return;
            if (!tame && profile.Rules.Policy == "enable")
            {
                tame = ai.gameObject.AddComponent<Tameable>();
                // Points the AI's private Tameable field at the new component.
                AiTame(ai) = tame;
                state.Tame = tame;
                state.Added = true;
            }
            if (!tame)
                return;
            // Captured after a possible add, so an added component's defaults become the values
            // restored later.
            state.OriginalDuration = tame.m_tamingTime;
            state.OriginalFed = tame.m_fedDuration;
            brains.Add(ai, state);
            tames.Add(tame, state);
        }

        state.Profile = profile;
        TamingRules rules = profile.Rules;
        if (rules.Policy == "enable")
        {
            // The record's override wins, then the rules' value, then the original; with no
            // override and rules giving 600 the duration is 600.
            float duration = source.GetFloat(
                DurationKey,
                rules.DurationSeconds ?? state.OriginalDuration);
            // The taming time is rewritten only on the first configuration or when the record
            // stores no time left, since -1 is the missing default.
            if (!state.Configured ||
                source.GetFloat(ZDOVars.s_tameTimeLeft, -1f) < 0f)
                tame.m_tamingTime = duration;
            tame.m_fedDuration =
                rules.FedSeconds ?? state.OriginalFed;
            ai.m_consumeSearchInterval =
                rules.SearchIntervalSeconds ?? state.OriginalInterval;
        }
        // Restores the field ConsumeUpdate may have cleared while the creature was suspended.
        if (state.Added)
            AiTame(ai) = tame;
        state.Configured = true;
        state.SetDiet(state.Tamed);
    }
}

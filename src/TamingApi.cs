/*
 * Public surface other plugins use to hear of completed tamings, read the active taming skill and
 * level, and look up a species' foods; SkillId, Provider and GetLevel read straight from
 * SkillProvider.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RenbeNor
{
    /// <summary>Independent integration surface for KC and other Dordetor plugins.</summary>
    public static class TamingApi
    {
        public const int MajorVersion = 1;
        public static event Action<ZDOID> TameCompleted;
        private static readonly int CompletedKey = "RenbeNor.Completed.v1".GetStableHashCode();
        internal static void NotifyCompletion(ZDO data)
        {
            // A flag on the creature's ZDO makes the event fire once per creature, even if
            // completion is reported again.
            if (data.GetBool(CompletedKey)) return;
            data.Set(CompletedKey, true);
            if (TameCompleted == null) return;
            // Listeners are called one by one, so one that throws only logs a warning and the rest
            // still run.
            foreach (Action<ZDOID> handler in TameCompleted.GetInvocationList())
                try { handler(data.m_uid); }
                catch (Exception error) { Plugin.Log.LogWarning("TameCompleted listener: " + error.Message); }
        }
        public static int SkillId => SkillProvider.Id;
        public static string Provider => SkillProvider.Name;
        public static float GetLevel(Player player) => SkillProvider.Level(player);
        public static bool TryGetDiet(int prefabHash, bool tamed, out string[] foods)
        {
            foods = null;
            // Returns false with foods null before the plugin is ready or for an unknown species
            // hash; tamed selects the maintenance list.
            if (!Plugin.Ready || !SpeciesRegistry.TryGet(prefabHash, out var species)) return false;
            foods = (tamed ? species.Maintenance : species.Wild).ConvertAll(item => item.name).ToArray();
            return true;
        }
    }
}

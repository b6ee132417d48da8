/*
 * Adds the creature's food to the Tameable hover text: taming food while wild, upkeep food once
 * tamed, or the block reason in place of food when taming is blocked. For excluded creatures that
 * the mod added, the hover text is cleared. Text from the companions plugin is left alone for
 * tamed creatures.
 */
using HarmonyLib;

namespace RenbeNor;

[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
internal static class Hover
{
    private static void Postfix(Tameable __instance, ref string __result)
    {
        if (CreatureSetup.TryGet(__instance, out CreatureState state) && state.View.IsValid())
        {
            if (state.Excluded(state.View.GetZDO()))
            {
                if (state.Added)
                {
                    __result = "";
                }
                return;
            }
            // With the companions plugin present, tamed creatures keep that plugin's text
            // unchanged.
            if (Plugin.HasCompanions && state.Tamed)
            {
                return;
            }
            string block = state.BlockReason(state.View.GetZDO());
            string label = state.Tamed ? state.Profile.MaintenanceLabel : state.Profile.WildLabel;
            __result += block != null
                ? "\n" + block
                : (state.Tamed ? "\nFood: " : "\nTaming food: ")
                  + (Localization.instance?.Localize(label) ?? label);
            // A wild creature whose taming food differs from its upkeep food also shows what it
            // will eat once tamed.
            if (!state.Tamed && block == null && label != state.Profile.MaintenanceLabel)
            {
                __result += "\nAfter taming: " + (Localization.instance?.Localize(state.Profile.MaintenanceLabel) ?? state.Profile.MaintenanceLabel);
            }
        }
    }
}

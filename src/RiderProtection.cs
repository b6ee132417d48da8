/*
 * Computes a rolled damage reduction for a mount's rider and applies it to the local player's
 * incoming damage while riding. RiderProtection picks a default range by species and then by
 * family, lets stats override either bound and narrows the range around its midpoint by the policy
 * range. RiderDamage scales a cloned HitData by one minus the resolved value.
 */
using System;
using UnityEngine;

namespace RenbeNor
{
    internal readonly struct RiderProtection
    {
        internal readonly float Minimum, Maximum, Base, Value;
        internal RiderProtection(string id, string family, RideStats stats, RidingPolicy policy, float roll)
        {
            (float defaultMinimum, float defaultMaximum) = id switch
            {
                "Lox" or "StoneGolem" or "ObsidianGolem_TW" => (0.30f, 0.60f),
                "Deer" or "Fox_TW" or "Sheep_TW" or "RottingElk_TW" => (0.05f, 0.10f),
                "Ulv" or "Wolf" or "Boar" => (0.10f, 0.20f),
                "Asksvin" or "Moose" => (0.15f, 0.30f),
                _ => family switch {
                    "Heavy" => (0.20f, 0.40f), "Quick" or "Runner" => (0.08f, 0.16f), _ => (0.12f, 0.24f) }};
            float minimum = stats.ProtectionMin ?? defaultMinimum;
            float maximum = stats.ProtectionMax ?? defaultMaximum;
            Base = (minimum + maximum) * .5f;
            // Example: a range of 0.10 to 0.20 gives Base 0.15 and an allowance of at most 0.05; a
            // roll of 1 yields 0.20, a roll of −1 yields 0.10, and rolls beyond ±1 are clamped.
            float allowance = Math.Min((maximum - minimum) * .5f, policy.Range(10));
            Minimum = Math.Max(minimum, Base - allowance);
            Maximum = Math.Min(maximum, Base + allowance);
            Value = Math.Max(Minimum, Math.Min(Maximum, Base + roll * allowance));
        }
        internal string[] Row() => new[] { "Protection", Base.ToString("0.#%"),
            (Value - Base).ToString("+0.#%;-0.#%;0%"), Value.ToString("0.#%"),
            $"Rider damage reduction after blocking and armor. Range {Minimum:0.#%} to {Maximum:0.#%}. The mount takes no share. Excludes self damage and the world edge." };
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage),
        typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier))]
    internal static class RiderDamage
    {
        internal static bool Eligible(HitData.HitType type) =>
            type != HitData.HitType.Self && type != HitData.HitType.EdgeOfWorld;

        private static void Prefix(Character __instance, ref HitData __0)
        {
            // Self damage, world-edge hits and hits taken while not riding a living mount keep
            // their full damage.
            if (__instance is not Player player || player != Player.m_localPlayer || __0 == null ||
                !Eligible(__0.m_hitType) || !RideHandling.OwnsRide() || !player.IsAttached() || RideHandling.Current.Body.IsDead()) return;
            RidingResult result = RideTraining.Result;
            if (result == null || result.Protection.Value <= 0f) return;
            // The reduction is applied to a clone, so the caller's HitData instance is unchanged;
            // a protection of 0.25 multiplies the damage by 0.75.
            __0 = __0.Clone();
            __0.m_damage.Modify(1f - result.Protection.Value);
        }
    }
}

/*
 * The brain that PassiveAnimals puts in place of an enabled passive species' AnimalAI. It is a
 * MonsterAI, so the species' diet, taming and riding code treats it like any tame's brain, but its
 * step runs only the base AI (tick) and its meals; PassiveAnimals' patches keep MonsterAI's target,
 * attack and weapon code from ever running for it. RideHandling also steps a ridden brain through
 * tick when it takes over from the vanilla AI.
 */
using System;
using HarmonyLib;

namespace RenbeNor
{
    internal sealed class PassiveBrain : MonsterAI
    {
        /// <summary>BaseAI.UpdateAI called without the virtual dispatch, so no subclass's combat step runs.</summary>
        internal static readonly Func<MonsterAI, float, bool> tick = AccessTools.MethodDelegate<Func<MonsterAI, float, bool>>(
            AccessTools.DeclaredMethod(typeof(BaseAI), nameof(BaseAI.UpdateAI)), null, false);

        public override bool UpdateAI(float dt)
        {
            if (!tick(this, dt)) return false;
            UpdateConsumeItem(m_character as Humanoid, dt);
            return true;
        }
    }
}

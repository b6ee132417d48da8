/*
 * The brain that PassiveAnimals puts in place of an enabled passive species' AnimalAI. It is a
 * MonsterAI, so the species' diet, taming and riding code treats it like any tame's brain, while
 * PassiveAnimals' patches keep MonsterAI's target, attack and weapon code from running for it.
 * tick runs only the base AI's step; RideHandling steps a ridden brain through it when it takes
 * over from the vanilla AI.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenbeNor
{
    internal sealed class PassiveBrain : MonsterAI
    {
        /// <summary>BaseAI.UpdateAI called without the virtual dispatch, so no subclass's combat step runs.</summary>
        internal static readonly Func<BaseAI, float, bool> tick = Base();

        private static Func<BaseAI, float, bool> Base()
        {
            var method = new DynamicMethod("PassiveTick", typeof(bool), new[] { typeof(BaseAI), typeof(float) }, typeof(PassiveBrain), true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, AccessTools.DeclaredMethod(typeof(BaseAI), nameof(BaseAI.UpdateAI)));
            il.Emit(OpCodes.Ret);
            return (Func<BaseAI, float, bool>)method.CreateDelegate(typeof(Func<BaseAI, float, bool>));
        }
    }
}

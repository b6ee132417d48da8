/*
 * Replaces the AnimalAI of enabled passive species with a PassiveBrain component and keeps the
 * game's MonsterAI code from letting that brain attack or pick targets. Install rewrites the
 * consume update first. Only if that rewrite matches sets visualGuard, and only then do the
 * attack, spawn, cache and target patches go in and installed become true. Ready needs both flags,
 * and the spawn swap does nothing until it holds. On clients, objects of AnimalAI prefabs are held
 * back until the plugin is Ready. In the rewritten consume method, a PassiveBrain called without
 * an item owner skips the meal effects and resets its consume target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RenbeNor {
    internal static class PassiveAnimals {
        private static bool visualGuard;
        private static bool installed;
        internal static bool Ready => installed && visualGuard;
        /// <summary>
        /// Lets the patches overwrite the Character's cached AI reference directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, BaseAI> brain = AccessTools.FieldRefAccess<Character, BaseAI>("m_baseAI");

        internal static void Install(Harmony harmony) {
            try {
                // Forcing PassiveBrain's static setup here means a failure in it lands in the
                // catch below and leaves animals native.
                RuntimeHelpers.RunClassConstructor(typeof(PassiveBrain).TypeHandle);
                // Harmony runs the transpiler during this call, which is why visualGuard is
                // already set when the next line reads it.
                harmony.PatchAll(typeof(ConsumeVisual));
                if (!visualGuard) {
                    return;
                }
                harmony.PatchAll(typeof(AttackSelection));
            } catch (Exception exception) {
                Plugin.Log.LogWarning("Passive animals remain native: " + exception.GetBaseException().Message);
                return;
            }

            foreach (Type patch in new[] { typeof(Spawn), typeof(Cache), typeof(WaitForPolicy), typeof(Attack), typeof(Target) }) {
                harmony.PatchAll(patch);
            }
            installed = true;
        }

        internal static IEnumerable<CodeInstruction> GuardConsumeEffects(IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
            List<CodeInstruction> code = instructions.ToList();
            // The Humanoid argument is loaded just before the effect list, so instance must be
            // ldarg.1. If the field is not found, effects is -1 and instance -2, which fails the
            // check below.
            int effects = code.FindIndex(i => i.opcode == OpCodes.Ldfld && i.operand is FieldInfo f && f.DeclaringType == typeof(Humanoid) && f.Name == "m_consumeItemEffects");
            int instance = effects - 1;
            // Two instructions before the last store to m_consumeTarget must be "ldarg.0; ldnull",
            // which is the point where the target is cleared.
            int reset = code.FindLastIndex(i => i.opcode == OpCodes.Stfld && i.operand is FieldInfo f && f.DeclaringType == typeof(MonsterAI) && f.Name == "m_consumeTarget") - 2;
            // The extra anchors require m_onConsumedItem before the effects and a SetTrigger call
            // between the effects and the reset. Together they confirm that the instructions match
            // the expected layout.
            if (instance < 1 || reset <= effects || !code[instance].IsLdarg(1) || !code[reset].IsLdarg(0) || code[reset + 1].opcode != OpCodes.Ldnull
                || !code.Take(instance).Any(i => i.operand is FieldInfo f && f.Name == "m_onConsumedItem")
                || !code.Skip(effects).Take(reset - effects).Any(i => i.operand is MethodInfo m && m.Name == "SetTrigger")) {
                throw new InvalidOperationException($"Unrecognized meal effects (effect={effects}, reset={reset}).");
            }

            Label forReset = generator.DefineLabel();
            code[reset].labels.Add(forReset);
            CodeInstruction testItem = new CodeInstruction(OpCodes.Ldarg_1);
            // Labels move to the new first instruction, so jumps that used to reach the effect
            // block now pass through the inserted test.
            testItem.labels.AddRange(code[instance].labels);
            code[instance].labels.Clear();
            Label effectsAllowed = generator.DefineLabel();
            code[instance].labels.Add(effectsAllowed);
            // When the Humanoid argument is non-null, the original effects run. When it is null
            // and this is a PassiveBrain, execution jumps straight to clearing the consume target.
            // Any other AI falls through to the unchanged code.
            code.InsertRange(instance, new[] {
                testItem,
                new CodeInstruction(OpCodes.Brtrue_S, effectsAllowed),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Isinst, typeof(PassiveBrain)),
                new CodeInstruction(OpCodes.Brtrue, forReset)
            });
            return code;
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObjects", typeof(List<ZDO>), typeof(List<ZDO>))]
        private static class WaitForPolicy {
            private static void Prefix(ZNetScene __instance, ref List<ZDO> __0, ref List<ZDO> __1) {
                // This only runs on a connected client before the plugin is Ready. The server and
                // ready clients create every object.
                if (Plugin.Ready || !ZNet.instance || ZNet.instance.IsServer()) {
                    return;
                }
                __0 = Filter(__instance, __0);
                __1 = Filter(__instance, __1);
            }

            /// <summary>
            /// A copy is made only when the first animal appears, holding the earlier entries. For
            /// example, [A, Deer, B] becomes [A, B], and a list with no animals is returned
            /// unchanged. ZDOs with an unknown prefab are kept.
            /// </summary>
            private static List<ZDO> Filter(ZNetScene scene, List<ZDO> objects) {
                if (objects == null) {
                    return null;
                }
                List<ZDO> accepted = null;
                for (int i = 0; i < objects.Count; i++) {
                    ZDO zdo = objects[i];
                    GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                    if (prefab && prefab.GetComponent<AnimalAI>()) {
                        accepted = accepted ?? objects.GetRange(0, i);
                        continue;
                    }
                    accepted?.Add(zdo);
                }
                return accepted ?? objects;
            }
        }

        [HarmonyPatch(typeof(AnimalAI), "Awake")]
        private static class Spawn {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(AnimalAI __instance) {
                if (!Ready || !Plugin.Ready || __instance.GetType() != typeof(AnimalAI) || !__instance.enabled) {
                    return true;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view ? view.GetZDO() : null;
                if (zdo == null || !SpeciesRegistry.TryGet(zdo.GetPrefab(), out SpeciesProfile profile)
                    || !profile.Rules.PassiveAnimal || profile.Rules.Policy != "enable" || SpeciesRegistry.ValidateCreature(__instance.gameObject, true) != null) {
                    return true;
                }
                Character character = __instance.GetComponent<Character>();
                if (!BiologyRuntime.Safe(character, zdo)) {
                    return true;
                }

                // The native AI is disabled before the new brain is added and enabled again on any
                // failure, so a failed swap leaves the original AI in place.
                __instance.enabled = false;
                PassiveBrain passive;
                try {
                    passive = __instance.gameObject.AddComponent<PassiveBrain>();
                } catch (Exception exception) {
                    Plugin.Log.LogWarning("Unable to attach passive AI: " + exception.GetBaseException().Message);
                    __instance.enabled = true;
                    return true;
                }
                if (!passive) {
                    __instance.enabled = true;
                    return true;
                }
                // The Character is pointed at the new brain and Awake is skipped for the AnimalAI
                // being destroyed.
                brain(character) = passive;
                UnityEngine.Object.Destroy(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Cache {
            private static void Postfix(Character __instance) {
                // Destroy in Spawn does not remove the AnimalAI at once, so the cached brain can
                // still be that AnimalAI. If a PassiveBrain is present, it replaces the cached
                // reference.
                if (__instance.GetBaseAI() is AnimalAI && __instance.TryGetComponent(out PassiveBrain passive)) {
                    brain(__instance) = passive;
                }
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "SelectBestAttack", typeof(Humanoid), typeof(float))]
        private static class AttackSelection {
            /// <summary>
            /// A PassiveBrain never gets an attack item. Other AIs run the native selection.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref ItemDrop.ItemData __result) {
                if (!(__instance is PassiveBrain)) {
                    return true;
                }
                __result = null;
                return false;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem", typeof(Humanoid), typeof(float))]
        private static class ConsumeVisual {
            [HarmonyPriority(Priority.First)]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
                // When the instructions are not recognized, visualGuard stays false and the
                // unmodified code is returned. Install then stops before the other patches.
                List<CodeInstruction> native = instructions.ToList();
                try {
                    IEnumerable<CodeInstruction> guarded = PassiveAnimals.GuardConsumeEffects(native, generator);
                    visualGuard = true;
                    return guarded;
                } catch (InvalidOperationException exception) {
                    visualGuard = false;
                    Plugin.Log.LogWarning("Passive adapter unavailable: " + exception.Message);
                    return native;
                }
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "DoAttack", typeof(Character), typeof(bool))]
        private static class Attack {
            private static bool Prefix(MonsterAI __instance) {
                // Skips the native attack only for PassiveBrain.
                return !(__instance is PassiveBrain);
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget", new[] { typeof(Humanoid), typeof(float), typeof(bool), typeof(bool) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
        private static class Target {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(MonsterAI __instance, ref bool __2, ref bool __3) {
                if (!(__instance is PassiveBrain)) {
                    return true;
                }
                __2 = __3 = false;
                return false;
            }
        }
    }
}

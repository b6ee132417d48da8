/*
 * Install does nothing unless the plugin with Id is loaded. It then unpatches four named callbacks
 * through a local Remove helper that counts each removal, and it transpiles that plugin's Update
 * with WithoutRiding. Any exception is caught and logged as a warning, so removals that already
 * succeeded stay in place. WithoutRiding replaces the single isinst Sadle that follows a
 * Player.GetDoodadController call with a call to NoSaddle.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace RenbeNor;

/// <summary>
/// Removes MagicPlugin's riding and riding-hover callbacks and its mounted input
/// handling in Update, and keeps the rest of that multi-purpose plugin.
/// </summary>
internal static class MagicRiding
{
    internal const string Id = "modder.MagicPlugin";

    internal static void Install(Harmony harmony)
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Id, out var info)) return;
        try
        {
            int removed = 0;
            void Remove(System.Type type, string method, string callback)
            {
                var source = AccessTools.DeclaredMethod(type, method);
                var patches = Harmony.GetPatchInfo(source);
                if (patches is null) return;
                // Only patches declared in the matching class of the plugin's Patches namespace
                // are removed: Player methods map to PlayerPatch and Sadle methods to SaddlePatch.
                var owner = type == typeof(Player) ? "PlayerPatch" : "SaddlePatch";
                foreach (Patch p in patches.Prefixes.Concat(patches.Postfixes))
                    if (p.owner == Id && p.PatchMethod.Name == callback &&
                        p.PatchMethod.DeclaringType!.FullName == "MagicPlugin.Patches." + owner)
                    {
                        harmony.Unpatch(source, p.PatchMethod);
                        removed++;
                    }
            }
            Remove(typeof(Player), "SetControls", "SetControls_Prefix");
            Remove(typeof(Sadle), "ApplyControlls", "ApplyControls_Prefix");
            Remove(typeof(Sadle), "ResetControlls", "ResetControls_Postfix");
            Remove(typeof(Sadle), "GetHoverText", "GetHoverText_Postfix");
            // A count other than 4 only logs a warning, and the Update transpile still runs.
            if (removed != 4) Plugin.Log.LogWarning(
                $"MagicPlugin riding callbacks found: {removed}/4. Check compatibility.");

            var update = AccessTools.DeclaredMethod(info.Instance.GetType(), "Update");
            harmony.Patch(update, transpiler: new(typeof(MagicRiding), nameof(WithoutRiding)));
            Plugin.Log.LogInfo(
                $"MagicPlugin {info.Metadata.Version}: removed {removed} mount callbacks and disabled mounted input in Update.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Could not fully disable MagicPlugin riding: " + e.Message);
        }
    }

    internal static IEnumerable<CodeInstruction> WithoutRiding(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        int found = -1;
        for (int i = 1; i < code.Count; i++)
            if (code[i].opcode == OpCodes.Isinst && Equals(code[i].operand, typeof(Sadle)) &&
                code[i - 1].operand is MethodInfo get &&
                get.DeclaringType == typeof(Player) && get.Name == nameof(Player.GetDoodadController))
            {
                // A second match throws. That exception reaches Install's catch, so only a warning
                // is logged.
                if (found >= 0) throw new System.InvalidOperationException("Ambiguous MagicPlugin saddle check.");
                found = i;
            }
        if (found < 0) throw new System.InvalidOperationException("Missing MagicPlugin saddle check.");
        // The instruction object is reused, so its labels and blocks are kept. The call takes the
        // controller from the stack as isinst did and pushes null, so later saddle tests always
        // see none.
        code[found].opcode = OpCodes.Call;
        code[found].operand = typeof(MagicRiding).GetMethod(nameof(NoSaddle),
            BindingFlags.Static | BindingFlags.NonPublic)!;
        return code;
    }
    private static Sadle? NoSaddle(object controller) => null;
}

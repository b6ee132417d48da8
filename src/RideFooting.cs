/*
 * While the local player owns a ride, makes Character's ground tilt and collision contact code
 * read the mount's capsule radius and center, and one ground normal, in a way that accounts for an
 * enlarged mount. Begin records the mount's transform and collider, and Reset clears them. Each
 * helper returns the vanilla value for any other collider or transform. Install applies two
 * transpilers that route the original calls through Rewrite.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace RenbeNor;
/// <summary>Scale fixed ground radii; adapt normals for scaled mount frames.</summary>
internal static class RideFooting
{
    private static Transform root;
    private static CapsuleCollider capsule;

    internal static void Begin(Character mount)
    {
        root = mount.transform;
        capsule = mount.GetCollider();
    }

    internal static void Reset()
    {
        root = null;
        capsule = null;
    }

    internal static void Install(Harmony h)
    {
        h.PatchAll(typeof(Tilt));
        h.PatchAll(typeof(Contact));
    }

    /// <summary>
    /// A capsule's radius spans the two axes across its direction (0 = x, 1 = y, 2 = z), so the
    /// larger of those two scales is used: direction 1 with scale (2, 3, 1.5) gives 2.
    /// </summary>
    internal static float RadiusScale(int axis, float x, float y, float z) =>
        axis == 2 ? Math.Max(x, y) : axis == 0 ? Math.Max(y, z) : Math.Max(x, z);

    private static float Radius(CapsuleCollider c)
    {
        float radius = c.radius;
        if (c != capsule || !RideHandling.OwnsRide()) return radius;
        Vector3 scale = c.transform.lossyScale;
        float factor = RadiusScale(c.direction, scale.x, scale.y, scale.z);
        // Only growth past 1.001 scales the radius, so a radius of 0.5 with factor 2 becomes 1;
        // unscaled or shrunk mounts keep the raw value.
        return factor > 1.001f ? radius * factor : radius;
    }

    private static Vector3 Center(CapsuleCollider c)
    {
        Vector3 center = c.center;
        if (c != capsule || !RideHandling.OwnsRide()) return center;
        // Only the height offset follows the vertical scale: a center y of 1 on a mount scaled 1.5
        // becomes 1.5.
        float factor = c.transform.lossyScale.y;
        if (factor > 1.001f) center.y *= factor;
        return center;
    }

    /// <summary>
    /// For the enlarged mount root, InverseTransformDirection undoes rotation only, so the scale
    /// does not distort the normal; every other case keeps the scale-aware InverseTransformVector.
    /// </summary>
    private static Vector3 LocalNormal(Transform t, Vector3 normal) =>
        t != root || t.lossyScale.y <= 1.001f || !RideHandling.OwnsRide() ?
            t.InverseTransformVector(normal) : t.InverseTransformDirection(normal);

    /// <summary>
    /// Swaps matching calls for static helpers that take the same instance and return the same
    /// type, so the stack stays balanced. Radius reads are swapped in both methods, center reads
    /// only in the contact patch, and only the first single-argument InverseTransformVector in the
    /// tilt patch.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
        bool tilt)
    {
        bool groundNormal = false;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.operand is MethodInfo method)
            {
                string replacement = null;
                if (method.DeclaringType == typeof(CapsuleCollider) && method.Name == "get_radius")
                    replacement = "Radius";
                if (!tilt && method.DeclaringType == typeof(CapsuleCollider) &&
                    method.Name == "get_center") replacement = "Center";
                if (tilt && !groundNormal && method.DeclaringType == typeof(Transform) &&
                    method.Name == "InverseTransformVector" && method.GetParameters().Length == 1)
                {
                    groundNormal = true; replacement = "LocalNormal";
                }
                if (replacement != null)
                {
                    // Call replaces any callvirt because the helpers are static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(RideFooting).GetMethod(replacement,
                        BindingFlags.NonPublic | BindingFlags.Static);
                }
            }
            yield return instruction;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundTilt), typeof(float))]
    private static class Tilt
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Rewrite(instructions, true);
    }

    [HarmonyPatch(typeof(Character), "OnCollisionStay", typeof(Collision))]
    private static class Contact
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Rewrite(instructions, false);
    }
}

/*
 * The jump and swim profile of a ground mount. JumpHeight is the rise of a standing jump in metres,
 * SwimSpeed a swim speed in m/s (0 leaves the native swim), JumpSpeed the forward speed cap in the
 * air and JumpReach the distance a leap may carry. RideMobility reads it for the custom jump and
 * swimming, RidingPolicy rolls its caps into a training result's Motion.
 */
using System;
using System.Collections.Generic;

namespace RenbeNor;

internal sealed class MountProfile
{
    internal readonly float JumpHeight, SwimSpeed, JumpSpeed, JumpReach;
    internal readonly bool Aquatic;

    internal MountProfile(float jumpHeight, float swimSpeed, float jumpSpeed, float jumpReach, bool aquatic)
    {
        JumpHeight = jumpHeight; SwimSpeed = swimSpeed; JumpSpeed = jumpSpeed; JumpReach = jumpReach; Aquatic = aquatic;
    }

    /// <summary>Target height with the additive jump modifier; the horizontal and reach modifiers leave it.</summary>
    internal float Height(float target, float horizontal, float reach) => Math.Max(0f, JumpHeight * (1f + target));

    /// <summary>The profile's swim speed scaled by the additive speed modifier.</summary>
    internal float Swimming(float speed) => Math.Max(0f, SwimSpeed * (1f + speed));

    /// <summary>The native swim speed with an additive change and a multiplier bonus; (n, 0, 0) gives n.</summary>
    internal static float NativeSwim(float native, float change, float multiplier) =>
        Math.Max(0f, native * (1f + change) * (1f + multiplier));

    /// <summary>
    /// Share of the saddle's maximum stamina one jump costs: 10% at zero inputs, lowered by agility
    /// (0..100, up to half) and the efficiency roll, raised by the endurance trait, kept in 2..25%.
    /// </summary>
    internal static float JumpFraction(float agility, float efficiency, float endurance)
    {
        float agile = Math.Clamp(agility, 0f, 100f) / 200f;
        return Math.Clamp(0.1f * (1f - agile) * (1f - efficiency) * (1f + endurance), 0.02f, 0.25f);
    }

    /// <summary>Launch speed that reaches height under gravity, plus the one fixed step gravity takes first.</summary>
    internal static float UpwardSpeed(float height, float gravityY, float dt)
    {
        if (height <= 0f || gravityY >= 0f) return 0f;
        float g = -gravityY;
        return (float)Math.Sqrt(2f * g * height) + g * dt;
    }

    /// <summary>
    /// Horizontal velocity at take-off: jumping adds no forward speed, so the forward part of the
    /// current velocity is kept up to the cap and the sideways part is dropped.
    /// </summary>
    internal (float X, float Z) JumpMomentum(float vx, float vz, float dx, float dz, float dt)
    {
        float forward = Math.Clamp(vx * dx + vz * dz, 0f, ForwardLimit(0f, dt));
        return (dx * forward, dz * forward);
    }

    /// <summary>Forward speed allowed after travelling some distance: the cap, then no more than reaches JumpReach in one step.</summary>
    internal float ForwardLimit(float travelled, float dt)
    {
        float left = Math.Max(0f, JumpReach - travelled);
        return dt > 0f ? Math.Min(JumpSpeed, left / dt) : JumpSpeed;
    }
}

internal static class MountProfiles
{
    /// <summary>Species with their own jump or swim data; every other species leans on RideMobility.GroundJump.</summary>
    private static readonly Dictionary<string, MountProfile> known = new(StringComparer.Ordinal);

    internal static MountProfile For(string species, MountProfile fallback) =>
        species != null && known.TryGetValue(species, out var p) ? p : fallback ?? new MountProfile(0f, 0f, 0f, 0f, false);
}

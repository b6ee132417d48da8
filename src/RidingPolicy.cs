/*
 * Holds the riding settings and turns a mount's seed, traits, gear and rider into ground, jump and
 * swim stats. Valid checks every setting range and dictionary entry, while Gear and Range do no
 * checks of their own. Roll turns a seed into one value per axis. RidingResult multiplies each
 * roll by the policy's range for that axis and adds trait effects and gear bonuses. It then clamps
 * each stat around its start value and applies the rider scale. When inspection is requested, the
 * same pass also builds table rows and a summary of the two best rolls.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using RenbeNor;
using UnityEngine;

namespace RenbeNor;

public sealed class RidingPolicy
{
    /// <summary>
    /// Axis order is fixed because defaults, rolls and RidingResult all index by position: index 10
    /// is protection, and index 4 (climb) is the only axis measured in degrees rather than as a
    /// fraction.
    /// </summary>
    internal static readonly string[] Axes =
    { "pace", "burst", "agility", "control", "climb", "water", "leap", "endurance", "flight", "jumpEfficiency", "protection" };
    internal const int ProtectionAxis = 10;
    /// <summary>
    /// Fallback roll range per axis, used by Range when Ranges has no entry. Climb's 3 is in
    /// degrees and the rest are fractions, so a pace roll of 1 adds 6%.
    /// </summary>
    private static readonly float[] defaults =
    { .06f, .10f, .08f, .08f, 3f, .12f, .08f, .08f, .06f, .10f, .15f };
    /// <summary>
    /// One shared instance that Gear returns for the riding saddle and back carrier when Equipment
    /// has no entry for them, so changing it would change every such result.
    /// </summary>
    private static readonly GearBonus upgrade = new()
    { Response = .04f, Brake = .03f };
    internal static readonly RidingPolicy Default = new();
    public Dictionary<string, GroundReference> References { get; set; } = new();
    public bool GroundTrial { get; set; }
    public bool Innate { get; set; } = true;
    public string Legacy { get; set; } = "GenerateOnce";
    public bool Effects { get; set; } = true;
    public bool Experience { get; set; } = true;
    public bool Allocation { get; set; } = true;
    public int Metres { get; set; } = 20;
    public int Basis { get; set; } = 20;
    public int Step { get; set; } = 2;
    public Dictionary<string, float> Ranges { get; set; } = new();
    public Dictionary<string, GearBonus> Equipment { get; set; } = new();

    /// <summary>
    /// Any failed check rejects the whole policy. Checks are written as !(x &gt;= 0) and !(x &lt;=
    /// limit) so that NaN fails too. Climb ranges may reach 5 degrees, other axes 0.3, and gear
    /// bonuses must stay within ±0.25.
    /// </summary>
    internal bool Valid()
    {
        if (Legacy is not ("GenerateOnce" or "Neutral") || Metres is < 1 or > 1000
            || Basis is < 1 or > 10000 || Step is < 0 or > 1000 || Ranges == null || Equipment == null)
            return false;

        if (References == null || References.Count > 256)
            return false;

        // Every reference needs a non-blank key and must pass its own Valid check.
        foreach (KeyValuePair<string, GroundReference> item in References)
        {
            if (string.IsNullOrWhiteSpace(item.Key) || item.Value == null || !item.Value.Valid())
                return false;
        }

        foreach (KeyValuePair<string, float> item in Ranges)
        {
            if (Array.IndexOf(Axes, item.Key) < 0 || !(item.Value >= 0f) ||
                !(item.Value <= (item.Key == "climb" ? 5f : .3f)))
                return false;
        }

        foreach (KeyValuePair<string, GearBonus> item in Equipment)
        {
            // Only these three item ids may carry gear bonuses.
            if (item.Key is not ("Dordetor_RidingSaddle" or "Dordetor_BackCarrier" or "Dordetor_MakeshiftSaddle") ||
                item.Value == null || !(Math.Abs(item.Value.Response) <= .25f) || !(Math.Abs(item.Value.Brake) <= .25f))
                return false;
        }
        return true;
    }

    /// <summary>
    /// With Effects off or an empty id there is no bonus. A configured entry wins; otherwise the
    /// riding saddle and back carrier fall back to upgrade (+4% response, +3% braking), and the
    /// makeshift saddle or any other id gets null.
    /// </summary>
    internal GearBonus Gear(string id) => Effects && !string.IsNullOrEmpty(id)
        ? Equipment.TryGetValue(id, out GearBonus bonus)
            ? bonus
            : id is "Dordetor_RidingSaddle" or "Dordetor_BackCarrier"
                ? upgrade
                : null
        : null;
    /// <summary>
    /// With Innate off every axis range is zero, so rolls then change nothing.
    /// </summary>
    internal float Range(int i) => Innate ? Ranges.TryGetValue(Axes[i], out float value) ? value : defaults[i] : 0f;

    /// <summary>
    /// The result depends only on the seed, so the same mount always gets the same values. A seed
    /// that is not 32 hex digits in Guid "N" form yields all zeros, which is a neutral mount.
    /// </summary>
    internal static float[] Roll(string seed)
    {
        var values = new float[Axes.Length];
        if (seed?.Length != 32 || !Guid.TryParseExact(seed, "N", out _)) return values;
        using var sha = SHA256.Create();
        for (int i = 0; i < values.Length; i++)
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("KT.Ride.v1|" + seed + "|" + Axes[i]));
            // Each value is the difference of two 16-bit numbers taken from the hash, divided by
            // 65535. It therefore lies in [-1, 1] and falls near 0 more often than near the ends.
            values[i] = ((hash[0] + 256 * hash[1]) - (hash[2] + 256 * hash[3])) / 65535f;
        }
        return values;
    }
}

internal sealed class RidingResult
{
    internal readonly RideStats Base, Ground;
    internal readonly GroundCurve Curve;
    internal readonly MountProfile Original, Motion;
    /// <summary>
    /// Run, Swim and Regen are multipliers around 1, and Run is kept within 0.7..1.3.
    /// </summary>
    internal readonly float Run, Swim, Regen, WaterAcceleration;
    internal readonly List<string[]> Rows;
    internal string Advantages;
    internal readonly RiderProtection Protection;
    internal readonly float EnduranceRoll, JumpEfficiency, JumpFraction, JumpAgility;

    /// <summary>
    /// rolls needs one entry per axis. e holds trait effects by index and needs at least 12
    /// entries; entry 12 is optional.
    /// </summary>
    internal RidingResult(RideStats b, MountProfile p, RidingPolicy policy, float[] rolls, float[] e,
        string item, bool inspect, string id, RiderProfile rider)
    {
        Base = b; Original = p;
        // Innate modifier for axis i. For example, a pace roll of 0.5 with range 0.06 gives +0.03,
        // which is +3%.
        Func<int, float> add = i => rolls[i] * policy.Range(i);
        Rows = inspect ? new List<string[]>() : null;
        GearBonus gear = policy.Gear(item);
        float pace = add(0), flex = add(2), leap = add(6), swim = add(5);
        float suit = e[0], itemScale = gear?.Response ?? 0, itemBrake = gear?.Brake ?? 0;
        Curve = new(id, b, policy, rider, suit);
        Protection = new(id, Curve.Family, b, policy, rolls[RidingPolicy.ProtectionAxis]);
        // Stat reads Rows, Curve, rider and trial, so these assignments must stay ahead of building
        // Ground.
        bool trial = Curve.Active;

        string ground = inspect ? $"Gear {itemScale:P2}, traits {e[6]:P2}. Total" : null;
        string braking = inspect ? $"Riding {suit * .06f:P2}, gear {itemBrake:P2}. Total" : null;
        // Later code reads Rows[0] as Jog and Rows[2] as Turn, so this member order must be kept.
        Ground = new RideStats
        {
            Jog = Stat("Jog", " m/s", b.Jog!.Value, add(0) / 2, 0, 1, 12, "Other bonuses", .15f),
            Sprint = Stat("Sprint", " m/s", b.Sprint!.Value, add(0), e[5], 1, 22, "Fleet-footed", .15f),
            Turn = Stat("Turn", " deg/s", b.Turn!.Value, add(2), e[1] * .08f + e[7], 45, 720,
                "Agility + Nimble", .3f),
            Acceleration = Stat("Acceleration", " m/s2", b.Acceleration!.Value, add(1), e[2] * .1f, 1, 60, "Strength", .3f),
            Brake = Stat("Braking", " m/s2", b.Brake!.Value, add(3), suit * .06f + itemBrake, 1, 80, braking, .3f),
            Response = Stat("Response", " /s", b.Response!.Value, add(2) / 2, itemScale + e[6], 1, 60, ground, .3f),
            Climb = Stat("Max slope", " deg", b.Climb!.Value, add(4), e[8], 20, 60, "Sure-footed", .3f, true),
            Steps = Stat("Footstep volume", " x", b.Steps!.Value, 0, e[9], 0, 1, "Heavy-Footed", .2f)
        };
        // Jog may not exceed sprint. In the table, Jog's result column and note are rewritten to
        // match.
        if (Ground.Jog > Ground.Sprint)
        {
            Ground.Jog = Ground.Sprint;
            if (inspect)
            {
                Rows[0][3] = $"{Ground.Jog:0.00} m/s";
                Rows[0][4] = "Limited by sprint";
            }
        }
        if (inspect)
        {
            // Sprint turn is shown only in the table: it is 85% of base and final turn and reuses
            // Turn's innate column.
            Rows.Add(new[] { "Sprint turn", $"{b.Turn * .85f:0.##}", Rows[2][2], $"{Ground.Turn * .85f:0.00} deg/s",
                "85% of effective turn" });
            Rows.Add(Protection.Row());
            Rows.Add(new[] { "Jump and swim" });
        }
        // Jump caps are rolled only for mounts that can jump; otherwise the profile's values pass
        // through unchanged.
        Motion = new(
            Stat("Jump height", " m", p.JumpHeight, leap, 0, 0, 8, "Before Bond and jump modifiers", .3f),
            Stat("Swim speed", " m/s", p.SwimSpeed, swim, 0, 0, 12, "Before swim modifiers", .3f),
            p.JumpHeight > 0 ? Stat("Forward speed cap", " m/s", p.JumpSpeed, leap / 2, e[10], 0, 20,
                "Limits forward speed in the air. Jumping adds no forward speed. Long Stride", .3f) : p.JumpSpeed,
            p.JumpHeight > 0 ? Stat("Reach cap", " m", p.JumpReach, leap / 2, e[10], 0, 30,
                "Maximum distance. Long Stride", .3f) : p.JumpReach,
            p.Aquatic);
        // Swimmers get half the water roll as an acceleration boost; for example, swim +0.1 gives
        // 1.05.
        WaterAcceleration = p.SwimSpeed > 0 ? 1 + swim / 2 : 1;
        EnduranceRoll = add(7);
        JumpEfficiency = add(9);
        // Without entry 12, agility is derived from e[1] times 100.
        JumpAgility = e.Length > 12 ? e[12] : 100 * e[1];
        JumpFraction = MountProfile.JumpFraction(JumpAgility, JumpEfficiency, e[11]);

        // Example: endurance roll 0.04, suit 1 and e[11] 0 give 0.96 × 0.9 = 0.864.
        Run = Math.Min(1.3f, Math.Max(.7f, (1 - EnduranceRoll) * (1 - suit * .1f + e[11])));
        Swim = 1 - e[3] * .08f;
        Regen = 1 + e[4] * .1f;
        if (!inspect) return;

        // Picks the two highest rolls of at least 0.5. It skips flight, axes with zero range,
        // protection unless it actually rose, water for non-swimmers, and leap or jump efficiency
        // for mounts that cannot jump. When rolls are equal, the earlier axis ranks higher.
        int best = -1, second = -1;
        for (int i = 0; i < RidingPolicy.Axes.Length; i++)
        {
            if (i == 8 || (i == RidingPolicy.ProtectionAxis && Protection.Value <= Protection.Base) ||
                rolls[i] < .5f || policy.Range(i) == 0 || (i == 5 && p.SwimSpeed <= 0) ||
                ((i == 6 || i == 9) && p.JumpHeight <= 0)) continue;
            if (best < 0 || rolls[i] > rolls[best]) { second = best; best = i; }
            else if (second < 0 || rolls[i] > rolls[second]) second = i;
        }
        // Climb is shown in degrees, protection as its gain over base, and the others as
        // percentages.
        string Text(int i) => i == RidingPolicy.ProtectionAxis ? $"protection +{Protection.Value - Protection.Base:0.#%}"
            : (i == 9 ? "jump efficiency" : RidingPolicy.Axes[i]) + " " +
            (i == 4 ? $"+{add(i):0.#} deg" : $"+{add(i):0.#%}");
        Advantages = best < 0 ? "No standout rolls" : Text(best) + (second < 0 ? "" : ", " + Text(second));

        // Scales start by innate and add, or adds them when flat. It keeps the result within a
        // band around start (−min(bound, 25%) to +bound, or ±5 when flat), then within lo..hi, and
        // finally applies the rider scale. A start of zero or less skips the clamps and adds no
        // row.
        float Stat(string name, string unit, float start, float innate, float add, float lo, float hi, string source,
            float bound = .3f, bool flat = false)
        {
            float definitionStart = start;
            float riderScale = 1, definitionHi = hi;
            // In a ground trial the curve replaces the start for jog, sprint, turn, acceleration
            // and response. Rider scales apply to all of these except turn, and jog and sprint
            // also get a lower ceiling from the curve's caps.
            if (trial)
            {
                if (name == "Jog")
                {
                    start = Curve.Jog;
                    riderScale = rider.Jog;
                    definitionHi = Math.Min(hi, Curve.JogCap);
                }
                else if (name == "Sprint")
                {
                    start = Curve.Run;
                    riderScale = rider.Run;
                    definitionHi = Math.Min(hi, Curve.RunCap);
                }
                else if (name == "Turn") start = Curve.Turn;
                else if (name == "Acceleration")
                {
                    start = Curve.Acceleration;
                    riderScale = rider.Accel;
                }
                else if (name == "Response")
                {
                    start = Curve.Response;
                    riderScale = rider.Response;
                }
            }
            // Example: sprint start 10, innate +0.03 and trait +0.2 give 10 × 1.03 × 1.2 = 12.36.
            // That is above the +15% band, so the stat is held at 11.5 and the row notes "capped
            // from 12.36".
            float range = flat ? start + innate + add : start * (1 + innate) * (1 + add);
            float low = flat ? start - 5 : start * (1 - Math.Min(bound, .25f));
            float high = flat ? start + 5 : start * (1 + bound);
            float clamped = start <= 0 ? start : Math.Min(hi, Math.Max(lo, Math.Min(high, Math.Max(low, range))));
            // Trial jog and sprint skip the band and use the curve cap instead of hi.
            if (trial && (name == "Jog" || name == "Sprint")) clamped = Math.Max(lo, Math.Min(range, definitionHi));
            float final = clamped;
            // The rider scale comes after the cap check, so the capped note compares against the
            // unscaled value.
            clamped = Math.Max(start > 0 ? lo : 0, clamped * riderScale);

            if (Rows != null && start > 0)
            {
                // Trial rows state the adjusted start, the cap and the rider scale, since the base
                // column still shows the original start.
                if (trial && (start != definitionStart || riderScale != 1))
                    source = $"Adjusted {start:0.###}, limit {definitionHi:0.###}, rider {Signed(riderScale - 1, flat)}. " + source;
                Rows.Add(new[]
                {
                    name, name == "Footstep volume" ? definitionStart.ToString("0.#%") : definitionStart.ToString("0.##"),
                    Signed(innate, flat),
                    name == "Footstep volume" ? clamped.ToString("0.#%") : $"{clamped:0.00}{unit}",
                    source + " " + Signed(add, flat) +
                    (Math.Abs(final - range) > .00001f ? $" (capped from {range:0.###})" : "")
                });
            }
            return clamped;
        }
    }

    /// <summary>
    /// Flat stats are shown in degrees and the rest as percentages; for example, 0.035 gives +3.5%.
    /// </summary>
    private static string Signed(float n, bool angle) => angle ? n.ToString("+0.##;-0.##;0") + " deg" : n.ToString("+0.##%;-0.##%;0%");
}

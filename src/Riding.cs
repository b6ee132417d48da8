/*
 * Works out ground riding speeds. Optional configured jog and run references are kept per creature
 * id or family. A rider's mastery is read from an optional bound delegate or from the Ride skill.
 * GroundCurve blends that mastery and a creature factor into jog and run speeds bounded by both
 * the reference and the creature's base stats.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RenbeNor;

public sealed class GroundReference
{
    public float? Jog { get; set; }
    public float? Run { get; set; }
    public string Family { get; set; }
    public bool Absolute { get; set; }
    /// <summary>
    /// Either both speeds are absent, or Jog is positive and Run lies between Jog and 100. A Jog
    /// with no Run is invalid, because the null comparison is false. Family must be null or one of
    /// four names.
    /// </summary>
    internal bool Valid() => (Jog is null && Run is null || Jog > 0 && Run >= Jog && Run <= 100) &&
                             Family is null or "Quick" or "Runner" or "Heavy" or "Standard";
}

readonly struct RiderProfile
{
    /// <summary>
    /// Revision -1 marks fallback profiles, which GroundCurve never treats as Active; Neutral uses
    /// 0.
    /// </summary>
    internal readonly int Revision;
    internal readonly float Mastery, Jog, Run, Accel, Response;
    internal readonly string Label;
    internal static readonly RiderProfile Neutral = new(0, 0, 1, 1, 1, 1, "No rider");
    internal RiderProfile(int revision, float mastery, float jog, float run, float accel, float response, string label)
    { Revision = revision; Mastery = mastery; Jog = jog; Run = run; Accel = accel; Response = response; Label = label; }
    /// <summary>
    /// Nothing changes if the plugin is absent. If it is present but the method is missing or has
    /// another signature, legacy mode is switched on.
    /// </summary>
    internal static void Bind()
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.dordetor.legendaryskills", out var info))
            return;
        var method = info.Instance?.GetType().GetMethod("TryGetRidingEffectsV1");
        provider = method is null ? null : Delegate.CreateDelegate(typeof(Func<Player, (int, float, float, float, float, float, string)>), method, false) as Func<Player, (int, float, float, float, float, float, string)>;
        legacy = provider is null;
        if (legacy)
            Plugin.Log.LogWarning("Player Riding bridge unavailable. Using legacy ground speeds.");
    }
    static Func<Player, (int, float, float, float, float, float, string)> provider;
    static bool legacy;
    /// <summary>
    /// Delegate values are accepted only with a revision above 0 and every factor in range;
    /// otherwise a fallback is used. Without a delegate, the Ride skill factor is used, and its
    /// revision rises with skill: a factor of 0.5 gives 5001.
    /// </summary>
    internal static RiderProfile Read(Player p)
    {
        if (legacy) return new RiderProfile(-1, 0, 1, 1, 1, 1, "Legacy KLS");
        if (!p) return Neutral;
        if (provider is not null)
        {
            var (rev, bond, jog, run, acc, turn, label) = provider(p);
            return rev > 0 && bond is >= 0 and <= 1 && jog is > 0 and <= 1 && run is > 0 and <= 1 && acc is > 0 and <= 1 && turn is > 0 and <= 1
                ? new RiderProfile(rev, bond, jog, run, acc, turn, label)
                : new RiderProfile(-1, 0, 1, 1, 1, 1, "KLS unavailable");
        }
        float skill = Mathf.Clamp01(p.GetSkillFactor(Skills.SkillType.Ride));
        return new RiderProfile(1 + (int)(skill * 10000), skill, 1, 1, 1, 1, "Vanilla");
    }
}

readonly struct GroundCurve
{
    internal readonly string Family, Reference;
    internal readonly float Jog, Run, JogCap, RunCap, Turn, Acceleration, Response, Progress;
    internal readonly float JogStart, JogEnd, RunStart, RunEnd;
    internal readonly RiderProfile Rider;
    internal readonly bool Active;
    /// <summary>
    /// Default speed family for a creature id; unlisted ids are Standard.
    /// </summary>
    internal static string Class(string id) => id switch
    {
        "Wolf" or "Fox_TW" or "Ulv" or "Fenring" or "FenringMage_TW" => "Quick",
        "Deer" or "Asksvin" or "RottingElk_TW" => "Runner",
        "Lox" or "Unbjorn" or "Bjorn" or "Troll" or "SeekerBrute" or "GoblinBrute" or "StoneGolem" or "ObsidianGolem_TW" => "Heavy",
        _ => "Standard"
    };
    internal GroundCurve(string id, RideStats b, RidingPolicy policy, RiderProfile rider, float creature)
    {
        string family = Standalone.Family(id) ?? id;
        // A reference is looked up by creature id first, then by family.
        if (!policy.References.TryGetValue(id, out GroundReference reference)) policy.References.TryGetValue(family, out reference);
        Family = reference?.Family ?? Class(family);
        Active = policy.GroundTrial && reference?.Absolute == true && rider.Revision >= 0;
        Rider = rider;
        float bond = rider.Mastery;
        // For example, a bond of 0.5 and a creature factor of 0.2 give 0.225 + 0.11 = 0.335.
        float progress = Progress = 0.45f * bond + 0.55f * creature;
        (float gallopLimit, float endJogRatio, float gallopBond, float gallopCreature, float gallopScale) reach = Family switch
        {
            "Quick" => (gallopLimit: 0.70f, endJogRatio: 0.96f, gallopBond: 0.72f, gallopCreature: 0.80f, gallopScale: 0.72f),
            "Runner" => (0.73f, 0.97f, 0.76f, 0.84f, 0.76f),
            "Heavy" => (0.79f, 0.97f, 0.87f, 0.91f, 0.87f),
            _ => (0.76f, 0.96f, 0.80f, 0.86f, 0.80f)
        };
        float gallopLimit = reach.gallopLimit, endJogRatio = reach.endJogRatio, gallopBond = reach.gallopBond, gallopCreature = reach.gallopCreature, gallopScale = reach.gallopScale;
        Reference = reference is null ? "Provisional (profile only)" : reference.Jog.HasValue ? "Host calibration" : "Live byte-identical records";
        // Without a reference these are infinite, so each Math.Min below falls back to the
        // base-stat term. With baseJog 6 and Standard family, JogStart is 4.68, JogEnd 5.76, and
        // progress 0.5 gives a Jog of 5.22.
        float jogReference = reference?.Jog ?? float.PositiveInfinity;
        float runReference = reference?.Run ?? float.PositiveInfinity;
        float baseJog = b.Jog.Value, baseRun = b.Sprint.Value;
        JogStart = Math.Min(0.88f * jogReference, 0.78f * baseJog);
        JogEnd = Math.Min(1.04f * jogReference, endJogRatio * baseJog);
        RunStart = Math.Min(0.84f * runReference, gallopLimit * baseRun);
        RunEnd = Math.Min(1.10f * runReference, gallopScale * baseRun);
        Jog = Lerp(JogStart, JogEnd, progress);
        Run = Lerp(RunStart, RunEnd, progress);
        JogCap = Math.Min((0.96f + 0.14f * progress) * jogReference, (0.86f + 0.16f * progress) * baseJog);
        RunCap = Math.Min((0.94f + 0.22f * progress) * runReference, Lerp(gallopLimit + 0.09f, 1.03f, progress) * baseRun);
        // Each factor runs from the family's floor at zero bond and creature up to 1. Acceleration
        // weights the creature more; Turn and Response weight the bond more.
        Acceleration = b.Acceleration.Value * Lerp(gallopBond, 1f, 0.30f * bond + 0.70f * creature);
        Turn = b.Turn.Value * Lerp(gallopCreature, 1f, 0.60f * bond + 0.40f * creature);
        Response = b.Response.Value * Lerp(gallopCreature, 1f, 0.60f * bond + 0.40f * creature);
    }
    static float Lerp(float a, float b, float t) => a + (b - a) * t;
}

/*
 * Unit tests for the riding numbers, run without the shared world. They cover seeded rolls, how
 * rolls and traits move stats inside policy bands, gear bonuses, range validation, handling-row
 * overrides, ground curves by progress, and footing radius. Result builds a RidingResult from the
 * default Wolf stats on a horizontal posture, the fixed Jumper profile and a neutral rider. Each
 * test therefore varies only the policy, rolls, traits or item.
 */
using System;
using RenbeNor;
using Xunit;

public class RidingPolicyTests
{
    private const string Seed = "0123456789abcdef0123456789abcdef";
    private static readonly MountProfile Jumper = new MountProfile(2f, 3f, 8f, 10f, false);

    private static RidingResult Result(RidingPolicy policy, float[] rolls, float[] traits, string item = null) =>
        new RidingResult(RideStats.Resolve(new MountDocument(), "Wolf", "Horizontal"), Jumper, policy, rolls, traits, item, true, "Wolf", RiderProfile.Neutral);

    [Fact]
    public void ASeedAlwaysRollsTheSameValuesAndABadSeedIsNeutral()
    {
        // Roll must give the same values for the same seed and keep every value within -1 to 1. A
        // different valid seed must give different values, and a malformed or null seed must give
        // all zeros.
        Assert.Equal(RidingPolicy.Roll(Seed), RidingPolicy.Roll(Seed));
        Assert.All(RidingPolicy.Roll(Seed), v => Assert.InRange(v, -1f, 1f));
        Assert.NotEqual(RidingPolicy.Roll(Seed), RidingPolicy.Roll(Guid.Empty.ToString("N").Replace('0', '1')));
        Assert.All(RidingPolicy.Roll("not a seed"), v => Assert.Equal(0f, v));
        Assert.All(RidingPolicy.Roll(null), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void StatsAreHeldWithinTheirBandAroundTheStartAndJogNeverPassesSprint()
    {
        var policy = new RidingPolicy();
        // Pace is set to 0.3, just under the 0.31 rejected below, with the first roll at 1 and
        // trait 5 at 0.5. Sprint then lands on 12 × 1.15 = 13.8, and its row reports the cap.
        policy.Ranges["pace"] = .3f;
        var rolls = new float[RidingPolicy.Axes.Length]; rolls[0] = 1f;
        var traits = new float[12]; traits[5] = .5f;
        var r = Result(policy, rolls, traits);
        Assert.Equal(12f * 1.15f, r.Ground.Sprint.Value, 3);
        Assert.Contains(r.Rows, row => row[0] == "Sprint" && row[4].Contains("capped from"));
        Assert.True(r.Ground.Jog <= r.Ground.Sprint);
        // All-zero rolls and traits leave the base sprint of 12 and no advantage text.
        var neutral = Result(policy, new float[RidingPolicy.Axes.Length], new float[12]);
        Assert.Equal(12f, neutral.Ground.Sprint.Value, 3);
        Assert.Equal("No standout rolls", neutral.Advantages);
    }

    [Fact]
    public void StaminaRunCostStaysWithinItsClamp()
    {
        var policy = new RidingPolicy();
        // Trait 11 drives the run cost. A value of 5 is clamped to 1.3 and -0.9 is clamped to 0.7,
        // so the cost stays within 0.7 to 1.3.
        var traits = new float[12]; traits[11] = 5f;
        Assert.Equal(1.3f, Result(policy, new float[RidingPolicy.Axes.Length], traits).Run, 3);
        traits[11] = -.9f;
        Assert.Equal(.7f, Result(policy, new float[RidingPolicy.Axes.Length], traits).Run, 3);
    }

    [Fact]
    public void GearBonusesComeFromTheTableOrTheSaddleFallbackAndNeedEffects()
    {
        var policy = new RidingPolicy();
        // The riding saddle has a response bonus of 0.04 with no setup. The makeshift saddle has
        // none until an entry is added to Equipment. Turning Effects off removes gear bonuses
        // entirely.
        Assert.Equal(.04f, policy.Gear("Dordetor_RidingSaddle").Response);
        Assert.Null(policy.Gear("Dordetor_MakeshiftSaddle"));
        policy.Equipment["Dordetor_MakeshiftSaddle"] = new GearBonus { Response = .1f };
        Assert.Equal(.1f, policy.Gear("Dordetor_MakeshiftSaddle").Response);
        policy.Effects = false;
        Assert.Null(policy.Gear("Dordetor_RidingSaddle"));
        // With Innate off, the range of axis 0 reads as zero.
        policy.Innate = false;
        Assert.Equal(0f, policy.Range(0));
    }

    [Theory]
    [InlineData("pace", float.NaN)]
    [InlineData("pace", .31f)]
    [InlineData("climb", 5.1f)]
    [InlineData("speed", .1f)]
    public void APolicyWithABadRangeIsInvalid(string axis, float value)
    {
        // A default policy is valid. Each case then breaks one range: NaN or 0.31 for pace, 5.1
        // for climb, or 0.1 for speed.
        var policy = new RidingPolicy();
        Assert.True(policy.Valid());
        policy.Ranges[axis] = value;
        Assert.False(policy.Valid());
    }

    [Fact]
    public void TheBridgeResolvesAMountFromItsSavedSeedAndCarriesItOntoTheGrownCreature()
    {
        // The young creature's record holds the seed under RideBridge.Aptitude. MarkGrowth copies
        // it to the adult, so both resolve to the same sprint and advantages.
        var young = new ZDO(new ZDOID(1, 9001)); young.Set(RideBridge.Aptitude, Seed);
        var adult = new ZDO(new ZDOID(1, 9002));
        RideBridge.MarkGrowth(young, adult);
        Assert.Equal(Seed, adult.GetString(RideBridge.Aptitude));
        var a = RideBridge.Resolve("Wolf", "Horizontal", young, "", RiderProfile.Neutral, true);
        var b = RideBridge.Resolve("Wolf", "Horizontal", adult, "", RiderProfile.Neutral, true);
        Assert.Equal(a.Ground.Sprint, b.Ground.Sprint);
        Assert.Equal(a.Advantages, b.Advantages);
    }

    [Fact]
    public void AHandlingRowOverridesOnlyWhatItSetsAndSprintNeverFallsBelowJog()
    {
        // The Wolf row sets jog 8 above sprint 6, so sprint is raised to 8; turn is not set and
        // keeps 425. Boar has no row and keeps jog 4.6, sprint 9 and no protection cap. An unknown
        // species on a vertical posture gets jog 4.5.
        var doc = new MountDocument { Handling = new() { ["Wolf"] = new RideStats { Jog = 8f, Sprint = 6f, ProtectionMax = .2f } } };
        var wolf = RideStats.Resolve(doc, "Wolf", "Horizontal");
        Assert.Equal((8f, 8f, 425f, .2f), (wolf.Jog.Value, wolf.Sprint.Value, wolf.Turn.Value, wolf.ProtectionMax.Value));
        var boar = RideStats.Resolve(doc, "Boar", "Horizontal");
        Assert.Equal((4.6f, 9f), (boar.Jog.Value, boar.Sprint.Value));
        Assert.Null(boar.ProtectionMax);
        Assert.Equal(4.5f, RideStats.Resolve(doc, "Stranger", "Vertical").Jog.Value);
    }

    [Fact]
    public void AQuickMountsRunSpeedRisesWithRiderAndCreatureProgress()
    {
        var stats = RideStats.Resolve(new MountDocument(), "Wolf", "Horizontal");
        // The same default Wolf stats form a Quick curve whose run starts below where it ends. A
        // rider with full progress and creature progress 1 gets a higher run than a neutral rider
        // at 0.
        var green = new GroundCurve("Wolf", stats, new RidingPolicy(), RiderProfile.Neutral, 0);
        var seasoned = new GroundCurve("Wolf", stats, new RidingPolicy(), new RiderProfile(1, 1, 1, 1, 1, 1, "Master"), 1);
        Assert.Equal("Quick", green.Family);
        Assert.True(green.RunStart < green.RunEnd);
        Assert.True(green.Run < seasoned.Run);
    }

    /// <summary>
    /// RadiusScale takes the larger of the two scales other than the given axis. Axis 1 gives
    /// max(2, 1.5) = 2, axis 0 gives max(3, 1.5) = 3, and axis 2 gives max(2, 3) = 3.
    /// </summary>
    [Theory]
    [InlineData(1, 2f, 3f, 1.5f, 2f)]
    [InlineData(0, 2f, 3f, 1.5f, 3f)]
    [InlineData(2, 2f, 3f, 1.5f, 3f)]
    public void AnEnlargedMountsFootingRadiusGrowsWithTheLargerScaleAcrossItsAxis(int axis, float x, float y, float z, float factor)
    {
        Assert.Equal(factor, RideFooting.RadiusScale(axis, x, y, z));
    }
}

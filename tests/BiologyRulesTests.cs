/*
 * Checks the breeding rules: how a sex is chosen and read back from saved data, and how a lineage
 * record survives encoding and is refused for a wrong world or bad fields. It also checks which
 * species lines fail to parse. In a running world, it checks that mating waits when a litter would
 * pass the population cap. The world tests start the shared world, move the player to an unused x
 * position and spawn creatures there.
 */
using System;
using System.Linq;
using RenbeNor;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests in one xUnit collection never run in parallel, and these share a single game world with
/// the other world tests.
/// </summary>
[Collection("world")]
public class BiologyRulesTests
{
    [Fact]
    public void ChooseFollowsTheModeAndTheMaleChanceAndIsTheSameForTheSameRecord()
    {
        Assert.Equal(BiologicalSex.None, BiologyProfile.Choose(SexMode.Sexless, .5f, 7, 8, 9));
        Assert.Equal(BiologicalSex.Unknown, BiologyProfile.Choose(SexMode.Vanilla, .5f, 7, 8, 9));
        var serials = Enumerable.Range(1, 1000).Select(i => (uint)i).ToArray();
        Assert.All(serials, s => Assert.Equal(BiologicalSex.Female, BiologyProfile.Choose(SexMode.MaleFemale, 0, 7, 8, s)));
        Assert.All(serials, s => Assert.Equal(BiologicalSex.Male, BiologyProfile.Choose(SexMode.MaleFemale, 1, 7, 8, s)));
        // With a 0.5 male chance over serials 1 to 1000, the count of males must land between 400
        // and 600, so the choice has to vary with the last argument and come out near half.
        Assert.InRange(serials.Count(s => BiologyProfile.Choose(SexMode.MaleFemale, .5f, 7, 8, s) == BiologicalSex.Male), 400, 600);
        Assert.Equal(BiologyProfile.Choose(SexMode.MaleFemale, .5f, 7, 8, 42), BiologyProfile.Choose(SexMode.MaleFemale, .5f, 7, 8, 42));
    }

    [Fact]
    public void ASavedSexReadsBackAndALegacySexIsReadOnlyWhereTheSpeciesAllowsIt()
    {
        Assert.True(BiologyRuntime.SavedSex((int)BiologicalSex.Female, 0, false, out var sex) && sex == BiologicalSex.Female);
        // An unknown stored number such as 9 still counts as a saved value, but it reads as
        // Unknown.
        Assert.True(BiologyRuntime.SavedSex(9, 0, false, out sex) && sex == BiologicalSex.Unknown);
        // A stored 0 with 1 as the second argument is reported as no saved sex.
        Assert.False(BiologyRuntime.SavedSex(0, 1, false, out _));
        TestWorld.Start();
        World.Run("move 1200 0");
        var boar = World.Spawn("Boar", new Vector3(1203, 0, 0)); var neck = World.Spawn("Neck", new Vector3(1203, 0, 3));
        // Both creatures get the same data, a 0 sex and a legacy value of 2, so the differing
        // results below come from the species alone: Boar takes the legacy value as Female, and
        // Neck reads Unknown.
        foreach (var g in new[] { boar, neck }) { TestWorld.Data(g).Set(BiologyRuntime.SexKey, 0); TestWorld.Data(g).Set(LegacyGuard.Sex, 2); }
        Assert.Equal(BiologicalSex.Female, BiologyApi.GetSex(boar.GetComponent<Character>()));
        Assert.Equal(BiologicalSex.Unknown, BiologyApi.GetSex(neck.GetComponent<Character>()));
    }

    [Fact]
    public void ALineageReadsBackOnlyInItsWorldAndWhenItsFieldsHold()
    {
        var record = new Lineage { World = 5, Token = Guid.NewGuid().ToString("N"), Species = "Boar", Child = "Boar_piggy", Adult = "Boar", Mother = new ZDOID(1, 1), Father = new ZDOID(1, 2), Count = 2, Level = 1, Sex = BiologicalSex.Female, Incubation = 20, Growth = 30 };
        Assert.True(Lineage.TryRead(record.Encode(), 5, out var back));
        Assert.Equal((record.Token, record.Mother, record.Father, record.Count, record.Sex), (back.Token, back.Mother, back.Father, back.Count, back.Sex));
        Assert.False(Lineage.TryRead(record.Encode(), 6, out _));
        // An otherwise valid record becomes unreadable when the father equals the mother, and
        // again below when the count is 9.
        record.Father = record.Mother;
        Assert.False(Lineage.TryRead(record.Encode(), 5, out _));
        record.Father = new ZDOID(1, 2); record.Count = 9;
        Assert.False(Lineage.TryRead(record.Encode(), 5, out _));
        Assert.False(Lineage.TryRead("not a record", 5, out _));
    }

    [Theory]
    [InlineData("  Boar: {breeding: {mode: LiveBirth, offspring: Boar_piggy, count: 5, populationCap: 6}}\n")]
    [InlineData("  Boar: {breeding: {mode: EggLaying}}\n")]
    [InlineData("  Skeleton: {breeding: {mode: LiveBirth, offspring: Boar_piggy}}\n")]
    [InlineData("  Boar: {sex: {mode: 7}}\n")]
    [InlineData("  Boar: {breeding: {mode: 9}}\n")]
    public void ABreedingRuleThatCannotHoldIsRefused(string species)
    {
        Assert.ThrowsAny<Exception>(() => SpeciesDocument.Parse("schemaVersion: 1\nspecies:\n" + species));
    }

    [Fact]
    public void NoMatingWhenALitterWouldPassThePopulationCap()
    {
        TestWorld.Start();
        World.Run("move 1300 0");
        var herd = Enumerable.Range(0, 5).Select(i => World.Spawn("Boar", new Vector3(1302, 0, i), true)).ToArray();
        foreach (var boar in herd) TestWorld.Data(boar).Set(BiologyRuntime.SexKey, (int)BiologicalSex.Male);
        // One female among four males, so only herd[0] can become pregnant.
        TestWorld.Data(herd[0]).Set(BiologyRuntime.SexKey, (int)BiologicalSex.Female);
        for (int i = 0; i < 5; i++) World.Run("drop RawMeat");
        World.Frames(40);
        Assert.Equal("", TestWorld.Data(herd[0]).GetString(Reproduction.Pregnancy));
        // The feeding stamp shows the female did eat, so her empty pregnancy comes from the cap
        // and not from hunger.
        Assert.True(TestWorld.Data(herd[0]).GetLong(ZDOVars.s_tameLastFeeding) > 0);
    }
}

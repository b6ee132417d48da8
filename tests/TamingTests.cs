/*
 * Covers wild taming with the Neck. A Neck eats its diet until tamed, and refuses food outside its
 * diet or while world rules block taming. The tests also check how species documents layer and how
 * bad ones are rejected. NeckAt starts the world, moves the player to x and spawns a Neck three
 * metres ahead, so each test works in its own spot.
 */
using System;
using RenbeNor;
using UnityEngine;
using Xunit;

[Collection("world")]
public class TamingTests
{
    private static GameObject NeckAt(float x)
    {
        TestWorld.Start();
        World.Run($"move {x} 0");
        return World.Spawn("Neck", new Vector3(x + 3, 0, 0));
    }

    [Fact]
    public void AWildNeckEatsItsDietUntilTamedAndThenShowsItsUpkeepFood()
    {
        var neck = NeckAt(100);
        ZDOID done = ZDOID.None;
        // TameCompleted stores the tamed creature's id, so it can be matched against the Neck's
        // own record.
        TamingApi.TameCompleted += id => done = id;
        Assert.StartsWith("Taming food: item_fishraw", Localization.instance.Localize(neck.GetComponent<Character>().GetHoverText().Split('\n')[1]));
        World.Run("drop FishRaw"); World.Run("drop FishRaw");
        // Two raw fish and 980 s of frames must finish taming. The hover line then switches from
        // the taming food to the upkeep food.
        World.Frames(980);
        Assert.True(neck.GetComponent<Character>().IsTamed());
        Assert.Equal(TestWorld.Data(neck).m_uid, done);
        Assert.StartsWith("Food: ", neck.GetComponent<Character>().GetHoverText().Split('\n')[1]);
        Assert.True(TamingApi.TryGetDiet("Neck".GetStableHashCode(), true, out var upkeep));
        Assert.Contains("FishRaw", upkeep);
        // The skill id and provider name are fixed public values.
        Assert.Equal((TamingApi.SkillId, TamingApi.Provider), (417915434, "RenbeNor"));
        Assert.True(TamingApi.GetLevel(World.Player) > 0);
    }

    [Fact]
    public void ASpeciesWhoseRulesBlockWildTamingShowsTheReasonAndIgnoresItsFood()
    {
        TestWorld.Start();
        string kept = System.IO.File.ReadAllText(System.IO.Path.Combine(Plugin.DirectoryPath, "Species.yaml"));
        // Inserting a requiredWorldKeys rule after the dordetor_River line gates the Neck on a
        // world key that has not been reached. The kept text is resolved again in finally.
        SpeciesRegistry.Resolve(kept.Replace("    - dordetor_River\n", "    - dordetor_River\n    taming: {requiredWorldKeys: [defeated_bonemass]}\n"), false);
        try
        {
            var neck = NeckAt(500);
            Assert.Contains("World progression requirement unmet", neck.GetComponent<Character>().GetHoverText());
            World.Run("drop FishRaw");
            World.Frames(30);
            // A tame time left of -1, the default passed in, means no taming started after the
            // fish was dropped.
            Assert.Equal(-1f, TestWorld.Data(neck).GetFloat(ZDOVars.s_tameTimeLeft, -1f));
        }
        finally { SpeciesRegistry.Resolve(kept, false); }
    }

    [Fact]
    public void AWildCreatureLeavesFoodOutsideItsDiet()
    {
        var neck = NeckAt(200);
        World.Run("drop CookedMeat");
        World.Frames(30);
        Assert.Equal(-1f, TestWorld.Data(neck).GetFloat(ZDOVars.s_tameTimeLeft, -1f));
        // The cooked meat must still be lying in the world.
        Assert.Contains(ItemDrop.s_instances, i => i.m_itemData.m_shared.m_name == "$item_cookedmeat");
    }

    [Fact]
    public void SpeciesRulesLayerDefaultsPresetGroupsInOrderThenTheSpeciesOwn()
    {
        // Neck inherits deny from the defaults and its foods from the River preset. Boar applies
        // early, then late, so a duration of 200 replaces 100. Its own policy and fedSeconds of 70
        // override the rest.
        var rules = SpeciesDocument.Parse("schemaVersion: 1\ndefaults: {taming: {policy: deny}}\n"
            + "groups:\n  early: {taming: {durationSeconds: 100, fedSeconds: 50}}\n  late: {taming: {durationSeconds: 200}}\n"
            + "species:\n  Neck: {dietPreset: River}\n  Boar: {groups: [early, late], taming: {policy: enable, fedSeconds: 70}}\n");
        Assert.Equal("deny", rules["Neck"].Policy);
        Assert.Contains("FishRaw", rules["Neck"].WildFoods);
        Assert.Equal(("enable", 200f, 70f), (rules["Boar"].Policy, rules["Boar"].DurationSeconds, rules["Boar"].FedSeconds));
    }

    [Theory]
    [InlineData("schemaVersion: 1\nspecies:\n  Neck:\n    groups: [nosuchgroup]\n")]
    [InlineData("schemaVersion: 1\nspecies:\n  Neck:\n    taming: {policy: enable, wildFoods: [NoSuchFood]}\n")]
    [InlineData("schemaVersion: 1\nspecies:\n  Neck:\n    taming: {policy: enable, wildFoods: [FishRaw], durationSeconds: -5}\n")]
    public void ABadSpeciesDocumentIsRejectedWholeAndTheRegistryStays(string yaml)
    {
        TestWorld.Start();
        int before = SpeciesRegistry.Count;
        Assert.ThrowsAny<Exception>(() => SpeciesRegistry.Resolve(yaml, true));
        Assert.Equal(before, SpeciesRegistry.Count);
        Assert.True(SpeciesRegistry.TryGet("Neck".GetStableHashCode(), out _));
    }
}

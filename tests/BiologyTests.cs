/*
 * Drives creatures through a running world to check the biology features end to end. A sex is
 * saved at spawn and shown in hover text and as an enemy HUD icon, and a tame young grows into an
 * adult that keeps its saved values. Two fed adults mate, then give birth or lay an egg that
 * hatches. Passive species get their own brain, and the game's own breeding is limited by species.
 * Each test starts the shared world, moves to its own x position and advances time with
 * World.Frames.
 */
using System;
using System.Linq;
using RenbeNor;
using UnityEngine;
using Xunit;

[Collection("world")]
public class BiologyTests
{
    /// <summary>
    /// Reads the enemy HUD's private m_huds field by reflection; its keys are Character components,
    /// as the lookups below use them.
    /// </summary>
    private static System.Collections.IDictionary Huds() => (System.Collections.IDictionary)typeof(EnemyHud)
        .GetField("m_huds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(EnemyHud.instance);

    /// <summary>Whether the enemy HUD shows an icon beside the creature's name.</summary>
    private static bool Icon(GameObject g)
    {
        var hud = Huds()[g.GetComponent<Character>()];
        var name = (Component)hud.GetType().GetField("m_name").GetValue(hud);
        // The icon counts when any enabled RawImage sits directly under the HUD entry's name
        // element.
        return UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.RawImage>().Any(i => i.enabled && i.transform.parent.gameObject == name.gameObject);
    }

    [Fact]
    public void ASpawnedCreatureGetsASavedSexShownOnHoverAndInTheEnemyHud()
    {
        TestWorld.Start();
        World.Run("move 700 0");
        var neck = World.Spawn("Neck", new Vector3(703, 0, 0));
        var skeleton = World.Spawn("Skeleton", new Vector3(703, 0, 3));
        // One frame lets the spawn handling save a sex before it is read.
        World.Frames(1);
        var sex = BiologyApi.GetSex(neck.GetComponent<Character>());
        Assert.Contains(sex, new[] { BiologicalSex.Male, BiologicalSex.Female });
        Assert.Equal((int)sex, TestWorld.Data(neck).GetInt(BiologyRuntime.SexKey));
        // The hover text must end with a line holding the sex's enum name.
        Assert.EndsWith("\n" + sex, neck.GetComponent<Character>().GetHoverText());
        Assert.True(Icon(neck));
        // Skeleton gets None, and no icon is drawn for it.
        Assert.Equal(BiologicalSex.None, BiologyApi.GetSex(skeleton.GetComponent<Character>()));
        Assert.False(Icon(skeleton));
    }

    /// <summary>
    /// Unity names a spawned instance after its prefab with a (Clone) suffix, so this finds the
    /// live creatures of that prefab; the c check drops destroyed ones.
    /// </summary>
    private static GameObject[] Clones(string prefab) => UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c && c.name == prefab + "(Clone)").Select(c => c.gameObject).ToArray();

    /// <summary>A tame male and female of a prefab side by side, their sexes saved before they start.</summary>
    private static (GameObject father, GameObject mother) Pair(string prefab, float x)
    {
        TestWorld.Start();
        World.Run($"move {x} 0");
        var father = World.Spawn(prefab, new Vector3(x + 3, 0, 0), true); var mother = World.Spawn(prefab, new Vector3(x + 3, 0, 2), true);
        TestWorld.Data(father).Set(BiologyRuntime.SexKey, (int)BiologicalSex.Male); TestWorld.Data(mother).Set(BiologyRuntime.SexKey, (int)BiologicalSex.Female);
        return (father, mother);
    }

    [Fact]
    public void ASpawnedTameYoungGrowsIntoAnAdultKeepingItsSexAndSeedAndItsHudEntryGoes()
    {
        TestWorld.Start();
        World.Run("move 3300 0");
        var young = World.Spawn("Boar_piggy", new Vector3(3303, 0, 0), true); var body = young.GetComponent<Character>();
        World.Frames(1);
        // The seed is written after the first frame, so growth must carry whatever the young holds
        // at that moment.
        TestWorld.Data(young).Set(RideBridge.Aptitude, "0123456789abcdef0123456789abcdef");
        int sex = TestWorld.Data(young).GetInt(BiologyRuntime.SexKey);
        Assert.Contains((BiologicalSex)sex, new[] { BiologicalSex.Male, BiologicalSex.Female });
        World.Frames(70);
        // Unity's bool test on a destroyed object is false, so this checks that the young was
        // removed when it grew.
        Assert.False(young);
        // The adult nearest the young's spawn point is taken as the one it grew into.
        var adult = Clones("Boar").OrderBy(g => Vector3.Distance(g.transform.position, new Vector3(3303, 0, 0))).First();
        Assert.Equal((sex, "0123456789abcdef0123456789abcdef"), (TestWorld.Data(adult).GetInt(BiologyRuntime.SexKey), TestWorld.Data(adult).GetString(RideBridge.Aptitude)));
        Assert.EndsWith("\n" + (BiologicalSex)sex, adult.GetComponent<Character>().GetHoverText());
        // The HUD entry keyed by the old body, captured before growth, must be gone.
        Assert.False(Huds().Contains(body));
        Assert.True(Icon(adult));
    }

    [Fact]
    public void TwoFedTameAdultsMateAndTheLitterIsBornOnceThenGrowsUpKeepingSexAndLineage()
    {
        var (father, mother) = Pair("Boar", 800);
        var stages = new System.Collections.Generic.List<string>();
        // One observer throws and one records, so the test shows that a failing subscriber neither
        // blocks the commit nor stops the next subscriber; only events for this mother are kept.
        Action<OffspringEvent> fails = e => throw new InvalidOperationException("observer"), keeps = e => { if (e.Mother == TestWorld.Data(mother).m_uid) stages.Add(e.Stage); };
        BiologyApi.StageCommitted += fails; BiologyApi.StageCommitted += keeps;
        try
        {
            World.Run("drop RawMeat"); World.Run("drop RawMeat");
            World.Frames(30);
            string pregnancy = TestWorld.Data(mother).GetString(Reproduction.Pregnancy);
            // The pregnancy string must read as a lineage record bound to the current world id.
            Assert.True(Lineage.TryRead(pregnancy, ZNet.instance.GetWorldUID(), out var litter));
            Assert.Equal((TestWorld.Data(mother).m_uid, TestWorld.Data(father).m_uid, 2), (litter.Mother, litter.Father, litter.Count));
            World.Frames(25);
            // Piglets with a non-empty record are the litter; any other piglets in the world are
            // left out.
            var young = Clones("Boar_piggy").Where(g => TestWorld.Data(g).GetString(Reproduction.Record).Length > 0).ToArray();
            Assert.Equal(2, young.Length);
            Assert.Equal("", TestWorld.Data(mother).GetString(Reproduction.Pregnancy));
            // The same birth committed again reconciles to its receipt and makes no third piglet.
            TestWorld.Data(mother).Set(Reproduction.Pregnancy, pregnancy); TestWorld.Data(mother).Set(Reproduction.Index, 0);
            // The pregnancy is restored and Index is set back to 0 so the request looks new; the
            // test still expects two piglets and Index 1 afterwards.
            BirthTransactions.Request(TestWorld.Data(mother), LifeStage.Birth);
            World.Frames(1);
            Assert.Equal(2, Clones("Boar_piggy").Count(g => TestWorld.Data(g).GetString(Reproduction.Record).Length > 0));
            Assert.Equal(1, TestWorld.Data(mother).GetInt(Reproduction.Index));
            var sexes = young.Select(g => TestWorld.Data(g).GetInt(BiologyRuntime.SexKey)).OrderBy(x => x).ToArray();
            var records = young.Select(g => TestWorld.Data(g).GetString(Reproduction.Record)).ToHashSet();
            World.Frames(40);
            // The growth-stage adults must hold the same sorted sexes and the same set of records
            // as the piglets, so both survive the change of prefab.
            var grown = Clones("Boar").Where(g => TestWorld.Data(g).GetInt(Reproduction.Stage) == (int)LifeStage.Growth).ToArray();
            Assert.Equal(sexes, grown.Select(g => TestWorld.Data(g).GetInt(BiologyRuntime.SexKey)).OrderBy(x => x).ToArray());
            Assert.True(records.SetEquals(grown.Select(g => TestWorld.Data(g).GetString(Reproduction.Record))));
            // Two piglets give one Birth and one Growth event each, with both births before both
            // growths.
            Assert.Equal(new[] { "Birth", "Birth", "Growth", "Growth" }, stages);
        }
        finally { BiologyApi.StageCommitted -= fails; BiologyApi.StageCommitted -= keeps; }
    }

    [Fact]
    public void ANeckLaysAnEggThatHatchesIntoAYoungNeckThatGrowsIntoANeck()
    {
        var (father, mother) = Pair("Neck", 900);
        var seen = new System.Collections.Generic.List<string>();
        // As in the live-birth test, one observer throws and one records; here the stage comes as
        // the third argument and the mother as the fourth.
        Action<Character, string, string, ZDOID, ZDOID> fails = (c, t, s, m, f) => throw new InvalidOperationException("observer"), keeps = (c, t, s, m, f) => { if (m == TestWorld.Data(mother).m_uid) seen.Add(s); };
        BiologyApi.OffspringCommitted += fails; BiologyApi.OffspringCommitted += keeps;
        try
        {
            World.Run("drop FishRaw"); World.Run("drop FishRaw");
            World.Frames(45);
            // Single demands exactly one egg of that prefab in the world.
            var egg = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(i => i && i.name == "Dordetor_NeckEgg(Clone)");
            // The egg's custom item data must carry the lineage under Lineage.ItemKey.
            Assert.True(egg.m_itemData.m_customData.ContainsKey(Lineage.ItemKey));
            World.Frames(30);
            var young = Assert.Single(Clones("Dordetor_NeckYoung"));
            // A hatched young is marked with the Hatch stage rather than Birth.
            Assert.Equal((int)LifeStage.Hatch, TestWorld.Data(young).GetInt(Reproduction.Stage));
            int sex = TestWorld.Data(young).GetInt(BiologyRuntime.SexKey);
            World.Frames(35);
            var grown = Assert.Single(Clones("Neck"), g => TestWorld.Data(g).GetInt(Reproduction.Stage) == (int)LifeStage.Growth);
            Assert.Equal(sex, TestWorld.Data(grown).GetInt(BiologyRuntime.SexKey));
            Assert.Equal(new[] { "Hatch", "Growth" }, seen);
        }
        finally { BiologyApi.OffspringCommitted -= fails; BiologyApi.OffspringCommitted -= keeps; }
    }

    [Fact]
    public void APassiveSpeciesGetsAPassiveBrainThatTakesNoTarget()
    {
        TestWorld.Start();
        World.Run("move 1000 0");
        var deer = World.Spawn("Deer", new Vector3(1001, 0, 0)); var neck = World.Spawn("Neck", new Vector3(1001, 0, 2));
        World.Frames(1);
        // The Deer's base AI is a PassiveBrain, and its AnimalAI component is gone.
        Assert.IsType<PassiveBrain>(deer.GetComponent<Character>().GetBaseAI());
        Assert.Null(deer.GetComponent<AnimalAI>());
        Assert.Null(deer.GetComponent<PassiveBrain>().GetTargetCreature());
        // Neck keeps its MonsterAI and targets the nearby player, so the passive brain is given
        // per species.
        Assert.Equal(World.Player, neck.GetComponent<MonsterAI>().GetTargetCreature());
    }

    [Fact]
    public void TheGamesOwnBreedingRunsOnlyForANativeLitterSpecies()
    {
        TestWorld.Start();
        World.Run("move 1100 0");
        var wolves = new[] { World.Spawn("Wolf", new Vector3(1102, 0, 0), true), World.Spawn("Wolf", new Vector3(1102, 0, 1), true) };
        var lox = new[] { World.Spawn("Lox", new Vector3(1102, 0, 10), true), World.Spawn("Lox", new Vector3(1102, 0, 11), true) };
        World.Frames(11);
        // After eleven frames, tame wolves stay unpregnant while tame lox become pregnant.
        Assert.All(wolves, w => Assert.Equal(0, TestWorld.Data(w).GetLong(ZDOVars.s_pregnant)));
        Assert.All(lox, l => Assert.NotEqual(0, TestWorld.Data(l).GetLong(ZDOVars.s_pregnant)));
    }
}

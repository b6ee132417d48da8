/*
 * Defines the world collection that every world-sharing test class joins. It also checks that
 * start-up leaves the plug-in ready, with species and the kt_riding command registered.
 */
using System.IO;
using RenbeNor;
using Xunit;

/// <summary>Every test that needs the running plug-in shares one host world, started the way the loader starts it.</summary>
[CollectionDefinition("world")]
public class WorldCollection { }

[Collection("world")]
public class StartTests
{
    [Fact]
    public void TheLoaderStartsThePluginAndItBecomesReady()
    {
        TestWorld.Start();
        Assert.True(Plugin.Ready);
        Assert.True(SpeciesRegistry.Count > 0);
        Assert.Contains("kt_riding", Terminal.commands.Keys);
    }

    [Fact]
    public void AnEntryWithAnUnknownFoodIsLeftOutWithItsReasonAndTheOthersLoad()
    {
        // The test species file's Skeleton entry names the food NoSuchFood. It is left out of the
        // registry with its reason written to SpeciesCatalog.tsv, while Neck still loads.
        TestWorld.Start();
        Assert.True(Plugin.Ready);
        Assert.True(SpeciesRegistry.TryGet("Neck".GetStableHashCode(), out _));
        Assert.False(SpeciesRegistry.TryGet("Skeleton".GetStableHashCode(), out _));
        Assert.Contains("Skeleton\tMonsterAI\tno\tunresolved food NoSuchFood", File.ReadAllText(Path.Combine(Plugin.DirectoryPath, "SpeciesCatalog.tsv")));
    }
}

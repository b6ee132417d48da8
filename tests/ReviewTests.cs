/*
 * Checks the review drafts and catalogs the plug-in writes: diet and fit previews in the versioned
 * pack folder, the first review of the waiting trial, and the species and passive-animal catalogs
 * in the plug-in directory.
 */
using System.IO;
using RenbeNor;
using Xunit;

[Collection("world")]
public class ReviewTests
{
    /// <summary>
    /// Builds paths inside the versioned pack folder under the BepInEx root.
    /// </summary>
    private static string Pack(string name) => Path.Combine(BepInEx.Paths.BepInExRootPath, "RenbeNor-reports", "0.7.11", "pack", name);

    [Fact]
    public void ADietDraftIsWrittenForACompatibleCreatureAndAnUnknownPrefabIsRefused()
    {
        TestWorld.Start();
        // Both previews run in one output, so a single string holds the saved draft's name and the
        // refusal for the missing prefab.
        var shown = TestWorld.Output("kt_dietpreview Skeleton Neck", "kt_dietpreview NoSuchPrefab Neck");
        Assert.Contains("Diet-Skeleton.review.yaml", shown);
        Assert.Contains("FishRaw", File.ReadAllText(Pack("Diet-Skeleton.review.yaml")));
        Assert.Contains("prefab missing", shown);
    }

    [Fact]
    public void AFitDraftIsWrittenDisabled()
    {
        TestWorld.Start();
        Assert.Contains("Disabled draft saved", TestWorld.Output("kt_fitpreview Greydwarf Vertical"));
        // Parsing the draft back with MountDocument checks the saved file itself, not just the
        // message. It must be disabled and keep the requested Vertical posture for Greydwarf.
        var draft = MountDocument.Parse(File.ReadAllText(Pack("Fit-Greydwarf.review.yaml")));
        Assert.False(draft.Enabled);
        Assert.Equal("Vertical", draft.Species["Greydwarf"].Posture);
    }

    [Fact]
    public void TheStartReviewsAWaitingTrialAndWritesTheCatalogs()
    {
        TestWorld.Start();
        // Both the Skeleton and the Deer rows come from the trial review done at start, before
        // kt_review is run.
        Assert.Contains("Skeleton\ttrial diet", File.ReadAllText(Pack("ReferenceChecks.tsv")));
        Assert.Contains("Deer\ttrial diet\treference OK", File.ReadAllText(Pack("ReferenceChecks.tsv")));
        Assert.Contains("Pack review:", TestWorld.Output("kt_review"));
        Assert.Contains("Deer\tAnimalAI\tno\tenable", File.ReadAllText(Path.Combine(Plugin.DirectoryPath, "SpeciesCatalog.tsv")));
        Assert.Contains("Deer\tknown\treference OK", File.ReadAllText(Path.Combine(Plugin.DirectoryPath, "PassiveAnimals.tsv")));
    }
}

/*
 * Checks the host's Mounts.yaml. The file is written on start and loaded, and a broken file is
 * refused. Seat edits from the placement editor are exported and saved, from host and client
 * alike. A save is blocked when the file changed on disk until kt_reload. Documents or placements
 * that break a rule fail to parse.
 */
using System.IO;
using RenbeNor;
using Xunit;

[Collection("world")]
public class MountSettingsTests
{
    /// <summary>
    /// Resolves a name under the plugin directory, where Mounts.yaml and exported placements are
    /// written.
    /// </summary>
    private static string File(string name) => Path.Combine(Plugin.DirectoryPath, name);

    [Fact]
    public void TheHostWritesAndLoadsMountsYamlAndRefusesABadOneKeepingTheDocument()
    {
        TestWorld.Start();
        Assert.True(System.IO.File.Exists(File("Mounts.yaml")));
        var loaded = MountSettings.Current;
        Assert.True(loaded.Enabled && loaded.Species.ContainsKey("Greydwarf"));
        string kept = System.IO.File.ReadAllText(File("Mounts.yaml"));
        // The finally restores the file so that later tests in the collection see the good
        // document.
        try
        {
            // An unclosed flow sequence makes this YAML fail to parse.
            System.IO.File.WriteAllText(File("Mounts.yaml"), "schemaVersion: 1\nenabled: [oops\n");
            MountSettings.LoadHost();
            // The same settings object stays current, so a failed load leaves the loaded settings
            // in force.
            Assert.Same(loaded, MountSettings.Current);
        }
        finally { System.IO.File.WriteAllText(File("Mounts.yaml"), kept); }
    }

    [Fact]
    public void ThePlacementEditorChangesTheSpeciesSeatExportsItAndSavesItToTheHostFile()
    {
        var mount = TestWorld.TameGreydwarf(1700);
        // "type 3 -0.55" sets the third seat value, read below as Seat[2]; Export writes a
        // per-species placement file and Save writes Mounts.yaml.
        foreach (var line in new[] { "aim " + World.NameOf(mount), "kt_mount", "click Species", "click Rider seat", "type 3 -0.55", "click Export", "click Save" }) World.Run(line);
        Assert.Contains("- -0.55", System.IO.File.ReadAllText(File("Placement-Greydwarf.yaml")));
        Assert.Contains("- -0.55", System.IO.File.ReadAllText(File("Mounts.yaml")));
        Assert.Equal(-0.55f, MountSettings.Current.Species["Greydwarf"].Seat[2]);
    }

    [Fact]
    public void AClientsSpeciesEditGoesToTheServerWhichSavesItAndAnswers()
    {
        var mount = TestWorld.TameGreydwarf(2400);
        string said;
        // "client off" runs in the finally, so later tests are back in host mode even if the
        // script throws.
        try { said = TestWorld.Output("aim " + World.NameOf(mount), "client", "kt_mount", "click Species", "click Rider seat", "type 3 -0.45", "click Save"); }
        finally { World.Run("client off"); }
        Assert.Contains("Species placement saved.", said);
        Assert.Contains("- -0.45", System.IO.File.ReadAllText(File("Mounts.yaml")));
        Assert.Equal(-0.45f, MountSettings.Current.Species["Greydwarf"].Seat[2]);
    }

    [Fact]
    public void AnEditOnDiskRefusesTheSaveUntilKtReloadPutsItInForce()
    {
        var mount = TestWorld.TameGreydwarf(3100);
        // Under the handling set by WithHandling, the save reports a change on disk; after
        // kt_reload, kt_mountinfo shows Jog 3.2 and the same save goes through.
        TestWorld.WithHandling("Greydwarf", new RideStats { Jog = 3.2f }, () =>
        {
            Assert.Contains("Mounts.yaml changed on disk. Run kt_reload first.",
                TestWorld.Output("aim " + World.NameOf(mount), "kt_mount", "click Species", "click Rider seat", "type 3 -0.35", "wait 0.3", "click Save", "show"));
            string said = TestWorld.Output("kt_reload", "kt_mountinfo", "click Save");
            Assert.Contains("Mounts.yaml reloaded.", said);
            Assert.Contains("Jog 3.2 /", said);
            Assert.Contains("- -0.35", System.IO.File.ReadAllText(File("Mounts.yaml")));
            Assert.Equal(-0.35f, MountSettings.Current.Species["Greydwarf"].Seat[2]);
        });
    }

    /// <summary>
    /// Each added line is refused; a seat needs three values, as Seat[2] is read in the tests
    /// above.
    /// </summary>
    [Theory]
    [InlineData("posture: Sideways\n")]
    [InlineData("pose: kneel\n")]
    [InlineData("exit: [0.2, 0, 0.1]\n")]
    [InlineData("seat: [0, 1]\n")]
    public void APlacementThatCannotHoldIsRefused(string line)
    {
        // The bone line alone decodes, so each refusal comes from the added line.
        Assert.NotNull(MountDocument.Decode("bone: '@Spine1'\n"));
        Assert.ThrowsAny<System.Exception>(() => MountDocument.Decode("bone: '@Spine1'\n" + line));
    }

    [Theory]
    [InlineData("schemaVersion: 2\nspecies: {}\n")]
    [InlineData("schemaVersion: 1\nspecies: {\"bad name\": {}}\n")]
    [InlineData("schemaVersion: 1\nspecies: {}\nhandling: {Wolf: {jog: -3}}\n")]
    public void AMountDocumentThatCannotHoldIsRefused(string yaml)
    {
        // Refused here: schemaVersion 2, a species name with a space, and a negative jog.
        Assert.ThrowsAny<System.Exception>(() => MountDocument.Parse(yaml));
    }
}

using System.IO;
using RenbeNor;
using Xunit;

[Collection("world")]
public class MountSettingsTests
{
    private static string File(string name) => Path.Combine(Plugin.DirectoryPath, name);

    [Fact]
    public void TheHostWritesAndLoadsMountsYamlAndRefusesABadOneKeepingTheDocument()
    {
        TestWorld.Start();
        Assert.True(System.IO.File.Exists(File("Mounts.yaml")));
        var loaded = MountSettings.Current;
        Assert.True(loaded.Enabled && loaded.Species.ContainsKey("Greydwarf"));
        string kept = System.IO.File.ReadAllText(File("Mounts.yaml"));
        try
        {
            System.IO.File.WriteAllText(File("Mounts.yaml"), "schemaVersion: 1\nenabled: [oops\n");
            MountSettings.LoadHost();
            Assert.Same(loaded, MountSettings.Current);
        }
        finally { System.IO.File.WriteAllText(File("Mounts.yaml"), kept); }
    }

    [Fact]
    public void ThePlacementEditorChangesTheSpeciesSeatExportsItAndSavesItToTheHostFile()
    {
        TestWorld.Start();
        World.Run("move 1700 0");
        var mount = World.Spawn("Greydwarf", new UnityEngine.Vector3(1702, 0, 0), true);
        foreach (var line in new[] { "aim " + World.NameOf(mount), "kt_mount", "click Species", "click Rider seat", "type 3 -0.55", "click Export", "click Save" }) World.Run(line);
        Assert.Contains("- -0.55", System.IO.File.ReadAllText(File("Placement-Greydwarf.yaml")));
        Assert.Contains("- -0.55", System.IO.File.ReadAllText(File("Mounts.yaml")));
        Assert.Equal(-0.55f, MountSettings.Current.Species["Greydwarf"].Seat[2]);
    }
}

using System;
using System.IO;

/// <summary>Starts the host world once, in a fresh folder holding the test species file (the Neck lays eggs, the Boar bears piglets) and a pack trial.</summary>
internal static class TestWorld
{
    internal static void Start()
    {
        if (World.Console) return;
        string root = Path.Combine(Path.GetTempPath(), "renbenor-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Path.Combine(root, "config", "RenbeNor"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Species.yaml"), Path.Combine(root, "config", "RenbeNor", "Species.yaml"), true);
        // a pack trial waiting for its first review
        string pack = Path.Combine(root, "RenbeNor-reports", "0.7.11", "pack");
        Directory.CreateDirectory(pack);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Combined.trial.yaml"), Path.Combine(pack, "Combined.trial.yaml"), true);
        World.Start(root);
    }

    /// <summary>Runs host lines and returns what they printed.</summary>
    internal static string Output(params string[] lines)
    {
        var was = Console.Out; var text = new StringWriter();
        Console.SetOut(text);
        try { foreach (var line in lines) World.Run(line); }
        finally { Console.SetOut(was); }
        return text.ToString();
    }

    /// <summary>Drops one item before the player and returns its host name.</summary>
    internal static string Drop(string item) => Output("drop " + item).Trim().Substring("Dropped ".Length);

    /// <summary>Moves the player to x and spawns a tame Greydwarf two metres ahead.</summary>
    internal static UnityEngine.GameObject TameGreydwarf(float x)
    {
        Start();
        World.Run($"move {x} 0");
        return World.Spawn("Greydwarf", new UnityEngine.Vector3(x + 2, 0, 0), true);
    }

    internal static ZDO Data(UnityEngine.GameObject g) => g.GetComponent<ZNetView>().GetZDO();

    /// <summary>Writes Mounts.yaml on disk with one handling row for the species, runs the check, then puts the file back and reloads it.</summary>
    internal static void WithHandling(string species, RenbeNor.RideStats row, Action check)
    {
        string file = Path.Combine(RenbeNor.Plugin.DirectoryPath, "Mounts.yaml"), kept = File.ReadAllText(file);
        try
        {
            var edited = RenbeNor.MountDocument.Parse(kept); (edited.Handling ??= new())[species] = row;
            File.WriteAllText(file, RenbeNor.MountDocument.Encode(edited));
            check();
        }
        finally { File.WriteAllText(file, kept); World.Run("kt_reload"); }
    }
}

/*
 * The class the loader starts. Awake binds the settings, installs the patches and RPCs and
 * registers the content; once the game's prefabs exist the species YAML is read into
 * SpeciesRegistry (written with the built-in defaults when absent), Mounts.yaml is loaded on the
 * host and the plug-in becomes Ready. Update drives the Tick methods; leaving a world clears them.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;

namespace RenbeNor;

[BepInPlugin(Guid, "RenbeNor", "0.7.11")]
public class Plugin : BaseUnityPlugin
{
    internal const string Guid = "com.dordetor.renbenor";
    private const string Companions = "com.dordetor.companions";
    internal static ManualLogSource Log;
    internal static bool Ready;
    /// <summary>Set when the companions plug-in runs the taming itself; this plug-in then only keeps its legacy data.</summary>
    internal static bool Passive;
    internal static bool HasCompanions;
    internal static bool RetryLateSpecies;
    internal static string DirectoryPath;
    private static int mountRevision;
    private Harmony harmony;
    private bool inWorld;

    private static string SpeciesFile => Path.Combine(DirectoryPath, "Species.yaml");

    /// <summary>Writes a file whole: a temporary file beside it is moved over the old one.</summary>
    internal static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, true);
    }

    /// <summary>Counts a change of the mount settings so the runtime picks it up.</summary>
    internal static int MountRevision() => ++mountRevision;

    private void Awake()
    {
        Log = Logger;
        DirectoryPath = Path.Combine(Paths.ConfigPath, "RenbeNor");
        Directory.CreateDirectory(DirectoryPath);
        HasCompanions = Chainloader.PluginInfos.ContainsKey(Companions);
        Standalone.Taming = Standalone.Riding = !HasCompanions;
        harmony = new Harmony(Guid);
        foreach (var type in new[] { typeof(Hover), typeof(ConsumeUpdate), typeof(ConsumeFilter), typeof(FeedCallback), typeof(TamingTick), typeof(TamedChange),
            typeof(SkillArchive.Load), typeof(SkillArchive.Save), typeof(CreatureSetup) })
            harmony.PatchAll(type);
        SkillProvider.Register(!HasCompanions);
        BiologyRuntime.Install(harmony); CargoRecovery.Install(); FeedingTrough.Install();
        MagicRiding.Install(harmony); MigrationPreview.Install(); MountCargo.Install(harmony);
        MountRuntime.Install(harmony); MountedControls.Install(this, harmony);
        PackReview.Install(); PassiveAnimals.Install(harmony); Reproduction.Install(harmony);
        new Terminal.ConsoleCommand("kt_policy_prepare", "kt_policy_prepare LegacyFile Bundle Species... - write a review bundle of legacy taming timers", a =>
            Answer(a, () => PolicyMigration.Prepare(Local(a, 1), SpeciesFile, Local(a, 2), a.Args.Skip(3).ToArray())));
        new Terminal.ConsoleCommand("kt_policy_commit", "kt_policy_commit Bundle [rollback] - swap the reviewed species file in or back", a =>
            Answer(a, () => PolicyMigration.Commit(SpeciesFile, Local(a, 1), a.Length > 2 && a[2] == "rollback")));
        PrefabManager.OnVanillaPrefabsAvailable += LoadSpecies;
        Log.LogInfo("RenbeNor loaded.");
    }

    /// <summary>A file named by a command argument, under the plug-in's folder.</summary>
    private static string Local(Terminal.ConsoleEventArgs a, int i) => Path.Combine(DirectoryPath, a.Length > i ? a[i] : "");

    private static void Answer(Terminal.ConsoleEventArgs a, Func<string> run)
    {
        try { a.Context.AddString(run()); }
        catch (Exception e) { a.Context.AddString(e.GetBaseException().Message); }
    }

    /// <summary>Reads the species YAML once the prefabs exist, writing the defaults when it is absent.</summary>
    private void LoadSpecies()
    {
        if (!File.Exists(SpeciesFile))
            WriteFile(SpeciesFile, Standalone.ExpandSpecies("schemaVersion: 1\nspecies: {}\n", ZNetScene.instance.GetPrefabNames(), Standalone.CanAdd));
        SpeciesRegistry.Resolve(File.ReadAllText(SpeciesFile), false);
        if (ZNet.instance && ZNet.instance.IsServer()) MountSettings.LoadHost();
        SpeciesRegistry.WriteCatalog(); PackReview.FirstCatalog();
        Ready = inWorld = true;
        Log.LogInfo("RenbeNor Ready: " + SpeciesRegistry.Count + " species.");
    }

    private void Update()
    {
        if (!Ready) return;
        if (!ZNet.instance) { if (inWorld) LeaveWorld(); return; }
        if (RetryLateSpecies) { RetryLateSpecies = false; SpeciesRegistry.Resolve(File.ReadAllText(SpeciesFile), false, null, true); }
        Reproduction.Tick(); MountRuntime.Tick(); MountCargo.Tick(); RideTraining.Tick(); SkillProvider.PublishLocalLevel(); SexHud.Refresh();
    }

    private void LeaveWorld()
    {
        inWorld = false;
        BirthTransactions.Clear(); CargoRecovery.Clear(); CreatureSetup.Clear(); MountCargo.Clear(); MountRuntime.Clear();
        MountSettings.Clear(); Reproduction.Clear(); SexHud.Clear(); SkillProvider.ClearWorld(); SpeciesRegistry.Clear();
    }
}

/// <summary>Applies the [HarmonyPatch] class given, and only that class.</summary>
internal static class HarmonyTypes
{
    internal static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}

/*
 * Binds optional delegates by reflection, at Install, to a companion plugin and a creature-level
 * plugin. Each stays null when its plugin or method is absent, and each public helper supplies a
 * fallback. Growth-modifier snapshots are stored in a ZDO string as a count followed by ordinally
 * sorted key and value pairs, copied to the grown output by Prepare, and restored once by Observe.
 * Observe also applies the desired level once and marks the ZDO so later calls return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;

namespace RenbeNor;
/// <summary>Optional child-morphology extensions; each absence has a complete Valheim fallback.</summary>
internal static class OffspringProviders
{
    /// <summary>
    /// All delegates remain null until Install finds a matching public method.
    /// </summary>
    private static Func<ZDO, ZDO, string> capture;
    private static Action<ZDO, ZDO, string, bool> prepare;
    private static Func<ZDO, bool> breedingPaused;
    private static Func<Character, Character, int> level;
    private static Func<Character, int, bool> setLevel;
    private static Func<Character, Dictionary<string, int>> getModifiers;
    private static Func<Character, string, int, bool, bool> addModifier;
    private const string Modifiers="KT.GrowthModifiers.v1";
    private const string Desired="KT.OffspringLevel.v1", Observed="KT.Observed.v1";
    internal static bool BreedingPaused(ZDO beast) => breedingPaused?.Invoke(beast) == true;
    internal static void Install()
    {
        if (Chainloader.PluginInfos.TryGetValue("com.dordetor.companions",out var companions))
        {
            var api=companions.Instance.GetType().Assembly.GetType("Dordetor.Companions.RenbeNorIntegration");
            // Hands PassiveBrain to the companion API only when that method exists.
            Bind<Action<Type>>(api,"SetPassiveAnimalType")?.Invoke(typeof(PassiveBrain));
            capture=Bind<Func<ZDO,ZDO,string>>(api,"CaptureParentTraits");
            breedingPaused=Bind<Func<ZDO,bool>>(api,"BreedingPaused");
            level=Bind<Func<Character,Character,int>>(api,"OffspringLevel");
            prepare=Bind<Action<ZDO,ZDO,string,bool>>(api,"PrepareOffspring");
            if (prepare==null) Plugin.Log.LogWarning("KC offspring adapter unavailable. Custom mating will wait for a compatible KC build.");
        }
        // A missing plugin leaves starLevels null, and Bind then returns null for every lookup.
        Chainloader.PluginInfos.TryGetValue("MidnightsFX.StarLevelSystem",out var sls);
        var starLevels=sls?.Instance?.GetType().Assembly.GetType("StarLevelSystem.API");
        setLevel=Bind<Func<Character,int,bool>>(starLevels,"SetCreatureLevel");
        getModifiers=Bind<Func<Character,Dictionary<string,int>>>(starLevels,"GetCreaturesModifiers");
        addModifier=Bind<Func<Character,string,int,bool,bool>>(starLevels,"AddModifierToTargetCreature");
    }
    /// <summary>
    /// GetMethod finds only public methods, and CreateDelegate with no target suits static methods.
    /// A signature that does not match makes CreateDelegate throw.
    /// </summary>
    private static T Bind<T>(Type api,string name) where T:Delegate
    { return api?.GetMethod(name) is MethodInfo m ? (T)(object)m.CreateDelegate(typeof(T)) : default; }
    /// <summary>
    /// Without companions, mating needs no adapter. With companions, all three bindings are
    /// required.
    /// </summary>
    internal static bool Available => !Plugin.HasCompanions || (prepare!=null && capture!=null && level!=null);
    internal static string Capture(ZDO child,ZDO parents) => capture?.Invoke(child,parents) ?? "";
    /// <summary>
    /// The fallback is the lower parent level, and the result is clamped to at least 1. A child at
    /// 3 and an adult at 2 give 2, and a bound result of 0 gives 1.
    /// </summary>
    internal static int Level(Character child,Character adult)=>Math.Max(1,level?.Invoke(child,adult)??Math.Min(child.GetLevel(),adult.GetLevel()));
    internal static bool SnapshotModifiers(Character creature,ZDO output)
    {
        // The first snapshot wins: an existing value is never overwritten.
        if (getModifiers==null || output.GetString(Modifiers,"").Length!=0) return true;
        var modifiers=getModifiers(creature);
        // False tells the caller the modifiers could not be recorded: more than 32 entries, or an
        // empty key or one over 100 characters.
        if (modifiers!=null && (modifiers.Count>32 || modifiers.Keys.Any(k=>string.IsNullOrEmpty(k) || k.Length>100))) return false;
        var packet=new ZPackage(); packet.Write(modifiers?.Count ?? 0);
        // Ordinal sorting gives the same modifiers the same text. A null dictionary is stored as
        // count 0.
        if (modifiers!=null) foreach(var pair in modifiers.OrderBy(m=>m.Key,StringComparer.Ordinal)) { packet.Write(pair.Key); packet.Write(pair.Value); }
        output.Set(Modifiers,packet.GetBase64());
        return true;
    }
    /// <summary>True when no modifier provider is present or the stored snapshot reads back intact.</summary>
    internal static bool GrowthReady(ZDO source)
    { return getModifiers==null || TryReadModifiers(source.GetString(Modifiers,""),out _); }
    internal static bool TryReadModifiers(string data,out Dictionary<string,int> modifiers)
    {
        modifiers=null;
        // An empty string means no snapshot; a zero-count snapshot still encodes a non-empty
        // integer.
        if (string.IsNullOrEmpty(data) || data.Length>20000) return false;
        try
        {
            var packet=new ZPackage(data); var count=packet.ReadInt();
            if (count<0 || count>32) return false; var restored=new Dictionary<string,int>(count,StringComparer.Ordinal);
            for(var i=0;i<count;i++){ var key=packet.ReadString(); if(string.IsNullOrEmpty(key)||key.Length>100||restored.ContainsKey(key))return false; restored.Add(key,packet.ReadInt()); }
            // Trailing bytes after the declared entries make the snapshot invalid.
            if(packet.GetPos()!=packet.Size()) return false;
            modifiers=restored;
            return true;
        }
        catch(Exception e) when(e is FormatException||e is System.IO.IOException||e is ArgumentException||e is OverflowException){return false;}
    }
    private static void RestoreModifiers(Character creature,ZDO source)
    {
        var text=source.GetString(Modifiers,"");
        // Only keys the creature does not already have are added. A refusal is logged and the rest
        // are still tried.
        if(getModifiers==null||addModifier==null||!TryReadModifiers(text,out var restored))return;
        var now=getModifiers(creature)??new Dictionary<string,int>();
        foreach(var modifier in restored) if(!now.ContainsKey(modifier.Key) && !addModifier(creature,modifier.Key,modifier.Value,true))
            Plugin.Log.LogWarning("SLS declined juvenile modifier "+modifier.Key+" for "+source.m_uid);
    }
    internal static void Prepare(LifeStage stage,ZDO source,ZDO output,Lineage record)
    {
        // Records the output's current level so Observe can enforce it later.
        output.Set(Desired,output.GetInt(ZDOVars.s_level,1));
        if (stage==LifeStage.Growth)
        {
            var snapshot=source.GetString(Modifiers,"");
            if (snapshot.Length>20000) throw new FormatException("Oversized SLS modifier snapshot.");
            if (snapshot.Length!=0) output.Set(Modifiers,snapshot);
        }
        // The growth flag tells the companion whether this output is a grown stage.
        prepare?.Invoke(source,output,record.Traits,stage==LifeStage.Growth);
    }
    internal static void Observe(Character creature,ZDO self)
    {
        // Runs once per ZDO and only with a lineage record that reads back for this world.
        if(self.GetBool(Observed,false) || !Lineage.TryRead(self.GetString("KT.Lineage.v1",""),ZNet.instance.GetWorldUID(),out var record)) return;
        var target=self.GetInt(Desired,record.Level);
        if(creature.GetLevel()!=target)
        {
            // If the level provider refuses, Observed stays unset, so the whole step is retried on
            // a later call.
            if(setLevel!=null) { if(!setLevel(creature,target)) return; }
            else creature.SetLevel(target);
        }
        if(self.GetInt("KT.CreatedStage.v1",0)==(int)LifeStage.Growth) RestoreModifiers(creature,self);
        // The flag is set before Notify, so an exception there does not repeat the level and
        // modifier work.
        self.Set(Observed,true);
        BiologyApi.Notify(creature,record,((LifeStage)self.GetInt("KT.CreatedStage.v1",0)).ToString());
    }
}

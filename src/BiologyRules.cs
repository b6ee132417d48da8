/*
 * Gives creatures a sex that is saved on their network object and can be reproduced, shows it on
 * hover, and carries it onto the adult when a young creature grows up. Configuration rules are
 * range-checked and then layered onto per-prefab profiles; BiologyRuntime reads or lazily picks a
 * sex from those profiles. BiologyApi lets other code query sex and subscribe to offspring
 * notifications. Each observer is isolated, so one that throws is logged and the rest still run.
 * Install must run first so the spawn, hover and growth patches are in place.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Reflection; using System.Reflection.Emit; using BepInEx.Bootstrap; using HarmonyLib; using UnityEngine;
namespace RenbeNor;
/// <summary>
/// A null field means "not configured" and passes validation, so only values that are present get
/// checked.
/// </summary>
public sealed class SexRule { public SexMode? Mode {get;set;} public float? MaleChance {get;set;} public bool? ReadZephyrfitSex {get;set;} internal void Validate(){ if(Mode.HasValue&&!Enum.IsDefined(typeof(SexMode),Mode.Value))throw new FormatException("Unknown sex mode."); BiologyProfile.Range(MaleChance,0,1,"maleChance"); } }
public sealed class BreedingRule {
 public BirthMode? Mode {get;set;} public string MateGroup {get;set;} public string Offspring {get;set;} public string Adult {get;set;} public int? Count {get;set;} public int? PopulationCap {get;set;} public float? Radius {get;set;} public float? MinimumHealth {get;set;} public float? MatingSeconds {get;set;} public float? GestationSeconds {get;set;} public float? IncubationSeconds {get;set;} public float? GrowthSeconds {get;set;} public float? MaturitySeconds {get;set;}
 /// <summary>
 /// Each bound is inclusive, because Range only throws outside min..max. For example, Count 8
 /// passes and Count 9 throws.
 /// </summary>
 internal void Validate(){ if(Mode.HasValue&&!Enum.IsDefined(typeof(BirthMode),Mode.Value))throw new FormatException("Unknown reproduction mode."); BiologyProfile.Range(Count,1,8,"count");BiologyProfile.Range(PopulationCap,2,64,"populationCap");BiologyProfile.Range(Radius,1,60,"radius");BiologyProfile.Range(MinimumHealth,0,1,"minimumHealth");BiologyProfile.Range(MatingSeconds,5,31536000,"matingSeconds");BiologyProfile.Range(GestationSeconds,1,31536000,"gestationSeconds");BiologyProfile.Range(IncubationSeconds,1,31536000,"incubationSeconds");BiologyProfile.Range(GrowthSeconds,1,31536000,"growthSeconds");BiologyProfile.Range(MaturitySeconds,0,31536000,"maturitySeconds");
  // Each name that is set must be 1 to 100 characters long, with no leading or trailing
  // whitespace. Null names are skipped because Apply and Validate fill them in later.
  foreach(string name in new[]{MateGroup,Offspring,Adult}) if(name!=null&&(name.Length>100||name.Length==0||name.Trim()!=name))throw new FormatException("Invalid biological prefab or group ID.");}
}
/// <summary>
/// Field initializers are the defaults that remain when no rule overrides them: one offspring, a
/// cap of six and a 12-unit radius.
/// </summary>
internal sealed class BiologyProfile { internal SexMode Sex; internal float MaleChance = .5f; internal bool ReadZephyrfitSex; internal BirthMode Mode; internal string Group, Offspring, Adult; internal int Count = 1, Cap = 6; internal float Radius = 12, Health = .8f, Interval = 120, Gestation = 60, Incubation = 1200, Growth = 1800, Maturity;
 /// <summary>
 /// Only these three birth modes count as custom breeding. Validate checks nothing else.
 /// </summary>
 internal bool Custom => Mode is BirthMode.LiveBirth or BirthMode.DirectOffspring or BirthMode.EggLaying;
 /// <summary>
 /// Builds a new dictionary on each call, so callers can change the profiles they get without
 /// touching another caller's copy. Keys use exact ordinal matching.
 /// </summary>
 internal static Dictionary<string,BiologyProfile> Reviewed() => new(StringComparer.Ordinal){["Neck"]=new(){Sex=SexMode.MaleFemale},["Boar"]=new(){Sex=SexMode.MaleFemale},["Boar_piggy"]=new(){Sex=SexMode.MaleFemale},["Wolf"]=new(){Sex=SexMode.MaleFemale},["Wolf_cub"]=new(){Sex=SexMode.MaleFemale},["Lox"]=new(){Sex=SexMode.MaleFemale},["Lox_Calf"]=new(){Sex=SexMode.MaleFemale},["Deer"]=new(){Sex=SexMode.MaleFemale},["Bjorn"]=new(){Sex=SexMode.MaleFemale},["GrizzlyBear_TW"]=new(){Sex=SexMode.MaleFemale},["Dordetor_NeckYoung"]=new(){Sex=SexMode.MaleFemale},["Skeleton"]=new(){Sex=SexMode.Sexless},["StoneGolem"]=new(){Sex=SexMode.Sexless},["Wraith"]=new(){Sex=SexMode.Sexless},["Surtling"]=new(){Sex=SexMode.Sexless}};
 /// <summary>
 /// A missing value is accepted.
 /// </summary>
 internal static void Range(float? v,float min,float max,string name){ if(v.HasValue&&(v<min||v>max)) throw new FormatException("Invalid "+name); }
 /// <summary>
 /// Each `??` keeps the current value when the rule leaves a field null, so several rule groups can
 /// be applied in turn and later ones only override what they set. A null group or null Sex leaves
 /// the sex fields unchanged. A null Breeding section returns before any breeding field is touched.
 /// </summary>
 internal void Apply(RuleGroup group){ var s=group?.Sex; Sex=s?.Mode??Sex; MaleChance=s?.MaleChance??MaleChance; ReadZephyrfitSex=s?.ReadZephyrfitSex??ReadZephyrfitSex; var r=group?.Breeding; if(r==null)return; Mode=r.Mode??Mode; Group=r.MateGroup??Group; Offspring=r.Offspring??Offspring; Adult=r.Adult??Adult; Count=r.Count??Count; Cap=r.PopulationCap??Cap; Radius=r.Radius??Radius; Health=r.MinimumHealth??Health; Interval=r.MatingSeconds??Interval; Gestation=r.GestationSeconds??Gestation; Incubation=r.IncubationSeconds??Incubation; Growth=r.GrowthSeconds??Growth; Maturity=r.MaturitySeconds??Maturity; }
 /// <summary>
 /// A litter needs room for both parents plus Count young. With Count 5 and Cap 6, 5+2=7 is over 6,
 /// so it throws. Group and Adult default to the profile's own name. Egg laying is accepted only
 /// for the "Neck" profile, which also gets a default offspring prefab.
 /// </summary>
 internal void Validate(string name){ if(!Custom)return; if(Sex!=SexMode.MaleFemale||Count+2>Cap)throw new FormatException(name+" needs compatible sexes and room for the litter."); Group??=name;Adult??=name; if(Mode==BirthMode.EggLaying){if(name!="Neck")throw new FormatException("Only the reviewed Neck egg profile is supported.");Offspring??="Dordetor_NeckYoung";} if(string.IsNullOrEmpty(Offspring))throw new FormatException(name+" requires an offspring prefab.");}
 /// <summary>
 /// The result depends only on its inputs: the same world, creator and serial always give the same
 /// sex. The unchecked multiply and xor-shift steps mix the three values into 64 bits. The top 53
 /// bits are then scaled to a fraction in [0,1), and a fraction below chance gives Male. With
 /// chance 0.5, about half of all IDs come out Male. Any mode other than Sexless or MaleFemale
 /// returns Unknown.
 /// </summary>
 internal static BiologicalSex Choose(SexMode mode,float chance,long world,long creator,uint serial){switch(mode){case SexMode.Sexless:return BiologicalSex.None;case SexMode.MaleFemale:unchecked{ulong z=(ulong)world+(ulong)creator*0x9E3779B97F4A7C15UL+serial;z=(z^z>>30)*0xBF58476D1CE4E5B9UL;z=(z^z>>27)*0x94D049BB133111EBUL;return((z^z>>31)>>11)*1.1102230246251565e-16<chance?BiologicalSex.Male:BiologicalSex.Female;}}return BiologicalSex.Unknown;}
}
public sealed class OffspringEvent { public long World{get;} public string LineageId{get;} public string Stage{get;} public ZDOID Mother{get;} public ZDOID Father{get;} public ZDOID Source{get;} public ZDOID Result{get;} public string Prefab{get;} public BiologicalSex Sex{get;} public int Level{get;} public string ParentTraitCandidates{get;}
 /// <summary>
 /// Level comes from the result object. It falls back to the lineage's stored level only when the
 /// result has no level value.
 /// </summary>
 internal OffspringEvent(Lineage r,LifeStage stage,ZDO source,ZDO result){World=r.World;LineageId=r.Token;Stage=stage.ToString();Mother=r.Mother;Father=r.Father;Source=source.m_uid;Result=result.m_uid;Prefab=r.Output(stage);Sex=r.Sex;Level=result.GetInt(ZDOVars.s_level,r.Level);ParentTraitCandidates=r.Traits;} }
public static class BiologyApi { public static BiologicalSex GetSex(Character creature)=>BiologyRuntime.Read(creature,false);
 /// <summary>
 /// The handler is copied into a local first, so a subscriber that unsubscribes during the loop
 /// does not affect this publish. The payload is built only if someone is listening, and all
 /// observers share that one payload.
 /// </summary>
 public static event Action<OffspringEvent> StageCommitted; internal static void Publish(Lineage r,LifeStage stage,ZDO source,ZDO result){var handler=StageCommitted;if(handler==null)return;OffspringEvent payload=new(r,stage,source,result);foreach(Action<OffspringEvent>observer in handler.GetInvocationList())try{observer(payload);}catch(Exception e){Plugin.Log.LogWarning("Lifecycle observer: "+e.Message);}}
 /// <summary>
 /// Calls each subscriber separately, so an exception from one is logged and the later subscribers
 /// are still notified.
 /// </summary>
 public static event Action<Character,string,string,ZDOID,ZDOID> OffspringCommitted; internal static void Notify(Character child,Lineage record,string stage){Action<Character,string,string,ZDOID,ZDOID>handler=OffspringCommitted;if(handler==null)return;foreach(Action<Character,string,string,ZDOID,ZDOID>observer in handler.GetInvocationList())try{observer(child,record.Token,stage,record.Mother,record.Father);}catch(Exception e){Plugin.Log.LogWarning("Offspring observer: "+e.Message);}}
}
/// <summary>
/// book records whether another plugin accepted the sex reader. SexKey is the stable hash under
/// which a sex is stored on the creature's ZDO.
/// </summary>
internal static class BiologyRuntime { static bool book; internal static readonly int SexKey=StringExtensionMethods.GetStableHashCode("RenbeNor.Sex.v1");
 /// <summary>
 /// Applies the three nested patches. If a specific other plugin is loaded and exposes a static
 /// SetSexReader(Func&lt;Character,string&gt;), Label is passed to it through reflection and book
 /// is set. Without that plugin or method, nothing more happens.
 /// </summary>
 internal static void Install(Harmony h){h.PatchAll(typeof(Spawn));h.PatchAll(typeof(Inspect));h.PatchAll(typeof(NativeGrowth));if(Chainloader.PluginInfos.TryGetValue("com.dordetor.companions",out var info)){var type=info.Instance?.GetType().Assembly.GetType("Dordetor.Companions.RenbeNorIntegration");var set=type?.GetMethod("SetSexReader",new[]{typeof(Func<Character,string>)});if(set!=null){set.Invoke(null,new object[]{(Func<Character,string>)Label});book=true;}}}
 /// <summary>
 /// A sex is only assigned to ordinary creatures. Players, bosses, boss-event creatures,
 /// instance-limited, event, auto-despawning, staff-limited and summoned creatures are excluded.
 /// Tameables that start tamed or unsummon by distance or owner logout are excluded too.
 /// </summary>
 internal static bool Safe(Character c,ZDO d)=>c&&c is not Player&&!c.m_boss&&string.IsNullOrEmpty(c.m_bossEvent)&&d!=null&&d.GetInt(ZDOVars.s_maxInstances,0)<=0&&!d.GetBool(ZDOVars.s_eventCreature,false)&&!d.GetBool(ZDOVars.s_autoDespawn,false)&&d.GetInt(CreatureState.StaffLimit,0)<=0&&d.GetLong(CreatureState.Summon,0)!=1&&string.IsNullOrEmpty(d.GetString(CreatureState.SlsSummoned,""))&&(c.GetComponent<Tameable>() is not {}t||(!t.m_startsTamed&&!(t.m_unsummonDistance>0)&&!(t.m_unsummonOnOwnerLogoutSeconds>0)));

 // 0 means absent. One to three are the public sex enum.
 internal static bool SavedSex(int kt,int legacy,bool readLegacy,out BiologicalSex sex){sex=BiologicalSex.Unknown;if(kt!=0){if(kt is>=1 and<=3)sex=(BiologicalSex)kt;return true;}if(!readLegacy||legacy==0)return false;if(legacy==1)sex=BiologicalSex.Male;if(legacy==2)sex=BiologicalSex.Female;return true;}
 /// <summary>
 /// The legacy value is read only when the prefab's profile allows it and is MaleFemale. Otherwise
 /// a creature with only a legacy value counts as having no saved sex.
 /// </summary>
 internal static bool SavedSex(ZDO d,out BiologicalSex sex)=>SavedSex(d.GetInt(SexKey),d.GetInt(LegacyGuard.Sex),SpeciesRegistry.Biology.TryGetValue(d.GetPrefab(),out var p)&&p.ReadZephyrfitSex&&p.Sex==SexMode.MaleFemale,out sex);

 /// <summary>
 /// A saved value always wins. A new sex is chosen only when initialize is true, this client owns
 /// the ZDO, the profile defines a sex, no legacy value exists and Safe passes. Any other path
 /// returns Unknown without writing.
 /// </summary>
 internal static BiologicalSex Read(Character c,bool initialize){if(!Plugin.Ready||!c||!c.TryGetComponent<ZNetView>(out var v))return BiologicalSex.Unknown;var d=v.GetZDO();if(d==null)return BiologicalSex.Unknown;if(SavedSex(d,out var saved))return saved;if(!initialize||!d.IsOwner()||!SpeciesRegistry.Biology.TryGetValue(d.GetPrefab(),out var p)||p.Sex==SexMode.Unknown||d.GetInt(LegacyGuard.Sex)!=0||!Safe(c,d))return BiologicalSex.Unknown;
  // The seed comes from the world UID and the ZDO's creator and serial, so every owner that
  // computes it gets the same sex. Storing it keeps that sex even if the profile's chance changes
  // later.
  BiologicalSex chosen=BiologyProfile.Choose(p.Sex,p.MaleChance,ZNet.instance.GetWorldUID(),d.m_uid.UserID,d.m_uid.ID);d.Set(SexKey,(int)chosen);return chosen;}
 /// <summary>
 /// Unknown gives null, so callers can leave out the label completely.
 /// </summary>
 internal static string Label(Character c){return Read(c,true) switch{BiologicalSex.Male=>"Male",BiologicalSex.Female=>"Female",BiologicalSex.None=>"Sexless",_=>null};}
 [HarmonyPatch(typeof(Character),"Start")] private static class Spawn {static void Postfix(Character __instance){if(Plugin.Ready)Bind(__instance);}}
 /// <summary>
 /// When the other plugin handles sex for tamed creatures, the hover label is skipped. Otherwise
 /// the label goes on its own line below any existing hover text.
 /// </summary>
 internal static void Bind(Character c){Read(c,true);Reproduction.Track(c);} [HarmonyPatch(typeof(Character),"GetHoverText")] private static class Inspect { static void Postfix(Character __instance,ref string __result){if(!Plugin.Ready||book&&__instance.IsTamed())return; if(Label(__instance) is {} label)__result=string.IsNullOrEmpty(__result)?label:__result+"\n"+label;}}
 [HarmonyPatch(typeof(Growup),"GrowUpdate")] private static class NativeGrowth {
  /// <summary>
  /// Requires exactly one GameObject-returning Instantiate call; zero or several leave the method
  /// unchanged and log a warning. After that call, the new adult is on the stack. Pushing this
  /// Growup and calling Transfer consumes both values and pushes the adult back, so the original
  /// code runs on unchanged.
  /// </summary>
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){var code=new List<CodeInstruction>(instructions);var hits=code.FindAll(i=>i.operand is MethodInfo m&&m.DeclaringType==typeof(UnityEngine.Object)&&m.Name==nameof(UnityEngine.Object.Instantiate)&&m.ReturnType==typeof(GameObject));if(hits.Count!=1){Plugin.Log.LogWarning("Native growth sex transfer unavailable on this patch stack.");return code;} int at=code.IndexOf(hits[0])+1;code.Insert(at,new CodeInstruction(OpCodes.Ldarg_0));code.Insert(at+1,new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(NativeGrowth),nameof(Transfer))));return code;}
  /// <summary>
  /// Reads the young creature's sex first, choosing one if it has none, so there is something to
  /// carry over. The adult gets the sex only if this client owns it and it has no saved sex of its
  /// own. The adult is always returned, because the patched code still uses it.
  /// </summary>
  static GameObject Transfer(GameObject adult,Growup source){if(!Plugin.Ready||!adult||!source.TryGetComponent<Character>(out var c))return adult;var sex=Read(c,true);var z=adult.GetComponent<ZNetView>();if(z&&z.IsValid()&&z.IsOwner()&&c.IsTamed())RideBridge.MarkGrowth(c.GetComponent<ZNetView>()?.GetZDO(),z.GetZDO());if(sex!=BiologicalSex.Unknown&&z&&z.IsValid()&&z.IsOwner()&&!SavedSex(z.GetZDO(),out _))z.GetZDO().Set(SexKey,(int)sex);return adult;}
 }
}

/*
 * Supplies built-in taming diets keyed by creature id, adds generated species and mount entries to
 * settings text, and loads and attaches embedded equipment art. Diet lookups first fold an id into
 * its family with Family, so role variants and the archer or biome forms share one rule. Model,
 * Preset, PassiveCandidate and ExpandSpecies all read the same species-to-diet table.
 * ExpandSpecies and ExpandMounts return the input text untouched in their no-change cases;
 * otherwise they re-encode the whole document and parse it again before returning it. TackArt.Load
 * must run before Icon or Attach yield anything, while TroughArt loads its art lazily on the first
 * Attach, and neither loads art without a graphics device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace RenbeNor
{
    /// <summary>Standalone mode flags, and the built-in diet rules used with them.</summary>
    internal static class Standalone
    {
        internal static bool Taming;
        internal static bool Riding;
        /// <summary>
        /// Maintenance diet for every group whose key is listed in the Diet constructor; every
        /// other group is maintained on its own wild foods.
        /// </summary>
        internal const string CampMeals = "NeckTailGrilled,CookedMeat,CookedDeerMeat,Sausages,CookedWolfMeat,FishCooked,CookedAsksvinMeat,CookedMooseMeat";

        /// <summary>
        /// Splits on commas only and trims nothing, so the lists below must not contain spaces.
        /// </summary>
        private static string[] Csv(string names) { return names.Split(','); }

        /// <summary>Canonical species family of an id and its role variants, or null when it has none.</summary>
        internal static string Family(string id)
        {
            // An id containing _Variant_ is kept only when the text starting 9 characters after
            // the marker is a listed role. Draugr_Variant_Archer goes on as Draugr, while
            // Draugr_Variant_Foo returns null before any family is checked. Ids without the marker
            // are matched whole.
            int suffix = id.IndexOf("_Variant_", StringComparison.Ordinal);
            if (suffix >= 0 && !Roles.Contains(id.Substring(suffix + 9))) return null;
            string family = suffix < 0 ? id : id.Substring(0, suffix);
            // Base forms fold into one family: Draugr_Ranged gives Draugr and
            // Skeleton_Mountains_noarcher gives Skeleton. Elite, shaman and poison forms keep
            // their own name, and any unlisted id, such as GoblinBrute, gives null so callers fall
            // back to the raw id.
            switch (family)
            {
                case "Draugr":
                case "Draugr_Ranged":
                    return "Draugr";
                case "Goblin":
                case "GoblinArcher":
                    return "Goblin";
                case "Skeleton_Swamps":
                case "Skeleton":
                case "Skeleton_DeepNorth":
                case "Skeleton_Mountains":
                case "Skeleton_Meadows":
                case "Skeleton_Meadows_noarcher":
                case "Skeleton_Mountains_noarcher":
                case "Skeleton_NoArcher":
                case "Skeleton_Swamps_noarcher":
                    return "Skeleton";
                case "Draugr_Elite":
                case "GoblinShaman":
                case "Skeleton_Poison":
                    return family;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Role words allowed after _Variant_, compared case-sensitively, so archer in lower case
        /// would not count.
        /// </summary>
        private static readonly HashSet<string> Roles = new HashSet<string>(Csv(
            "Archer,Assassin,Berserker,Blackblade,Bonebreaker,Bruiser,Brute,Cleric,Coldblood,Corsair,Cryomancer,Cultist,Cutthroat,Defender,Duelist,"
            + "Executioner,Fighter,Firestarter,Frozenhammer,Guardian,Hunter,Icecrusher,Lightbringer,Mage,Marauder,Mercenary,Protector,Pugilist,"
            + "Pyromancer,Reaper,Reaver,Sailor,Savage,Scout,Sentry,Sharpshooter,Solider,Soldier,Soulcalibur,Soulpiercer,Soulshreder,Splasher,"
            + "Stabber,Swordmaster,Thief,Thug,Thundercaller,Vanguard,Venomancer,Warden,Warrior"), StringComparer.Ordinal);

        /// <summary>
        /// One named diet group. A single instance is shared by every species listed with it, which
        /// lets ExpandSpecies key its generated groups by instance.
        /// </summary>
        private sealed class Diet
        {
            internal readonly string Key;
            internal readonly TamingRules Rule;

            /// <summary>
            /// Builds the rule once per group, with a 600 second fed time and a 10 second search
            /// interval. Keys in the listed set get CampMeals for maintenance, and the rest reuse
            /// their wild foods, so River is maintained on FishRaw and Raspberry. Wild and
            /// maintenance foods are split into separate arrays.
            /// </summary>
            internal Diet(string key, int seconds, string foods)
            {
                Key = key;
                Rule = new TamingRules
                {
                    Policy = "enable",
                    WildFoods = Csv(foods),
                    MaintenanceFoods = Csv(key == "Foragers" || key == "Hunters" || key == "Marsh" || key == "North"
                        || key == "Dead" || key == "Mist" || key == "Plains" || key == "Ash" || key == "WildEnemies" ? CampMeals : foods),
                    DurationSeconds = seconds,
                    FedSeconds = 600,
                    SearchIntervalSeconds = 10
                };
            }
        }

        /// <summary>
        /// Maps each species id to its diet; built once, when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, Diet> diets = BuildDiets();

        private static Dictionary<string, Diet> BuildDiets()
        {
            var map = new Dictionary<string, Diet>(StringComparer.Ordinal);
            // Registers one shared diet for each species in the list. Dictionary.Add throws if a
            // species already appears in an earlier group, so a species can belong to only one
            // diet.
            void Register(string key, int seconds, string foods, string species)
            {
                var diet = new Diet(key, seconds, foods);
                foreach (string animal in Csv(species)) map.Add(animal, diet);
            }

            // Durations range from 900 seconds for Neck up to 2700 for the Ash and North groups.
            Register("Foragers", 1200, "NeckTailGrilled,CookedMeat,CookedDeerMeat", "Greyling,Greydwarf,Greydwarf_Elite,Greydwarf_Shaman,GreydwarfMage_TW,ECP_GreydwarfSlinger,Greydwarf_Frozen,Greydwarf_Shaman_Frozen");
            Register("River", 900, "FishRaw,Raspberry", "Neck");
            Register("Grazers", 1200, "Carrot,Raspberry,Blueberries,Mushroom", "Deer,Hare");
            Register("FishEaters", 1500, "FishRaw", "Seal");
            Register("Turtles", 1500, "Carrot,Mushroom,Raspberry", "SA_BlueTurtle,SA_GreenTurtle,SA_RedTurtle,SA_YellowTurtle,SA_LeatherbackSeaTurtle");
            Register("Predators", 1800, "RawMeat,DeerMeat,NeckTail,FishRaw", "Bjorn,Unbjorn,Bat,Bat_Swamp,Volture");
            Register("WildEnemies", 1800, "CookedDeerMeat,CookedWolfMeat,Sausages", "Ulv,Fenring,Fenring_Cultist,FenringMage_TW,Hatchling,Deathsquito");
            Register("Hunters", 2100, "CookedMeat,CookedDeerMeat,Sausages", "Troll,TrollFrost,Abomination,RottingElk_TW,Barka,Elaking,ElakingMole");
            Register("Marsh", 1800, "NeckTailGrilled,Sausages", "Draugr,Draugr_Elite,Blob,BlobElite,BlobTar,BlobLava,BlobFrost,BlobMork,BlobMorkMini,Leech");
            Register("Dead", 1800, "NeckTailGrilled,CookedMeat,Sausages", "Skeleton,Skeleton_Poison,SkeletonMage_TW,Ghost,Wraith,ECP_SkeletonAxeman,ECP_SkeletonBonebreaker,ECP_SkeletonBowman,ECP_SkeletonCrossbowman,ECP_SkeletonCutthroat,ECP_SkeletonHalberdier,ECP_SkeletonSpearman,ECP_SkeletonSwordsman");
            Register("Plains", 2100, "CookedMeat,CookedDeerMeat,Sausages", "Goblin,GoblinBrute,GoblinShaman,GoblinMage_TW,GoblinDeepNorth");
            Register("Stone", 2100, "CopperOre,IronOre,SilverOre", "StoneGolem,ObsidianGolem_TW");
            Register("Fire", 1500, "Coal,ElderBark", "Surtling");
            Register("Ocean", 2400, "FishRaw,NeckTail,LoxMeat", "Serpent,BonemawSerpent,Shark_TW,SA_BlueShark,SA_HammerHeadShark,SA_HumboldtSquid,SA_TigerShark");
            Register("Mist", 2400, "CookedWolfMeat,Sausages,RoyalJelly", "Seeker,SeekerBrute,Gjall,Tick,Crawler_TW");
            Register("Ash", 2700, "CookedAsksvinMeat,CookedWolfMeat", "Charred_Archer,Charred_Mage,Charred_Melee,Charred_Twitcher,Morgen,Morgen_NonSleeping,FallenValkyrie");
            Register("North", 2700, "CookedMooseMeat,CookedAsksvinMeat", "JotunWarriorDualWield,JotunWitch");
            return map;
        }

        internal static TamingRules Model(string name)
        {
            // Resolves through the family first, so Draugr_Ranged and Draugr_Variant_Archer both
            // get the Marsh rule, while GoblinBrute has no family and is looked up as is. Failing
            // that, the name is tried as a group key, so Ocean returns the Ocean rule; otherwise
            // the result is null. The returned rule is the shared instance.
            if (diets.TryGetValue(Family(name) ?? name, out Diet value)) return value.Rule;

            return diets.Values.FirstOrDefault(v => v.Key == name)?.Rule;
        }

        internal static TamingRules Preset(string key)
        {
            // Matches on group key only, unlike Model. Each diet appears once per species among
            // the values, but the first match returns. An unknown key throws FormatException
            // instead of returning null.
            foreach (Diet diet in diets.Values)
            {
                if (diet.Key == key) return diet.Rule;
            }
            throw new FormatException("Unknown Dordetor diet preset: " + key);
        }

        internal static bool PassiveCandidate(string id)
        {
            // Checks the raw id with no family folding, so only species listed directly under
            // Grazers, FishEaters or Turtles count, such as Deer, Hare, Seal and the SA turtles.
            return diets.TryGetValue(id, out Diet diet) && (diet.Key == "Grazers" || diet.Key == "FishEaters" || diet.Key == "Turtles");
        }

        /// <summary>Add generated diet groups without first requiring every prefab. Deterministically serializes
        /// the complete document, preserving curated species and intentionally changing non-canonical formatting.</summary>
        internal static string ExpandSpecies(string source, IEnumerable<string> names, Func<string, bool> eligible)
        {
            // The parse result is discarded here. The same call is repeated on the serialized
            // output before it is returned.
            SpeciesDocument.Parse(source);

            // Duplicate keys are rejected instead of letting a later key win, and members map to
            // camelCase names.
            var d = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).WithDuplicateKeyChecking().Build();
            SpeciesDocument doc = d.Deserialize<SpeciesDocument>(source);
            // A deny default policy blocks all additions and returns the text as it came.
            if (doc.Defaults?.Taming?.Policy == "deny") return source;
            if (doc.Groups == null) doc.Groups = new Dictionary<string, RuleGroup>();
            // Maps each diet instance to the group name created for it in this call, so all
            // species of one diet share one generated group.
            Dictionary<Diet, string> groups = new Dictionary<Diet, string>();

            // Sorted ordinally, so the same names always give the same output. A name is skipped
            // if it is already listed, if neither its family nor the name has a diet, or if
            // eligible rejects it. A repeated name is skipped after its first add because it is
            // then in Species.
            foreach (string n in names.OrderBy(n => n, StringComparer.Ordinal))
            {
                if (doc.Species.ContainsKey(n) || !diets.TryGetValue(Family(n) ?? n, out Diet diet) || !eligible(n)) continue;
                if (!groups.TryGetValue(diet, out string g))
                {
                    // Generated names take the form dordetor_Key, and an underscore is appended
                    // until the name is free, so an existing dordetor_Marsh leads to
                    // dordetor_Marsh_. Curated groups are never replaced.
                    g = "dordetor_" + diet.Key;
                    while (doc.Groups.ContainsKey(g)) g += "_";
                    doc.Groups.Add(g, new RuleGroup { Taming = diet.Rule });
                    groups.Add(diet, g);
                }
                // Each added species points only at its generated group.
                doc.Species.Add(n, new SpeciesEntry { Groups = new[] { g }, PassiveAnimal = PassiveCandidate(n) });
            }
            // If nothing was added and the legacy sex flag is already present, the input string is
            // returned as is. Otherwise the whole document is rewritten in the serializer's own
            // format.
            if (groups.Count == 0 && doc.ReadKnownLegacySex != null) return source;

            // A missing flag is written as true, so a document without it is rewritten once even
            // when no species are added.
            doc.ReadKnownLegacySex = doc.ReadKnownLegacySex ?? true;
            // Null members are left out. With aliases disabled, repeated objects are written in
            // full instead of as YAML anchors and aliases.
            string s = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).ConfigureDefaultValuesHandling(YamlDotNet.Serialization.DefaultValuesHandling.OmitNull).DisableAliases().Build().Serialize(doc);
            SpeciesDocument.Parse(s);
            return s;
        }

        internal static bool CanAdd(string id)
        {
            // True only for a prefab found under exactly this name, with neither a Tameable nor a
            // Growup component, for which ValidateCreature returns null. The passive flag given to
            // validation comes from PassiveCandidate. ZNetScene.instance must already exist.
            var p = ZNetScene.instance.GetPrefab(id);
            return p && p.name == id && !p.GetComponent<Tameable>() && !p.GetComponent<Growup>()
                && SpeciesRegistry.ValidateCreature(p, PassiveCandidate(id)) == null;
        }

        internal static string Posture(string id)
        {
            // Folds through Family first, so Goblin_Variant_Brute and Draugr_Ranged both give
            // Vertical. Unlisted ids such as Skeleton give null, which ExpandMounts treats as
            // having no mount template.
            switch (Family(id) ?? id)
            {
                case "Draugr":
                case "Goblin":
                case "Draugr_Elite":
                case "GoblinShaman":
                case "GoblinBrute":
                case "Greydwarf":
                case "Fenring":
                case "FenringMage_TW":
                case "StoneGolem":
                case "ObsidianGolem_TW":
                    return "Vertical";
                case "SeekerBrute":
                case "Deer":
                case "RottingElk_TW":
                case "Ulv":
                    return "Horizontal";
                default:
                    return null;
            }
        }

        /// <summary>Append curated defaults for conservative posture templates; never overwrite existing entries.</summary>
        internal static string ExpandMounts(string source, IEnumerable<string> names, Func<string, string, MountPlacement> fit, Action<string> warn)
        {
            var document = MountDocument.Parse(source);
            // A disabled document is returned untouched.
            if (!document.Enabled) return source;
            // The count taken before adding is how the method detects whether anything changed,
            // since existing entries are never replaced.
            int before = document.Species.Count;
            // Sorted ordinally for stable output. Only names with a posture and no existing entry
            // are fitted.
            foreach (string n in names.OrderBy(n => n, StringComparer.Ordinal))
            {
                string posture = Posture(n);
                if (posture == null || document.Species.ContainsKey(n)) continue;
                try
                {
                    // The fit callback gets the posture template name. A FormatException from it
                    // is reported through warn and skips just that name, while any other exception
                    // ends the whole expansion.
                    MountPlacement placement = fit(n, posture);
                    // Every generated placement gets two cargo rows, whatever fit returned.
                    placement.CargoRows = 2;
                    document.Species.Add(n, placement);
                }
                catch (FormatException exc) { warn(n + ": " + exc.Message); }
            }
            // With no additions the original text is returned, so its formatting is kept.
            if (document.Species.Count == before) return source;
            string output = MountDocument.Encode(document);
            // The encoded text is parsed again before it is returned, as ExpandSpecies does.
            MountDocument.Parse(output);
            return output;
        }
    }

    /// <summary>Mesh-only embedded equipment art on a shared leather material.</summary>
    internal static class TackArt
    {
        internal static bool Supports(string id)
        {
            return id == "Dordetor_MakeshiftSaddle" || id == "Dordetor_Saddlebags" || id == "Dordetor_BackCarrier";
        }
        internal static Sprite Icon(string id)
        {
            // Any id other than the saddle or the carrier gets the saddlebag icon. The result is
            // null until Load has set it, or when that icon failed to load.
            return id == "Dordetor_MakeshiftSaddle" ? padIcon : id == "Dordetor_BackCarrier" ? carrierIcon : bagIcon;
        }
        private static Sprite LoadIcon(string name, out Texture2D image)
        {
            // Loaded without mipmaps, so it is bilinear filtered. The full image is wrapped in a
            // center-pivoted sprite, and the texture is handed back so Unload can destroy it.
            image = EmbeddedArt.Texture(name + "_Icon.png", false);
            Sprite sprite = Sprite.Create(image, new Rect(0, 0, image.width, image.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// All are set by Load and cleared by Unload. hide is the single material that every
        /// attached tack mesh shares.
        /// </summary>
        private static Mesh pad, bags, carrier;
        private static Material hide;
        private static Texture2D atlas, padTexture, bagTexture, carrierTexture;
        private static Sprite padIcon, bagIcon, carrierIcon;

        internal static void Load(Material saddle)
        {
            // Without a graphics device no art is loaded.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // Each asset group loads in its own try, so a missing resource or a bad icon only logs
            // a warning and leaves the other parts loadable.
            try
            {
                using (var reader = new BinaryReader(EmbeddedArt.Resource("BackCarrier.meshes")))
                {
                    // The carrier mesh stays assigned even if its icon then fails.
                    carrier = EmbeddedArt.ReadMesh(reader, "KT_BackCarrier");
                    carrierIcon = LoadIcon("KT_BackCarrier", out carrierTexture);
                }
            }
            catch (Exception exc) { Plugin.Log.LogWarning("KT_BackCarrier art unavailable. " + exc.Message); }
            try { padIcon = LoadIcon("KT_MakeshiftSaddle", out padTexture); }
            catch (Exception exc) { Plugin.Log.LogWarning("KT_MakeshiftSaddle icon unavailable. " + exc.Message); }
            try { bagIcon = LoadIcon("KT_Saddlebags", out bagTexture); }
            catch (Exception exc) { Plugin.Log.LogWarning("KT_Saddlebags icon unavailable. " + exc.Message); }
            try
            {
                using (var reader = new BinaryReader(EmbeddedArt.Resource("Tack.meshes")))
                {
                    // Tack.meshes holds the saddle mesh followed by the saddlebag mesh. ReadMesh
                    // reads sequentially, so this order must match the resource.
                    pad = EmbeddedArt.ReadMesh(reader, "KT_MakeshiftSaddle");
                    bags = EmbeddedArt.ReadMesh(reader, "KT_Saddlebags");
                    // Mipmapped, which EmbeddedArt.Texture pairs with point filtering.
                    atlas = EmbeddedArt.Texture("KT_Hide.png", true);
                    // Fall back to a usable material from the LeatherScraps renderers.
                    if (!Usable(saddle))
                    {
                        // The first usable material under LeatherScraps, inactive children
                        // included, replaces the given donor.
                        var leather = PrefabManager.Instance.GetPrefab("LeatherScraps");
                        if (leather) foreach (var renderer in leather.GetComponentsInChildren<MeshRenderer>(true))
                            if (Usable(renderer.sharedMaterial)) { saddle = renderer.sharedMaterial; break; }
                    }
                    // With no usable donor the hide material is abandoned, and the catch below
                    // logs the donor's shader.
                    if (!Usable(saddle)) throw new InvalidDataException("No supported opaque saddle or leather material.");
                    // Usable guarantees that one of these two slots exists.
                    string color = saddle.HasProperty("_MainTex") ? "_MainTex" : "_BaseMap";
                    // Built as a copy, so the donor keeps its own settings.
                    hide = new Material(saddle) { name = "KT_Hide" };
                    hide.SetTexture(color, atlas);
                    // Offset and scale are reset so the donor's tiling does not apply to the
                    // atlas.
                    hide.SetTextureOffset(color, Vector2.zero);
                    hide.SetTextureScale(color, Vector2.one);
                    // Tints are set to white so the atlas colors show unchanged.
                    foreach (string p in new[] { "_Color", "_BaseColor", "_MetalColor" })
                        if (hide.HasProperty(p)) hide.SetColor(p, Color.white);
                    // Albedo only: clear the donor's every normal, emission, and specular path, not just one named slot.
                    foreach (string p in new[] { "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_DetailAlbedoMap", "_DetailNormalMap", "_OcclusionMap" })
                        if (hide.HasProperty(p)) hide.SetTexture(p, null);
                    foreach (string k in new[] { "_NORMALMAP", "_EMISSION", "_METALLICGLOSSMAP", "_DETAIL_MULX2" }) hide.DisableKeyword(k);
                    if (hide.HasProperty("_EmissionColor")) hide.SetColor("_EmissionColor", Color.black);
                    // Metallic values are zeroed here and smoothness is set to 0.10 below, for a
                    // matte finish.
                    foreach (string p in new[] { "_Metallic", "_MetalGloss", "_UseGlossmap", "_GlossMapScale" })
                        if (hide.HasProperty(p)) hide.SetFloat(p, 0);
                    foreach (string p in new[] { "_Glossiness", "_Smoothness" }) if (hide.HasProperty(p)) hide.SetFloat(p, 0.10f);
                }
            }
            catch (Exception exc)
            {
                // A partly built material is destroyed so Attach, which requires hide, adds
                // nothing. The saddle meshes and atlas loaded earlier in this block stay assigned.
                if (hide) UnityEngine.Object.Destroy(hide);
                hide = null;
                // The warning carries the donor's shader name and whether it is supported, or
                // empty and false when there is no donor.
                var shader = saddle ? saddle.shader : null;
                Plugin.Log.LogWarning(string.Format("KT_Hide visuals unavailable, shader {0}, supported {1}. {2}", shader?.name, shader && shader.isSupported, exc.Message));
            }
        }

        /// <summary>An opaque material with a supported shader and an albedo slot.</summary>
        private static bool Usable(Material donor) { return donor && donor.shader && donor.shader.isSupported && donor.shader.name != "Hidden/InternalErrorShader" && donor.renderQueue <= 2500 && (donor.HasProperty("_MainTex") || donor.HasProperty("_BaseMap")); }

        internal static void Attach(GameObject root, string id, bool centered)
        {
            // Any id other than the saddle or the carrier gets the saddlebag mesh. Nothing is
            // added until Load has produced both the mesh and hide.
            var source = id == "Dordetor_MakeshiftSaddle" ? pad : id == "Dordetor_BackCarrier" ? carrier : bags;
            if (source && hide)
            {
                // Centered meshes sit on their bounds center; the back carrier keeps its mesh-local origin.
                if (centered && id != "Dordetor_BackCarrier") { var center = new GameObject(source.name) { layer = root.layer }; center.transform.SetParent(root.transform, false); center.transform.localPosition = -source.bounds.center; root = center; }
                // Mesh and material are shared, not copied, so destroying them in Unload leaves
                // attached renderers without them.
                root.AddComponent<MeshFilter>().sharedMesh = source;
                root.AddComponent<MeshRenderer>().sharedMaterial = hide;
            }
        }

        internal static void Unload()
        {
            // Destroys every asset Load may have created, skipping any never loaded, then clears
            // the fields so Attach adds nothing until Load runs again.
            foreach (UnityEngine.Object asset in new UnityEngine.Object[] { padIcon, bagIcon, padTexture, bagTexture, pad, bags, carrier, carrierIcon, carrierTexture, hide, atlas })
                if (asset) UnityEngine.Object.Destroy(asset);
            padIcon = bagIcon = carrierIcon = null; padTexture = bagTexture = carrierTexture = null; carrier = null; atlas = null;
            pad = bags = null;
            hide = null;
        }
    }

    /// <summary>Embedded meshes and textures read from the assembly's resources.</summary>
    internal static class EmbeddedArt
    {
        internal static Stream Resource(string name)
        {
            // Names get the RenbeNor. prefix. A missing resource throws InvalidDataException
            // carrying the bare name, so callers never receive null.
            return typeof(EmbeddedArt).Assembly.GetManifestResourceStream("RenbeNor." + name) ?? throw new InvalidDataException(name);
        }

        internal static Texture2D Texture(string file, bool mipmaps)
        {
            using (var s = Resource(file))
            using (var r = new BinaryReader(s))
            {
                // LoadImage resizes this texture to the PNG's size. It is sRGB and clamped, point
                // filtered when mipmapped and bilinear otherwise.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, false) { name = file, wrapMode = TextureWrapMode.Clamp, filterMode = mipmaps ? FilterMode.Point : FilterMode.Bilinear };
                // ImageConversion.LoadImage is found by reflection. If the module or method is
                // missing, load is null and the check below throws.
                var load = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                    ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                // Passes the whole stream as bytes, and true marks the texture non-readable after
                // upload. A failed or absent decode throws InvalidDataException with the file
                // name.
                if (!(load?.Invoke(null, new object[] { t, r.ReadBytes((int)s.Length), true }) is bool ok && ok)) throw new InvalidDataException(file);
                return t;
            }
        }

        /// <summary>Little endian: u16 vertex count, u16 index count, vertex data, then u16 indices.</summary>
        internal static Mesh ReadMesh(BinaryReader reader, string name)
        {
            // Each vertex is eight floats (position, normal, uv), so 32 bytes. A mesh with 4
            // vertices and 6 indices takes 4 + 128 + 12 = 144 bytes. Both counts are 16-bit, so at
            // most 65535. The reader stops just after the last index, which lets several meshes be
            // read back to back from one stream.
            int vertexCount = reader.ReadUInt16();
            var triangles = new int[reader.ReadUInt16()];
            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uv = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }
            for (int i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadUInt16();
            // Vertices are assigned before triangles in the initializer, so the indices refer to
            // an already filled vertex array.
            var mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uv, triangles = triangles };
            // Tangents are computed from the positions, normals and uvs just set.
            mesh.RecalculateTangents();
            return mesh;
        }
    }

    internal static class TroughArt
    {
        /// <summary>
        /// Matches the chest material name with or without the (Instance) suffix that Unity gives
        /// copied materials, ignoring case.
        /// </summary>
        internal static bool IsWood(string name) { return string.Equals(name, "woodchest", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "woodchest (Instance)", StringComparison.OrdinalIgnoreCase); }
        private static Material material;
        private static Mesh body;
        /// <summary>
        /// Indexed by food kind. Slot 0 is never filled and stays null, and slots 1 to 7 come from
        /// the resource.
        /// </summary>
        private static readonly Mesh[] samples = new Mesh[8];

        private static Sprite icon;

        internal static void Attach(GameObject root, Material wood)
        {
            // On a headless server nothing is loaded or attached, so Display later returns null.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // The first call loads the shared art. material is assigned only after the meshes,
            // icon and atlas, so a failed load leaves it null and the next call tries again.
            if (!material)
            {
                // The donor must have _MainTex because the atlas goes into that slot.
                if (!wood || !wood.HasProperty("_MainTex")) throw new InvalidDataException("Missing chest wood material.");
                using (var r = new BinaryReader(EmbeddedArt.Resource("Trough.meshes")))
                {
                    body = EmbeddedArt.ReadMesh(r, "KT_TroughBody");
                    // Trough.meshes holds the body, then feed kinds 1 to 7 in order. Each sample
                    // is named after its Kind value cast from the index.
                    for (int i = 1; i < samples.Length; i++) samples[i] = EmbeddedArt.ReadMesh(r, "KT_Feed_" + ((TroughFoodDisplay.Kind)i));
                    var iconTexture = EmbeddedArt.Texture("KT_Icon.png", false);
                    icon = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f));
                    icon.name = "KT_FeedingTrough";
                    // Mipmapped, and so point filtered by EmbeddedArt.Texture.
                    var atlas = EmbeddedArt.Texture("KT_Atlas.png", true);
                    // A copy of the chest wood with its main texture replaced by the atlas at
                    // default offset and scale.
                    material = new Material(wood) { name = "KT_TroughWood" };
                    material.SetTexture("_MainTex", atlas);
                    material.SetTextureOffset("_MainTex", Vector2.zero);
                    material.SetTextureScale("_MainTex", Vector2.one);
                    foreach (string p in new[] { "_Color", "_MetalColor" })
                        if (material.HasProperty(p)) material.SetColor(p, Color.white);
                    foreach (string p in new[] { "_BumpMap", "_MetallicGlossMap" }) if (material.HasProperty(p)) material.SetTexture(p, null);
                    // Clear any inherited specular settings.
                    foreach (string p in new[] { "_Metallic", "_MetalGloss", "_MetallicAlphaGloss", "_GlossMapScale", "_RippleDistance" })
                        if (material.HasProperty(p)) material.SetFloat(p, 0);
                    // Glossiness is kept low rather than zero, and the normal and gloss map
                    // keywords are turned off to match the cleared maps.
                    if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.10f);
                    material.DisableKeyword("_NORMALMAP");
                    material.DisableKeyword("_METALLICGLOSSMAP");
                }
            }
            // Runs on every call. Sets the build icon on the root's Piece and adds a new body
            // child at 0.8 scale on root's layer, sharing the one mesh and material.
            root.GetComponent<Piece>().m_icon = icon;
            var visual = new GameObject("KT_TroughBody") { layer = root.layer };
            visual.transform.SetParent(root.transform, false);
            visual.transform.localScale = Vector3.one * FeedingTrough.ScaleFactor;
            visual.AddComponent<MeshFilter>().sharedMesh = body;
            visual.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        internal static TroughFoodDisplay Display(Transform pivot)
        {
            // Null until Attach has built the material. Otherwise each display gets the shared
            // material and the samples array, whose slot 0 is null.
            if (!material) return null;
            return new TroughFoodDisplay(pivot, material, samples);
        }
    }
}

/*
 * Turns species YAML into resolved taming rules per species, plus biology profiles. Parse
 * deserializes the document and validates the defaults and groups. It then layers each species in
 * a fixed order: base values, defaults, an optional diet preset, each listed group, and finally
 * the species' own entry. TamingRules.Apply does the layering by letting only non-null fields
 * override, so a later layer can change a value but never clear it. A bad value, an unknown group
 * or a malformed ID throws, and the whole document is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Utils;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace RenbeNor
{
    /// <summary>Resolved foods, durations, grouped rules, and species entries.</summary>
    public sealed class TamingRules
    {
        public string Policy { get; set; }
        public string[] WildFoods { get; set; }
        public string[] MaintenanceFoods { get; set; }
        public float? DurationSeconds { get; set; }
        public float? FedSeconds { get; set; }
        public float? SearchIntervalSeconds { get; set; }
        public int? MaximumStars { get; set; }
        public float? MinimumSkill { get; set; }
        public string[] RequiredWorldKeys { get; set; }
        /// <summary>
        /// Set from the species entry at the end of Parse; Apply does not copy it.
        /// </summary>
        internal bool PassiveAnimal;
        /// <summary>
        /// Example: a current DurationSeconds of 60 stays 60 when next has null, and becomes 30
        /// when next has 30.
        /// </summary>
        internal void Apply(TamingRules next)
        {
            if (next == null) return;
            Policy = next.Policy ?? Policy; WildFoods = next.WildFoods ?? WildFoods;
            MaintenanceFoods = next.MaintenanceFoods ?? MaintenanceFoods;
            DurationSeconds = next.DurationSeconds ?? DurationSeconds; FedSeconds = next.FedSeconds ?? FedSeconds;
            SearchIntervalSeconds = next.SearchIntervalSeconds ?? SearchIntervalSeconds;
            MaximumStars = next.MaximumStars ?? MaximumStars; MinimumSkill = next.MinimumSkill ?? MinimumSkill;
            RequiredWorldKeys = next.RequiredWorldKeys ?? RequiredWorldKeys;
        }
        internal void Validate()
        {
            var policies = new[] { "inherit", "enable", "deny" };
            if (Policy != null && !policies.Contains(Policy)) throw new FormatException("Unknown taming policy " + Policy);
            // Both durations are capped at 365 days in seconds, and the search interval is capped
            // at one day.
            CheckNumber(DurationSeconds, .01f, 31_536_000f, "durationSeconds"); CheckNumber(FedSeconds, .01f, 31_536_000f, "fedSeconds");
            CheckNumber(SearchIntervalSeconds, .1f, 86_400f, "searchIntervalSeconds"); CheckNumber(MinimumSkill, 0, 500, "minimumSkill");
            // Null passes; -1 is the base value Parse starts from.
            if (MaximumStars < -1) throw new FormatException("maximumStars must be -1 or greater.");
            CheckIds(WildFoods); CheckIds(MaintenanceFoods); CheckIds(RequiredWorldKeys);
        }
        private static void CheckNumber(float? value, float min, float max, string field)
        { if (value.HasValue && (float.IsNaN(value.Value) || value < min || value > max)) throw new FormatException("Invalid " + field); }
        internal static void CheckIds(string[] ids)
        {
            if (ids == null) return; var seen = new HashSet<string>(StringComparer.Ordinal);
            // IDs compare ordinally, so case variants count as different, and any ID with leading
            // or trailing spaces fails.
            foreach (var id in ids) if (string.IsNullOrWhiteSpace(id) || id != id.Trim() || !seen.Add(id)) throw new FormatException("Empty, repeated or malformed ID: " + id);
        }
    }
    public class RuleGroup { public TamingRules Taming { get; set; } public SexRule Sex { get; set; } public BreedingRule Breeding { get; set; } }
    public sealed class SpeciesEntry : RuleGroup { public string[] Groups { get; set; } public string DietPreset { get; set; } public bool PassiveAnimal { get; set; } }
    public sealed class SpeciesDocument
    {
        public int SchemaVersion { get; set; } public bool? ReadKnownLegacySex { get; set; } public RuleGroup Defaults { get; set; }
        public Dictionary<string, RuleGroup> Groups { get; set; }
        public Dictionary<string, SpeciesEntry> Species { get; set; }
        internal static Dictionary<string, TamingRules> Parse(string yaml) => Parse(yaml, out _);
        internal static Dictionary<string, TamingRules> Parse(string yaml, out Dictionary<string, BiologyProfile> biology)
        {
            // The input must be non-blank and at most 262,144 characters before it is
            // deserialized.
            if (string.IsNullOrWhiteSpace(yaml) || yaml.Length > 262_144) throw new InvalidDataException("Species YAML must contain 1–262144 characters.");
            // YAML keys are camelCase, and a repeated key fails instead of silently replacing the
            // earlier one.
            var doc = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).WithDuplicateKeyChecking().Build().Deserialize<SpeciesDocument>(yaml);
            if (doc == null || doc.SchemaVersion != 1 || doc.Species == null) throw new FormatException("Expected schemaVersion 1 and a species map.");
            biology = BiologyProfile.Reviewed();
            // For this fixed list of prefabs, the legacy sex flag follows the defaults' sex rule,
            // or true when that rule does not set it.
            if (doc.ReadKnownLegacySex == true) foreach (var id in new[] { "Bjorn", "Wolf", "Wolf_cub", "Lox", "Lox_Calf", "Boar", "Deer" })
                biology[id].ReadZephyrfitSex = doc.Defaults?.Sex?.ReadZephyrfitSex ?? true;
            doc.Defaults?.Taming?.Validate(); doc.Defaults?.Sex?.Validate(); doc.Defaults?.Breeding?.Validate();
            var groups = doc.Groups ?? new Dictionary<string, RuleGroup>();
            // Groups are validated once here, and a group that defines none of taming, sex or
            // breeding is rejected.
            foreach (var pair in groups) { TamingRules.CheckIds(new[] { pair.Key }); if (pair.Value?.Taming == null && pair.Value?.Sex == null && pair.Value?.Breeding == null) throw new FormatException("Empty group " + pair.Key); pair.Value.Taming?.Validate(); pair.Value.Sex?.Validate(); pair.Value.Breeding?.Validate(); }
            var result = new Dictionary<string, TamingRules>(StringComparer.Ordinal);
            foreach (var pair in doc.Species)
            {
                TamingRules.CheckIds(new[] { pair.Key }); if (pair.Value == null) throw new FormatException("Empty species " + pair.Key);
                // Base values are policy inherit, no star limit (-1) and no minimum skill.
                var resolved = new TamingRules { Policy = "inherit", MaximumStars = -1, MinimumSkill = 0 };
                // A species with no built-in biology profile starts from an empty one.
                biology.TryGetValue(pair.Key, out var profile); if (profile == null) profile = new BiologyProfile();
                profile.Apply(doc.Defaults); resolved.Apply(doc.Defaults?.Taming);
                // A diet preset cannot lift a deny set by the defaults, because the policy is put
                // back after the preset is applied.
                if (pair.Value.DietPreset != null) { var denied = resolved.Policy == "deny"; resolved.Apply(Standalone.Preset(pair.Value.DietPreset)); if (denied) resolved.Policy = "deny"; }
                TamingRules.CheckIds(pair.Value.Groups);
                // Groups apply in the order listed, so a later group overrides an earlier one for
                // any field both set.
                foreach (var name in pair.Value.Groups ?? Array.Empty<string>()) { if (!groups.TryGetValue(name, out var group)) throw new FormatException(pair.Key + " references missing group " + name); profile.Apply(group); resolved.Apply(group.Taming); }
                // The species' own sex and breeding rules apply last, and the merged profile is
                // validated and stored back under the species name.
                pair.Value.Sex?.Validate(); pair.Value.Breeding?.Validate(); profile.Apply(pair.Value); profile.Validate(pair.Key); biology[pair.Key] = profile;
                // The species' own taming rules apply last and so win over the defaults, the
                // preset and the groups.
                pair.Value.Taming?.Validate(); resolved.Apply(pair.Value.Taming); resolved.PassiveAnimal = pair.Value.PassiveAnimal; result.Add(pair.Key, resolved);
            }
            return result;
        }
    }

    /// <summary>
    /// Runtime view of one species: its rules, its wild and maintenance food items with their
    /// labels, and whether it is natively tameable.
    /// </summary>
    internal sealed class SpeciesProfile
    {
        internal string Name; internal TamingRules Rules; internal List<ItemDrop> Wild, Maintenance; internal string WildLabel, MaintenanceLabel; internal bool NativeTameable;
    }
}

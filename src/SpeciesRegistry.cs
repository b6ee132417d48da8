/*
 * Turns the species YAML into validated per-prefab taming profiles and breeding entries, checking
 * every named creature and food against ZNetScene's loaded prefabs. Resolve parses, validates,
 * hashes the outcome with SHA-256, compares it with an expected host signature and, once
 * Plugin.Ready is set, refuses structural changes. Only after all checks pass does it replace the
 * shared state in one step, so a throw leaves the previous registry intact. TryGet, Biology and
 * the flags expose that state, Clear empties it, and WriteCatalog reads it to produce two
 * tab-separated catalogs.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace RenbeNor;

// Creature/policy overlay. Clients must resolve the same prefab/policy
// signature as the host.
internal static class SpeciesRegistry
{
    /// <summary>
    /// Keyed by the stable hash of the prefab name and replaced as a whole by each successful
    /// Resolve.
    /// </summary>
    private static Dictionary<int, SpeciesProfile> profiles = new();
    /// <summary>
    /// Maps prefab name to rejection reason from the last committed Resolve; WriteCatalog prints
    /// these as the status column.
    /// </summary>
    private static Dictionary<string, string> diagnostics = new();
    internal static Dictionary<int, BiologyProfile> Biology { get; private set; } = new();
    /// <summary>
    /// Hashes of entries that failed only with "prefab missing"; only non-late resolves rebuild it.
    /// </summary>
    private static HashSet<int> latePrefabs = new();
    internal static int Count => profiles.Count;
    internal static bool FullyResolved { get; private set; }
    internal static bool UsesSkillGate { get; private set; }
    internal static string Signature { get; private set; } = "";
    internal static bool TryGet(int hash, out SpeciesProfile profile) => profiles.TryGetValue(hash, out profile);
    /// <summary>
    /// Remove returns true only on the first query for a hash, so each missing prefab is reported
    /// once until a non-late Resolve rebuilds the set.
    /// </summary>
    internal static bool FirstUnresolvedSpawn(int hash) => latePrefabs.Remove(hash);

    private static string Fingerprint(string yaml, Dictionary<int, SpeciesProfile> entries,
        Dictionary<int, BiologyProfile> biology)
    {
        using MemoryStream stream = new();
        // leaveOpen keeps the stream alive after the writer is disposed, and that disposal flushes
        // the writer before the stream is rewound and hashed.
        using (BinaryWriter writer = new(stream, Encoding.UTF8, true))
        {
            writer.Write(yaml);
            // Only biology ids are written here; their settings reach the hash through the raw
            // yaml written above.
            writer.Write(biology.Count);
            // Sorting ids and names makes the bytes independent of dictionary order, so identical
            // content gives identical hashes on host and client.
            foreach (int id in biology.Keys.OrderBy(id => id)) writer.Write(id);
            // Fields left blank inherit the native values; the fingerprint
            // records the computed values.
            foreach (SpeciesProfile profile in entries.Values.OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                writer.Write(profile.Name); writer.Write(profile.NativeTameable);
                writer.Write(profile.Rules.PassiveAnimal);
                GameObject prefab = ZNetScene.instance.GetPrefab(profile.Name);
                Tameable native = prefab.GetComponent<Tameable>();
                // Example: a blank duration on a prefab without Tameable hashes as 1800, but with
                // a native Tameable it hashes m_tamingTime, so different creature mods on a client
                // change the signature.
                writer.Write(profile.Rules.DurationSeconds ?? (native ? native.m_tamingTime : 1800f));
                writer.Write(profile.Rules.FedSeconds ?? (native ? native.m_fedDuration : 30f));
                writer.Write(profile.Rules.SearchIntervalSeconds
                    ?? (prefab.GetComponent<MonsterAI>()?.m_consumeSearchInterval ?? 10f));
                // Each list is written as a count followed by names, so moving a food from wild to
                // maintenance still changes the hash.
                foreach (List<ItemDrop> foods in new[] { profile.Wild, profile.Maintenance })
                {
                    writer.Write(foods.Count);
                    foreach (ItemDrop food in foods) writer.Write(food.name);
                }
            }
        }
        stream.Position = 0; using SHA256 sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(stream));
    }

    internal static void Clear()
    {
        profiles.Clear(); Biology.Clear(); diagnostics.Clear(); latePrefabs.Clear();
        UsesSkillGate = false; FullyResolved = false; Signature = "";
    }

    /// <summary>
    /// strict turns any per-entry problem into one combined FormatException, expectedIds is the
    /// host signature a client must match, and late lets the species count change while keeping
    /// latePrefabs.
    /// </summary>
    internal static void Resolve(string yaml, bool strict, string expectedIds = null, bool late = false)
    {
        Dictionary<string, TamingRules> rules = SpeciesDocument.Parse(yaml, out Dictionary<string, BiologyProfile> rawBiology);
        Dictionary<int, BiologyProfile> biology = new();
        foreach (var entry in rawBiology)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(entry.Key);
            // A breeding entry whose prefab is missing, differs in name from the key, lacks a
            // Character, or is a Player or boss is skipped, unless it is Custom, which fails the
            // whole resolve.
            if (!prefab || prefab.name != entry.Key || !prefab.TryGetComponent(out Character biologyCharacter)
                || biologyCharacter is Player || biologyCharacter.m_boss)
            {
                if (entry.Value.Custom) throw new FormatException("Missing or unsupported breeding parent " + entry.Key);
                continue;
            }
            if (entry.Value.Custom) ReproductionContent.Validate(entry.Value, prefab);
            biology.Add(entry.Key.GetStableHashCode(), entry.Value);
        }
        Dictionary<int, SpeciesProfile> next = new();
        DietCache resolvedDiets = new(); Dictionary<string, string> problems = new();
        foreach (var entry in rules)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(entry.Key);
            // Validation runs before the inherit check, so inherit entries are skipped without
            // recording a problem.
            string problem = ValidateCreature(prefab, entry.Value.PassiveAnimal);
            // GetPrefab found a prefab under another name that shares the hash; this replaces any
            // other problem.
            if (prefab && prefab.name != entry.Key) problem = "prefab hash collision";
            if (entry.Value.Policy == "inherit") continue;
            if (problem != null) { problems.Add(entry.Key, problem); continue; }
            TamingRules rule = entry.Value; Tameable component = prefab.GetComponent<Tameable>();
            // Without MonsterAI the native diet is an empty list, so blank foods on a passive
            // animal resolve to no food.
            List<ItemDrop> nativeFoods = prefab.GetComponent<MonsterAI>()?.m_consumeItems ?? new();
            try
            {
                List<ItemDrop> wild = resolvedDiets.Resolve(rule.WildFoods, nativeFoods);
                List<ItemDrop> maintenance = resolvedDiets.Resolve(rule.MaintenanceFoods, nativeFoods);
                // Only creatures without a native Tameable need a wild food; an already tameable
                // prefab may keep an empty list.
                if (!component && rule.Policy == "enable" && wild.Count == 0)
                    throw new FormatException("a new tameable requires at least one wild food");
                next.Add(entry.Key.GetStableHashCode(), new SpeciesProfile
                {
                    Name = entry.Key, Rules = rule, Wild = wild, Maintenance = maintenance,
                    WildLabel = Describe(wild), MaintenanceLabel = Describe(maintenance),
                    NativeTameable = component
                });
            }
            catch (FormatException ex) { problems.Add(entry.Key, ex.Message); }
        }
        // In non-strict mode failing entries are left out of next and only logged after commit.
        if (strict && problems.Count != 0)
            throw new FormatException(string.Join(", ", problems.Select(p => p.Key + ": " + p.Value)));
        string signature = Fingerprint(yaml, next, biology);
        if (expectedIds != null && signature != expectedIds)
            throw new FormatException("Resolved species differ from the host. Check installed creature and food mods.");
        // Once ready, a species cannot be dropped or change its passive or policy mode; a late
        // resolve may add species, because only the count comparison is waived for it.
        if (Plugin.Ready && (profiles.Any(p => !next.TryGetValue(p.Key, out SpeciesProfile other)
            || other.Rules.PassiveAnimal != p.Value.Rules.PassiveAnimal
            || other.Rules.Policy != p.Value.Rules.Policy) || (next.Count != profiles.Count && !late)))
            throw new FormatException("Species or policy mode changed. Reload the world to apply this structural edit.");
        // Non-vanilla breeding entries may not appear, disappear or change mode after startup, and
        // existing ones may not change adult or offspring; vanilla-to-vanilla entries can change
        // freely.
        if (Plugin.Ready && (Biology.Any(p => p.Value.Mode != BirthMode.Vanilla
            && (!biology.TryGetValue(p.Key, out BiologyProfile other) || other.Mode != p.Value.Mode || other.Adult != p.Value.Adult
                || other.Offspring != p.Value.Offspring))
            || biology.Any(p => p.Value.Mode != BirthMode.Vanilla
                && (!Biology.TryGetValue(p.Key, out BiologyProfile other) || other.Mode != p.Value.Mode))))
            throw new FormatException("Reload the world to change reproductive lifecycle ownership.");
        // Commit point: every check has passed, so all state is replaced together.
        if (!late) latePrefabs = new(problems.Where(p => p.Value == "prefab missing")
            .Select(p => p.Key.GetStableHashCode()));
        Biology = biology;
        Signature = signature; profiles = next; diagnostics = problems;
        FullyResolved = problems.Count == 0;
        UsesSkillGate = next.Values.Any(p => p.Rules.MinimumSkill > 0f);
        foreach (var problem in problems) Plugin.Log.LogWarning(problem.Key + ": " + problem.Value);
    }

    internal sealed class DietCache
    {
        /// <summary>
        /// string[] keys compare by reference, so only the same array instance hits the cache;
        /// equal contents in separate arrays are resolved again.
        /// </summary>
        private readonly Dictionary<string[], List<ItemDrop>> resolved = new();
        internal List<ItemDrop> Resolve(string[] ids, List<ItemDrop> native)
        {
            // A null list means the creature's own native diet, which differs per creature and so
            // bypasses the cache.
            if (ids == null) return ResolveFood(null, native);
            if (!resolved.TryGetValue(ids, out List<ItemDrop> list)) resolved.Add(ids, list = ResolveFood(ids, native));
            return list;
        }
    }

    /// <summary>
    /// Returns null when the prefab can be tamed, otherwise a short reason. allowPassive is the
    /// opt-in, required for AnimalAI prefabs and rejected for MonsterAI ones.
    /// </summary>
    internal static string ValidateCreature(GameObject prefab, bool allowPassive = false)
    {
        if (!prefab) return "prefab missing";
        if (!prefab.TryGetComponent(out Character character) || !prefab.GetComponent<ZNetView>()) return "not a networked creature";
        if (character is Player || character.m_boss || !string.IsNullOrEmpty(character.m_bossEvent))
            return "player / boss / encounter";
        if (prefab.TryGetComponent(out AnimalAI passive))
        {
            if (!allowPassive) return "passive AI requires species opt-in";
            if (!Plugin.Passive && !PassiveAnimals.Ready) return "passive hooks unavailable";
            if (passive.GetType() != typeof(AnimalAI) || !passive.enabled || passive.m_randomFly
                || prefab.GetComponents<BaseAI>().Length != 1 || prefab.GetComponent<Tameable>()
                || prefab.GetComponent<Growup>() || !prefab.GetComponent<ZSyncAnimation>())
                return "unsupported passive AI, juvenile or existing provider";
        }
        else if (character is not Humanoid) return "requires Humanoid for combat AI";
        else if (!prefab.GetComponent<MonsterAI>() || allowPassive) return "unsupported AI";
        // Both AI branches reach here; a Tameable that starts tamed or unsummons is treated as a
        // summon.
        Tameable tameable = prefab.GetComponent<Tameable>();
        if (tameable && (tameable.m_startsTamed || tameable.m_unsummonDistance > 0 || tameable.m_unsummonOnOwnerLogoutSeconds > 0)) return "starts tamed / summon";
        return null;
    }

    private static List<ItemDrop> ResolveFood(string[] ids, List<ItemDrop> native)
    {
        // Destroyed native items and items without shared data are dropped instead of failing.
        if (ids == null) return native.Where(item => item && item.m_itemData?.m_shared != null).ToList();
        List<ItemDrop> list = new(ids.Length);
        foreach (string id in ids)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(id);
            // An explicit id that is missing, a hash collision or not a usable ItemDrop fails the
            // entry; Resolve catches this and records it as that species' problem.
            if (!prefab || prefab.name != id || !prefab.TryGetComponent(out ItemDrop drop) || drop.m_itemData?.m_shared == null)
                throw new FormatException("unresolved food " + id);
            list.Add(drop);
        }
        return list;
    }

    /// <summary>
    /// The emptiness check counts destroyed items too, which are then left out of the joined names.
    /// </summary>
    private static string Describe(List<ItemDrop> items) => items.Count == 0
        ? "none" : string.Join(", ", items.Where(i => i).Select(i => i.m_itemData.m_shared.m_name));

    // Writes one complete native catalog and one passive candidate catalog.
    internal static void WriteCatalog()
    {
        try
        {
            // Each Append chain below must keep the column order of its header row.
            StringBuilder passive = new("Prefab\tPreset\tPassive adapter\tGround fit\tBody\n");
            StringBuilder combat = new("Prefab\tNative AI\tNative tameable\tKT status\tWild foods\tMaintenance foods\tSex\tReproduction\n");
            foreach (string name in ZNetScene.instance.GetPrefabNames().OrderBy(n => n, StringComparer.Ordinal))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (!prefab || !prefab.GetComponent<Character>()) continue;
                BaseAI ai = prefab.GetComponent<BaseAI>();
                // Passive rows cover AnimalAI prefabs plus known candidates, validated as if opted
                // in.
                if (ai is AnimalAI || Standalone.PassiveCandidate(name))
                {
                    string problem = ValidateCreature(prefab, true); string fit = "";
                    // The fit is only probed for Deer, and a failure writes its message into the
                    // column instead of aborting.
                    if (problem == null && name == "Deer") try { fit = PackReview.Fit(name, "Horizontal").Bone; }
                        catch (Exception ex) { fit = ex.GetBaseException().Message; }
                    passive.Append(name).Append('\t').Append(Standalone.PassiveCandidate(name) ? "known" : "manual").Append('\t')
                        .Append(problem ?? "reference OK").Append('\t').Append(fit).Append('\t').AppendLine(prefab.GetComponent<Character>().GetType().Name);
                }
                profiles.TryGetValue(name.GetStableHashCode(), out SpeciesProfile p);
                Biology.TryGetValue(name.GetStableHashCode(), out BiologyProfile life);
                // Precedence: legacy provider mode, then the recorded rejection reason, then the
                // configured policy, then a fresh validation reason, else "inherit".
                string status = Plugin.Passive
                    ? "catalog only (legacy provider)"
                    : diagnostics.TryGetValue(prefab.name, out string blocked)
                        ? blocked : p != null ? p.Rules.Policy : ValidateCreature(prefab) ?? "inherit";
                combat.Append(prefab.name).Append('\t').Append(ai ? ai.GetType().Name : "none").Append('\t')
                    .Append(prefab.GetComponent<Tameable>() ? "yes" : "no").Append('\t').Append(status).Append('\t')
                    .Append(p == null ? "" : string.Join(", ", p.Wild.Select(f => f.name))).Append('\t')
                    .Append(p == null ? "" : string.Join(", ", p.Maintenance.Select(f => f.name))).Append('\t')
                    .Append(Plugin.Passive ? "" : (life?.Sex ?? SexMode.Vanilla).ToString()).Append('\t')
                    .AppendLine(Plugin.Passive ? "" : (life?.Mode ?? BirthMode.Vanilla).ToString());
            }
            // Neither file is written if the loop throws; any exception is logged as a warning and
            // not rethrown.
            Plugin.WriteFile(Path.Combine(Plugin.DirectoryPath, "SpeciesCatalog.tsv"), combat.ToString());
            Plugin.WriteFile(Path.Combine(Plugin.DirectoryPath, "PassiveAnimals.tsv"), passive.ToString());
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Could not write species catalog: " + ex.Message); }
    }
}

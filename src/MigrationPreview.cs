/*
 * Builds read-only, tab-separated migration reports and exposes them through a console command.
 * Install registers the command, which calls World to scan host world objects (or just the local
 * character on a client), appends a digest with Seal and writes the text to a new file under the
 * BepInEx root. World decodes inventories and packed cargo with InventoryItems and UnpackCargo and
 * identifies stacks with Fingerprint. It records review items through a local Flag that also
 * counts them per category for the console summary, and on the host it ends with Escrow. Profile
 * separately inspects a server folder's startup log and matching configuration files, passing rule
 * files to Rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace RenbeNor
{
    internal static class MigrationPreview
    {
        /// <summary>
        /// Maps legacy rule keys to the target field names shown in candidate rows; keys missing
        /// from this map are reported as manual-field rows by Rules.
        /// </summary>
        static readonly Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["tamingTime"] = "durationSeconds", ["fedDuration"] = "fedSeconds", ["consumeSearchInterval"] = "searchIntervalSeconds",
            ["consumeItems"] = "wildFoods", ["requiredWorldKeys"] = "requiredWorldKeys"
        };
        /// <summary>
        /// Tabs and line breaks become spaces so each value stays inside one cell of its
        /// tab-separated row; formatting is culture-invariant, so a value like 1.5 never becomes
        /// "1,5".
        /// </summary>
        static string Cell(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture)?.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ") ?? ""; }
        static void Row(StringBuilder report, params object[] values) { report.AppendLine(string.Join("\t", values.Select(Cell) )); }
        /// <summary>
        /// Produces 64 uppercase hex characters with the hyphens from BitConverter removed, which
        /// is the form every digest column in the reports uses.
        /// </summary>
        static string Digest(byte[] bytes) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", ""); }
        /// <summary>
        /// A container keeps its inventory on the record as base64 text. Text that is not base64
        /// comes back as its UTF-8 bytes, so it is still hashed and reported as unreadable.
        /// </summary>
        internal static byte[] StoredItems(ZDO zdo)
        {
            string text = zdo.GetString(ZDOVars.s_items);
            try { return Convert.FromBase64String(text); } catch (FormatException) { return Encoding.UTF8.GetBytes(text); }
        }
        /// <summary>
        /// Reads a legacy rule YAML and turns every definition and field into report rows without
        /// changing anything. Duplicate keys make deserialization throw, which Profile catches and
        /// reports as unsupported YAML.
        /// </summary>
        internal static string Rules(string yaml)
        {
            // The expected shape is a map of definition names to maps of field names; any other
            // top-level shape throws here.
            var root = new DeserializerBuilder().WithDuplicateKeyChecking().Build().Deserialize<Dictionary<string, Dictionary<string, object>>>(yaml);
            if (root == null) throw new InvalidDataException("Empty legacy rule file.");
            // Group names are collected before the main loop so that references can resolve in any
            // order; "group_herd" is stored as "herd".
            var groups = new HashSet<string>(root.Keys.Where(k => k.StartsWith("group_", StringComparison.Ordinal)).Select(k => k.Substring(6)), StringComparer.Ordinal);
            var species = new HashSet<string>(StringComparer.Ordinal);
            var report = new StringBuilder();
            // Keys are sorted ordinally so the same file always yields the same row order.
            foreach (var entry in root.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                bool group = entry.Key.StartsWith("group_", StringComparison.Ordinal);
                // A key such as "Boar, Wolf" defines two ids, "Boar" and "Wolf", and each gets its
                // own definition row and copies of the same field rows.
                foreach (string part in entry.Key.Split(','))
                {
                    string id = part.Trim(); string kind = group ? "group" : "species";
                    // Only species ids are tracked; a species that appears under two keys, for
                    // example "Boar" and "Boar,Wolf", gets a duplicate review row at its second
                    // occurrence.
                    if (!group && !species.Add(id)) Row(report, "review", "duplicate species", id);
                    Row(report, "definition", kind, id);
                    // A key with no body deserializes to null, so the id is reported for review
                    // and its field loop is skipped.
                    if (entry.Value == null) { Row(report, "review", id, "empty definition"); continue; }
                    foreach (var pair in entry.Value.OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        var text = pair.Value as string;
                        // Scalars deserialize to strings, while lists and nested maps do not;
                        // those cannot be judged here and are sent to review.
                        if (text == null) { Row(report, "review", id, pair.Key, "structured value"); continue; }
                        // Each comma-separated name must match a group_ key; with a group_herd
                        // key, "groups: herd" gives a group-reference row and "groups: pack" gives
                        // an unresolved-group row.
                        if (pair.Key == "groups")
                            foreach (string item in text.Split(',').Select(s => s.Trim())) Row(report, groups.Contains(item) ? "group-reference" : "unresolved-group", id, item);
                        else if (fields.TryGetValue(pair.Key, out string target))
                        {
                            // List fields pass only if every comma-separated token is letters,
                            // digits, underscore or hyphen, so "Boar Meat" fails because of the
                            // space. Numeric fields must parse invariantly as finite and above
                            // zero: "1.5" passes, while "0", "-3" and "NaN" go to review.
                            bool safe = target == "wildFoods" || target == "requiredWorldKeys"
                                ? text.Split(',').All(s => Regex.IsMatch(s.Trim(), "^[a-zA-Z0-9_-]+$"))
                                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && number > 0 && !double.IsInfinity(number);
                            Row(report, safe ? "candidate-field" : "review", kind, id, pair.Key, target, text);
                        }
                        else Row(report, "manual-field", kind, id, pair.Key, text);
                    }
                }
            }
            // The species count is of distinct ids, so duplicate definitions are not counted
            // twice.
            Row(report, "summary", "groups", groups.Count, "distinct species identifiers", species.Count);
            return report.ToString();
        }
        /// <summary>
        /// Reports on a server directory: the plugins recorded in its last startup log, the egg
        /// identifiers it registered, and every configuration file whose relative path contains one
        /// of the legacy names. Escrow JSON and rule YAML files found along the way are opened
        /// further.
        /// </summary>
        internal static string Profile(string server)
        {
            var report = new StringBuilder();
            // The header carries report format 1 and states that zero changes are planned.
            Row(report, "KT profile migration preview", 1, "changes planned", 0);
            string config = Path.Combine(server, "config"), log = Path.Combine(server, "LogOutput.log");
            var loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var eggs = new SortedSet<string>(StringComparer.Ordinal);
            // The log is optional; without it every plugin in optional is reported as not observed
            // and no egg rows appear.
            if (File.Exists(log))
            {
                var loadRegex = new Regex("Loading \\[(.+?)\\] \\(([^)]+)\\)");
                // Egg names are matched case-insensitively by their fixed suffix; the sorted set
                // removes repeats and keeps the output order stable.
                var eggRegex = new Regex("registered ([\\w-]+Egg_LMTY)\\b", RegexOptions.IgnoreCase);
                // Sharing read, write and delete lets the log be read even while another process
                // still holds it open for writing.
                using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Match match = loadRegex.Match(line);
                        if (match.Success) loaded[match.Groups[2].Value] = match.Groups[1].Value;
                        // One ownership row is written for each log line containing the marker
                        // text, so a log with repeated startups produces repeated rows.
                        if (line.Contains("food=LetMeTameYou, saddles=Taming")) Row(report, "legacy ownership", "food", "LetMeTameYou", "saddles", "Zephyrfit Taming");
                        match = eggRegex.Match(line);
                        if (match.Success) eggs.Add(match.Groups[1].Value);
                    }
                }
            }
            foreach (var guid in optional) Row(report, "last startup log", guid, loaded.TryGetValue(guid, out string version) ? version : "not observed");
            foreach (string egg in eggs) Row(report, "registered egg", egg, "world and character counts require inspection");
            Row(report, "summary", "registered egg identifiers", eggs.Count);
            // The name match runs on the path relative to config, so a matching parent folder
            // above config does not pull in every file; sorting ordinally keeps the report stable.
            var files = Directory.EnumerateFiles(config, "*", SearchOption.AllDirectories)
                .Where(f => Regex.IsMatch(f.Substring(config.Length + 1), "Zephyrfit|LetMeTameYou|LMTY", RegexOptions.IgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            foreach (string file in files)
            {
                string relative = file.Substring(config.Length + 1);
                using (var stream = File.OpenRead(file))
                using (SHA256 sha = SHA256.Create())
                {
                    // Hashing reads the stream to its end, so the escrow and rule parsing below
                    // open the file again rather than reusing this stream.
                    Row(report, "source file", relative, stream.Length, BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""));
                    // Only .json files whose immediate parent folder is named escrow are counted;
                    // a file larger than 4 MiB throws and, like any parse error, becomes a review
                    // row.
                    if (string.Equals(Path.GetFileName(Path.GetDirectoryName(file)), "escrow", StringComparison.OrdinalIgnoreCase) && Path.GetExtension(file).Equals(".json", StringComparison.OrdinalIgnoreCase))
                        try
                        {
                            if (stream.Length > 4194304) throw new InvalidDataException("Escrow exceeds preview limit.");
                            using (var text = File.OpenText(file))
                            {
                                var yaml = new YamlStream(); yaml.Load(text);
                                // The file must contain exactly one document whose root is a
                                // mapping with an entries sequence; Single, the casts and the key
                                // lookup throw otherwise, which leads to the catch below.
                                var entries = (YamlSequenceNode)((YamlMappingNode)yaml.Documents.Single().RootNode).Children[(YamlNode)"entries"];
                                Row(report, "escrow", relative, "entries in current file", entries.Children.Count);
                            }
                        }
                        catch (Exception) { Row(report, "review", relative, "unread escrow, preserve original"); }
                    // Rule files are recognised by their file-name prefix and a .yml or .yaml
                    // extension, and their rows from Rules are inserted inline after the
                    // source-file row.
                    if (Path.GetFileName(file).StartsWith("LetMeTameYou_", StringComparison.OrdinalIgnoreCase) &&
                        (Path.GetExtension(file).Equals(".yml", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(file).Equals(".yaml", StringComparison.OrdinalIgnoreCase)))
                        try { report.Append(Rules(File.ReadAllText(file))); } catch (Exception error) { Row(report, "review", relative, "unsupported YAML", error.GetBaseException().Message); }
                }
            }
            Row(report, "summary", "legacy configuration and sidecar files", files.Length);
            Row(report, "coverage", "Profile files and recorded plugin registrations. World, character and escrow contents require separate inspection.");
            return report.ToString();
        }
        /// <summary>
        /// Decodes a serialized inventory blob and accepts it only if it parses completely. On any
        /// rejection items stays null and false is returned. The smallest accepted input is 6
        /// bytes: a version int plus a zero count, which gives an empty list.
        /// </summary>
        internal static bool InventoryItems(byte[] data, out List<(int, ItemDrop.ItemData)> items)
        {
            items = null;
            if (data == null || data.Length < 6 || data.Length > 4194304) return false;
            try
            {
                var package = new ZPackage(data);
                int version = package.ReadInt();
                // Only item format versions 108 through 110 are accepted, and the version read
                // here is passed on to each item load.
                if (version < 108 || version > 110) return false;
                int count = package.ReadUShort();
                // The count is read as a ushort, so it is at most 65535; anything above 4096 is
                // rejected before any items are allocated.
                if (count > 4096) return false;
                var read = new List<(int, ItemDrop.ItemData)>(count);
                for (int i = 0; i < count; ++i)
                {
                    var item = ItemDrop.ItemData.Load(package, (Version.Item)version);
                    // A zero prefab hash or a stack below one is treated as corrupt and rejects
                    // the whole blob rather than skipping that item.
                    if (item.Item1 == 0 || item.Item2.m_stack < 1) return false;
                    read.Add(item);
                }
                // Trailing bytes after the last item reject the blob, so a payload longer than its
                // declared items is not accepted.
                if (package.GetPos() != package.Size()) return false;
                items = read;
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Decodes a base64 packed-bag string into its items and checks that they fit its grid. The
        /// string is limited to 262144 characters, and invalid base64 throws inside the try and
        /// returns false.
        /// </summary>
        internal static bool UnpackCargo(string raw, out List<(int, ItemDrop.ItemData)> contents)
        {
            contents = null;
            if (string.IsNullOrEmpty(raw) || raw.Length > 262144) return false;
            try
            {
                var package = new ZPackage(Convert.FromBase64String(raw));
                // Five header ints make 20 bytes: a fixed marker, format version 1, width, height
                // and the inventory byte length.
                if (package.Size() < 20 || package.ReadInt() != 1514557511 || package.ReadInt() != 1) return false;
                int width = package.ReadInt(), height = package.ReadInt(), bytes = package.ReadInt();
                // The declared byte length must equal exactly the bytes left after the header, so
                // padding or truncation fails here.
                if (width < 1 || width > 128 || height < 1 || height > 128 || bytes < 6 || bytes != package.Size() - package.GetPos()) return false;
                package.SetPos(package.GetPos() - 4);
                // After rewinding four bytes, the length int is read again as the prefix that
                // ReadByteArray consumes before the inventory bytes. A 3×2 bag holds at most six
                // items.
                if (!InventoryItems(package.ReadByteArray(), out List<(int, ItemDrop.ItemData)> items) || items.Count > width * height) return false;
                var cells = new HashSet<(int, int)>();
                foreach ((int, ItemDrop.ItemData) entry in items)
                {
                    var grid = entry.Item2.m_gridPos;
                    // Each grid cell may hold one stack; in a 2×2 bag, positions (2,0) or a second
                    // item at (1,0) make the whole payload fail.
                    if (grid.x < 0 || grid.y < 0 || grid.x >= width || grid.y >= height || !cells.Add((grid.x, grid.y))) return false;
                }
                contents = items;
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Hashes the item properties that distinguish otherwise equal stacks, so identical stacks
        /// can be matched between rows. Grid position and prefab are not included, so the same
        /// stack moved to another slot keeps its fingerprint.
        /// </summary>
        internal static string Fingerprint(ItemDrop.ItemData item)
        {
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write(item.m_stack); writer.Write(item.m_quality); writer.Write(item.m_variant);
                writer.Write(item.m_durability); writer.Write(item.m_crafterID); writer.Write(item.m_crafterName ?? "");
                writer.Write(item.m_worldLevel);
                // Sorting custom data by key keeps the digest independent of dictionary order; the
                // length-prefixed strings from BinaryWriter keep key and value boundaries
                // distinct.
                foreach (var pair in item.m_customData.OrderBy(k => k.Key, StringComparer.Ordinal)) { writer.Write(pair.Key); writer.Write(pair.Value ?? ""); }
                return Digest(buffer.ToArray());
            }
        }
        /// <summary>
        /// Used to put hashes in place of stored values such as player IDs, saddle items and bag
        /// contents; a missing or empty value yields a blank cell rather than a hash.
        /// </summary>
        static string Mark(string value) { return value == null || value.Length == 0 ? "" : Digest(Encoding.UTF8.GetBytes(value)); }
        /// <summary>
        /// The final line holds the hash of all preceding text in UTF-8, so the file can be checked
        /// by hashing everything before that line.
        /// </summary>
        internal static string Seal(string report) { return report + "sha256\t" + Mark(report) + "\n"; }

        /// <summary>
        /// The match is ordinal and case-sensitive and applies to prefab and item names.
        /// </summary>
        static bool Legacy(string id) { return id.StartsWith("Zephyrfit_", StringComparison.Ordinal) || id.EndsWith("_LMTY", StringComparison.Ordinal); }
        /// <summary>
        /// Plugin identifiers whose last recorded load line Profile reports, in this order.
        /// </summary>
        static readonly string[] optional = new[]
        {
            "meldurson.LetMeTameYou", "Zephyrfit.Taming", "com.dordetor.companions", "com.dordetor.taming",
            "com.dordetor.legendaryskills", "com.dordetor.tweaks", "MidnightsFX.StarLevelSystem",
            "MidnightsFX.NetworkPerformanceSystem", "balrond.astafaraios.BalrondExtraSkills",
            "cartur.feedingtrough", "balrond.astafaraios.BalrondFurRandomizer", "balrond.astafaraios.BalrondHumanoidRandomizer",
            "Therzie.Monstrum", "gglasgow.elitecreaturesreborn", "com.EliteCreaturesPack",
            "marlthon.SeaAnimals", "expand_world_factions", "DeathMonger.TheGreatestPortal"
        };

        internal static void Install()
        {
            // onlyServer:false lets a joined client run the command too; it then reports only its
            // local character.
            new Terminal.ConsoleCommand("kt_migration_preview", "Write a private migration inventory (host world or joining character)", a =>
            {
                // The command needs the network and scene objects, and a client also needs a
                // spawned player.
                if (!ZNet.instance || !ZNetScene.instance || (!ZNet.instance.IsServer() && !Player.m_localPlayer))
                { a.Context.AddString("Load a world first."); return; }
                try
                {
                    bool host = ZNet.instance.IsServer();
                    // World fills summary through its out parameter as it builds the report text.
                    string summary, report = World(host, out summary);
                    string directory = Path.Combine(Paths.BepInExRootPath, "RenbeNor-reports");
                    Directory.CreateDirectory(directory);
                    // The world UID and a new GUID make each file name unique; CreateNew throws
                    // rather than overwrite an existing file, and the catch below shows that
                    // message in the console.
                    string path = Path.Combine(directory, (host ? "world-" : "character-") + ZNet.instance.GetWorldUID().ToString() + "-" + Guid.NewGuid().ToString("N") + ".tsv");
                    using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(Seal(report));
                    a.Context.AddString(summary); a.Context.AddString("Review before removing providers. No saves changed. " + path);
                }
                catch (Exception error) { a.Context.AddString("Migration preview interrupted: " + error.GetBaseException().Message); }
            }, onlyServer:false);
        }

        /// <summary>
        /// Adds a row for each escrow JSON file under the config folder and routes problems through
        /// the flag callback, which World passes as its own Flag so these count in the summary.
        /// </summary>
        static void Escrow(StringBuilder text, Action<string, object> flag)
        {
            int escrows = 0;
            foreach (string file in Directory.EnumerateFiles(Paths.ConfigPath, "*.json", SearchOption.AllDirectories))
            {
                if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(file)), "escrow", StringComparison.OrdinalIgnoreCase)) continue;
                // The test is on the full path, so the legacy name may appear in any folder above
                // the escrow folder as well as in the file name.
                if (file.IndexOf("Zephyrfit", StringComparison.OrdinalIgnoreCase) < 0) continue;
                ++escrows;
                string escrow = Path.GetFileName(file);
                try
                {
                    // Oversized files are sent to the catch, so they are flagged as unread instead
                    // of being loaded.
                    if (new FileInfo(file).Length > 4194304) throw new InvalidDataException();
                    // The file is read once into memory, so the digest and the parsed entry count
                    // describe the same bytes.
                    byte[] bytes = File.ReadAllBytes(file);
                    var yaml = new YamlStream();
                    using (var stream = new StreamReader(new MemoryStream(bytes))) yaml.Load(stream);
                    int entries = ((YamlSequenceNode)((YamlMappingNode)yaml.Documents.Single().RootNode).Children[(YamlNode)"entries"]).Children.Count;
                    Row(text, "escrow", escrow, entries, Digest(bytes));
                    // Any non-empty escrow is flagged because its entries are still outstanding.
                    if (entries != 0) flag("outstanding escrow", escrow);
                }
                catch (Exception) { flag("unread escrow", escrow); }
            }
            Row(text, "summary", "escrow files", escrows);
        }

        /// <summary>
        /// Decides whether a creature prefab is covered by a taming rule. A registry entry decides
        /// when one exists, and then only the policy "enable" counts; without one, the presence of
        /// a Tameable component decides. Prefabs without a Character are never covered.
        /// </summary>
        static bool HasCareRule(GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<Character>()) return false;
            if (SpeciesRegistry.TryGet(prefab.name.GetStableHashCode(), out SpeciesProfile profile)) return profile.Rules.Policy == "enable";
            return prefab.GetComponent<Tameable>();
        }

        /// <summary>
        /// Builds the full report for the host world or the local character and returns a one-line
        /// console summary through summary. Each world object is checked for tame, breeding,
        /// growth, saddle, bag and inventory state; then come the local character's items and
        /// skills and, on the host, escrow files.
        /// </summary>
        static string World(bool host, out string summary)
        {
            var text = new StringBuilder();
            var player = Player.m_localPlayer;
            // Report format 2; the player ID is written as a hash, and "none" is written when no
            // player is spawned.
            Row(text, "KT migration preview", 2, host ? "world" : "character", ZNet.instance.GetWorldUID(), player ? Mark(player.GetPlayerID().ToString(CultureInfo.InvariantCulture)) : "none");
            Row(text, "build", "0.7.11", Plugin.Passive ? "legacy" : "standalone");
            int flagged = 0; var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Every review item goes through here, so the total in flagged and the per-category
            // counts in the console summary stay consistent with the review rows.
            void Flag(string category, object id) { int n; counts[category] = counts.TryGetValue(category, out n) ? n + 1 : 1; ++flagged; Row(text, "review", category, id); }
            // Clients get an empty set, so the world loop below is skipped and only the local
            // character is reported.
            var existing = host ? CargoRecovery.Records(ZDOMan.instance) : new Dictionary<ZDOID, ZDO>();
            var names = new Dictionary<int, string>();
            // Names are cached per hash; a hash with no prefab becomes "unresolved#" plus the
            // hash, which later checks use to recognise missing prefabs.
            string PrefabName(int hash) { string value; if (!names.TryGetValue(hash, out value)) { GameObject prefab = ZNetScene.instance.GetPrefab(hash); names[hash] = value = prefab ? prefab.name : "unresolved#" + hash; } return value; }
            int tamed = 0, inventories = 0, unreadable = 0, suspicious = 0, packs = 0, unresolvedPacks = 0, missing = 0;
            int packedEquipped = 0;
            (int Hash, string Key)[] packedBags = new[]
            {
                (LegacyGuard.MountPackItems, "zf_mount_pack_items_v1"),
                (LegacyGuard.MountPackItems2, "zf_mount_pack_items2_v1")
            };

            foreach (var pair in existing)
            {
                ZDO zdo = pair.Value; string prefab = PrefabName(zdo.GetPrefab());
                // A taming time of -1 marks an absent value, because the stored time is
                // non-negative once taming has started.
                bool isTamed = zdo.GetBool(ZDOVars.s_tamed, false); float attempt = zdo.GetFloat(ZDOVars.s_tameTimeLeft, -1f);
                long pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0L);
                if (isTamed)
                {
                    ++tamed;
                    // The rule checks run only when the plugin is not passive and is ready. A
                    // creature that grows up is judged by its adult prefab, but it is flagged
                    // first if it does not inherit its tame state.
                    if (!Plugin.Passive && Plugin.Ready) { GameObject source = ZNetScene.instance.GetPrefab(zdo.GetPrefab()); if (source && source.TryGetComponent(out Growup growth)) { if (!growth.m_inheritTame) Flag("juvenile does not inherit tame", zdo.m_uid); else if (!HasCareRule(growth.m_grownPrefab)) Flag("juvenile missing adult taming rule", zdo.m_uid); } else if (source && !HasCareRule(source)) Flag("no active taming rule", zdo.m_uid); }
                }
                if (Legacy(prefab)) { ++suspicious; Flag("legacy prefab", zdo.m_uid); }
                if (prefab.StartsWith("unresolved#", StringComparison.Ordinal)) Flag("missing prefab", zdo.m_uid);
                // Any stored time on an untamed creature counts as taming in progress, including
                // 0.
                if (!isTamed && attempt >= 0f) Flag("taming progress", zdo.m_uid);
                if (pregnant != 0L) Flag("pregnancy", zdo.m_uid);
                long growStart = zdo.GetLong(ZDOVars.s_growStart, 0L), hold = zdo.GetLong(LegacyGuard.PregnancyStart, -1L);
                if (growStart != 0L) Flag("growth", zdo.m_uid);
                bool signed = zdo.GetBool(LegacyGuard.PregnancySigned, false), owed = LegacyGuard.Pending(hold, signed);
                if (owed) Flag("legacy pregnancy", zdo.m_uid);
                int legacySex = zdo.GetInt(LegacyGuard.Sex, 0);
                // A legacy sex value is flagged when it is outside 1–2, or when a non-zero current
                // sex disagrees with it. Legacy 2 with current 1 is flagged; legacy 2 with current
                // 0 is not.
                if (legacySex != 0 && (legacySex < 1 || legacySex > 2 || zdo.GetInt(BiologyRuntime.SexKey, 0) != 0 && zdo.GetInt(BiologyRuntime.SexKey, 0) != legacySex)) Flag("sex conflict", zdo.m_uid);
                string saddlePrefab = zdo.GetString(LegacyGuard.EquippedSaddlePrefab, ""), item = zdo.GetString(LegacyGuard.EquippedSaddleItem, "");
                string placement = zdo.GetString(LegacyGuard.RiderPreset, ""), bag = zdo.GetString(LegacyGuard.MountPackItem, ""), bag2 = zdo.GetString(LegacyGuard.MountPackItem2, "");
                if (saddlePrefab.Length != 0 || item.Length != 0) Flag("legacy saddle", zdo.m_uid);
                if (placement.Length != 0) Flag("legacy placement", zdo.m_uid);
                if (bag.Length != 0 || bag2.Length != 0) Flag("legacy bag item", zdo.m_uid);
                // The object row is written when any of the conditions flagged above applies or
                // the creature is tamed; stored strings such as saddle items, placement, bags and
                // lineage appear only as hashes.
                if (isTamed || attempt >= 0f || pregnant != 0L || growStart != 0L || owed || bag.Length != 0 || bag2.Length != 0 || legacySex != 0 || saddlePrefab.Length != 0 || item.Length != 0 || placement.Length != 0 || Legacy(prefab) || prefab.StartsWith("unresolved#", StringComparison.Ordinal)) Row(text,
                    "object", zdo.m_uid, prefab, "level", zdo.GetInt(ZDOVars.s_level, 1),
                    "health", zdo.GetFloat(ZDOVars.s_health, -1), "tamed", isTamed, "name", zdo.GetString(ZDOVars.s_tamedName, ""),
                    "remaining", attempt, "pregnant", pregnant, "growth", growStart,
                    "KC owner", zdo.GetLong("DordetorCompanions.Owner", 0L), "KC borrower", zdo.GetLong("DordetorCompanions.Borrower", 0L),
                    "saddled", zdo.GetBool(ZDOVars.s_haveSaddleHash, false), "legacy sex", legacySex,
                    "legacy pregnancy start", hold, "legacy saddle", saddlePrefab, "saddle digest", Mark(item), "placement digest", Mark(placement), "legacy signed", signed,
                    "bag 1", Mark(bag), "bag 2", Mark(bag2), "KT sex", zdo.GetInt(BiologyRuntime.SexKey, 0), "KT pregnancy", Mark(zdo.GetString("KT.Pregnancy.v1", "")), "KT lineage", Mark(zdo.GetString("KT.Lineage.v1", "")),
                    "KT gear", zdo.GetString("KT.Saddle.v1", ""), "KT bags", zdo.GetString("KT.Bags.v1", ""), "KT cargo", Mark(zdo.GetString("KT.CargoId.v1", "")));
                // Either the bag flag or a positive pair count marks a carrier; the row then falls
                // back to one pair if the count is missing.
                if (zdo.GetBool(LegacyGuard.MountPacks, false) || zdo.GetInt(LegacyGuard.MountPackPairs, 0) > 0)
                {
                    ++packedEquipped; Flag("equipped legacy bags", zdo.m_uid);
                    Row(text, "equipped bag carrier", zdo.m_uid, prefab, "pairs", zdo.GetInt(LegacyGuard.MountPackPairs, 1), "width", zdo.GetInt(LegacyGuard.MountPackWidth, 0), "height", zdo.GetInt(LegacyGuard.MountPackHeight, 0));
                }
                foreach ((int Hash, string Key) bagField in packedBags)
                {
                    // Each bag slot is stored as its own byte array; an empty or absent array
                    // means that slot holds nothing.
                    byte[] bagRaw = zdo.GetByteArray(bagField.Hash, null);
                    if (bagRaw == null || bagRaw.Length == 0) continue;
                    Flag("equipped cargo", zdo.m_uid);
                    // An unreadable bag is still hashed, so its raw bytes can be matched later,
                    // and its key names which slot failed.
                    if (!InventoryItems(bagRaw, out List<(int, ItemDrop.ItemData)> items)) { ++unresolvedPacks; Row(text, "unread equipped cargo", zdo.m_uid, bagField.Key, Digest(bagRaw)); continue; }
                    Row(text, "equipped cargo", zdo.m_uid, bagField.Key, items.Count, Digest(bagRaw));
                    foreach ((int, ItemDrop.ItemData) stack in items) Row(text, "cargo stack", zdo.m_uid, bagField.Key, PrefabName(stack.Item1), stack.Item2.m_stack, stack.Item2.m_quality, stack.Item2.m_durability, stack.Item2.m_customData.Count, Fingerprint(stack.Item2));
                }
                // Only objects whose prefab has a legacy name get their item data read; for others
                // itemData stays null and the block is skipped.
                byte[] itemData = Legacy(prefab) ? zdo.GetByteArray(ZDOVars.s_itemData, null) : null;
                if (itemData != null) try
                {
                    var package = new ZPackage(itemData);
                    // Here the item version is a single byte, and the same 108–110 range as
                    // InventoryItems applies; a wrong version or trailing bytes throw into the
                    // catch below.
                    int version = package.ReadByte();
                    if (version < 108 || version > 110) throw new InvalidDataException();
                    var dropped = ItemDrop.ItemData.Load(package, (Version.Item)version).Item2;
                    if (package.GetPos() != package.Size()) throw new InvalidDataException();
                    Row(text, "dropped stack", zdo.m_uid, prefab, dropped.m_stack, dropped.m_quality, dropped.m_durability, dropped.m_customData.Count, Fingerprint(dropped));
                    // A dropped stack that carries packed cargo is counted and flagged; if the
                    // cargo decodes, each packed stack gets its own row, otherwise it is hashed
                    // and flagged as unread.
                    if (dropped.m_customData.TryGetValue("zf_pack_cargo_v1", out string rawPack)) { ++packs; Flag("legacy packed cargo", zdo.m_uid); if (!UnpackCargo(rawPack, out List<(int, ItemDrop.ItemData)> packed)) { ++unresolvedPacks; Flag("unread cargo", zdo.m_uid); Row(text, "unread legacy cargo", zdo.m_uid, Digest(Encoding.UTF8.GetBytes(rawPack))); } else { Row(text, "legacy cargo", zdo.m_uid, packed.Count, Digest(Encoding.UTF8.GetBytes(rawPack))); foreach ((int, ItemDrop.ItemData) stack in packed) Row(text, "cargo stack", zdo.m_uid, PrefabName(stack.Item1), stack.Item2.m_stack, stack.Item2.m_quality, stack.Item2.m_durability, stack.Item2.m_customData.Count, Fingerprint(stack.Item2)); } }
                }
                catch (Exception) { Row(text, "unread dropped stack", zdo.m_uid, prefab, Digest(itemData)); }
                byte[] raw = StoredItems(zdo);
                if (raw != null && raw.Length != 0)
                {
                    // Each non-empty inventory is hashed before decoding, so even an unreadable
                    // one leaves an identifiable row.
                    ++inventories; Row(text, "inventory digest", zdo.m_uid, prefab, Digest(raw));
                    if (!InventoryItems(raw, out List<(int, ItemDrop.ItemData)> items))
                    { ++unreadable; Flag("unread inventory", zdo.m_uid); Row(text, "unread inventory", zdo.m_uid, prefab, raw.Length, Digest(raw)); }
                    else foreach ((int, ItemDrop.ItemData) stack in items)
                    {
                        string name = PrefabName(stack.Item1);
                        // Stacks with packed cargo are identified by object id plus grid position,
                        // so two bags in one container stay distinct.
                        if (stack.Item2.m_customData.TryGetValue("zf_pack_cargo_v1", out string rawPack)) { ++packs; Flag("legacy packed cargo", zdo.m_uid.ToString() + "/" + stack.Item2.m_gridPos); if (!UnpackCargo(rawPack, out List<(int, ItemDrop.ItemData)> packed)) { ++unresolvedPacks; Flag("unread cargo", zdo.m_uid.ToString() + "/" + stack.Item2.m_gridPos); Row(text, "unread legacy cargo", zdo.m_uid.ToString() + "/" + stack.Item2.m_gridPos, Digest(Encoding.UTF8.GetBytes(rawPack))); } else { Row(text, "legacy cargo", zdo.m_uid.ToString() + "/" + stack.Item2.m_gridPos, packed.Count, Digest(Encoding.UTF8.GetBytes(rawPack))); foreach ((int, ItemDrop.ItemData) mount in packed) Row(text, "cargo stack", zdo.m_uid.ToString() + "/" + stack.Item2.m_gridPos, PrefabName(mount.Item1), mount.Item2.m_stack, mount.Item2.m_quality, mount.Item2.m_durability, mount.Item2.m_customData.Count, Fingerprint(mount.Item2)); } }
                        // In world inventories only legacy or unresolved stacks get their own row;
                        // the missing counter counts those stacks, not containers.
                        if (Legacy(name) || name.StartsWith("unresolved#", StringComparison.Ordinal))
                        { ++missing; Flag("legacy or missing item", zdo.m_uid); Row(text, "inventory stack", zdo.m_uid, name, stack.Item2.m_stack, stack.Item2.m_quality, stack.Item2.m_durability, stack.Item2.m_customData.Count, Fingerprint(stack.Item2)); }
                    }
                }
            }
            if (player)
            {
                // Unlike world inventories, every local character stack is written, so the
                // character's full item set appears in the report.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    // A stack without a drop prefab is named "unresolved" and flagged below.
                    string name = item.m_dropPrefab ? item.m_dropPrefab.name : "unresolved";
                    if (item.m_customData.TryGetValue("zf_pack_cargo_v1", out string rawPack))
                    {
                        ++packs; Flag("legacy packed cargo", "local character/" + item.m_gridPos);
                        if (!UnpackCargo(rawPack, out List<(int, ItemDrop.ItemData)> packed))
                        {
                            ++unresolvedPacks; Flag("unread cargo", "local character/" + item.m_gridPos);
                            Row(text, "unread legacy cargo", "local character/" + item.m_gridPos, Digest(Encoding.UTF8.GetBytes(rawPack)));
                        }
                        else
                        {
                            Row(text, "legacy cargo", "local character/" + item.m_gridPos, packed.Count, Digest(Encoding.UTF8.GetBytes(rawPack)));
                            foreach ((int, ItemDrop.ItemData) mount in packed)
                                Row(text, "cargo stack", "local character/" + item.m_gridPos, PrefabName(mount.Item1), mount.Item2.m_stack, mount.Item2.m_quality, mount.Item2.m_durability, mount.Item2.m_customData.Count, Fingerprint(mount.Item2));
                        }
                    }
                    if (Legacy(name) || name == "unresolved") Flag("character legacy or missing item", name);
                    Row(text, "local character stack", name, item.m_stack, item.m_quality, item.m_durability, item.m_customData.Count, Fingerprint(item));
                }
            }
            if (player) Row(text, "local character skills", SkillArchive.Preview(player));
            // Escrow runs only on the host and receives Flag, so its findings count in the review
            // total.
            if (host) Escrow(text, Flag);

            // On a client the summary leaves out tame and inventory counts, because the world loop
            // did not run.
            summary = (host ? "World: " + tamed + " tames, " + inventories + " inventories" : "Local character only") + ". Review flags: " + flagged + ". " + string.Join(", ", counts.Select(p => p.Key + " " + p.Value));
            Row(text, "summary", "review flags", flagged);
            Row(text, "summary", "packed legacy bags", packs, "equipped carriers", packedEquipped, "unread bag payloads", unresolvedPacks);
            Row(text, "summary", "world records", existing.Count, "tamed", tamed, "legacy objects", suspicious, "native inventories", inventories, "unread inventories", unreadable, "legacy or unresolved inventory stacks", missing);
            // The coverage row states which sources the report includes for the mode it ran in.
            Row(text, "coverage", host ? "Host ZDOs in all zones; native inventory formats 108-110; local host character if present. Remote/offline characters, escrow, legacy-specific metadata, and older inventory formats require review." : "Local character only. No world or other character coverage.");
            return text.ToString();
        }
    }
}

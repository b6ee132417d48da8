/*
 * Provides three console commands and a startup hook that validate draft content against the
 * loaded game and write review files into one report folder. kt_dietpreview and kt_fitpreview each
 * check one prefab and write a single YAML draft. kt_review, and FirstCatalog when the folder has
 * a trial file but no report yet, run Review. Review checks every trial diet, every shipped mount
 * rig, the estimated rigs listed in GroundReview.txt and the variant prefabs of a fixed set of
 * families. It writes a tab-separated report plus mount drafts, every one of them with Enabled
 * false. Each YAML document is parsed again before it is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace RenbeNor {
    internal static class PackReview {
        /// <summary>
        /// Each family F matches prefabs named F_Variant_X, as defined by VariantOf, and Review
        /// writes one Mounts-F.review.yaml per family.
        /// </summary>
        private static readonly string[] VariantFamilies = { "Draugr", "Draugr_Elite", "Draugr_Ranged", "Goblin", "GoblinArcher", "GoblinShaman" };

        private static string Folder => Path.Combine(Paths.BepInExRootPath, "RenbeNor-reports", "0.7.11", "pack");

        internal static void Install() {
            // Args[0] is the command itself, so a length of 3 means exactly two arguments.
            new Terminal.ConsoleCommand("kt_dietpreview", "kt_dietpreview TargetPrefab ModelOrDiet - draft a Dordetor diet for a compatible creature", args => {
                try {
                    if (!ZNetScene.instance || args.Args.Length != 3) {
                        throw new FormatException("In a world use kt_dietpreview TargetPrefab ModelPrefab");
                    }
                    string id = args.Args[1];
                    string selected = args.Args[2];
                    if (!SafeName(id)) {
                        throw new FormatException("Use a simple prefab name.");
                    }
                    // A built-in model name is tried first. Only if none matches is the name
                    // looked up in the trial document, so a trial entry cannot shadow a built-in
                    // model.
                    TamingRules requested = Standalone.Model(selected);
                    string trialFile = Path.Combine(Folder, "Combined.trial.yaml");
                    if (requested == null && File.Exists(trialFile)) {
                        SpeciesDocument.Parse(File.ReadAllText(trialFile)).TryGetValue(selected, out requested);
                    }
                    // The null-conditional also rejects a name that neither source knows.
                    if (requested?.Policy != "enable") {
                        throw new FormatException("Choose a Dordetor diet or species such as Grazers, Deer or Goblin.");
                    }
                    GameObject target = ZNetScene.instance.GetPrefab(id);
                    // Whether the target has AnimalAI decides both how Check validates it and the
                    // PassiveAnimal flag written into the draft.
                    bool passive = target && target.GetComponent<AnimalAI>();
                    GameObject prefab = Check(id, passive);
                    if (prefab.GetComponent<Tameable>()) {
                        throw new FormatException("Already has a taming provider.");
                    }

                    Directory.CreateDirectory(Folder);
                    // A fresh cache is used, so foods are resolved against the current world for
                    // each command. A failure here throws before any file is written.
                    VerifyDiet(requested, new SpeciesRegistry.DietCache());
                    string file = Path.Combine(Folder, "Diet-" + id + ".review.yaml");
                    Plugin.WriteFile(file, DietDraft(id, requested, passive));
                    args.Context.AddString("Review only. Check progression, food and timers in " + file);
                } catch (Exception exception) {
                    args.Context.AddString(exception.Message);
                }
            });
            new Terminal.ConsoleCommand("kt_fitpreview", "kt_fitpreview Prefab Horizontal|Vertical - write a disabled ground mount draft", args => {
                try {
                    if (!ZNetScene.instance || args.Args.Length != 3) {
                        throw new FormatException("In a world use kt_fitpreview Prefab Horizontal|Vertical");
                    }
                    string id = args.Args[1];
                    var draft = Empty();
                    draft.Species.Add(id, Fit(id, args.Args[2]));
                    Write(draft, "Fit-" + id + ".review.yaml");
                    args.Context.AddString("Disabled draft saved in " + Folder);
                } catch (Exception exception) {
                    args.Context.AddString(exception.Message);
                }
            });
            new Terminal.ConsoleCommand("kt_review", "Check draft foods, creatures and ground rigs in the current pack", args => {
                try {
                    if (!ZNetScene.instance) {
                        throw new InvalidOperationException("Load a world first.");
                    }
                    args.Context.AddString(Review() + " " + Folder);
                } catch (Exception exception) {
                    args.Context.AddString(exception.Message);
                }
            });
        }

        /// <summary>
        /// Every mount draft starts disabled and empty. Callers add species keyed by prefab name,
        /// and Dictionary.Add throws on a repeated name.
        /// </summary>
        private static MountDocument Empty() => new MountDocument {
            SchemaVersion = 1,
            Enabled = false,
            IndividualOverrides = true,
            Species = new Dictionary<string, MountPlacement>()
        };

        private static void Write(MountDocument draft, string file) {
            // The encoded text is parsed again and the result discarded. Because this happens
            // before the write, an exception from Parse stops the file from being written.
            string yaml = MountDocument.Encode(draft);
            MountDocument.Parse(yaml);
            Directory.CreateDirectory(Folder);
            Plugin.WriteFile(Path.Combine(Folder, file), yaml);
        }

        private static GameObject Check(string id, bool passive = false) {
            GameObject prefab = ZNetScene.instance.GetPrefab(id);
            string error = SpeciesRegistry.ValidateCreature(prefab, passive);
            // The second test catches a prefab found for the id whose name is different. When no
            // validation error exists, that case is reported as a hash collision.
            if (error != null || prefab.name != id) {
                throw new FormatException(error ?? "prefab hash collision");
            }
            // Creatures that have Growup are rejected, so only adult prefabs reach drafts or rig
            // fitting.
            if (prefab.GetComponent<Growup>()) {
                throw new FormatException("young creature");
            }
            return prefab;
        }

        /// <summary>
        /// Ids of 1 to 100 characters made of letters, digits, '_' or '-' contain no path
        /// separators, so they can be embedded in report file names. Note that char.IsLetterOrDigit
        /// also accepts non-ASCII letters.
        /// </summary>
        internal static bool SafeName(string id) => !string.IsNullOrEmpty(id) && id.Length <= 100 && id.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');

        internal static string DietDraft(string id, TamingRules diet, bool passive = false) {
            SpeciesDocument document = new SpeciesDocument {
                SchemaVersion = 1,
                Species = new Dictionary<string, SpeciesEntry> { [id] = new SpeciesEntry { Taming = diet, PassiveAnimal = passive } }
            };
            // The serializer uses camelCase keys, leaves out null rules and emits no anchors, so
            // the text stays in the form SpeciesDocument.Parse reads back on the next line.
            string yaml = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
                .DisableAliases()
                .Build()
                .Serialize(document);
            SpeciesDocument.Parse(yaml);
            return "# Review only. No breeding or mounting changes.\n" + yaml;
        }

        private static void VerifyDiet(TamingRules rule, SpeciesRegistry.DietCache diets) {
            if (rule.Policy != "enable") {
                throw new FormatException("unchanged: " + rule.Policy);
            }
            // Both food lists must be explicit, and the wild list must resolve to at least one
            // food. The maintenance list is resolved only so that its errors surface; its result
            // is not used.
            if (rule.WildFoods == null || rule.MaintenanceFoods == null) {
                throw new FormatException("inspect native diet");
            }
            if (diets.Resolve(rule.WildFoods, null).Count == 0) {
                throw new FormatException("no explicit diet");
            }
            diets.Resolve(rule.MaintenanceFoods, null);
        }

        internal static void FirstCatalog() {
            try {
                // Runs at most once per folder in normal use: it needs a trial file and skips when
                // ReferenceChecks.tsv already exists. Errors become a warning and are not thrown.
                if (!File.Exists(Path.Combine(Folder, "Combined.trial.yaml")) || File.Exists(Path.Combine(Folder, "ReferenceChecks.tsv"))) {
                    return;
                }

                Plugin.Log.LogInfo(Review());
            } catch (Exception exception) {
                Plugin.Log.LogWarning("Pack review: " + exception.GetBaseException().Message);
            }
        }

        private static string Review() {
            if (!Directory.Exists(Folder)) {
                throw new IOException("Generate the review folder first: " + Folder);
            }

            StringBuilder results = new StringBuilder("Prefab\tCheck\tResult\n");
            int passed = 0;
            int total = 0;
            // Each call adds one report row and increments total. It increments passed only if the
            // check returns, and otherwise writes the exception message with line breaks turned
            // into spaces so the row stays one TSV line.
            void Record(string id, string kind, Action check) {
                results.Append(id).Append('\t').Append(kind).Append('\t');
                total++;
                try {
                    check();
                    passed++;
                    results.AppendLine("reference OK");
                } catch (Exception exception) {
                    results.AppendLine(exception.Message.Replace('\n', ' ').Replace('\r', ' '));
                }
            }

            var diets = new SpeciesRegistry.DietCache();
            // Only trial prefabs whose diet passed enter this set, so variant rigs are fitted only
            // for creatures with a valid diet.
            var eligible = new HashSet<string>();
            var trialDocument = SpeciesDocument.Parse(File.ReadAllText(Path.Combine(Folder, "Combined.trial.yaml")));
            foreach (var pair in trialDocument) {
                Record(pair.Key, "trial diet", () => {
                    GameObject target = ZNetScene.instance.GetPrefab(pair.Key);
                    Check(pair.Key, target && target.GetComponent<AnimalAI>());
                    VerifyDiet(pair.Value, diets);
                    eligible.Add(pair.Key);
                });
            }
            // Diet rows are all recorded first, so this snapshot splits passed into diet and rig
            // counts for the summary.
            int dietsPassed = passed;

            var mounts = Empty();
            foreach (var entry in MountDocument.Parse(MountDocument.Defaults()).Species) {
                // Shipped rigs are only checked against the prefabs. They are not copied into
                // Mounts.review.yaml.
                Record(entry.Key, "shipped rig", () => MountFit.ValidateReference(Check(entry.Key), entry.Value));
            }

            string fits = Path.Combine(Folder, "GroundReview.txt");
            if (File.Exists(fits)) {
                // Only the first 128 lines are read. A line counts only if it splits on single
                // spaces into exactly "kt_fitpreview Prefab Posture"; other lines are ignored and
                // not counted. A prefab listed twice fails its second row because Dictionary.Add
                // throws.
                foreach (string line in File.ReadLines(fits).Take(128)) {
                    string[] fields = line.Split(' ');
                    if (fields.Length == 3 && fields[0] == "kt_fitpreview") {
                        Record(fields[1], "estimated rig", () => mounts.Species.Add(fields[1], Fit(fields[1], fields[2])));
                    }
                }
            }
            // Mounts.review.yaml is written even when no estimated rig passed, in which case its
            // species map is empty.
            Write(mounts, "Mounts.review.yaml");

            foreach (string family in VariantFamilies) {
                bool Variant(string id) => VariantOf(id, family);
                var variants = Empty();
                // Each family takes at most 50 matching prefabs, in ordinal name order, and each
                // is fitted upright.
                foreach (string id in eligible.Where(Variant).OrderBy(name => name, StringComparer.Ordinal).Take(50)) {
                    Record(id, "variant rig", () => variants.Species.Add(id, Fit(id, "Vertical")));
                }
                Write(variants, "Mounts-" + family + ".review.yaml");
            }
            Plugin.WriteFile(Path.Combine(Folder, "ReferenceChecks.tsv"), results.ToString());
            // Rig totals are all rows minus the diet rows. For example, 4 trial entries with 3
            // passing, plus 2 shipped and 1 estimated rig of which 2 pass, gives "3/4 diets, 2/3
            // rigs".
            return $"Pack review: {dietsPassed}/{trialDocument.Count} diets, {passed - dietsPassed}/{total - trialDocument.Count} rigs passed reference checks. No policies applied.";
        }

        internal static bool VariantOf(string id, string family) {
            string prefix = family + "_Variant_";
            // The name needs the exact prefix, a non-empty suffix and no later underscore. With
            // family Draugr, "Draugr_Variant_Ash" matches but "Draugr_Variant_Ash_2" does not.
            // "Draugr_Elite_Variant_Ash" belongs only to Draugr_Elite.
            return SafeName(id) && id.StartsWith(prefix, StringComparison.Ordinal) && id.Length > prefix.Length && id.IndexOf('_', prefix.Length) < 0;
        }

        /// <summary>
        /// Bone names are compared case-insensitively. The first candidate in the posture's
        /// preference list that exists is returned in the list's spelling, or null if none exists.
        /// </summary>
        internal static string SelectBone(IEnumerable<string> names, bool vertical) {
            var found = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            return (vertical
                ? new[] { "Spine2", "Spine_02", "Chest", "Spine1", "Spine_01", "Spine" }
                : new[] { "Spine1", "Spine_01", "Spine2", "Spine_02", "Spine", "Chest" }).FirstOrDefault(found.Contains);
        }

        internal static MountPlacement Fit(string id, string posture) {
            if (posture != "Horizontal" && posture != "Vertical") {
                throw new FormatException("Use Horizontal or Vertical.");
            }
            // Deer is validated as a passive creature here. Every other id uses the default.
            return FitBody(Check(id, id == "Deer"), posture, false);
        }

        internal static MountPlacement FitBody(GameObject obj, string posture, bool nativeSource) {
            Character creature = obj.GetComponent<Character>();
            Tameable native = obj.GetComponent<Tameable>();
            // With nativeSource false, a Tameable saddle or any Sadle in the children, including
            // inactive ones, rejects the prefab.
            if (!creature || !obj.GetComponent<BaseAI>() || creature.m_flying || obj.GetComponent<BaseAI>().m_randomFly
                || (!nativeSource && ((native && native.m_saddle) || obj.GetComponentInChildren<Sadle>(true)))) {
                throw new FormatException("Flight or existing saddle provider.");
            }
            CapsuleCollider collider = obj.GetComponent<CapsuleCollider>();
            if (!collider) {
                throw new FormatException("Missing body capsule.");
            }
            bool vertical = posture == "Vertical";
            Transform root = obj.transform;
            // Candidate bones come only from skinned meshes under this object. Distinct keeps a
            // bone shared by several meshes from counting twice in the ambiguity test.
            Transform[] bones = obj.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .SelectMany(s => s.bones)
                .Where(b => b && b.IsChildOf(root))
                .Distinct()
                .ToArray();
            string chosen = SelectBone(bones.Select(b => b.name), vertical);
            Transform[] spines = bones.Where(b => string.Equals(b.name, chosen, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (chosen == null || spines.Length != 1) {
                throw new FormatException("Missing or ambiguous spine. Fit manually.");
            }
            Transform spine = spines[0];
            // Upright bodies measure clearance along local -Z; level bodies measure along local
            // +Y.
            Vector3 up = vertical ? Vector3.back : Vector3.up;
            // Capsule direction 1 is the Y axis and 2 is the Z axis. When the capsule lies along
            // the measuring axis, its extent there is the larger of radius and half height;
            // otherwise it is the radius.
            float radius = collider.direction == (vertical ? 2 : 1)
                ? Mathf.Max(collider.radius, collider.height * .5f)
                : collider.radius;
            // The capsule's outer point along the axis, less the spine position, projected on that
            // axis. For a level body with direction 2, radius 0.5, center (0,1,0), an unrotated
            // root at the origin and the spine at height 1.2: (0,1.5,0) minus (0,1.2,0) gives a
            // distance of 0.3.
            float distance = Vector3.Dot(root.TransformPoint(collider.center + up * radius) - spine.position, root.rotation * up);
            // The negated test also rejects NaN. With distance 0.3 the saddle is placed at
            // (0,0.3,0) and the seat 0.17 higher at (0,0.47,0).
            if (!(distance > 0 && distance <= 2f)) {
                throw new FormatException("Uncertain body clearance. Fit manually.");
            }

            // Upright offsets go along -Z to match the measuring axis used above.
            float[] Offset(float value) => vertical ? new[] { 0f, 0f, -value } : new[] { 0f, value, 0f };
            var placement = new MountPlacement {
                Bone = "@" + spine.name,
                Posture = posture,
                Pose = vertical ? "attach_chair" : "native",
                Saddle = Offset(distance),
                Seat = Offset(distance + .17f),
                CargoRows = 0
            };
            if (vertical) {
                placement.Interaction = new[] { 0f, 1f, -distance };
            }
            // The placement's own checks run first, then it is checked against the actual prefab.
            // Either one can throw, so no placement is returned unchecked.
            placement.Validate();
            MountFit.ValidateReference(obj, placement);
            return placement;
        }
    }
}

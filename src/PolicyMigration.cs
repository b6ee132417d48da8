/*
 * Copies selected species' legacy taming timers into a YAML species policy in two steps. Prepare
 * reads both files, refuses aliases and ambiguous or group-derived entries, and rewrites each
 * chosen species' taming mapping. It then writes a new bundle directory holding the original
 * bytes, the candidate bytes and a journal of SHA-256 hashes plus tab-separated change rows.
 * Commit checks the bundle against its journal, takes a lock beside the policy, and swaps in the
 * candidate or the original only when the current file matches the opposite revision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace RenbeNor
{
    internal static class PolicyMigration
    {
        /// <summary>
        /// Yields uppercase hex with the dashes removed; the journal stores this exact form and
        /// Commit compares strings, so both sides must hash the same way.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        private static byte[] Bytes(string path)
        {
            // The size is checked before reading so an oversized file is refused without being
            // loaded; 1048576 bytes is one MiB.
            if (new FileInfo(path).Length > 1048576)
                throw new InvalidDataException("Policy input exceeds one MiB.");
            return File.ReadAllBytes(path);
        }

        private static string Utf8(byte[] bytes)
        {
            // The throwing UTF8Encoding makes invalid byte sequences raise instead of being
            // replaced, and a leading byte order mark selects the encoding and is not part of the
            // text.
            using (var reader = new StreamReader(new MemoryStream(bytes),
                new UTF8Encoding(false, true), true))
                return reader.ReadToEnd();
        }

        private static void New(string path, byte[] bytes)
        {
            // CreateNew throws if the file exists, so nothing is overwritten, and Flush(true)
            // pushes the bytes to disk before the Move or Replace that follows.
            using (var stream = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        internal static string Prepare(string legacy, string policy,
            string bundle, string[] species)
        {
            // The bundle path must not exist yet, so an earlier bundle is never mixed with a new
            // one.
            if (Directory.Exists(bundle) || File.Exists(bundle))
                throw new IOException("Choose a new review bundle directory.");
            var ids = new HashSet<string>(species, StringComparer.Ordinal);
            // A repeated id makes the set smaller than the array, e.g. {"wolf","wolf"} gives 1
            // against 2 and is refused.
            if (ids.Count == 0 || ids.Count != species.Length || ids.Any(string.IsNullOrWhiteSpace))
                throw new InvalidDataException("Select unique, explicit species IDs.");

            // The same byte arrays are parsed and later hashed, so the journal hashes describe
            // exactly what was read.
            var before = Bytes(policy);
            var legacyBytes = Bytes(legacy);
            var policyText = Utf8(before);
            SpeciesDocument.Parse(policyText);
            // The event parser is used because the loaded model resolves an alias to the anchored
            // node itself; editing that shared node for one species would change every place that
            // references it.
            var scanner = new YamlDotNet.Core.Parser(new StringReader(policyText));
            while (scanner.MoveNext())
            {
                if (scanner.Current is AnchorAlias)
                    throw new InvalidDataException("Expand aliases in the copied policy before preparing a species-specific edit.");
            }
            // Duplicate key checking makes a repeated legacy key an error instead of letting the
            // last one win.
            var configured = new DeserializerBuilder()
                .WithDuplicateKeyChecking()
                .Build()
                .Deserialize<System.Collections.Generic.Dictionary<string,
                    System.Collections.Generic.Dictionary<string, object>>>(Utf8(legacyBytes));
            var stream = new YamlStream();
            stream.Load(new StringReader(policyText));
            // Single() demands exactly one YAML document, and the casts throw if the root or
            // "species" is not a mapping.
            var root = (YamlMappingNode)stream.Documents.Single().RootNode;
            var entries = (YamlMappingNode)root.Children[new YamlScalarNode("species")];
            var changed = new StringBuilder();
            // Ordinal order keeps the change rows stable whatever order the ids were given in.
            foreach (var id in ids.OrderBy(s => s, StringComparer.Ordinal))
            {
                // A legacy key may name several comma-separated ids, e.g. "wolf, boar" matches
                // "boar" after trimming; "group_" keys are skipped, and exactly one match is
                // required.
                var source = configured.Where(pair =>
                    !pair.Key.StartsWith("group_", StringComparison.Ordinal) &&
                    pair.Key.Split(',').Any(key => key.Trim() == id)).ToArray();
                YamlNode node;
                // target stays null for zero or several legacy matches, a null legacy value, no
                // policy entry, or a policy entry that is not a mapping.
                var target = source.Length == 1 && source[0].Value != null &&
                    entries.Children.TryGetValue(new YamlScalarNode(id), out node)
                        ? node as YamlMappingNode : null;
                if (target == null) throw new InvalidDataException(
                    "Both files must contain one explicit reviewed entry for " + id);
                YamlNode taming;
                if (!target.Children.TryGetValue(new YamlScalarNode("taming"), out taming))
                    target.Add("taming", taming = new YamlMappingNode());
                var tamer = taming as YamlMappingNode;
                if (tamer == null) throw new InvalidDataException("Invalid target taming entry.");
                // changes counts timers found even when unchanged, so matching values pass while a
                // species with none of the three keys fails.
                int changes = 0;
                foreach (var pair in timers)
                {
                    object value;
                    if (!source[0].Value.TryGetValue(pair.legacy, out value)) continue;
                    var text = value as string;
                    float seconds;
                    // The !(seconds > 0f) form also rejects NaN, because every comparison with NaN
                    // is false.
                    if (text == null || !float.TryParse(text, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out seconds) || !(seconds > 0f) ||
                        float.IsInfinity(seconds))
                        throw new InvalidDataException("Invalid " + pair.legacy + " on " + id);
                    changes++;
                    // The "R" format normalises the text, e.g. legacy "30.0" becomes "30" and then
                    // equals an existing "30", so no row is written.
                    text = seconds.ToString("R", CultureInfo.InvariantCulture);
                    YamlNode existing;
                    var old = tamer.Children.TryGetValue(new YamlScalarNode(pair.timer), out existing)
                        ? ((YamlScalarNode)existing).Value : "(inherited)";
                    if (old == text) continue;
                    changed.AppendLine(id + "\t" + pair.timer + "\t" + old + "\t" + text);
                    tamer.Children[new YamlScalarNode(pair.timer)] = new YamlScalarNode(text);
                }
                if (changes == 0) throw new InvalidDataException(
                    id + " has no explicit legacy timer. Group-derived values require review.");
            }

                // With no changes, after is the same array as before, so both journal hashes match
                // and Commit reports the target already at either revision.
                var after = before;
                if (changed.Length != 0)
                {
                    using (var output = new StringWriter(CultureInfo.InvariantCulture))
                    {
                        // The rewritten text is validated again before use, so the candidate
                        // cannot break the policy schema.
                        stream.Save(output, false);
                        var text = output.ToString();
                        SpeciesDocument.Parse(text);
                        after = new UTF8Encoding(false).GetBytes(text);
                    }
                }
                var path = Path.GetFullPath(bundle);
                // Files go into a uniquely named sibling directory that is moved into place, so
                // the bundle path appears only after all three files are written and flushed.
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                Directory.CreateDirectory(temp);
                New(Path.Combine(temp, "before.yaml"), before);
                New(Path.Combine(temp, "after.yaml"), after);
                New(Path.Combine(temp, "journal.tsv"),
                    new UTF8Encoding(false).GetBytes("KT policy migration v1\n" +
                        Hash(before) + "\n" + Hash(after) + "\n" + Hash(legacyBytes) + "\n" +
                        changed));
                Directory.Move(temp, path);
            return changed.Length == 0
                ? "Selected timers already match."
                : changed.ToString().TrimEnd();
        }

        internal static string Commit(string policy, string bundle, bool rollback)
        {
            var journal = File.ReadAllLines(Path.Combine(bundle, "journal.tsv"));
            // At least the header and the three hash lines must be present.
            if (journal.Length < 4 || journal[0] != "KT policy migration v1")
                throw new InvalidDataException("Unsupported journal.");
            var before = Bytes(Path.Combine(bundle, "before.yaml"));
            var after = Bytes(Path.Combine(bundle, "after.yaml"));
            // Bundle files edited after Prepare no longer match their recorded hashes and are
            // refused.
            if (Hash(before) != journal[1] || Hash(after) != journal[2])
                throw new InvalidDataException("Bundle input or candidate changed.");
            SpeciesDocument.Parse(Utf8(after));
            SpeciesDocument.Parse(Utf8(before));
            var target = Path.GetFullPath(policy);
            // FileShare.None makes a second Commit on the same policy fail while this one holds
            // the lock file, and DeleteOnClose removes it afterwards.
            using (new FileStream(target + ".kt-migration.lock", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                var actual = Hash(Bytes(target));
                var wanted = rollback ? journal[1] : journal[2];
                if (actual == wanted) return "Already at the requested revision.";
                if (actual != (rollback ? journal[2] : journal[1]))
                    throw new InvalidDataException("Target changed since the preview. Prepare a new bundle.");
                var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    New(temp, rollback ? before : after);
                    // The new content is fully written beside the target and swapped in by
                    // File.Replace; the finally removes the temporary file if it is still there.
                    File.Replace(temp, target, null);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                return rollback ? "Original policy restored." : "Reviewed timers applied.";
            }
        }

        /// <summary>
        /// Maps each legacy key to its field in the policy's taming mapping; the order sets the
        /// order of change rows within a species.
        /// </summary>
        private static readonly (string legacy, string timer)[] timers =
        {
            ("tamingTime", "durationSeconds"), ("fedDuration", "fedSeconds"),
            ("consumeSearchInterval", "searchIntervalSeconds")
        };
    }
}

/*
 * Carries two specific skill entries from a character's loaded skill data into its next save when
 * that save leaves them out. When skills load, Read copies those entries from the incoming package
 * into a table keyed by the Skills instance. After skills save, AppendDormant appends any kept
 * entry the save did not write, except the active provider's id, and raises the stored count.
 * Preview saves to a scratch package and reports what the save would contain.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RenbeNor;

internal static class SkillArchive
{
    /// <summary>
    /// Weak keys let a Skills instance be collected along with its records, and each load replaces
    /// the entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Skills, Dictionary<int, Record>> loaded = new();

    internal readonly struct Record
    {
        internal readonly int Id;
        internal readonly float Level, Accumulator;
        internal Record(int id, float level, float accumulator)
        { Id = id; Level = level; Accumulator = accumulator; }
    }

    /// <summary>
    /// Returns null for an unknown version or for a count larger than the remaining bytes could
    /// hold (8 bytes per entry in version 1, 12 in version 2). Only the ids SkillProvider.BesSkill
    /// and SkillProvider.DordetorSkill are kept. The read position is restored in every case,
    /// including exceptions.
    /// </summary>
    internal static Dictionary<int, Record> Read(ZPackage data)
    {
        int origin = data.GetPos();
        try
        {
            int version = data.ReadInt();
            if (version is not (1 or 2)) return null;
            int count = data.ReadInt();
            const int dormant = 4 + 4, active = dormant + 4;
            if (count < 0 || count > (data.Size() - data.GetPos()) / (version == 1 ? dormant : active))
                return null;
            var records = new Dictionary<int, Record>(2);
            for (int i = 0; i < count; i++)
            {
                int id = data.ReadInt();
                float first = data.ReadSingle(), second = version == 2 ? data.ReadSingle() : 0;
                if (id is SkillProvider.BesSkill or SkillProvider.DordetorSkill)
                    records[id] = new Record(id, first, second);
            }
            return records;
        }
        finally { data.SetPos(origin); }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.Load), typeof(ZPackage))]
    internal static class Load
    {
        private static void Prefix(Skills __instance, ZPackage __0)
        {
            loaded.Remove(__instance);
            Dictionary<int, Record> records = Read(__0);
            if (records != null) loaded.Add(__instance, records);
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.Save), typeof(ZPackage))]
    internal static class Save
    {
        /// <summary>
        /// Remembers where the skills block starts in the package.
        /// </summary>
        private static void Prefix(ZPackage __0, out int __state) => __state = __0.GetPos();

        /// <summary>
        /// Runs after other postfixes so the block is checked in its final form.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Skills __instance, ZPackage __0, int __state)
        {
            if (!loaded.TryGetValue(__instance, out Dictionary<int, Record> records) || records.Count == 0) return;
            AppendDormant(__0, __state, records, SkillProvider.Id);
        }
    }

    /// <summary>
    /// Acts only when the block from start to end is version 2 and holds exactly count entries of
    /// 12 bytes; otherwise the package is left as it was. Always ends positioned after the last
    /// written byte.
    /// </summary>
    internal static void AppendDormant(ZPackage packet, int start, Dictionary<int, Record> saved, int active)
    {
        int end = packet.GetPos();
        packet.SetPos(start);
        try
        {
            if (packet.ReadInt() != 2) return;
            int count = packet.ReadInt();
            // Long arithmetic keeps a huge count from overflowing the size check.
            if (count < 0 || end - packet.GetPos() != count * 4L * 3) return;
            packet.SetPos(start);
            Dictionary<int, Record> produced = Read(packet);
            if (produced == null) return;
            packet.SetPos(end);
            int added = 0;
            foreach (KeyValuePair<int, Record> item in saved)
            {
                // Entries the save already wrote, and the active provider's id, are not appended
                // again.
                if (item.Key == active || produced.ContainsKey(item.Key)) continue;
                Record record = item.Value;
                packet.Write(record.Id); packet.Write(record.Level); packet.Write(record.Accumulator);
                added++;
            }
            if (added == 0) return;
            end = packet.GetPos();
            packet.SetPos(start + 4);
            // Example: a save with 3 entries plus 2 appended has the count at start + 4 rewritten
            // to 5.
            packet.Write(count + added);
        }
        finally { packet.SetPos(end); }
    }

    internal static string Preview(Player player)
    {
        if (!player) return "Select a character first.";
        var packet = new ZPackage();
        // Saving into a new package leaves the player's real save data untouched.
        player.GetSkills().Save(packet);
        packet.SetPos(0);
        var records = Read(packet);
        string Text(int id) => records != null && records.TryGetValue(id, out Record record)
            ? $"{record.Level.ToString("R", CultureInfo.InvariantCulture)} level, {record.Accumulator.ToString("R", CultureInfo.InvariantCulture)} accumulated XP"
            : "no saved entry";
        return $"Provider {SkillProvider.Name}. BES {Text(SkillProvider.BesSkill)}. Dordetor {Text(SkillProvider.DordetorSkill)}.";
    }
}

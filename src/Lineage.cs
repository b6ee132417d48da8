/*
 * Packs one offspring ancestry record into a base64 ZPackage string and reads it back under strict
 * validation. TryRead accepts only version 1 data for the given world, and it returns false rather
 * than throwing on the expected parse errors. Individual makes a per-offspring copy whose token
 * and sex come from the shared token's bytes. Output picks the prefab name for a life stage.
 */
using System;
using System.IO;

namespace RenbeNor;

internal sealed class Lineage
{
    internal const string ItemKey = "RenbeNor.Lineage.v1";
    internal const int MaxEncoded = 8192;

    internal long World;
    internal string Token, Species, Child, Adult;
    internal ZDOID Mother, Father;
    internal int Level, Count;
    internal float Incubation, Growth;
    internal float MaleChance = .5f;
    internal string Traits = "";
    internal bool Egg;
    internal BiologicalSex Sex;

    // v1: version, world, token, parent ZDOIDs, ids, egg flag, count, level, sex,
    // incubation, growth, MaleChance and traits.
    internal string Encode()
    {
        var p = new ZPackage();
        // TryRead reads these fields by position after checking the leading 1, so its read order
        // must match this write order exactly.
        p.Write(1); p.Write(World); p.Write(Token); p.Write(Mother); p.Write(Father);
        p.Write(Species); p.Write(Child); p.Write(Adult); p.Write(Egg); p.Write(Count);
        p.Write(Level); p.Write((int)Sex); p.Write(Incubation); p.Write(Growth);
        p.Write(MaleChance);
        p.Write(Traits);
        return p.GetBase64();
    }

    internal static bool TryRead(string? text, long world, out Lineage? value)
    {
        value = null;
        if (string.IsNullOrEmpty(text) || text.Length > MaxEncoded) return false;
        try
        {
            var p = new ZPackage(text);
            // The stored world is compared before any field is read, so records from another world
            // are rejected.
            if (p.ReadInt() != 1 || p.ReadLong() != world) return false;
            var r = new Lineage
            {
                World = world,
                Token = p.ReadString(),
                Mother = p.ReadZDOID(),
                Father = p.ReadZDOID(),
                Species = p.ReadString(),
                Child = p.ReadString(),
                Adult = p.ReadString(),
                Egg = p.ReadBool(),
                Count = p.ReadInt(),
                Level = p.ReadInt(),
                Sex = (BiologicalSex)p.ReadInt(),
                Incubation = p.ReadSingle(),
                Growth = p.ReadSingle(),
                MaleChance = p.ReadSingle(),
                Traits = p.ReadString()
            };
            // The position check rejects trailing bytes. The other checks require 1–8 offspring, a
            // positive level, non-empty and distinct parents, Male or Female only, at most 2048
            // trait characters, and incubation and growth in (0, 31536000]. Because the
            // comparisons are negated, NaN also fails.
            if (p.GetPos() != p.Size() || !Guid.TryParseExact(r.Token, "N", out _) ||
                r.Count is < 1 or > 8 ||
                !(r.MaleChance >= 0f && r.MaleChance <= 1f) ||
                r.Level <= 0 ||
                r.Mother == ZDOID.None || r.Father == ZDOID.None ||
                r.Mother == r.Father || r.Sex is not (BiologicalSex.Male or BiologicalSex.Female) ||
                r.Traits.Length > 2048 ||
                !(r.Incubation > 0f && r.Incubation <= 31536000f) ||
                !(r.Growth > 0f && r.Growth <= 31536000f) ||
                !Name(r.Species) || !Name(r.Child) || !Name(r.Adult))
                return false;
            value = r;
            return true;
        }
        catch (Exception e) when (e is FormatException or IOException or ArgumentException or OverflowException)
        {
            return false;
        }
    }

    private static bool Name(string? id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 100;

    internal Lineage Individual(int index)
    {
        // The uint cast makes negative indexes fail the same check as indexes at or above Count.
        if ((uint)index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
        var r = (Lineage)MemberwiseClone();
        var bytes = Guid.ParseExact(Token, "N").ToByteArray();
        // XOR on the last byte gives each offspring a distinct token. For example, index 0 keeps
        // the shared token, while index 3 flips the low two bits of byte 15.
        bytes[15] ^= (byte)index;
        r.Token = new Guid(bytes).ToString("N");
        // Sex is drawn from MaleChance, the world and the altered token bytes, not copied from the
        // record.
        r.Sex = BiologyProfile.Choose(SexMode.MaleFemale, MaleChance, World,
            BitConverter.ToInt64(bytes, 0), BitConverter.ToUInt32(bytes, 12));
        return r;
    }

    internal string Output(LifeStage stage) => stage switch
    {
        LifeStage.Growth => Adult,
        LifeStage.Birth when Egg => "Dordetor_NeckEgg",
        _ => Child,
    };
}

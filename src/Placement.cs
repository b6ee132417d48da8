/*
 * Holds one species' rider and cargo placement with defaults and range checks, plus the host mount
 * document that parses YAML and validates every section before it is returned. Parse rejects
 * oversized or empty text, then checks the schema version, riding policy, summon sources, optional
 * handling overrides and each species key, and finally calls Validate on every placement. Decode
 * and Resolve let a per-creature YAML string replace a species placement, but only when its
 * posture matches. Encode uses the same camel-case convention as the reader, so serialized text
 * can be compared to detect unchanged placements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
namespace RenbeNor;
/// <summary>Per-species rider and cargo placement.</summary>
public sealed class MountPlacement
{
    public string Posture { get; set; } = "Horizontal";
    public string Pose { get; set; } = "attach_chair";
    public string Bone { get; set; }
    public float[] Saddle { get; set; } = [0f, .2f, 0f];
    public float[] Rotation { get; set; } = new float[3];
    public float[] Scale { get; set; } = [1f, 1f, 1f];
    public float[] Seat { get; set; } = [0f, .37f, 0f];
    public float[] SeatRotation { get; set; } = new float[3];
    public float[] Interaction { get; set; } = [.45f, .8f, 0f];
    public float[] Bounds { get; set; } = [.65f, .5f, .75f];
    public float[] Exit { get; set; } = [1.4f, 0f, 0f];
    public float[] Cargo { get; set; } = [0f, .1f, -.4f];
    public int CargoRows { get; set; } = 2;
    public float Clearance { get; set; } = .36f;
    public float MinHeight { get; set; } = .55f;
    public float MaxHeight { get; set; } = 4.5f;
    /// <summary>
    /// The order is part of the range rules: Low and High pick limits by index, so 1 (Rotation) and
    /// 4 (SeatRotation) take ±180, 2 (Scale) and 6 (Bounds) take 0.05 to 4, and all others take ±8.
    /// A new array is built on each read.
    /// </summary>
    internal float[][] Vectors => new[] { Saddle, Rotation, Scale, Seat, SeatRotation, Interaction, Bounds, Exit, Cargo };
    internal static Vector3 Vec(float[] a) => new(a[0], a[1], a[2]);
    /// <summary>
    /// The check is written as a negated conjunction so that NaN, which fails every comparison, is
    /// rejected as well.
    /// </summary>
    internal static void Range(float v, float lo, float hi) { if (!(v>=lo && v<=hi)) throw new FormatException("Placement value outside its permitted range."); }
    internal void Validate()
    {
        if (Posture != "Horizontal" && Posture != "Vertical" && Posture != "Custom") throw new FormatException("Invalid mount posture.");
        if (Pose != "attach_chair" && Pose != "native") throw new FormatException("Unknown rider pose.");
        // Bone has no default, so a placement that leaves it out fails here. The remaining tests
        // bar control characters, "..", and leading, trailing or doubled slashes in the path.
        if (string.IsNullOrWhiteSpace(Bone) || Bone.Length>180 || Bone.Any(char.IsControl) || Bone.Contains("..") ||
            Bone.StartsWith("/") || Bone.EndsWith("/") || Bone.Contains("//") || Bone == "@")
            throw new FormatException("Invalid attachment path.");
        for (var index=0;index<Vectors.Length;index++)
        { var vector=Vectors[index]; if (vector == null || vector.Length != 3) throw new FormatException("Expected three placement coordinates.");
          foreach(var component in vector) Range(component, Low(index), High(index)); }
        // The integer CargoRows is widened to float, so any row count from 0 to 4 is allowed.
        Range(CargoRows, 0f, 4f); Range(Clearance, .25f, .8f);
        // MinHeight is checked first because MaxHeight's lower bound depends on it. With MinHeight
        // .55, MaxHeight must be at least .6.
        Range(MinHeight, .3f, 10f); Range(MaxHeight, MinHeight + .05f, 12f);
        // Only the horizontal distance counts, and Y is ignored. The default [1.4,0,0] gives 1.96
        // and passes, while [0.3,0,0.3] gives 0.18, which is under .25 (0.5 squared) and fails.
        if (Exit[0]*Exit[0] + Exit[2]*Exit[2] < .25f) throw new FormatException("Exit must be at least half a metre from the centre.");
    }
    internal static float Low(int i) => i is 1 or 4 ? -180f : i is 2 or 6 ? .05f : -8f;
    internal static float High(int i) => i is 1 or 4 ? 180f : i is 2 or 6 ? 4f : 8f;
}

/// <summary>Validated mount configuration document.</summary>
public sealed class MountDocument
{
    public int SchemaVersion { get; set; }
    public bool Enabled { get; set; }
    public bool IndividualOverrides { get; set; }
    public Dictionary<string, MountPlacement> Species { get; set; }
    public RidingPolicy Riding { get; set; } = new();
    public Dictionary<string, string> SummonSources { get; set; } = new();
    public Dictionary<string, RideStats> Handling { get; set; }
    /// <summary>
    /// Duplicate keys in the YAML throw instead of letting the later one win. Property names map to
    /// camel case, so CargoRows is read as cargoRows.
    /// </summary>
    private static readonly IDeserializer reader = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).WithDuplicateKeyChecking().Build();
    /// <summary>
    /// Repeated object references are written out in full rather than as YAML anchors and aliases.
    /// </summary>
    private static readonly ISerializer writer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance).DisableAliases().Build();

    internal static MountDocument Parse(string yaml)
    {
        // Both limits apply: 196608 characters and 262144 UTF-8 bytes. Multi-byte text can pass
        // the first limit and still fail the second.
        if (string.IsNullOrWhiteSpace(yaml) || yaml.Length > 196608 || System.Text.Encoding.UTF8.GetByteCount(yaml)>262144)
            throw new FormatException("Mounts.yaml exceeds the mount policy size limit or is empty.");
        var document = reader.Deserialize<MountDocument>(yaml);
        // A null result gives null?.SchemaVersion, which is not equal to 1, so empty YAML also
        // throws here.
        if (document?.SchemaVersion != 1 || document.Species == null || document.Species.Count > 256)
            throw new FormatException("Invalid mount profile schema.");
        if (document.Riding == null || !document.Riding.Valid()) throw new FormatException("Invalid riding policy.");
        // SummonSources has a default, but an explicit null in the YAML replaces it and is
        // rejected.
        if (document.SummonSources == null || document.SummonSources.Count > 256 ||
            document.SummonSources.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 100 ||
                                               string.IsNullOrWhiteSpace(pair.Value) || pair.Value.Length > 100))
            throw new FormatException("Invalid summon source.");
        // Handling is optional: null skips these checks entirely.
        if (document.Handling != null)
        {
            if (document.Handling.Count > 256) throw new FormatException("Too many riding overrides.");
            foreach (var pair in document.Handling)
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 100 || pair.Value == null || !pair.Value.Valid())
                    throw new FormatException("Invalid riding stats for " + pair.Key);
        }
        foreach (var pair in document.Species)
        {
            // All() is true on an empty key, so the separate Length==0 test is what rejects "".
            if (pair.Key.Length>100 || !pair.Key.All(c=>char.IsLetterOrDigit(c)||c=='_'||c=='-') || pair.Key.Length==0 || pair.Value==null)
                throw new FormatException("Invalid mount species.");
            pair.Value.Validate();
        }
        return document;
    }

    /// <summary>
    /// Returns the species placement when overrides are disabled or no per-creature text is stored.
    /// Otherwise the decoded override must keep the species posture.
    /// </summary>
    internal static MountPlacement Resolve(MountPlacement basic, string individual, bool enabled)
    {
        if (!enabled || string.IsNullOrEmpty(individual)) return basic;
        var placement=Decode(individual);
        if (placement.Posture != basic.Posture) throw new FormatException("Individual posture must match its species.");
        return placement;
    }
    internal static string Encode(object value) => writer.Serialize(value);

    internal static MountPlacement Decode(string text)
    {
        // 4096 is the same limit the per-creature edit path applies to raw text.
        if (string.IsNullOrEmpty(text) || text.Length>4096) throw new FormatException("Invalid placement size.");
        var placement=reader.Deserialize<MountPlacement>(text); if (placement == null) throw new FormatException("Empty placement."); placement.Validate(); return placement;
    }

    /// <summary>
    /// Reads the embedded default Mounts.yaml. It is used to seed a missing host file and as the
    /// fallback when loading fails.
    /// </summary>
    internal static string Defaults()
    {
        using(var stream=typeof(MountDocument).Assembly.GetManifestResourceStream("RenbeNor.Mounts.yaml"))
        using(var reader=new System.IO.StreamReader(stream)) return reader.ReadToEnd();
    }
}

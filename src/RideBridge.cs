/*
 * The riding bridge between a mount's saved riding data and the ride. Each mount carries an
 * aptitude seed under KT.RideAptitude.v1; Resolve rolls it through the riding policy into the
 * mount's stats (RidingPolicy, RidingResult). With the companion add-on, Bind takes the
 * riding-progress delegates from its bridge type; without it Practice, Distance and Revision stay
 * null, so RideTraining gathers no progress and the result rests on the seed and gear alone.
 * Ensure gives a tame its seed, and MarkGrowth and Growth carry it onto the grown creature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace RenbeNor
{
    internal static class RideBridge
    {
        internal const string Aptitude = "KT.RideAptitude.v1";
        /// <summary>Practice(data, landed jumps, swim cm); Distance(data, cm, flush) -> accepted; Revision(data).</summary>
        internal static Action<ZDO, int, int> Practice;
        internal static Func<ZDO, int, bool, bool> Distance;
        internal static Func<ZDO, int> Revision;
        private static Func<ZDO, bool> blocked;

        /// <summary>The riding policy in force: the loaded Mounts.yaml's, else the defaults.</summary>
        internal static RidingPolicy Rules => MountRuntime.Policy?.Riding ?? RidingPolicy.Default;

        /// <summary>
        /// Binds the add-on's riding-progress methods. A missing method leaves every delegate
        /// null and returns false, so the standalone path stays in force.
        /// </summary>
        internal static bool Bind(Type bridge)
        {
            T E<T>(string name) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), bridge.GetMethod(name));
            try
            {
                Practice = E<Action<ZDO, int, int>>("RidePracticeV1");
                Distance = E<Func<ZDO, int, bool, bool>>("RideDistanceV1");
                Revision = E<Func<ZDO, int>>("RideRevisionV1");
                blocked = E<Func<ZDO, bool>>("RideBlockedV1");
                return true;
            }
            catch (Exception e)
            {
                Practice = null; Distance = null; Revision = null; blocked = null;
                Plugin.Log.LogWarning("Riding progress bridge unavailable: " + e.Message);
                return false;
            }
        }

        internal static bool Blocked(ZDO data) => data == null || blocked?.Invoke(data) == true;

        internal static void InstallAptitudes() =>
            Plugin.Log.LogInfo(Practice == null ? "Riding aptitudes: standalone seeds, no progress bridge." : "Riding aptitudes: companion progress bridge.");

        /// <summary>
        /// The owner of a tame without a seed writes one. A creature tamed just now always gets a
        /// fresh seed; one tamed before gets a seed only when the policy's Legacy is GenerateOnce,
        /// and otherwise stays neutral.
        /// </summary>
        internal static void Ensure(Character c, bool tamed = false)
        {
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            ZDO data = view && view.IsValid() ? view.GetZDO() : null;
            if (data == null || !data.IsOwner() || (!c.IsTamed() && !MountIdentity.Managed(data)) ||
                data.GetString(Aptitude).Length != 0) return;
            if (tamed || Rules.Legacy == "GenerateOnce") data.Set(Aptitude, Guid.NewGuid().ToString("N"));
        }

        internal static RidingResult Resolve(string species, string posture, ZDO data, string item, RiderProfile rider, bool inspect = false) =>
            new(RideStats.Resolve(MountRuntime.Policy ?? new MountDocument(), species, posture), RideMobility.Species(species), Rules,
                RidingPolicy.Roll(data?.GetString(Aptitude)), new float[12], item, inspect, species, rider);

        internal static void Dump(Character body, Terminal context)
        {
            GroundMount m = MountRuntime.Known(body);
            if (m?.Data == null) { context.AddString("No managed mount under the crosshair or ridden."); return; }
            m.Profile(out MountPlacement placement);
            string seed = m.Data.GetString(Aptitude);
            RidingResult r = Resolve(m.Species, placement?.Posture ?? "Horizontal", m.Data, m.Data.GetString(GroundMount.Gear),
                RiderProfile.Read(Player.m_localPlayer), true);
            context.AddString($"{m.Species}: owner {m.Data.GetOwner()}{(m.Data.IsOwner() ? " (here)" : "")}, aptitude {(seed.Length == 0 ? "neutral" : seed)}, " +
                $"rider {r.Curve.Rider.Label}, family {r.Curve.Family}, {r.Curve.Reference}");
            foreach (string[] row in r.Rows) context.AddString(string.Join(" | ", row));
            context.AddString($"{r.Advantages}. Stamina run x{r.Run:0.###}, swim x{r.Swim:0.###}, regen x{r.Regen:0.###}, jump {r.JumpFraction:0.#%}");
            context.AddString($"Riding progress: {RideTraining.Pending} cm pending, last accepted {RideTraining.LastAccepted} cm, {RideTraining.Diagnostic}");
        }

        /// <summary>The loaded ground profiles as a handling section that Mounts.yaml accepts for calibration.</summary>
        internal static string Export(IEnumerable<GroundMount> mounts)
        {
            if (ZNet.instance && !ZNet.instance.IsServer()) return "Host only.";
            var rows = new SortedDictionary<string, RideStats>(StringComparer.Ordinal);
            foreach (GroundMount m in mounts)
                if (m.Profile(out MountPlacement p)) rows[m.Species] = RideStats.Resolve(MountRuntime.Policy, m.Species, p.Posture);
            if (rows.Count == 0) return "No loaded ground mounts.";
            return new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance)
                .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull).Build()
                .Serialize(new Dictionary<string, object> { ["handling"] = rows });
        }

        internal static void ClearSession() => RideTraining.End();

        /// <summary>Ends the dying mount's tracked ride first, so its progress is flushed before the gear drops.</summary>
        internal static void BeforeDrop(Character body) { if (RideHandling.Current?.Body == body) RideTraining.End(); }

        /// <summary>Decodes the gear stored in a slot, or null when the slot is empty or unreadable.</summary>
        internal static ItemDrop.ItemData ReadItem(ZDO data, string slot)
        {
            ItemDrop template = MountEquipment.Item(data.GetString(slot));
            if (!template) return null;
            ItemDrop.ItemData item = template.m_itemData.Clone();
            item.m_dropPrefab = template.gameObject;
            try { GroundMount.DecodeEquipment(data.GetString(slot + ".item"), item); return item; }
            catch (FormatException) { return null; }
        }

        internal static void MarkGrowth(ZDO source, ZDO adult) => Carry(source, adult);

        internal static void Growth(ZDO source, ZDO output, string prefabName) => Carry(source, output);

        private static void Carry(ZDO source, ZDO target)
        {
            string seed = source?.GetString(Aptitude) ?? "";
            if (target != null && seed.Length != 0) target.Set(Aptitude, seed);
        }
    }
}

/*
 * Holds hashed ZDO keys and checks whether a saved creature's ZDO still has pregnancy or
 * mount-gear values under them. Pregnancy reads a start time that defaults to -1 when absent,
 * together with a signed flag. Gear returns true when any saddle string, pack flag, pack-pair
 * count or pack item value is non-empty.
 */
using HarmonyLib;

namespace RenbeNor;

internal static class LegacyGuard
{
    internal static readonly int RiderPreset = "zf_rider_preset_v2".GetStableHashCode();
    internal static readonly int Sex = "zf_sex_v1".GetStableHashCode();
    internal static readonly int PregnancyStart = "zf_pregnancy_start_v1".GetStableHashCode();
    internal static readonly int PregnancySigned = "zf_pregnancy_signed_v1".GetStableHashCode();
    internal static readonly int MountPacks = "zf_mount_packs_v1".GetStableHashCode();
    internal static readonly int MountPackPairs = "zf_mount_pack_pairs_v1".GetStableHashCode();
    internal static readonly int MountPackItem = "zf_mount_pack_item_v1".GetStableHashCode();
    internal static readonly int MountPackItem2 = "zf_mount_pack_item2_v1".GetStableHashCode();
    internal static readonly int MountPackItems = "zf_mount_pack_items_v1".GetStableHashCode();
    internal static readonly int MountPackItems2 = "zf_mount_pack_items2_v1".GetStableHashCode();
    internal static readonly int MountPackWidth = "zf_mount_pack_width_v1".GetStableHashCode();
    internal static readonly int MountPackHeight = "zf_mount_pack_height_v1".GetStableHashCode();
    internal static readonly int EquippedSaddlePrefab = "zf_equipped_saddle_prefab_v1".GetStableHashCode();
    internal static readonly int EquippedSaddleItem = "zf_equipped_saddle_item_v1".GetStableHashCode();

    /// <summary>
    /// A start of 0 or more counts as pending even without the flag, so -1 is the only not-started
    /// value; for example, start 0 with signed false gives true.
    /// </summary>
    internal static bool Pending(long start, bool signed) => start >= 0L || signed;

    internal static bool Pregnancy(ZDO d) => Pending(d.GetLong(PregnancyStart, -1L), d.GetBool(PregnancySigned));

    /// <summary>
    /// Pack width and height alone do not count as gear. For byte arrays, a null result makes the
    /// ?. comparison false.
    /// </summary>
    internal static bool Gear(ZDO d) =>
        d.GetString(EquippedSaddlePrefab).Length > 0
        || d.GetString(EquippedSaddleItem).Length > 0
        || d.GetBool(MountPacks)
        || d.GetInt(MountPackPairs) > 0
        || d.GetString(MountPackItem).Length > 0
        || d.GetString(MountPackItem2).Length > 0
        || d.GetByteArray(MountPackItems)?.Length > 0
        || d.GetByteArray(MountPackItems2)?.Length > 0;
}

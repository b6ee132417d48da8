/*
 * Holds what the mod knows about one managed creature. It keeps component references, the vanilla
 * feeding and taming values captured before they are overridden so they can be restored, and flags
 * that track that life. Excluded spots summoned, event, boss and similar creatures.
 * WildBlockReason applies the species rules to wild taming, Accepts matches food against the
 * active diet, and SetDiet points the AI's consume list at ActiveDiet.
 */
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace RenbeNor;

internal sealed class CreatureState
{
    internal static readonly int StaffLimit =
        "DordetorCompanions.StaffCastLimit".GetStableHashCode();
    internal static readonly int Summon =
        "DordetorCompanions.Summon".GetStableHashCode();
    internal static readonly int SlsSummoned =
        "SLS_SUMMONED".GetStableHashCode();

    /// <summary>
    /// Reassigned on every Bind, so the rules applied come from the species registry at the last
    /// bind.
    /// </summary>
    internal SpeciesProfile Profile;
    internal MonsterAI AI;
    internal Character Character;
    internal ZNetView View;
    internal Tameable Tame;
    internal List<ItemDrop> OriginalDiet;
    /// <summary>
    /// True when Bind added the Tameable itself; restore and callback code treat such creatures
    /// differently.
    /// </summary>
    internal bool Added;
    internal bool Configured;
    /// <summary>
    /// Set while the creature is excluded and its original values have been restored.
    /// </summary>
    internal bool Suspended;
    internal bool WasTamed;
    /// <summary>
    /// Captured from the AI and Tameable before Bind overrides them; ConsumeUpdate writes them back
    /// while excluded.
    /// </summary>
    internal float OriginalInterval;
    internal float OriginalDuration;
    internal float OriginalFed;

    internal bool Tamed =>
        View.IsValid() && View.GetZDO().GetBool(ZDOVars.s_tamed);

    /// <summary>
    /// A missing record counts as excluded. The Tameable checks apply only when one is present.
    /// </summary>
    internal bool Excluded(ZDO data) =>
        data == null ||
        Character.m_boss ||
        data.GetInt(ZDOVars.s_maxInstances) > 0 ||
        data.GetBool(ZDOVars.s_eventCreature) ||
        data.GetBool(ZDOVars.s_autoDespawn) ||
        data.GetInt(StaffLimit) > 0 ||
        data.GetLong(Summon) == 1L ||
        !string.IsNullOrEmpty(data.GetString(SlsSummoned)) ||
        (Tame && (Tame.m_startsTamed ||
            Tame.m_unsummonDistance > 0f ||
            Tame.m_unsummonOnOwnerLogoutSeconds > 0f));

    /// <summary>
    /// A tamed creature is blocked only by exclusion; a wild one is also checked against the taming
    /// rules.
    /// </summary>
    internal string BlockReason(ZDO data)
    {
        if (Excluded(data))
            return "Summon or encounter";
        return data.GetBool(ZDOVars.s_tamed)
            ? null
            : WildBlockReason();
    }

    internal string WildBlockReason()
    {
        TamingRules rules = Profile.Rules;
        if (rules.Policy == "deny")
            return "Taming disabled";
        // Stars are level minus one, so a limit of 2 blocks a level 4 creature. A negative limit
        // disables the check.
        if (rules.MaximumStars is int limit && limit >= 0 &&
            Character.GetLevel() - 1 > limit)
            return "Above the star limit";
        // Every listed key must be set, and with no ZoneSystem instance the requirement counts as
        // unmet.
        if (rules.RequiredWorldKeys != null)
            foreach (string key in rules.RequiredWorldKeys)
                if (!ZoneSystem.instance ||
                    !ZoneSystem.instance.GetGlobalKey(key))
                    return "World progression requirement unmet";
        // The skill check uses the closest living player within 30 units, who need not be the one
        // offering food.
        if (rules.MinimumSkill is float required && required > 0f)
        {
            Player player = Player.GetClosestPlayer(
                Character.transform.position,
                30f);
            if (player == null || player.IsDead() ||
                SkillProvider.Level(player) < required)
                return "Nearby trainer does not meet the Taming requirement";
        }
        return null;
    }

    /// <summary>
    /// Compares by drop prefab when the item has one, otherwise by its shared data reference; tamed
    /// creatures use the maintenance list.
    /// </summary>
    internal bool Accepts(ItemDrop.ItemData item, bool tamed)
    {
        if (item == null)
            return false;
        GameObject prefab = item.m_dropPrefab;
        foreach (ItemDrop candidate in tamed ? Profile.Maintenance
                     : Profile.Wild)
            if (candidate &&
                (prefab
                    ? candidate.gameObject == prefab
                    : candidate.m_itemData.m_shared == item.m_shared))
                return true;
        return false;
    }

    /// <summary>
    /// Refills the same ActiveDiet list so ConsumeUpdate can tell by reference whether other code
    /// replaced the AI's list. It clears the current target so food picked under the old diet is
    /// dropped.
    /// </summary>
    internal void SetDiet(bool tamed)
    {
        WasTamed = tamed;
        SpeciesProfile profile = Profile;
        ActiveDiet.Clear();
        ActiveDiet.AddRange(tamed ? profile.Maintenance : profile.Wild);
        AI.m_consumeItems = ActiveDiet;
        CreatureSetup.Target(AI) = null;
    }

    internal List<ItemDrop> ActiveDiet = new List<ItemDrop>();
}

/*
 * Clones two game prefabs once vanilla prefabs exist. The first is a smaller, weaker, tameable
 * young creature made from the Neck, which grows back into a Neck after 1800 seconds. The second
 * is a single-stack egg item made from the chicken egg, whose EggGrow hatches that young creature
 * under a roof near fire. Register removes itself from OnVanillaPrefabsAvailable in its finally
 * block, so it runs once whether or not it succeeds, and any failure is logged and leaves unset
 * prefab fields null. Validate checks a BiologyProfile against the prefabs the scene actually
 * holds.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
namespace RenbeNor;
/// <summary>Inherited clutch egg and protected young Neck prefabs.</summary>
internal static class ReproductionContent
{
    /// <summary>
    /// These names serve both as prefab names and, through GetStableHashCode, as the hashes IsEgg
    /// and IsYoung compare against.
    /// </summary>
    internal const string Egg = "Dordetor_NeckEgg", Young = "Dordetor_NeckYoung";
    private static GameObject eggPrefab, youngPrefab;
    /// <summary>
    /// Returns false until Register has stored the egg prefab, so a matching hash alone never
    /// counts.
    /// </summary>
    internal static bool IsEgg(int hash) => eggPrefab && hash == Egg.GetStableHashCode();
    internal static bool IsYoung(int hash) => youngPrefab && hash == Young.GetStableHashCode();
    internal static void Register()
    {
        try
        {
            PrefabManager prefabs = PrefabManager.Instance;
            // A prefab already registered under either name stops registration here; the catch
            // logs it and neither field is set.
            if (prefabs.GetPrefab(Egg) || prefabs.GetPrefab(Young))
            {
                throw new InvalidOperationException(
                    "KT prefab name already registered.");
            }
            GameObject neck = prefabs.GetPrefab("Neck");
            GameObject chicken = prefabs.GetPrefab("ChickenEgg");
            if (!neck || !neck.GetComponent<MonsterAI>() || !chicken ||
                !chicken.GetComponent<EggGrow>())
            {
                throw new InvalidOperationException(
                    "Neck or ChickenEgg components unavailable.");
            }
            GameObject young = prefabs.CreateClonedPrefab(Young, neck);
            var humanoid = young.GetComponent<Humanoid>();
            // Health becomes 30 percent of the Neck's, floored at 1: a base of 200 gives 60.
            humanoid.m_name = "Young Neck"; humanoid.m_health = Mathf.Max(1f, humanoid.m_health * .3f);
            // One shared empty array clears the default items and the random weapons and shields.
            humanoid.m_defaultItems = humanoid.m_randomWeapon = humanoid.m_randomShield = Array.Empty<GameObject>();
            young.transform.localScale *= .55f; young.GetComponent<MonsterAI>().m_fleeIfNotAlerted = true;
            CharacterDrop drop = young.GetComponent<CharacterDrop>();
            // Removing the drop component leaves the young creature with no drop list of its own.
            if (drop) UnityEngine.Object.DestroyImmediate(drop);
            if (!young.GetComponent<Tameable>()) young.AddComponent<Tameable>();
            var growup = young.GetComponent<Growup>() ?? young.AddComponent<Growup>();
            // Growing yields the Neck prefab itself after 1800 seconds and carries the tame state
            // over.
            growup.m_grownPrefab = neck; growup.m_growTime = 1800f; growup.m_inheritTame = true;
            // Clearing the alternatives leaves the Neck as the only grown form.
            growup.m_altGrownPrefabs?.Clear();
            // youngPrefab is stored before the egg is built, so if egg creation then fails IsYoung
            // can be true while IsEgg stays false.
            prefabs.AddPrefab(young); youngPrefab = young;
            GameObject egg = prefabs.CreateClonedPrefab(Egg, chicken);
            var item = egg.GetComponent<ItemDrop>().m_itemData;
            // A shallow MemberwiseClone gives the egg its own SharedData object, so the name,
            // description and stack changes below land on the copy; reference-typed fields inside
            // it still point to the same objects.
            item.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object),
                "MemberwiseClone").Invoke(item.m_shared, null);
            item.m_shared.m_name = "Neck Egg";
            item.m_shared.m_description = "A moss-green Neck egg. Keep a fertilized egg warm under cover.";
            // Validate later requires this stack size of 1.
            item.m_shared.m_maxStackSize = 1; egg.transform.localScale *= 1.4f;
            var grow = egg.GetComponent<EggGrow>();
            grow.m_grownPrefab = young; grow.m_requireNearbyFire = grow.m_requireUnderRoof = true;
            Color low = new Color(.42f, .56f, .28f, 1f);
            // Passing true includes inactive child renderers.
            foreach (Renderer renderer in egg.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; ++i)
                {
                    // Empty slots are left as they are; every other material is replaced by a new
                    // copy so the tint does not alter the source's shared material.
                    if (!materials[i]) continue; Material copy = new Material(materials[i]);
                    // The tint goes into whichever of the two color properties the shader has, or
                    // into both.
                    foreach (string property in new[] { "_Color", "_BaseColor" })
                        if (copy.HasProperty(property)) copy.SetColor(property, low);
                    materials[i] = copy;
                }
                renderer.sharedMaterials = materials;
            }
            // On failure the throw keeps eggPrefab null.
            if (!ItemManager.Instance.AddItem(new CustomItem(egg, false)))
            {
                throw new InvalidOperationException("Egg item registration failed.");
            }
            eggPrefab = egg;
            // Icon rendering is skipped when there is no graphics device, leaving the icons copied
            // from the source item.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                Sprite icon = RenderManager.Instance.Render(egg);
                if (icon) item.m_shared.m_icons = new[] { icon };
            }
        }
        catch (Exception exception)
        {
            // GetBaseException reports the innermost cause.
            Plugin.Log.LogError("KT reproductive prefabs unavailable: " +
                exception.GetBaseException().Message);
        }
        finally { PrefabManager.OnVanillaPrefabsAvailable -= Register; }
    }
    /// <summary>
    /// Throws FormatException unless the profile's offspring and adult names resolve in ZNetScene
    /// to prefabs with exactly those names, and the parent and adult pass ValidateCreature. The
    /// juvenile must also have a Growup pointing at that adult, a non-player, non-boss Character
    /// and a ZNetView, and the adult must be a different prefab with no Growup of its own.
    /// </summary>
    internal static void Validate(BiologyProfile b, GameObject parent)
    {
        var scene = ZNetScene.instance;
        GameObject baby = scene.GetPrefab(b.Offspring);
        GameObject adult = scene.GetPrefab(b.Adult);
        if (SpeciesRegistry.ValidateCreature(parent, false) != null || !baby ||
            baby.name != b.Offspring || !adult || adult.name != b.Adult ||
            SpeciesRegistry.ValidateCreature(adult, false) != null ||
            !baby.TryGetComponent(out Growup growup) ||
            growup.m_grownPrefab != adult || !baby.TryGetComponent(out Character character) ||
            character.IsPlayer() || character.m_boss ||
            !string.IsNullOrEmpty(character.m_bossEvent) ||
            !baby.GetComponent<ZNetView>() || baby == adult ||
            adult.GetComponent<Growup>())
        {
            throw new FormatException(parent.name +
                " requires a verified juvenile and its matching grown prefab.");
        }
        // Egg laying further needs both registered prefabs, the scene's egg entry to be this egg,
        // the offspring to be this young prefab hatched by the egg's EggGrow, a stack size of 1,
        // and the exact young and Neck prefab names.
        if (b.Mode == BirthMode.EggLaying && (!eggPrefab || !youngPrefab ||
            scene.GetPrefab(Egg) != eggPrefab || baby != youngPrefab ||
            eggPrefab.GetComponent<EggGrow>().m_grownPrefab != youngPrefab ||
            eggPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize != 1 ||
            b.Offspring != "Dordetor_NeckYoung" || b.Adult != "Neck"))
        {
            throw new FormatException("Incomplete Neck egg lifecycle.");
        }
    }
}

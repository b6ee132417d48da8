// Host program: the game's prefabs that the plug-in looks up or works on, as plain objects with
// the game's components (stand-ins, no art). Not the game's data.
using System.Collections.Generic;
using UnityEngine;

internal static class Prefabs
{
    internal static void Make()
    {
        foreach (var food in new[] { "RawMeat", "NeckTail", "DeerMeat", "Raspberry", "Blueberries", "Mushroom", "Carrot", "Turnip", "Dandelion",
            "Thistle", "Acorn", "Barley", "Cloudberry", "FishRaw", "CookedMeat", "NeckTailGrilled", "Honey", "BeechSeeds",
            "CookedDeerMeat", "CookedWolfMeat", "CookedAsksvinMeat", "CookedMooseMeat", "FishCooked", "Sausages", "LoxMeat", "RoyalJelly" })
            Item(food, ItemDrop.ItemData.ItemType.Consumable, 50);
        foreach (var material in new[] { "LeatherScraps", "Wood", "DeerHide", "Resin", "BronzeNails", "Coal", "CopperOre", "IronOre", "SilverOre" })
            Item(material, ItemDrop.ItemData.ItemType.Material, 50);
        var saddle = Item("SaddleLox", ItemDrop.ItemData.ItemType.Utility, 1);
        var cube = new GameObject("Cube"); cube.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "saddle" }; cube.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        cube.transform.SetParent(Child(saddle, "attach"), false);
        Item("ChickenEgg", ItemDrop.ItemData.ItemType.Material, 20).AddComponent<EggGrow>();
        var hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
        // the player's weapons: a sword that swings and a bow that draws
        var sword = Item("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1); var blade = sword.GetComponent<ItemDrop>().m_itemData.m_shared;
        blade.m_skillType = Skills.SkillType.Swords; blade.m_damages.m_slash = 4; blade.m_attack.m_attackAnimation = "swing_longsword"; blade.m_attack.m_attackStamina = 8; blade.m_attack.m_attackRange = 2.5f;
        var bow = Item("Bow", ItemDrop.ItemData.ItemType.Bow, 1); var arc = bow.GetComponent<ItemDrop>().m_itemData.m_shared;
        arc.m_skillType = Skills.SkillType.Bows; arc.m_damages.m_pierce = 4; arc.m_attack.m_attackType = Attack.AttackType.Projectile; arc.m_attack.m_bowDraw = true;
        arc.m_attack.m_attackAnimation = "bow_fire"; arc.m_attack.m_attackStamina = 0; arc.m_attack.m_drawStaminaDrain = 4; arc.m_attack.m_attackRange = 40;
        // The hammer's table gets only the chest and the workbench here, while the game's hammer
        // table lists many more pieces.
        var table = Add(new GameObject("_HammerPieceTable")).AddComponent<PieceTable>();
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        var chest = Piece("piece_chest_wood", "$piece_chest_wood", table);
        chest.AddComponent<Container>().m_name = "$piece_chest_wood";
        Child(chest, "New").gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "woodchest" };
        Piece("piece_workbench", "$piece_workbench", table).AddComponent<CraftingStation>().m_name = "$piece_workbench";

        var boar = Creature("Boar", true, "RawMeat"); Creature("Boar_piggy", true, "RawMeat").AddComponent<Growup>().m_grownPrefab = boar; Creature("Wolf", true, "RawMeat"); Creature("Lox", true, "Cloudberry");
        Creature("Neck", false, "NeckTail"); Creature("Skeleton", false, "CookedMeat"); Body(Creature("Greydwarf", false, "Resin"), "Spine2", 1);
        // the Greydwarf's own weapon: a primary attack that its animator's "attack" trigger plays
        var claws = Item("Greydwarf_attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        var attack = claws.GetComponent<ItemDrop>().m_itemData.m_shared; attack.m_attack.m_attackAnimation = "attack"; attack.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
        var greydwarf = ZNetScene.instance.GetPrefab("Greydwarf"); greydwarf.GetComponent<Humanoid>().m_defaultItems = new[] { claws };
        var animator = Child(greydwarf, "Visual").gameObject.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController(); animator.parameters = new[] { new AnimatorControllerParameter { name = "attack", type = AnimatorControllerParameterType.Trigger } };
        var deer = Add(new GameObject("Deer")); deer.layer = LayerMask.NameToLayer("character");
        // the Deer cannot swim
        deer.AddComponent<ZNetView>(); deer.AddComponent<Character>().m_canSwim = false; deer.AddComponent<ZSyncAnimation>(); deer.AddComponent<CapsuleCollider>(); deer.AddComponent<Rigidbody>();
        deer.AddComponent<AnimalAI>(); Body(deer, "Spine1", 2);

        var player = Add(new GameObject("Player")); player.layer = LayerMask.NameToLayer("character");
        player.AddComponent<ZNetView>(); player.AddComponent<ZSyncAnimation>(); player.AddComponent<Player>().m_defaultItems = new[] { hammer, sword, bow }; player.AddComponent<CapsuleCollider>(); player.AddComponent<PlayerController>();
    }

    private static GameObject Add(GameObject prefab)
    {
        prefab.IsTemplate = true;
        ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }

    private static Transform Child(GameObject parent, string name)
    {
        var child = new GameObject(name).transform; child.SetParent(parent.transform, false); return child;
    }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack)
    {
        var prefab = Add(new GameObject(name)); prefab.layer = LayerMask.NameToLayer("item");
        prefab.AddComponent<ZNetView>(); prefab.AddComponent<SphereCollider>().radius = 0.3f;
        var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLower(); shared.m_itemType = type; shared.m_maxStackSize = stack;
        // the game's icon art is not here: a blank placeholder
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
        prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
        ObjectDB.instance.m_items.Add(prefab);
        return prefab;
    }

    private static GameObject Piece(string name, string label, PieceTable table)
    {
        var prefab = Add(new GameObject(name));
        prefab.AddComponent<ZNetView>(); prefab.AddComponent<Piece>().m_name = label; prefab.AddComponent<BoxCollider>();
        table.m_pieces.Add(prefab);
        return prefab;
    }

    /// <summary>A fighting creature: a Humanoid with a MonsterAI that eats one food; tameable ones also breed.</summary>
    private static GameObject Creature(string name, bool tameable, string food)
    {
        var prefab = Add(new GameObject(name)); prefab.layer = LayerMask.NameToLayer("character");
        prefab.AddComponent<ZNetView>(); prefab.AddComponent<ZSyncAnimation>(); prefab.AddComponent<CapsuleCollider>().center = new Vector3(0, 1, 0); prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<Humanoid>().m_name = "$enemy_" + name.ToLower();
        // Each creature here eats exactly one food, while in the game tameable creatures such as
        // the Boar, Wolf and Lox accept several.
        prefab.AddComponent<MonsterAI>().m_consumeItems = new List<ItemDrop> { ObjectDB.instance.GetItemPrefab(food).GetComponent<ItemDrop>() };
        if (tameable) { prefab.AddComponent<Tameable>(); prefab.AddComponent<Procreation>(); }
        return prefab;
    }

    /// <summary>A skinned body: one spine bone at 1.2 m (upright bodies 1.5 m) in a capsule along the given axis.</summary>
    private static void Body(GameObject prefab, string spine, int axis)
    {
        var capsule = prefab.GetComponent<CapsuleCollider>(); capsule.center = new Vector3(0, 1, 0); capsule.direction = axis;
        var bone = Child(Child(prefab, "Armature").gameObject, spine); bone.localPosition = new Vector3(0, axis == 1 ? 1.5f : 1.2f, 0);
        var skin = Child(prefab, "Body").gameObject.AddComponent<SkinnedMeshRenderer>(); skin.bones = new[] { bone }; skin.sharedMesh = new Mesh { name = "body" };
    }
}

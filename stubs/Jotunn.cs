// Stand-in of Jotunn (the modding library): managers, configs and entities that src/ calls,
// with plain working behaviour (prefabs are registered with ZNetScene and ObjectDB, RPC packages
// are handed to the handlers, rendered icons are blank sprites).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private static readonly BepInEx.Logging.ManualLogSource log = new BepInEx.Logging.ManualLogSource("Jotunn");
        /// <summary>Raised by the host once the game's prefabs exist: each handler in turn, a handler's exception logged.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
                try { handler(); }
                catch (Exception e) { log.LogError(e); }
        }
        public GameObject GetPrefab(string name) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        private readonly GameObject holder = new GameObject("_PrefabHolder") { IsTemplate = true };
        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (!source) return null;
            // made under a template holder, so the copy does not wake as a live object
            var copy = UnityEngine.Object.Instantiate(source, holder.transform); copy.transform.SetParent(null, false); copy.name = name; copy.IsTemplate = true; return copy;
        }
        public GameObject CreateEmptyPrefab(string name, bool addMesh = true)
        {
            var prefab = addMesh ? GameObject.CreatePrimitive(PrimitiveType.Cube) : new GameObject(name);
            prefab.name = name; prefab.IsTemplate = true; prefab.AddComponent<ZNetView>(); return prefab;
        }
        public void AddPrefab(GameObject prefab) { prefab.IsTemplate = true; ZNetScene.instance?.AddPrefab(prefab); }
    }
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        /// <summary>
        /// Unlike Jotunn, which keeps the item and adds it when ObjectDB loads, this stub registers
        /// the item in ObjectDB at once. Of the config it uses only the name, the description, the
        /// station name and each requirement's item and amount.
        /// </summary>
        public bool AddItem(CustomItem item)
        {
            if (!item.ItemPrefab || ObjectDB.instance == null) return false;
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            if (!ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
            var shared = item.ItemDrop.m_itemData.m_shared;
            if (item.Config != null) { if (item.Config.Name != null) shared.m_name = item.Config.Name; if (item.Config.Description != null) shared.m_description = item.Config.Description; }
            if (item.Config?.Requirements.Length > 0)
            {
                var recipe = new Recipe { m_item = item.ItemDrop, m_craftingStation = item.Config.CraftingStation };
                foreach (var need in item.Config.Requirements) recipe.m_resources.Add((need.Item, need.Amount));
                ObjectDB.instance.m_recipes.Add(recipe);
            }
            return true;
        }
    }
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        /// <summary>
        /// The piece always goes to the Hammer's table, whereas Jotunn uses the table its config
        /// names. The config's requirements and category are not applied here.
        /// </summary>
        public bool AddPiece(CustomPiece piece)
        {
            if (!piece.PiecePrefab) return false;
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            var hammer = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            var table = hammer ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            return true;
        }
    }
    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        public readonly Dictionary<string, CustomRPC> Rpcs = new Dictionary<string, CustomRPC>();
        /// <summary>
        /// This stub only keeps the RPC in Rpcs; Jotunn also registers it with the game's routed
        /// RPCs.
        /// </summary>
        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler server, CustomRPC.CoroutineHandler client) => Rpcs[name] = new CustomRPC(name, server, client);
    }
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        /// <summary>
        /// Where Jotunn draws the object into the image, this stub gives a blank 64 by 64 sprite
        /// named after the target.
        /// </summary>
        public Sprite Render(GameObject target) => Sprite.Create(new Texture2D(64, 64) { name = target ? target.name : "icon" }, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
    }
    public static class GUIManager { public static bool InputBlocked; public static void BlockInput(bool block) { InputBlocked = block; } }
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();
        private readonly Dictionary<Skills.SkillType, SkillConfig> skills = new Dictionary<Skills.SkillType, SkillConfig>();
        public Skills.SkillType AddSkill(SkillConfig config) { var id = (Skills.SkillType)Math.Abs(config.Identifier.GetStableHashCode()); skills[id] = config; return id; }
        public SkillConfig GetSkill(Skills.SkillType id) => skills.TryGetValue(id, out var c) ? c : null;
    }
}
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item; public int Amount, AmountPerLevel; public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }
    public class ItemConfig { public string Name, Description, CraftingStation; public int MinStationLevel; public RequirementConfig[] Requirements = new RequirementConfig[0]; }
    public class PieceConfig { public string Name, Description, PieceTable, Category; public Piece.PieceUsage[] Usage = new Piece.PieceUsage[0]; public RequirementConfig[] Requirements = new RequirementConfig[0]; }
    public class SkillConfig { public string Identifier, Name, Description; public float IncreaseStep; }
    public static class PieceTables { public const string Hammer = "_HammerPieceTable"; }
    public static class PieceUsages { public const Piece.PieceUsage Misc = Piece.PieceUsage.Misc, Storage = Piece.PieceUsage.Storage, Furniture = Piece.PieceUsage.Furniture; }
}
namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab; public ItemDrop ItemDrop; public ItemConfig Config;
        /// <summary>
        /// fixReference is ignored here; Jotunn uses it to resolve mock references in the prefab.
        /// </summary>
        public CustomItem(GameObject prefab, bool fixReference) { ItemPrefab = prefab; ItemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null; }
        public CustomItem(GameObject prefab, bool fixReference, ItemConfig config) : this(prefab, fixReference) { Config = config; }
    }
    public class CustomPiece
    {
        public GameObject PiecePrefab; public Piece Piece; public PieceConfig Config;
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            Config = config; PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, Managers.PrefabManager.Instance.GetPrefab(baseName));
            Piece = PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece && config != null) { Piece.m_name = config.Name ?? Piece.m_name; foreach (var u in config.Usage) Piece.m_usage |= u; }
        }
    }
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);
        public string Name; private readonly CoroutineHandler server, client;
        public CustomRPC(string name, CoroutineHandler server, CoroutineHandler client) { Name = name; this.server = server; this.client = client; }
        /// <summary>
        /// A package to this machine runs its own side's handler; one to the other peer of the loopback
        /// runs that side's handler while the machine plays it (its uid and server role).
        /// </summary>
        public void SendPackage(long target, ZPackage package)
        {
            var net = ZNet.instance; long from = ZNet.GetUID(); bool server = net.IsServer();
            if (target != from) { ZNet.LocalUID = target; net.Server = !server; }
            // The handler's coroutine runs to its end at once, in the caller's frame, not across
            // frames as Jotunn's handlers run.
            try { var run = (net.IsServer() ? this.server : client)?.Invoke(from, new ZPackage(package.GetArray())); while (run != null && run.MoveNext()) { } }
            finally { ZNet.LocalUID = from; net.Server = server; }
        }
    }
}
namespace Jotunn.Utils { public static class AssetUtils { } }
namespace Jotunn.Extensions { public static class Extensions { } }
namespace Jotunn { public static class Logger { } }

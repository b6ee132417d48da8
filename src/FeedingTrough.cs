/*
 * Builds a hammer piece from the wooden chest: a 4 by 2 container whose chest visuals and
 * colliders are replaced by trough boards and one box collider, plus two console commands to
 * inspect the piece and list saved troughs. Each trough that starts with a valid network view
 * joins a static set. Callers hand creatures to TryFeed on each tick. TryFeed keeps per-creature
 * search memory in a weak table, walks the creature to the nearest closed trough holding
 * acceptable food, and asks for trough ownership over an RPC throttled to once every two seconds.
 * Once it owns the trough it removes one item and passes it to the creature's consume callback,
 * returning the item if no new feeding time appears on the creature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenbeNor;

internal sealed class FeedingTrough : MonoBehaviour
{
    internal const int Columns = 4;
    internal const int Rows = 2;
    internal const int Wood = 12;
    internal const float ScaleFactor = 0.8f;
    /// <summary>
    /// Half extents of the trough opening in local space, used by ApproachPoint and the box
    /// collider; HalfWidth works out to 0.49 × 0.8 = 0.392.
    /// </summary>
    internal const float HalfLength = 0.8f;
    internal const float HalfWidth = 0.49f * ScaleFactor;
    private const string Prefab = "KT_FeedingTrough";
    private const string Name = "Dordetor Feeding Trough";
    /// <summary>
    /// RPC name used by a creature's owner to ask the trough's owner for ownership.
    /// </summary>
    private const string Request = "KT_TroughAccess1";

    private Container chest;
    private ZNetView view;
    /// <summary>
    /// Earliest Time.time at which this trough may send another ownership request.
    /// </summary>
    private float nextRequest;
    /// <summary>
    /// The inventory RefreshFood is subscribed to, kept so DisableDisplay can unsubscribe it.
    /// </summary>
    private Inventory watched;
    private TroughFoodDisplay display;

    /// <summary>
    /// Piece registration is skipped in passive mode, but both console commands are added in every
    /// mode.
    /// </summary>
    internal static void Install()
    {
        if (!Plugin.Passive)
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }
        new Terminal.ConsoleCommand("kt_trough", "Check Dordetor Feeding Trough in your hammer menu", args =>
        {
            string line = MenuStatus();
            args.Context.AddString(line);
            Plugin.Log.LogInfo(line);
        });
        new Terminal.ConsoleCommand("kt_troughs", "Host: list saved Cartur trough locations and contents", args =>
        {
            void Out(string line)
            {
                args.Context.AddString(line);
                Plugin.Log.LogInfo(line);
            }
            // Only a host has every saved ZDO to read, and it needs the scene to turn hashes back
            // into prefab names.
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZDOMan.instance == null)
            {
                Out("Host world required.");
                return;
            }
            // Counts only records whose prefab hash matches the stable hash of
            // "piece_cartur_trough".
            int hash = StringExtensionMethods.GetStableHashCode("piece_cartur_trough");
            int total = 0, stocked = 0, corrupt = 0;
            foreach (ZDO zdo in CargoRecovery.Records(ZDOMan.instance).Values)
            {
                if (zdo.GetPrefab() != hash)
                {
                    continue;
                }
                total++;
                string status = "empty";
                byte[] data = MigrationPreview.StoredItems(zdo);
                // Null or empty item data reports "empty"; data that is present but fails to parse
                // is counted as unreadable.
                if (data != null && data.Length > 0)
                {
                    if (!MigrationPreview.InventoryItems(data, out List<(int Hash, ItemDrop.ItemData Item)> items))
                    {
                        corrupt++;
                        status = "unreadable - check in game";
                    }
                    else if (items.Count > 0)
                    {
                        stocked++;
                        // Lists each stack as prefab name plus " x" and the stack size, using
                        // "unknown" when the hash has no prefab.
                        status = string.Join(", ", items.Select(item => (ZNetScene.instance.GetPrefab(item.Hash)?.name ?? "unknown") + " x" + item.Item.m_stack));
                    }
                }
                Out($"Cartur trough {zdo.GetPosition()} (x,y,z) {status}");
            }
            Out($"This world has {total} Cartur troughs, {stocked} stocked, {corrupt} unreadable. Check loose bait separately. Empty and dismantle all before removal.");
        });
    }

    internal static void Uninstall()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }

    /// <summary>
    /// Checks run in order, and the first one that fails returns its message.
    /// </summary>
    private static string MenuStatus()
    {
        if (Plugin.Passive)
        {
            return "Dordetor Feeding Trough: catalog mode. Another taming provider is loaded.";
        }
        Player player = Player.m_localPlayer;
        if (!player || !ZNetScene.instance || !ObjectDB.instance)
        {
            return "Dordetor Feeding Trough: enter a world first.";
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(Prefab);
        if (!prefab || !prefab.TryGetComponent(out Piece piece))
        {
            return "Dordetor Feeding Trough: piece prefab missing.";
        }
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        PieceTable table = hammer ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        if (!table || !table.m_pieces.Contains(prefab))
        {
            return "Dordetor Feeding Trough: missing from the hammer piece table.";
        }
        // m_availablePieces reflects the build tool the player has equipped, so "listed" is
        // checked only when that tool is the hammer's piece table.
        string listed = player.GetBuildTool() == table
            ? table.m_availablePieces.Contains(piece) ? "yes" : "no"
            : "equip the standard hammer and retry";
        return "Dordetor Feeding Trough: "
            + $"enabled={piece.m_enabled}, category={piece.m_category}, tags={piece.m_usage}, "
            + $"discovery requirements met={player.HaveRequirements(piece, Player.RequirementMode.IsKnown)}, listed={listed}.";
    }

    internal static PieceConfig Recipe()
    {
        return new PieceConfig
        {
            Name = Name,
            Description = "Hungry creatures eat suitable food from this open trough. Close it to allow feeding.",
            PieceTable = PieceTables.Hammer,
            Category = "Misc",
            Usage = new[] { PieceUsages.Misc, PieceUsages.Storage, PieceUsages.Furniture },
            Requirements = new[] { new RequirementConfig("Wood", Wood, 0, true) }
        };
    }

    /// <summary>
    /// Unsubscribing first makes registration happen once, even if the vanilla-prefabs event fires
    /// again.
    /// </summary>
    private static void Register()
    {
        Uninstall();
        try
        {
            CustomPiece custom = new(Prefab, "piece_chest_wood", Recipe());
            GameObject root = custom.PiecePrefab;
            Container chest = root.GetComponent<Container>();
            chest.m_name = Name;
            chest.m_width = Columns;
            chest.m_height = Rows;
            // Open and closed visuals are removed because the chest renderers are switched off
            // below.
            chest.m_open = chest.m_closed = null;
            // Keeps an empty trough from being destroyed automatically.
            chest.m_autoDestroyEmpty = false;
            root.GetComponent<Piece>().m_craftingStation = null;
            // The wood material is taken before renderers are disabled and may be null; later code
            // checks it before applying it.
            Material wood = root.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m && TroughArt.IsWood(m.name));
            foreach (Renderer visual in root.GetComponentsInChildren<Renderer>(true))
            {
                visual.enabled = false;
            }
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            root.layer = LayerMask.NameToLayer("piece");
            BoxCollider fit = root.AddComponent<BoxCollider>();
            // Box spans 2 × HalfLength by 0.44 by 2 × HalfWidth; the center is raised by half the
            // height so the box rests on the pivot.
            fit.size = new Vector3(HalfLength * 2f, 0.44000003f, HalfWidth * 2f);
            fit.center = Vector3.up * (fit.size.y * 0.5f);
            try
            {
                TroughArt.Attach(root, wood);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trough artwork unavailable, using basic boards: " + e);
                // Failures in the artwork fall back to plain boards, so the piece is still
                // registered.
                FallbackBoards(root, wood);
            }
            root.AddComponent<FeedingTrough>();
            if (!PieceManager.Instance.AddPiece(custom))
            {
                // Rejection is thrown into the outer catch so it is logged like any other
                // registration failure.
                throw new InvalidOperationException("Piece registration was rejected.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Trough registration failed: " + e);
        }
    }

    /// <summary>
    /// Builds the trough from cube primitives mirrored on each side, with position and size both
    /// multiplied by ScaleFactor.
    /// </summary>
    private static void FallbackBoards(GameObject root, Material wood)
    {
        void Board(float x, float y, float z, float width, float height, float depth)
        {
            GameObject panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Each cube's own collider is removed so the single box collider is the only thing
            // that gets hit.
            UnityEngine.Object.DestroyImmediate(panel.GetComponent<Collider>());
            panel.name = "Board";
            panel.layer = root.layer;
            panel.transform.SetParent(root.transform, false);
            panel.transform.localPosition = new Vector3(x, y, z) * ScaleFactor;
            panel.transform.localScale = new Vector3(width, height, depth) * ScaleFactor;
            if (wood)
            {
                panel.GetComponent<MeshRenderer>().sharedMaterial = wood;
            }
        }
        Board(0f, 0.19f, 0f, 1.94f, 0.1f, 0.78f);
        foreach (int side in new[] { -1, 1 })
        {
            Board(side * 0.77f, 0.08f, 0f, 0.15f, 0.16f, 0.87f);
            Board(side * 0.93f, 0.47f, 0f, 0.1f, 0.46f, 0.66f);
            foreach (int rail in new[] { 0, 1 })
            {
                Board(0f, 0.35f + rail * 0.23f, side * 0.38f, 1.96f, 0.22f, 0.1f);
            }
            foreach (int post in new[] { -1, 1 })
            {
                Board(post * 0.92f, 0.42f, side * 0.435f, 0.12f, 0.6f, 0.065f);
            }
        }
    }

    /// <summary>
    /// Needs a valid view and a container, and does nothing in passive mode. The RPC is registered
    /// and the trough joins the loaded set before the display is set up, so a display failure does
    /// not stop feeding.
    /// </summary>
    private void Start()
    {
        view = GetComponent<ZNetView>();
        chest = GetComponent<Container>();
        if (!view || !view.IsValid() || !chest || Plugin.Passive)
        {
            return;
        }
        view.Register<ZDOID>(Request, Transfer);
        loaded.Add(this);
        try
        {
            watched = chest.GetInventory();
            if (watched == null)
            {
                return;
            }
            display = TroughArt.Display(transform);
            // With no display the inventory is never subscribed, which DisableDisplay relies on.
            if (display == null)
            {
                return;
            }
            watched.m_onChanged += RefreshFood;
            RefreshFood();
        }
        catch (Exception e)
        {
            DisableDisplay(e);
        }
    }

    private void RefreshFood()
    {
        try
        {
            display?.Show(watched);
        }
        catch (Exception e)
        {
            DisableDisplay(e);
        }
    }

    /// <summary>
    /// Unsubscribes only when both fields are set, matching the only case in which Start
    /// subscribed. Calling it more than once is harmless because both fields end up null.
    /// </summary>
    private void DisableDisplay(Exception error = null)
    {
        if (watched != null && display != null)
        {
            watched.m_onChanged -= RefreshFood;
        }
        display?.Dispose();
        display = null;
        watched = null;
        if (error != null)
        {
            Plugin.Log.LogWarning("Trough display disabled: " + error);
        }
    }

    private void OnDestroy()
    {
        // Removing the trough keeps TryFeed from iterating destroyed troughs.
        loaded.Remove(this);
        DisableDisplay();
    }

    private static readonly HashSet<FeedingTrough> loaded = new();
    /// <summary>
    /// Search memory is keyed weakly, so an entry goes away with its creature.
    /// </summary>
    private static readonly ConditionalWeakTable<MonsterAI, Search> searches = new();
    /// <summary>
    /// Delegates to game methods that are not public. The container's load is used to refresh its
    /// inventory from the ZDO before items are read.
    /// </summary>
    private static readonly Func<Container, bool> reload = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    private static readonly Func<MonsterAI, ItemDrop.ItemData, bool> accepts = AccessTools.MethodDelegate<Func<MonsterAI, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(MonsterAI), "CanConsume"));
    private static readonly Func<BaseAI, float, Vector3, float, bool, bool> walk = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo"));
    private static readonly Func<BaseAI, Vector3, bool> reachable = AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "HavePath"));
    /// <summary>
    /// Layers that block the line check in InReach.
    /// </summary>
    private static readonly int walls = LayerMask.GetMask("piece", "Default", "terrain", "static_solid");

    /// <summary>
    /// A trough counts as closed only when it is active, has a valid view, and nobody has it open,
    /// either locally or according to the ZDO's in-use flag.
    /// </summary>
    private bool Closed => isActiveAndEnabled && view && view.IsValid() && chest && !chest.IsInUse() && view.GetZDO().GetInt(ZDOVars.s_inUse) == 0;

    /// <summary>
    /// A creature qualifies only when it is tame-capable, hungry, calm, awake, and has a consume
    /// callback and a food list. None of the user, Summon, StaffLimit or SlsSummoned markers may be
    /// set, and it must not start tamed or have unsummon settings. It must have no block reason,
    /// and must be alive, not a boss and not attacking.
    /// </summary>
    private static bool Hungry(MonsterAI ai, out ZDO animal)
    {
        animal = ai.GetComponent<ZNetView>()?.GetZDO();
        Tameable tameable = CreatureSetup.AiTame(ai);
        if (animal == null || !tameable || !tameable.IsHungry() || ai.IsAlerted() || ai.IsSleeping()
            || ai.m_onConsumedItem == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0
            || animal.GetLong(ZDOVars.s_user) != 0 || animal.GetLong(CreatureState.Summon) != 0
            || animal.GetInt(CreatureState.StaffLimit) > 0 || !string.IsNullOrEmpty(animal.GetString(CreatureState.SlsSummoned))
            || tameable.m_startsTamed || tameable.m_unsummonDistance > 0f || tameable.m_unsummonOnOwnerLogoutSeconds > 0f)
        {
            return false;
        }
        if (CreatureSetup.TryGet(ai, out CreatureState state) && state.BlockReason(animal) != null)
        {
            return false;
        }
        Character character = ai.GetComponent<Character>();
        return character && !character.IsDead() && !character.m_boss && !character.InAttack();
    }

    /// <summary>
    /// Returns the first item in inventory order that the game's consume check accepts and, for
    /// configured creatures, that matches their current diet. Returns null if nothing qualifies.
    /// </summary>
    private ItemDrop.ItemData Meal(MonsterAI ai)
    {
        reload(chest);
        foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
        {
            if (item.m_stack > 0 && item.m_dropPrefab && accepts(ai, item)
                && (!CreatureSetup.TryGet(ai, out CreatureState state) || state.Accepts(item, state.Tamed)))
            {
                return item;
            }
        }
        return null;
    }

    private bool InReach(Character body, float reach)
    {
        // Needs both squared distance within reach and a clear line from the body center to a
        // point just above the trough pivot.
        return (body.transform.position - transform.position).sqrMagnitude <= reach * reach
            && !Physics.Linecast(body.GetCenterPoint(), transform.position + Vector3.up * 0.664f, walls, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Example: consume range 1 and radius 0.5 give max(1, 1.7) = 1.7.
    /// </summary>
    private static float Reach(MonsterAI ai, Character body) => Mathf.Max(ai.m_consumeRange, body.GetRadius() + 1.2f);

    /// <summary>
    /// Clamps the creature's local position onto the opening rectangle, then steps outward by
    /// radius + 0.08. Example: local (3,0,0) clamps to (0.8,0,0), and with radius 0.5 becomes
    /// (1.38,0,0). A creature already over the opening gets a zero direction, so the clamped point
    /// is used.
    /// </summary>
    private Vector3 ApproachPoint(Vector3 from, float radius)
    {
        Vector3 local = transform.InverseTransformPoint(from);
        Vector3 onOpening = new(Mathf.Clamp(local.x, -HalfLength, HalfLength), 0f, Mathf.Clamp(local.z, -HalfWidth, HalfWidth));
        local.y = 0f;
        Vector3 path = (local - onOpening).normalized;
        return transform.TransformPoint(onOpening + path * (radius + 0.08f));
    }

    private void Transfer(long sender, ZDOID id)
    {
        // The trough's owner re-checks everything itself before giving up ownership.
        if (!Plugin.Ready || !Closed || !view.IsOwner())
        {
            return;
        }
        GameObject instance = ZNetScene.instance.FindInstance(id);
        MonsterAI ai = instance ? instance.GetComponent<MonsterAI>() : null;
        // The sender must own the creature it names.
        if (!ai || !Hungry(ai, out ZDO animal) || animal.GetOwner() != sender)
        {
            return;
        }
        Character body = instance.GetComponent<Character>();
        if (!InReach(body, Reach(ai, body)))
        {
            return;
        }
        if (Meal(ai) == null)
        {
            return;
        }
        ZDO troughZdo = view.GetZDO();
        // The trough ZDO is sent before ownership changes so the new owner holds current contents.
        ZDOMan.instance.ForceSendZDO(sender, troughZdo.m_uid);
        troughZdo.SetOwner(sender);
    }

    /// <summary>
    /// Returns true while it is steering the creature (walking, waiting for ownership, or fed),
    /// false to let other behavior run. With scan false, only an existing target is continued.
    /// </summary>
    internal static bool TryFeed(MonsterAI ai, float dt, bool scan)
    {
        if (loaded.Count == 0 || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
        {
            return false;
        }
        searches.TryGetValue(ai, out Search memory);
        if (!scan && (memory == null || !memory.Target))
        {
            return false;
        }
        // Only the creature's owner feeds it; anyone else drops the stored target.
        if (!Hungry(ai, out ZDO animal) || !animal.IsOwner())
        {
            if (memory != null)
            {
                memory.Target = null;
            }
            return false;
        }
        Vector3 at = ai.transform.position;
        // Search radius is the creature's consume search range, capped at 12.
        float limit = Mathf.Min(12f, ai.m_consumeSearchRange);
        if (scan)
        {
            FeedingTrough nearest = null; float best = limit * limit;
            Vector3 approach = at;
            Character searcher = ai.GetComponent<Character>();
            float searchReach = Reach(ai, searcher);
            foreach (FeedingTrough trough in loaded)
            {
                float distance = (trough.transform.position - at).sqrMagnitude;
                // Using <= lets a later trough at exactly the best distance replace the earlier
                // one.
                if (distance <= best && trough.Closed && trough.Meal(ai) != null)
                {
                    Vector3 point = trough.ApproachPoint(at, searcher.GetRadius());
                    // A trough already within reach must pass the line check; a farther one must
                    // have a path to its approach point.
                    if (distance <= searchReach * searchReach ? trough.InReach(searcher, searchReach) : reachable(ai, point))
                    {
                        approach = point;
                        best = distance;
                        nearest = trough;
                    }
                }
            }
            // Nothing found and no prior memory returns without creating an entry.
            if (memory == null && !nearest)
            {
                return false;
            }
            memory ??= searches.GetValue(ai, _ => new Search());
            memory.Target = nearest;
            memory.Approach = approach;
            // A search stays valid for min(8, 0.8 × interval) seconds, e.g. interval 10 gives 8
            // and interval 5 gives 4.
            memory.Until = Time.time + Mathf.Min(8f, ai.m_consumeSearchInterval * 0.8f);
        }
        FeedingTrough target = memory.Target;
        // The target is dropped if it is gone, open, stale or out of range.
        if (!target || !target.Closed || Time.time > memory.Until || (target.transform.position - at).sqrMagnitude > limit * limit)
        {
            memory.Target = null;
            return false;
        }
        Character body = ai.GetComponent<Character>();
        float opening = Reach(ai, body);
        if ((at - target.transform.position).sqrMagnitude > opening * opening)
        {
            // Outside reach, the creature walks to the stored approach point and the tick is
            // claimed.
            walk(ai, dt, memory.Approach, 0.15f, false);
            return true;
        }
        // In range but blocked by walls is treated as unreachable.
        if (!target.InReach(body, opening))
        {
            memory.Target = null;
            return false;
        }
        // Only the trough's owner can change its inventory, so a non-owner asks, at most once
        // every two seconds.
        if (!target.view.IsOwner())
        {
            if (Time.time >= target.nextRequest)
            {
                target.nextRequest = Time.time + 2f;
                target.view.InvokeRPC(Request, animal.m_uid);
            }
            return true;
        }
        // Clearing the target first means one item per successful visit, whatever happens next.
        memory.Target = null;
        ItemDrop.ItemData offer = target.Meal(ai);
        ItemDrop prefab = offer != null ? offer.m_dropPrefab.GetComponent<ItemDrop>() : null;
        if (!prefab)
        {
            return false;
        }
        Inventory stock = target.chest.GetInventory();
        ItemDrop.ItemData returned = offer.Clone();
        returned.m_stack = 1;
        // The feeding time before consumption is the marker the refund check compares against.
        long before = animal.GetLong(ZDOVars.s_tameLastFeeding);
        // Consume one item, then refund it if no new feeding marker appears.
        if (!stock.RemoveItem(offer, 1))
        {
            return false;
        }
        try
        {
            // A failing callback is only logged; the refund check below still decides the outcome.
            ai.m_onConsumedItem(prefab);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Trough feeding failed: " + e);
        }
        if (animal.GetLong(ZDOVars.s_tameLastFeeding) == before)
        {
            if (!stock.AddItem(returned))
            {
                // If the trough has no room, the refund is dropped just above it.
                ItemDrop.DropItem(returned, 1, target.transform.position + Vector3.up, Quaternion.identity);
            }
            return false;
        }
        ai.StopMoving();
        return true;
    }

    /// <summary>
    /// Per-creature search memory: the chosen trough, where to walk, and when the search expires.
    /// </summary>
    private sealed class Search
    {
        internal FeedingTrough Target;
        internal Vector3 Approach;
        internal float Until;
    }
}

// Host program (stand-in of the game and its loader): makes a world with the game's prefabs,
// loads the plug-in as BepInEx does, runs frames and takes typed lines. Not the real game.
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class World
{
    public static Terminal Console;
    public static Player Player;
    private static readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
    /// <summary>What the player keeps looking at, as a user keeps the crosshair on it.</summary>
    private static GameObject aimed;

    /// <summary>Starts once per process: the world, the loader, then the game's prefabs event.</summary>
    public static void Start(string root = null)
    {
        if (Console) return;
        Paths.BepInExRootPath = root ?? Path.Combine(Path.GetTempPath(), "host-bepinex-" + Environment.ProcessId);
        new ZDOMan();
        var world = new GameObject("_World");
        world.AddComponent<ZNet>(); world.AddComponent<ZNetScene>(); world.AddComponent<ObjectDB>(); world.AddComponent<ZoneSystem>();
        world.AddComponent<GameCamera>(); world.AddComponent<Hud>(); world.AddComponent<EnemyHud>(); world.AddComponent<InventoryGui>();
        Console = world.AddComponent<Terminal>();
        new Terminal.ConsoleCommand("help", "List the console commands", a =>
        { foreach (var c in Terminal.commands.Values) a.Context.AddString(c.Command + " - " + c.Description); });
        Prefabs.Make();
        Load(typeof(RenbeNor.Plugin).Assembly);
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Player = Spawn("Player", Vector3.zero).GetComponent<Player>();
        Player.m_localPlayer = Player;
        Frames(0.2f);
    }

    /// <summary>The loader's part: every BepInPlugin class in the assembly is added to a manager object and listed.</summary>
    private static void Load(Assembly assembly)
    {
        var manager = new GameObject("BepInEx_Manager");
        foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BaseUnityPlugin)manager.AddComponent(type);
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Instance = plugin, Metadata = meta };
        }
    }

    public static GameObject Spawn(string prefab, Vector3 at, bool tamed = false)
    {
        var template = ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("No prefab " + prefab);
        var made = UnityEngine.Object.Instantiate(template, at, Quaternion.identity);
        if (tamed && made.GetComponent<Character>() is Character c) c.SetTamed(true);
        Name(prefab, made);
        return made;
    }

    /// <summary>Names an object Prefab#n, counting per prefab, so lines can refer to it.</summary>
    private static string Name(string prefab, GameObject made)
    {
        counts[prefab] = counts.TryGetValue(prefab, out int n) ? n + 1 : 1;
        named[prefab + "#" + counts[prefab]] = made;
        return prefab + "#" + counts[prefab];
    }

    /// <summary>The closest live object of a prefab, for objects the world made by itself.</summary>
    private static GameObject Nearest(string prefab) => UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject)
        .Where(g => Utils.GetPrefabName(g) == prefab).OrderBy(g => Vector3.Distance(g.transform.position, Player.transform.position)).FirstOrDefault();

    public static GameObject Find(string name) => named.TryGetValue(name, out var g) && g ? g : null;
    public static string NameOf(GameObject g) => named.FirstOrDefault(p => p.Value == g).Key;

    /// <summary>Runs frames of 0.02 s (the game's physics step) for the given seconds; the world's clock runs with them.</summary>
    public static void Frames(float seconds)
    {
        for (float t = 0; t < seconds; t += 0.02f)
        {
            if (aimed) Player.SetLookDir((aimed.GetComponentInChildren<Collider>() is Collider c && c.enabled ? c.bounds.center : aimed.transform.position) - GameCamera.instance.transform.position);
            ZNet.instance.TimeSeconds += 0.02;
            HostLoop.Frame(0.02f);
        }
    }

    /// <summary>Runs one typed line: a host verb, else a console command.</summary>
    public static void Run(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        try
        {
            switch (a[0])
            {
                case "spawn":
                    var at = Player.transform.position + new Vector3(a.Length > 3 ? float.Parse(a[a.Length - 2]) : 2, 0, a.Length > 3 ? float.Parse(a[a.Length - 1]) : 0); at.y = Physics.GroundY;
                    var g = Spawn(a[1], at, a.Contains("tamed"));
                    Say(NameOf(g) + " at " + at); break;
                case "give":
                    var item = Stack(a);
                    Say(Player.GetInventory().AddItem(item) ? "Given " + item.m_stack + " " + a[1] : "Inventory full"); break;
                case "put":
                    var stock = Stack(a);
                    Say((OpenContainer() ?? Hovered<Container>())?.GetInventory().AddItem(stock) == true ? "Put " + stock.m_stack + " " + a[1] : "No room"); break;
                case "close": InventoryGui.instance.Hide(); Frames(0.02f); break;
                case "stack": OpenContainer()?.StackAll(); Frames(0.02f); break;
                case "takeall": OpenContainer()?.TakeAll(Player); Frames(0.02f); break;
                case "craft":
                    // takes the recipe's resources from the inventory, as the crafting menu does
                    var recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == a[1]); var bag = Player.GetInventory();
                    var stocks = recipe?.m_resources.Select(need => bag.GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == need.item && i.m_stack >= need.amount)).ToList();
                    if (stocks == null || stocks.Contains(null)) { Say("Cannot craft " + a[1]); break; }
                    for (int i = 0; i < stocks.Count; i++) bag.RemoveItem(stocks[i], recipe.m_resources[i].amount);
                    Run("give " + a[1]); break;
                case "drop":
                    var thrown = Stack(a);
                    // thrown 2 m ahead, out of the player's reach for automatic pickup
                    var spot = Player.transform.position + Player.transform.forward * 2; spot.y = Physics.GroundY;
                    var dropped = ItemDrop.DropItem(thrown, thrown.m_stack, spot, Quaternion.identity);
                    Say("Dropped " + Name(a[1], dropped.gameObject)); break;
                case "aim":
                    aimed = Find(a[1]) ?? Nearest(a[1]); Frames(0.06f);
                    var hover = Player.GetHoverObject();
                    Say("Aiming at " + (aimed ? a[1] : "nothing") + (aimed && hover && hover.transform.IsChildOf(aimed.transform) ? "" : ", hovering " + (hover ? NameOf(hover) ?? hover.name : "nothing"))); break;
                case "equip":
                    var weapon = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == a[1]);
                    Say(weapon != null && Player.EquipItem(weapon) ? "Equipped " + a[1] : "No " + a[1]); break;
                case "teleport": Say("Teleport: " + Player.TeleportTo(new Vector3(float.Parse(a[1]), 0, float.Parse(a[2])), Player.transform.rotation, true)); Frames(0.02f); break;
                case "hurt": Find(a[1]).GetComponent<Character>().ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_damage = float.Parse(a[2]) }, m_hitType = HitData.HitType.EnemyHit }, false, false); Frames(0.02f); break;
                case "interact":
                    Input.Held.UnionWith(Modifiers(a));
                    Say("Interact: " + Player.Interact(Player.GetHoverObject(), false, a.Contains("alt")));
                    Input.Held.Clear(); break;
                case "hold":
                    // a key, or else a named game button such as Attack
                    if (Enum.TryParse(a[1], true, out KeyCode down)) Input.Held.Add(down); else Input.ButtonsHeld.Add(a[1]);
                    Frames(float.Parse(a[2])); Input.Held.Remove(down); Input.ButtonsHeld.Remove(a[1]); break;
                case "use":
                    var held = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == a[1]);
                    Say("Use: " + (held != null && (Hovered<Interactable>()?.UseItem(Player, held) ?? false))); break;
                case "press":
                    // a key, or else a named game button such as Use or Jump
                    if (Enum.TryParse(a[1], true, out KeyCode code)) { Input.Down.Add(code); Input.Held.Add(code); } else Input.ButtonsDown.Add(a[1]);
                    Input.Held.UnionWith(Modifiers(a));
                    // further key names are held down with it (press I LeftAlt)
                    foreach (var other in a.Skip(2)) if (Enum.TryParse(other, true, out KeyCode extra)) Input.Held.Add(extra);
                    Frames(0.02f); Input.Held.Clear(); break;
                case "click": GUI.Clicks.Add(string.Join(" ", a.Skip(1))); GuiPass(); break;
                case "type": GUI.Typed[a[1]] = string.Join(" ", a.Skip(2)); GuiPass(); break;
                case "move": (a.Length > 3 ? Find(a[3]).transform : Player.transform).position = new Vector3(float.Parse(a[1]), 0, float.Parse(a[2])); break;
                case "wait": Frames(float.Parse(a[1])); break;
                case "water": ZoneSystem.instance.m_waterLevel = float.Parse(a[1]); Frames(0.02f); break;
                case "client": ZNet.instance.Join(a.Length < 2 || a[1] != "off"); Say(ZNet.instance.IsServer() ? "Hosting" : "Client of the loopback server"); break;
                case "show": Show(); break;
                case "zdo": foreach (var key in a.Skip(2)) Say(key + " = " + (Find(a[1]) ?? Nearest(a[1])).GetComponent<ZNetView>().GetZDO().Raw(key)); break;
                default: Console.TryRunCommand(line); break;
            }
        }
        catch (Exception e) { Say("Host: " + e.GetBaseException().Message); }
    }

    /// <summary>The shift and ctrl words of a line, as the keys held down with it.</summary>
    private static KeyCode[] Modifiers(string[] a) => new[] { a.Contains("shift") ? KeyCode.LeftShift : KeyCode.None, a.Contains("ctrl") ? KeyCode.LeftControl : KeyCode.None };

    /// <summary>A stack of the item named by a line's second word, as many as its third says.</summary>
    private static ItemDrop.ItemData Stack(string[] a)
    {
        var item = ObjectDB.instance.GetItemPrefab(a[1]).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(a[1]); item.m_stack = a.Length > 2 ? int.Parse(a[2]) : 1;
        return item;
    }

    /// <summary>The container the inventory screen shows, if any.</summary>
    private static Container OpenContainer() => typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(InventoryGui.instance) is Container c && c ? c : null;

    private static GameObject MountPanel() => (GameObject)typeof(Hud).GetField("m_mountPanel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Hud.instance);

    private static string Listing(Inventory stock) => string.Join(", ", stock.GetAllItems().Select(i => i.m_dropPrefab?.name + " x" + i.m_stack
        + (i.m_shared.m_icons?.FirstOrDefault() is Sprite icon && !string.IsNullOrEmpty(icon.name) ? " (icon " + icon.name + ")" : "")));

    private static T Hovered<T>() where T : class => Player.GetHoverObject()?.GetComponentInParent<T>();

    /// <summary>One GUI pass for a click or typed text; as in Unity, input that no enabled control took is dropped with the pass.</summary>
    private static void GuiPass()
    {
        HostLoop.Gui(); GUI.Clicks.Clear(); GUI.Typed.Clear();
        Frames(0.02f);
    }

    /// <summary>What the screen shows: hover text, the aimed object's meshes, the GUI drawn in the last frame, and centre messages.</summary>
    private static void Show()
    {
        Say("Player at " + Player.transform.position + (Player.IsAttached() ? " riding" : ""));
        Say("Carrying: " + Listing(Player.GetInventory()));
        Say($"Stamina: {Player.GetStamina():0.##} / {Player.GetMaxStamina():0}, holding {Player.GetCurrentWeapon()?.m_dropPrefab?.name ?? "nothing"}; mount panel {(MountPanel().activeSelf ? "shown" : "hidden")}");
        Say("Hover: " + (Hovered<Hoverable>()?.GetHoverText() ?? "(nothing)"));
        if (OpenContainer() is Container open)
            Say("Open: " + open.m_name + ": " + Listing(open.GetInventory()));
        if (Hovered<Container>() is Container chest) Say("Holds: " + Listing(chest.GetInventory()));
        if (Hovered<ZNetView>() is ZNetView aimed) Say("Meshes: " + string.Join(", ", aimed.GetComponentsInChildren<MeshFilter>()
            .Where(f => f.sharedMesh && f.GetComponent<MeshRenderer>()?.enabled == true).Select(f => f.gameObject.name + " " + f.sharedMesh.name)));
        foreach (var icon in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.RawImage>().Where(i => i.enabled && i.texture is Texture2D))
        {
            var ink = ((Texture2D)icon.texture).GetPixels().First(p => p.r > .9f || p.b > .9f);
            Say("HUD: " + icon.transform.parent.GetComponent<TMPro.TMP_Text>().text + " with a " + (ink.b > ink.r ? "blue male" : "pink female") + " icon");
        }
        foreach (var text in HostLoop.Gui()) Say("GUI: " + text);
        foreach (var text in MessageHud.Shown) Say("Message: " + text);
        MessageHud.Shown.Clear();
    }

    private static void Say(string text) => System.Console.WriteLine(text);
}

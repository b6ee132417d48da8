// Stand-in of the game's own types (creatures, AI, items, inventories, networking records,
// HUDs, console): only the members that src/ calls, with plain working behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IDoodadController { }

public class ZNetView : MonoBehaviour { }
public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class AnimalAI : BaseAI { }
public class Tameable : MonoBehaviour { }
public class Sadle : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
public class Growup : MonoBehaviour { }
public class EggGrow : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { public class ItemData { } }
public class Inventory { }
public class Skills : MonoBehaviour { }
public class HitData { }
public class Attack { }
public class GameCamera : MonoBehaviour { }
public class PlayerController : MonoBehaviour { }
public class InventoryGui : MonoBehaviour { }
public class Hud : MonoBehaviour { }
public class EnemyHud : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
public class ZSFX : MonoBehaviour { }
public class FootStep : MonoBehaviour { }
public class StaticTarget : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class CharacterDrop : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class Recipe : ScriptableObject { }
public class ObjectDB : MonoBehaviour { }
public class Terminal : MonoBehaviour { }
public class MessageHud : MonoBehaviour { }
public class Localization { }
public class ZNet : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class ZDOMan { }
public class ZDO { }
public struct ZDOID { }
public class ZPackage { }
public class ZRoutedRpc { }
public static class ZInput { }
public class ZoneSystem : MonoBehaviour { }
public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }
public static class Utils { }
public static class StringExtensionMethods { }

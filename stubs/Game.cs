// Stand-in of the game's own types (creatures, AI, items, inventories, networking records,
// HUDs, console): only the members that src/ calls, with plain working behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IDoodadController { bool IsValid(); }


public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo; public ZDO.ObjectType m_type; public bool m_distant; public bool m_persistent = true;
    private Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();
    /// <summary>A ZDO the scene is creating an instance for; otherwise Awake makes a new one.</summary>
    internal static ZDO Pending;
    private void Awake()
    {
        m_zdo = Pending ?? ZDOMan.instance?.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (m_zdo == null) return;
        m_zdo.Type = m_type; m_zdo.Distant = m_distant; m_zdo.Persistent = m_persistent;
        if (Pending == null) m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.Track(this);
    }
    private void LateUpdate() { if (m_zdo != null && m_zdo.IsOwner()) { m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation); } }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.Valid;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { m_zdo?.SetOwner(ZNet.GetUID()); }
    public void Register(string name, Action<long> f) => rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => rpcs[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => rpcs[name] = f;
    /// <summary>
    /// Without a target this stub sends to Everybody, while the game's overload sends the call to
    /// the record's owner.
    /// </summary>
    public void InvokeRPC(string name, params object[] args) { InvokeRPC(ZNetView.Everybody, name, args); }
    public void InvokeRPC(long target, string name, params object[] args)
    {
        if (!rpcs.TryGetValue(name, out var f)) return;
        // The handler runs at once on this machine with the local uid as sender, whatever the
        // target, while the game routes the call over the network to the target peers.
        var all = new object[args.Length + 1]; all[0] = ZNet.GetUID(); Array.Copy(args, 0, all, 1, args.Length);
        f.DynamicInvoke(all);
    }
    public const long Everybody = 0;
    public void Destroy() { if (m_zdo != null) ZDOMan.instance.DestroyZDO(m_zdo); ZNetScene.instance?.Forget(this); UnityEngine.Object.Destroy(gameObject); }
    public void SetLocalScale(Vector3 s) { transform.localScale = s; }
}

public static class ZDOVars
{
    public static readonly int s_maxInstances = H("MaxInstances"), s_eventCreature = H("EventCreature"), s_autoDespawn = H("AutoDespawn"),
        s_health = H("health"), s_level = H("level"), s_tamed = H("tamed"), s_tameTimeLeft = H("TameTimeLeft"), s_tameLastFeeding = H("TameLastFeeding"),
        s_user = H("user"), s_inUse = H("InUse"), s_items = H("items"), s_creator = H("creator"), s_stamina = H("stamina"),
        s_haveSaddleHash = H("HaveSaddle"), s_spawnTime = H("spawntime"), s_lovePoints = H("lovePoints"), s_pregnant = H("pregnant"),
        s_growStart = H("GrowStart"), s_addedDefaultItems = H("addedDefaultItems"), s_creatorName = H("creatorName"), s_seed = H("seed"),
        s_inBed = H("inBed"), s_offset = H("offset"), s_sex = H("sex"), s_playerID = H("playerID"), s_haveTargetHash = H("haveTarget"),
        s_tamedName = H("TamedName"), s_itemData = H("itemData");
    private static int H(string s) => s.GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid; internal bool Valid = true;
    private int prefab; private long owner; private Vector3 position; private Quaternion rotation = Quaternion.identity;
    public ObjectType Type; public bool Distant; public bool Persistent = true; public uint DataRevision;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private T Get<T>(int key, T fallback) => values.TryGetValue(key, out var v) && v is T t ? t : fallback;
    private void Put(int key, object v) { values[key] = v; DataRevision++; }
    /// <summary>The stored value under a key name, for the host's printout.</summary>
    public object Raw(string key) => values.TryGetValue(key.GetStableHashCode(), out var v) ? v : null;
    public ZDO(ZDOID id) { m_uid = id; }
    public int GetInt(int key, int d = 0) => Get(key, d);
    public int GetInt(string key, int d = 0) => GetInt(key.GetStableHashCode(), d);
    public long GetLong(int key, long d = 0) => Get(key, d);
    public long GetLong(string key, long d = 0) => GetLong(key.GetStableHashCode(), d);
    public float GetFloat(int key, float d = 0) => Get(key, d);
    public float GetFloat(string key, float d = 0) => GetFloat(key.GetStableHashCode(), d);
    public bool GetBool(int key, bool d = false) => values.TryGetValue(key, out var v) ? v is bool b ? b : v is int i ? i != 0 : d : d;
    public bool GetBool(string key, bool d = false) => GetBool(key.GetStableHashCode(), d);
    public string GetString(int key, string d = "") => Get(key, d);
    public string GetString(string key, string d = "") => GetString(key.GetStableHashCode(), d);
    public byte[] GetByteArray(int key, byte[] d = null) => Get(key, d);
    public byte[] GetByteArray(string key, byte[] d = null) => GetByteArray(key.GetStableHashCode(), d);
    public Vector3 GetVec3(int key, Vector3 d) => Get(key, d);
    public Vector3 GetVec3(string key, Vector3 d) => GetVec3(key.GetStableHashCode(), d);
    public ZDOID GetZDOID(string key) => Get(key.GetStableHashCode(), ZDOID.None);
    public void Set(int key, int v) => Put(key, v);
    public void Set(int key, long v) => Put(key, v);
    public void Set(int key, float v) => Put(key, v);
    public void Set(int key, bool v) => Put(key, v);
    public void Set(int key, string v) => Put(key, v);
    public void Set(int key, byte[] v) => Put(key, v);
    public void Set(int key, Vector3 v) => Put(key, v);
    public void Set(string key, int v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, long v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, float v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, bool v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, string v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, byte[] v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, Vector3 v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, ZDOID v) => Put(key.GetStableHashCode(), v);
    /// <summary>
    /// This stub drops a value of any type stored under the key, while the game's RemoveInt removes
    /// only an int.
    /// </summary>
    public bool RemoveInt(string key) => values.Remove(key.GetStableHashCode());
    private readonly Dictionary<string, string> custom = new Dictionary<string, string>();
    public IEnumerable<KeyValuePair<string, string>> CustomData() => custom;
    public void SetCustom(string key, string value) { custom[key] = value; DataRevision++; }
    public int GetPrefab() => prefab; public void SetPrefab(int p) { prefab = p; }
    public long GetOwner() => owner; public void SetOwner(long uid) { owner = uid; }
    public bool HasOwner() => owner != 0;
    public bool IsOwner() => owner == ZNet.GetUID();
    public Vector3 GetPosition() => position; public void SetPosition(Vector3 p) { position = p; }
    public Quaternion GetRotation() => rotation; public void SetRotation(Quaternion r) { rotation = r; }
    public void SetType(ObjectType t) { Type = t; }
    public void SetDistant(bool d) { Distant = d; }
    public bool IsValid() => Valid;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID { get; } public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private System.IO.MemoryStream stream; private System.IO.BinaryWriter writer; private System.IO.BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data) { stream = new System.IO.MemoryStream(); stream.Write(data, 0, data.Length); stream.Position = 0; writer = new System.IO.BinaryWriter(stream); reader = new System.IO.BinaryReader(stream); }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public void Write(int v) => writer.Write(v);
    public void Write(uint v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(double v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(byte v) => writer.Write(v);
    public void Write(ushort v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); writer.Write(v.w); }
    public void Write(Vector2i v) { writer.Write(v.x); writer.Write(v.y); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public ushort ReadUShort() => reader.ReadUInt16();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(reader.ReadInt32(), reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public int GetPos() => (int)stream.Position;
    public void SetPos(int p) => stream.Position = p;
    public int Size() => (int)stream.Length;
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
}
public class Character : MonoBehaviour, Hoverable
{
    private static readonly List<Character> all = new List<Character>();
    public string m_name = ""; public bool m_boss; public string m_bossEvent = ""; public bool m_flying; public bool m_canSwim = true;
    public float m_health = 10, m_speed = 4, m_runSpeed = 8, m_turnSpeed = 300, m_runTurnSpeed = 300, m_acceleration = 1, m_swimSpeed = 2, m_swimAcceleration = 0.05f, m_jumpForce = 10;
    protected BaseAI m_baseAI; protected ZNetView m_nview; protected Rigidbody m_body; protected bool m_run; protected Vector3 m_moveDir;
    protected bool m_tamed; protected int m_level = 1; protected bool m_attached;
    public static List<Character> GetAllCharacters() => all;
    public virtual void Awake() { m_baseAI = GetComponent<BaseAI>(); m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); if (!all.Contains(this)) all.Add(this); }
    public virtual void Start() { }
    public virtual void OnDestroy() { all.Remove(this); }
    private ZDO Z => m_nview ? m_nview.GetZDO() : null;
    public virtual string GetHoverText() { var tame = GetComponent<Tameable>(); return tame ? tame.GetHoverText() : ""; }
    public virtual string GetHoverName() => m_name;
    public virtual bool IsTamed() => Z != null ? Z.GetBool(ZDOVars.s_tamed) : m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; Z?.Set(ZDOVars.s_tamed, tamed); }
    public void SetLevel(int level) { m_level = level; Z?.Set(ZDOVars.s_level, level); }
    public int GetLevel() => Z != null ? Z.GetInt(ZDOVars.s_level, m_level) : m_level;
    public float GetHealth() => Z != null ? Z.GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    public void SetHealth(float h) { Z?.Set(ZDOVars.s_health, h); }
    public float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => GetMaxHealth() > 0 ? GetHealth() / GetMaxHealth() : 0;
    public bool IsDead() => GetHealth() <= 0;
    public virtual bool IsPlayer() => false;
    public BaseAI GetBaseAI() => m_baseAI;
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public float GetRadius() { var c = GetCollider(); return c ? c.radius * transform.lossyScale.x : 0.5f; }
    public Vector3 GetCenterPoint() { var c = GetCollider(); return c ? c.bounds.center : transform.position + Vector3.up; }
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    /// <summary>
    /// Always null in this stub, while the game returns the collider the body last stood on.
    /// </summary>
    public Collider GetLastGroundCollider() => null;
    public void SetRun(bool run) { m_run = run; }
    public bool IsRunning() => m_run;
    public float m_swimDepth = 1;
    private float Depth => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel - transform.position.y : -1;
    /// <summary>Deep enough water floats the body: it swims at its swim depth below the surface.</summary>
    private bool m_swimming;
    /// <summary>
    /// Here ground exists only at the flat height Physics.GroundY, while the game counts recent
    /// contact with any ground collider.
    /// </summary>
    public bool IsSwimming() => m_swimming; public bool InWater() => Depth > 0; public bool InLiquid() => InWater(); public bool IsOnGround() => !m_airborne && transform.position.y <= Physics.GroundY + 0.05f; public bool IsFlying() => m_flying;
    /// <summary>
    /// All three are always false here, while the game reports a teleport in progress, a knockback
    /// and a stagger.
    /// </summary>
    public bool IsTeleporting() => false; public bool IsKnockedBack() => false; public bool IsStaggering() => false;
    /// <summary>
    /// No attack is ever under way in this stub, and the Humanoid override does the same, while the
    /// game reports whether an attack animation is still playing.
    /// </summary>
    public virtual bool InAttack() => false;
    public bool IsAttached() => m_attached;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0;
    /// <summary>Sets the upward speed to the jump force and leaves the ground at once.</summary>
    public void Jump(bool force = false) { if (!m_body) return; m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, m_jumpForce, m_body.linearVelocity.z); m_airborne = true; }
    private bool m_airborne;
    public void Message(MessageHud.MessageType type, string msg) { MessageHud.Show(msg); }
    /// <summary>
    /// Both do nothing here, while in the game they tilt the body to the slope and record ground
    /// contact from collisions.
    /// </summary>
    public void UpdateGroundTilt(float dt) { }
    public void OnCollisionStay(Collision collision) { }
    public float GetRunSpeedFactor() => 1f;
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    /// <summary>Eases the body's level velocity toward the move direction at jog or run speed and turns it that way.</summary>
    public void UpdateWalking(float dt)
    {
        if (!m_body) return;
        var speed = m_run ? m_runSpeed * GetRunSpeedFactor() : m_speed; var v = m_body.linearVelocity;
        var level = Vector3.Lerp(new Vector3(v.x, 0, v.z), m_moveDir * speed, m_acceleration);
        m_body.linearVelocity = new Vector3(level.x, v.y, level.z);
        if (m_moveDir.sqrMagnitude > 0.01f)
        {
            float yaw = transform.eulerAngles.y, want = Mathf.Atan2(m_moveDir.x, m_moveDir.z) * Mathf.Rad2Deg, turn = (m_run ? m_runTurnSpeed : m_turnSpeed) * dt;
            transform.rotation = Quaternion.Euler(0, yaw + Mathf.Clamp(Mathf.DeltaAngle(yaw, want), -turn, turn), 0);
        }
    }
    /// <summary>The physics step: the owner moves its body, which then falls to the flat ground.</summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (Z == null || !Z.IsOwner() || IsDead()) return;
        UpdateWater(dt);
        if (!m_body || m_body.isKinematic || IsAttached()) return;
        UpdateMotion(dt);
        var v = m_body.linearVelocity;
        if (IsSwimming()) { v.y = 0; transform.position = new Vector3(transform.position.x, Mathf.Max(Physics.GroundY, ZoneSystem.instance.m_waterLevel - m_swimDepth), transform.position.z); }
        else if (transform.position.y > Physics.GroundY || v.y > 0) v.y += Physics.gravity.y * dt;
        var at = transform.position + v * dt;
        if (at.y <= Physics.GroundY) { at.y = Physics.GroundY; v.y = 0; m_airborne = false; }
        m_body.linearVelocity = v; transform.position = at;
    }
    public float GetSlideAngle() => 45f;
    public void UpdateMotion(float dt) { if (IsSwimming()) UpdateSwimming(dt); else UpdateWalking(dt); }
    /// <summary>A body that can swim swims in water of its swim depth or deeper.</summary>
    public void UpdateWater(float dt) { m_swimming = m_canSwim && Depth >= m_swimDepth - 0.05f; }
    public virtual void UseStamina(float stamina) { }
    /// <summary>Eases the level velocity toward the move direction at swim speed.</summary>
    public void UpdateSwimming(float dt)
    {
        if (!m_body) return;
        var level = Vector3.Lerp(new Vector3(m_body.linearVelocity.x, 0, m_body.linearVelocity.z), m_moveDir * m_swimSpeed, m_swimAcceleration);
        m_body.linearVelocity = level;
        if (m_moveDir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(new Vector3(m_moveDir.x, 0, m_moveDir.z));
    }
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal) { SetHealth(GetHealth() - hit.GetTotalDamage()); if (IsDead()) OnDeath(); }
    /// <summary>A dead creature's tame part drops its gear, then the creature is removed from the world.</summary>
    protected virtual void OnDeath() { GetComponent<Tameable>()?.OnDeath(); if (!IsPlayer()) m_nview?.Destroy(); }
    /// <summary>
    /// Acts on any peer in this stub, while the game's handler changes the tame flag only on the
    /// record's owner.
    /// </summary>
    public void RPC_SetTamed(long sender, bool tamed) { if (IsTamed() == tamed) return; SetTamed(tamed); }
}
public class EffectList { public GameObject[] Create(Vector3 position, Quaternion rotation) => new GameObject[0]; }
public class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomShield = new GameObject[0];
    protected Inventory m_inventory; protected ItemDrop.ItemData m_currentWeapon; protected float m_lastAttack = -1000;
    public override void Awake() { base.Awake(); m_inventory = new Inventory("Inventory", 8, 4); }
    /// <summary>Carries its default items and holds the first one that can attack.</summary>
    public override void Start()
    {
        base.Start();
        // Only m_defaultItems are given here and m_randomWeapon and m_randomShield are ignored,
        // while the game also hands out a random pick from each such list.
        foreach (var prefab in m_defaultItems)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab;
            m_inventory.AddItem(item); if (m_currentWeapon == null && item.HavePrimaryAttack()) m_currentWeapon = item;
        }
    }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_currentWeapon;
    /// <summary>
    /// Reports only whether a weapon is already held, while the game's EquipBestWeapon chooses and
    /// equips the item that suits the target, hurt friend or friend.
    /// </summary>
    public bool EquipBestWeapon(Character target, StaticTarget staticTarget, Character hurtFriend, Character friend) => m_currentWeapon != null;
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttack;
    public override bool InAttack() => false;
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        m_lastAttack = Time.time; var weapon = m_currentWeapon;
        var attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        return attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation) && attack.Start(this, weapon);
    }
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!m_inventory.ContainsItem(item)) return false;
        if (m_currentWeapon != null) m_currentWeapon.m_equipped = false;
        m_currentWeapon = item; item.m_equipped = true; return true;
    }
    /// <summary>Takes a world item into the inventory when it allows pickup and fits; the item then leaves the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || !drop.CanPickup(autoPickupDelay) || !m_inventory.AddItem(drop.m_itemData.Clone())) return false;
        if (go.GetComponent<ZNetView>() is ZNetView view && view) view.Destroy(); else Destroy(go);
        return true;
    }
}
public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    private static readonly List<Player> players = new List<Player>();
    public long PlayerID = 1; public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private Vector3 m_detachOffset; private GameObject m_hovering; private RaycastHit[] m_raycastHoverHits = new RaycastHit[64];
    private ZSyncAnimation m_zanim; private string m_attachAnimation = ""; private IDoodadController m_doodadController; private Transform m_attachPoint;
    private Skills m_skills; private PieceTable m_buildPieces; public float m_maxCarryWeight = 300;
    public float m_maxStamina = 100, m_staminaRegen = 5, m_staminaRegenDelay = 1, m_autoPickupRange = 2;
    private float m_stamina = 100, m_staminaRegenTimer, m_attackDrawTime; private bool m_attack, m_attackHold; private Vector3 m_lookDir;
    public float GetStamina() => m_stamina; public float GetMaxStamina() => m_maxStamina;
    public override void UseStamina(float stamina) { if (stamina <= 0) return; m_stamina = Mathf.Max(0, m_stamina - stamina); m_staminaRegenTimer = m_staminaRegenDelay; }
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0) { m_lookDir = dir.normalized; }
    public override void Awake() { base.Awake(); if (!players.Contains(this)) players.Add(this); m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>(); m_zanim = GetComponent<ZSyncAnimation>(); m_nview?.GetZDO()?.Set(ZDOVars.s_playerID, PlayerID); }
    public override void OnDestroy() { base.OnDestroy(); players.Remove(this); }
    public static List<Player> GetAllPlayers() => players;
    public static Player GetClosestPlayer(Vector3 point, float maxRange) { Player best = null; float d = maxRange; foreach (var p in players) { float x = Vector3.Distance(p.transform.position, point); if (x <= d) { d = x; best = p; } } return best; }
    public override bool IsPlayer() => true;
    public long GetPlayerID() => PlayerID;
    public ZDOID GetZDOID() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public GameObject GetHoverObject() => m_hovering;
    public void SetHoverObject(GameObject go) { m_hovering = go; }
    public Skills GetSkills() => m_skills;
    public void RaiseSkill(Skills.SkillType skill, float value = 1) { if (m_skills) m_skills.RaiseSkill(skill, value); }
    public float GetSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetSkillFactor(skill) : 0;
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills ? m_skills.GetSkillLevel(skill) : 0;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    /// <summary>
    /// All four are always false here, while the game reports a raised shield, a dodge roll, a
    /// cutscene and a held build tool.
    /// </summary>
    public bool IsBlocking() => false; public bool InDodge() => false; public bool InCutscene() => false; public bool InPlaceMode() => false;
    public Quaternion GetLookYaw() => Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0);
    public PieceTable GetBuildTool() => m_buildPieces;
    public void SetBuildTool(PieceTable table) { m_buildPieces = table; }
    /// <summary>
    /// Always true in this stub, while the game checks known recipes and carried resources for the
    /// mode asked.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) => true;
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController c) { m_doodadController = c; }
    public void StopDoodadControl() { if (m_doodadController is Sadle s) s.OnUseStop(this); m_doodadController = null; }
    public void SetDoodadControlls(ref Vector3 moveDir, ref Vector3 lookDir, ref bool run, ref bool autoRun, bool block) { if (m_doodadController is Sadle s) s.ApplyControlls(moveDir, lookDir, run, autoRun, block); }
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    { m_attached = true; m_attachPoint = attachPoint; m_attachAnimation = attachAnimation; m_detachOffset = detachOffset; m_zanim?.SetBool(attachAnimation, true); }
    public void AttachStop() { if (!m_attached) return; if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset); m_attached = false; m_attachPoint = null; m_zanim?.SetBool(m_attachAnimation, false); }
    public bool Interact(GameObject go, bool hold, bool alt) { var i = go ? go.GetComponentInParent<Interactable>() : null; return i != null && i.Interact(this, hold, alt); }
    /// <summary>
    /// Moves the player at once here, while the game starts a teleport that waits for the
    /// destination area before placing the player.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { transform.position = pos; transform.rotation = rot; return true; }
    private bool TakeInput() => true;
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_doodadController != null)
        {
            Vector3 look = transform.forward;
            SetDoodadControlls(ref movedir, ref look, ref run, ref autoRun, blockHold);
            // Jumping or attacking leaves the saddle.
            if (jump | attack | attackHold | secondaryAttack) StopDoodadControl();
        }
        m_moveDir = movedir; m_run = run; m_attack = attack; m_attackHold = attackHold;
    }
    /// <summary>Nothing is hovered while the player controls a saddle, places a piece or is dead.</summary>
    private void UpdateHover()
    {
        if (m_doodadController != null || InPlaceMode() || IsDead()) { m_hovering = null; return; }
        FindHoverObject(out m_hovering, out _);
    }
    /// <summary>The nearest hit of the camera's ray, past the player itself, that lies under something interactable or hoverable.</summary>
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null; hoverCreature = null;
        var eye = GameCamera.instance ? GameCamera.instance.transform : null; if (!eye) return;
        int count = Physics.RaycastNonAlloc(eye.position, eye.forward, m_raycastHoverHits, 50f, -1, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var hit = m_raycastHoverHits[i].collider;
            if (!hit || hit.transform.IsChildOf(transform)) continue;
            var target = hit.GetComponentInParent<Interactable>() as Component ?? hit.GetComponentInParent<Hoverable>() as Component;
            if (!target) continue;
            hover = target.gameObject; hoverCreature = hit.GetComponentInParent<Character>(); return;
        }
    }
    /// <summary>The creature that the camera's ray meets first, when its body lies within reach of the player; the player and the body it sits on are passed over.</summary>
    internal Character AimedCreature(float reach)
    {
        var eye = GameCamera.instance ? GameCamera.instance.transform : null; if (!eye) return null;
        foreach (var hit in Physics.RaycastAll(eye.position, eye.forward, 50f))
        {
            var body = hit.collider.GetComponentInParent<Character>();
            if (!body || body == this || (m_attachPoint && m_attachPoint.IsChildOf(body.transform))) continue;
            return Vector3.Distance(hit.collider.ClosestPoint(transform.position), transform.position) <= reach ? body : null;
        }
        return null;
    }
    /// <summary>Picks up each item that allows it within range of a point one metre above the player.</summary>
    private void AutoPickup(float dt)
    {
        Vector3 origin = transform.position + Vector3.up;
        foreach (var item in ItemDrop.s_instances.ToArray())
            if (item && item.m_autoPickup && Vector3.Distance(item.transform.position, origin) < m_autoPickupRange) Pickup(item.gameObject, true, true);
    }
    private void Update()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        float dt = Time.deltaTime;
        if ((m_staminaRegenTimer -= dt) <= 0) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        UpdateHover();
        if (ZInput.GetButtonDown("Use") && m_hovering) Interact(m_hovering, false, false);
        // a drawing weapon draws while Attack is held and shoots on release; any other starts its primary attack
        var weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw) UpdateAttackBowDraw(weapon, dt);
        else if (m_attack) StartAttack(null, false);
        m_attack = false;
        AutoPickup(dt);
        UpdateAttach(); UpdateDoodadControls(dt);
    }
    private void UpdateAttach() { if (!m_attached) return; if (!m_attachPoint) { AttachStop(); return; } transform.position = m_attachPoint.position; transform.rotation = m_attachPoint.rotation; }
    /// <summary>Nothing is drawn while attached; held, the draw costs the weapon's drain per second; released after a draw, it shoots.</summary>
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (IsAttached()) { m_attackDrawTime = 0; return; }
        if (!m_attackHold) { if (m_attackDrawTime > 0) StartAttack(null, false); m_attackDrawTime = 0; return; }
        m_attackDrawTime += dt;
        UseStamina(weapon.GetDrawStaminaDrain() * dt);
    }
    /// <summary>A controller that is gone (its creature died) ends the control.</summary>
    private void UpdateDoodadControls(float dt) { if (m_doodadController != null && !m_doodadController.IsValid()) StopDoodadControl(); }
    private void UpdateEyeRotation() { }
}
/// <summary>Turns the held keys into the local player's controls each physics step: W/S/A/D move, Shift runs, the Jump button jumps, the Attack button attacks.</summary>
public class PlayerController : MonoBehaviour
{
    private bool TakeInput(bool look = false) => true;
    private static float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1 : 0) - (Input.GetKey(minus) ? 1 : 0);
    private void FixedUpdate()
    {
        var p = GetComponent<Player>(); if (p != Player.m_localPlayer || !TakeInput()) return;
        // Reads fixed keys here, while the game reads its remappable bindings and the gamepad.
        p.SetControls(new Vector3(Axis(KeyCode.D, KeyCode.A), 0, Axis(KeyCode.W, KeyCode.S)), ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false, false, false, ZInput.GetButtonDown("Jump"), false, Input.GetKey(KeyCode.LeftShift), false, false);
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_randomFly;
    protected Tameable m_tamable; protected Character m_character; protected ZNetView m_nview; protected ZSyncAnimation m_animator;
    public virtual void Awake()
    {
        m_tamable = GetComponent<Tameable>(); m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); m_animator = GetComponent<ZSyncAnimation>();
        if (m_nview && m_nview.GetZDO() is ZDO z && z.GetLong(ZDOVars.s_spawnTime, 0) == 0) z.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        var d = point - transform.position; d.y = 0;
        if (d.magnitude <= dist) { StopMoving(); return true; }
        // Slides the transform straight toward the point with no pathfinding or turning, while the
        // game steers the character along a navigation path.
        transform.position += d.normalized * Mathf.Min(d.magnitude, (run ? 8 : 4) * dt); return false;
    }
    public void StopMoving() { }
    /// <summary>
    /// Every path exists and every non-null target counts as seen in this stub, while the game asks
    /// its pathfinder and checks view range and line of sight.
    /// </summary>
    public bool HavePath(Vector3 target) => true;
    public bool CanUseAttack(ItemDrop.ItemData item) => true;
    /// <summary>
    /// Never alerted or asleep here, while the game keeps both as state that changes during play.
    /// </summary>
    public bool IsAlerted() => false; public bool IsSleeping() => false;
    public bool IsEnemy(Character other) => other && other != m_character && !other.IsTamed() && !other.IsPlayer();
    public bool CanSeeTarget(Character target) => target;
    public virtual Character GetTargetCreature() => null;
    /// <summary>The game's AI step runs from the physics step; the base part only asks whether this peer drives the creature.</summary>
    public void FixedUpdate() => UpdateAI(Time.fixedDeltaTime);
    public virtual bool UpdateAI(float dt) => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    public TimeSpan GetTimeSinceSpawned()
    {
        var z = m_nview ? m_nview.GetZDO() : null; if (z == null) return TimeSpan.Zero;
        long t = z.GetLong(ZDOVars.s_spawnTime, 0); if (t == 0) { t = ZNet.instance.GetTime().Ticks; z.Set(ZDOVars.s_spawnTime, t); }
        return ZNet.instance.GetTime() - new DateTime(t);
    }
}
public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>(); public float m_consumeSearchInterval = 10, m_consumeSearchRange = 5, m_consumeRange = 2, m_minAttackInterval;
    public bool m_fleeIfNotAlerted; public Action<ItemDrop> m_onConsumedItem;
    private ItemDrop m_consumeTarget; private float m_timeSinceAttacking; private float m_consumeSearchTimer; private Character m_targetCreature; private StaticTarget m_targetStatic;
    public override Character GetTargetCreature() => m_targetCreature;
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval) { m_consumeSearchTimer = 0; if (m_tamable && !m_tamable.IsHungry()) return false; m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange); }
        if (!m_consumeTarget) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            m_consumeTarget.GetComponent<ZNetView>()?.Destroy();
            m_onConsumedItem?.Invoke(m_consumeTarget);
            if (humanoid) humanoid.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
            m_animator?.SetTrigger("consume");
            m_consumeTarget = null;
        }
        return true;
    }
    private ItemDrop FindClosestConsumableItem(float range)
    {
        ItemDrop best = null; float d = range;
        foreach (var item in ItemDrop.s_instances) { if (!item || !CanConsume(item.m_itemData)) continue; float x = Vector3.Distance(item.transform.position, transform.position); if (x <= d) { d = x; best = item; } }
        return best;
    }
    public bool CanConsume(ItemDrop.ItemData item) { foreach (var i in m_consumeItems) if (i && i.m_itemData.m_shared.m_name == item.m_shared.m_name) return true; return false; }
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_tamable && m_tamable.m_saddle && m_tamable.m_saddle.UpdateRiding(dt)) return true;
        UpdateTarget(m_character as Humanoid, dt, out _, out _);
        if (m_targetCreature && Vector3.Distance(m_targetCreature.transform.position, transform.position) < 2) DoAttack(m_targetCreature, false);
        if (!UpdateConsumeItem(m_character as Humanoid, dt)) SelectBestAttack(m_character as Humanoid, dt);
        return true;
    }
    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt) => humanoid ? humanoid.GetCurrentWeapon() : null;
    public bool DoAttack(Character target, bool isFriend) { m_timeSinceAttacking = 0; return m_character is Humanoid h && h.StartAttack(target, false); }
    /// <summary>Targets the closest foe within 10 m: a player for a wild creature, a wild one for a tame.</summary>
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        // The reach and the choice of foes are fixed here, while the game uses the creature's own
        // view and hearing ranges and its faction rules.
        m_targetCreature = null; float best = 10;
        foreach (var c in Character.GetAllCharacters())
            if (c && !c.IsDead() && (m_character.IsTamed() ? IsEnemy(c) : c.IsPlayer()) && Vector3.Distance(c.transform.position, transform.position) is float d && d < best) { best = d; m_targetCreature = c; }
        canHearTarget = canSeeTarget = m_targetCreature;
    }
}
public class AnimalAI : BaseAI { public override void Awake() { base.Awake(); } }

public class Tameable : MonoBehaviour, Interactable
{
    public float m_fedDuration = 30, m_tamingTime = 1800, m_unsummonDistance, m_unsummonOnOwnerLogoutSeconds; public bool m_startsTamed;
    public ItemDrop m_saddleItem; public Sadle m_saddle; public Action m_onConsumedItem;
    protected Character m_character; protected MonsterAI m_monsterAI; protected ZNetView m_nview;
    public virtual void Awake()
    {
        m_character = GetComponent<Character>(); m_monsterAI = GetComponent<MonsterAI>(); m_nview = GetComponent<ZNetView>();
        if (m_monsterAI) m_monsterAI.m_onConsumedItem = OnConsumedItem;
        InvokeRepeating(nameof(TamingUpdate), 3f, 3f);
    }
    private ZDO Z => m_nview ? m_nview.GetZDO() : null;
    public bool IsTamed() => m_character && m_character.IsTamed();
    public bool IsHungry()
    {
        if (Z == null) return false;
        var last = new DateTime(Z.GetLong(ZDOVars.s_tameLastFeeding, 0));
        return (ZNet.instance.GetTime() - last).TotalSeconds > m_fedDuration;
    }
    public float GetRemainingTime() => Z != null ? Z.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;
    public string GetHoverText() => m_character ? m_character.GetHoverName() + (IsTamed() ? " (tame)" : "") : "";
    public string GetHoverName() => m_character ? m_character.GetHoverName() : "";
    public void TamingUpdate()
    {
        if (Z == null || !Z.IsOwner() || IsTamed() || IsHungry()) return;
        float left = GetRemainingTime() - 3f; Z.Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0) Tame();
    }
    public void Tame() { if (m_character && !m_character.IsTamed()) m_character.RPC_SetTamed(0, true); }
    /// <summary>
    /// Does nothing here, while the game's Interact pets a tame creature or toggles whether it
    /// follows the player.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void OnConsumedItem(ItemDrop item) { Z?.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks); m_onConsumedItem?.Invoke(); }
    public void OnDeath() { DropSaddle(transform.position); }
    public bool DropSaddle(Vector3 userPoint) { if (!m_saddleItem || Z == null || !Z.GetBool(ZDOVars.s_haveSaddleHash)) return false; Z.Set(ZDOVars.s_haveSaddleHash, false); ItemDrop.DropItem(m_saddleItem.m_itemData.Clone(), 1, userPoint, Quaternion.identity); return true; }
    public bool HaveRider() => m_saddle && m_saddle.HaveValidUser();
}

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public Transform m_attachPoint; public string m_attachAnimation = "attach_lox"; public string m_hoverText = "Saddle"; public float m_maxUseRange = 10;
    public float m_maxStamina = 100, m_runStaminaDrain = 10, m_swimStaminaDrain = 10, m_staminaRegen = 2, m_staminaRegenHungry = 1;
    protected Character m_character; protected Tameable m_tambable; protected ZNetView m_nview; protected MonsterAI m_monsterAI;
    protected Vector3 m_controlDir; protected int m_speed; protected float m_rideSkill;
    public virtual void Awake() { m_character = GetComponentInParent<Character>(); m_tambable = GetComponentInParent<Tameable>(); m_nview = GetComponentInParent<ZNetView>(); m_monsterAI = GetComponentInParent<MonsterAI>(); }
    private ZDO Z => m_nview ? m_nview.GetZDO() : null;
    public bool IsValid() => this && m_nview && m_nview.IsValid();
    public Character GetCharacter() => m_character;
    public Tameable GetTameable() => m_tambable;
    public float GetStamina() => Z != null ? Z.GetFloat(ZDOVars.s_stamina, m_maxStamina) : m_maxStamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetRiderSkill() => m_rideSkill;
    public long GetUser() => Z != null ? Z.GetLong(ZDOVars.s_user) : 0;
    public bool HaveValidUser() { long u = GetUser(); if (u == 0) return false; foreach (var p in Player.GetAllPlayers()) if (p.GetPlayerID() == u) return true; return false; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Control is granted at once when no valid rider holds it, with no range check and no
    /// attaching, while the game asks the owner by RPC and attaches the player at the saddle once
    /// granted.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) { if (hold || !(user is Player p)) return false; if (HaveValidUser()) return false; Z?.Set(ZDOVars.s_user, p.GetPlayerID()); p.StartDoodadControl(this); return true; }
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill) { m_controlDir = rideDir; m_speed = rideSpeed; m_rideSkill = skill; }
    public void OnUseStop(Player player) { Z?.Set(ZDOVars.s_user, 0L); player.AttachStop(); }
    /// <summary>Drives the mount along the rider's facing at walk or run (running spends stamina); false when nobody steers it.</summary>
    public bool UpdateRiding(float dt)
    {
        if (!isActiveAndEnabled || !m_character || !m_character.IsTamed() || !HaveValidUser() || m_speed == 0) return false;
        bool run = m_speed == 2 && HaveStamina(1);
        if (m_character.IsSwimming()) UseStamina(m_swimStaminaDrain * dt); else if (run) UseStamina(m_runStaminaDrain * dt);
        m_character.SetRun(run); m_character.SetMoveDir(new Vector3(m_controlDir.x, 0, m_controlDir.z).normalized);
        return true;
    }
    /// <summary>
    /// Only forward input drives the mount and the skill sent is always 0, while the game keeps
    /// more speed states and sends the rider's riding skill.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { RPC_Controls(ZNet.GetUID(), lookDir, moveDir.z > 0 ? (run ? 2 : 1) : 0, 0); }
    private void ResetControlls() { m_controlDir = Vector3.zero; m_speed = 0; }
    private void FixedUpdate() { if (!m_character || !m_character.IsTamed()) return; if (m_speed == 0) m_character.SetMoveDir(Vector3.zero); UpdateStamina(Time.fixedDeltaTime); }
    private void UpdateStamina(float dt) { if (Z == null) return; float regen = m_tambable && m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen; Z.Set(ZDOVars.s_stamina, Mathf.Min(m_maxStamina, GetStamina() + regen * dt)); }
    private bool HaveStamina(float amount) => GetStamina() >= amount;
    private void UseStamina(float v) { Z?.Set(ZDOVars.s_stamina, Mathf.Max(0, GetStamina() - v)); }
    /// <summary>
    /// These handlers do nothing in this stub, while in the game they grant or refuse control,
    /// release the rider and take the saddle off.
    /// </summary>
    public void RPC_RequestControl(long sender, long playerID) { }
    public void RPC_RequestRespons(long sender, bool granted) { }
    public void RPC_ReleaseControl(long sender, long playerID) { }
    public void RPC_RemoveSaddle(long sender, Vector3 userPoint) { }
}
/// <summary>The game's own breeding, reduced to its timer and its pregnancy mark: a tame beside a tame partner of its kind gets pregnant.</summary>
public class Procreation : MonoBehaviour
{
    private void Start() => InvokeRepeating(nameof(Procreate), 10f, 10f);
    private void Procreate()
    {
        var z = GetComponent<ZNetView>()?.GetZDO();
        // The game's breeding also counts love points, limits the creatures nearby and spawns
        // offspring when the pregnancy ends, and this stub only sets the mark.
        if (z != null && z.IsOwner() && z.GetLong(ZDOVars.s_pregnant, 0) == 0 && ReadyForProcreation()) z.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }
    private bool ReadyForProcreation() => GetComponent<Character>() is Character c && c.IsTamed()
        && Character.GetAllCharacters().Exists(o => o && o != c && o.IsTamed() && o.name == c.name && Vector3.Distance(o.transform.position, c.transform.position) < 4);
}
public class Growup : MonoBehaviour
{
    public float m_growTime = 60; public bool m_inheritTame = true; public GameObject m_grownPrefab; public List<GrownEntry> m_altGrownPrefabs = new List<GrownEntry>();
    public class GrownEntry { public GameObject m_prefab; public float m_weight; }
    private void Start() => InvokeRepeating(nameof(GrowUpdate), 5f, 5f);
    private void GrowUpdate()
    {
        var view = GetComponent<ZNetView>(); var z = view ? view.GetZDO() : null; if (z == null || !m_grownPrefab) return;
        var age = (ZNet.instance.GetTime() - new DateTime(z.GetLong(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;
        if (age <= m_growTime) return;
        // Always grows into m_grownPrefab and ignores m_altGrownPrefabs, while the game picks one
        // of those alternatives by weight when the list has entries.
        var adult = UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        var c = GetComponent<Character>(); var a = adult.GetComponent<Character>();
        if (a && c) { if (m_inheritTame) a.SetTamed(c.IsTamed()); a.SetLevel(c.GetLevel()); }
        view.Destroy();
    }
}
public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60; public GameObject m_grownPrefab; public bool m_tamed; public bool m_requireNearbyFire, m_requireUnderRoof;
    /// <summary>
    /// Always true here, so m_requireNearbyFire and m_requireUnderRoof have no effect, while the
    /// game's check demands the fire or roof those flags ask for.
    /// </summary>
    private bool CanGrow() => true;
    private void UpdateEffects(float grow) { }
    private void Start() => InvokeRepeating(nameof(GrowUpdate), 5f, 5f);
    private void GrowUpdate()
    {
        var view = GetComponent<ZNetView>(); var z = view ? view.GetZDO() : null; if (z == null || !m_grownPrefab) return;
        if (!CanGrow()) { z.Set(ZDOVars.s_growStart, 0f); UpdateEffects(0); return; }
        float start = z.GetFloat(ZDOVars.s_growStart, 0f); if (start <= 0) { z.Set(ZDOVars.s_growStart, (float)ZNet.instance.GetTimeSeconds()); return; }
        float grow = (float)ZNet.instance.GetTimeSeconds() - start; UpdateEffects(grow);
        if (grow < m_growTime) return;
        var young = UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        if (m_tamed) young.GetComponent<Character>()?.SetTamed(true);
        view.Destroy();
    }
}
public class Container : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Chest"; public int m_width = 3, m_height = 2; public GameObject m_open, m_closed; public bool m_autoDestroyEmpty, m_checkGuardStone;
    protected Inventory m_inventory; protected ZNetView m_nview; protected bool m_inUse;
    private void Awake() { m_nview = GetComponentInParent<ZNetView>(); m_inventory = new Inventory(m_name, m_width, m_height); m_inventory.m_onChanged += Save; Load(); }
    public Inventory GetInventory() { if (m_inventory == null) Awake(); return m_inventory; }
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; m_nview?.GetZDO()?.Set(ZDOVars.s_inUse, inUse ? 1 : 0); }
    public bool Interact(Humanoid character, bool hold, bool alt) { if (hold || !(character is Player p)) return false; RPC_RequestOpen(ZNet.GetUID(), p.GetPlayerID()); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name; public string GetHoverName() => m_name;
    /// <summary>The inventory is kept on the record as base64 text.</summary>
    private void Save() { var z = m_nview ? m_nview.GetZDO() : null; if (z == null || loading) return; var p = new ZPackage(); m_inventory.Save(p); z.Set(ZDOVars.s_items, p.GetBase64()); }
    private bool loading;
    private bool Load()
    {
        var z = m_nview ? m_nview.GetZDO() : null; if (z == null) return false;
        string data = z.GetString(ZDOVars.s_items); if (data.Length == 0) return true;
        loading = true; try { m_inventory.Load(new ZPackage(data)); } finally { loading = false; }
        return true;
    }
    /// <summary>
    /// Here any request opens a container no one has open, while the game asks the owner by RPC
    /// and, with m_checkGuardStone, also checks ward access.
    /// </summary>
    private void RPC_RequestOpen(long uid, long playerID) { RPC_OpenResponse(uid, !m_inUse); }
    private void RPC_RequestStack(long uid, long playerID) { RPC_StackResponse(uid, true); }
    private void RPC_RequestTakeAll(long uid, long playerID) { RPC_TakeAllResponse(uid, true); }
    private void RPC_OpenResponse(long uid, bool granted) { if (granted && Player.m_localPlayer) InventoryGui.instance?.Show(this); }
    /// <summary>Moves the local player's items of kinds this container already holds into it.</summary>
    private void RPC_StackResponse(long uid, bool granted)
    {
        var bag = Player.m_localPlayer?.GetInventory(); if (!granted || bag == null) return;
        foreach (var item in bag.GetAllItems().Where(i => m_inventory.GetAllItems().Any(h => h.m_shared.m_name == i.m_shared.m_name)).ToList())
            if (m_inventory.AddItem(item.Clone())) bag.RemoveItem(item);
    }
    /// <summary>Moves everything in this container into the local player's inventory, as far as it fits.</summary>
    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        var bag = Player.m_localPlayer?.GetInventory(); if (!granted || bag == null) return;
        foreach (var item in m_inventory.GetAllItems().ToList())
            if (bag.AddItem(item.Clone())) m_inventory.RemoveItem(item);
    }
    public void StackAll() { if (Player.m_localPlayer) RPC_RequestStack(ZNet.GetUID(), Player.m_localPlayer.GetPlayerID()); }
    public void TakeAll(Humanoid character) { if (character is Player p) RPC_RequestTakeAll(ZNet.GetUID(), p.GetPlayerID()); }
}
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData(); public bool m_autoPickup = true;
    protected ZNetView m_nview;
    /// <summary>The item is of its own prefab, not of the template that a clone copied it from.</summary>
    public virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject)) ?? m_itemData.m_dropPrefab; s_instances.Add(this); Load(); }
    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character.Pickup(gameObject);
    public bool UseItem(Humanoid user, ItemData item) => false;
    private void OnDestroy() { s_instances.Remove(this); }
    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    /// <summary>
    /// Always true here, while the game refuses a pickup during the short delay after an item is
    /// dropped when that delay is asked for.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => true;
    public void Load() { var z = m_nview ? m_nview.GetZDO() : null; if (z == null) return; m_itemData.m_stack = z.GetInt("stack", m_itemData.m_stack); m_itemData.m_quality = z.GetInt("quality", m_itemData.m_quality); foreach (var kv in z.CustomData()) m_itemData.m_customData[kv.Key] = kv.Value; }
    public static void SaveToZDO(ItemData item, ZDO z) { z.Set("stack", item.m_stack); z.Set("quality", item.m_quality); z.Set("durability", item.m_durability); foreach (var kv in item.m_customData) z.SetCustom(kv.Key, kv.Value); }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab) return null;
        var go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation); var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_dropPrefab = item.m_dropPrefab; if (amount > 0) drop.m_itemData.m_stack = amount;
        var z = go.GetComponent<ZNetView>()?.GetZDO(); if (z != null) SaveToZDO(drop.m_itemData, z);
        return drop;
    }
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }
        public enum AiTarget { Enemy, FriendHurt, Friend }
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = ""; public ItemType m_itemType = ItemType.Material; public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_weight = 1; public Sprite[] m_icons = new Sprite[0]; public Skills.SkillType m_skillType; public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces; public AiTarget m_aiTargetType; public HitData.DamageTypes m_damages; public float m_aiAttackRange = 2, m_aiAttackRangeMin, m_aiAttackInterval = 2, m_aiAttackMaxAngle = 15; public float m_food;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel; public float m_durability = 100; public long m_crafterID; public string m_crafterName = "";
        public bool m_equipped; public Vector2i m_gridPos; public GameObject m_dropPrefab; public float m_lastAttackTime;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData); return c; }
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        public float GetDrawStaminaDrain() => m_shared.m_attack.m_drawStaminaDrain;
        public void Save(ZPackage p)
        {
            p.Write(m_dropPrefab ? m_dropPrefab.name : ""); p.Write(m_stack); p.Write(m_durability); p.Write(m_gridPos); p.Write(m_equipped); p.Write(m_quality); p.Write(m_variant);
            p.Write(m_crafterID); p.Write(m_crafterName); p.Write(m_customData.Count); foreach (var kv in m_customData) { p.Write(kv.Key); p.Write(kv.Value); } p.Write((byte)m_worldLevel);
        }
        /// <summary>Reads one record written by Save into item; the prefab name picks the shared data.</summary>
        public static void Load(ZPackage p, ItemData item, Version.Item version)
        {
            string prefab = p.ReadString(); var source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (source) { item.m_shared = source.GetComponent<ItemDrop>().m_itemData.m_shared; item.m_dropPrefab = source; }
            item.m_stack = p.ReadInt(); item.m_durability = p.ReadSingle(); item.m_gridPos = p.ReadVector2i(); item.m_equipped = p.ReadBool(); item.m_quality = p.ReadInt(); item.m_variant = p.ReadInt();
            item.m_crafterID = p.ReadLong(); item.m_crafterName = p.ReadString(); item.m_customData.Clear(); int n = p.ReadInt(); for (int i = 0; i < n; i++) item.m_customData[p.ReadString()] = p.ReadString(); item.m_worldLevel = p.ReadByte();
        }
        public static (int, ItemData) Load(ZPackage p, Version.Item version) { int pos = p.GetPos(); string prefab = p.ReadString(); p.SetPos(pos); var item = new ItemData(); Load(p, item, version); return (prefab.Length == 0 ? 0 : prefab.GetStableHashCode(), item); }
    }
}
public static class Version { public enum Item { Current = 110 } }
public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(); private readonly int width, height; public string m_name;
    public Action m_onChanged;
    public Inventory(string name, int w, int h) { m_name = name; width = w; height = h; }
    private void Changed(bool sendChanged = true, bool updateWeight = true) => m_onChanged?.Invoke();
    public int GetWidth() => width; public int GetHeight() => height;
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public int NrOfItems() => items.Count;
    public float GetTotalWeight() { float w = 0; foreach (var i in items) w += i.GetWeight(); return w; }
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => items.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    private bool FreeSlot(out Vector2i slot) { for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; } slot = default; return false; }
    /// <summary>
    /// A stack merges only when it fits whole into one existing stack, and CanAddItem ignores its
    /// stack argument, while the game's inventory spreads items over partial stacks and free slots.
    /// </summary>
    private ItemDrop.ItemData Stackable(ItemDrop.ItemData item) => items.Find(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Stackable(item) != null || FreeSlot(out _);
    public bool AddItem(ItemDrop.ItemData item)
    {
        var s = Stackable(item); if (s != null) { s.m_stack += item.m_stack; Changed(); return true; }
        if (!FreeSlot(out var slot)) return false; item.m_gridPos = slot; items.Add(item); Changed(); return true;
    }
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) { if (GetItemAt(pos.x, pos.y) != null) return false; item.m_gridPos = pos; items.Add(item); Changed(); return true; }
    public bool RemoveItem(ItemDrop.ItemData item) { bool r = items.Remove(item); if (r) Changed(); return r; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount) { if (!items.Contains(item)) return false; item.m_stack -= amount; if (item.m_stack <= 0) items.Remove(item); Changed(); return true; }
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);
    public void RemoveAll() { items.Clear(); Changed(); }
    /// <summary>The item format version, the stack count as a ushort, then each stack.</summary>
    public void Save(ZPackage p) { p.Write((int)Version.Item.Current); p.Write((ushort)items.Count); foreach (var i in items) i.Save(p); }
    public void Load(ZPackage p) { var v = (Version.Item)p.ReadInt(); int n = p.ReadUShort(); items.Clear(); for (int k = 0; k < n; k++) { var i = new ItemDrop.ItemData(); ItemDrop.ItemData.Load(p, i, v); items.Add(i); } Changed(); }
}
public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }
    public class Skill { public SkillType m_type; public float m_level, m_accumulator; }
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Skill Get(SkillType t) { if (!m_skillData.TryGetValue(t, out var s)) m_skillData[t] = s = new Skill { m_type = t }; return s; }
    public float GetSkillLevel(SkillType t) => m_skillData.TryGetValue(t, out var s) ? s.m_level : 0;
    public float GetSkillFactor(SkillType t) => GetSkillLevel(t) / 100f;
    /// <summary>
    /// Each whole unit of factor buys one level here, while in the game the gain depends on the
    /// skill's learn rate and higher levels need more to rise.
    /// </summary>
    public void RaiseSkill(SkillType t, float factor = 1) { var s = Get(t); s.m_accumulator += factor; while (s.m_accumulator >= 1 && s.m_level < 100) { s.m_accumulator -= 1; s.m_level += 1; } }
    /// <summary>Entries of skills this game does not know (not built in, not registered) are read past and dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_skillData.Clear(); int version = pkg.ReadInt(); int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var type = (SkillType)pkg.ReadInt(); float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            if (!Enum.IsDefined(typeof(SkillType), type) && Jotunn.Managers.SkillManager.Instance.GetSkill(type) == null) continue;
            var s = Get(type); s.m_level = level; s.m_accumulator = accumulator;
        }
    }
    public void Save(ZPackage pkg) { pkg.Write(2); pkg.Write(m_skillData.Count); foreach (var s in m_skillData.Values) { pkg.Write((int)s.m_type); pkg.Write(s.m_level); pkg.Write(s.m_accumulator); } }
}
public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public struct DamageTypes { public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison, m_spirit, m_lightning; public void Modify(float m) { m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_fire *= m; m_frost *= m; m_poison *= m; m_spirit *= m; m_lightning *= m; } public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison + m_spirit + m_lightning; }
    public DamageTypes m_damage; public HitType m_hitType; public Vector3 m_point;
    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType; public bool m_bowDraw; public string m_attackAnimation = ""; public int m_attackChainLevels; public int m_attackRandomAnimations; public float m_attackStamina = 10;
    public float m_attackRange = 2, m_drawStaminaDrain;
    private Humanoid m_character;
    private float GetAttackStamina() => m_attackStamina;
    /// <summary>Spends the attack's stamina and hits the creature that the attacking player aims at within reach.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        // Stamina is spent without checking there is enough and the hit lands at once, while the
        // game refuses an attack without the stamina and deals damage through the animation's hit
        // events.
        character.UseStamina(GetAttackStamina());
        var victim = (character as Player)?.AimedCreature(m_attackRange);
        if (victim) victim.ApplyDamage(new HitData { m_damage = weapon.m_shared.m_damages, m_hitType = HitData.HitType.PlayerHit, m_point = victim.GetCenterPoint() }, true, true);
        return true;
    }
}
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance; private Vector3 m_currentBaseOffset; private bool m_freeFly;
    private void Awake() { instance = this; }
    /// <summary>The camera looks out from the local player's eyes the way the player looks, else the way the player faces.</summary>
    private void LateUpdate()
    {
        var p = Player.m_localPlayer; if (!p) return;
        // The camera sits at the player's eyes, always in first person, while the game's camera
        // follows behind the player by default.
        transform.position = GetOffsetedEyePos();
        transform.rotation = p.GetLookDir().sqrMagnitude > 0 ? Quaternion.LookRotation(p.GetLookDir()) : p.transform.rotation;
    }
    private Vector3 GetOffsetedEyePos() => Player.m_localPlayer ? Player.m_localPlayer.transform.position + Vector3.up * 1.6f : Vector3.zero;
    private void UpdateCameraShake(float dt) { }
}
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance; private Container m_currentContainer;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_currentContainer;
    /// <summary>
    /// Only marks the container in use here, while the game also opens the inventory panels.
    /// </summary>
    public void Show(Container container) { m_currentContainer = container; if (container) container.SetInUse(true); }
    public void Hide() { if (m_currentContainer) m_currentContainer.SetInUse(false); m_currentContainer = null; }
}
public class Hud : MonoBehaviour
{
    public static Hud instance; private GameObject m_mountPanel;
    private void Awake() { instance = this; m_mountPanel = new GameObject("MountPanel"); m_mountPanel.transform.SetParent(transform, false); m_mountPanel.SetActive(false); }
    private void Update() { UpdateMount(Player.m_localPlayer, Time.deltaTime); }
    /// <summary>The mount panel shows while the player rides a saddle.</summary>
    private void UpdateMount(Player player, float dt) { m_mountPanel.SetActive(player && player.GetDoodadController() is Sadle); }
}
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    private class HudData { public Character m_character; public GameObject m_gui; public TMPro.TextMeshProUGUI m_name; }
    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private void Awake() { instance = this; }
    private void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        foreach (var gone in m_huds.Keys.Where(c => !c).ToList()) { Destroy(m_huds[gone].m_gui); m_huds.Remove(gone); }
        foreach (var c in Character.GetAllCharacters())
            if (c && !c.IsPlayer() && player && Vector3.Distance(c.transform.position, player.transform.position) < 30 && !m_huds.ContainsKey(c))
            { var gui = new GameObject("hud"); var name = gui.AddComponent<TMPro.TextMeshProUGUI>(); name.text = c.GetHoverName(); m_huds[c] = new HudData { m_character = c, m_gui = gui, m_name = name }; }
    }
    private void LateUpdate() { UpdateHuds(Player.m_localPlayer, null, Time.deltaTime); }
}
public class ZSyncAnimation : MonoBehaviour { private Dictionary<string, bool> bools = new Dictionary<string, bool>(); public void SetBool(string name, bool v) { bools[name] = v; } public void SetTrigger(string name) { } public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v; }
public class ZSFX : MonoBehaviour { private float volume = 1; public void SetVolumeModifier(float v) { volume = v; } public float GetVolumeModifier() => volume; }
public class FootStep : MonoBehaviour { private Character m_character; private void Awake() { m_character = GetComponent<Character>(); } public void SetEffectCreator(GameObject effectCreator) { } }
public class StaticTarget : MonoBehaviour { }
public class Chair : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }
    public Sprite m_icon; public string m_name = ""; public bool m_enabled = true; public PieceCategory m_category; public PieceUsage m_usage; public CraftingStation m_craftingStation;
    public enum PieceUsage { None = 0, Misc = 1, Storage = 2, Furniture = 4 }
}
public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); public List<Piece> m_availablePieces => m_pieces.ConvertAll(p => p.GetComponent<Piece>()); }
public class CharacterDrop : MonoBehaviour { public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1; } public List<Drop> m_drops = new List<Drop>(); }
public class CraftingStation : MonoBehaviour { public string m_name = ""; }
/// <summary>What crafting an item takes: the item, and each resource's prefab name and amount.</summary>
public class Recipe : ScriptableObject { public ItemDrop m_item; public string m_craftingStation; public List<(string item, int amount)> m_resources = new List<(string, int)>(); }
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance; public List<GameObject> m_items = new List<GameObject>(); public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i && i.name.GetStableHashCode() == hash);
}
public class Terminal : MonoBehaviour
{
    public static readonly SortedDictionary<string, ConsoleCommand> commands = new SortedDictionary<string, ConsoleCommand>(StringComparer.Ordinal);
    public readonly List<string> Output = new List<string>();
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public class ConsoleEventArgs
    {
        public string[] Args; public string FullLine; public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }
    public class ConsoleCommand
    {
        public string Command, Description; private readonly ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, object optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        { Command = command; Description = description; this.action = action; commands[command.ToLower()] = this; }
        public void RunAction(ConsoleEventArgs args) => action(args);
    }
    public void AddString(string text) { Output.Add(text); Console.WriteLine(text); }
    public bool TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this); if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLower(), out var c)) { AddString("Unknown command " + args[0]); return false; }
        try { c.RunAction(args); } catch (Exception e) { AddString("Command failed: " + e.Message); }
        return true;
    }
}
public class MessageHud : MonoBehaviour { public enum MessageType { TopLeft = 1, Center = 2 } public static readonly List<string> Shown = new List<string>(); public static void Show(string msg) { Shown.Add(msg); Console.WriteLine("[message] " + msg); } }
/// <summary>
/// Only strips the $ signs here, while the game replaces each $ token with its translation.
/// </summary>
public class Localization { public static Localization instance = new Localization(); public string Localize(string text) => (text ?? "").Replace("$", ""); }
public class ZNetPeer { public long m_uid; public Socket m_socket = new Socket(); public bool IsReady() => true; public class Socket { public string GetHostName() => "localhost"; } }
public class ZNet : MonoBehaviour
{
    public static ZNet instance; public static long LocalUID = 1; public long WorldUID = 42; public bool Server = true; public double TimeSeconds = 10000;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>(); public readonly HashSet<string> Admins = new HashSet<string> { "localhost" };
    private void Awake() { instance = this; }
    public static long GetUID() => LocalUID;
    public long GetWorldUID() => WorldUID;
    public bool IsServer() => Server;
    public bool IsAdmin(string host) => Admins.Contains(host);
    public bool LocalPlayerIsAdminOrHost() => Server || IsAdmin("localhost");
    /// <summary>
    /// The clock stands still here until TimeSeconds is changed, while the game's world time
    /// advances on its own.
    /// </summary>
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(TimeSeconds);
    public double GetTimeSeconds() => TimeSeconds;
    public ZNetPeer GetServerPeer() => Server ? null : peers.Find(p => p.m_uid != LocalUID);
    public ZNetPeer GetPeer(long uid) => uid == LocalUID ? new ZNetPeer { m_uid = uid } : peers.Find(p => p.m_uid == uid);
    /// <summary>Makes this machine a client of a loopback server (uid 2) in the same process, or the host again.</summary>
    public void Join(bool client) { Server = !client; peers.Clear(); if (client) peers.AddRange(new[] { new ZNetPeer { m_uid = 2 }, new ZNetPeer { m_uid = LocalUID } }); }
    public List<ZDO> GetAllCharacterZDOS() { var r = new List<ZDO>(); foreach (var p in Player.GetAllPlayers()) { var z = p.GetComponent<ZNetView>()?.GetZDO(); if (z != null) r.Add(z); } return r; }
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) { }
}
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance; public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> named = new Dictionary<int, GameObject>(); private readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() { instance = this; }
    public void AddPrefab(GameObject prefab) { named[prefab.name.GetStableHashCode()] = prefab; if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab); }
    public GameObject GetPrefab(int hash) => named.TryGetValue(hash, out var p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public List<string> GetPrefabNames() { var r = new List<string>(); foreach (var p in named.Values) r.Add(p.name); return r; }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && instances.TryGetValue(zdo, out var v) && v ? v : null;
    public GameObject FindInstance(ZDOID id) { var z = ZDOMan.instance.GetZDO(id); var v = FindInstance(z); return v ? v.gameObject : null; }
    internal void Track(ZNetView view) { instances[view.GetZDO()] = view; }
    internal void Forget(ZNetView view) { if (view.GetZDO() != null) instances.Remove(view.GetZDO()); }
    /// <summary>Each frame, records without an instance get one, as the game does for records in range.</summary>
    private void Update() => CreateObjects(ZDOMan.instance.Objects(), new List<ZDO>());
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (var z in currentNearObjects) if (FindInstance(z) == null && GetPrefab(z.GetPrefab()) is GameObject p) { ZNetView.Pending = z; UnityEngine.Object.Instantiate(p, z.GetPosition(), z.GetRotation()); ZNetView.Pending = null; }
    }
}
public class ZDOMan
{
    public static ZDOMan instance; private uint next = 1;
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan() { instance = this; }
    public ZDO CreateNewZDO(Vector3 position, int prefabHash = 0) { var z = new ZDO(new ZDOID(ZNet.GetUID(), next++)); z.SetPosition(position); z.SetPrefab(prefabHash); z.SetOwner(ZNet.GetUID()); m_objectsByID[z.m_uid] = z; return z; }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var z) ? z : null;
    internal List<ZDO> Objects() => new List<ZDO>(m_objectsByID.Values);
    public void DestroyZDO(ZDO zdo) { zdo.Valid = false; m_objectsByID.Remove(zdo.m_uid); }
    /// <summary>
    /// Both do nothing in this stub, while the game queues the record to be sent to every peer or
    /// to the one given.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peer, ZDOID id) { }
    /// <summary>
    /// Every match is returned in one call here, while the game collects them in batches over
    /// several calls and returns true only when the search is done.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    { int hash = prefab.GetStableHashCode(); foreach (var z in m_objectsByID.Values) if (z.GetPrefab() == hash) zdos.Add(z); index = m_objectsByID.Count; return true; }
}
public class ZRoutedRpc { }
public static class ZInput
{
    public static bool GetKey(KeyCode k) => Input.GetKey(k);
    public static bool GetKeyDown(KeyCode k) => Input.GetKeyDown(k);
    public static bool GetButtonDown(string name) => Input.GetButtonDown(name);
    public static bool GetButton(string name) => Input.GetButton(name);
    public static bool IsGamepadActive() => false;
}
/// <summary>The world's keys and its sea level (far below the flat ground until the host floods it).</summary>
public class ZoneSystem : MonoBehaviour { public static ZoneSystem instance; public float m_waterLevel = -10000; public readonly HashSet<string> GlobalKeys = new HashSet<string>(); private void Awake() { instance = this; } public bool GetGlobalKey(string key) => GlobalKeys.Contains(key); }
public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }
public static class Utils { public static string GetPrefabName(GameObject go) { var n = go.name; int i = n.IndexOf('('); return (i >= 0 ? n.Substring(0, i) : n).Trim(); } }
/// <summary>The game's stable string hash: the same value on every run and machine.</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s) { unchecked { int a = 5381, b = a; for (int i = 0; i < s.Length; i += 2) { a = ((a << 5) + a) ^ s[i]; if (i == s.Length - 1) break; b = ((b << 5) + b) ^ s[i + 1]; } return a + b * 1566083941; } }
}

/*
 * Gives each fitted tame one persistent saddlebag container, linked to it by a 32-digit token
 * stored on both the mount's ZDO and the bag's ZDO. A client's Open writes a token if the mount
 * has none, then sends the mount's ZDOID and the token to the server. Commission checks the
 * request, then either builds the bag ZDO and records a receipt file through BirthLedger, or
 * replies with a message. Tick polls until a CargoCarrier with that token loads locally and then
 * opens it, resending every 2 seconds and giving up after 8. CargoCarrier keeps the bag on the
 * mount and decides when it can be hit or seen, and Harmony prefixes route Container interaction
 * and RPCs through its checks.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RenbeNor;
internal static class MountCargo {
    /// <summary>
    /// Bag width; the height comes from each bag ZDO's Rows value in Dimensions.
    /// </summary>
    internal const int Columns = 4;
    internal const string Prefab = "Dordetor_SaddlebagCargo";
    /// <summary>
    /// ZDO key for the token, held by the mount and by its bag alike.
    /// </summary>
    internal const string Token = "KT.CargoId.v1";
    internal const string Keeper = "KT.CargoKeeper.v1";
    internal const string Rows = "KT.CargoRows.v1";
    private static CustomRPC rpc;
    /// <summary>
    /// Maps token to live objects. Sets let duplicates be seen, and Unique reports a token only
    /// when exactly one object holds it.
    /// </summary>
    private static readonly Dictionary<string, HashSet<CargoCarrier>> loaded=new();
    private static readonly Dictionary<string, HashSet<GroundMount>> mounts=new();
    /// <summary>
    /// The mount this client is waiting on. expires is the overall deadline, next the next poll and
    /// retry the next resend.
    /// </summary>
    private static GroundMount pending;
    private static float expires;
    private static float next;
    private static float retry;

    internal static void Install(Harmony harmony) {
        rpc = NetworkManager.Instance.AddRPC("DordetorCargo1",Server,Client);
        harmony.PatchAll(typeof(Dimensions));
        harmony.PatchAll(typeof(Interact));
        harmony.PatchAll(typeof(OpenRequest));
        harmony.PatchAll(typeof(StackRequest));
        harmony.PatchAll(typeof(TakeRequest));
        harmony.PatchAll(typeof(OpenResponse));
        harmony.PatchAll(typeof(StackResponse));
        harmony.PatchAll(typeof(TakeResponse));
        // Prefers the mount being ridden and falls back to the tame under the crosshair.
        new Terminal.ConsoleCommand("kt_cargo","Open fitted saddlebags on your mount or the tame under the crosshair",
            _=>Open(MountRuntime.Riding(Player.m_localPlayer)??MountRuntime.Target()));
    }

    internal static void Register() {
        var manager=PrefabManager.Instance;
        if(manager.GetPrefab(Prefab))throw new InvalidOperationException("Cargo prefab already registered.");
        var bag=manager.CreateEmptyPrefab(Prefab,true);
        bag.layer=LayerMask.NameToLayer("piece");
        // The empty prefab's own mesh is removed, and the saddlebag model is added inactive, to be
        // shown only for recovery.
        UnityEngine.Object.DestroyImmediate(bag.GetComponent<Renderer>());
        UnityEngine.Object.DestroyImmediate(bag.GetComponent<MeshFilter>());
        var hitbox=bag.GetComponent<BoxCollider>();
        if(!hitbox)hitbox=bag.AddComponent<BoxCollider>();
        hitbox.size=new Vector3(.7f,.4f,.5f);
        hitbox.isTrigger=false;
        // Left disabled until UpdatePosition decides whether the bag is attached or needs
        // recovery.
        hitbox.enabled=false;
        bag.GetComponent<ZNetView>().m_persistent=true;
        MountEquipment.Model(bag.transform,"Dordetor_Saddlebags",true).SetActive(false);
        bag.AddComponent<CargoCarrier>();
        var chest=bag.AddComponent<Container>();
        chest.m_name="Saddlebags";
        chest.m_width=Columns;
        // Default height, overridden per ZDO in Dimensions.
        chest.m_height=2;
        chest.m_checkGuardStone=true;
        manager.AddPrefab(bag);
    }

    /// <summary>
    /// True only for a detached bag holding items: detached with 3 items gives true, attached gives
    /// false, detached and empty gives false.
    /// </summary>
    internal static bool ShowRecovery(bool attached,int itemCount)=>!attached && itemCount>0;

    /// <summary>
    /// Needs the 32-hex-digit "N" form and a nonzero GUID.
    /// </summary>
    internal static bool Valid(string token)=>Guid.TryParseExact(token,"N",out var guid) && guid!=Guid.Empty;
    /// <summary>
    /// Invalid ids never enter a table, and an emptied set is dropped, so Attached's ContainsKey
    /// only sees ids with live entries.
    /// </summary>
    private static void Index<T>(Dictionary<string,HashSet<T>> table,string id,T entry,bool add) {
        if(!Valid(id))return;
        if(!table.TryGetValue(id,out var set)) {
            if(!add)return;
            table[id]=set=new();
        }
        if(add)set.Add(entry);
        else {
            set.Remove(entry);
            if(set.Count==0)table.Remove(id);
        }
    }
    private static T Unique<T>(Dictionary<string,HashSet<T>> table,string id) where T:class {
        // With zero or several entries it returns null, so a duplicated token counts as not found.
        if(id!=null && table.TryGetValue(id,out var matches) && matches.Count==1)foreach(var entry in matches)return entry;
        return null;
    }
    internal static void Track(CargoCarrier chest,string id,bool add)=>Index(loaded,id,chest,add);
    internal static void Track(GroundMount mount,string id,bool add)=>Index(mounts,id,mount,add);
    internal static CargoCarrier Find(string id)=>Unique(loaded,id);
    internal static bool Attached(string id)=>mounts.ContainsKey(id);
    /// <summary>
    /// Clears the wait for this mount and resets its bag's open handshake.
    /// </summary>
    internal static void CancelOpen(GroundMount m) {
        if(pending==m)pending=null;
        var cargo=Find(m?.Data?.GetString(Token,""));
        if(cargo)cargo.CancelOpen();
    }
    internal static GroundMount Animal(string id)=>Unique(mounts,id);
    internal static void Clear() {
        pending=null;
        loaded.Clear();
        mounts.Clear();
        CargoRecovery.Clear();
    }
    internal static void Open(GroundMount m) {
        var player=Player.m_localPlayer;
        if(m==null || !m.Allowed(player) || !m.Profile(out var placement) ||
            m.Data.GetString("KT.Bags.v1","")!="Dordetor_Saddlebags" ||
            (m.Occupied && MountRuntime.Riding(player)!=m)) { MountRuntime.Message("Target an available tame with fitted saddlebags."); return; }
        var id=m.Data.GetString(Token,"");
        var local=Find(id);
        // A bag that is already loaded opens straight away, with no server trip.
        if(local) { local.Open(player); return; }
        // A species without rows is refused only while no token exists, so bags made earlier can
        // still be reached.
        if(placement.CargoRows==0 && id.Length==0) { MountRuntime.Message("Saddlebags are disabled for this species."); return; }
        // Only the ZDO owner may write a new token; anyone else asks for ownership and must try
        // again.
        if(id.Length==0 && !m.Data.IsOwner()) { MountRuntime.RequestCargoOwnership(m); return; }
        if(id.Length==0) {
            id=Guid.NewGuid().ToString("N");
            m.Data.Set(Token,id);
            m.TrackCargo();
        }
        if(!Valid(id)) { MountRuntime.Message("The saved bag identity needs recovery."); return; }
        // Sets an 8-second window; next=0 lets the first Tick poll at once.
        pending=m;expires=Time.unscaledTime+8;next=0;
        Request(m,id);
    }
    /// <summary>
    /// Writes the ZDOID, then the token if one is given, and rewinds so the reader starts at the
    /// front. Commission needs both and no trailing bytes.
    /// </summary>
    internal static ZPackage RequestPacket(ZDOID target,string token=null) {
        var packet=new ZPackage();packet.Write(target);if(token!=null)packet.Write(token);packet.SetPos(0);return packet;
    }
    private static void Request(GroundMount m,string id) {
        retry=Time.unscaledTime+2;
        var packet=RequestPacket(m.Data.m_uid,id);
        // On a host the request is handled directly, with its own UID as sender.
        if(ZNet.instance.IsServer())Commission(ZNet.GetUID(),packet);
        else rpc.SendPackage(ZNet.instance.GetServerPeer().m_uid,packet);
    }
    /// <summary>
    /// Polls at most every 0.25 seconds while a request is pending.
    /// </summary>
    internal static void Tick() {
        if(pending==null || Time.unscaledTime<next)return;
        next=Time.unscaledTime+.25f;
        var m=pending;
        if(!m.Body || m.Data==null || Time.unscaledTime>expires || !m.Allowed(Player.m_localPlayer)) {
            pending=null;
            MountRuntime.Message("Cargo unavailable here. A detached bag remains at its last world position.");
            return;
        }
        var local=Find(m.Data.GetString(Token,""));
        // Opens once the bag loads, or else resends when the retry time has passed.
        if(local) { pending=null;local.Open(Player.m_localPlayer); }
        else if(Time.unscaledTime>=retry) Request(m,m.Data.GetString(Token,""));
    }
    private static IEnumerator Server(long sender,ZPackage packet) {
        // Handled only on the server, for a peer that is ready.
        if(ZNet.instance && ZNet.instance.IsServer() && ZNet.instance.GetPeer(sender)?.IsReady()==true)Commission(sender,packet);
        yield break;
    }
    private static IEnumerator Client(long sender,ZPackage packet) {
        // Takes replies only from the server peer and under 512 bytes. The message shows and the
        // wait ends only when the token matches the pending mount.
        if(pending!=null && ZNet.instance?.GetServerPeer()?.m_uid==sender && packet.Size()<512) {
            var token=packet.ReadString();
            if(pending.Data?.GetString(Token,"")==token) { pending=null;MountRuntime.Message(packet.ReadString()); }
        }
        yield break;
    }
    private static void Commission(long sender,ZPackage packet) {
        // Valid packets hold only a ZDOID and a token, so anything over 96 bytes is dropped.
        if(!Plugin.Ready || !MountRuntime.Policy.Enabled || packet.Size()>96)return;
        try {
        var zdoId=packet.ReadZDOID();var token=packet.ReadString();
        if(!Valid(token) || packet.GetPos()!=packet.Size())return;
        var mount=ZDOMan.instance.GetZDO(zdoId);
        // The mount must carry the same token, be free or ridden by the sender, have saddlebags,
        // be domesticated and be alive.
        if(mount==null || mount.GetString(Token,"")!=token || (mount.GetLong(ZDOVars.s_user,0)!=0 && mount.GetLong(ZDOVars.s_user,0)!=sender) ||
            mount.GetString("KT.Bags.v1","")!="Dordetor_Saddlebags" ||
            !MountIdentity.Domesticated(mount) || mount.GetFloat(ZDOVars.s_health,1)<=0)return;
        var mountPrefab=ZNetScene.instance.GetPrefab(mount.GetPrefab());
        if(!mountPrefab || !MountRuntime.Policy.Species.TryGetValue(MountIdentity.Species(mountPrefab.name,mount),out var rule))return;
        var owner=ZNet.instance.GetAllCharacterZDOS().Find(z=>z.m_uid.UserID==sender && z.GetOwner()==sender);
        // The sender's own character must lie within the species' MaxHeight plus 4: MaxHeight 3
        // gives 7 metres.
        if(owner==null || Vector3.Distance(owner.GetPosition(),mount.GetPosition())>rule.MaxHeight+4)return;
        var keeper=owner.GetLong(ZDOVars.s_playerID,0);
        if(keeper==0 || !MountAccess.Allows(mount,keeper))return;
        // One receipt per world and token; if it exists, this token has already been given a bag.
        var path=Path.Combine(Plugin.DirectoryPath,"Cargo",ZNet.instance.GetWorldUID().ToString(),token+".receipt");
        if(File.Exists(path)) {
            var id=BirthLedger.Lookup(path,null,token);
            // Thrown errors stop the request and are logged by the catch at the end.
            if(id==ZDOID.None)throw new InvalidDataException("Cargo receipt identity mismatch.");
            var existing=ZDOMan.instance.GetZDO(id);
            // If the recorded ZDO is missing or doesn't match, saved records are searched, and
            // more than one match throws.
            if(existing?.GetString(Token,"")!=token || existing.GetPrefab()!=Prefab.GetStableHashCode()) {
                existing=null;
                foreach(var candidate in CargoRecovery.Records(ZDOMan.instance).Values)
                    if(candidate.GetPrefab()==Prefab.GetStableHashCode() && candidate.GetString(Token,"")==token) {
                        if(existing!=null)throw new InvalidDataException("Multiple saved cargo objects share this identity.");
                        existing=candidate;
                    }
            }
            // A bag within 8 metres of the mount gets no reply; the client's Tick opens it once it
            // loads.
            if(existing?.GetPrefab()==Prefab.GetStableHashCode() && existing.GetString(Token,"")==token &&
                Vector3.Distance(existing.GetPosition(),mount.GetPosition())<8)return;
            var answer=existing?.GetString(Token,"")==token
                ? "Retrieve your saddlebags at "+existing.GetPosition().ToString("F0")
                : "Existing cargo reserved. Visit the original bags or review the world backup.";
            // The host clears its own wait directly instead of sending a reply.
            if(sender==ZNet.GetUID()) { pending=null;MountRuntime.Message(answer); }
            else {
                var response=new ZPackage();
                response.Write(token);
                response.Write(answer);
                rpc.SendPackage(sender,response);
            }
            return;
        }
        if(rule.CargoRows==0 || !ZNetScene.instance.GetPrefab(Prefab))return;
        // A saved bag with this token but no receipt gets a receipt pointing to it instead of a
        // second bag.
        foreach(var stored in CargoRecovery.Records(ZDOMan.instance).Values)
            if(stored.GetPrefab()==Prefab.GetStableHashCode() && stored.GetString(Token,"")==token) {
                BirthLedger.Reserve(path,mount.m_uid,stored.m_uid,token);return;
            }
        // A new bag starts 0.4 metres above the mount.
        var place=ZDOMan.instance.CreateNewZDO(mount.GetPosition()+Vector3.up*.4f,0);
        try {
            // The receipt is written first. If that or a later Set throws, Persistent is still
            // false, and the finally block destroys the partly built ZDO.
            BirthLedger.Reserve(path,mount.m_uid,place.m_uid,token);
            place.Set(Token,token);place.Set(Rows,rule.CargoRows);
            // Keeper prefers the mount's companion owner over the requester's player ID.
            var companion=mount.GetLong("DordetorCompanions.Owner",0);
            place.Set(Keeper,companion!=0 ? companion : keeper);place.SetPrefab(Prefab.GetStableHashCode());place.Persistent=true;
        } finally {
            if(!place.Persistent && place.IsOwner())ZDOMan.instance.DestroyZDO(place);
        }
        } catch(Exception e) { Plugin.Log.LogWarning("Cargo request held: "+e.GetBaseException().Message); }
    }

    [HarmonyPatch(typeof(Container),"Awake")]
    static class Dimensions {
        /// <summary>
        /// Height comes from the bag ZDO before Awake and is clamped to 1 through 4: Rows 6 gives
        /// 4, and a missing value gives 2.
        /// </summary>
        static void Prefix(Container __instance) {
            if(__instance.TryGetComponent<CargoCarrier>(out _))
                __instance.m_height=Mathf.Clamp(__instance.GetComponent<ZNetView>()?.GetZDO()?.GetInt(Rows,2)??2,1,4);
        }
    }
    [HarmonyPatch(typeof(Container),"Interact",new[]{typeof(Humanoid),typeof(bool),typeof(bool)})]
    static class Interact {
        // Other containers pass through. A cargo bag opens only for the local player, for a
        // non-hold interaction, when it is allowed and the bag has an owner to reply.
        static bool Prefix(Container __instance,Humanoid __0,bool __1) {
            if(!__instance.TryGetComponent<CargoCarrier>(out var cargo))return true;
            return !__1 && __0==Player.m_localPlayer && cargo.Allows(Player.m_localPlayer) && cargo.ExpectOpen();
        }
    }
    /// <summary>
    /// Server-side check: the sender's player must match the given actor ID and be allowed.
    /// Otherwise the original handler is skipped and no reply is sent.
    /// </summary>
    private static bool Request(Container chest,long sender,long actor) {
        if(!chest.TryGetComponent<CargoCarrier>(out var cargo))return true;
        var player=MountAccess.Sender(sender);
        return player && player.GetPlayerID()==actor && cargo.Allows(player);
    }
    /// <summary>
    /// Unexpected replies are dropped. After a grant the original handler is skipped because
    /// UpdatePosition shows the chest itself, and only denials reach it.
    /// </summary>
    private static bool Response(Container chest,long sender,bool granted) {
        if(!chest.TryGetComponent<CargoCarrier>(out var cargo))return true;
        return cargo.Receive(sender,granted) && !granted;
    }
    [HarmonyPatch(typeof(Container),"RPC_RequestOpen",new[]{typeof(long),typeof(long)})]
    static class OpenRequest { static bool Prefix(Container __instance,long __0,long __1)=>Request(__instance,__0,__1); }
    [HarmonyPatch(typeof(Container),"RPC_RequestStack",new[]{typeof(long),typeof(long)})]
    static class StackRequest { static bool Prefix(Container __instance)=>!__instance.TryGetComponent<CargoCarrier>(out _); }
    [HarmonyPatch(typeof(Container),"RPC_RequestTakeAll",new[]{typeof(long),typeof(long)})]
    static class TakeRequest { static bool Prefix(Container __instance)=>!__instance.TryGetComponent<CargoCarrier>(out _); }
    [HarmonyPatch(typeof(Container),"RPC_OpenResponse",new[]{typeof(long),typeof(bool)})]
    static class OpenResponse { static bool Prefix(Container __instance,long __0,bool __1)=>Response(__instance,__0,__1); }
    [HarmonyPatch(typeof(Container),"RPC_StackResponse",new[]{typeof(long),typeof(bool)})]
    static class StackResponse { static bool Prefix(Container __instance)=>!__instance.TryGetComponent<CargoCarrier>(out _); }
    [HarmonyPatch(typeof(Container),"RPC_TakeAllResponse",new[]{typeof(long),typeof(bool)})]
    static class TakeResponse { static bool Prefix(Container __instance)=>!__instance.TryGetComponent<CargoCarrier>(out _); }
}
/// <summary>
/// Sits on each bag object. It registers under its token in Start, unregisters on destroy, and runs
/// UpdatePosition every half second.
/// </summary>
internal sealed class CargoCarrier : MonoBehaviour {
    internal Container Chest { get; private set; }
    private ZNetView view;
    private string token;
    /// <summary>
    /// Open handshake: the only peer whose reply counts, until openUntil.
    /// </summary>
    private long expectedOwner;
    private float openUntil;
    private bool granted;
    private Transform model;
    private BoxCollider hitbox;
    internal void CancelOpen() {
        expectedOwner=0;
        granted=false;
        openUntil=0;
    }
    /// <summary>
    /// Waits 5 seconds for a reply from the current ZDO owner; with no owner it reports failure.
    /// </summary>
    internal bool ExpectOpen() {
        expectedOwner=view.GetZDO().GetOwner();
        openUntil=Time.unscaledTime+5;
        granted=false;
        return expectedOwner!=0;
    }
    internal bool Receive(long sender,bool accepted) {
        if(sender==0 || sender!=expectedOwner || Time.unscaledTime>openUntil)return false;
        // A grant counts only if the local player is still allowed.
        expectedOwner=0;granted=accepted && Allows(Player.m_localPlayer);
        return true;
    }
    private void Start() {
        // Without a valid view the bag is neither tracked nor updated.
        view=GetComponent<ZNetView>();Chest=GetComponent<Container>();if(!view || !view.IsValid())return;
        hitbox=GetComponent<BoxCollider>();
        model=transform.Find("Dordetor_Saddlebags visual");
        // The token is read once here, so it must already be on the ZDO.
        token=view.GetZDO().GetString(MountCargo.Token,"");MountCargo.Track(this,token,true);InvokeRepeating(nameof(UpdatePosition),.2f,.5f);
    }
    private void OnDestroy()=>MountCargo.Track(this,token,false);
    internal bool Allows(Player player) {
        // Fails for a bag that doesn't hold its token alone and for players more than 5 metres
        // away.
        if(!Plugin.Ready || !player || player.IsDead() || player.IsTeleporting() || !view || !view.IsValid() || MountCargo.Find(token)!=this ||
            Vector3.Distance(player.transform.position,transform.position)>5)return false;
        var mount=MountCargo.Animal(token);
        // While its live mount is within 12 metres (144 is 12 squared), the mount's permissions
        // apply, and an occupied mount admits only its rider.
        if(mount!=null && mount.Body && mount.Data is {} &&
            mount.Data.GetString(MountCargo.Token,"")==token &&
            mount.Data.GetString("KT.Bags.v1","")=="Dordetor_Saddlebags" &&
            !mount.Body.IsDead() && (mount.Body.transform.position-transform.position).sqrMagnitude<=144)
            return mount.Allowed(player) && (!mount.Occupied || mount.Data.GetLong(ZDOVars.s_user,0)==player.GetZDOID().UserID);
        // Any other bag follows the recovery rules for its ZDO.
        return CargoRecovery.Allows(view.GetZDO().m_uid,player.GetPlayerID());
    }
    internal void Open(Player player) {
        if(Allows(player))Chest.Interact(player,false,false);
        else MountRuntime.Message("You must be authorized and near the physical saddlebags.");
    }
    private static readonly AccessTools.FieldRef<InventoryGui,Container> current=
        AccessTools.FieldRefAccess<InventoryGui,Container>("m_currentContainer");
    private static readonly Func<Container,bool> refresh=AccessTools.MethodDelegate<Func<Container,bool>>(
        AccessTools.DeclaredMethod(typeof(Container),"Load",Type.EmptyTypes));
    private void UpdatePosition() {
        if(!view || !view.IsValid())return;
        // Closes the open inventory once the player is no longer allowed.
        if(InventoryGui.instance && current(InventoryGui.instance)==Chest && !Allows(Player.m_localPlayer))
            InventoryGui.instance.Hide();
        var z=view.GetZDO();
        if(granted && (Time.unscaledTime>openUntil || !Allows(Player.m_localPlayer)))granted=false;
        // Reloads the inventory from the ZDO before showing it, and only after this client owns
        // the ZDO.
        if(granted && z.IsOwner() && InventoryGui.instance) {
            granted=false;
            refresh(Chest);
            InventoryGui.instance.Show(Chest);
        }
        var mount=MountCargo.Animal(token);
        // Attached means the matching live mount's cargo point is within 12 metres.
        bool attached=mount?.Fit!=null && mount.Body && !mount.Body.IsDead() &&
            mount.Data?.GetString(MountCargo.Token,"")==token &&
            (mount.Fit.CargoPosition-transform.position).sqrMagnitude<=144;
        // Items are counted only for a detached bag.
        bool recover=MountCargo.ShowRecovery(attached,attached?0:(Chest.GetInventory()?.NrOfItems()??0));
        if(hitbox) {
            // Attached bags become triggers that block nothing; detached bags with items turn
            // solid, and empty ones turn off.
            if(hitbox.isTrigger!=attached)hitbox.isTrigger=attached;
            if(hitbox.enabled!=(attached || recover))hitbox.enabled=attached || recover;
        }
        if(model && model.gameObject.activeSelf!=recover)model.gameObject.SetActive(recover);
        // Non-owners copy the ZDO position, and the owner moves the bag onto the mount.
        if(!z.IsOwner())transform.position=z.GetPosition();
        else if(attached && !Chest.IsInUse() && MountCargo.Find(token)==this &&
            mount?.Fit!=null && mount.Body && !mount.Body.IsDead() && mount.Data!=null &&
            mount.Data.GetString("KT.Bags.v1","")=="Dordetor_Saddlebags") {
            var desired=mount.Fit.CargoPosition;
            var distance=(desired-transform.position).sqrMagnitude;
            if(distance>144) return;
            var rider=mount.Data.GetLong("DordetorCompanions.Owner",0);
            // Keeps Keeper in step with the mount's companion owner.
            if(rider!=0 && z.GetLong(MountCargo.Keeper,0)!=rider)z.Set(MountCargo.Keeper,rider);
            // Only drift beyond 0.6 metres (0.36 squared) is corrected, so the ZDO isn't rewritten
            // for every small movement.
            if(distance>.36f) {
                transform.position=desired;
                z.SetPosition(desired);
            }
        }
    }
}

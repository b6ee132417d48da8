/*
 * Wraps one tamed ground creature as a mount and keeps its equipment, placement and ride session
 * in the creature's networked ZDO record. Refresh reads the gear, bags and placement-override keys
 * and builds or reuses a MountFit. It also keeps a hidden child object holding a Sadle controller
 * and a trigger collider, and hides all of it when fitting fails. A ride is a handshake: the ZDO
 * owner checks RequestRide against an epoch counter, stores the token and rider, then hands
 * ownership to the rider, whose Attach mounts them. CheckSession ends or clears stale rides. Equip
 * and Transfer move single items between an inventory or the ground and serialized ZDO slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenbeNor
{
    sealed class GroundMount
    {
        /// <summary>
        /// ZDO keys. Gear and Bags hold the fitted item ids, and the same key plus ".item" holds
        /// the serialized item. Epoch counts granted rides, so a ride request must quote the
        /// current value.
        /// </summary>
        internal const string EquipmentRevision = "KT.EquipmentRevision.v1", Gear = "KT.Saddle.v1", Bags = "KT.Bags.v1", Override = "KT.Placement.v1", Session = "KT.Ride.v1", Epoch = "KT.RideEpoch.v1";
        internal readonly Character Body;
        internal readonly MonsterAI Brain;
        internal float NextEdit;
        internal readonly Tameable Tame;
        internal readonly ZNetView View;
        internal readonly string Species;
        /// <summary>
        /// The Sadle this mount is ridden through: the creature's own saddle (first constructor),
        /// or the one Refresh creates on the handle.
        /// </summary>
        internal Sadle Controller;
        internal MountFit Fit;
        GameObject handle;
        BoxCollider target;
        string priorGear, priorBags, priorOverride;
        MountPlacement priorProfile;
        bool priorAllowsOverrides;
        /// <summary>
        /// missingSince is when the owner first saw an occupied record with no local rider.
        /// retryFit is when a failed fit may be retried; 0 means no failure is pending.
        /// </summary>
        float missingSince, retryFit;
        string lastFailure;
        /// <summary>
        /// Token of the ride this client attached with, compared against the stored session in
        /// CheckSession.
        /// </summary>
        internal string LocalRide;
        internal readonly bool Native;
        /// <summary>
        /// Movement multiplier for the rider; 1 is full speed, and below 1 means the rider is heavy
        /// for this creature.
        /// </summary>
        internal float LoadFactor { get; private set; } = 1f;
        internal ZDO Data => View ? View.GetZDO() : null;
        /// <summary>
        /// Cargo id currently registered with MountCargo, kept so TrackCargo can unregister it when
        /// it changes.
        /// </summary>
        string indexedCargo;
        float recheckAt;
        /// <summary>
        /// Used for creatures that already have their own saddle. It registers no RPCs and takes
        /// the species from the prefab name, falling back to the body name.
        /// </summary>
        internal GroundMount(Sadle saddle, Character body, MonsterAI ai, ZNetView view)
        { Native = true; LoadFactor = NativeLoad(body); Controller = saddle; Body = body; Brain = ai; View = view; Tame = saddle.GetTameable(); Species = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab())?.name ?? body.name; }
        /// <summary>
        /// Only the saddlebags item carries a cargo id; any other bag value or a missing record
        /// yields "". When the id changes, the old id is unregistered before the new one is
        /// registered. Returning early on no change avoids registering the same id twice.
        /// </summary>
        internal void TrackCargo()
        {
            ZDO data = Data;
            string next = data is null ? "" : data.GetString(Bags) == "Dordetor_Saddlebags" ? data.GetString("KT.CargoId.v1") : "";
            if (indexedCargo == next) return;
            MountCargo.Track(this, indexedCargo, false);
            indexedCargo = next;
            MountCargo.Track(this, next, true);
        }
        /// <summary>
        /// Also true when there is no ZDO, because a null long? is not equal to 0.
        /// </summary>
        internal bool Occupied => Data?.GetLong(ZDOVars.s_user) != 0;
        /// <summary>
        /// Registers the ride, release and ownership RPCs. Controller stays null until Refresh
        /// creates one.
        /// </summary>
        internal GroundMount(Character c, Tameable tame, ZNetView view, string species)
        {
            Body = c; Brain = c.GetComponent<MonsterAI>(); Tame = tame; View = view; Species = species;
            View.Register<string, long>("KT_Ride1", RequestRide); View.Register<string>("KT_Release1", Release); View.Register("KT_EquipmentOwner1", EquipmentOwner);
        }
        /// <summary>
        /// Returns false with p null when there is no policy, it is disabled, or the species is not
        /// listed.
        /// </summary>
        internal bool Profile(out MountPlacement p) { p = null; return MountRuntime.Policy?.Enabled == true && MountRuntime.Policy.Species.TryGetValue(Species, out p); }
        /// <summary>
        /// Combines the species placement with this creature's stored override string. Data must
        /// not be null.
        /// </summary>
        internal MountPlacement Effective(MountPlacement basic) => MountDocument.Resolve(basic, Data.GetString(Override), MountRuntime.Policy.IndividualOverrides);
        /// <summary>
        /// Measures from the nearest point on the collider to a point one unit above the player's
        /// feet, or from the seat. Either one within 3 units passes, so a player 2.5 units from the
        /// flank is near even when the seat is farther.
        /// </summary>
        internal bool Near(Player player) => player && Body && Body.GetCollider() && (Vector3.Distance(Body.GetCollider().bounds.ClosestPoint(player.transform.position + Vector3.up), player.transform.position + Vector3.up) <= 3f || Fit?.Seat && Vector3.Distance(Fit.Seat.position, player.transform.position) <= 3f);
        /// <summary>
        /// Data is checked first because the later checks read it. Growing young (with a Growup
        /// component) are never allowed.
        /// </summary>
        internal bool Allowed(Player p) => Data is not null && Near(p) && MountAccess.Allows(Data, p) && !Body.IsDead() && (Body.IsTamed() || MountIdentity.Managed(Data)) && MountIdentity.Safe(Body, Data) && !Body.GetComponent<Growup>();
        /// <summary>
        /// Returns 0 when the body or its collider is missing.
        /// </summary>
        internal static float NativeLoad(Character body)
            => body && body.GetCollider() ? MountFit.CarryFactor(body.GetCollider().bounds.size.y, 0.55f) : 0f;
        /// <summary>
        /// False when there is no Fit, because a null capacity does not match the pattern.
        /// </summary>
        internal bool TooSmall => Fit?.Capacity(Body) is <= 0f;
        internal bool CanRide(Player p) => RideProblem(p) is null;
        /// <summary>
        /// Checks run in order and the first failure's message is returned; null means the ride may
        /// start. For example, a distant player gets the permission message even when no saddle is
        /// fitted.
        /// </summary>
        internal string RideProblem(Player p)
        {
            MountPlacement profile;
            if (!Allowed(p) || !Profile(out profile)) return "Move closer and check mount permissions.";
            if (Fit is null || !Controller || !Controller.gameObject.activeSelf) return "Fit a compatible saddle or back carrier.";
            if (TooSmall) return "Too small to ride. Restore normal or true size.";
            if (!Fit.Safe(Body)) return "The seat does not fit this creature. Check the mount placement.";
            if (Body.IsFlying() || Brain.m_randomFly || Body.InWater()) return "Mount on dry ground.";
            if (Brain.IsAlerted() || Brain.IsSleeping()) return "Wait for the creature to be awake and calm.";
            if (!Fit.ClearSeat(p)) return "The seat is obstructed. Move away from walls and ceilings.";
            if (!Fit.Exit(p, out _)) return "No room to dismount here. Move into the open.";
            return null;
        }
        /// <summary>
        /// Compares the current ZDO inputs with those recorded at the last attempt and rebuilds the
        /// fit, controller and collider only when something changed or a retry is due.
        /// </summary>
        internal void Refresh()
        {
            ZDO zdo = Data; if (zdo is null) return;
            TrackCargo();
            string gear = zdo.GetString(Gear), bags = zdo.GetString(Bags), shift = zdo.GetString(Override);
            Profile(out MountPlacement profile);
            // While someone rides a fitted mount with unchanged gear, nothing is rebuilt, so bag
            // or placement changes wait until the ride ends.
            if (Occupied && Fit is not null && gear == priorGear) return;
            // Skips when nothing changed and either the fit has its bone, or, with no fit, no
            // retry is pending or its time has not come.
            if (gear == priorGear && bags == priorBags && profile == priorProfile && shift == priorOverride && priorAllowsOverrides == MountRuntime.Policy.IndividualOverrides && (Fit is null ? retryFit == 0 || Time.unscaledTime < retryFit : Fit.HasBone)) return;
            // Inputs are recorded before trying, so a failing fit is not retried on every call but
            // only when retryFit passes.
            priorGear = gear; priorBags = bags; priorProfile = profile; priorOverride = shift; priorAllowsOverrides = MountRuntime.Policy.IndividualOverrides;
            // No gear, no species profile or an unknown item id leaves the mount hidden.
            if (gear.Length == 0 || profile is null || !MountEquipment.Item(gear)) { Hide(); return; }
            // Any exception hides the mount and schedules a retry 30 seconds later. Each distinct
            // failure message is logged only once in a row.
            try
            {
                MountPlacement effective = Effective(profile);
                if (!MountEquipment.Fits(gear, effective.Posture)) { Hide(); return; }
                // A new MountFit is built only when there is none, its bone is missing or the bone
                // path changed; otherwise the existing one is reapplied.
                if (Fit is null || !Fit.HasBone || Fit.Path != effective.Bone) { Hide(); Fit = new MountFit(Body, effective); }
                Fit.Apply(effective); Fit.Show(gear, bags.Length != 0);
                // The handle is created once and kept inactive until fully configured below.
                if (!handle)
                {
                    handle = new GameObject("KT Saddle Control"); handle.SetActive(false); handle.transform.SetParent(Body.transform, false);
                    var native = MountEquipment.NativeSaddle;
                    handle.layer = native ? native.gameObject.layer : Body.gameObject.layer;
                    // Copies the trigger setting from the native saddle's collider, defaulting to
                    // a trigger.
                    target = handle.AddComponent<BoxCollider>(); target.isTrigger = native?.GetComponent<Collider>()?.isTrigger ?? true;
                    // Maps the controller back to this mount; Dispose removes the entry.
                    Controller = handle.AddComponent<Sadle>(); MountRuntime.Controllers.Add(Controller, this);
                }
                handle.transform.localPosition = Fit.Interaction.localPosition; target.size = Fit.InteractionSize;
                Controller.m_attachPoint = Fit.Seat; Controller.m_attachAnimation = effective.Pose == "native" ? MountEquipment.NativePose : effective.Pose;
                Controller.m_hoverText = MountEquipment.Item(gear).m_itemData.m_shared.m_name;
                // Use range is the taller of MaxHeight and the collider height plus 2, but at
                // least 4; for example, a height of 3.1 gives 5.1.
                Controller.m_maxUseRange = Mathf.Max(4, Mathf.Max(effective.MaxHeight, Body.GetCollider().bounds.size.y) + 2);
                if (Tame) { Tame.m_saddleItem = MountEquipment.Item(gear); Tame.m_saddle = Controller; }
                handle.SetActive(true); retryFit = 0; lastFailure = null;
            }
            catch (Exception exc) { Hide(); retryFit = Time.unscaledTime + 30; string reason = exc.GetBaseException().Message; if (lastFailure != reason) Plugin.Log.LogWarning(Species + " mount unavailable: " + reason); lastFailure = reason; }
        }
        /// <summary>
        /// Ends any ride first. The tame's saddle fields are cleared only if they still point at
        /// this controller.
        /// </summary>
        void Hide()
        { MountRuntime.ForceEnd(this); if (handle) handle.SetActive(false); if (Tame && Tame.m_saddle == Controller) { Tame.m_saddle = null; Tame.m_saddleItem = null; } Fit?.Dispose(); Fit = null; }
        /// <summary>
        /// Order matters: cargo is unregistered and the ride ended before the controller mapping is
        /// removed and the handle destroyed.
        /// </summary>
        internal void Dispose()
        {
            MountCargo.Track(this, indexedCargo, false);
            MountedControls.EndRide(this);
            MountRuntime.ForceEnd(this);
            if (Controller) MountRuntime.Controllers.Remove(Controller);
            Hide();
            if (handle) UnityEngine.Object.Destroy(handle);
        }
        /// <summary>
        /// The current owner passes ZDO ownership to the sender only when nobody rides and the
        /// sender is allowed. Equip and removal need that ownership.
        /// </summary>
        internal void EquipmentOwner(long sender) { if (Data?.IsOwner() == true && !Occupied && Allowed(MountAccess.Sender(sender))) Data.SetOwner(sender); }
        /// <summary>
        /// The token must parse as a 32-digit GUID without hyphens, and the quoted epoch must equal
        /// the stored one. The epoch must be below long.MaxValue so the later +1 cannot overflow,
        /// and nobody may be riding. For example, with a stored epoch of 4, the first request
        /// quoting 4 succeeds and sets 5, and a second request quoting 4 is rejected.
        /// </summary>
        internal static bool ValidRequest(string token, long expected, long actual, long user) => Guid.TryParseExact(token, "N", out _) && expected == actual && actual < long.MaxValue && user == 0;
        /// <summary>
        /// Runs on the ZDO owner.
        /// </summary>
        internal void RequestRide(long sender, string token, long expected)
        {
            ZDO data = Data;
            if (data is null || !data.IsOwner() || !ValidRequest(token, expected, data.GetLong(Epoch), data.GetLong(ZDOVars.s_user))) return;
            // Refreshes first so the ride checks see the current fit.
            Player candidate = MountAccess.Sender(sender); Refresh();
            if (!CanRide(candidate) || candidate.IsAttached() || candidate.GetDoodadController() is not null) return;
            // The epoch, token and rider are written before ownership passes to the rider. The
            // record is then pushed at once so the rider can attach.
            MountAccess.Wake(data); data.Set(Epoch, expected + 1); data.Set(Session, token); data.Set(ZDOVars.s_user, sender); MountRuntime.ResetControls(Controller); data.SetOwner(sender);
            ZDOMan.instance.ForceSendZDO(data.m_uid);
        }
        /// <summary>
        /// The sender must be the non-zero recorded rider and must quote the exact non-empty
        /// session token.
        /// </summary>
        internal static bool MayRelease(long sender, long user, string expected, string actual) => sender != 0 && sender == user && !string.IsNullOrEmpty(expected) && actual == expected;
        internal void Release(long sender, string token)
        {
            ZDO data = Data; if (data?.IsOwner() != true || !MayRelease(sender, data.GetLong(ZDOVars.s_user), token, data.GetString(Session))) return;
            ClearSession();
        }
        /// <summary>
        /// Only the owner may clear the session. The missing-rider timer and controls are reset
        /// with it.
        /// </summary>
        void ClearSession() { ZDO data = Data; if (data?.IsOwner() != true) return; data.Set(ZDOVars.s_user, 0L); data.Set(Session, ""); missingSince = 0; if (Controller) MountRuntime.ResetControls(Controller); }
        /// <summary>
        /// Runs on the rider once ownership has arrived. The record must name this player and
        /// token, and any failed check clears the session so the mount is not left reserved.
        /// </summary>
        internal bool Attach(Player p, string token)
        {
            if (!Data.IsOwner() || Data.GetLong(ZDOVars.s_user) != p.GetZDOID().UserID || Data.GetString(Session) != token) return false;
            Refresh(); if (!Controller || Fit is null || !CanRide(p) || p.GetDoodadController() is not null || p.IsAttached() || !Fit.Exit(p, out Vector3 exit)) { ClearSession(); return false; }
            recheckAt = 0; LocalRide = token;
            p.StartDoodadControl(Controller);
            // The exit point is converted into the seat's local space for AttachStart.
            p.AttachStart(Fit.Seat, Body.gameObject, false, false, false, Controller.m_attachAnimation, Fit.Seat.InverseTransformPoint(exit), null);
            LoadFactor = Fit.Capacity(Body);
            MountedControls.StartRide(this);
            // For example, a LoadFactor of 0.8 reports a reduction of 20%.
            if (LoadFactor < 1f) MountRuntime.Message("You are too heavy for " + Localization.instance.Localize(Body.GetHoverName()) + ". Movement speed reduced by " + (1 - LoadFactor).ToString("P0") + ".");
            return true;
        }
        internal bool NeedsFitCheck => recheckAt > 0 && Time.unscaledTime >= recheckAt;
        /// <summary>
        /// True only when a recheck was scheduled (greater than 0) and its time has arrived.
        /// </summary>
        internal static bool PersistentIssue(float firstRetry, float now) => firstRetry > 0 && now >= firstRetry;
        /// <summary>
        /// A local rider on this controller is checked every call. An owner who is not riding
        /// clears the session after more than 10 seconds without a local rider.
        /// </summary>
        internal void CheckSession()
        {
            ZDO zdo = Data; if (zdo is null || !Occupied) { missingSince = 0; return; }
            Player local = Player.m_localPlayer;
            if (local && local.GetDoodadController() is Sadle mounted && mounted == Controller && Controller)
            {
                // These reasons end the ride at once.
                string reason = !zdo.IsOwner() ? "ownership changed" : zdo.GetString(Session) != LocalRide ? "ride session changed" : Fit is null || !Fit.HasBone ? "seat missing" : !Profile(out _) ? "profile disabled" : !Allowed(local) ? "access or proximity changed" : null;
                if (reason != null) MountRuntime.ForceEnd(this, reason);
                else
                {
                    // Fit and obstruction problems get a 0.45 second grace period. The first
                    // failure schedules a recheck, and the ride ends only if the problem is still
                    // there then. A passing check cancels the recheck and updates LoadFactor.
                    string safety = !Fit.Safe(Body) ? "unstable seat fit" : !Fit.ClearSeat(local) ? "seat obstructed" : null;
                    if (safety is null) { recheckAt = 0; LoadFactor = Fit.Capacity(Body); }
                    else if (PersistentIssue(recheckAt, Time.unscaledTime)) MountRuntime.ForceEnd(this, safety);
                    else if (recheckAt == 0) recheckAt = Time.unscaledTime + 0.45f;
                }
                missingSince = 0; return;
            }
            if (!zdo.IsOwner()) return;
            if (missingSince == 0) missingSince = Time.unscaledTime;
            if (Time.unscaledTime - missingSince > 10f) ClearSession();
        }
        /// <summary>
        /// Saddlebags go in the Bags slot only when a saddle is fitted and the bags slot is empty.
        /// The three saddle-type ids go in Gear only when it is empty; anything else returns null.
        /// </summary>
        internal static string EquipmentSlot(string id, string gear, string bags) =>
            id == "Dordetor_Saddlebags" ? gear.Length == 0 || bags.Length != 0 ? null : Bags :
            gear.Length == 0 && (id == "Dordetor_BackCarrier" || id == "Dordetor_MakeshiftSaddle" || id == "Dordetor_RidingSaddle") ? Gear : null;
        internal bool Equip(Player player, ItemDrop.ItemData item, string id, out string message)
        {
            message = "Equipment could not be fitted.";
            // Fitting needs ZDO ownership, so EquipmentOwner must have passed it to this player.
            if (!Allowed(player) || !Data.IsOwner() || Occupied || !Profile(out MountPlacement profile) || !MountEquipment.Fits(id, profile.Posture)) return false;
            bool cargo = id == "Dordetor_Saddlebags";
            string slot = EquipmentSlot(id, Data.GetString(Gear), Data.GetString(Bags));
            if (slot is null) { message = "Remove the current equipment or fit a saddle first."; return false; }
            var inventory = ((Humanoid)player).GetInventory();
            // The item must be a single-stack instance of the expected prefab that is actually in
            // the inventory.
            if (item?.m_dropPrefab != MountEquipment.Item(id).gameObject || item.m_stack != 1 || !inventory.ContainsItem(item)) return false;
            MountFit proof = null;
            // A trial fit checks only that the attachment bone exists, and is always disposed.
            try { proof = new MountFit(Body, Effective(profile), true); if (!proof.HasBone) { message = "The attachment bone is unavailable."; return false; } }
            finally { proof?.Dispose(); }
            string cargoId = "";
            if (cargo)
            {
                if (profile.CargoRows == 0) { message = "This species cannot carry saddlebags."; return false; }
                // Bags that carry a cargo id need a valid id and a world stamp equal to the
                // current world. Bags without an id pass, and their missing id is stored as "".
                if (item.m_customData.TryGetValue("KT.CargoId.v1", out cargoId) && (!MountCargo.Valid(cargoId) || !item.m_customData.TryGetValue("KT.CargoWorld.v1", out string world) || world != ZNet.instance.GetWorldUID().ToString())) { message = "Return these bags to their original world."; return false; }
            }
            string saved = EncodeEquipment(item);
            // The serialized item is limited to 16384 characters. The item leaves the inventory
            // only after that check passes.
            if (saved.Length > 16 * 1024 || !inventory.RemoveOneItem(item)) return false;
            if (cargo) Data.Set("KT.CargoId.v1", cargoId ?? "");
            // Bumping the revision marks the equipment as changed.
            Data.Set(slot + ".item", saved); Data.Set(slot, id); Data.Set(EquipmentRevision, Data.GetLong(EquipmentRevision) + 1);
            if (!cargo) Data.Set(ZDOVars.s_haveSaddleHash, true);
            Refresh(); message = "Equipment fitted."; return true;
        }
        /// <summary>
        /// Serializes the whole item, custom data included, through ZPackage into base64.
        /// </summary>
        internal static string EncodeEquipment(ItemDrop.ItemData item)
        {
            ZPackage package = new ZPackage();
            item.Save(package);
            return package.GetBase64();
        }
        /// <summary>
        /// Rejects empty or over-long strings. After loading with the current item version, the
        /// package must be fully consumed and hold a single item, or a FormatException is thrown.
        /// </summary>
        internal static void DecodeEquipment(string bytes, ItemDrop.ItemData item)
        {
            if (string.IsNullOrEmpty(bytes) || bytes.Length > 16 * 1024) throw new FormatException("Invalid saved equipment size.");
            ZPackage package = new ZPackage(bytes);
            ItemDrop.ItemData.Load(package, item, Version.Item.Current);
            if (package.GetPos() != package.Size() || item.m_stack != 1) throw new FormatException("Invalid saved equipment record.");
        }
        /// <summary>
        /// Refreshes after a successful removal so the saddle display and controller are hidden.
        /// </summary>
        internal bool Remove(Player player, string slot, out string message)
        { message = "Equipment could not be removed."; if (!Allowed(player) || Occupied || !Transfer(Data, player, slot, default, false, out message)) return false; Refresh(); return true; }
        /// <summary>
        /// Drops the saved item into the world at position without a player. Unreadable data still
        /// produces an item there.
        /// </summary>
        internal static bool DropSaved(ZDO data, string slot, Vector3 position) => Transfer(data, null, slot, position, true, out _);
        /// <summary>
        /// Only the ZDO owner may transfer. The item is rebuilt from its template, then overlaid
        /// with the saved data.
        /// </summary>
        static bool Transfer(ZDO data, Player player, string slot, Vector3 position, bool drop, out string message)
        {
            message = "Equipment could not be removed.";
            if (data?.IsOwner() != true) return false;
            string id = data.GetString(slot);
            ItemDrop template = MountEquipment.Item(id);
            if (!template) return false;
            ItemDrop.ItemData item = template.m_itemData.Clone();
            item.m_dropPrefab = template.gameObject;
            string equipment = data.GetString(slot + ".item");
            try { DecodeEquipment(equipment, item); }
            catch (Exception invalid)
            {
                // Removal to an inventory refuses bad data. A drop instead drops a fresh template
                // copy that keeps the raw saved string in its custom data.
                if (!drop) { message = "Saved equipment needs recovery."; return false; }
                item = template.m_itemData.Clone(); item.m_dropPrefab = template.gameObject;
                item.m_customData["KT.UnreadEquipment.v1"] = equipment;
                Plugin.Log.LogWarning("Preserved unreadable equipment data on the dropped " + id + ": " + invalid.Message);
            }
            item.m_dropPrefab = template.gameObject;
            item.m_stack = 1;
            string cargoId = data.GetString("KT.CargoId.v1");
            // Removing bags to an inventory needs the physical carrier to be found, owned here,
            // allowed to the player, closed and empty. A drop skips those checks. The cargo id and
            // world stamp written here are what Equip checks.
            if (slot == Bags && cargoId.Length != 0)
            {
                CargoCarrier cargo = MountCargo.Find(cargoId);
                if (!drop && (!cargo || !cargo.GetComponent<ZNetView>().IsOwner() || !cargo.Allows(player) || cargo.Chest.IsInUse() || cargo.Chest.GetInventory().NrOfItems() != 0)) { message = "Empty and close the physical saddlebags before removal."; return false; }
                item.m_customData["KT.CargoId.v1"] = cargoId;
                item.m_customData["KT.CargoWorld.v1"] = ZNet.instance.GetWorldUID().ToString();
            }
            if (drop) { if (!ItemDrop.DropItem(item, 1, position, Quaternion.identity)) return false; }
            else if (!player.GetInventory().CanAddItem(item) || !player.GetInventory().AddItem(item)) { message = "Your inventory is full."; return false; }
            // The slot keys are cleared only after the item was placed, so a failed drop or a full
            // inventory leaves the record unchanged.
            if (slot == Bags) data.Set("KT.CargoId.v1", "");
            data.Set(slot, ""); data.Set(slot + ".item", ""); data.Set(EquipmentRevision, data.GetLong(EquipmentRevision) + 1);
            if (slot == Gear) data.Set(ZDOVars.s_haveSaddleHash, false);
            message = slot == Bags && !drop ? "Saddlebags returned to your inventory." : "Equipment removed.";
            return true;
        }
    }
}

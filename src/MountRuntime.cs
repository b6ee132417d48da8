/*
 * Keeps a registry of tamed creatures that can carry this add-on's gear, binding each one on spawn
 * or first interaction. Every player request (ride, fit, remove, swap, open cargo) goes through
 * one pending slot, which waits for record ownership or a ride grant before it acts. The equipment
 * window drives a two-step select-then-confirm exchange through BookAction. CommitBook rechecks
 * that snapshot once ownership arrives, and Tick advances the pending request, expires it after
 * six seconds and refreshes mounts queued as changed. Harmony patches send the game's saddle,
 * interaction, hover, dismount, teleport, death and record-removal hooks to managed mounts, leave
 * native saddles to the original code, and drop stored gear beside the body.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace RenbeNor
{
    internal static class MountRuntime
    {
        /// <summary>
        /// Writable reference to the player's private detach offset; Detach sets it so that
        /// AttachStop places the rider at the chosen exit point.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Vector3> detach = AccessTools.FieldRefAccess<Player, Vector3>("m_detachOffset");
        /// <summary>
        /// Saddle controllers belonging to managed mounts; membership is what separates them from
        /// native saddles in the patches below, and an empty map is the fast exit in CompanionMovement.
        /// </summary>
        internal static readonly Dictionary<Sadle, GroundMount> Controllers=new Dictionary<Sadle,GroundMount>();
        internal static readonly Action<Sadle> ResetControls = AccessTools.MethodDelegate<Action<Sadle>>(AccessTools.DeclaredMethod(typeof(Sadle), "ResetControlls"));
        internal const string Small = "Too small to ride. Restore normal or true size.";
        internal static MountDocument Policy => MountSettings.Current;
        /// <summary>
        /// Cache of bound mounts keyed by body; Bind adds entries, Forget removes them and Clear
        /// disposes all of them.
        /// </summary>
        private static readonly Dictionary<Character, GroundMount> mounts = new Dictionary<Character, GroundMount>();
        /// <summary>
        /// Snapshot taken when gear is selected in the equipment window; CommitBook compares it
        /// with the live record before exchanging anything.
        /// </summary>
        private static Selection selection;
        /// <summary>
        /// receipt holds the ticket of the last finished exchange and outcome holds its result, so
        /// repeated calls with that ticket return the same answer instead of running the exchange
        /// again.
        /// </summary>
        private static string receipt, outcome;
        /// <summary>
        /// Maps an AI component back to its mount so CompanionMovement can tell when a rider is steering.
        /// </summary>
        private static readonly Dictionary<MonsterAI, GroundMount> managedAi = new Dictionary<MonsterAI, GroundMount>();
        /// <summary>
        /// Mounts queued for a refresh on the next Tick, for example after a level change.
        /// </summary>
        private static readonly HashSet<GroundMount> changed = new HashSet<GroundMount>();
        /// <summary>
        /// Mounts without an enabled Tameable; taming updates never refresh them, so Tick queues
        /// them every half second.
        /// </summary>
        private static readonly HashSet<GroundMount> independent = new HashSet<GroundMount>();
        private static float nextSync;
        /// <summary>
        /// Set only during ForceEnd, so the Stop patch lets the dismount through even without a
        /// clear exit spot.
        /// </summary>
        private static GroundMount forced;
        /// <summary>
        /// The single in-flight request; while it is set, Begin and BookAction refuse new ones.
        /// operation is "ride", "book", "remove", "cargo" or a gear item id, nonce tags the
        /// request, expires is its unscaled deadline and equipmentRevision is the record revision
        /// seen when it began.
        /// </summary>
        private static GroundMount pending;
        private static string operation, nonce;
        private static ItemDrop.ItemData pendingItem;
        private static float expires;
        private static long equipmentRevision;
        /// <summary>
        /// Record ids whose gear is being dropped right now; this guards ReleaseEquipment against
        /// re-entry for the same record.
        /// </summary>
        private static readonly HashSet<ZDOID> dropping = new HashSet<ZDOID>();
        private sealed class Selection
        {
            internal Player Player; internal GroundMount Mount;
            /// <summary>
            /// World, Token, Gear and Bags capture the world id, cargo id, saddle id and bags id at
            /// selection time; Bytes is the encoded item and Position its grid cell.
            /// </summary>
            internal long World, Revision; internal string Slot, Bytes, Id, Ticket, Token, Gear, Bags;
            internal ItemDrop.ItemData Item; internal Vector2i Position;
        }
        /// <summary>
        /// Reads the ticket before clearing the selection, so the result is stored under the ticket
        /// of the exchange that just ended.
        /// </summary>
        private static void FinishBook(string result) { receipt = selection?.Ticket; outcome = result; selection = null; }
        /// <summary>
        /// Answers the equipment window. "cancel" and "poll" never start work and "open" opens
        /// cargo. "select" only stores a snapshot, while "removeGear", "removeBags" and a matching
        /// "confirm" pass it to Begin as a "book" request. The returned string is shown to the
        /// player, and "" means there is nothing to report.
        /// </summary>
        internal static string BookAction(Character c, string action, ItemDrop.ItemData item,
            long revision, string ticket)
        {
            if (action == "cancel")
            {
                // Only the window holding the current ticket may cancel it; a running book request
                // also records a cancelled outcome through Cancel.
                if (selection != null && selection.Ticket == ticket)
                {
                    if (operation == "book") Cancel(); else selection = null;
                }
                // A pending cargo-ownership request for this creature is dropped as well, even
                // without a matching ticket.
                if (operation == "cargo" && pending?.Body == c) Cancel();
                if (c) MountCargo.CancelOpen(Known(c));
                return "";
            }
            // Replaying a finished ticket returns the stored outcome, so a window that polls after
            // the work completed still sees the real result.
            if (receipt != null && ticket == receipt) return outcome;
            if (action == "poll") return selection?.Ticket == ticket ? "Pending" : "Review current equipment.";
            if (pending != null) return "A mount request is pending.";
            var m = Known(c); var p = Player.m_localPlayer;
            if (!ReadyForBook(m, p, revision)) return "Move closer, restore normal size and dismount. Check permissions and gear.";
            if (action == "open") { MountCargo.Open(m); return ""; }
            // Tickets must be 32 hex digits with no dashes (Guid format "N"); anything else is
            // refused before a snapshot is made.
            if (!Guid.TryParseExact(ticket, "N", out _)) return "Invalid equipment session.";
            var d = m.Data;
            if (action == "select" || action == "removeGear" || action == "removeBags")
            {
                bool select = action == "select";
                // The gear id is the drop prefab's name; removal actions carry an empty id.
                string id = select && item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";
                if (select && (!MountEquipment.Item(id) || !MountEquipment.Fits(id, Policy.Species[m.Species].Posture))) return "Choose gear compatible with this posture.";
                // Picks the slot: selecting the saddlebag item or asking to remove bags targets
                // the bags slot, and everything else targets the saddle slot. For example,
                // removeGear with bags fitted still targets the saddle, and CommitBook then
                // refuses until the bags are gone.
                string next = (select ? id == "Dordetor_Saddlebags" : action == "removeBags") ? "KT.Bags.v1" : "KT.Saddle.v1";
                // Bags hang on a saddle, so a bags action on a mount with an empty saddle slot
                // stops here.
                if (next == "KT.Bags.v1" && d.GetString("KT.Saddle.v1", "").Length == 0) return "Fit a saddle or carrier first.";
                if (select && next == "KT.Bags.v1" && Policy.Species[m.Species].CargoRows == 0) return "Saddlebags disabled for this species.";
                // Snapshots everything CommitBook must find unchanged: world id, revision, cargo
                // id, current saddle and bags, the item's grid cell and its encoded bytes.
                selection = new Selection { Player = p, Mount = m, World = ZNet.instance.GetWorldUID(), Revision = revision, Slot = next, Item = item, Position = item?.m_gridPos ?? new Vector2i(), Id = id, Ticket = ticket, Token = d.GetString("KT.CargoId.v1", ""), Gear = d.GetString("KT.Saddle.v1", ""), Bags = d.GetString("KT.Bags.v1", ""), Bytes = select ? GroundMount.EncodeEquipment(item) : null };
                // A selection waits for a confirm; removals go straight on to Begin.
                if (select) return "";
            }
            else if (action != "confirm" || selection?.Ticket != ticket
                || selection.Mount != m || selection.Item != item) return "Select the item again.";
            // Begin runs Tick once, so when this client already owns the record the exchange can
            // finish inside this call.
            Begin(m, "book", item);
            // Returns the finished outcome if Tick completed the exchange, "Pending" while
            // ownership is awaited, or "Mount unavailable." when no book request remains.
            return ticket == receipt ? outcome : operation == "book" ? "Pending" : "Mount unavailable.";
        }
        /// <summary>
        /// Shared gate for window actions and for the commit: a living, free, unmounted local
        /// player who is allowed on an idle mount that has a profile, and a record revision equal
        /// to the one the window last saw.
        /// </summary>
        internal static bool ReadyForBook(GroundMount m, Player p, long revision)
        {
            return m != null && p && !p.IsDead() && !p.IsTeleporting() && !p.IsAttached() && m.Body && m.Allowed(p)
                && !m.Occupied && m.Profile(out _) && m.Data.GetLong("KT.EquipmentRevision.v1") == revision;
        }
        /// <summary>
        /// Performs the exchange once this client owns the record. Each check returns a message
        /// without side effects; only the final swap writes, and it rolls back on an exception. The
        /// three outcomes are removal (no item), direct equip (empty slot) and an in-place swap of
        /// the selected item with the stored one.
        /// </summary>
        private static string CommitBook(GroundMount m, Player player)
        {
            var s = selection; var d = m.Data;
            // Any change since selection, by this player or another, voids the snapshot. A
            // revision of long.MaxValue is refused because the swap writes revision + 1.
            if (s == null || s.Mount != m || s.Player != player || s.World != ZNet.instance.GetWorldUID()
                || !ReadyForBook(m, player, s.Revision) || !d.IsOwner() || s.Revision == long.MaxValue ||
                s.Token != d.GetString("KT.CargoId.v1", "") || s.Gear != d.GetString("KT.Saddle.v1", "") ||
                s.Bags != d.GetString("KT.Bags.v1", "")) return "Equipment changed. Select again.";
            bool bags = s.Slot == "KT.Bags.v1";
            // Removing the saddle while bags still hang on it is refused.
            if (s.Item == null && !bags && s.Bags.Length != 0) return "Remove saddlebags first.";
            // With cargo attached, the cargo container must exist, belong to this animal, admit
            // the player and be closed. For a bags action this client must also own the container,
            // and it must be empty.
            if (s.Token.Length != 0)
            {
                var owner = MountCargo.Find(s.Token);
                if (!owner || MountCargo.Animal(s.Token) != m || !owner.Allows(player) || owner.Chest.IsInUse()) return "Close the bags and check cargo access.";
                if (bags && (!owner.GetComponent<ZNetView>().IsOwner() || owner.Chest.GetInventory().NrOfItems() != 0)) return "Open, empty and close the bags first.";
            }
            // priorSlot is the stored gear id and returned is the item decoded from the record;
            // old is the item about to leave the inventory.
            string priorSlot = d.GetString(s.Slot); var inventory = player.GetInventory();
            var old = s.Item; var returned = RideBridge.ReadItem(d, s.Slot);
            // The slot id and the stored item data must agree; either half without the other is
            // reported as needing recovery and is not overwritten.
            if (priorSlot.Length == 0 && d.GetString(s.Slot + ".item").Length > 0) return "Stored gear needs recovery.";
            if (priorSlot.Length > 0 && returned == null) return "Stored gear needs recovery.";
            // The weight check counts the whole swap: with 290 carried, 20 returned, 5 leaving and
            // a cap of 300, the total is 305 and the exchange stops.
            if (returned != null && inventory.GetTotalWeight() + returned.GetWeight(-1) - (old?.GetWeight(-1) ?? 0f) > player.GetMaxCarryWeight())
                return "Make room for the returned gear.";
            // Removal goes through the mount, and its result message becomes the outcome.
            if (s.Item == null) { m.Remove(player, s.Slot, out var removed); return removed; }
            var position = s.Position; var posture = Policy.Species[m.Species];
            if (s.Bytes.Length == 0 || !MountEquipment.Item(s.Id)) return "Invalid item.";
            // The item must still be the single, unequipped, compatible piece in the same grid
            // cell, with identical encoding of at most 16384 characters; any mismatch means it
            // changed after selection.
            if (s.Item.m_stack != 1 || s.Item.m_equipped || s.Item.m_dropPrefab != MountEquipment.Item(s.Id)?.gameObject
                || !MountEquipment.Fits(s.Id, posture.Posture) || inventory.GetItemAt(position.x, position.y) != s.Item
                || s.Bytes.Length > 16384 || GroundMount.EncodeEquipment(s.Item) != s.Bytes) return "Selected item changed. Select it again.";
            string stagedCargo = "";
            if (bags)
            {
                // New bags need a species with cargo rows and a fitted saddle that suits the
                // posture.
                if (posture.CargoRows == 0 || s.Gear.Length == 0 || !MountEquipment.Fits(s.Gear, posture.Posture)) return "Compatible saddle required.";
                // Bags that remember a cargo container may only reattach in the same world, and
                // only if that container is valid, not attached elsewhere, loaded, closed and
                // empty. Its id is staged here and written only during the swap.
                if (s.Item.m_customData.TryGetValue("KT.CargoId.v1", out var token))
                {
                    if (!MountCargo.Valid(token) || !s.Item.m_customData.TryGetValue("KT.CargoWorld.v1", out var world)
                        || world != s.World.ToString() || MountCargo.Attached(token)) return "Invalid, foreign or already attached bags.";
                    var existing = MountCargo.Find(token);
                    if (!existing || existing.Chest.IsInUse() || existing.Chest.GetInventory().NrOfItems() != 0)
                        return "Move near the original closed, empty bags.";
                    stagedCargo = token;
                }
            }
            // A throwaway fit confirms that the attachment bone exists before anything changes;
            // the probe is disposed whether it succeeds or throws.
            MountFit probe = null;
            try
            {
                probe = new MountFit(m.Body, m.Effective(posture), true);
                if (!probe.HasBone) return "The attachment bone is unavailable.";
            }
            finally { probe?.Dispose(); }
            // With nothing stored, the mount equips the item directly and no swap is needed.
            if (returned == null) { m.Equip(player, s.Item, s.Id, out var error); return error; }
            // Outgoing bags carry the current cargo id and world, so the same container can pass
            // the reattach check above later.
            if (bags && s.Token.Length != 0) { returned.m_customData["KT.CargoId.v1"] = s.Token; returned.m_customData["KT.CargoWorld.v1"] = s.World.ToString(); }
            // The returned gear takes the selected item's list index and grid cell, so the
            // inventory layout is unchanged; a cell outside the grid aborts the exchange.
            var items = inventory.GetAllItems(); int slot = items.IndexOf(s.Item);
            if (slot < 0 || position.x < 0 || position.y < 0 || position.x >= inventory.GetWidth() || position.y >= inventory.GetHeight())
                return "No legal return slot.";
            // The previous stored item data, kept so the catch block can restore the record
            // exactly.
            string oldPosture = d.GetString(s.Slot + ".item");
            returned.m_gridPos = position;
            try
            {
                // Writes in this order: inventory, cargo id, item data, slot id, revision.
                // stagedCargo is empty when the new bags carried no cargo id, which clears the
                // mount's cargo id.
                items[slot] = returned;
                if (bags) d.Set("KT.CargoId.v1", stagedCargo);
                d.Set(s.Slot + ".item", s.Bytes); d.Set(s.Slot, s.Id);
                d.Set("KT.EquipmentRevision.v1", s.Revision + 1); m.Refresh(); notifyInventory(inventory, true, false);
            }
            catch
            {
                // Restores every written value from the snapshot and rethrows, so Tick reports the
                // error text through FinishBook.
                items[slot] = s.Item;
                if (bags) d.Set("KT.CargoId.v1", s.Token);
                d.Set(s.Slot + ".item", oldPosture); d.Set(s.Slot, priorSlot); d.Set("KT.EquipmentRevision.v1", s.Revision);
                m.Refresh(); notifyInventory(inventory, true, false);
                throw;
            }
            return "Equipment exchanged.";
        }
        /// <summary>
        /// Delegate to the inventory's two-argument Changed method, called after the in-place swap
        /// and after its rollback.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> notifyInventory =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.DeclaredMethod(typeof(Inventory), "Changed",
                new[] { typeof(bool), typeof(bool) }));
        /// <summary>
        /// Startup wiring: access and aptitude hooks, a save prefix that flushes riding training,
        /// console commands, gear registration once base prefabs exist, the patch classes below,
        /// and guards on four native saddle RPCs.
        /// </summary>
        internal static void Install(Harmony h)
        {
            MountAccess.Bind(h);
            RideBridge.InstallAptitudes();
            h.Patch(AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.Save),
                new[] { typeof(bool), typeof(bool), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(RideTraining), nameof(RideTraining.Flush)));
            new Terminal.ConsoleCommand("kt_riding", "Inspect selected mount profile, authority and pending Riding progress", a =>
            {
                var body = Target()?.Body ?? RideHandling.Current?.Body;
                RideBridge.Dump(body, a.Context);
            });
            RideHandling.Install(h); MountSettings.Install();
            PrefabManager.OnVanillaPrefabsAvailable += MountEquipment.Register;
            foreach (var type in new[]
            {
                typeof(MountIdentity.Controller), typeof(PermanentRemoval), typeof(Spawn), typeof(Forget), typeof(Sync), typeof(UseGear),
                typeof(UseOnSaddle), typeof(Click), typeof(BodyUse), typeof(SaddleHint), typeof(BodyHint),
                typeof(Stop), typeof(Detach), typeof(Portal), typeof(Control), typeof(LevelChanged),
                typeof(Death), typeof(Drop), typeof(UseStop)
            }) h.PatchAll(type);
            // These native RPCs run only for saddles not owned by a managed mount; see NativeOnly.
            foreach (var method in new[] { nameof(Sadle.RPC_RequestControl), nameof(Sadle.RPC_RequestRespons),
                nameof(Sadle.RPC_ReleaseControl), nameof(Sadle.RPC_RemoveSaddle) })
                h.Patch(AccessTools.DeclaredMethod(typeof(Sadle), method),
                    prefix: new HarmonyMethod(typeof(MountRuntime), nameof(NativeOnly)));
            new Terminal.ConsoleCommand("kt_riding_export", "Host only. Export loaded ground profiles and calibration candidates", a =>
                a.Context.AddString(RideBridge.Export(mounts.Values)));
            new Terminal.ConsoleCommand("kt_reload", "Host only. Reload Mounts.yaml from disk", a =>
            {
                if (ZNet.instance && !ZNet.instance.IsServer()) { a.Context.AddString("Host only."); return; }
                MountSettings.LoadHost(); a.Context.AddString("Mounts.yaml reloaded.");
            });
            new Terminal.ConsoleCommand("kt_mount", "Open placement editor for the creature under the crosshair", a =>
            {
                try { MountEditor.Open(Target()); }
                catch (Exception error) { a.Context.AddString(error.GetBaseException().Message); }
            });
            new Terminal.ConsoleCommand("kt_mountinfo", "Inspect the target mount's equipment, seat and physical size", a =>
            {
                var m = Target();
                // With no target, the message tells a disabled host policy apart from an
                // unsupported creature.
                if (m == null) { a.Context.AddString(Policy?.Enabled == true ? "No supported tame under crosshair." : "Ground riding is disabled in the host Mounts.yaml."); return; }
                a.Context.AddString($"{m.Species}  gear={m.Data.GetString("KT.Saddle.v1", "")}  bags={m.Data.GetString("KT.Bags.v1", "")}  height={m.Body.GetCollider().bounds.size.y:0.00} m  rider={m.Data.GetLong(ZDOVars.s_user)}");
                if (m.Profile(out var p)) a.Context.AddString(RideStats.Resolve(Policy, m.Species, p.Posture).ToString());
                if (m.Fit != null) a.Context.AddString($"Bone {m.Fit.Path}  seat {m.Fit.Seat.position}  safe dimensions={m.Fit.Safe(m.Body)}");
            });
            new Terminal.ConsoleCommand("kt_unfit", "Return the targeted creature's bags or saddle to your inventory", a =>
            {
                var m = Target();
                if (m == null) { a.Context.AddString("Target a supported tame."); return; }
                // Queued like any other request; when handled it removes the bags first if
                // present, otherwise the saddle.
                Begin(m, "remove", null);
            });
        }
        /// <summary>
        /// Lookup only; unlike Bind it never registers a new mount.
        /// </summary>
        internal static GroundMount Known(Character c) => c && mounts.TryGetValue(c, out var m) ? m : null;
        internal static void RequestCargoOwnership(GroundMount m) => Begin(m, "cargo", null);
        /// <summary>
        /// Resolves the creature in view: the hovered object first, then a 15 m ray from the
        /// camera. Hits are sorted by distance and the nearest hit that is not the local player
        /// decides, so terrain or a building in front yields no target.
        /// </summary>
        internal static GroundMount Target()
        {
            var hovered = Player.m_localPlayer ? Player.m_localPlayer.GetHoverObject() : null;
            var c = hovered ? hovered.GetComponentInParent<Character>() : null;
            if (!c && Camera.main && Player.m_localPlayer)
            {
                var view = Camera.main.transform;
                var mask = LayerMask.GetMask("character", "character_net", "Default", "piece", "terrain");
                var hits = Physics.RaycastAll(view.position, view.forward, 15f, mask, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in hits)
                {
                    c = hit.collider.GetComponentInParent<Character>();
                    if (c != Player.m_localPlayer) break;
                }
            }
            return c ? Bind(c) : null;
        }
        /// <summary>
        /// Decides per body whether a creature is a managed mount and caches only accepted ones; a
        /// rejected creature is evaluated again on every call.
        /// </summary>
        internal static GroundMount Bind(Character c)
        {
            if (!Plugin.Ready || !c || c is Player) return null;
            if (mounts.TryGetValue(c, out var m)) return m;
            var view = c.GetComponent<ZNetView>(); var data = view ? view.GetZDO() : null;
            if (data == null || Policy == null) return null;
            var prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
            if (!prefab) return null;
            string id = MountIdentity.Species(prefab.name, data);
            // A creature already wearing this add-on's saddle stays bound even if its species left
            // the policy or riding was disabled; otherwise it needs a policy entry with riding
            // enabled.
            if (id.Length == 0 || !Policy.Species.ContainsKey(id) && data.GetString("KT.Saddle.v1", "").Length == 0) return null;
            if (!Policy.Enabled && data.GetString("KT.Saddle.v1", "").Length == 0) return null;
            // Fliers, and creatures flagged with a native saddle but no add-on saddle, are
            // excluded.
            if (c.m_flying || c.GetBaseAI() && c.GetBaseAI().m_randomFly ||
                data.GetBool(ZDOVars.s_haveSaddleHash) && data.GetString("KT.Saddle.v1", "").Length == 0) return null;
            Tameable tame = c.GetComponent<Tameable>();
            // Creatures with their own native saddle, legacy gear, any saddle child (even an
            // inactive one), no monster AI, or still growing are left to the game. Without a
            // Tameable the record must be marked as managed.
            if ((tame ? tame.m_saddle : !MountIdentity.Managed(data)) || LegacyGuard.Gear(data) ||
                c.GetComponentInChildren<Sadle>(true) ||
                !c.GetComponent<MonsterAI>() || c.GetComponent<Growup>()) return null;
            if (!MountIdentity.Safe(c, data)) return null;
            m = new GroundMount(c, tame, view, id);
            // Mounts without an enabled Tameable join the polling set described at its field.
            if (!tame || !tame.enabled) independent.Add(m);
            mounts.Add(c, m); RideBridge.Ensure(c);
            managedAi[m.Brain] = m;
            // Fit results are shown only when the record's owner sent them and they are shorter
            // than 256 characters.
            view.Register<string>("KT_FitResult1", (sender, message) =>
            { if (m.Data?.GetOwner() == sender && message.Length < 256) Message(message); });
            view.Register<string, string>("KT_SetFit1", (sender, prior, raw) => MountSettings.Individual(m, sender, prior, raw));
            m.Refresh(); return m;
        }
        /// <summary>
        /// With discovery, every loaded character is offered to Bind first; then bound mounts of
        /// the named species, or all mounts when global, are refreshed.
        /// </summary>
        internal static void PolicyChanged(bool discovery, bool global, HashSet<string> species)
        {
            if (!Plugin.Ready) return;
            if (discovery) foreach (var c in Character.GetAllCharacters()) Bind(c);
            foreach (var m in mounts.Values)
                if (global || species.Contains(m.Species)) m.Refresh();
        }
        /// <summary>
        /// Tears down all session state. Cancel runs after the selection is cleared, so no outcome
        /// is recorded for a book request in progress.
        /// </summary>
        internal static void Clear()
        {
            MountedControls.ResetRide(); RideBridge.ClearSession(); selection = null; outcome = receipt = null; MountEditor.Close(); Cancel();
            foreach (var m in mounts.Values) m.Dispose(); mounts.Clear(); independent.Clear(); nextSync = 0; Controllers.Clear(); managedAi.Clear(); changed.Clear(); MountCargo.Clear(); MountSettings.Clear();
        }
        internal static void Message(string s) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, s); }
        /// <summary>
        /// Ends the pending request; a book request that still holds its selection gets a cancelled
        /// outcome first, so the window's next poll sees it.
        /// </summary>
        private static void Cancel() { if (operation == "book" && selection != null) FinishBook("Cancelled or expired. Review gear before retrying."); pending = null; nonce = operation = null; pendingItem = null; }
        /// <summary>
        /// Starts the one allowed request. A ride request sends a fresh nonce and the current ride
        /// epoch to the record; any other request asks for record ownership when this client lacks
        /// it. The deadline is six seconds of unscaled time.
        /// </summary>
        private static void Begin(GroundMount m, string op, ItemDrop.ItemData item)
        {
            var p = Player.m_localPlayer;
            if (pending != null || !m.Allowed(p) || m.Occupied || p.IsAttached()) { Message("Mount is busy or unavailable."); return; }
            if (op == "ride") { string problem = m.RideProblem(p); if (problem != null) { Message(problem); return; } }
            pending = m; equipmentRevision = m.Data.GetLong("KT.EquipmentRevision.v1"); operation = op; pendingItem = item; nonce = Guid.NewGuid().ToString("N"); expires = Time.unscaledTime + 6f;
            if (op == "ride") m.View.InvokeRPC("KT_Ride1", nonce, m.Data.GetLong("KT.RideEpoch.v1"));
            else if (!m.Data.IsOwner()) m.View.InvokeRPC("KT_EquipmentOwner1");
            // The immediate Tick lets a request finish in the same call when ownership is already
            // held.
            Tick();
        }
        /// <summary>
        /// Queues polled mounts every 0.5 s, refreshes queued mounts and rechecks their sessions,
        /// then advances the pending request.
        /// </summary>
        internal static void Tick()
        {
            RideTraining.Tick();
            if (independent.Count != 0 && Time.unscaledTime >= nextSync)
            { nextSync = Time.unscaledTime + .5f; foreach (var m in independent) changed.Add(m); }
            if (changed.Count != 0)
            {
                foreach (var m in changed)
                    if (m.Body && m.Data != null) { m.Refresh(); m.CheckSession(); }
                // Cleared only after the loop, so the set is never edited while being iterated.
                changed.Clear();
            }
            if (pending == null) return; var attempt = pending;
            var p = Player.m_localPlayer;
            // Losing the player, body or record, moving out of range, or passing the deadline
            // cancels the request with one message.
            if (!p || !attempt.Body || attempt.Data == null || !attempt.Near(p) || Time.unscaledTime > expires) { Cancel(); Message("Mount request expired."); return; }
            // Nothing proceeds until this client owns the record.
            if (!attempt.Data.IsOwner()) return;
            if (operation == "ride")
            {
                // The ride starts only once the record's ride field holds this request's nonce, so
                // an older or competing grant is ignored.
                if (attempt.Data.GetString("KT.Ride.v1") != nonce) return;
                attempt.Attach(p, nonce); Cancel(); return;
            }
            // The revision must still match the one seen in Begin; an equipment change in between
            // aborts the request.
            if (attempt.Data.GetLong("KT.EquipmentRevision.v1") != equipmentRevision) { Cancel(); Message("The equipment changed. Try again."); return; }
            if (operation == "book")
            {
                // The commit result, or the exception text, becomes the book outcome; Cancel in
                // finally clears the request in every case.
                try { FinishBook(CommitBook(attempt, p)); }
                catch (Exception error) { FinishBook("Gear unavailable. " + error.GetBaseException().Message); }
                finally { Cancel(); } return;
            }
            // Copied before Cancel, which clears both fields.
            var item = pendingItem; var op = operation;
            Cancel();
            try
            {
                if (op == "cargo") { MountCargo.Open(attempt); return; }
                string message;
                // Removal takes bags off before the saddle; any other operation value is a gear id
                // to equip.
                if (op == "remove") attempt.Remove(p, attempt.Data.GetString("KT.Bags.v1", "").Length != 0 ? "KT.Bags.v1" : "KT.Saddle.v1", out message);
                else attempt.Equip(p, item, op, out message); Message(message);
            }
            catch (Exception error) { Message(error.GetBaseException().Message); }
        }
        /// <summary>
        /// False only when the AI belongs to an occupied mount whose controller has a valid user;
        /// with no controllers registered it is true at once.
        /// </summary>
        internal static bool CompanionMovement(MonsterAI __0) => Controllers.Count == 0
            || !managedAi.TryGetValue(__0, out var m) || !m.Occupied || !m.Controller
            || !m.Controller.HaveValidUser();
        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel), new[] { typeof(int) })]
        private static class LevelChanged
        { private static void Postfix(Character __instance) => SizeChanged(__instance); }
        /// <summary>
        /// Queues a refresh for fitted mounts whose size may have changed.
        /// </summary>
        internal static void SizeChanged(Character __0)
        { if (__0 && mounts.TryGetValue(__0, out var m) && m.Fit != null) changed.Add(m); }
        [HarmonyPatch]
        internal static class Spawn
        {
            /// <summary>
            /// DeclaredOnly picks the Start method each of the two types declares itself, and both
            /// are patched with the same postfix.
            /// </summary>
            [HarmonyTargetMethods]
            internal static IEnumerable<MethodBase> TargetMethods()
            {
                yield return typeof(Character).GetMethod("Start", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                yield return typeof(Humanoid).GetMethod("Start", BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            private static void Postfix(Character __instance) { if (!(__instance is Player)) { Bind(__instance); RideBridge.Ensure(__instance); } }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.OnDestroy))]
        private static class Forget { private static void Prefix(Character __instance)
        {
            // Ends the local ride first when this body is the one being ridden.
            if (RideHandling.Current?.Body == __instance) MountedControls.ResetRide();
            // Removes the mount from each tracking collection before disposing it.
            if (mounts.TryGetValue(__instance, out var m)) { mounts.Remove(__instance); independent.Remove(m); managedAi.Remove(m.Brain); changed.Remove(m); m.Dispose(); } } }
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.TamingUpdate))]
        private static class Sync
        {
            private static void Postfix(Tameable __instance)
            {
                // Keeps tamed mounts in step on each taming update; mounts without an enabled
                // Tameable rely on polling in Tick instead.
                if (!Plugin.Ready || mounts.Count == 0) return;
                var c = __instance.GetComponent<Character>();
                if (c && mounts.TryGetValue(c, out var m)) { m.Refresh(); m.CheckSession(); }
            }
        }
        /// <summary>
        /// Shared gear-use handler: non-gear items and unmanaged creatures go on to the game
        /// (true). For gear it claims the use, and only the local player queues a request whose
        /// operation is the item id.
        /// </summary>
        private static bool Use(GroundMount m, Humanoid who, ItemDrop.ItemData item, ref bool result)
        {
            string id = item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";
            if (!MountEquipment.Item(id) || m == null) return true;
            if (who == Player.m_localPlayer) Begin(m, id, item);
            result = true; return false;
        }
        /// <summary>
        /// Prefix-shaped handler that takes any component on a creature, binds the creature and
        /// applies the same gear rules.
        /// </summary>
        internal static bool ConstructGear(Component __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            if (__1 == null || !__1.m_dropPrefab || !MountEquipment.Item(__1.m_dropPrefab.name)) return true;
            return Use(Bind(__instance.GetComponent<Character>()), __0, __1, ref __result);
        }
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem), new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) })]
        private static class UseGear
        { private static bool Prefix(Tameable __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        { if (__1 == null || !__1.m_dropPrefab || !MountEquipment.Item(__1.m_dropPrefab.name)) return true;
            var c = __instance.GetComponent<Character>(); var m = Bind(c);
            if (m != null) return Use(m, __0, __1, ref __result);
            if (__0 != Player.m_localPlayer || !c) return true;
            // Explains why gear cannot be fitted, checked in this order: still growing, own native
            // saddle, riding disabled, not tamed, no profile.
            Message(c.GetComponent<Growup>() ? "Wait for this animal to grow up." : __instance.m_saddle ? "Use this creature's own saddle." : Policy?.Enabled != true ? "Ground riding is disabled in the host Mounts.yaml." : !c.IsTamed() ? "Tame this creature before fitting gear." : "No compatible Dordetor mount profile for this creature.");
            __result = true; return false; } }
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UseItem), new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) })]
        private static class UseOnSaddle
        { private static bool Prefix(Sadle __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        { return !Controllers.TryGetValue(__instance, out var m) || Use(m, __0, __1, ref __result); } }
        /// <summary>
        /// Shift or Ctrl use on a creature's body. Held uses, other players, blocked input, attacks
        /// and dodges go to the game.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Interact), new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        private static class BodyUse
        { private static bool Prefix(Player __instance, GameObject __0, bool __1)
        { bool ctrl = ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);
            if (__1 || !Plugin.Ready || __instance != Player.m_localPlayer
                || !(ctrl || ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)) || MountAccess.InputBlocked
                || __instance.InAttack() || __instance.InDodge()) return true;
            // While riding, these modifier uses are swallowed.
            if (RideHandling.Mounted) return false;
            if (!__0 || __instance.GetDoodadController() != null) return true;
            var c = __0.GetComponentInParent<Character>(); if (!c) return true;
            var m = Bind(c);
            if (m == null)
            {
                // An unmanaged creature with an active native saddle is used through that saddle,
                // with Ctrl passed as the alternate action.
                var nativeSaddle = c.GetComponent<Tameable>()?.m_saddle;
                if (nativeSaddle && nativeSaddle.isActiveAndEnabled && !Controllers.ContainsKey(nativeSaddle))
                { nativeSaddle.Interact(__instance, false, ctrl); return false; }
                return true;
            }
            if (!m.Controller || !m.Controller.gameObject.activeSelf) return true;
            // Ctrl removes gear; Shift alone rides.
            Begin(m, ctrl ? "remove" : "ride", null); return false; } }
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))]
        private static class SaddleHint
        { private static void Postfix(Sadle __instance, ref string __result)
        { if (ZInput.IsGamepadActive() || string.IsNullOrEmpty(__result) || !__instance.GetCharacter()) return;
            // Keyboard-only hint lines; the mount line is replaced by the too-small notice when
            // the saddle fails the size check.
            __result = Localization.instance.Localize(__instance.m_hoverText + (SmallSaddle(__instance) ? "\n" + Small
                : "\n[<color=yellow>$KEY_Use</color>] Mount") + "\n[<color=yellow>Ctrl + $KEY_Use</color>] Remove gear"); } }
        /// <summary>
        /// Runs at the lowest priority, after other postfixes. It adds the Shift mount hint only
        /// when the saddle is active, the player is not riding, a managed mount is free and
        /// allowed, and the creature is tamed, riderless and large enough.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class BodyHint
        { [HarmonyPriority(0)] private static void Postfix(Tameable __instance, ref string __result)
        { if (!__instance.m_saddle || !__instance.m_saddle.isActiveAndEnabled) return;
            if (RideHandling.Mounted) return;
            if (Controllers.TryGetValue(__instance.m_saddle, out var m) && (m.Occupied || !m.Allowed(Player.m_localPlayer))) return;
            if (__instance.HaveRider() || !__instance.IsTamed()) return;
            if (SmallSaddle(__instance.m_saddle)) return;
            __result += Localization.instance.Localize("\n[<color=yellow>Shift + $KEY_Use</color>] Mount"); } }
        /// <summary>
        /// A plain use on a too-small saddle shows the notice and is swallowed, even on native
        /// saddles. Managed saddles turn use into ride and alternate use into remove; held uses are
        /// swallowed without action.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
        private static class Click
        { private static bool Prefix(Sadle __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
        { if (!__2 && SmallSaddle(__instance))
            { if (!__1 && __0 == Player.m_localPlayer) Message(Small); __result = true; return false; }
            if (!Controllers.TryGetValue(__instance, out var m)) return true;
            if (!__1 && __0 == Player.m_localPlayer) Begin(m, __2 ? "remove" : "ride", null);
            __result = true; return false; } }
        /// <summary>
        /// Managed saddles use the mount's own size flag; native ones count as too small when the
        /// body's native load is zero or less.
        /// </summary>
        private static bool SmallSaddle(Sadle saddle)
        {
            if (Controllers.TryGetValue(saddle, out var m)) return m.TooSmall;
            var body = saddle.GetCharacter(); return body && GroundMount.NativeLoad(body) <= 0f;
        }
        /// <summary>
        /// Skips the original RPC for managed saddles; on native saddles it skips only control
        /// requests, and only when the saddle is too small.
        /// </summary>
        private static bool NativeOnly(Sadle __instance, MethodBase __originalMethod)
            => !Controllers.ContainsKey(__instance)
            && (__originalMethod.Name != nameof(Sadle.RPC_RequestControl) || !SmallSaddle(__instance));
        /// <summary>
        /// Control input for a managed saddle is accepted only on the record owner, from that
        /// owner, who must also be the recorded user, while a ride nonce is set.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.RPC_Controls),
            new[] { typeof(long), typeof(Vector3), typeof(int), typeof(float) })]
        private static class Control { private static bool Prefix(Sadle __instance, long __0)
        { if (Controllers.TryGetValue(__instance, out var m))
            return m.Data?.IsOwner() == true && m.Data.GetOwner() == __0 && m.Data.GetLong(ZDOVars.s_user) == __0 && m.Data.GetString("KT.Ride.v1").Length != 0;
            return true; } }
        /// <summary>
        /// Gear drops only on the owner: always on death, otherwise only while the record is not
        /// fading. For example, (owner, no death, fading) gives false.
        /// </summary>
        internal static bool CanDrop(bool owner, bool death, bool fading) => owner && (death || !fading);
        /// <summary>
        /// Blocks a dismount from a fitted, living mount when no exit spot is found. ForceEnd,
        /// missing data or the death of either side lets it through.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
        private static class Stop { private static bool Prefix(Player __instance)
        {
            var ride = Riding(__instance);
            if (ride?.Fit == null || forced == ride || ride.Data == null
                || __instance.IsDead() || !ride.Body || ride.Body.IsDead()) return true;
            if (ride.Fit.Exit(__instance, out _)) return true;
            Message("No clear dismount spot. Move to open ground.");
            return false;
        } }
        [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
        private static class Detach { private static void Prefix(Player __instance)
        {
            var fit = Riding(__instance)?.Fit;
            // Stores the exit point in seat space, or the current position when no exit is found,
            // so detaching lands the rider there.
            if (fit?.Seat) detach(__instance) = fit.Seat.InverseTransformPoint(
                fit.Exit(__instance, out Vector3 point) ? point : __instance.transform.position);
        } }
        /// <summary>
        /// Acts only if the local player rides this mount. forced is set so Stop cannot veto the
        /// dismount, and it is cleared even if the stop throws.
        /// </summary>
        internal static void ForceEnd(GroundMount m, string reason = null)
        {
            var player = Player.m_localPlayer; if (Riding(player) != m) return;
            if (reason != null) Plugin.Log.LogInfo($"Ride ended on {m.Species} ({reason}).");
            forced = m; try { player.StopDoodadControl(); } finally { forced = null; }
        }
        /// <summary>
        /// Native saddles keep the original, and the local ride state is reset for the local
        /// player's own saddle. Managed saddles release the ride record directly when owned or by
        /// RPC otherwise, end the local ride and detach, skipping the original.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.OnUseStop), new[] { typeof(Player) })]
        private static class UseStop
        { private static bool Prefix(Sadle __instance, Player __0)
        { if (!Controllers.TryGetValue(__instance, out var m)) { if (__0 == Player.m_localPlayer && RideHandling.Current?.Controller == __instance) MountedControls.ResetRide(); return true; }
          if (m.Data != null && m.LocalRide != null)
          {
              if (m.Data.IsOwner()) m.Release(__0.GetZDOID().UserID, m.LocalRide);
              else m.View.InvokeRPC("KT_Release1", m.LocalRide);
          }
          MountedControls.EndRide(m); m.LocalRide = null; __0.AttachStop(); return false; } }
        /// <summary>
        /// Teleport proceeds only if stopping the ride actually ended it, so a vetoed dismount also
        /// cancels the teleport.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo), new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })]
        private static class Portal { private static bool Prefix(Player __instance)
        { if (Riding(__instance) == null) return true;
          __instance.StopDoodadControl(); return Riding(__instance) == null; } }
        internal static GroundMount Riding(Player p)
            => p && p.GetDoodadController() is Sadle s && s && Controllers.TryGetValue(s, out var m) ? m : null;
        /// <summary>
        /// Returns false when there is no record or no stored gear, so callers let the game run.
        /// Returns true when this code takes over, even when nothing drops because this client may
        /// not drop or a drop for the record is already running. success is set only when each
        /// stored piece dropped.
        /// </summary>
        private static bool ReleaseEquipment(ZDO data, Character body, bool death, out bool success)
        {
            success = false; if (data == null) return false;
            string prior = data.GetString("KT.Saddle.v1", ""), bags = data.GetString("KT.Bags.v1", "");
            if (prior.Length == 0 && bags.Length == 0) return false;
            if (!CanDrop(data.IsOwner(), death, !death && MountAccess.Fading(data)) || !dropping.Add(data.m_uid)) return true;
            // Drops one slot; failures and exceptions are logged and reported as false instead of
            // being thrown.
            bool Drop(string slot, Vector3 point)
            { try { if (GroundMount.DropSaved(data, slot, point)) return true; } catch (Exception error) { Plugin.Log.LogWarning($"Mount drop {slot} failed on {data.m_uid}: {error.GetType().Name}"); return false; } Plugin.Log.LogWarning($"Could not drop saved {slot} on {data.m_uid}."); return false; }
            try
            {
                if (death && body) RideBridge.BeforeDrop(body);
                // The drop point is one metre above the body, or above the record position when
                // the body is gone. With both pieces stored they sit 0.4 m either side along the
                // body's right: bags to the left, saddle to the right.
                var center = (body ? body.transform.position : data.GetPosition()) + Vector3.up;
                var aside = bags.Length != 0 && prior.Length != 0
                    ? (body ? body.transform.right : Vector3.right) * 0.4f : Vector3.zero;
                // An empty slot counts as dropped.
                bool dropBags = bags.Length == 0 || Drop("KT.Bags.v1", center - aside);
                bool dropSaddle = prior.Length == 0 || Drop("KT.Saddle.v1", center + aside);
                success = dropBags && dropSaddle;
                var mount = Known(body);
                // After death the cargo is tracked; otherwise the mount refreshes to show the
                // removed gear.
                if (death) mount?.TrackCargo(); else mount?.Refresh(); return true;
            }
            finally { dropping.Remove(data.m_uid); }
        }
        /// <summary>
        /// Runs ReleaseEquipment on a tame's own record and body.
        /// </summary>
        private static bool DropAll(Tameable tame, bool death, out bool success)
        {
            success = false; var view = tame.GetComponent<ZNetView>();
            return ReleaseEquipment(view?.GetZDO(), tame.GetComponent<Character>(), death, out success);
        }
        /// <summary>
        /// When the owner destroys a record that still stores gear, the gear drops as on death,
        /// whether or not a body is loaded.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.DestroyZDO), new[] { typeof(ZDO) })]
        private static class PermanentRemoval
        { private static readonly int saddle = "KT.Saddle.v1".GetStableHashCode();
          // Keys are hashed once here, so each call reads the record without rehashing.
          private static readonly int bags = "KT.Bags.v1".GetStableHashCode();
          private static void Prefix(ZDO __0)
          {
              if (!Plugin.Ready || __0 == null || !__0.IsOwner() || (string.IsNullOrEmpty(__0.GetString(saddle, ""))
                  && string.IsNullOrEmpty(__0.GetString(bags, "")))) return;
              var view = ZNetScene.instance ? ZNetScene.instance.FindInstance(__0.m_uid) : null;
              ReleaseEquipment(__0, view ? view.GetComponent<Character>() : null, true, out _);
          } }
        /// <summary>
        /// Skips the original death handler whenever ReleaseEquipment reports that it took over.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnDeath))]
        private static class Death
        { private static bool Prefix(Tameable __instance) { return !DropAll(__instance, true, out _); } }
        /// <summary>
        /// When this code handles the drop, the game's result becomes whether every stored piece
        /// dropped.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.DropSaddle), new[] { typeof(Vector3) })]
        private static class Drop
        { private static bool Prefix(Tameable __instance, ref bool __result)
        { if (!DropAll(__instance, false, out bool success)) return true; __result = success; return false; } }
    }
}

/*
 * Connects the riding add-on to the companion add-on through reflection and decides who may
 * control a mount. Bind runs only when the companion add-on is loaded. It stores whatever
 * companion members it finds as delegates and installs Harmony patches that route movement, gear
 * use and size refits into MountRuntime and RideHandling. Allows combines those delegates into one
 * permission check and allows everyone when Plugin.HasCompanions is false. MountBook adds a saddle
 * and saddlebag line to the companion panel's creature header, caching its text briefly between
 * redraws.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenbeNor {
    internal static class MountAccess {
        /// <summary>
        /// Compiled by CompileControl; stays null when the state type lacks the expected Read,
        /// CanControl or AwaitingSlot shapes.
        /// </summary>
        private static Func<ZDO, long, bool> canControl;
        internal static Func<Character, bool, bool> Staff;
        internal static Func<ZDO, string> ManagedSource;
        /// <summary>
        /// When bound, this alone decides Allows, and the fading test is skipped.
        /// </summary>
        private static Func<ZDO, long, bool> managedHandler;
        internal static string Mood(ZDO d)
        {
            // A missing mood delegate and a zero value both give null; any other value becomes the
            // enum member name, or null from Enum.GetName if no member has that number.
            int v = mood == null ? 0 : mood(d);
            return v == 0 ? null : Enum.GetName(moodType, v);
        }
        private static Func<bool> bookInput;
        private static Func<ZDO, int> mood;
        private static Type moodType;
        /// <summary>
        /// Without a bound BlockInput getter, input counts as blocked whenever companions are
        /// present; without the companion add-on it is never blocked.
        /// </summary>
        internal static bool InputBlocked => Plugin.HasCompanions && (bookInput == null || bookInput());

        private static Func<ZDO, bool> fading;
        private static Action<ZDO> wake;

        internal static void Bind(HarmonyLib.Harmony h)
        {
            // Returning here leaves every delegate null, so Allows and the other helpers take
            // their fallbacks.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.dordetor.companions", out var info)) return;
            var companions = info.Instance.GetType().Assembly;
            var state = companions.GetType("Dordetor.Companions.CompanionState");
            if (state == null) return;
            var behavior = companions.GetType("Dordetor.Companions.BehaviorPatches");
            var post = behavior == null ? null : HarmonyLib.AccessTools.DeclaredMethod(behavior, "UpdatePostfix", new[] { typeof(MonsterAI), typeof(float), typeof(bool) });
            var bridge = companions.GetType("Dordetor.Companions.RenbeNorIntegration");
            RideMobility.Bind(bridge);
            var sourceV1 = bridge?.GetMethod("MountSourceV1", new[] { typeof(ZDO) });
            var handlerV1 = bridge?.GetMethod("MountHandlerV1", new[] { typeof(ZDO), typeof(long) });
            // The source and handler are bound only as a pair, and the UseItem prefix is installed
            // only along with them.
            if (sourceV1 != null && handlerV1 != null) {
                ManagedSource = (Func<ZDO, string>)sourceV1.CreateDelegate(typeof(Func<ZDO, string>));
                managedHandler = (Func<ZDO, long, bool>)handlerV1.CreateDelegate(typeof(Func<ZDO, long, bool>));
                var transaction = companions.GetType("Dordetor.Companions.Construct")
                    ?.GetMethod("UseItem", new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) });
                if (transaction != null)
                    h.Patch(transaction, prefix: new HarmonyLib.HarmonyMethod(typeof(MountRuntime), "ConstructGear"));
            }
            var adapter = bridge?.GetMethod("SetRiderControl", new[] { typeof(Func<MonsterAI, int>) });
            var staff = bridge?.GetMethod("MountStaff", new[] { typeof(Character), typeof(bool) });
            if (staff != null) Staff = (Func<Character, bool, bool>)staff.CreateDelegate(typeof(Func<Character, bool, bool>));
            // Registering the rider-control callback takes precedence, and the UpdatePostfix patch
            // is used only when that registration method is absent, so movement is hooked one way
            // or the other, not both.
            if (adapter != null)
                adapter.Invoke(null, new object[] { (Func<MonsterAI, int>)RideHandling.Control });
            else if (post != null)
                h.Patch(post, postfix: new HarmonyLib.HarmonyMethod(typeof(MountRuntime), "CompanionMovement"));
            var leadership = companions.GetType("Dordetor.Companions.LeadershipAbilities");
            var refit = leadership == null ? null : HarmonyLib.AccessTools.DeclaredMethod(leadership, "RefitMount", new[] { typeof(Character) });
            if (refit != null)
                h.Patch(refit, postfix: new HarmonyLib.HarmonyMethod(typeof(MountRuntime), "SizeChanged"));
            // The panel header patch is installed only when RideBridge.Bind returns false.
            if (!RideBridge.Bind(bridge)) MountBook.Bind(h, companions);
            var moodType = companions.GetType("Dordetor.Companions.CompanionMood");
            var currentMood = moodType == null ? null : HarmonyLib.AccessTools.DeclaredMethod(moodType, "Current", new[] { typeof(ZDO) });
            // A method returning an enum cannot be bound directly to a Func returning int, so an
            // expression tree that calls Current and converts the result to int is compiled
            // instead; the checks keep that conversion exact.
            if (currentMood?.IsStatic == true && currentMood.ReturnType.IsEnum &&
                Enum.GetUnderlyingType(currentMood.ReturnType) == typeof(int)) {
                MountAccess.moodType = currentMood.ReturnType;
                var d = System.Linq.Expressions.Expression.Parameter(typeof(ZDO), "data");
                mood = System.Linq.Expressions.Expression.Lambda<Func<ZDO, int>>(
                    System.Linq.Expressions.Expression.Convert(
                        System.Linq.Expressions.Expression.Call(currentMood, d), typeof(int)), d).Compile();
            }

            var menu = companions.GetType("Dordetor.Companions.CompanionMenu");
            var blocker = menu == null ? null :
                HarmonyLib.AccessTools.DeclaredPropertyGetter(menu, "BlockInput");
            if (blocker?.IsStatic == true && blocker.ReturnType == typeof(bool))
                bookInput = (Func<bool>)blocker.CreateDelegate(typeof(Func<bool>));
            canControl = BindControl(state);
            var blocking = HarmonyLib.AccessTools.DeclaredMethod(companions.GetType("Dordetor.Companions.CompanionFading"), "Blocking", new[] { typeof(ZDO) });
            var interrupt = HarmonyLib.AccessTools.DeclaredMethod(companions.GetType("Dordetor.Companions.CompanionActivity"), "Interrupt", new[] { typeof(ZDO) });
            if (blocking != null) fading = (Func<ZDO, bool>)blocking.CreateDelegate(typeof(Func<ZDO, bool>));
            if (interrupt != null) wake = (Action<ZDO>)interrupt.CreateDelegate(typeof(Action<ZDO>));
            // Only these three are reported; with a managed handler bound, Allows works without
            // them.
            if (canControl == null || fading == null || wake == null)
                Plugin.Log.LogWarning("KC mount access contract unavailable.");
        }

        /// <summary>
        /// The flags admit public and private, static and instance members, but only those declared
        /// on the state type itself; CompileControl checks their shapes.
        /// </summary>
        internal static Func<ZDO, long, bool> BindControl(Type state)
        {
            var read = state.GetMethod("Read", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(ZDO), typeof(bool) }, null);
            var control = state.GetMethod("CanControl", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(long) }, null);
            var awaiting = state.GetField("AwaitingSlot", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

            return CompileControl(state, read, control, awaiting);
        }

        internal static Func<ZDO, long, bool> CompileControl(Type state, System.Reflection.MethodInfo read, System.Reflection.MethodInfo control, System.Reflection.FieldInfo awaiting)
        {
            // Returns null unless Read is static and returns the state type, CanControl is an
            // instance method returning bool, and AwaitingSlot is an instance bool field.
            if (read == null || !read.IsStatic || read.ReturnType != state || control == null ||
                control.IsStatic || control.ReturnType != typeof(bool) || awaiting?.FieldType != typeof(bool) ||
                awaiting.IsStatic) return null;
            var data = System.Linq.Expressions.Expression.Parameter(typeof(ZDO), "data");
            var actor = System.Linq.Expressions.Expression.Parameter(typeof(long), "actor");
            var current = System.Linq.Expressions.Expression.Variable(state, "current");
            // The compiled lambda reads the state with false as the second argument, then returns
            // !current.AwaitingSlot && current.CanControl(actor); AndAlso short-circuits, so
            // CanControl is not called while AwaitingSlot is true.
            var body = System.Linq.Expressions.Expression.Block(new[] { current }, System.Linq.Expressions.Expression.Assign(current, System.Linq.Expressions.Expression.Call(read, data, System.Linq.Expressions.Expression.Constant(false))),
                System.Linq.Expressions.Expression.AndAlso(
                    System.Linq.Expressions.Expression.Not(System.Linq.Expressions.Expression.Field(current, awaiting)),
                    System.Linq.Expressions.Expression.Call(current, control, actor)));
            return System.Linq.Expressions.Expression.Lambda<Func<ZDO, long, bool>>(body, data, actor).Compile();
        }

        internal static bool Allows(ZDO data, Player player)
        {
            // The implicit Unity bool rejects null and destroyed players before the dead and
            // teleporting checks.
            if (!player || player.IsDead() || player.IsTeleporting()) return false;
            return Allows(data, player.GetPlayerID());
        }

        /// <summary>
        /// Checks run in order: null data or a zero actor deny; no companion add-on allows; a bound
        /// managed handler decides alone; otherwise all three built-in delegates must be bound, the
        /// mount must not be fading, and the compiled control check must pass.
        /// </summary>
        internal static bool Allows(ZDO data, long actor)
        {
            if (data == null || actor == 0) return false;
            if (!Plugin.HasCompanions) return true;
            if (managedHandler != null) return managedHandler(data, actor);
            return canControl != null && fading != null && wake != null && !fading(data) &&
                canControl(data, actor);
        }

        /// <summary>
        /// When their delegates are unbound, Fading reports false and Wake does nothing.
        /// </summary>
        internal static bool Fading(ZDO data) => fading != null && fading(data);
        internal static void Wake(ZDO data) { if (wake != null) wake(data); }

        /// <summary>
        /// Returns the first player whose ZDO user ID equals uid and whose own ZDO is also owned by
        /// uid, skipping matches without a view or ZDO; null when none qualifies.
        /// </summary>
        internal static Player Sender(long uid)
        {
            foreach (var player in Player.GetAllPlayers()) {
                if (player && player.GetZDOID().UserID == uid) {
                    var view = player.GetComponent<ZNetView>();
                    if (view != null && view.GetZDO() != null && view.GetZDO().GetOwner() == uid)
                        return player;
                }
            }
            return null;
        }
    }

    internal static class MountBook {
        private static System.Reflection.FieldInfo note;
        private static Character current;
        private static GUIStyle style;
        private static string text;
        private static float expires;

        internal static void Bind(HarmonyLib.Harmony h, System.Reflection.Assembly companions)
        {
            var menu = companions.GetType("Dordetor.Companions.CompanionMenu");
            var inspection = companions.GetType("Dordetor.Companions.CompanionMenu+Inspection");
            var page = companions.GetType("Dordetor.Companions.CompanionMenu+CreaturePageStyle");
            if (menu == null || inspection == null || page == null) return;
            var draw = HarmonyLib.AccessTools.DeclaredMethod(menu, "DrawOverviewHeader",
                new[] { inspection, page });
            note = HarmonyLib.AccessTools.Field(page, "Note");
            // Patching goes ahead only when the header method is static, Note is a GUIStyle field
            // and the menu has a Character field named selected, the shapes Draw depends on.
            if (draw?.IsStatic != true || note?.FieldType != typeof(GUIStyle) ||
                HarmonyLib.AccessTools.Field(menu, "selected")?.FieldType != typeof(Character))
                return;
            h.Patch(draw, postfix: new HarmonyLib.HarmonyMethod(typeof(MountBook), "Draw"));
        }

        /// <summary>
        /// Harmony fills ___selected from the menu's selected field and __1 with the header
        /// method's second argument, the page style.
        /// </summary>
        private static void Draw(Character ___selected, object __1)
        {
            if (!___selected) return;
            // Text is rebuilt on a new selection or once 0.35 s of unscaled time has passed; a
            // refresh at 10.0 s serves every redraw until 10.35 s.
            if (current != ___selected || Time.unscaledTime >= expires) {
                current = ___selected;
                expires = Time.unscaledTime + .35f;
                // Clearing first means any early return below leaves nothing drawn until the next
                // refresh.
                text = null;
                var mount = MountRuntime.Known(current);
                var viewer = Player.m_localPlayer;
                if (mount == null || !mount.Allowed(viewer)) return;
                var saddle = MountEquipment.Item(mount.Data.GetString("KT.Saddle.v1", ""));
                if (!saddle) return;
                text = Localization.instance.Localize(saddle.m_itemData.m_shared.m_name);
                // With 3 of 8 cargo slots used the line reads the saddle name followed by
                // "Saddlebags 3/8"; without a summary, "fitted" appears only when the bags key
                // holds the saddlebag item id.
                if (MountCargoApi.TryGetSummary(current, viewer, out var used, out var total))
                    text += "   ·   Saddlebags " + used + "/" + total;
                else if (mount.Data.GetString("KT.Bags.v1", "") == "Dordetor_Saddlebags")
                    text += "   ·   Saddlebags fitted";
                // Style is captured only on refreshes that reach this line; otherwise the previous
                // style stays, and the skin label is used until one is captured.
                style = (GUIStyle)note.GetValue(__1);
            }
            if (text != null) GUILayout.Label(text, style ?? GUI.skin.label);
        }
    }

    /*
     * Reports how full a mount's fitted saddlebags are to callers that pass the creature and the
     * viewing player.
     */
    public static class MountCargoApi {
        public static bool TryGetSummary(Character animal, Player viewer, out int occupied, out int slots)
        {
            occupied = slots = 0;
            var mount = MountRuntime.Known(animal);
            if (mount == null || !mount.Allowed(viewer) || mount.Data.GetString("KT.Bags.v1", "") != "Dordetor_Saddlebags") return false;
            var id = mount.Data.GetString("KT.CargoId.v1", "");
            // With no cargo chest yet, capacity comes from the profile at four slots per row: 2
            // rows give 8 slots and 0 occupied.
            if (id.Length == 0 && mount.Profile(out var p) && p.CargoRows > 0) {
                slots = 4 * p.CargoRows;
                return true;
            }
            // Otherwise the chest must be found and must admit the viewer.
            var carrier = MountCargo.Find(id);
            if (!carrier || !carrier.Allows(viewer)) return false;
            var inventory = carrier.Chest.GetInventory();
            occupied = inventory.NrOfItems();
            slots = inventory.GetWidth() * inventory.GetHeight();
            return true;
        }
    }
}

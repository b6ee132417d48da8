/*
 * Draws a status panel for a ridden ground mount and patches player, camera and HUD methods so the
 * local rider can interact, pick up items and use a narrow set of weapon attacks from the saddle.
 * Begin stores the seat height, camera anchor and trophy icon for the current mount. Draw reads
 * that state on each repaint, and Reset releases the cached portrait texture and material. Most
 * patches do nothing unless RideHandling.Mounted is set and the player is the local one. The
 * Buttons transpiler sets inputPatched, which CanStrike requires before any strike is allowed.
 * readyUntil, set when a strike is accepted, drives the combat pose in Aim.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RenbeNor;

internal static class RideView
{
    /// <summary>
    /// seatHeight is the rider's seat height above the mount's origin, recorded once in Begin.
    /// anchorY is the smoothed mount height the camera follows.
    /// </summary>
    static float seatHeight, anchorY;
    static readonly Color cream = new Color32(255, 240, 211, 255),
        gold = new Color32(226, 192, 121, 255),
        baseColor = new Color32(32, 29, 25, 246),
        line = new Color32(118, 106, 84, 255),
        dark = new Color32(20, 18, 17, 255),
        hp = new Color32(166, 56, 46, 255),
        energy = new Color32(167, 126, 46, 255);
    /// <summary>
    /// Trophy sprite found by Begin; while it is null, Draw shows the species' first letter
    /// instead.
    /// </summary>
    static Sprite icon;
    /// <summary>
    /// 96x96 copy of the icon, rendered on demand in Draw and destroyed in Reset.
    /// </summary>
    static RenderTexture portrait;
    static Material material;
    static GUIStyle text;
    /// <summary>
    /// Time.time until which the rider keeps the combat pose; every accepted attack input pushes it
    /// 0.65 s ahead.
    /// </summary>
    static float readyUntil;
    /// <summary>
    /// Last pose sent to the animator, so the animator bool is written only when the pose changes.
    /// </summary>
    static bool combatPose;
    /// <summary>
    /// True only when the Buttons transpiler matched its instruction pattern; without it CanStrike
    /// always refuses.
    /// </summary>
    static bool inputPatched;
    /// <summary>
    /// Frame in which a mounted Use press was consumed. Down accepts one press per frame, and Held
    /// reports false in that same frame.
    /// </summary>
    static int useFrame = -1;
    /// <summary>
    /// Applied to attack and bow-draw stamina while mounted, so a cost of 20 becomes 25.
    /// </summary>
    const float StaminaFactor = 1.25f;
    const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// PatchAll(Type) applies only the HarmonyPatch attributes of the given nested class.
    /// </summary>
    internal static void Install(Harmony h)
    {
        foreach (Type c in new[] { typeof(Use), typeof(Hover), typeof(HoverRay), typeof(Pickup), typeof(Buttons), typeof(Bow), typeof(Cost),
            typeof(Aim), typeof(Water), typeof(Anchor), typeof(Horizon), typeof(Panel), typeof(Overhead) })
            h.PatchAll(c);
    }

    internal static void Begin(GroundMount m)
    {
        // Starting the camera anchor at the mount's current height avoids a smoothing sweep from
        // an old value.
        anchorY = m.Body.transform.position.y;
        Transform seat = m.Controller.m_attachPoint;
        // Falls back to the player's height when the controller has no attach point. A body at y
        // 10 and a seat at y 11.6 give seatHeight 1.6.
        seatHeight = (seat ? seat.position.y : Player.m_localPlayer.transform.position.y) - anchorY;
        CharacterDrop drops = m.Body.GetComponent<CharacterDrop>();
        if (drops && drops.m_drops != null)
        {
            foreach (CharacterDrop.Drop drop in drops.m_drops)
            {
                ItemDrop item = drop.m_prefab ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                // Only drops whose prefab carries a trophy item are tried; the first one with a
                // non-null icon wins.
                if (!item || item.m_itemData?.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                icon = item.m_itemData.GetIcon();
                if (icon) break;
            }
        }
        // Fallback lookup by prefab name, so species X looks for an item prefab named TrophyX.
        if (!icon && ObjectDB.instance)
        {
            GameObject trophy = ObjectDB.instance.GetItemPrefab("Trophy" + m.Species);
            if (trophy) icon = trophy.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
        }
    }

    internal static void Reset()
    {
        // The icon is only dropped, not destroyed, because this class did not create it.
        icon = null;
        readyUntil = 0f;
        combatPose = false;
        if (portrait) UnityEngine.Object.Destroy(portrait);
        if (material) UnityEngine.Object.Destroy(material);
        portrait = null;
        material = null;
    }

    /// <summary>
    /// Ctrl outranks Shift: Ctrl or Ctrl+Shift gives 2 (dismount in Down), Shift alone gives 1
    /// (mode toggle), and neither gives 0 (plain interact).
    /// </summary>
    internal static int Shortcut(bool control, bool shift) => control ? 2 : shift ? 1 : 0;

    /// <summary>
    /// Three cases pass. A Bows-skill bow whose projectile attack uses a draw passes. A one- or
    /// two-handed weapon with a horizontal, vertical or area swing and no draw passes. Any
    /// Crossbows-skill projectile attack passes. Everything else is refused, such as a melee weapon
    /// with a projectile attack.
    /// </summary>
    internal static bool Permitted(ItemDrop.ItemData.ItemType type, Attack.AttackType action, bool draw, Skills.SkillType skill) =>
        (type == ItemDrop.ItemData.ItemType.Bow && skill == Skills.SkillType.Bows && draw && action == Attack.AttackType.Projectile)
        || ((type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            && !draw && (action is Attack.AttackType.Horizontal or Attack.AttackType.Vertical or Attack.AttackType.Area))
        || (skill == Skills.SkillType.Crossbows && action == Attack.AttackType.Projectile);

    internal static bool CanStrike(Player p)
    {
        // Each failed precondition refuses the strike before the weapon is inspected.
        if (!inputPatched || !RideHandling.OwnsRide() || MountAccess.InputBlocked || !MountedControls.TakeInput() || p.IsDead() || p.InPlaceMode()) return false;
        ItemDrop.ItemData.SharedData shared = p.GetCurrentWeapon()?.m_shared;
        Attack attack = shared?.m_attack;
        // Only the current weapon's primary attack is judged; no weapon or no attack means no
        // strike.
        return attack != null && Permitted(shared.m_itemType, attack.m_attackType, attack.m_bowDraw, shared.m_skillType);
    }

    static void Fill(Rect rect, Color color)
    {
        // Leaves GUI.color changed; Draw restores it in its finally block.
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
    }

    static void Label(Rect rect, string value, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft)
    {
        // All labels share the single text style and rewrite its size, colour and alignment each
        // call, so Draw must create it first.
        GUI.color = Color.white;
        text.fontSize = size;
        text.normal.textColor = color;
        text.alignment = align;
        GUI.Label(rect, value, text);
    }

    static void Bar(float y, string title, float value, float max, Color tint)
    {
        Label(new Rect(92f, y, 76f, 20f), title, 12, gold);
        Fill(new Rect(165f, y, 319f, 20f), dark);
        // The divisor is at least 1, which keeps a zero max from dividing by zero. A value of 30
        // out of 120 fills 315 × 0.25 = 78.75 units.
        Fill(new Rect(167f, y + 2f, 315f * Mathf.Clamp01(value / Mathf.Max(1f, max)), 16f), tint);
        // Both numbers round up, so 29.2 of 120 reads "30 / 120".
        Label(new Rect(165f, y, 319f, 20f), $"{Mathf.CeilToInt(value)} / {Mathf.CeilToInt(max)}", 13, cream, TextAnchor.MiddleCenter);
    }

    internal static void Draw(GroundMount m, string actions, float scale)
    {
        // Only Repaint events draw, so layout and input events do no work. Tiny screens and a
        // missing body or controller skip drawing.
        if (Event.current.type != EventType.Repaint || !m.Body || !m.Controller || Screen.width < 40 || Screen.height < 40) return;
        text ??= new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset() };
        // The panel is laid out in 500-unit-wide space and scaled by the smallest of the
        // configured scale, the width fit and the height fit. At 800 px wide with scale 2, size is
        // min(2, 1.56, …) = 1.56.
        float size = Mathf.Min(scale, (Screen.width - 20f) / 500f, Screen.height / 360f);
        Matrix4x4 matrix = GUI.matrix;
        Color color = GUI.color;
        try
        {
            // A non-empty action line adds 21 units, which grows the header and pushes the rest of
            // the panel down.
            float extra = string.IsNullOrEmpty(actions) ? 0 : 21;
            float height = 121f + extra;
            // Centres the panel and keeps its bottom edge 24 scaled units above the screen bottom.
            // With height 121 and size 1, the top sits at Screen.height − 145.
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 500f * size) / 2f, Screen.height - (height + 24f) * size, 0f), Quaternion.identity, new Vector3(size, size, 1f));
            Fill(new Rect(0f, 0f, 500f, height), line);
            Fill(new Rect(1f, 1f, 498f, height - 2f), baseColor);
            Fill(new Rect(1f, 1f, 498f, 30f + extra), dark);
            bool staff = MountAccess.Staff?.Invoke(m.Body, false) ?? false;
            // The hint reads "Mark / unmark" only when nothing is hovered and Staff returns true;
            // a null Staff counts as false.
            string keys = (Player.m_localPlayer.GetHoverObject() || !staff ? "E  Interact     " : "E  Mark / unmark     ") + "Shift+E  Switch mode     Ctrl+E  Dismount";
            Label(new Rect(6f, 4f, 488f, 22f), keys, 14, cream, TextAnchor.MiddleCenter);
            if (extra > 0f) Label(new Rect(6f, 25f, 488f, 20f), actions, 13, gold, TextAnchor.MiddleCenter);

            float top = 38f + extra;
            Fill(new Rect(11f, top, 71f, 71f), line);
            Fill(new Rect(12f, top + 1f, 69f, 69f), dark);
            GUI.color = Color.white;
            if (icon)
            {
                // The portrait is rebuilt when it is missing or its GPU contents were lost. The
                // old texture and material are destroyed first so they are not left allocated.
                if (!portrait || !portrait.IsCreated())
                {
                    if (portrait) UnityEngine.Object.Destroy(portrait);
                    if (material) UnityEngine.Object.Destroy(material);
                    material = new Material(Canvas.GetDefaultCanvasMaterial()) { mainTexture = icon.texture };
                    portrait = new RenderTexture(96, 96, 0);
                    RidePortrait.Render(icon, portrait, material);
                }
                GUI.DrawTexture(new Rect(13f, top + 2f, 67f, 67f), portrait);
            }
            else Label(new Rect(12f, top, 69f, 71f), m.Species.Substring(0, 1).ToUpperInvariant(), 32, gold, TextAnchor.MiddleCenter);

            string name = Localization.instance.Localize(m.Body.GetHoverName());
            // The game's level 1 shows 0 stars and level 3 shows 2.
            int level = Mathf.Max(0, m.Body.GetLevel() - 1);
            Label(new Rect(92f, top - 2f, 250f, 24f), name, 17, cream);
            Label(new Rect(342f, top - 2f, 55f, 24f), level + " ★", 15, gold, TextAnchor.MiddleCenter);
            Fill(new Rect(399f, top, 85f, 21f), RideHandling.Automatic ? new Color32(52, 92, 64, 255) : new Color32(58, 79, 105, 255));
            Label(new Rect(399f, top, 85f, 21f), RideHandling.Automatic ? "AUTO" : "MANUAL", 13, cream, TextAnchor.MiddleCenter);
            Bar(top + 26f, "HP", m.Body.GetHealth(), m.Body.GetMaxHealth(), hp);
            Bar(top + 51f, "STAMINA", m.Controller.GetStamina(), m.Controller.GetMaxStamina(), energy);
        }
        finally
        {
            // Restoring in finally keeps later OnGUI drawing unaffected even if a draw call
            // throws.
            GUI.matrix = matrix;
            GUI.color = color;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateHover")]
    static class Hover
    {
        delegate void Find(Player p, out GameObject target, out Character creature);
        static readonly Find find = AccessTools.MethodDelegate<Find>(AccessTools.DeclaredMethod(typeof(Player), "FindHoverObject"));

        /// <summary>
        /// After vanilla hover runs, the hover ray is cast again while mounted, and the target
        /// replaces m_hovering if it belongs to an acceptable Interactable.
        /// </summary>
        static void Postfix(Player __instance, ref GameObject ___m_hovering)
        {
            if (!RideHandling.Mounted || __instance != Player.m_localPlayer || __instance.IsDead()
                || __instance.InPlaceMode() || MountAccess.InputBlocked || !MountedControls.TakeInput()) return;

            find(__instance, out GameObject target, out _);
            // Doodad controllers, chairs, beds and anything inside the mount's own hierarchy are
            // never taken as the hover target.
            if (target && target.GetComponentInParent<Interactable>() is Component component
                && component is not IDoodadController && component is not Chair && component is not Bed
                && !component.transform.IsChildOf(RideHandling.Current.Body.transform)) ___m_hovering = target;
        }
    }

    [HarmonyPatch(typeof(Player), "FindHoverObject", new[] { typeof(GameObject), typeof(Character) }, new[] { ArgumentType.Out, ArgumentType.Out })]
    static class HoverRay
    {
        static readonly AccessTools.FieldRef<Player, RaycastHit[]> buffer = AccessTools.FieldRefAccess<Player, RaycastHit[]>("m_raycastHoverHits");

        // Compacts the hit buffer in place and returns the new count. It drops hits on the mount's
        // colliders and on trigger colliders that carry a CargoCarrier. For example, hits [mount,
        // rock, mount] with count 3 become [rock] with 1.
        static int Filter(int count, Player p)
        {
            if (!RideHandling.Mounted || p != Player.m_localPlayer) return count;
            RaycastHit[] hits = buffer(p);
            Transform body = RideHandling.Current.Body.transform;
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                Collider c = hits[i].collider;
                if (c && !c.transform.IsChildOf(body) && (!c.isTrigger || !c.TryGetComponent(out CargoCarrier _))) hits[n++] = hits[i];
            }
            return n;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction op in code)
            {
                yield return op;
                // After each RaycastNonAlloc call its hit count is on the stack; pushing the
                // player lets Filter consume both and leave the filtered count.
                if (op.operand is MethodInfo m && m.DeclaringType == typeof(Physics) && m.Name == nameof(Physics.RaycastNonAlloc))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(HoverRay), nameof(Filter)));
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "AutoPickup", typeof(float))]
    static class Pickup
    {
        /// <summary>
        /// While mounted, pickup centres on the mount body one unit up instead of on the player.
        /// </summary>
        static Vector3 Origin(Vector3 original, Player p) => RideHandling.Mounted && p == Player.m_localPlayer ? RideHandling.Current.Body.transform.position + Vector3.up : original;

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new(instructions);
            MethodInfo up = AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.up));
            int start = code.FindIndex(op => op.Calls(up));
            // Needs the first Vector3.up getter to be followed by op_Addition and stloc.0. The
            // call is inserted before the store, so the summed position passes through Origin.
            if (start >= 0 && start + 2 < code.Count && code[start + 1].Calls(AccessTools.Method(typeof(Vector3), "op_Addition")) && code[start + 2].opcode == OpCodes.Stloc_0)
                code.InsertRange(start + 2, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Pickup), nameof(Origin))),
                });
            else Plugin.Log.LogWarning("Unknown pickup origin. Keeping vanilla auto-pickup.");
            return code;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    static class Use
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new(instructions);
            for (int i = 1; i < code.Count; i++)
            {
                // Only ZInput button calls whose argument is the literal "Use" pushed just before
                // are redirected.
                if (code[i - 1].opcode != OpCodes.Ldstr || !Equals(code[i - 1].operand, "Use")) continue;
                if (code[i].operand is not MethodInfo m || m.DeclaringType != typeof(ZInput) || m.GetParameters().Length != 1 || m.ReturnType != typeof(bool)) continue;
                if (m.Name == nameof(ZInput.GetButtonDown) || m.Name == nameof(ZInput.GetButton))
                    code[i].operand = AccessTools.Method(typeof(Use), m.Name == nameof(ZInput.GetButtonDown) ? nameof(Down) : nameof(Held));
            }
            return code;
        }
        /// <summary>
        /// While mounted, a held Use never reaches vanilla, so holding the key does not repeat
        /// actions.
        /// </summary>
        static bool Held(string key) => !RideHandling.Mounted && useFrame != Time.frameCount && ZInput.GetButton(key);

        static bool Down(string key)
        {
            // Not mounted means the vanilla press passes straight through.
            if (!ZInput.GetButtonDown(key)) return false;
            if (!RideHandling.Mounted) return true;
            // A second query in the same frame and blocked input both read as no press.
            if (useFrame == Time.frameCount || MountAccess.InputBlocked) return false;
            useFrame = Time.frameCount;
            switch (Shortcut(ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl),
                ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)))
            {
                case 1: RideHandling.Toggle(); break;
                case 2: Player.m_localPlayer.StopDoodadControl(); break;
                default:
                    // A plain press goes to vanilla only when something is hovered; otherwise it
                    // becomes a Staff call on the mount. Each shortcut returns false so vanilla
                    // sees no press.
                    if (Player.m_localPlayer.GetHoverObject()) return true;
                    MountAccess.Staff?.Invoke(RideHandling.Current.Body, true);
                    break;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateAttach")]
    static class Aim
    {
        static void Postfix(Player __instance, ZSyncAnimation ___m_zanim, string ___m_attachAnimation)
        {
            if (__instance != Player.m_localPlayer || !RideHandling.Mounted || !__instance.IsAttached()) return;
            // The combat pose holds while the readyUntil window is open, during an attack, or
            // while blocking.
            bool combat = Time.time < readyUntil || __instance.InAttack() || __instance.IsBlocking();
            if (combat != combatPose)
            {
                combatPose = combat;
                // The attach animation bool is true when seated and false in combat; it is written
                // only on a change of pose.
                if (!string.IsNullOrEmpty(___m_attachAnimation)) ___m_zanim.SetBool(___m_attachAnimation, !combat);
            }
            // In combat the rider's body follows the look yaw so attacks go where the player
            // looks.
            if (combat) __instance.transform.rotation = __instance.GetLookYaw();
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    static class Cost
    {
        static void Postfix(Humanoid ___m_character, ref float __result)
        {
            // Scales every attack's stamina cost for the local mounted player only.
            if (___m_character is Player p && p == Player.m_localPlayer && RideHandling.Mounted) __result *= StaminaFactor;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw", typeof(ItemDrop.ItemData), typeof(float))]
    internal static class Bow
    {
        // While a permitted strike is possible from the saddle, the rider does not count as attached.
        static bool Attached(Character c)
        {
            if (!c.IsAttached()) return false;
            return c is not Player p || p != Player.m_localPlayer || !RideHandling.Mounted || !CanStrike(p);
        }

        /// <summary>
        /// Scales the bow draw drain for the local mounted rider, so a drain of 4 becomes 5.
        /// </summary>
        static float DrawCost(float stamina, Player p) => p == Player.m_localPlayer && RideHandling.Mounted ? stamina * StaminaFactor : stamina;

        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo drain = typeof(ItemDrop.ItemData).GetMethod(nameof(ItemDrop.ItemData.GetDrawStaminaDrain), Methods);
            MethodInfo attached = typeof(Character).GetMethod("IsAttached", Methods);
            foreach (CodeInstruction op in code)
            {
                if (op.Calls(attached))
                {
                    // IsAttached calls become direct calls to the static Attached, and the
                    // Character already on the stack becomes its argument.
                    op.opcode = OpCodes.Call;
                    op.operand = typeof(Bow).GetMethod(nameof(Attached), Methods);
                }
                yield return op;
                // After each draw-drain result, the player is pushed and the value passes through
                // DrawCost.
                if (op.Calls(drain))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, typeof(Bow).GetMethod(nameof(DrawCost), Methods));
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls", typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool))]
    internal static class Buttons
    {
        /// <summary>
        /// Last priority lets this prefix see the input after other prefixes have changed it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool dodge, ref bool run)
        {
            if (__instance != Player.m_localPlayer || !RideHandling.Mounted) return;
            RideMobility.Sprint(__instance, ref run);
            // Sprint input goes through RideMobility. Secondary attack, jump and dodge are always
            // cleared while riding.
            secondaryAttack = secondaryAttackHold = jump = dodge = false;
            if (!attack && !attackHold) return;
            if (!CanStrike(__instance))
            {
                attack = attackHold = false;
                return;
            }
            // An accepted attack opens a 0.65 s combat-pose window for Aim.
            readyUntil = Time.time + 0.65f;
        }

        /// <summary>
        /// For the local mounted rider the value reaching the branch is always false, so the
        /// brfalse always jumps past the code it guards; for others the original value passes
        /// through.
        /// </summary>
        static bool Exit(bool pressed, Player p) =>
            pressed && (p != Player.m_localPlayer || !RideHandling.Mounted);

        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new(instructions);
            MethodInfo drive = typeof(Player).GetMethod(nameof(Player.SetDoodadControlls), Methods);
            int i = code.FindIndex(op => op.Calls(drive));
            // Needs the exact shape after SetDoodadControlls: ldarg.2 at +2 and Or at +7, followed
            // by a brfalse. Exit is inserted just before that branch.
            inputPatched = i >= 0 && i + 8 < code.Count && code[i + 2].opcode == OpCodes.Ldarg_2 && code[i + 7].opcode == OpCodes.Or
                && (code[i + 8].opcode == OpCodes.Brfalse_S || code[i + 8].opcode == OpCodes.Brfalse);
            if (inputPatched)
                code.InsertRange(i + 8, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, typeof(Buttons).GetMethod(nameof(Exit), Methods)),
                });
            else Plugin.Log.LogWarning("Unrecognized saddle input sequence. Rider attacks disabled.");
            return code;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateDoodadControls", typeof(float))]
    static class Water
    {
        static bool Prefix(Player __instance)
        {
            // Returning true lets vanilla run; every case but a swimming ride owned by the local
            // rider does so.
            if (__instance != Player.m_localPlayer || !RideHandling.Mounted || !__instance.IsAttached() || __instance.IsDead() || __instance.IsTeleporting()) return true;
            GroundMount m = RideHandling.Current;
            if (!m.Body.IsSwimming() || m.Body.IsDead() || !m.Controller.isActiveAndEnabled || !m.Controller.m_attachPoint || !RideHandling.OwnsRide()) return true;
            // Vanilla is skipped only while the rider is within the controller's use range of the
            // attach point. At 1.2 units from a range of 2, it is skipped.
            return Vector3.Distance(m.Controller.m_attachPoint.position, __instance.transform.position) > m.Controller.m_maxUseRange;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "GetOffsetedEyePos")]
    static class Anchor
    {
        static readonly Action<Player> eye = AccessTools.MethodDelegate<Action<Player>>(AccessTools.DeclaredMethod(typeof(Player), "UpdateEyeRotation"));

        static void Prefix()
        {
            // Updating the eye rotation first means the vanilla eye position uses this frame's
            // look direction.
            if (RideHandling.Mounted) eye(Player.m_localPlayer);
        }

        static void Postfix(ref Vector3 __result, Vector3 ___m_currentBaseOffset)
        {
            if (!RideHandling.Mounted) return;
            Vector3 body = RideHandling.Current.Body.transform.position;
            float delta = Mathf.Abs(body.y - anchorY);
            // A jump over 3 units snaps the anchor. Changes up to 0.018 are ignored to avoid
            // jitter, and anything between is eased toward the body height.
            if (delta > 3f) anchorY = body.y;
            else if (delta > 0.018f) anchorY = Mathf.Lerp(anchorY, body.y, RideHandling.Blend(Time.deltaTime, 10f));
            body.y = anchorY + seatHeight;
            // Moves the result by the smoothed seat position minus the player's position, plus
            // 1.42 up, minus the current base offset.
            __result += body - Player.m_localPlayer.transform.position + Vector3.up * 1.42f - ___m_currentBaseOffset;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCameraShake", typeof(float))]
    static class Horizon
    {
        /// <summary>
        /// Captures the camera rotation before shake is applied; when not mounted it stores a value
        /// the postfix never reads.
        /// </summary>
        static void Prefix(GameCamera __instance, out Quaternion __state) => __state = RideHandling.Mounted ? __instance.transform.rotation : default;

        // Keep the unshaken heading, levelled to the horizon.
        static void Postfix(GameCamera __instance, Quaternion __state, bool ___m_freeFly)
        {
            if (___m_freeFly || !RideHandling.Mounted) return;
            Vector3 forward = __state * Vector3.forward;
            // Rebuilding with world up removes roll and shake but keeps the heading. A nearly
            // vertical forward is skipped because LookRotation degenerates when forward is
            // parallel to up.
            if (Mathf.Abs(forward.y) < 0.99999f) __instance.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateMount", typeof(Player), typeof(float))]
    static class Panel
    {
        static bool Prefix(GameObject ___m_mountPanel)
        {
            if (!MountedControls.CustomHud) return true;
            // With the custom HUD on, the vanilla mount panel is hidden and its update skipped.
            if (___m_mountPanel && ___m_mountPanel.activeSelf) ___m_mountPanel.SetActive(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds", typeof(Player), typeof(Sadle), typeof(float))]
    static class Overhead
    {
        static readonly FieldInfo gui = AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_gui");

        static void Postfix(System.Collections.IDictionary ___m_huds)
        {
            if (!MountedControls.CustomHud || ___m_huds == null) return;
            // The overhead HUD entry is keyed by the mount's Character. After vanilla updates,
            // that entry's panel is hidden when the custom HUD is on.
            object data = ___m_huds[RideHandling.Current.Body];
            if (data != null && gui?.GetValue(data) is GameObject panel && panel && panel.activeSelf) panel.SetActive(false);
        }
    }
}

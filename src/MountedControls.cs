/*
 * Adds keyboard-driven attacks, saddlebag access and travel stamina costs to a creature the local
 * player rides. StartRide and EndRide switch one shared component on and off, and SyncNative
 * starts or ends a ride when the player's saddle changes. While enabled, Update re-checks the
 * session, refreshes which attacks the mount's animator supports and the panel text every 0.35 s,
 * and turns shortcut presses into attacks. A Harmony prefix on Humanoid.StartAttack blocks attacks
 * by occupied mounts unless this class dispatched them or automatic mode is on.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenbeNor;

// The ridden beast simply runs Humanoid.StartAttack. Primary uses the current weapon's primary attack
// and secondary uses its secondary attack.
internal sealed class MountedControls : MonoBehaviour
{
    /// <summary>
    /// Key in the mount's ZDO holding the network-time tick before which no new mounted attack may
    /// start.
    /// </summary>
    private const string ReadyAt = "KT.AttackReady.v1";
    private static ConfigEntry<KeyboardShortcut> primary, secondary, cargo;
    private static ConfigEntry<bool> hud;
    private static ConfigEntry<float> scale;
    private static MountedControls instance;
    /// <summary>
    /// Set only for the duration of this class's own StartAttack call, so the prefix can tell that
    /// call apart from the creature AI's attacks.
    /// </summary>
    private static GroundMount dispatch;
    private GroundMount mount;
    private Humanoid beast;
    private Animator animator;
    private ItemDrop.ItemData weapon;
    private RuntimeAnimatorController rig;
    /// <summary>
    /// first and second record whether the held weapon's primary or secondary attack has matching
    /// animator triggers; visible gates the panel.
    /// </summary>
    private bool first, second, visible;
    private static PlayerController controller;
    /// <summary>
    /// Unscaled time of the next throttled refresh; zero forces a refresh on the first Update.
    /// </summary>
    private float next;
    private string caption;
    private static readonly Func<Player, bool> takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.DeclaredMethod(typeof(Player), "TakeInput"));
    private static readonly Func<BaseAI, ItemDrop.ItemData, bool> usable = AccessTools.MethodDelegate<Func<BaseAI, ItemDrop.ItemData, bool>>(AccessTools.DeclaredMethod(typeof(BaseAI), "CanUseAttack"));
    private static readonly Func<Sadle, float, bool> stamina = AccessTools.MethodDelegate<Func<Sadle, float, bool>>(AccessTools.DeclaredMethod(typeof(Sadle), "HaveStamina"));
    internal static readonly Action<Sadle, float> spend = AccessTools.MethodDelegate<Action<Sadle, float>>(AccessTools.DeclaredMethod(typeof(Sadle), "UseStamina"));
    private static readonly AccessTools.FieldRef<MonsterAI, float> attackTimer = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceAttacking");
    private static readonly Func<PlayerController, bool, bool> walkInput = AccessTools.MethodDelegate<Func<PlayerController, bool, bool>>(AccessTools.DeclaredMethod(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) }));
    /// <summary>
    /// Layers the aim ray can hit, so walls and terrain stop the ray as well as characters.
    /// </summary>
    private static readonly int aimMask = LayerMask.GetMask("character", "character_net", "Default", "piece", "terrain");

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new[] { typeof(Character), typeof(bool) })]
    private static class AttackInput
    {
        // Returning false skips the game's attack. __1 is the secondary-attack flag, so a mounted
        // local player can only make primary attacks, and only when RideView.CanStrike allows
        // them. An occupied, validly used mount attacks only through dispatch, or in automatic
        // mode when it is the current ride.
        private static bool Prefix(Humanoid __instance, bool __1)
        {
            if (__instance is Player player) return player != Player.m_localPlayer || !RideHandling.Mounted || (!__1 && RideView.CanStrike(player));
            if (RideHandling.Current?.Body == __instance) return RideHandling.Automatic || dispatch == RideHandling.Current;

            GroundMount known = MountRuntime.Known(__instance);
            return known == null || !known.Occupied || !known.Controller || !known.Controller.HaveValidUser() || dispatch == known;
        }
    }

    /// <summary>
    /// Binds the settings and patches StartAttack. The component stays disabled until StartRide
    /// enables it.
    /// </summary>
    internal static void Install(Plugin plugin, Harmony harmony)
    {
        var file = plugin.Config;
        primary = file.Bind("Riding", "Primary attack", new KeyboardShortcut(KeyCode.Y, KeyCode.LeftAlt), "Use the mount's current native primary attack.");
        secondary = file.Bind("Riding", "Secondary attack", new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt), "Use its native secondary attack when available.");
        cargo = file.Bind("Riding", "Open saddlebags", new KeyboardShortcut(KeyCode.I, KeyCode.LeftAlt), "Open fitted bags while riding. On foot use kt_cargo.");
        hud = file.Bind("Riding", "Show controls", true, "Show a compact control panel while riding.");
        scale = file.Bind("Riding", "Controls scale", 1f, new ConfigDescription("Mounted control panel scale.", new AcceptableValueRange<float>(.65f, 2f)));
        instance = plugin.gameObject.AddComponent<MountedControls>();
        instance.enabled = false;
        harmony.PatchAll(typeof(AttackInput));
    }

    /// <summary>
    /// Below 0.2 m/s no stamina is spent. Rider skill scales the drain from full down to half: a
    /// run drain of 10 at skill 0.5 with dt 0.02 costs 10 × 0.75 × 0.02 = 0.15.
    /// </summary>
    internal static void TravelCost(GroundMount m, float dt)
    {
        if (m.Body.GetVelocity().sqrMagnitude < .04f) return;
        float rate = m.Body.IsSwimming() ? m.Controller.m_swimStaminaDrain : m.Body.IsRunning() ? m.Controller.m_runStaminaDrain : 0;
        if (rate > 0) spend(m.Controller, rate * Mathf.Lerp(1, .5f, m.Controller.GetRiderSkill()) * dt);
    }

    internal static bool TakeInput() => Player.m_localPlayer && takeInput(Player.m_localPlayer);

    /// <summary>
    /// Uses PlayerController's own input check when the player has one, and re-fetches it when the
    /// local player object changes.
    /// </summary>
    internal static bool Movement()
    {
        Player p = Player.m_localPlayer;
        if (!p || p.IsDead() || p.IsTeleporting() || p.InCutscene()) return false;
        if (!controller || controller.gameObject != p.gameObject) controller = p.GetComponent<PlayerController>();
        return controller ? walkInput(controller, false) : TakeInput() && !MountAccess.InputBlocked;
    }
    internal static bool CustomHud => hud?.Value == true && RideHandling.Mounted;
    internal static void ResetRide()
    {
        if (instance && instance.mount != null) EndRide(instance.mount);
    }

    /// <summary>
    /// A ride this class did not start from a saddle is left alone, as is a saddle ride that still
    /// has the same saddle and a living body. Any other tracked ride ends before a new one is
    /// looked for. Saddles already registered with MountRuntime are skipped, and a new ride starts
    /// only for a tamed body whose ZDO user matches this player.
    /// </summary>
    internal static void SyncNative()
    {
        Player p = Player.m_localPlayer;
        Sadle saddle = p && p.GetDoodadController() is Sadle room ? room : null;
        if (instance.mount != null)
        {
            if (!instance.mount.Native || (saddle && instance.mount.Controller == saddle && instance.mount.Body)) return;
            ResetRide();
        }
        if (!saddle || MountRuntime.Controllers.ContainsKey(saddle)) return;
        Character body = saddle.GetCharacter();
        if (body && body.IsTamed() && body.TryGetComponent(out MonsterAI brain) && body.TryGetComponent(out ZNetView view) && view.IsValid()
            && view.GetZDO().GetLong(ZDOVars.s_user, 0) == p.GetZDOID().UserID) StartRide(new GroundMount(saddle, body, brain, view));
    }

    /// <summary>
    /// Clearing weapon and rig makes the next Resolve rebuild the attack flags.
    /// </summary>
    internal static void StartRide(GroundMount m)
    {
        instance.mount = m;
        RideHandling.Start(m);
        instance.beast = m.Body as Humanoid;
        instance.animator = m.Body.GetComponentInChildren<Animator>();
        instance.rig = null; instance.weapon = null; instance.first = instance.second = instance.visible = false;
        instance.caption = ""; instance.next = 0;
        instance.enabled = true;
    }

    /// <summary>
    /// A call for a mount other than the tracked one is ignored, so stale callers cannot end the
    /// current ride.
    /// </summary>
    internal static void EndRide(GroundMount m)
    {
        if (!instance || instance.mount != m) return;
        RideHandling.Stop();
        instance.enabled = false; instance.mount = null; instance.beast = null; instance.weapon = null;
    }

    /// <summary>
    /// Chained or randomized attacks need one numbered trigger per variant: "attack" with 3 chain
    /// levels needs attack0, attack1 and attack2. A single attack needs the bare name, and more
    /// than 64 variants are rejected.
    /// </summary>
    internal static bool HasAnimation(string name, int chains, int random, HashSet<string> triggers)
    {
        if (string.IsNullOrEmpty(name)) return false;
        int required = chains > 1 ? chains : random;
        if (required <= 1) return triggers.Contains(name);
        if (required > 64) return false;
        for (int i = 0; i < required; i++) if (!triggers.Contains(name + i)) return false;
        return true;
    }

    /// <summary>
    /// Rebuilds only when the weapon or animator controller changes. A passive brain gets no weapon
    /// and so no attacks.
    /// </summary>
    private void Resolve()
    {
        var current = beast && mount.Brain is not PassiveBrain ? beast.GetCurrentWeapon() : null;
        var controller = animator ? animator.runtimeAnimatorController : null;
        if (current == weapon && rig == controller) return;
        weapon = current; rig = controller; first = second = false;
        if (weapon?.m_shared == null || !rig) return;
        var triggers = new HashSet<string>(StringComparer.Ordinal);
        foreach (AnimatorControllerParameter parameter in animator.parameters)
            if (parameter.type == AnimatorControllerParameterType.Trigger) triggers.Add(parameter.name);

        bool Supported(Attack a) => a != null && HasAnimation(a.m_attackAnimation, a.m_attackChainLevels, a.m_attackRandomAnimations, triggers);
        first = weapon.HavePrimaryAttack() && Supported(weapon.m_shared.m_attack);
        second = weapon.HaveSecondaryAttack() && Supported(weapon.m_shared.m_secondaryAttack);
    }

    /// <summary>
    /// A saddle ride stays valid while the player still uses that saddle and is its ZDO user. Other
    /// rides also need ZDO ownership, MountRuntime to report this mount, and MayRelease to accept
    /// the stored ride string.
    /// </summary>
    private bool Session(Player p)
    {
        ZDO data = mount.Data;
        if (mount.Native)
            return data != null && mount.Controller && p.GetDoodadController() as Sadle == mount.Controller
                && data.GetLong(ZDOVars.s_user, 0) == p.GetZDOID().UserID;
        return data?.IsOwner() == true && MountRuntime.Riding(p) == mount && mount.LocalRide != null
            && GroundMount.MayRelease(p.GetZDOID().UserID, data.GetLong(ZDOVars.s_user, 0), mount.LocalRide, data.GetString("KT.Ride.v1", ""));
    }

    /// <summary>
    /// A shortcut with no main key never fires. The main key must go down this frame while each
    /// listed modifier is held.
    /// </summary>
    private static bool Pressed(KeyboardShortcut shortcut)
    {
        if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey)) return false;
        foreach (KeyCode modifier in shortcut.Modifiers) if (!ZInput.GetKey(modifier)) return false;
        return true;
    }

    private void Update()
    {
        var p = Player.m_localPlayer;
        // Rides not started from a saddle are force-ended with a reason before local state is
        // cleared.
        if (!p || !mount.Body || !Session(p))
        {
            GroundMount current = mount;
            if (!current.Native) MountRuntime.ForceEnd(current, current.Data?.IsOwner() == false ? "ownership changed" : "rider or session changed");
            EndRide(current);
            return;
        }
        if (mount.NeedsFitCheck)
        {
            mount.CheckSession();
            // CheckSession may end the ride, which clears mount.
            if (mount == null) return;
        }
        bool inputAllowed = takeInput(p) && !MountAccess.InputBlocked;

        visible = hud.Value && inputAllowed;
        if (Time.unscaledTime >= next)
        {
            next = Time.unscaledTime + .35f;
            // The profile and access checks share the 0.35 s throttle with the panel refresh.
            if (!mount.Native && (!mount.Profile(out _) || !mount.Allowed(p))) { MountRuntime.ForceEnd(mount, "profile, access or proximity changed"); return; }
            Resolve();
            if (visible)
            {
                bool fitted = !mount.Native && mount.Data.GetString("KT.Bags.v1", "") == "Dordetor_Saddlebags";
                caption = (first ? $"{primary.Value}  Primary     " : "")
                    + (second ? $"{secondary.Value}  Secondary     " : "")
                    + (fitted ? $"{cargo.Value}  Bags" : "");
            }
        }
        if (!inputAllowed) return;
        bool down = Pressed(primary.Value), alt = Pressed(secondary.Value), bags = Pressed(cargo.Value);
        if (!down && !alt && !bags) return;
        // The key of whichever shortcut fired, checked in the order primary, secondary, bags.
        KeyCode key = (down ? primary : alt ? secondary : cargo).Value.MainKey;
        // Refuses presses that coincide with Use, Inventory or Jump, or shortcuts bound to the
        // number keys 1 to 8.
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Jump")
            || (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha8)) { MountRuntime.Message("That riding shortcut overlaps a game control."); return; }
        if ((down ? 1 : 0) + (alt ? 1 : 0) + (bags ? 1 : 0) > 1) { MountRuntime.Message("These riding shortcuts overlap."); return; }
        if (!mount.Data.IsOwner() || (!mount.Native && (!mount.Allowed(p) || !mount.Profile(out _)))) return;
        if (bags && mount.Native) return;
        if (bags) { MountCargo.Open(mount); return; }
        if (!beast || mount.Brain is PassiveBrain) return;

        Resolve();
        Character target = AimedEnemy(p) ?? (RideHandling.Automatic ? mount.Brain.GetTargetCreature() : null);
        // If the target is valid but the current weapon lacks the requested attack, the beast
        // re-equips for that target and the flags are rebuilt.
        if (target && beast && mount.Brain.IsEnemy(target) && !beast.InAttack() && !(down ? first : second)) { beast.EquipBestWeapon(target, null, null, null); Resolve(); }
        if (!(down ? first : second) || !target || target.IsDead() || !mount.Brain.IsEnemy(target) || beast.InAttack()
            || weapon.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy || !usable(mount.Brain, weapon)) return;

        Vector3 target_vector = target.GetCenterPoint() - beast.GetCenterPoint();
        // Reach includes both radii: a range of 2 with radii 0.5 and 1 allows 3.5. The beast must
        // also face within the weapon's maximum angle.
        if (!mount.Brain.CanSeeTarget(target) || target_vector.magnitude < weapon.m_shared.m_aiAttackRangeMin
            || target_vector.magnitude > weapon.m_shared.m_aiAttackRange + target.GetRadius() + beast.GetRadius()
            || Vector3.Angle(beast.transform.forward, target_vector) > weapon.m_shared.m_aiAttackMaxAngle) return;

        // The longest of the weapon interval, the brain's minimum interval and 0.1 s: intervals 2
        // and 1 give 2 s.
        float minimum_time = Mathf.Max(.1f, Mathf.Max(weapon.m_shared.m_aiAttackInterval, mount.Brain.m_minAttackInterval));
        var now = ZNet.instance.GetTime();
        // The ZDO ready tick uses network time, so the cooldown is kept in the mount's shared
        // data. Each attack needs 5 stamina.
        if (now.Ticks < mount.Data.GetLong(ReadyAt) || Time.time - weapon.m_lastAttackTime < weapon.m_shared.m_aiAttackInterval
            || beast.GetTimeSinceLastAttack() < mount.Brain.m_minAttackInterval || !stamina(mount.Controller, 5f)) return;
        try
        {
            // The finally block clears dispatch even if the attack throws, so later AI attacks are
            // blocked again.
            dispatch = mount;
            // On success the AI attack timer is reset, and the ready tick and stamina cost are
            // recorded.
            if (beast.StartAttack(target, alt)) { attackTimer(mount.Brain) = 0; mount.Data.Set(ReadyAt, now.AddSeconds(minimum_time).Ticks); spend(mount.Controller, 5f); }
        }
        finally { dispatch = null; }
    }

    private Character AimedEnemy(Player rider)
    {
        GameCamera camera = GameCamera.instance;
        if (!camera) return null;
        Transform eye = camera.transform;
        var hits = Physics.RaycastAll(eye.position, eye.forward, 50f, aimMask, QueryTriggerInteraction.Ignore);
        // The hits are sorted nearest first before the loop.
        Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit candidate in hits)
        {
            Character who = candidate.collider.GetComponentInParent<Character>();
            if (who == rider || who == mount.Body) continue; // Never aim over ourselves or the mount.
            // The nearest hit other than rider or mount decides: an enemy is returned, and
            // anything else blocks the aim.
            return who && mount.Brain.IsEnemy(who) ? who : null;
        }
        return null;
    }

    private void OnGUI()
    {
        if (!visible || !CustomHud || MountAccess.InputBlocked) return;
        RideView.Draw(mount, caption, scale.Value);
    }
}
